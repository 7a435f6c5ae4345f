// Stand-in for the Unity engine (not Unity's code): web requests. A GET runs off the main thread
// (HttpClient for http, a file read for file://) and is seen done at the start of a later frame.
// As in the engine, a URL without a scheme reads as http://localhost/...
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient mClient = new HttpClient();
        private long mResponseCode;
        private string mUrl;

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public bool isHttpError { get { return mResponseCode >= 400; } }
        public bool isNetworkError { get; private set; }

        public string url
        {
            get { return mUrl; }
            set { mUrl = value.Contains("://") ? value : "http://localhost" + (value.StartsWith("/") ? "" : "/") + value; }
        }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, new DownloadHandler()); }

        /// <summary>
        /// A second call starts a second fetch here, while Unity refuses to send a request that has
        /// already been sent.
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            var operation = new AsyncOperation();
            var task = Task.Run(() => fetch(mUrl));
            Action poll = null;
            poll = () =>
            {
                if (!task.IsCompleted)
                {
                    Engine.mFrameStartActions.Add(poll);
                    return;
                }
                mResponseCode = task.Result.Item1;
                downloadHandler.data = task.Result.Item2;
                error = task.Result.Item3;
                isNetworkError = error != null && !isHttpError;
                isDone = operation.isDone = true;
                operation.progress = 1;
            };
            Engine.mFrameStartActions.Add(poll);
            return operation;
        }

        /// <summary>Nothing is held outside managed memory.</summary>
        public void Dispose() { }

        private static async Task<Tuple<long, byte[], string>> fetch(string url)
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile) return Tuple.Create(0L, File.ReadAllBytes(uri.LocalPath), (string)null);
                using (var response = await mClient.GetAsync(uri))
                {
                    var data = await response.Content.ReadAsByteArrayAsync();
                    var code = (int)response.StatusCode;
                    return Tuple.Create((long)code, data, code >= 400 ? "HTTP/1.1 " + code + " " + response.ReasonPhrase : null);
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create(0L, (byte[])null, ex.Message);
            }
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly bool mReadable;
        private Texture2D mTexture;

        public DownloadHandlerTexture(bool readable) { mReadable = readable; }

        /// <summary>The downloaded image, decoded on first use.</summary>
        public Texture2D texture
        {
            get
            {
                if (mTexture == null && data != null)
                {
                    mTexture = new Texture2D(2, 2);
                    mTexture.LoadImage(data, !mReadable);
                }
                return mTexture;
            }
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) { return new UnityWebRequest(uri, new DownloadHandlerTexture(!nonReadable)); }
    }
}
