using System.Net;
using System.Net.Sockets;
using System.Text;
using ValsaNex.Features.License;
using Xunit;

namespace Program.Tests.Start;

// The licence server URL is a process-wide setting; tests that point it elsewhere share this collection.
[Collection("VALSANEX_LICENSE_SERVER")]
public class LicenseGateTests
{
    [Fact]
    public async Task Gate_RefusedActivation_ShowsServerReasonAndKeepsScansLocked()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            ctx.Response.StatusCode = 403;
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"error\":\"Schlüssel unbekannt\"}"));
            ctx.Response.Close();
            return ctx.Request.Url!.AbsolutePath;
        });
        var old = Environment.GetEnvironmentVariable("VALSANEX_LICENSE_SERVER");
        Environment.SetEnvironmentVariable("VALSANEX_LICENSE_SERVER", $"http://127.0.0.1:{port}");
        try
        {
            // The gate's activate button runs this; its message becomes the dialog's error line.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseCore.ActivateAsync("ABCDE-12345-FGHIJ-67890-KLMNO", true));
            Assert.Equal("Schlüssel unbekannt", ex.Message);
            Assert.Equal("/api/activate.php", await serve);
            // Gate() opens the dialog instead of passing, and the engine keeps refusing scans.
            Assert.False(LicenseCore.Current.Valid);
            Assert.True(LicenseCore.Restricted);
        }
        finally { Environment.SetEnvironmentVariable("VALSANEX_LICENSE_SERVER", old); }
    }
}
