using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Blot.Tests
{
    /// A Discord webhook stand-in on 127.0.0.1: keeps each post's path and its "content".
    public sealed class Webhook : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly List<(string Path, string Content)> m_posts = new List<(string, string)>();
        public readonly string Url;

        public Webhook()
        {
            // The plugin posts with a blocking request on a pool thread each; enough threads
            // keep a burst of posts from queueing behind one another.
            System.Threading.ThreadPool.SetMinThreads(32, 32);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            m_listener.BeginGetContext(Received, null);
        }

        private void Received(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = m_listener.EndGetContext(ar); m_listener.BeginGetContext(Received, null); }
            catch (Exception) { return; }
            using (var reader = new StreamReader(ctx.Request.InputStream))
            {
                string content = JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("content").GetString();
                lock (m_posts) m_posts.Add((ctx.Request.Url.AbsolutePath.Trim('/'), content));
            }
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
        }

        public List<(string Path, string Content)> Posts { get { lock (m_posts) return m_posts.ToList(); } }

        /// The posts once there are at least n of them, or after 10 s.
        public List<(string Path, string Content)> WaitFor(int n)
        {
            for (int i = 0; i < 200 && Posts.Count < n; i++) System.Threading.Thread.Sleep(50);
            return Posts;
        }

        public void Dispose() => m_listener.Close();
    }
}
