// Stands in for the Firebase Unity SDK's app core (Firebase, Firebase.Extensions). The backend it
// talks to is a folder on this machine (PRIRARIX_FIREBASE_DIR) shared by every process using it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase
{
    public enum LogLevel { Error }

    public enum DependencyStatus { Available }

    public static class FirebaseApp
    {
        public static LogLevel LogLevel { get; set; }

        public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
        {
            Backend.Init();
            return Task.Run(() =>
            {
                Directory.CreateDirectory(Backend.Dir);
                return DependencyStatus.Available;
            });
        }
    }

    /// <summary>
    /// The backend folder, the main thread's context and the poll loop that raises listeners for
    /// changes made by any process.
    /// </summary>
    internal static class Backend
    {
        private static readonly string _home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string DataDir = Environment.GetEnvironmentVariable("PRIRARIX_DATA_DIR") ?? Path.Combine(_home, ".local/share/Prirarix");
        public static readonly string Dir = Environment.GetEnvironmentVariable("PRIRARIX_FIREBASE_DIR") ?? Path.Combine(_home, ".local/share/Prirarix/firebase");
        private static readonly List<Action> _watchers = new List<Action>();
        private static readonly object _fileGate = new object();
        private static SynchronizationContext _mainContext;
        private static Thread _pollThread;
        private static bool _locked;

        /// <summary>
        /// Called by every entry point; the program makes its first call on the main thread.
        /// </summary>
        public static void Init()
        {
            lock (_watchers)
            {
                _mainContext = _mainContext ?? SynchronizationContext.Current;
                if (_pollThread != null) return;
                AppDomain.CurrentDomain.ProcessExit += (sender, args) => FirebaseDatabase.CarryOut(FirebaseDatabase.ClientFile);
                _pollThread = new Thread(Poll) { IsBackground = true };
                _pollThread.Start();
            }
        }

        public static void Post(Action action)
        {
            if (_mainContext != null) _mainContext.Post(_ => action(), null);
            else Task.Run(action);
        }

        private static void Poll()
        {
            while (true)
            {
                Action[] watchers;
                lock (_watchers) watchers = _watchers.ToArray();
                try { FirebaseDatabase.CarryOutForDeadClients(); } catch (Exception) { }
                foreach (Action watcher in watchers)
                {
                    try { watcher(); } catch (Exception) { }
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Runs poll now and then every tick (a failed read is simply read again next time); poll
        /// raises callbacks through the post it is given, which runs them on the main thread and
        /// drops them once the returned stop has been called.
        /// </summary>
        public static Action Watch(Action<Action<Action>> poll)
        {
            bool active = true;
            Action tick = () => poll(callback => Post(() => { if (active) callback(); }));
            try { tick(); } catch (Exception) { }
            lock (_watchers) _watchers.Add(tick);
            return () =>
            {
                active = false;
                lock (_watchers) _watchers.Remove(tick);
            };
        }

        /// <summary>
        /// Runs action holding the backend's lock file (an fcntl lock, gone with its process).
        /// </summary>
        public static void Locked(Action action)
        {
            lock (_fileGate)
            {
                if (_locked)
                {
                    action();
                    return;
                }
                Directory.CreateDirectory(Dir);
                using (var file = new FileStream(PathOf("lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    while (true)
                    {
                        try { file.Lock(0, 1); break; } catch (IOException) { Thread.Sleep(5); }
                    }
                    _locked = true;
                    try { action(); } finally { _locked = false; }
                }
            }
        }

        public static string PathOf(params string[] parts) => Path.Combine(Dir, Path.Combine(parts));

        /// <summary>
        /// Writes a temporary file and renames it over path, so readers see the old or the new file.
        /// </summary>
        public static void Replace(string path, Action<string> writeTemp)
        {
            string temp = PathOf("tmp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(temp));
            writeTemp(temp);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        public static void ReplaceText(string path, string text) => Replace(path, temp => File.WriteAllText(temp, text));

        /// <summary>
        /// The file's text, or null when it is missing.
        /// </summary>
        public static string ReadText(string path)
        {
            try { return File.ReadAllText(path); }
            catch (IOException e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { return null; }
        }

        public static JToken Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }
    }
}

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        public static void ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            task.ContinueWith(done => Backend.Post(() => continuation(done)));
        }
    }
}
