using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Program.Tests.Assistant;

/// <summary>Plays an AI provider on 127.0.0.1: answers every request with one canned status and body and keeps the requests.</summary>
sealed class Loopback : IDisposable
{
    readonly HttpListener http = new();
    public readonly List<(string Path, JsonNode? Body, WebHeaderCollection Headers)> Requests = [];
    public string Url { get; }

    public Loopback(int status, string body)
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Url = $"http://127.0.0.1:{port}";
        http.Prefixes.Add(Url + "/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = await http.GetContextAsync(); } catch { return; }
                using (var r = new StreamReader(c.Request.InputStream)) Requests.Add((c.Request.Url!.AbsolutePath, JsonNode.Parse(await r.ReadToEndAsync()), (WebHeaderCollection)c.Request.Headers));
                var bytes = Encoding.UTF8.GetBytes(body);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(bytes);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => http.Close();
}
