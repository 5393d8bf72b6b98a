/*
 * Serves HTTP on a free loopback port for the tests. A background loop waits for each request and
 * stores the request and its full body. It then waits the optional delay, asks the test's respond
 * function for status, content type and body, and writes the reply. Dispose closes the listener,
 * which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace QuaraVan.Tests
{
    /// <summary>
    /// A local HttpListener on 127.0.0.1 that keeps the last request and answers as the test says.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<HttpListenerRequest, byte[], (int status, string type, byte[] body)> respond;
        private readonly int delayMs;

        public string Url { get; }
        public HttpListenerRequest Request { get; private set; }
        public byte[] Body { get; private set; }

        public TestServer(Func<HttpListenerRequest, byte[], (int, string, byte[])> respond, int delayMs = 0)
        {
            // Port 0 lets the system pick a free port. The probe is then stopped so the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            this.respond = respond;
            this.delayMs = delayMs;
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                var ms = new MemoryStream();
                // The body is read before Request and Body are set, so a test sees both together.
                ctx.Request.InputStream.CopyTo(ms);
                Request = ctx.Request;
                Body = ms.ToArray();
                // The delay comes after the capture, so a timed-out client's request is still
                // recorded.
                await Task.Delay(delayMs);
                var (status, type, body) = respond(ctx.Request, Body);
                // Writing can fail once the client has given up. The error is ignored so the loop
                // keeps serving.
                try
                {
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = type;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose() => listener.Close();
    }
}
