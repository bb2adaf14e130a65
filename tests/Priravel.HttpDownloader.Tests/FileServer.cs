/*
 * Runs a local HTTP file server for the tests. One background thread handles requests one after
 * another, looking up each path in the Files dictionary, which the test fills before it sends any
 * request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Priravel.HttpDownloader.Tests
{
    // Serves Files on 127.0.0.1 at a free port: HEAD answers the Content-Length, GET the body,
    // a path starting with "slow" 1 KiB every 50 ms, an unknown path 404.
    internal sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string BaseUrl;

        public FileServer()
        {
            // Binding port 0 lets the OS pick a free port; the probe is then stopped so that
            // HttpListener can take that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = _listener.GetContext();
                    // The leading slash is cut so that a request for "/sub/b.bin" matches the key
                    // "sub/b.bin".
                    string path = context.Request.Url.AbsolutePath.TrimStart('/');
                    byte[] body;
                    if (!Files.TryGetValue(path, out body))
                        context.Response.StatusCode = 404;
                    else
                    {
                        context.Response.ContentLength64 = body.Length;
                        // HEAD gets only the Content-Length, because this loop runs for GET alone.
                        // A 4096-byte body goes out in 4 chunks, while the 30 KiB slow.bin goes
                        // out in 30 chunks and takes about 1.5 s.
                        for (int sent = 0; context.Request.HttpMethod == "GET" && sent < body.Length; sent += 1024)
                        {
                            if (path.StartsWith("slow"))
                                Thread.Sleep(50);
                            context.Response.OutputStream.Write(body, sent, Math.Min(1024, body.Length - sent));
                        }
                    }
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The downloader went away (cancel, time-out) or the listener stopped.
                }
            }
        }

        /// <summary>
        /// Closing the listener makes the pending GetContext throw and sets IsListening to false,
        /// which ends the Serve loop.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
        }
    }
}
