// Stand-in for UnityEngine.Networking's UnityWebRequest: makes the real HTTP request with
// System.Net.HttpWebRequest on a worker thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success,
            ConnectionError,
            ProtocolError
        }

        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private readonly string _url;
        private HttpWebRequest _request;

        private UnityWebRequest(string url) => _url = url;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        /// <summary>
        /// Seconds; 0 waits as long as it takes.
        /// </summary>
        public int timeout { get; set; }
        /// <summary>
        /// Until the worker thread finishes, result reads Success in this stub, the enum's default;
        /// Unity's enum also has InProgress, which it reports until the request is done.
        /// </summary>
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>
        /// The operation's isDone turns true once the result, error and downloaded text are set.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            // A second SendWebRequest here starts another request on the same object, where Unity
            // throws because the request was already sent.
            _request = (HttpWebRequest)WebRequest.Create(_url);
            _request.Proxy = null;
            if (timeout > 0) _request.Timeout = _request.ReadWriteTimeout = timeout * 1000;
            foreach (var header in _headers)
            {
                _request.Headers[header.Key] = header.Value;
            }
            Task.Run(() =>
            {
                try
                {
                    HttpWebResponse response;
                    try
                    {
                        response = (HttpWebResponse)_request.GetResponse();
                        result = Result.Success;
                    }
                    catch (WebException e) when (e.Response is HttpWebResponse r)
                    {
                        response = r;
                        result = Result.ProtocolError;
                        error = $"HTTP/1.1 {(int)r.StatusCode} {r.StatusDescription}";
                    }
                    using (response)
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        downloadHandler.text = reader.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e is WebException w && w.Status == WebExceptionStatus.Timeout ? "Request timeout" : "Cannot connect to destination host";
                }
                finally
                {
                    operation.isDone = true;
                }
            });
            return operation;
        }

        public void Dispose() => _request?.Abort();
    }

    public class UnityWebRequestAsyncOperation
    {
        private volatile bool _isDone;

        public bool isDone { get => _isDone; internal set => _isDone = value; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }
}
