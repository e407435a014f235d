/*
 * Tests DeviceImageFetch: which download URLs it accepts, how model texts become slugs and vendor
 * keys, and a full RunAsync run against a local HTTP server. That server serves one zipped stencil
 * package, built in memory by Vssx and Zip. The two VALSANEX_DEVIMG_* variables point the fetcher
 * at the server and allow plain http to 127.0.0.1. Each test clears them in finally so later tests
 * see the defaults.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using ValsaNex.Features.Graph;
using Xunit;

namespace Program.Tests.Graph;

// One class, so the tests that set the VALSANEX_DEVIMG_* variables never run side by side.
public class DeviceImageFetchTests
{
    /// <summary>
    /// Only https on the exact vendor host passes. Plain http, other hosts, a host that merely
    /// begins with the vendor's name, and loopback without the test variable are refused.
    /// </summary>
    [Theory]
    [InlineData("https://www.visiocafe.com/downloads/hp/HPE-Aruba-Networking.zip", false, true)]
    [InlineData("http://www.visiocafe.com/x.zip", false, false)]
    [InlineData("https://evil.example.com/x.png", false, false)]
    [InlineData("https://www.visiocafe.com.evil.example/x.zip", false, false)]
    [InlineData("http://127.0.0.1:1/x.png", false, false)]
    [InlineData("http://127.0.0.1:1/x.png", true, true)]
    public void Allowed_OnlyHttpsVendorSources_LoopbackOnlyInTestMode(string url, bool testMode, bool ok)
    {
        // A null value removes the variable, so the rows with testMode false run with loopback
        // switched off.
        Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_LOOPBACK", testMode ? "1" : null);
        try { Assert.Equal(ok, DeviceImageFetch.Allowed(url)); }
        finally { Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_LOOPBACK", null); }
    }

    /// <summary>
    /// A short product code and the spelled-out model name both end in the same lower-case slug
    /// form.
    /// </summary>
    [Theory]
    [InlineData("US24PRO", "usw-pro-24-poe")]
    [InlineData("USW-Lite-16-PoE", "usw-lite-16-poe")]
    public void UiSlug_CodesAndNames(string model, string slug) => Assert.Equal(slug, DeviceImageFetch.UiSlug(model));

    /// <summary>
    /// An empty string means no known image source, as in the last row.
    /// </summary>
    [Theory]
    [InlineData("Aruba JL256A 2930F", "hpe-aruba")]
    [InlineData("HP Switch 5406Rzl2", "hpe-aruba")]
    [InlineData("USW-Pro-24-PoE", "unifi")]
    [InlineData("US48PRO2", "unifi")]
    [InlineData("FortiGate 60F", "")]
    public void VendorOf_NamesTheImageSource(string text, string vendor) => Assert.Equal(vendor, DeviceImageFetch.VendorOf(text));

    /// <summary>
    /// A loopback server holds one VisioCafe package with a stencil whose front master carries a
    /// picture: the master is found, the package is cached with its date and reused within the
    /// maximum age; age 0 loads it again.
    /// </summary>
    [Fact]
    public async Task RunAsync_FindsMaster_CachesPackage_ReusesWithinMaxAge()
    {
        // The stencil has two masters that both mention JL256A, and the run must pick the switch
        // master over the rack mount kit.
        var pack = Zip(("HPE-Aruba-Networking/HPE-Aruba-Networking-Switches.vssx", Vssx(
            ("JL256A Aruba 2930F rack mount kit", "image1.png"),
            ("JL256A Aruba 2930F 48G PoE+ 4SFP+ switch", "image2.png"))));
        var hits = new List<string>();
        using var l = new HttpListener();
        // FreePort picks a port that is free at this moment for the listener to bind.
        int port = FreePort();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        // The server loop runs in the background and ends once Stop makes GetContextAsync throw or
        // IsListening turn false.
        _ = Task.Run(async () =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try { c = await l.GetContextAsync(); } catch { break; }
                // Paths are recorded under a lock because the server loop and the test thread both
                // use hits.
                lock (hits) hits.Add(c.Request.Url!.AbsolutePath);
                // Only the package path gets the zip with status 200; every other path gets 404.
                byte[]? body = c.Request.Url.AbsolutePath == "/vc/HPE-Aruba-Networking.zip" ? pack : null;
                c.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) c.Response.OutputStream.Write(body);
                c.Response.Close();
            }
        });
        // A fresh cache directory per test keeps an earlier cached package from turning the first
        // run into a cache hit.
        var cache = Path.Combine(Path.GetTempPath(), "graph-cache-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_LOOPBACK", "1");
        Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_VISIOCAFE_BASE", $"http://127.0.0.1:{port}/vc/");
        try
        {
            var want = new List<DeviceImageFetch.Wanted> { new("JL256A", "hpe-aruba", "2930F-48G-PoE+-4SFP+", new(), "switch") };
            async Task<List<string>> Run(int maxAge)
            {
                var log = new List<string>();
                // Every image is accepted by the filter callback, log lines are collected under a
                // lock, and the last argument is the maximum cache age.
                await DeviceImageFetch.RunAsync(want, cache, (_, _, _) => true, s => { lock (log) log.Add(s); }, CancellationToken.None, maxAge);
                return log;
            }
            // Counts only downloads of the package, ignoring other paths the fetcher asks for.
            int PackHits() { lock (hits) return hits.Count(h => h.EndsWith("HPE-Aruba-Networking.zip")); }

            // The first run downloads the package once, finds the switch master, and leaves both
            // the zip and its .json date file in the cache.
            var first = await Run(30);
            Assert.Contains(first, s => s.Contains("Master „JL256A Aruba 2930F 48G PoE+ 4SFP+ switch“"));
            Assert.True(File.Exists(Path.Combine(cache, "HPE-Aruba-Networking.zip")) && File.Exists(Path.Combine(cache, "HPE-Aruba-Networking.zip.json")));
            Assert.Equal(1, PackHits());

            // Within the age limit the second run reads the cached zip, so the download count
            // stays at 1.
            var second = await Run(30);
            Assert.Contains(second, s => s.Contains("aus dem Cache"));
            Assert.Equal(1, PackHits());

            // Age 0 treats the cached copy as too old and downloads again, raising the count to 2.
            await Run(0);
            Assert.Equal(2, PackHits());
        }
        finally
        {
            Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_LOOPBACK", null);
            Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_VISIOCAFE_BASE", null);
            // Stopping the listener also ends the background loop.
            l.Stop();
            Directory.Delete(cache, true);
        }
    }

    static int FreePort()
    {
        // Binding to port 0 makes the operating system choose a free port; it is read back and
        // released so HttpListener can take it.
        var t = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int p = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return p;
    }

    /// <summary>A stencil as Visio writes it: masters.xml, its rels, one part per master and its picture.</summary>
    static byte[] Vssx(params (string NameU, string Media)[] masters)
    {
        // Both namespaces are declared on every part so the r:id attributes resolve the same way
        // in each.
        var ns = "xmlns='http://schemas.microsoft.com/office/visio/2012/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'";
        var files = new List<(string, byte[])>();
        var ms = new StringBuilder($"<Masters {ns}>");
        var rels = new StringBuilder("<Relationships>");
        for (int i = 1; i <= masters.Length; i++)
        {
            // Master IDs start at 2 while relationship ids start at rId1, so a master has to be
            // linked through r:id and not through its ID. For two masters this gives IDs 2 and 3
            // with rId1 and rId2.
            ms.Append($"<Master ID='{i + 1}' NameU='{masters[i - 1].NameU}'><PageSheet/><Rel r:id='rId{i}'/></Master>");
            rels.Append($"<Relationship Id='rId{i}' Target='master{i}.xml'/>");
            // Each master's only shape is a bitmap whose own rId1 points to its picture through
            // the master's rels file.
            files.Add(($"visio/masters/master{i}.xml", Encoding.UTF8.GetBytes($"<MasterContents {ns}><Shapes><Shape><ForeignData ForeignType='Bitmap'><Rel r:id='rId1'/></ForeignData></Shape></Shapes></MasterContents>")));
            files.Add(($"visio/masters/_rels/master{i}.xml.rels", Encoding.UTF8.GetBytes($"<Relationships><Relationship Id='rId1' Target='../media/{masters[i - 1].Media}'/></Relationships>")));
            // Each picture is the 8-byte PNG signature followed by a zero and the master's index,
            // so the two pictures differ.
            files.Add(($"visio/media/{masters[i - 1].Media}", [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, (byte)i]));
        }
        files.Add(("visio/masters/masters.xml", Encoding.UTF8.GetBytes(ms + "</Masters>")));
        files.Add(("visio/masters/_rels/masters.xml.rels", Encoding.UTF8.GetBytes(rels + "</Relationships>")));
        return Zip(files.ToArray());
    }

    static byte[] Zip(params (string Path, byte[] Data)[] entries)
    {
        using var ms = new MemoryStream();
        // The archive leaves the memory stream open, and ToArray runs only after the using block
        // has disposed the archive and so written its central directory.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (p, d) in entries)
                using (var s = z.CreateEntry(p).Open()) s.Write(d);
        return ms.ToArray();
    }
}
