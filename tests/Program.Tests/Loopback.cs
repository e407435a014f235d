/*
 * Stands in for a remote HTTP server in tests. It listens on a free loopback port, records each
 * request's path, body and headers, and answers every request with the same status and JSON body
 * until it is disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Program.Tests;

/// <summary>An HttpListener on 127.0.0.1 that answers every request with one status and body and keeps the requests.</summary>
sealed class Loopback : IDisposable
{
    readonly HttpListener _l = new();
    public readonly List<(string Path, string Body, WebHeaderCollection Headers)> Requests = new();
    public string Url { get; }

    public Loopback(int status, string body)
    {
        // A TcpListener bound to port 0 gets a free port from the OS and is stopped at once, so
        // that HttpListener can claim the same port.
        var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); int port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _l.Prefixes.Add(Url);
        _l.Start();
        _ = Task.Run(async () =>
        {
            while (_l.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once Dispose closes the listener, and returning ends the
                // loop.
                try { c = await _l.GetContextAsync(); } catch { return; }
                using (var r = new StreamReader(c.Request.InputStream))
                    lock (Requests) Requests.Add((c.Request.Url!.AbsolutePath, r.ReadToEnd(), (WebHeaderCollection)c.Request.Headers));
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _l.Close();
}

/// <summary>
/// Classes in the "core" collection run one at a time, because they change process-wide environment
/// variables.
/// </summary>
[CollectionDefinition("core", DisableParallelization = true)]
public sealed class CoreCollection { }
