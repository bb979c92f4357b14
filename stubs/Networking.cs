// Stand-in for UnityEngine.Networking: real HTTP through HttpClient, with only the members that the launcher calls.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly string url;
        long received, length;
        volatile bool done;

        internal UnityWebRequest(string url) { this.url = url; }

        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => done;
        public float downloadProgress => length > 0 ? (float)Interlocked.Read(ref received) / length : 0f;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Task.Run(Fetch);
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task Fetch()
        {
            try
            {
                using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // A failing status leaves the download handler empty here, while Unity still
                // passes an error response's body to it.
                if (!response.IsSuccessStatusCode)
                {
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
                else
                {
                    length = response.Content.Headers.ContentLength ?? -1;
                    using (Stream body = await response.Content.ReadAsStreamAsync())
                    using (Stream sink = downloadHandler.Open())
                    {
                        var buffer = new byte[65536];
                        int n;
                        while ((n = await body.ReadAsync(buffer)) > 0)
                        {
                            sink.Write(buffer, 0, n);
                            Interlocked.Add(ref received, n);
                        }
                    }
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
            done = true;
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose aborts a request that is still in progress and
        /// releases it.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }

        public override bool isDone => request.isDone;
    }

    public class DownloadHandler
    {
        internal readonly MemoryStream buffer = new MemoryStream();

        internal virtual Stream Open() => buffer;

        public string text => Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>Streams the body to a file.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;

        public DownloadHandlerFile(string path) { this.path = path; }

        internal override Stream Open() => File.Create(path);
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// Keeps the body's raw bytes without decoding them, unlike Unity, which decodes the image
        /// into a Texture2D.
        /// </summary>
        public static Texture GetContent(UnityWebRequest www) => new Texture { data = www.downloadHandler.buffer.ToArray() };
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture() };
    }
}
