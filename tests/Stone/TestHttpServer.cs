/*
 * Serves canned HTTP answers to tests from a background thread. The constructor picks a loopback
 * port, starts the listener and starts a loop that hands each request to the thread pool. There,
 * Answer reads the whole body and picks a reply by path. Dispose closes the listener, which ends
 * the loop.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tornelia.Tests.Stone
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 and a free port. "/echo" answers the request's method,
    /// content type and body; "/gzip" a gzip-packed body when asked for gzip; "/missing" a 404
    /// with a body; anything else "hello".
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Uri;

        public TestHttpServer()
        {
            // The listener needs a concrete port, so a probe picks one, and the prefix is
            // registered with a trailing slash.
            Uri = FreeLoopbackUri();
            _listener.Prefixes.Add(Uri + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The address of a port on 127.0.0.1 that was free a moment ago and that nothing listens on.
        /// </summary>
        public static string FreeLoopbackUri()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    // Each request is answered on the thread pool, so a slow answer doesn't hold
                    // up the next GetContext.
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            byte[] body;
            using (var read = new MemoryStream())
            {
                // The whole body is read first so that /echo can send it back.
                request.InputStream.CopyTo(read);
                body = read.ToArray();
            }
            string path = request.Url.AbsolutePath;
            string text = "hello";
            if (path == "/echo")
            {
                text = request.HttpMethod + "\n" + request.ContentType + "\n" + request.Headers["X-Test"] + "\n" + Encoding.UTF8.GetString(body);
            }
            else if (path == "/missing")
            {
                context.Response.StatusCode = 404;
                text = "no such thing";
            }
            byte[] answer = Encoding.UTF8.GetBytes(text);
            // "/gzip" sends "hello" packed only when the request accepts gzip; otherwise it goes
            // out plain.
            if (path == "/gzip" && (request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
            {
                var packed = new MemoryStream();
                // Disposing the GZipStream writes its last block into packed before ToArray reads
                // it.
                using (var gzip = new GZipStream(packed, CompressionLevel.Fastest))
                {
                    gzip.Write(answer, 0, answer.Length);
                }
                answer = packed.ToArray();
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            // The length is set from the final bytes, packed or not.
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, and the catch in Serve
            // turns that into the end of its loop.
            _listener.Close();
        }
    }
}
