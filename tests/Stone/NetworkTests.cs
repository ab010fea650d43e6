/*
 * Tests the Stone networking layer against a TestHttpServer on loopback, running StoneHost frames
 * until each asynchronous operation reports done. Send builds requests through a shared
 * WebRequestFactory whose CurrentApi picks the implementation, checks that a request header
 * round-trips, then waits for the response. Other tests cover streamed responses, the factory's
 * alive-request bookkeeping and compression header, a download handler writing into a caller's
 * array, ping, DNS and tracert probes, and diagnostic snapshots with their JSON form. W6 switches
 * WebRequestFactory.Default to DotNet, and Dispose sets it back to Unity.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Tornelia.Stone;
using Tornelia.Stone.Network;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using UnityEngine.Networking;
using Xunit;

namespace Tornelia.Tests.Stone
{
    public sealed class NetworkTests : IDisposable
    {
        private readonly StoneHost _host = new StoneHost();
        private readonly TestHttpServer _server = new TestHttpServer();
        private readonly WebRequestFactory _factory = new WebRequestFactory();

        private IWebRequest Send(WebRequestMethod method, string path, StoneWWWForm form = null)
        {
            // Paths starting with "http" are taken as full URIs, so RefusedUri can be passed;
            // others are appended to the server root.
            IWebRequest request = _factory.Create(method, path.StartsWith("http") ? path : _server.Uri + path, form);
            // The /echo response includes this header's value as its third line, which W1 checks.
            request.SetRequestHeader("X-Test", "yes");
            Assert.Equal("yes", request.GetRequestHeader("X-Test"));
            IStoneAsyncOperation operation = request.Send();
            _host.RunUntil(() => operation.IsDone);
            return request;
        }

        private static string RefusedUri()
        {
            // A loopback URI on a free port, used to get a failed connection with a non-empty
            // Error.
            return TestHttpServer.FreeLoopbackUri() + "/";
        }

        [Theory]
        [InlineData(WebRequestApi.Unity)]
        [InlineData(WebRequestApi.DotNet)]
        public void W1_RequestsThroughEachApi(WebRequestApi api)
        {
            // The theory runs every step once per API.
            _factory.CurrentApi = api;
            IWebRequest get = Send(WebRequestMethod.Get, "/hello");
            Assert.Equal(200, get.ResponseCode);
            Assert.False(get.HasFailed);
            Assert.Equal("hello", get.GetDownloadedText());
            Assert.Equal("hello", Encoding.UTF8.GetString(get.GetDownloadedData()));

            var form = new StoneWWWForm();
            form.AddField("name", "Aria & co");
            form.AddField("level", 7);
            IWebRequest post = Send(WebRequestMethod.Post, "/echo", form);
            // Echo returns method, content type, X-Test value and raw body joined by newlines;
            // urlencoding turns the space into + and & into %26, with fields kept in order.
            Assert.Equal("POST\napplication/x-www-form-urlencoded\nyes\nname=Aria+%26+co&level=7", post.GetDownloadedText());

            // Adding binary data switches the same form to multipart, where text fields appear
            // unencoded between boundaries.
            form.AddBinaryData("file", new byte[] { 65, 66, 67 }, "a.bin", "application/octet-stream");
            string multipart = Send(WebRequestMethod.Post, "/echo", form).GetDownloadedText();
            Assert.Contains("\nmultipart/form-data; boundary=", multipart);
            Assert.Contains("Content-Disposition: form-data; name=\"name\"\r\n\r\nAria & co\r\n", multipart);
            Assert.Contains("Content-Disposition: form-data; name=\"level\"\r\n\r\n7\r\n", multipart);
            Assert.Contains("name=\"file\"; filename=\"a.bin\"\r\nContent-Type: application/octet-stream\r\n\r\nABC\r\n", multipart);

            IWebRequest missing = Send(WebRequestMethod.Get, "/missing");
            Assert.Equal(404, missing.ResponseCode);
            // A 404 counts as failed only under the DotNet API, and only there is the error body
            // checked.
            Assert.Equal(api == WebRequestApi.DotNet, missing.HasFailed);
            if (api == WebRequestApi.DotNet)
            {
                Assert.Equal("no such thing", missing.GetDownloadedText());
            }

            IWebRequest refused = Send(WebRequestMethod.Get, RefusedUri());
            Assert.True(refused.HasFailed);
            Assert.False(string.IsNullOrEmpty(refused.Error));

            // HEAD and DELETE also reach the server and get 200.
            Assert.Equal(200, Send(WebRequestMethod.Head, "/hello").ResponseCode);
            Assert.Equal(200, Send(WebRequestMethod.Delete, "/hello").ResponseCode);
        }

        [Fact]
        public void W1_CustomApiUsesTheCallersFactoryMethod()
        {
            var inner = new WebRequestFactory { CurrentApi = WebRequestApi.DotNet };
            _factory.CurrentApi = WebRequestApi.Custom;
            // With the Custom API the factory hands creation to this delegate, here backed by a
            // DotNet factory.
            _factory.CustomWebRequestFactoryMethod = (method, uri, form) => inner.Create(method, uri, form);
            Assert.Equal("hello", Send(WebRequestMethod.Get, "/hello").GetDownloadedText());
        }

        [Fact]
        public void W2_StreamedResponsesReadLive()
        {
            _factory.CurrentApi = WebRequestApi.Unity;
            // A streamed request is read through GetResponseStream once done; GetDownloadedText
            // then throws, and a plain request throws NotSupportedException when asked for a
            // stream.
            IWebRequest streamed = _factory.CreateStreamedResponse(_server.Uri + "/hello");
            Assert.True(streamed.IsResponseStreamed);
            IStoneAsyncOperation operation = streamed.Send();
            _host.RunUntil(() => operation.IsDone);
            using (var reader = new StreamReader(streamed.GetResponseStream()))
            {
                Assert.Equal("hello", reader.ReadToEnd());
            }
            Assert.ThrowsAny<Exception>(() => streamed.GetDownloadedText());
            Assert.Throws<NotSupportedException>(() => _factory.Create(WebRequestMethod.Get, _server.Uri).GetResponseStream());
        }

        [Fact]
        public void W3_AliveRequestsAndCompression()
        {
            _factory.CurrentApi = WebRequestApi.DotNet;
            IWebRequest first = _factory.Create(WebRequestMethod.Get, _server.Uri + "/gzip");
            IWebRequest second = _factory.Create(WebRequestMethod.Get, _server.Uri + "/b");
            _factory.OnMiscRequestCreated("misc");
            // Alive URIs are listed in creation order, followed by entries added through
            // OnMiscRequestCreated.
            Assert.Equal(new[] { _server.Uri + "/gzip", _server.Uri + "/b", "misc" }, _factory.GetAliveRequestsUris());
            ((IDisposable)second).Dispose();
            _factory.OnMiscRequestDestroyed("misc");
            // Disposing one request and destroying the misc entry leaves 1 alive, while
            // MaxAliveConnections keeps the peak of 3.
            Assert.Equal(1, _factory.GetAliveRequestsCount());
            Assert.Equal(3, _factory.MaxAliveConnections);

            IStoneAsyncOperation operation = first.Send();
            _host.RunUntil(() => operation.IsDone);
            Assert.Equal("hello", first.GetDownloadedText());
            // With the compress header turned off, /gzip still yields "hello".
            _factory.SendCompressHeader = false;
            Assert.Equal("hello", Send(WebRequestMethod.Get, "/gzip").GetDownloadedText());
        }

        [Fact]
        public void W4_DownloadHandlerWritesIntoTheCallersArray()
        {
            var target = new byte[64];
            // The handler writes into target itself: after the request, data is the same array and
            // GetLength reports the 5 bytes received.
            var handler = new DownloadHandlerGCFree(null, target);
            handler.Prepare();
            UnityWebRequest request = UnityWebRequest.Get(_server.Uri + "/hello");
            request.downloadHandler = handler;
            var operation = request.SendWebRequest();
            _host.RunUntil(() => operation.isDone);
            Assert.Equal(5, handler.GetLength());
            Assert.Equal("hello", Encoding.ASCII.GetString(target, 0, 5));
            Assert.Same(target, handler.data);

            // After Reset, sending a second request through the same handler reports a network
            // error.
            handler.Reset();
            request = UnityWebRequest.Get(_server.Uri + "/hello");
            request.downloadHandler = handler;
            operation = request.SendWebRequest();
            _host.RunUntil(() => operation.isDone);
            Assert.True(request.isNetworkError);
        }

        [Fact]
        public void W5_DiagnosticsProbes()
        {
            // Scheme, path and trailing slash are dropped and the host lowercased.
            Assert.Equal("example.com", NetworkDiagnostics.PrepareAddressToPing("https://Example.com/path/x/"));
            int[] pings = null;
            bool? resolved = null;
            bool? unresolved = null;
            TracertResult trace = null;
            string aux = null;
            var waiter = new BackgroundTaskWaiter();
            // Two ping trials to loopback, each expected between 0 and 2500.
            NetworkDiagnostics.PingAddress("http://127.0.0.1/", 2, (k, v) => aux = k, waiter, r => pings = r);
            NetworkDiagnostics.CanResolveHost("localhost", waiter, r => resolved = r);
            NetworkDiagnostics.CanResolveHost("no-such-host.invalid", waiter, r => unresolved = r);
            NetworkDiagnostics.PerformTracert("127.0.0.1", (k, v) => aux = k, waiter, r => trace = r);
            _host.RunUntil(() => pings != null && resolved != null && unresolved != null && trace != null);
            Assert.All(pings, time => Assert.InRange(time, 0, 2500));
            Assert.True(resolved);
            Assert.False(unresolved);
            Assert.Equal("127.0.0.1", trace.Target);
            Assert.Equal("127.0.0.1", trace.Hops.Last().Address);

            int[] failed = null;
            NetworkDiagnostics.PingAddress("no-such-host.invalid", 1, (k, v) => aux = k, waiter, r => failed = r);
            _host.RunUntil(() => failed != null);
            // An unresolvable host yields a single -1 trial, with "Ping failed" reported through
            // the auxiliary callback.
            Assert.Equal(new[] { -1 }, failed);
            Assert.Equal("Ping failed", aux);
            // Preset to non-null so the wait below can tell when the tracert callback delivers
            // null.
            trace = new TracertResult();
            NetworkDiagnostics.PerformTracert("no-such-host.invalid", (k, v) => aux = k, waiter, r => trace = r);
            _host.RunUntil(() => trace == null);
            Assert.Equal("Tracert fail", aux);
        }

        [Fact]
        public void W6_SnapshotsAreBuiltAndSerialized()
        {
            var diagnostics = new NetworkDiagnostics();
            NetworkBasicSnapshot performing = null;
            NetworkBasicSnapshot done = null;
            NetworkRequestSnapshot requestDone = null;
            bool ended = false;
            bool extraRan = false;
            diagnostics.OnPerformingBasicSnaphot += (s, e) =>
            {
                performing = e.Snapshot;
                // Adds a task to the event's waiter; extraRan being true after completion shows
                // the basic snapshot waits for such tasks.
                new WaitableBackgroundTask(e.Waiter, () => extraRan = true, 1000);
            };
            diagnostics.OnDoneBasicSnapshot += (s, e) => done = e.Snapshot;
            diagnostics.OnDoneRequestSnapshot += (s, e) => requestDone = e.Snapshot;
            // Request snapshots record the API of the Default factory, so it is switched here and
            // checked as DotNet below.
            WebRequestFactory.Default.CurrentApi = WebRequestApi.DotNet;
            diagnostics.PerformRequestSnapshot(snapshot => snapshot.AddAuxiliaryInfo("caller", "was here"));
            diagnostics.PerformBasicDiagnostics(false, () => ended = true);
            _host.RunUntil(() => requestDone != null && ended, 60);

            Assert.Same(performing, done);
            Assert.True(extraRan);
            Assert.False(string.IsNullOrEmpty(done.SessionID));
            Assert.Equal(DateTimeKind.Utc, done.SnapshotUTCTime.Kind);
            Assert.Equal(NetworkDiagnostics.PING_COUNT, done.GooglePingTrials.Length);
            // The blank page test is expected to fail here, with the failure recorded under an
            // auxiliary key.
            Assert.False(done.GoogleBlankPageTestSucceeded);
            Assert.Contains(done.AuxiliaryKeys, kv => kv.Key == "GoogleBlankPageTest failed");
            // Both snapshots share one session id.
            Assert.Equal(done.SessionID, requestDone.SessionID);
            Assert.Equal(WebRequestApi.DotNet, requestDone.WebRequestApi);
            Assert.Contains(requestDone.AuxiliaryKeys, kv => kv.Key == "caller");
            // A deep copy still accepts new auxiliary entries.
            NetworkBasicSnapshot copy = Converter.DeepClone(done);
            copy.AddAuxiliaryInfo("copied", "yes");
            Assert.Contains(copy.AuxiliaryKeys, kv => kv.Key == "copied");

            string json = JsonConvert.SerializeObject(done);
            // Enums serialize as names and the UTC time as an ISO date string.
            Assert.Contains("\"NetworkType\":\"NotReachable\"", json);
            Assert.Matches("\"SnapshotUTCTime\":\"\\d{4}-\\d\\d-\\d\\dT", json);
            Assert.Contains("\"WebRequestApi\":\"DotNet\"", JsonConvert.SerializeObject(requestDone));

            ended = false;
            // Running the diagnostics again leaves NetworkSnapshot as the same object delivered by
            // the first run.
            diagnostics.PerformBasicDiagnostics(false, () => ended = true);
            _host.RunUntil(() => ended);
            Assert.Same(done, diagnostics.NetworkSnapshot);
        }

        public void Dispose()
        {
            // Restores the shared Default factory that W6 switches to DotNet.
            WebRequestFactory.Default.CurrentApi = WebRequestApi.Unity;
            _server.Dispose();
            _host.Dispose();
        }
    }
}
