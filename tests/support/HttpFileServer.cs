/*
 * An HTTP server on loopback for tests, answering from an in-memory path-to-bytes table. The
 * constructor picks a port, starts the listener and a background thread that serves one request at
 * a time until Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Backend.Tests.support
{
    /// <summary>A small HTTP server on 127.0.0.1 serving files from memory; unknown paths give 404.</summary>
    public sealed class HttpFileServer : IDisposable
    {
        readonly HttpListener myListener = new HttpListener();
        readonly Dictionary<string, byte[]> myFiles = new Dictionary<string, byte[]>();
        public readonly int Port;
        /// <summary>
        /// Counts every request, including 404s and HEAD, and is updated with Interlocked.
        /// </summary>
        public int Requests;
        /// <summary>Answers without a content length, in chunks.</summary>
        public bool Chunked;

        public HttpFileServer(int port = 0)
        {
            // With port 0 the system assigns a free port. The probe only learns that port number
            // and releases it for HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            myListener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            myListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url(string path) { return "http://127.0.0.1:" + Port + "/" + path; }

        /// <summary>
        /// Stored under "/" + path so the key matches the request's AbsolutePath.
        /// </summary>
        public void Put(string path, byte[] data) { lock (myFiles) myFiles["/" + path] = data; }

        void Serve()
        {
            while (myListener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is closed, which ends the thread.
                try { context = myListener.GetContext(); } catch { return; }
                Interlocked.Increment(ref Requests);
                byte[] data;
                lock (myFiles) myFiles.TryGetValue(context.Request.Url.AbsolutePath, out data);
                try
                {
                    if (data == null)
                        context.Response.StatusCode = 404;
                    else
                    {
                        if (Chunked)
                            context.Response.SendChunked = true;
                        else
                            context.Response.ContentLength64 = data.Length;
                        // HEAD gets the headers and length only, with no body.
                        if (context.Request.HttpMethod != "HEAD")
                            context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    // Errors while answering one request are ignored so the loop keeps serving.
                    context.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose() { myListener.Close(); }
    }
}
