/*
 * Test helpers run the program two ways and let tests act as the paired VR app. App launches
 * host/start through bash as a child process with its own temporary folders and free ports passed
 * as PRIRARIX_ environment variables, types commands into its standard input and reads each "show"
 * answer back out of its merged output. Env instead sets those variables once for the whole test
 * process, drives the engine loop on the calling thread frame by frame, and builds one shared
 * container of the Firebase services. H supplies temporary folders, free ports, polling and
 * locked, whole-file JSON edits of the Firebase folder, which both App and the tests use to change
 * data the program watches. Env's variables must be set before anything reads them, and App.Start
 * must come before Send or Show.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.FirebaseCore;
using UnityEngine;
using Prirarix.Host;
using Xunit;
using Zenject;

namespace Prirarix.Tests
{
    /// <summary>
    /// xUnit runs test classes that name the same collection one at a time, so tests in "program",
    /// or in "loop", never run alongside each other.
    /// </summary>
    [CollectionDefinition("program")] public class ProgramCollection { }
    [CollectionDefinition("loop")] public class LoopCollection { }

    public static class H
    {
        /// <summary>
        /// The test assembly's folder, taken from its CodeBase URI as a local path; Top, one level
        /// up, is where host/start is looked for.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(H).Assembly.CodeBase).LocalPath);

        public static readonly string Top = Path.GetFullPath(Path.Combine(Bin, ".."));

        /// <summary>Process readers and stand-in work block pool threads; timers must not starve.</summary>
        static H() => ThreadPool.SetMinThreads(64, 64);

        public static string TempDir()
        {
            // Twelve hex characters of a new GUID under the system temp folder give each caller
            // its own fresh, already created directory.
            string dir = Path.Combine(Path.GetTempPath(), "prirarix-tests", Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused loopback port, which is read back
            // and released so the program can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static bool Poll(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before any wait, so one already true returns at once;
            // otherwise it is rechecked every 200 ms, about 300 times for the default 60 seconds,
            // and false is returned after the deadline.
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static JObject Parse(string text)
        {
            // Blank text gives null; DateParseHandling.None keeps date-like strings as plain
            // strings, so Edit writes them back unchanged.
            if (string.IsNullOrWhiteSpace(text)) return null;
            using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(r);
        }

        /// <summary>The Firebase stand-in's folder, written as the paired VR app would (under its lock).</summary>
        public static JObject Read(string fire, string rel)
        {
            // A missing file or folder raises a subclass of IOException and so gives null, while
            // malformed JSON still throws from Parse.
            try { return Parse(File.ReadAllText(Path.Combine(fire, rel))); }
            catch (IOException) { return null; }
        }

        public static void Edit(string fire, string rel, Action<JObject> change)
        {
            Directory.CreateDirectory(fire);
            // Byte 0 of the shared lock file is the lock; a failed Lock means another process
            // holds it, so this retries every 5 ms until it gets it.
            using (var lockFile = new FileStream(Path.Combine(fire, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                while (true)
                {
                    try { lockFile.Lock(0, 1); break; } catch (IOException) { Thread.Sleep(5); }
                }
                string path = Path.Combine(fire, rel);
                // An absent file starts as an empty object, so change can build a document from
                // nothing.
                JObject json = Read(fire, rel) ?? new JObject();
                change(json);
                // Writing to a temporary file under tmp and then replacing or moving it into place
                // means readers never see a half-written document.
                string temp = Path.Combine(fire, "tmp", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.GetDirectoryName(temp));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, json.ToString());
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                lockFile.Unlock(0, 1);
            }
        }

        /// <summary>
        /// Relative path, inside the Firebase folder, of the given user's document.
        /// </summary>
        public static string UserDoc(string uid) => $"firestore/Release/UserFiles/Users/{uid}.json";

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text "uid:password", always 64 characters.
        /// </summary>
        public static string Hash(string uid, string password) => BitConverter.ToString(System.Security.Cryptography.SHA256.Create()
            .ComputeHash(Encoding.UTF8.GetBytes(uid + ":" + password))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The program (host/) as a process with its own folders and ports, driven through its standard
    /// input as a person does.
    /// </summary>
    public sealed class App : IDisposable
    {
        /// <summary>
        /// Dir is this instance's temporary root; Data and Fire are its data and Firebase
        /// subfolders, handed to the program below.
        /// </summary>
        public readonly string Dir, Data, Fire;
        public readonly int WsPort = H.FreePort();
        private readonly Dictionary<string, string> _env = new Dictionary<string, string>();
        /// <summary>
        /// Both output streams are appended here line by line from reader threads, so every access
        /// takes a lock on it.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();
        private Process _process;
        /// <summary>
        /// Counts every "show" line sent, so Show knows which echoed "&gt; show" starts its own
        /// answer.
        /// </summary>
        private int _shows;

        public App(params string[] env)
        {
            Dir = H.TempDir();
            Data = Path.Combine(Dir, "data");
            Fire = Path.Combine(Dir, "fire");
            Directory.CreateDirectory(Data);
            // One free port serves both the storage port variable and the storage URL, so the two
            // always agree.
            int storage = H.FreePort();
            _env["PRIRARIX_DATA_DIR"] = Data;
            _env["PRIRARIX_FIREBASE_DIR"] = Fire;
            _env["PRIRARIX_STORAGE_PORT"] = storage.ToString();
            _env["PRIRARIX_STORAGE_URL"] = $"http://127.0.0.1:{storage}/v0/b/";
            _env["PRIRARIX_WS_PORT"] = WsPort.ToString();
            // Each extra "NAME=value" entry is split at its first '=' and overrides a default, so
            // "A=b=c" sets A to "b=c"; an entry with no '=' throws.
            foreach (string e in env) _env[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
        }

        public string Output { get { lock (_out) return _out.ToString(); } }
        /// <summary>
        /// Read fresh from the session file each time, so it throws until the program has written
        /// that file.
        /// </summary>
        public string Uid => (string)H.Parse(File.ReadAllText(Path.Combine(Data, "firebase-session.json")))["uid"];
        public int Pid => _process.Id;

        public App Start()
        {
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(H.Top, "host/start") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // Inherited PRIRARIX_ variables are removed first, because Env sets them in the test
            // process itself and they would otherwise reach the child.
            foreach (string key in info.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("PRIRARIX_")).ToList()) info.EnvironmentVariables.Remove(key);
            foreach (var e in _env) info.EnvironmentVariables[e.Key] = e.Value;
            _process = new Process { StartInfo = info };
            // Standard output and standard error share this handler, so Output interleaves them in
            // arrival order; null marks a stream's end and is skipped.
            DataReceivedEventHandler add = (s, a) => { if (a.Data != null) lock (_out) _out.Append(a.Data).Append('\n'); };
            _process.OutputDataReceived += add;
            _process.ErrorDataReceived += add;
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            return this;
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines)
            {
                // Counting here keeps the show numbering right even when a test sends "show"
                // through Send directly.
                if (line.Trim() == "show") _shows++;
                _process.StandardInput.WriteLine(line);
            }
            // Flushing hands the lines to the program at once instead of leaving them in the
            // writer's buffer.
            _process.StandardInput.Flush();
        }

        /// <summary>What a person sees now: the answer to a new show.</summary>
        public string Show(int seconds = 60)
        {
            Send("show");
            int n = _shows;
            string block = null;
            // Polling also stops if the program exits, and then block is still null, so that case
            // fails too.
            if (!H.Poll(() => (block = ShowBlock(n)) != null || _process.HasExited, seconds) || block == null) Fail("no answer to show");
            return block;
        }

        private string ShowBlock(int n)
        {
            string o = Output;
            int at = -1;
            for (int i = 0; i < n; i++)
            {
                // Finds the nth "> show\n" echo; with n = 2 the first search hits the first echo
                // and the second, starting just past it, hits the next.
                at = o.IndexOf("> show\n", at + 1, StringComparison.Ordinal);
                if (at < 0) return null;
            }
            int start = o.IndexOf("open panel:", at, StringComparison.Ordinal);
            int focus = start < 0 ? -1 : o.IndexOf("\nfocus: ", start, StringComparison.Ordinal);
            int end = focus < 0 ? -1 : o.IndexOf('\n', focus + 1);
            // The block runs from "open panel:" to the end of the line starting "focus: ", without
            // its newline; it stays null until that line is complete, so a half-printed answer is
            // never returned.
            return end < 0 ? null : o.Substring(start, end - start);
        }

        /// <summary>Looks at the screen until it shows what the condition wants.</summary>
        public string Until(Func<string, bool> condition, int seconds = 60, string what = null)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // Every pass sends a fresh show and may wait up to seconds for it, so the whole
                // call can run longer than seconds before failing.
                string s = Show(seconds);
                if (condition(s)) return s;
                if (DateTime.UtcNow > end) Fail("screen never showed " + what + "\nlast screen:\n" + s);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Every text must appear on the same screen; the failure message joins them with " &amp;
        /// ".
        /// </summary>
        public string Until(params string[] texts) => Until(s => texts.All(s.Contains), 60, string.Join(" & ", texts));

        /// <summary>Where the output, from the given place on, first holds the text.</summary>
        public int WaitOutput(string text, int from = 0, int seconds = 60)
        {
            int at = -1;
            // Passing the index returned by an earlier call as from makes a test wait for lines in
            // order; Poll does not catch the exception IndexOf throws if from lies past the
            // current output.
            if (!H.Poll(() => (at = Output.IndexOf(text, from, StringComparison.Ordinal)) >= 0, seconds)) Fail("output never held " + text);
            return at;
        }

        public JObject Doc(string rel) => H.Read(Fire, rel);
        public void Edit(string rel, Action<JObject> change) => H.Edit(Fire, rel, change);
        /// <summary>
        /// Null when database.json is missing or the path selects nothing.
        /// </summary>
        public JToken Db(string path) => Doc("database.json")?.SelectToken(path);

        public void EditDb(Action<JObject> change) => Edit("database.json", change);
        /// <summary>
        /// Depends on Uid, so it needs the program's session file.
        /// </summary>
        public void EditUser(Action<JObject> change) => Edit(H.UserDoc(Uid), change);

        public string Guest()
        {
            Until("open panel: SignIn");
            Send("click SignIn/GuestButton");
            // The nickname check ends at an open quote, so it matches any nickname beginning with
            // Player.
            return Until("open panel: Profile", "Profile/LoginTypeText: Guest", "Profile/NicknameField: \"Player");
        }

        /// <summary>The paired VR app creates room R and sets it in the user's record.</summary>
        public void SetRoom(string room, string version = "0.0.1")
        {
            // Merging keeps whatever Release already holds; the room and the user's fields are two
            // separate locked edits, not one step.
            EditDb(db => db["Release"] = Merge(db["Release"], new JObject { ["rooms"] = new JObject { [room] = new JObject { ["created"] = "by VR" } } }));
            EditUser(u => { u["roomName"] = room; u["roomVersion"] = version; });
        }

        public static JObject Merge(JToken into, JObject add)
        {
            // A Release that is missing or not an object is replaced by a new object; otherwise
            // the existing object is changed in place, with values from add winning on the same
            // keys, so rooms {A} plus rooms {R} gives rooms {A, R}.
            var o = into as JObject ?? new JObject();
            o.Merge(add);
            return o;
        }

        /// <summary>Guest sign-in, the VR app's room, the connect button: connected on the screen panel.</summary>
        public string Connect(string room = "R")
        {
            Guest();
            SetRoom(room);
            // The button must show as [Connect] before it is clicked.
            Until("[Connect] Controls/ConnectButton");
            Send("click Controls/ConnectButton");
            return Until("open panel: Screen", "Connection: connected");
        }

        public void Stop()
        {
            if (_process == null || _process.HasExited) return;
            // Writing can fail with IOException when the program is already closing its input,
            // which is ignored since the wait below handles exit.
            try { Send("quit"); } catch (IOException) { }
            if (!_process.WaitForExit(30000)) _process.Kill();
            // The wait without a timeout also lets the redirected output handlers finish, so
            // Output is complete afterwards.
            _process.WaitForExit();
        }

        private void Fail(string message)
        {
            string o = Output;
            // Only the last 6000 characters of the program's output are attached, to keep failure
            // messages readable.
            throw new Xunit.Sdk.XunitException(message + "\n--- program output (end) ---\n" + (o.Length > 6000 ? o.Substring(o.Length - 6000) : o));
        }

        public void Dispose()
        {
            // If stopping fails the process is killed, and folder deletion errors are ignored, so
            // disposing never throws.
            try { Stop(); } catch (Exception) { try { _process.Kill(); } catch (Exception) { } }
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// In-process runs share one engine loop and one Firebase stand-in per test process, so their
    /// settings are set once, to fresh folders, before either reads them.
    /// </summary>
    public static class Env
    {
        public static readonly string Root = H.TempDir();
        public static readonly string Fire = Path.Combine(Root, "fire");
        public static readonly string Data = Path.Combine(Root, "data");

        /// <summary>
        /// Field initialisers run before this body, so the folders exist as paths by then; touching
        /// any Env member runs it once, before anything reads the variables. PRIRARIX_SCREEN_SIZE
        /// is set only here, not among App's defaults.
        /// </summary>
        static Env()
        {
            int storage = H.FreePort();
            Environment.SetEnvironmentVariable("PRIRARIX_DATA_DIR", Data);
            Environment.SetEnvironmentVariable("PRIRARIX_FIREBASE_DIR", Fire);
            Environment.SetEnvironmentVariable("PRIRARIX_STORAGE_PORT", storage.ToString());
            Environment.SetEnvironmentVariable("PRIRARIX_STORAGE_URL", $"http://127.0.0.1:{storage}/v0/b/");
            Environment.SetEnvironmentVariable("PRIRARIX_SCREEN_SIZE", "320x200");
        }

        /// <summary>This thread becomes the engine's main thread.</summary>
        public static void Init() => PlayerLoop.Initialize();

        /// <summary>Runs frames until the condition holds.</summary>
        public static void Until(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before each frame, so one already true runs no frame;
            // frames run on the calling thread, which Init made the main thread.
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
                PlayerLoop.RunFrame();
            }
        }

        public static T Run<T>(Task<T> task, int seconds = 30)
        {
            // Frames run until the task completes; Result then gives its value or throws an
            // AggregateException carrying its failure.
            Until(() => task.IsCompleted, seconds);
            return task.Result;
        }

        public static void Run(Task task, int seconds = 30)
        {
            Until(() => task.IsCompleted, seconds);
            // Wait rethrows the task's failure inside an AggregateException.
            task.Wait();
        }

        public static void Frames(double seconds)
        {
            // Runs frames for a fixed span of wall-clock time, whatever they do.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end) PlayerLoop.RunFrame();
        }

        /// <summary>
        /// One AvatarConfig per key, in argument order, each with _key set through Builder.Set and
        /// stored in the collection's _avatarConfigs.
        /// </summary>
        public static AvatarCollectionConfig Avatars(params string[] keys) => ScriptableObject.CreateInstance<AvatarCollectionConfig>(c => Builder.Set(c, "_avatarConfigs",
            keys.Select(k => ScriptableObject.CreateInstance<AvatarConfig>(a => Builder.Set(a, "_key", k))).ToArray()));

        /// <summary>
        /// Built once and cached; the Services getter fills it.
        /// </summary>
        private static DiContainer _services;
        public const string Email = "tester@example.com", Password = "password1";

        /// <summary>
        /// The project's Firebase services wired as ProjectInstaller binds them, initialised as
        /// FirebaseService does, with a registered user signed in and the profile tracked.
        /// </summary>
        public static DiContainer Services
        {
            get
            {
                // If an assertion or timeout below throws, nothing is cached, and the next access
                // rebuilds the container from scratch.
                if (_services != null) return _services;
                var c = new DiContainer();
                c.BindInstance(Avatars("avatar_a", "avatar_b"));
                c.BindInterfacesAndSelfTo<FirebaseAuthService>().AsSingle();
                c.BindInterfacesAndSelfTo<FirebaseFirestoreService>().AsSingle();
                c.BindInterfacesAndSelfTo<FirebaseDatabaseService>().AsSingle();
                c.BindInterfacesAndSelfTo<FirebaseStorageService>().AsSingle();
                c.BindInterfacesAndSelfTo<UserDataChangeTracker>().AsSingle();
                var auth = c.Resolve<FirebaseAuthService>();
                auth.Initialize();
                c.Resolve<FirebaseFirestoreService>().Initialize();
                c.Resolve<FirebaseStorageService>().Initialize();
                // The tracker is resolved, and so constructed, before the user is registered.
                c.Resolve<UserDataChangeTracker>();
                Assert.True(Run(auth.RegisterOrLinkWithEmailAndPassword(Email, Password)).IsSuccess);
                // The database service is initialised only after sign-in succeeds, then frames run
                // until the tracker holds user data.
                c.Resolve<FirebaseDatabaseService>().Initialize();
                Until(HasUserData);
                return _services = c;
            }
        }

        public static bool HasUserData()
        {
            // The private static UserData field is read by reflection; if it is renamed, GetField
            // gives null and GetValue throws.
            var f = typeof(UserDataChangeTracker).GetField("UserData", BindingFlags.Static | BindingFlags.NonPublic);
            return f.GetValue(null) != null;
        }

        /// <summary>
        /// The first call builds and signs in the shared container.
        /// </summary>
        public static T Get<T>() => Services.Resolve<T>();
        /// <summary>
        /// Throws if the auth service has no signed-in user.
        /// </summary>
        public static string Uid => Get<FirebaseAuthService>().User.UserId;
    }
}
