/*
 * Stand-in for the Unity engine's UnityWebRequest and download handlers. SendWebRequest makes
 * the real HTTP call on a background task and hands the body to the download handler chunk by
 * chunk as it arrives; a handler that refuses a chunk aborts the request. Only a failure to reach
 * the server or to read the body counts as a network error; an HTTP error status sets error and
 * responseCode alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly string _url;
        private readonly string _method;
        private readonly byte[] _body;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Task _sending;

        private UnityWebRequest(string url, string method, DownloadHandler downloadHandler, WWWForm form = null)
        {
            _url = url;
            _method = method;
            this.downloadHandler = downloadHandler;
            if (form != null)
            {
                _body = form.data;
                foreach (KeyValuePair<string, string> header in form.headers)
                {
                    _headers[header.Key] = header.Value;
                }
            }
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer());
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), formData);
        }

        public static UnityWebRequest Head(string uri)
        {
            return new UnityWebRequest(uri, "HEAD", null);
        }

        public static UnityWebRequest Delete(string uri)
        {
            return new UnityWebRequest(uri, "DELETE", null);
        }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone
        {
            get { return _sending != null && _sending.IsCompleted; }
        }

        public bool isNetworkError { get; private set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            string value;
            return _headers.TryGetValue(name, out value) ? value : "";
        }

        /// <summary>
        /// Each call here starts a new background send and returns a plain AsyncOperation. Unity
        /// returns a UnityWebRequestAsyncOperation and throws if the same request is sent a second
        /// time.
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            _sending = Task.Run(Perform);
            return new AsyncOperation(_sending);
        }

        private async Task Perform()
        {
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(_method), _url))
                {
                    if (_body != null)
                    {
                        request.Content = new ByteArrayContent(_body);
                    }
                    foreach (KeyValuePair<string, string> header in _headers)
                    {
                        if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        {
                            request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                    using (HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        responseCode = (long)response.StatusCode;
                        if (responseCode >= 400)
                        {
                            error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        }
                        if (downloadHandler != null)
                        {
                            await Receive(response);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }

        private async Task Receive(HttpResponseMessage response)
        {
            if (response.Content.Headers.ContentLength.HasValue)
            {
                downloadHandler.ReceiveContentLength((int)response.Content.Headers.ContentLength.Value);
            }
            using (Stream body = await response.Content.ReadAsStreamAsync())
            {
                var chunk = new byte[64 * 1024];
                int read;
                while ((read = await body.ReadAsync(chunk, 0, chunk.Length)) > 0)
                {
                    if (!downloadHandler.ReceiveData(chunk, read))
                    {
                        isNetworkError = true;
                        error = "Download handler refused data";
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Dispose here only drops the handler reference. Unity's Dispose also releases the
        /// request's native resources and, by default, disposes the download handler.
        /// </summary>
        public void Dispose()
        {
            downloadHandler = null;
        }
    }

    /// <summary>
    /// Base of the download handlers: text and data read what the handler kept.
    /// </summary>
    public abstract class DownloadHandler
    {
        public byte[] data
        {
            get { return GetData(); }
        }

        public string text
        {
            get
            {
                byte[] bytes = GetData();
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
        }

        protected internal virtual byte[] GetData()
        {
            return null;
        }

        protected internal virtual bool ReceiveData(byte[] data, int dataLength)
        {
            return true;
        }

        protected internal virtual void ReceiveContentLength(int contentLength)
        {
        }
    }

    public abstract class DownloadHandlerScript : DownloadHandler
    {
    }

    /// <summary>
    /// Keeps the whole body in memory, as the engine's default handler for Get and Post.
    /// </summary>
    internal sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream _received = new MemoryStream();

        protected internal override byte[] GetData()
        {
            return _received.ToArray();
        }

        protected internal override bool ReceiveData(byte[] data, int dataLength)
        {
            _received.Write(data, 0, dataLength);
            return true;
        }
    }
}
