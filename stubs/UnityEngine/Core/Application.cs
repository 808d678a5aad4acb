// Stand-in for the Unity engine's Debug, Application, PlayerPrefs, JsonUtility, Screen and
// SystemInfo. Settings: PRIRARIX_DATA_DIR (persistentDataPath), PRIRARIX_SCREEN_SIZE (WxH).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message?.ToString(), "");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString(), "");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString(), new System.Diagnostics.StackTrace(1, false).ToString());
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.ToString());

        /// <summary>
        /// Prints to stdout and raises Application.logMessageReceived on the main thread (work logged
        /// from other threads is handed to it for the next frame).
        /// </summary>
        private static void Write(LogType type, string message, string stackTrace)
        {
            Console.WriteLine(type == LogType.Log ? message : type == LogType.Exception ? $"[{type}] {stackTrace}" : $"[{type}] {message}");
            if (PlayerLoop.IsMainThread) Application.RaiseLog(message, stackTrace, type);
            else PlayerLoop.Post(() => Application.RaiseLog(message, stackTrace, type));
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string _dataPath;

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// PRIRARIX_DATA_DIR, default ~/.local/share/Prirarix; created if missing.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                if (_dataPath == null)
                {
                    _dataPath = Environment.GetEnvironmentVariable("PRIRARIX_DATA_DIR");
                    if (string.IsNullOrEmpty(_dataPath)) _dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/Prirarix");
                    Directory.CreateDirectory(_dataPath);
                }
                return _dataPath;
            }
        }

        /// <summary>
        /// Logs the address and opens nothing.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    /// <summary>
    /// Kept in playerprefs.json under persistentDataPath; written by Save and on quitting.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, object> Values => _values ??= File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : new Dictionary<string, object>();

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            if (_values != null) File.WriteAllText(FilePath, JsonConvert.SerializeObject(_values, Formatting.Indented));
        }
    }

    /// <summary>
    /// Public and [SerializeField] fields, as Unity writes them (a null string is written as "").
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { ContractResolver = new FieldResolver() };

        public static string ToJson(object obj) => obj == null ? "" : JsonConvert.SerializeObject(obj, _settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, _settings);

        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                {
                    fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Cloner.IsSerializable(f.FieldType)));
                }
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                if (p.PropertyType == typeof(string)) p.ValueProvider = new NonNullString(p.ValueProvider);
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                c.DefaultCreator ??= () => Cloner.NewInstance(objectType);
                return c;
            }
        }

        private sealed class NonNullString : IValueProvider
        {
            private readonly IValueProvider _inner;

            public NonNullString(IValueProvider inner) => _inner = inner;
            public object GetValue(object target) => _inner.GetValue(target) ?? "";
            public void SetValue(object target, object value) => _inner.SetValue(target, value);
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class Screen
    {
        /// <summary>
        /// PRIRARIX_SCREEN_SIZE as WxH, default 1920x1080.
        /// </summary>
        public static Resolution currentResolution
        {
            get
            {
                var parts = (Environment.GetEnvironmentVariable("PRIRARIX_SCREEN_SIZE") ?? "").Split('x');
                return parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h)
                    ? new Resolution { width = w, height = h } : new Resolution { width = 1920, height = 1080 };
            }
        }
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
    }
}
