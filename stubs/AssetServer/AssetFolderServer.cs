/*
 * Stand-in for the game's asset host (its CDN): serves a folder of asset files over HTTP on
 * 127.0.0.1 and a free port, computing every answer from the files themselves.
 *
 * A file named "<graphicsId>_<fileId>.<extension>" is one asset; other files are not served. Its
 * type is 1 for a .png file and 0 otherwise, and every asset is to be predownloaded.
 *
 * GET ListPath answers the assets list: a JSON object keyed by graphics id whose values are
 *     [fileId, size, md5 hex, type, predownload], size and MD5 of the file's bytes.
 * GET PackPath with "_ids_" replaced by file ids joined with "_", plus a trailing "/", answers
 *     those files' bytes concatenated in the asked order; an unknown id answers 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AssetServer
{
    public sealed class AssetFolderServer : IDisposable
    {
        public const string ListPath = "/assets/list.json";
        public const string PackPath = "/assets/pack/_ids_";

        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();
        private int _requestCount;

        public string HostUri { get; }

        /// <summary>
        /// How many requests were answered so far.
        /// </summary>
        public int RequestCount
        {
            get { return _requestCount; }
        }

        public AssetFolderServer(string folder)
        {
            _folder = folder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HostUri = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(HostUri + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Interlocked.Increment(ref _requestCount);
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                byte[] body = Answer(context.Request.Url.AbsolutePath);
                response.StatusCode = body == null ? 404 : 200;
                body = body ?? Encoding.UTF8.GetBytes("not found");
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException)
            {
                // The client hung up or a file vanished: this request ends, the server goes on.
                response.Abort();
            }
        }

        private byte[] Answer(string path)
        {
            if (path == ListPath)
            {
                var list = Assets().Select(a => string.Format("\"{0}\":[{1},{2},\"{3}\",{4},true]",
                    a.Key[0], a.Key[1], new FileInfo(a.Value).Length, Md5Hex(File.ReadAllBytes(a.Value)),
                    a.Value.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? 1 : 0));
                return Encoding.UTF8.GetBytes("{" + string.Join(",", list) + "}");
            }
            string packPrefix = PackPath.Replace("_ids_", "");
            if (!path.StartsWith(packPrefix))
            {
                return null;
            }
            string[] ids = path.Substring(packPrefix.Length).TrimEnd('/').Split('_');
            Dictionary<string, string> filesById = Assets().ToDictionary(a => a.Key[1], a => a.Value);
            if (ids.Any(id => !filesById.ContainsKey(id)))
            {
                return null;
            }
            return ids.SelectMany(id => File.ReadAllBytes(filesById[id])).ToArray();
        }

        /// <summary>
        /// The graphics ids of the assets served.
        /// </summary>
        public IEnumerable<int> GraphicsIds
        {
            get { return Assets().Select(a => int.Parse(a.Key[0])); }
        }

        /// <summary>
        /// Each asset file with its [graphicsId, fileId] taken from its name.
        /// </summary>
        private IEnumerable<KeyValuePair<string[], string>> Assets()
        {
            foreach (string file in Directory.GetFiles(_folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                string[] ids = Path.GetFileNameWithoutExtension(file).Split('_');
                int number;
                if (ids.Length == 2 && ids.All(id => int.TryParse(id, out number)))
                {
                    yield return new KeyValuePair<string[], string>(ids, file);
                }
            }
        }

        private static string Md5Hex(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
