// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest, UnityWebRequestTexture and their download
// handlers): Unity cannot run here. A real HTTP GET that does not block the frame; only the members src/ calls.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly string uri;

        internal UnityWebRequest(string uri, DownloadHandler downloadHandler)
        {
            this.uri = uri;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, new DownloadHandler());

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    var response = await client.GetAsync(uri);
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode)
                        Fail(Result.ProtocolError, $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}");
                    else if (!downloadHandler.Receive())
                        Fail(Result.DataProcessingError, "Failed to process the downloaded data");
                    else
                        result = Result.Success;
                }
                catch (Exception e)
                {
                    Fail(Result.ConnectionError, "Cannot connect to destination host: " + (e.InnerException ?? e).Message);
                }
                operation.isDone = true;
            });
            return operation;
        }

        void Fail(Result failure, string message)
        {
            result = failure;
            error = message;
        }

        /// <summary>
        /// Dispose here does nothing and the background GET keeps running, whereas Unity's Dispose
        /// releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => Encoding.UTF8.GetString(data);

        internal virtual bool Receive() => true;
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public Texture2D texture { get; private set; }

        /// <summary> Reads the width and height from a PNG's header. </summary>
        internal override bool Receive()
        {
            // Unity decodes PNG and JPG images into pixels. This stub reads only the width and
            // height from a PNG header, so any other format ends as DataProcessingError and the
            // texture holds no pixels.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature))
                return false;
            int Read(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            texture = new Texture2D(Read(16), Read(20));
            return true;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, new DownloadHandlerTexture());
    }
}
