// Stand-in for the Unity engine: UnityWebRequest for file:// and http:// URLs. The request runs
// in the background; a coroutine yields its AsyncOperation until it is done.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient http = new HttpClient();

        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try { await Fetch(); }
                catch (Exception e) { Finish(Result.ConnectionError, e.Message); }
                op.isDone = true;
            });
            return op;
        }

        async Task Fetch()
        {
            var uri = new Uri(url);
            if (uri.IsFile)
            {
                if (!File.Exists(uri.LocalPath)) { Finish(Result.ConnectionError, "Cannot connect to destination host"); return; }
                downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
                Finish(Result.Success, null);
                return;
            }
            using (HttpResponseMessage response = await http.GetAsync(uri))
            {
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                int status = (int)response.StatusCode;
                if (status >= 400) Finish(Result.ProtocolError, "HTTP/1.1 " + status + " " + response.ReasonPhrase);
                else Finish(Result.Success, null);
            }
        }

        void Finish(Result r, string err)
        {
            result = r;
            error = err;
        }

        /// <summary>
        /// Does nothing in this stub, while Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }
}
