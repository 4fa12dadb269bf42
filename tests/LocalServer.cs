/*
 * Serves fixed or computed answers on a loopback port. One background loop handles requests one at
 * a time: it reads the body as UTF-8, records the request and its body, then writes the answer
 * function's status and body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// An HTTP server on a free loopback port for the tests: every request is recorded and answered
/// with the status and body that the test's function gives (HTML when the body starts with '<').
/// </summary>
sealed class LocalServer : IDisposable {
    readonly HttpListener listener = new HttpListener();
    internal readonly string Address;
    internal readonly List<KeyValuePair<HttpListenerRequest, string>> Requests = new List<KeyValuePair<HttpListenerRequest, string>>();

    internal LocalServer(Func<HttpListenerRequest, string, Tuple<int, string>> answer) {
        // Port 0 lets the system choose a free loopback port; the probe is then stopped so that
        // HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        Task.Run(async () => {
            while (listener.IsListening) {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                // loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (Requests) Requests.Add(new KeyValuePair<HttpListenerRequest, string>(context.Request, body));
                var reply = answer(context.Request, body);
                byte[] data = Encoding.UTF8.GetBytes(reply.Item2);
                context.Response.StatusCode = reply.Item1;
                context.Response.ContentType = reply.Item2.StartsWith("<") ? "text/html; charset=utf-8" : "application/json";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Every request gets the same status and body, whatever its path.
    /// </summary>
    internal static LocalServer Answering(int status, string body) { return new LocalServer((request, text) => Tuple.Create(status, body)); }

    public void Dispose() { listener.Close(); }
}
