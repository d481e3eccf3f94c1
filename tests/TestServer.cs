/*
 * A test HTTP server. It finds a free loopback port by briefly opening a TcpListener on port 0,
 * listens there with HttpListener, and handles requests one after another in a loop started by the
 * constructor. Each request overwrites Method, RawUrl, Headers and Body, then gets Status and
 * Reply. Tests set these before a call and read them after awaiting it.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Specialized;

namespace Galbelix.Utilities.KeyService.Shared.Models.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 at a free port that records the last request and answers
    /// every request with Status and Reply.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; }
        public int Status { get; set; } = 200;
        public string Reply { get; set; } = "";
        public string? Method { get; private set; }
        public string? RawUrl { get; private set; }
        public NameValueCollection Headers { get; private set; } = new NameValueCollection();
        public string? Body { get; private set; }

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end in a slash.
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            // The probe is stopped so that the HttpListener can bind the same port.
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // The loop is not awaited, so the constructor returns while the loop keeps waiting for
            // requests.
            _ = Serve();
        }

        private async Task Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    Method = context.Request.HttpMethod;
                    RawUrl = context.Request.RawUrl;
                    // The whole collection is replaced, so a header missing from the latest
                    // request reads as null.
                    Headers = context.Request.Headers;
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        Body = reader.ReadToEnd();
                    }
                    context.Response.StatusCode = Status;
                    byte[] reply = System.Text.Encoding.UTF8.GetBytes(Reply);
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    // Closing the response sends it and frees the loop for the next request.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            // Closing makes the pending GetContextAsync throw, which ends the loop through its
            // catch.
            listener.Close();
        }
    }
}
