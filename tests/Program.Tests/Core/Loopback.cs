using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Program.Tests.Core;

/// <summary>An HttpListener on 127.0.0.1 that answers every request with one status and body and keeps the request bodies.</summary>
sealed class Loopback : IDisposable
{
    readonly HttpListener _l = new();
    public readonly List<(string Path, string Body)> Requests = new();
    public string Url { get; }

    public Loopback(int status, string body)
    {
        var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); int port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _l.Prefixes.Add(Url);
        _l.Start();
        _ = Task.Run(async () =>
        {
            while (_l.IsListening)
            {
                var c = await _l.GetContextAsync();
                lock (Requests) Requests.Add((c.Request.Url!.AbsolutePath, new StreamReader(c.Request.InputStream).ReadToEnd()));
                c.Response.StatusCode = status;
                var b = Encoding.UTF8.GetBytes(body);
                c.Response.OutputStream.Write(b);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _l.Close();
}

[CollectionDefinition("core", DisableParallelization = true)]
public sealed class CoreCollection { }
