/*
 * Creates web requests through the API chosen in CurrentApi and keeps a register of every request
 * still alive. Requests it creates are added when created and removed when their disposal calls
 * OnRequestDestroyed. Requests made elsewhere are tracked by URI through the misc pair of methods.
 * Every change recomputes the alive count and raises MaxAliveConnections, a high-water mark for
 * diagnostics that never goes down.
 */
using System.Linq;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Threading;
using UnityEngine.Networking;

namespace Tornelia.Stone.Network
{
    public class WebRequestFactory
    {
        public delegate IWebRequest CreateWebRequest(WebRequestMethod method, string uri, StoneWWWForm form);

        public delegate IWebRequest CreateWebRequestStreamed(string uri);

        /// <summary>
        /// A shared instance that callers may replace; each instance holds its own alive register
        /// and maximum.
        /// </summary>
        public static WebRequestFactory Default { get; set; } = new WebRequestFactory();

        public WebRequestApi CurrentApi { get; set; }

        /// <summary>
        /// Used only when CurrentApi is Custom. Create invokes it directly, so it must be set
        /// before that API is chosen.
        /// </summary>
        public CreateWebRequest CustomWebRequestFactoryMethod;

        public CreateWebRequestStreamed CustomStremedWebRequestFactoryMethod;

        public int MaxAliveConnections { get; private set; }

        /// <summary>
        /// Read by .NET requests when they are constructed, so a change affects only requests
        /// created afterwards.
        /// </summary>
        public bool SendCompressHeader { get; set; } = true;

        struct WebRequestEntry
        {
            public IWebRequest WebRequest;
            public string Uri;
        }

        private readonly ConcurrentList<WebRequestEntry> _aliveRequests = new ConcurrentList<WebRequestEntry>();
        private readonly ConcurrentList<string> _miscAliveRequests = new ConcurrentList<string>();

        private readonly object _maxAliveRequestsSync = new object();

        /// <summary>
        /// A null result from the chosen path is returned without being tracked. Any other value of
        /// CurrentApi is logged and returns null.
        /// </summary>
        public IWebRequest Create(WebRequestMethod method, string uri, StoneWWWForm form = null)
        {
            IWebRequest result;
            switch (CurrentApi)
            {
                case WebRequestApi.Unity:
                    result = CreateUnity(method, uri, form);
                    break;
                case WebRequestApi.DotNet:
                    result = CreateDotNet(method, uri, form);
                    break;
                case WebRequestApi.Custom:
                    result = CustomWebRequestFactoryMethod(method, uri, form);
                    break;
                default:
                    Log.Info("Unexpected WebRequestApi: " + CurrentApi);
                    return null;
            }
            if (result != null)
                OnRequestCreated(result);
            return result;
        }

        /// <summary>
        /// Unity requests cannot stream, so the Unity setting also builds a .NET request. Streamed
        /// requests are always a GET without a form.
        /// </summary>
        public IWebRequest CreateStreamedResponse(string uri)
        {
            IWebRequest result;
            switch (CurrentApi)
            {
                case WebRequestApi.Unity:
                    result = CreateDotNetStreamed(uri);
                    break;
                case WebRequestApi.DotNet:
                    result = CreateDotNetStreamed(uri);
                    break;
                case WebRequestApi.Custom:
                    result = CustomStremedWebRequestFactoryMethod(uri);
                    break;
                default:
                    Log.Info("Unexpected WebRequestApi: " + CurrentApi);
                    return null;
            }
            if (result != null)
                OnRequestCreated(result);
            return result;
        }

        private void OnRequestCreated(IWebRequest request)
        {
            _aliveRequests.Add(new WebRequestEntry { Uri = request.Uri, WebRequest = request });
            Log.Info("Created web request for uri: '" + request.Uri + "'. Api: '" + CurrentApi + "'. Total count: " + GetAliveRequestsCount());
            OnAliveRequestsUpdate();
        }

        /// <summary>
        /// Matching is by reference. The URI is looked up before removal only for the log. For an
        /// untracked request the default entry is found, the logged URI is empty, and nothing is
        /// removed.
        /// </summary>
        public void OnRequestDestroyed(IWebRequest request)
        {
            WebRequestEntry firstRequest =
                _aliveRequests.ToArray()
                    .FirstOrDefault(x => x.WebRequest == request);

            _aliveRequests.RemoveAll(x => x.WebRequest == request);
            Log.Info("Destroyed web request for uri: '" + firstRequest.Uri + "'. Total count: " +
                     GetAliveRequestsCount());
            OnAliveRequestsUpdate();
        }

        /// <summary>
        /// For requests not made by this factory. Each call should be paired with
        /// OnMiscRequestDestroyed for the same URI string. The logged count is taken before the
        /// add.
        /// </summary>
        public void OnMiscRequestCreated(string uri)
        {
            Log.Info("Created misc request for uri: '" + uri + "'. Total count: " + GetAliveRequestsCount());
            _miscAliveRequests.Add(uri);
            OnAliveRequestsUpdate();
        }

        public void OnMiscRequestDestroyed(string uri)
        {
            // The count in the log is taken before the removal.
            Log.Info("Destroying misc request for uri: '" + uri + "'. Total count: " + GetAliveRequestsCount());
            _miscAliveRequests.Remove(uri);
            OnAliveRequestsUpdate();
        }

        /// <summary>
        /// Obviously this is not thread safe, but should be enough for metrics purpose
        /// </summary>
        private void OnAliveRequestsUpdate()
        {
            // Example: with two tracked requests and one misc request the count is 3. If the
            // maximum was 2 it becomes 3, and later drops in the count leave it at 3.
            var aliveRequestsCount = GetAliveRequestsCount();
            lock (_maxAliveRequestsSync) if (aliveRequestsCount > MaxAliveConnections)
                    MaxAliveConnections = aliveRequestsCount;
        }

        /// <summary>
        /// The sum of both registers, each read separately.
        /// </summary>
        public int GetAliveRequestsCount()
        {
            return _aliveRequests.Count + _miscAliveRequests.Count;
        }

        /// <summary>
        /// Tracked request URIs come first, then misc URIs, each taken from a snapshot copy.
        /// </summary>
        public string[] GetAliveRequestsUris()
        {
            return
                _aliveRequests.ToArray()
                    .Select(x => x.Uri)
                    .Concat(_miscAliveRequests.ToArray())
                    .ToArray();
        }

        private IWebRequest CreateUnity(WebRequestMethod method, string uri, StoneWWWForm form)
        {
            // The Unity path converts the form here; the .NET path converts it in its own
            // constructor.
            return new WebRequestUnity(this, method, uri, form?.ToUnityWWWForm());
        }

        private IWebRequest CreateDotNet(WebRequestMethod method, string uri, StoneWWWForm form)
        {
            return new WebRequestDotNet(this, method, uri, form, false);
        }

        private IWebRequest CreateDotNetStreamed(string uri)
        {
            return new WebRequestDotNet(this, WebRequestMethod.Get, uri, null, true);
        }
    }
}
