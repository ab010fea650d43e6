/*
 * Wraps a UnityWebRequest behind IWebRequest. Its state properties read the Unity request live,
 * and Send returns the Unity send operation wrapped as a Stone operation. Downloaded text and
 * bytes come from the Unity download handler. Disposal reports to the creating factory at once and
 * defers disposing the Unity request to the main thread through Dispatcher.
 */
using System;
using System.IO;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace Tornelia.Stone.Network
{
    public sealed class WebRequestUnity : IWebRequest,
                                          IDisposable
    {
        private readonly UnityWebRequest _webRequest;
        private readonly WebRequestFactory _factory;

        public string Uri { get; }

        public bool IsDone
        {
            get { return _webRequest.isDone; }
        }

        /// <summary>
        /// Only network-level errors count. An HTTP error status such as 404 leaves this false and
        /// shows only in ResponseCode.
        /// </summary>
        public bool HasFailed
        {
            get { return _webRequest.isNetworkError; }
        }

        public long ResponseCode
        {
            get { return _webRequest.responseCode; }
        }

        public string Error
        {
            get { return _webRequest.error; }
        }

        /// <summary>
        /// Always false, because GetResponseStream throws and the factory routes streamed requests
        /// to the .NET class.
        /// </summary>
        public bool IsResponseStreamed { get { return false; } }

        internal WebRequestUnity(WebRequestFactory factory, WebRequestMethod method, string uri, WWWForm form)
        {
            Uri = uri;
            // Only these four methods are mapped; for any other value _webRequest stays null.
            switch (method)
            {
                case WebRequestMethod.Get:
                    _webRequest = UnityWebRequest.Get(uri);
                    break;
                case WebRequestMethod.Post:
                    // The factory has already converted the form; a null form is passed through as
                    // is.
                    _webRequest = UnityWebRequest.Post(uri, form);
                    break;
                case WebRequestMethod.Head:
                    _webRequest = UnityWebRequest.Head(uri);
                    break;
                case WebRequestMethod.Delete:
                    _webRequest = UnityWebRequest.Delete(uri);
                    break;
            }
            _factory = factory;
        }

        public void SetRequestHeader(string name, string value)
        {
            _webRequest.SetRequestHeader(name, value);
        }

        public string GetRequestHeader(string name)
        {
            return _webRequest.GetRequestHeader(name);
        }

        public IStoneAsyncOperation Send()
        {
            Log.Info("Sending Unity WebRequest. URI: " + Uri); 
            return new AsyncOperationUnity(_webRequest.SendWebRequest());
        }

        /// <summary>
        /// With no download handler this returns an empty string, while GetDownloadedData returns
        /// null in the same case.
        /// </summary>
        public string GetDownloadedText()
        {
            if (_webRequest.downloadHandler == null)
            {
                Log.Info("WebRequestUnity: Tried to read text from download handler that is null");
                return "";
            }
            else
            {
                return _webRequest.downloadHandler.text;
            }
        }

        public byte[] GetDownloadedData()
        {
            if (_webRequest.downloadHandler == null)
            {
                Log.Info("WebRequestUnity: Tried to get data from download handler that is null");
                return null;
            }

            return _webRequest.downloadHandler.data;
        }

        public Stream GetResponseStream()
        {
            throw new NotSupportedException("WebRequestUnity does not support response streaming");
        }

        private void ReleaseUnmanagedResources()
        {
            _factory.OnRequestDestroyed(this);
            // Unity requires webrequest to be disposed on main thread...
            Dispatcher.InvokeAsync(() => { _webRequest.Dispose(); });
        }

        /// <summary>
        /// The flag is ignored: both disposal and finalization report to the factory and queue the
        /// Unity dispose, and calling Dispose twice repeats both steps.
        /// </summary>
        private void Dispose(bool disposing)
        {
            ReleaseUnmanagedResources();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~WebRequestUnity()
        {
            Dispose(false);
        }
    }
}
