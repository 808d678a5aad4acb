// Stands in for the Firebase Realtime Database (Firebase.Database): the whole tree is the backend
// folder's database.json, changed under the backend's lock. On-disconnect removals are kept in
// ondisconnect/<pid>-<process start> and carried out when this process ends, or by any process
// using the backend once it finds that process gone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public class FirebaseDatabase
    {
        private static FirebaseDatabase _instance;
        private static readonly HashSet<string> _onDisconnect = new HashSet<string>();
        private static readonly string _treePath = Backend.PathOf("database.json");
        internal static readonly string ClientFile = OnDisconnectFile(Process.GetCurrentProcess().Id);

        public static FirebaseDatabase DefaultInstance
        {
            get
            {
                Backend.Init();
                return _instance = _instance ?? new FirebaseDatabase();
            }
        }

        public void SetPersistenceEnabled(bool enabled)
        {
        }

        public DatabaseReference GetReference(string path) => new DatabaseReference(path);

        internal static string[] Split(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        internal static JToken Find(JToken node, string path)
        {
            foreach (string key in Split(path)) node = (node as JObject)?[key];
            return node;
        }

        internal static JToken Read(string path) => Find(Backend.Parse(Backend.ReadText(_treePath)), path);

        internal static void Write(string path, JToken value) => Backend.Locked(() => Change(path, value));

        /// <summary>
        /// Sets or (with null) removes the value at path; empty objects disappear, as in the database.
        /// </summary>
        private static void Change(string path, JToken value)
        {
            JObject node = Backend.Parse(Backend.ReadText(_treePath)) as JObject ?? new JObject();
            JObject root = node;
            string[] keys = Split(path);
            for (int i = 0; i < keys.Length - 1; i++)
            {
                if (!(node[keys[i]] is JObject child)) node[keys[i]] = child = new JObject();
                node = child;
            }
            node[keys[keys.Length - 1]] = value ?? JValue.CreateNull();
            Prune(root);
            Backend.ReplaceText(_treePath, root.ToString());
        }

        private static bool Prune(JToken token)
        {
            if (!(token is JObject json)) return token.Type == JTokenType.Null;
            foreach (JProperty property in json.Properties().ToList())
            {
                if (Prune(property.Value)) property.Remove();
            }
            return !json.HasValues;
        }

        internal static void AddOnDisconnect(string path) => Backend.Locked(() =>
        {
            lock (_onDisconnect)
            {
                _onDisconnect.Add(path);
                Backend.ReplaceText(ClientFile, string.Join("\n", _onDisconnect));
            }
        });

        internal static void CarryOut(string file)
        {
            if (!File.Exists(file)) return;
            Backend.Locked(() =>
            {
                string paths = Backend.ReadText(file);
                if (paths == null) return;
                foreach (string path in paths.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) Change(path, null);
                File.Delete(file);
            });
        }

        internal static void CarryOutForDeadClients()
        {
            string folder = Path.GetDirectoryName(ClientFile);
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder))
            {
                if (int.TryParse(Path.GetFileName(file).Split('-')[0], out int pid) && Path.GetFileName(OnDisconnectFile(pid)) != Path.GetFileName(file)) CarryOut(file);
            }
        }

        /// <summary>
        /// Names a process by its pid and its start time, so a reused pid is not taken for it.
        /// </summary>
        private static string OnDisconnectFile(int pid)
        {
            string start = "";
            try
            {
                string stat = File.ReadAllText($"/proc/{pid}/stat");
                start = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[19];
            }
            catch (IOException)
            {
            }
            return Backend.PathOf("ondisconnect", $"{pid}-{start}");
        }
    }

    public class DatabaseReference
    {
        private readonly string _path;
        private readonly Dictionary<(EventHandler<ChildChangedEventArgs>, bool), Action> _stops = new Dictionary<(EventHandler<ChildChangedEventArgs>, bool), Action>();

        internal DatabaseReference(string path)
        {
            _path = string.Join("/", FirebaseDatabase.Split(path));
        }

        public string Key => FirebaseDatabase.Split(_path).LastOrDefault();

        public DatabaseReference Child(string path) => new DatabaseReference(_path + "/" + path);

        public Task<DataSnapshot> GetValueAsync() => Task.Run(() => new DataSnapshot(Key, FirebaseDatabase.Read(_path)));

        public Task SetRawJsonValueAsync(string json) => Task.Run(() => FirebaseDatabase.Write(_path, Backend.Parse(json)));

        public Task SetValueAsync(object value) => Task.Run(() => FirebaseDatabase.Write(_path, value == null ? null : JToken.FromObject(value)));

        public Task RemoveValueAsync() => Task.Run(() => FirebaseDatabase.Write(_path, null));

        public OnDisconnect OnDisconnect() => new OnDisconnect(_path);

        /// <summary>
        /// Children already there are reported as added to a new handler.
        /// </summary>
        public event EventHandler<ChildChangedEventArgs> ChildAdded
        {
            add => Listen(value, true);
            remove => Unlisten(value, true);
        }

        /// <summary>
        /// The snapshot holds the child's last data.
        /// </summary>
        public event EventHandler<ChildChangedEventArgs> ChildRemoved
        {
            add => Listen(value, false);
            remove => Unlisten(value, false);
        }

        private void Listen(EventHandler<ChildChangedEventArgs> handler, bool added)
        {
            Dictionary<string, JToken> last = null;
            _stops[(handler, added)] = Backend.Watch(post =>
            {
                var children = (FirebaseDatabase.Read(_path) as JObject)?.Properties().ToDictionary(child => child.Name, child => child.Value) ?? new Dictionary<string, JToken>();
                Dictionary<string, JToken> before = last ?? (added ? new Dictionary<string, JToken>() : children);
                foreach (var child in added ? children : before)
                {
                    if ((added ? before : children).ContainsKey(child.Key)) continue;
                    var args = new ChildChangedEventArgs(new DataSnapshot(child.Key, child.Value));
                    post(() => handler(this, args));
                }
                last = children;
            });
        }

        private void Unlisten(EventHandler<ChildChangedEventArgs> handler, bool added)
        {
            if (!_stops.TryGetValue((handler, added), out Action stop)) return;
            stop();
            _stops.Remove((handler, added));
        }
    }

    public class OnDisconnect
    {
        private readonly string _path;

        internal OnDisconnect(string path)
        {
            _path = path;
        }

        public Task RemoveValue() => Task.Run(() => FirebaseDatabase.AddOnDisconnect(_path));
    }

    public class ChildChangedEventArgs : EventArgs
    {
        internal ChildChangedEventArgs(DataSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public DataSnapshot Snapshot { get; }
    }

    public class DataSnapshot
    {
        private readonly JToken _value;

        internal DataSnapshot(string key, JToken value)
        {
            Key = key;
            _value = value;
        }

        public string Key { get; }
        public bool Exists => _value != null;

        public bool HasChild(string path) => FirebaseDatabase.Find(_value, path) != null;

        public DataSnapshot Child(string path) => new DataSnapshot(FirebaseDatabase.Split(path).Last(), FirebaseDatabase.Find(_value, path));

        public string GetRawJsonValue() => _value?.ToString(Formatting.None);
    }
}
