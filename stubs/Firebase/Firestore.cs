// Stands in for Cloud Firestore (Firebase.Firestore): each document is a JSON file in the backend
// folder, firestore/<collection>/<document>[/<collection>/<document>...].json; a timestamp is
// written as {"$timestamp": "<ISO 8601 UTC>"}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase.Firestore
{
    public enum MetadataChanges { Exclude }

    public enum Source { Default }

    public sealed class SetOptions
    {
        public static SetOptions MergeAll { get; } = new SetOptions();
    }

    public sealed class Timestamp
    {
        internal readonly DateTime Time;

        internal Timestamp(DateTime time)
        {
            Time = time;
        }

        public static Timestamp GetCurrentTimestamp() => new Timestamp(DateTime.UtcNow);
    }

    public class FirebaseFirestore
    {
        private static FirebaseFirestore _instance;

        public static FirebaseFirestore DefaultInstance
        {
            get
            {
                Backend.Init();
                return _instance = _instance ?? new FirebaseFirestore();
            }
        }

        public CollectionReference Collection(string path) => new CollectionReference(path.Trim('/'));

        internal static JToken ToJson(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case Timestamp timestamp: return new JObject { ["$timestamp"] = timestamp.Time.ToString("o") };
                case string text: return text;
                case IDictionary map:
                    var json = new JObject();
                    foreach (DictionaryEntry entry in map) json[entry.Key.ToString()] = ToJson(entry.Value);
                    return json;
                case IEnumerable list: return new JArray(list.Cast<object>().Select(ToJson));
                default: return JToken.FromObject(value);
            }
        }

        /// <summary>
        /// Values as Firestore gives them: long, double, bool, string, null, Timestamp,
        /// Dictionary&lt;string, object&gt; and List&lt;object&gt;.
        /// </summary>
        internal static object FromJson(JToken token)
        {
            switch (token)
            {
                case JObject json when json.Count == 1 && json["$timestamp"] != null:
                    return new Timestamp(DateTime.Parse((string)json["$timestamp"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
                case JObject json: return json.Properties().ToDictionary(property => property.Name, property => FromJson(property.Value));
                case JArray list: return list.Select(FromJson).ToList();
                case JValue value: return value.Value;
                default: return null;
            }
        }
    }

    public class CollectionReference
    {
        private readonly string _path;

        internal CollectionReference(string path)
        {
            _path = path;
        }

        public DocumentReference Document(string id) => new DocumentReference(_path + "/" + id);

        public Task<QuerySnapshot> GetSnapshotAsync() => Task.Run(() =>
        {
            List<DocumentSnapshot> documents = Read().Values.ToList();
            return new QuerySnapshot(documents, documents.Select(document => new DocumentChange(document, DocumentChange.Type.Added)).ToList());
        });

        /// <summary>
        /// Gives the present documents as added first, then every change.
        /// </summary>
        public ListenerRegistration Listen(MetadataChanges metadataChanges, Action<QuerySnapshot> listener)
        {
            Dictionary<string, DocumentSnapshot> last = null;
            return new ListenerRegistration(Backend.Watch(post =>
            {
                Dictionary<string, DocumentSnapshot> documents = Read();
                var changes = new List<DocumentChange>();
                foreach (var document in documents)
                {
                    if (last == null || !last.TryGetValue(document.Key, out DocumentSnapshot old)) changes.Add(new DocumentChange(document.Value, DocumentChange.Type.Added));
                    else if (old.Text != document.Value.Text) changes.Add(new DocumentChange(document.Value, DocumentChange.Type.Modified));
                }
                foreach (var old in last ?? documents)
                {
                    if (!documents.ContainsKey(old.Key)) changes.Add(new DocumentChange(old.Value, DocumentChange.Type.Removed));
                }
                if (last == null || changes.Count > 0)
                {
                    var snapshot = new QuerySnapshot(documents.Values.ToList(), changes);
                    post(() => listener(snapshot));
                }
                last = documents;
            }));
        }

        private Dictionary<string, DocumentSnapshot> Read()
        {
            string folder = Backend.PathOf("firestore", _path);
            var documents = new Dictionary<string, DocumentSnapshot>();
            if (!Directory.Exists(folder)) return documents;
            foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(file => file, StringComparer.Ordinal))
            {
                DocumentSnapshot document = Document(Path.GetFileNameWithoutExtension(file)).Read();
                if (document.Exists) documents[file] = document;
            }
            return documents;
        }
    }

    public class DocumentReference
    {
        private readonly string _path;

        internal DocumentReference(string path)
        {
            _path = path;
        }

        private string FilePath => Backend.PathOf("firestore", _path + ".json");

        public CollectionReference Collection(string id) => new CollectionReference(_path + "/" + id);

        /// <summary>
        /// Replaces the document, or with SetOptions.MergeAll merges the given fields into it.
        /// </summary>
        public Task SetAsync(object data, SetOptions options = null) => Task.Run(() => Backend.Locked(() =>
        {
            var json = (JObject)FirebaseFirestore.ToJson(data);
            if (options != null && Backend.Parse(Backend.ReadText(FilePath)) is JObject old)
            {
                old.Merge(json, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
                json = old;
            }
            Backend.ReplaceText(FilePath, json.ToString());
        }));

        public Task DeleteAsync() => Task.Run(() => Backend.Locked(() =>
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }));

        public Task<DocumentSnapshot> GetSnapshotAsync(Source source = Source.Default) => Task.Run(Read);

        /// <summary>
        /// Gives the present state first, then every change.
        /// </summary>
        public ListenerRegistration Listen(MetadataChanges metadataChanges, Action<DocumentSnapshot> listener)
        {
            DocumentSnapshot last = null;
            return new ListenerRegistration(Backend.Watch(post =>
            {
                DocumentSnapshot document = Read();
                if (last == null || last.Text != document.Text) post(() => listener(document));
                last = document;
            }));
        }

        internal DocumentSnapshot Read() => new DocumentSnapshot(this, Backend.ReadText(FilePath));
    }

    public class ListenerRegistration
    {
        private readonly Action _stop;

        internal ListenerRegistration(Action stop)
        {
            _stop = stop;
        }

        public void Dispose() => _stop();
    }

    public class DocumentSnapshot
    {
        internal readonly string Text;
        private readonly JObject _data;

        internal DocumentSnapshot(DocumentReference reference, string text)
        {
            Reference = reference;
            Text = text;
            _data = Backend.Parse(text) as JObject;
        }

        public DocumentReference Reference { get; }
        public bool Exists => _data != null;

        public Dictionary<string, object> ToDictionary() => (Dictionary<string, object>)FirebaseFirestore.FromJson(_data);

        public bool ContainsField(string field) => _data?[field] != null;

        public bool TryGetValue<T>(string field, out T value)
        {
            value = default;
            if (!ContainsField(field)) return false;
            try
            {
                object stored = FirebaseFirestore.FromJson(_data[field]);
                value = stored is T typed ? typed : (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class QuerySnapshot
    {
        private readonly List<DocumentChange> _changes;

        internal QuerySnapshot(List<DocumentSnapshot> documents, List<DocumentChange> changes)
        {
            Documents = documents;
            _changes = changes;
        }

        public IEnumerable<DocumentSnapshot> Documents { get; }

        public IEnumerable<DocumentChange> GetChanges() => _changes;
    }

    public class DocumentChange
    {
        public enum Type { Added, Modified, Removed }

        internal DocumentChange(DocumentSnapshot document, Type changeType)
        {
            Document = document;
            ChangeType = changeType;
        }

        public DocumentSnapshot Document { get; }
        public Type ChangeType { get; }
    }
}
