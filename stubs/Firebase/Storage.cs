// Stands in for Cloud Storage for Firebase (Firebase.Storage) and its REST listing: files are kept
// in the backend folder as storage/<bucket>/<path>, and GET /v0/b/<bucket>/o?prefix=<folder/> is
// answered on 127.0.0.1:PRIRARIX_STORAGE_PORT for a signed-in user's token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Auth;
using Newtonsoft.Json.Linq;

namespace Firebase.Storage
{
    public class FirebaseStorage
    {
        /// <summary>
        /// The app's configured bucket: the one FirebaseStorageService's STORAGE_BUCKET_URL names.
        /// </summary>
        private const string DEFAULT_BUCKET = "your-project-id.appspot.com";
        private static FirebaseStorage _instance;

        public static FirebaseStorage DefaultInstance
        {
            get
            {
                Backend.Init();
                if (_instance == null)
                {
                    _instance = new FirebaseStorage();
                    ServeListing();
                }
                return _instance;
            }
        }

        public StorageReference GetReferenceFromUrl(string url)
        {
            var uri = new Uri(url);
            return new StorageReference(this, uri.Host, Uri.UnescapeDataString(uri.AbsolutePath));
        }

        public StorageReference GetReference(string path) => new StorageReference(this, DEFAULT_BUCKET, path);

        /// <summary>
        /// A port already taken is left to the process serving it.
        /// </summary>
        private static void ServeListing()
        {
            string port = Environment.GetEnvironmentVariable("PRIRARIX_STORAGE_PORT") ?? "9451";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Storage listing not served on port {port}: {e.Message}");
                return;
            }
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try { Answer(context); } catch (Exception) { } finally { context.Response.Close(); }
                }
            }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext context)
        {
            string[] segments = context.Request.Url.AbsolutePath.Split('/');
            string token = context.Request.Headers["Authorization"];
            JObject answer;
            if (segments.Length != 5 || segments[1] != "v0" || segments[2] != "b" || segments[4] != "o")
            {
                context.Response.StatusCode = 404;
                answer = new JObject { ["error"] = "Not found" };
            }
            else if (token == null || !token.StartsWith("Bearer ") || !FirebaseAuth.IsToken(token.Substring(7)))
            {
                context.Response.StatusCode = 401;
                answer = new JObject { ["error"] = "A signed-in user's token is needed" };
            }
            else
            {
                answer = List(Uri.UnescapeDataString(segments[3]), context.Request.QueryString["prefix"] ?? "");
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// The files right in the folder as items and its subfolders as prefixes, both given as
        /// {name, bucket}, the form the caller reads.
        /// </summary>
        private static JObject List(string bucket, string prefix)
        {
            string root = Backend.PathOf("storage", bucket);
            var items = new JArray();
            var prefixes = new SortedSet<string>(StringComparer.Ordinal);
            if (Directory.Exists(root))
            {
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
                {
                    string name = file.Substring(root.Length).TrimStart('/');
                    if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    int slash = name.IndexOf('/', prefix.Length);
                    if (slash < 0) items.Add(new JObject { ["name"] = name, ["bucket"] = bucket });
                    else prefixes.Add(name.Substring(0, slash + 1));
                }
            }
            return new JObject { ["prefixes"] = new JArray(prefixes.Select(name => new JObject { ["name"] = name, ["bucket"] = bucket })), ["items"] = items };
        }
    }

    public class StorageReference
    {
        private readonly string _path;

        internal StorageReference(FirebaseStorage storage, string bucket, string path)
        {
            Storage = storage;
            Bucket = bucket;
            _path = string.Join("/", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public FirebaseStorage Storage { get; }
        public string Bucket { get; }
        public string Path => "/" + _path;
        public string Name => _path.Substring(_path.LastIndexOf('/') + 1);

        private string FilePath => Backend.PathOf("storage", Bucket, _path);

        public StorageReference Child(string path) => new StorageReference(Storage, Bucket, _path + "/" + path);

        public Task PutFileAsync(string localPath) => Task.Run(() => Backend.Locked(() => Backend.Replace(FilePath, temp => File.Copy(localPath, temp))));

        public Task GetFileAsync(string localPath) => Task.Run(() => File.Copy(ExistingFile(), localPath, true));

        public Task<byte[]> GetBytesAsync(long maxDownloadSizeBytes) => Task.Run(() =>
        {
            string file = ExistingFile();
            if (new FileInfo(file).Length > maxDownloadSizeBytes) throw new Exception($"{Path} is larger than {maxDownloadSizeBytes} bytes");
            return File.ReadAllBytes(file);
        });

        public Task DeleteAsync() => Task.Run(() => Backend.Locked(() => File.Delete(ExistingFile())));

        private string ExistingFile() => File.Exists(FilePath) ? FilePath : throw new Exception($"{Path} does not exist in {Bucket}");
    }
}
