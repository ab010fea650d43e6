/*
 * Downloads data over HTTP with HttpWebRequest and delivers the bytes to a per-request callback,
 * with pause, cancel and retry support. ObtainData builds a RequestInfo and either queues it while
 * paused or hands it to Download. Download decides on the dispatcher whether to give up, raise an
 * error handler or start the LoadAssetBundle coroutine. That coroutine runs the blocking
 * GetResponse and DownloadData calls through Futures, polls a finished flag each frame, reports
 * status through OnHTTPResponse and feeds every failure back into Download with an updated retry
 * count. _downloading tracks in-flight requests by URI for IsCurrentlyDownloading and for Dispose,
 * which marks them canceled.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Cache;
using System.Threading;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Network;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;

namespace Tornelia.Stone.Resources.Internal
{
    /// <summary>
    ///  Class for download data on internet, using HttpWebRequest.
    ///     Download is asynchronous and may be paused and/or canceled.
    /// </summary>
    internal class RemoteDataProvider : IDisposable, IRemoteDataProvider
    {
        /// <summary>
        /// Raised for each response outcome: a status code with its description, code 0 with an
        /// exception message or "empty url", or null when a canceled request gets its response.
        /// </summary>
        public event Action<HTTPResponseInfo> OnHTTPResponse;

        /// <summary>
        /// Holds only requests made through ObtainData while paused; retries go straight through
        /// Download and never land here.
        /// </summary>
        private readonly ConcurrentQueue<RequestInfo> _pausedRequests = new ConcurrentQueue<RequestInfo>();
        /// <summary>
        /// In-flight requests keyed by URI. An entry is added when LoadAssetBundleInternal starts
        /// an attempt and removed when LoadAssetBundle finishes it, so two requests for the same
        /// URI share one entry.
        /// </summary>
        private readonly ConcurrentSortedDictionary<string, RequestInfo> _downloading = new ConcurrentSortedDictionary<string, RequestInfo>();

        private Action<DownloadException> _onRemoteError;
        private Action<string> _onLocalError;

        private bool _isPaused;

        /// <summary>
        /// Download gives up once retryCount exceeds this, so a request gets its first attempt plus
        /// 30 counted retries: retry 30 still runs, and retry 31 reports failure.
        /// </summary>
        private const int LoadBundleRetryLimit = 30;

        private SharedObjects _shared;

        public RemoteDataProvider(Action<DownloadException> onRemoteError, Action<string> onLocalError, SharedObjects shared)
        {
            _onRemoteError = onRemoteError;
            _onLocalError = onLocalError;
            _shared = shared;
        }

        /// <summary>
        /// Cancelling only sets the Canceled flag; HTTP work already running continues, and
        /// LoadAssetBundleInternal drops the result when it sees the flag. Keys are copied first so
        /// the dictionary is not walked while entries change.
        /// </summary>
        public void Dispose()
        {
            _pausedRequests.Clear();

            string[] requestKeysCopy = _downloading.GetKeysArray();
            for (int i = 0; i < requestKeysCopy.Length; i++)
            {
                if (_downloading.TryGetValue(requestKeysCopy[i], out RequestInfo requestInfo) && requestInfo != null)
                {
                    requestInfo.Canceled = true;
                }
            }

            _downloading.Clear();

            _onRemoteError = null;
        }

        /// <summary>
        /// Can be false during the one-second pause before a retry, because a retry re-registers
        /// its URI only after that wait.
        /// </summary>
        public bool IsCurrentlyDownloading => _downloading.Count > 0;

        public bool IsPaused
        {
            get => _isPaused;

            // Unpausing drains the queue in order and starts each queued request fresh with
            // retryCount 0. Setting true only diverts new ObtainData calls; requests already in
            // flight and their retries keep running.
            set
            {
                _isPaused = value;

                if (_isPaused)
                {
                    return;
                }

                while (_pausedRequests.Count > 0)
                {
                    RequestInfo request = _pausedRequests.Dequeue();
                    if (request != null)
                    {
                        Download(request, 0);
                    }
                }
            }
        }

        public string GetFullUriToStaticData(string partialUri)
        {
            // Plain concatenation that adds no separator, so any slash between host and path must
            // already be in one of the two strings.
            return _shared.HostURI + partialUri;
        }

        public void ObtainStaticData(string partialUri, ObtainDataCallback callback, Action<long,float> progress, Tornelia.Stone.Utils.StaticBuffer staticBuffer, bool retryOnFail = true)
        {
            string uri = GetFullUriToStaticData(partialUri);
            ObtainData(uri, callback, progress, staticBuffer, retryOnFail);
        }

        /// <summary>
        /// With retryOnFail false, the first failure ends in the callback with null data and length
        /// 0. Without a StaticBuffer the body is read into a new array; with one, it is read into
        /// that buffer, which may be resized.
        /// </summary>
        public void ObtainData(string uri, ObtainDataCallback callback, Action<long, float> progress, StaticBuffer staticBuffer = null, bool retryOnFail = true)
        {
            RequestInfo request = new RequestInfo
            {
                Uri = uri,
                Callback = callback,
                Progress = progress,
                StaticBuffer = staticBuffer,
                RetryOnFail = retryOnFail
            };

            if (IsPaused)
            {
                _pausedRequests.Enqueue(request);
            }
            else
            {
                Download(request, 0);
            }
        }

        private void Download(RequestInfo info, int retryCount, Exception lastException = null)
        {
            // Entry point for every attempt, given the previous failure or null. A WebException
            // that carried an HTTP response has its status code logged and the response closed,
            // since HttpWebRequest reports non-success statuses that way; otherwise 0 is logged,
            // as on a first attempt.
            var webException = lastException as WebException;

            System.Net.HttpWebResponse response = webException?.Response as System.Net.HttpWebResponse;
            Log.ServerResponse(info.Uri, string.Empty, response != null ? (long)response.StatusCode : 0);
            response?.Close();

            // Checked before the retry limit and the DNS case, so with retries off any failure,
            // including a DNS failure, ends in the callback with null data.
            if (!info.RetryOnFail && retryCount > 0)
            {
                Log.Info("RemoteDataProvider Download failed: " + lastException);
                info.Callback(null, 0);
                return;
            }

            if (retryCount > LoadBundleRetryLimit)
            {
                // Diagnostics are recorded here, before the user-facing error is raised on the
                // dispatcher below.
                ReportException(info.Uri, lastException, LoadBundleRetryLimit);
            }

            // Marshal the exception handling back to the main thread
            Dispatcher.InvokeAsync(() =>
            {
                // A DNS failure ends the request at once, whatever the retry count, and the
                // request's callback is never called.
                if (webException != null && webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    Log.Warning("DNS Failure", info.Uri);
                    _onLocalError?.Invoke($"DNS Failure. Status: {webException.Status}");
                }
                else if (retryCount > LoadBundleRetryLimit)
                {
                    // Download retry limit reached
                    Log.Info("Download failed. URI: " + info.Uri);

                    const string deviceNotificationText = " Please check your internet connection and try again.";

                    // Network-level failures go to the local-error handler with the WebException
                    // status. Failures without a WebException (bad status codes, length
                    // mismatches, other exceptions) go to the remote-error handler as a
                    // DownloadException with code 0. In both cases the request's callback is not
                    // called.
                    if (webException != null)
                    {
                        if (webException.Status == WebExceptionStatus.ConnectFailure)
                        {
                            Log.Info("WebException when trying to download data", webException.ToString());
                        }
                        else
                        {
                            Log.Warning("WebException when trying to download data: " + webException.Status, webException.ToString());
                        }
                        _onLocalError?.Invoke("Downloading failed after too many retries." + deviceNotificationText + " " + "Status: " + webException.Status);
                    }
                    else
                    {
                        _onRemoteError?.Invoke(new DownloadException("Downloading failed after too many retries. " + deviceNotificationText, info.Uri, 0, ""));
                    }
                }
                else
                {
                    // Within the limit: starts the next attempt, passing retryCount along so
                    // LoadAssetBundle can decide whether to wait first.
                    CoroutineRunner.Run(LoadAssetBundle(info, retryCount));
                }
            });

        }

        /// <summary>
        /// Records a diagnostics snapshot for a request that ran out of retries, only when the
        /// diagnostics gate allows it. Name-resolution failures and timeouts get their own problem
        /// types; every other WebException status and every non-web exception counts as a
        /// connection failure. Any exception thrown while building the snapshot is logged and
        /// swallowed, so the failure path in Download still goes on.
        /// </summary>
        private void ReportException(string uri, Exception exception, int retryCount)
        {
            if (!NetworkDiagnostics.Instance.ShouldPerformSnapshots.Invoke())
            {
                return;
            }

            try
            {
                Log.Info("Performing network request snapshot on RemoteDataProvider error...");
                NetworkDiagnostics.Instance.PerformRequestSnapshot(
                    (snapshot) =>
                    {
                        snapshot.TargetUri = uri;
                        snapshot.IsCritical = true;
                        snapshot.RetryCount = retryCount;

                        var exceptionIsWebException = exception as WebException;

                        if (exceptionIsWebException != null)
                        {
                            switch (exceptionIsWebException.Status)
                            {
                                case WebExceptionStatus.NameResolutionFailure:
                                    {
                                        snapshot.ProblemType = NetworkProblemType.StaticDataAddressResolveFailed;
                                        break;
                                    }
                                case WebExceptionStatus.Timeout:
                                    {
                                        snapshot.ProblemType = NetworkProblemType.StaticDataTimeout;
                                        break;
                                    }
                                case WebExceptionStatus.UnknownError:
                                default:
                                    {
                                        snapshot.ProblemType = NetworkProblemType.StaticDataConnectionFailed;
                                        break;
                                    }
                            }

                            snapshot.AddAuxiliaryInfo("WebException Status", exceptionIsWebException.Status.ToString());
                            snapshot.AddAuxiliaryInfo("WebException Content", exceptionIsWebException.ToString());
                            snapshot.ProblemDescription = exceptionIsWebException.Message;
                        }
                        else
                        {
                            snapshot.ProblemType = NetworkProblemType.StaticDataConnectionFailed;
                            snapshot.ProblemDescription = $"Exception while downloading static data that is not a WebException";

                            if (exception != null)
                            {
                                snapshot.AddAuxiliaryInfo("Exception Content", exception.ToString());
                            }
                            else
                            {
                                snapshot.AddAuxiliaryInfo("Exception Content", "null");
                            }
                        }
                    });

                NetworkDiagnostics.Instance.InvokeOnRemoteDataProviderError();
            }
            catch (Exception exceptionWhileGeneratingSnapshot)
            {
                Log.Warning("Exception while generating request snapshot", exceptionWhileGeneratingSnapshot.ToString());
            }
        }

        /// <summary>
        /// Wraps one attempt. It waits one second whenever retryCount is above 0, so a
        /// buffer-resize restart on the first attempt runs without delay. It brackets the work with
        /// WebRequestFactory notifications and clears the URI from _downloading when the attempt
        /// ends, whether it succeeded or handed off to a retry.
        /// </summary>
        private IEnumerator LoadAssetBundle(RequestInfo info, int retryCount)
        {
            string uri = info.Uri;

            if (retryCount > 0)
            {
                yield return new UnityEngine.WaitForSeconds(1);
            }

            WebRequestFactory.Default.OnMiscRequestCreated(uri);
            yield return LoadAssetBundleInternal(info, retryCount);
            WebRequestFactory.Default.OnMiscRequestDestroyed(uri);
            _downloading.Remove(info.Uri);
        }

        /// <summary>
        /// Runs one attempt in two background phases, each through a Future whose lambda sets
        /// isFinished while this coroutine yields once per frame until it sees the flag. Results
        /// come back through captured locals rather than return values. Every failure ends in a
        /// call to Download, which either schedules the next attempt or reports the final error.
        /// </summary>
        private IEnumerator LoadAssetBundleInternal(RequestInfo info, int retryCount)
        {
            // A null request or an empty URI only raises OnHTTPResponse with code 0; no callback
            // or retry follows.
            if (string.IsNullOrEmpty(info?.Uri ?? null))
            {
                OnHTTPResponse?.Invoke(new HTTPResponseInfo(0, "empty url"));
                yield break;
            }

            // Registered only once the attempt really starts, after any retry delay.
            _downloading[info.Uri] = info;
            Log.Message(MessageType.Trace, $"Requesting reposnse from HttpWebRequest. URI: {info.Uri}");

            // needed for background threading
            bool isFinished = false;
            HttpWebResponse response = null;
            Exception exception = null;

            var future = new Future<object>();
            future.Process(() =>
            {
                response = GetResponse(info.Uri, out exception);
                isFinished = true;
                Thread.MemoryBarrier(); //reading isFinished - it could be false if optimized
                return null;
            });

            while (!isFinished)
            {
                yield return null;
            }

            // Connection-level failures land here, including WebExceptions for HTTP error
            // statuses. The exception goes to Download so it can spot a DNS failure and log the
            // status code.
            if (exception != null)
            {
                string failReason = exception.Message;
                if (exception.InnerException != null)
                {
                    failReason += "\n" + exception.InnerException.Message;
                }

                OnHTTPResponse?.Invoke(new HTTPResponseInfo(0, $"GetResponse exception: {failReason}"));
                Download(info, retryCount + 1, exception);
                yield break;
            }

            try
            {
                Log.Message(MessageType.Trace, $"HttpWebRequest finished! URI: {info.Uri}");

                // Cancellation is checked only after a response arrives: a canceled request
                // reports null and its callback is never called.
                if (info.Canceled)
                {
                    OnHTTPResponse?.Invoke(null);
                    yield break;
                }

                Log.Info("Got response. Headers: ", response.Headers);

                // Only 200 counts as success. 409, 504, 408 and any other non-OK status that
                // reaches this point are reported and retried with the count increased and no
                // exception, so once past the limit they end as a remote error.
                if (response.StatusCode == HttpStatusCode.Conflict || response.StatusCode == HttpStatusCode.GatewayTimeout || response.StatusCode == HttpStatusCode.RequestTimeout)
                {
                    OnHTTPResponse?.Invoke(new HTTPResponseInfo((long)response.StatusCode, "remote data: " + response.StatusDescription ?? string.Empty));

                    Download(info, retryCount + 1, null);
                    yield break;
                }

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    OnHTTPResponse?.Invoke(new HTTPResponseInfo((long)response.StatusCode, "remote data: " + response.StatusDescription ?? string.Empty));

                    Download(info, retryCount + 1, null);
                    yield break;
                }

                // needed for background threading
                byte[] data = null;

                // Locals are reset and reused for the body-reading phase, whose lambda writes them
                // from the background side.
                isFinished = false;
                exception = null;
                long dataProgress = 0;
                float normalizedProgress = 0;
                int dataLength = 0;
                bool silentRetry = false;

                future = new Future<object>();
                future.Process(() =>
                {
                    data = DownloadData(info.StaticBuffer, response, out dataLength,
                        out exception, ref dataProgress, ref normalizedProgress, out silentRetry);
                    isFinished = true;
                    Thread.MemoryBarrier(); //reading isFinished - it could be false if optimized
                    return null;
                });

                // Progress is sampled once per frame from values DownloadData publishes, so the
                // callback sees the latest position rather than every read; the extra call after
                // the loop delivers the final values.
                while (!isFinished)
                {
                    Thread.MemoryBarrier(); //reading isFinished - it could be false if optimized
                    info.Progress?.Invoke(dataProgress, normalizedProgress);
                    yield return null;
                }

                Thread.MemoryBarrier(); //reading isFinished - it could be false if optimized
                info.Progress?.Invoke(dataProgress, normalizedProgress);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Log.Warning("Got non-OK HTTP Statuc Code after data has been read", "Code: ", response.StatusCode, "Description: ", response.StatusDescription);
                    OnHTTPResponse?.Invoke(new HTTPResponseInfo((long)response.StatusCode, "remote data after downloading: " + response.StatusDescription ?? string.Empty));
                }

                // silentRetry means the body ended short of ContentLength. It uses up a retry but
                // sends no OnHTTPResponse error.
                if (silentRetry)
                {
                    Log.Info("Silent retry...");
                    Download(info, retryCount + 1, exception);
                }
                else if (exception != null)
                {
                    // DownloadData has already enlarged the StaticBuffer, so the whole request is
                    // repeated without raising retryCount and growing the buffer never uses up
                    // retries.
                    if (exception.GetType() == typeof(BufferTooSmallException))
                    {
                        Download(info, retryCount, exception);
                    }
                    else
                    {
                        string failReason = exception.Message;
                        if (exception.InnerException != null)
                        {
                            failReason += "\n" + exception.InnerException.Message;
                        }

                        OnHTTPResponse?.Invoke(new HTTPResponseInfo(0, $"DownloadingData exception: {failReason}"));
                        Download(info, retryCount + 1, exception);
                    }
                }
                else
                {
                    Log.Message(MessageType.Trace, "Data length: " + dataLength);
                    OnHTTPResponse?.Invoke(new HTTPResponseInfo((long)response.StatusCode));

                    // On success the callback gets the data and its length through another Future
                    // instead of running inside this coroutine. With a StaticBuffer, data is the
                    // whole buffer array, so callers must use dataLength, not data.Length.
                    Func<object> callback = () =>
                    {
                        info.Callback(data, dataLength);
                        return null;
                    };

                    future = new Future<object>();
                    future.Process(callback);
                }
            }
            finally
            {
                // Closes the response on every exit from the try, including the cancel and retry
                // exits, once the body phase is over.
                response?.Close();
            }
        }

        /// <summary>
        /// Runs inside the first Future, so it returns any exception through the out parameter
        /// instead of throwing. The request bypasses caches, allows 30 s for a response and 60 s
        /// per read or write, and uses HTTP/1.0; request and response headers are logged.
        /// </summary>
        private HttpWebResponse GetResponse(string requestUri, out Exception exception)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                request.Timeout = 30000;
                request.ReadWriteTimeout = 60000;
                request.ProtocolVersion = HttpVersion.Version10;

                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < request.Headers.Count; i++)
                {
                    string header = request.Headers.Keys[i];
                    string value = request.Headers[i];

                    builder.Append(header);
                    builder.Append(": ");
                    builder.AppendLine(value);
                }
                Log.Info("rdp request headers: \n" + builder);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                builder = new StringBuilder();

                for (int i = 0; i < response.Headers.Count; i++)
                {
                    string header = response.Headers.Keys[i];
                    string value = response.Headers[i];

                    builder.Append(header);
                    builder.Append(": ");
                    builder.AppendLine(value);
                }
                Log.Info("rdp response headers: \n" + builder);

                exception = null;
                return response;
            }
            catch (Exception e)
            {
                exception = e;
                return null;
            }
        }

        /// <summary>
        /// Reads the body into the caller's StaticBuffer or into a new array and publishes progress
        /// through the ref parameters behind a memory barrier. On the buffer path it returns null
        /// with BufferTooSmallException when the buffer is too small, null with silentRetry on a
        /// length mismatch, and otherwise the buffer itself with DataLength set. Any exception,
        /// such as a read timeout, comes back through the out parameter.
        /// </summary>
        private byte[] DownloadData(StaticBuffer buffer, HttpWebResponse response, out int dataLength, out Exception exception, ref long dataProgress, ref float normalizedProgress, out bool silentRetry)
        {
            silentRetry = false;

            try
            {
                using (var stream = response.GetResponseStream())
                {
                    if (buffer != null)
                    {
                        long bufferTarget = response.ContentLength;
                        int currentPos = 0;

                        while (true)
                        {
                            if (stream == null)
                            {
                                exception = new Exception("Stream from response.GetResponseStream() is null");
                                dataLength = 0;
                                return null;
                            }

                            // Each read fills from currentPos up to the buffer's end. Once the
                            // buffer is full the count asked for is 0, Read returns 0 and the loop
                            // ends.
                            int read = stream.Read(buffer.Data, currentPos, buffer.Data.Length - currentPos);

                            if (read <= 0)
                            {
                                break;
                            }

                            currentPos += read;

                            // If we are near the end of the buffer, read a byte to make sure we reached the end of the data
                            bool isBufferTooSmall = false;
                            // A full buffer is ambiguous, so one more byte is probed. Example: a 1
                            // MB buffer and a body of exactly 1 MB gives -1 and the loop ends
                            // normally; a longer body yields a byte and the buffer counts as too
                            // small. Losing the probed byte does no harm because the attempt is
                            // restarted.
                            if (currentPos == buffer.Data.Length)
                            {
                                isBufferTooSmall = stream.ReadByte() != -1;
                            }
                            else if (currentPos > buffer.Data.Length)
                            {
                                isBufferTooSmall = true;
                            }

                            if (isBufferTooSmall)
                            {
                                int newBufferSize = 0;
                                // The new size is ContentLength when that is known and not below
                                // what was already read; otherwise the buffer grows by 1 MB.
                                // Example: a 1 MB buffer with ContentLength 3 MB grows to 3 MB in
                                // one step, while with no ContentLength it grows to 2 MB, then to
                                // 3 MB on the next restart.
                                if (bufferTarget > 0)
                                {
                                    if (bufferTarget >= currentPos)
                                    {
                                        newBufferSize = (int)bufferTarget;
                                        Log.Info("Downloaded data cannot fit in the given buffer! Resizing buffer to ContentLength and retrying...", string.Format("Old size: {0} New size: {1}", buffer.Data.Length, newBufferSize));
                                    }
                                    else
                                    {
                                        Log.Warning(string.Format("ContentLength is smaller than received content size! ContentLength: {0} CurrentPos: {1}", bufferTarget, currentPos));
                                    }
                                }

                                if (newBufferSize == 0)
                                {
                                    // Continue with next 1MB chunk
                                    newBufferSize = buffer.Data.Length + 1024 * 1024;
                                    Log.Info("Downloaded data cannot fit in the given buffer! Resizing buffer by 1MB and retrying...", string.Format("Old size: {0} New size: {1}", buffer.Data.Length, newBufferSize));
                                }

                                buffer.Resize((int)newBufferSize);
                                exception = new BufferTooSmallException();
                                dataLength = 0;
                                return null;
                            }

                            // normalizedProgress is the fraction of ContentLength read, so 512 KB
                            // of 2 MB gives 0.25. With no known length it stays 0 and only the
                            // byte count moves.
                            if (bufferTarget > 0)
                            {
                                dataProgress = currentPos;
                                normalizedProgress = (float)currentPos / (float)bufferTarget;

                                Thread.MemoryBarrier(); //publishing dataProgress, normalizedProgress
                            }
                            else
                            {
                                dataProgress = currentPos;
                                normalizedProgress = 0;

                                Thread.MemoryBarrier(); //publishing dataProgress
                            }
                        }

                        // A ContentLength of -1 means the length is unknown, so the check is skipped
                        if (bufferTarget > 0 && bufferTarget != currentPos)
                        {
                            // Example: ContentLength is 2 MB but the stream ended after 1.5 MB.
                            // The data is thrown away and the attempt is redone as a silent retry.
                            Log.Info(String.Format("ContentLength: {0} currentPos: {1}", bufferTarget, currentPos));
                            exception = null;
                            silentRetry = true;
                            dataLength = 0;
                            return null;
                        }

                        dataProgress = currentPos;
                        normalizedProgress = 1;
                        Thread.MemoryBarrier(); //publishing dataProgress, normalizedProgress

                        // Records how much of the buffer holds valid data, since the buffer array
                        // may be longer than the body.
                        buffer.DataLength = currentPos;

                        dataLength = currentPos;
                        exception = null;
                        return buffer.Data;
                    }
                    else
                    {
                        // Without a StaticBuffer the whole body goes into a new array of exact
                        // size. normalizedProgress stays 0 here even when done, unlike the buffer
                        // path, which ends at 1.
                        byte[] data = ReadFully(stream);
                        dataLength = data.Length;

                        dataProgress = data.Length;
                        normalizedProgress = 0;
                        Thread.MemoryBarrier(); //publishing dataProgress, normalizedProgress

                        exception = null;
                        return data;
                    }
                }
            }
            catch (Exception e)
            {
                dataLength = 0;
                exception = e;
                return null;
            }
        }

        /// <summary>
        /// Copies the stream in 16 KB chunks until Read returns 0 and returns an array of exactly
        /// the bytes read; an empty body gives an empty array.
        /// </summary>
        private static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16384];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Per-request state shared by ObtainData, Download and the coroutines. The same instance
        /// is reused for every retry, so a Canceled flag set by Dispose is still seen by later
        /// attempts.
        /// </summary>
        private class RequestInfo
        {
            public string Uri;
            public ObtainDataCallback Callback;
            public Action<long, float> Progress;
            public bool Canceled;
            public StaticBuffer StaticBuffer;
            public bool RetryOnFail = true;
        }

        /// <summary>
        /// Error passed to the remote-error handler. Its message combines the text, the code, the
        /// code's StringFormatter.ToAlphaText form, the description and the URI. In this code it is
        /// built only with code 0 and an empty description.
        /// </summary>
        public class DownloadException : Exception
        {
            public readonly string Uri;
            public readonly long ResponseCode;
            public readonly string Description;

            public DownloadException(string message, string uri, long httpCode, string description)
                : base(message + "\nDownload exception; code: " + httpCode + " [" + StringFormatter.ToAlphaText((int)httpCode) + "]\nerror description: " + description + "\nuri: " + uri + "\nhttp code: " + httpCode)
            {
                Uri = uri;
                ResponseCode = httpCode;
                Description = description;
            }
        }

        /// <summary>
        /// Marker type that DownloadData returns after enlarging the buffer, so
        /// LoadAssetBundleInternal restarts the request without counting a retry.
        /// </summary>
        private class BufferTooSmallException : Exception
        {
        }
    }
}
