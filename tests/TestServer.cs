/*
 * Serves files from one folder over HTTP on loopback and records every request path in Requests.
 * The constructor finds a free port by opening and closing a TcpListener on port 0, then starts an
 * HttpListener on that port. A background loop answers requests until Dispose closes the listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Blaze.Tests
{
    /// <summary>A static file server for one folder on a free loopback port; 404 for what it lacks.</summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        public TestServer(string root)
        {
            Root = root;
            // Port 0 lets the operating system choose a free port, which the probe reports through
            // its endpoint.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            mListener.Prefixes.Add(Url + "/");
            mListener.Start();
            Task.Run(serve);
        }

        public string Root { get; }
        public string Url { get; }
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public void Dispose() => mListener.Close();

        private async Task serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, and the loop ends there.
                try { context = await mListener.GetContextAsync(); } catch (Exception) { return; }
                var path = context.Request.Url.AbsolutePath;
                // The path is recorded before the file lookup, so misses are counted too.
                // UpdaterTests counts retries this way.
                Requests.Enqueue(path);
                // Trimming the leading slash keeps Path.Combine from treating the request path as
                // rooted and ignoring Root.
                var file = Path.Combine(Root, path.TrimStart('/'));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing the response sends it. A missing file goes out as a 404 with an empty
                // body.
                context.Response.Close();
            }
        }
    }
}
