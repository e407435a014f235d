/*
 * Runs a self-test of device-image handling and writes one OK or FEHLER line per check to
 * ergebnis.txt, returning exit code 1 if any check failed. It covers port-grid geometry, port
 * detection on generated switch-front images, URL allow-listing, and a full fetch run against an
 * in-process loopback HTTP server serving a generated stencil package and a product page. It also
 * covers the JSON export and import of a calibration and the mapping from device descriptions to
 * catalog keys. The image helpers draw ports at known rectangles, so each detected calibration can
 * be scored against ground truth. Lines and _fail are static and shared by every check, so
 * RunAsync resets them before the groups run.
 */
using System.Windows;
using ValsaNex.Technik.Visio;
using ValsaNex.Technik.Visio.Sources;
using RectangleF = System.Drawing.RectangleF;

namespace ValsaNex.Features.Graph;

/// <summary>
/// Selbsttest der Geräteansichten: Portgeometrie, Erkennung am Bilderkorpus,
/// Abruf gegen einen lokalen Testserver (nie gegen Drittseiten) samt
/// Paket-Cache und Import/Export der Kalibrierung.
/// <code>ValsaNexProbe devimg-tests &lt;Ausgabeordner&gt;</code>
/// </summary>
public static class DeviceImageTests
{
    /// <summary>
    /// Result lines in check order; RunAsync writes them to the result file after every group has
    /// run.
    /// </summary>
    static readonly List<string> Lines = new();
    /// <summary>
    /// Count of failed checks; it decides the summary line and the exit code.
    /// </summary>
    static int _fail;

    /// <summary>
    /// Records one result line; the two prefixes are padded to the same width so the descriptions
    /// line up in the output file.
    /// </summary>
    static void Check(bool ok, string what) { Lines.Add((ok ? "OK    " : "FEHLER ") + what); if (!ok) _fail++; }

    /// <summary>
    /// Runs the test groups in a fixed order and returns 0 when every check passed, otherwise 1.
    /// </summary>
    public static async Task<int> RunAsync(string outDir)
    {
        Directory.CreateDirectory(outDir);
        // The list and counter are static, so they are cleared first; otherwise a second run would
        // carry over lines and failures.
        Lines.Clear();
        _fail = 0;
        // Each group has its own try so an exception counts as one failure and the later groups
        // still run; some handlers log only the message, others the whole exception with stack
        // trace.
        try { GridTest(); }
        catch (Exception e) { Check(false, "PortGrid: " + e.Message); }
        // Dark and light detection share one try, so an exception in the dark case also skips the
        // light case.
        try { DetectTest(outDir, false); DetectTest(outDir, true); }
        catch (Exception e) { Check(false, "Erkennung: " + e); }
        try { AllowTest(); }
        catch (Exception e) { Check(false, "Domänen: " + e.Message); }
        try { await FetchTest(outDir); }
        catch (Exception e) { Check(false, "Abruf: " + e); }
        try { CalJsonTest(); }
        catch (Exception e) { Check(false, "Kalibrierung JSON: " + e.Message); }
        try { ResolverTest(); }
        catch (Exception e) { Check(false, "Zuordnung Modell → Schlüssel: " + e); }
        // The summary line is added after all checks, so the result file ends with either
        // BESTANDEN or the failure count.
        Lines.Add(_fail == 0 ? "BESTANDEN" : $"{_fail} FEHLER");
        File.WriteAllLines(Path.Combine(outDir, "ergebnis.txt"), Lines);
        return _fail != 0 ? 1 : 0;
    }

    /// <summary>
    /// Checks PortGrid.Compute against hand-computed positions: 24 ports in 2 rows between a first
    /// and a last clicked rectangle, with a group break point after 6 columns.
    /// </summary>
    static void GridTest()
    {
        var first = new Rect(100, 20, 26, 22);
        var last = new Rect(442, 50, 26, 22);
        // The point (292, 20) is where the group after the gap begins; the check on index 12
        // expects the seventh column to start exactly there.
        var grid = PortGrid.Compute(24, 2, first, last, new Point(292, 20), 6);
        Check(grid.Count == 24, "PortGrid: 24 Rechtecke");
        // Ports alternate top and bottom: index 1 sits in the bottom row at Y 50, and index 2
        // opens column 2 at X 130, one 30-pixel pitch right of the first port at X 100.
        Check(Math.Abs(grid[2].X - 130) < 0.01 && Math.Abs(grid[1].Y - 50) < 0.01, "PortGrid: Port 3 oben in Spalte 2, Port 2 unten");
        Check(Math.Abs(grid[12].X - 292) < 0.01, "PortGrid: Gruppenlücke nach 6 Spalten");
        // The last port must land on the clicked last rectangle, so the pitch is fitted between
        // first and last rather than taken from a fixed size.
        Check(Math.Abs(grid[23].X - last.X) < 0.01, "PortGrid: letzter Port an der geklickten Stelle");
        // With one row and no gap point, 4 ports from X 10 to X 160 give a pitch of 50, so index 1
        // is expected at X 60.
        var single = PortGrid.Compute(4, 1, new Rect(10, 10, 40, 20), new Rect(160, 10, 40, 20), null, 6);
        Check(single.Count == 4 && Math.Abs(single[1].X - 60) < 0.01, "PortGrid: eine Reihe gleichmässig");
    }

    /// <summary>
    /// Checks that DeviceKeys.Candidates ranks the expected key among its first two candidates, and
    /// that the SwitchModels catalog finds chassis and fixed models from free text.
    /// </summary>
    static void ResolverTest()
    {
        var cases = new[]
        {
            // Echtes ArubaOS-Banner eines 5406 zl2
            ("HP J9850A Switch 5406Rzl2", "J9850A"),
            ("HP J9850A Switch 5406Rzl2, revision KB.16.11.0002, ROM KB.16.01.0008", "J9850A"),
            ("FlexFabric 5700-32XGT-8XG-2QSFP+ JG898A", "JG898A"),
            // UniFi: Anzeigenamen mit Kurzcode und knappe Modellennamen
            ("Ubiquiti UniFi UALR6v2 (U6 LR)", "U6-LR"),
            ("Ubiquiti UniFi U7PROXGS (U7 Pro XGS)", "U7-PRO-XGS"),
            ("Ubiquiti UniFi USWPXG48P (USW Pro XG 48 PoE)", "USW-PRO-XG-48-POE"),
            ("Ubiquiti UniFi U6M (U6 Mesh)", "U6-MESH"),
            ("Ubiquiti UniFi ECSAGG (ECS Aggregation)", "ECS-AGGREGATION"),
            ("Ubiquiti UniFi USPXG8P (USW Pro XG 8 PoE)", "USW-PRO-XG-8-POE"),
            ("Ubiquiti UniFi UDMPRO (UDM Pro)", "UDM-PRO"),
            ("Ubiquiti UniFi USMINI (USW Flex Mini)", "USW-FLEX-MINI"),
            ("Ubiquiti UniFi USPXG10P (USW Pro XG 10 PoE)", "USW-PRO-XG-10-POE"),
            ("USW Pro XG 24 PoE", "USW-PRO-XG-24-POE"),
            ("USW-Pro-24-PoE", "USW-PRO-24-POE"),
        };
        foreach (var (d, key) in cases)
        {
            // Candidates is materialised once so it can be searched and indexed without running
            // the enumeration again.
            var keys = DeviceKeys.Candidates(d).ToList();
            // The key must appear, compared without case, and its first occurrence must be at
            // index 0 or 1; a correct key ranked third or later still fails.
            Check(keys.Contains(key, StringComparer.OrdinalIgnoreCase)
                  && keys.IndexOf(keys.First(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase))) <= 1,
                $"Zuordnung „{d}“ → {key} (Kandidaten: {string.Join(", ", keys.Take(4))})");
        }
        // echte Katalogtreffer
        Check(SwitchModels.FindChassis("HP J9850A Switch 5406Rzl2")?.Sku == "J9850A", "Katalog: J9850A als Chassis");
        Check(SwitchModels.FindFixed("FlexFabric 5700-32XGT-8XG-2QSFP+ JG898A")?.Sku == "JG898A",
            "Katalog: JG898A (32 × 10GBASE-T, 8 × SFP+, 2 × QSFP+)");
        Check(SwitchModels.FindFixed("Ubiquiti UniFi USWPXG48P (USW Pro XG 48 PoE)")?.Sku == "USW-Pro-XG-48-PoE", "Katalog: UniFi Pro XG 48 PoE über Kurzcode");
        Check(SwitchModels.FindFixed("Ubiquiti UniFi US24PRO (USW Pro 24 PoE)")?.Sku == "USW-Pro-24-PoE", "Katalog: UniFi Pro 24 PoE über Kurzcode");
        // This guards against a match on a shorter model name: the 48-port XG description must not
        // resolve to the non-XG 48-port SKU.
        Check(SwitchModels.FindFixed("Ubiquiti UniFi USWPXG48P (USW Pro XG 48 PoE)")?.Sku != "USW-Pro-48-PoE",
            "Katalog: Pro XG 48 nicht mit Pro 48 verwechselt");
        // A power-supply description must yield no switch model, so the lookup has to reject text
        // that only carries a part number.
        Check(SwitchModels.FindFixed("HPE A58x0AF 650W AC Power Supply JC680A") == null, "Katalog: Netzteil-Text ergibt kein Switch-Modell");
    }

    // =====================================================================
    // Bilder synthetisch erzeugen
    // =====================================================================
    internal static byte[] Synthetic(IReadOnlyList<SwitchModels.PlanBlock> blocks, bool light,
        out List<List<RectangleF>> expected, bool reflection = false, int W = 1800)
    {
        // Draws a switch front of fixed height 180 with one port rectangle per plan port, returns
        // it as PNG and reports each drawn rectangle in expected, one list per block. With
        // reflection the canvas is 60 pixels taller and a faint copy of the body colour is drawn
        // below it.
        int H = 180;
        expected = new List<List<RectangleF>>();
        using var bmp = new System.Drawing.Bitmap(W, reflection ? H + 60 : H,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            // The transparent clear matters only for the extra reflection rows, which the body
            // fill does not cover.
            g.Clear(System.Drawing.Color.Transparent);
            var body = light ? System.Drawing.Color.FromArgb(232, 233, 235) : System.Drawing.Color.FromArgb(58, 60, 64);
            var port = light ? System.Drawing.Color.FromArgb(30, 32, 34) : System.Drawing.Color.FromArgb(196, 198, 200);
            using (var b = new System.Drawing.SolidBrush(body)) g.FillRectangle(b, 0, 0, W, H);
            // A header band 8 pixels high, slightly off the body colour, so detection has to cope
            // with a non-uniform top edge.
            using (var b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(light ? 210 : 80, light ? 212 : 82, light ? 214 : 86)))
                g.FillRectangle(b, 0, 0, W, 8);                                        // Kopfleiste
            if (reflection)
                using (var b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(70, body)))
                    g.FillRectangle(b, 0, H + 4, W, 50);                               // billige Spiegelung
            // Störende Details in Portfarbe am rechten Rand
            using (var b = new System.Drawing.SolidBrush(port))
            {
                // A bar and a dot in port colour near the right edge give detection shapes that
                // look like ports but are not in the plan.
                g.FillRectangle(b, W - 90, 30, 50, 8);
                g.FillEllipse(b, W - 70, 120, 10, 10);
            }
            // Blocks start 140 pixels in and are laid left to right; x is advanced after each
            // block.
            float x = 140;
            foreach (var block in blocks)
            {
                // Media picks the port size: QSFP 60×22, SFP-type 44×24, everything else 30×26.
                // Only SFP-type ports use an 8-pixel spacing and no group gap; the others use 4
                // pixels and a 14-pixel gap after every 6 columns.
                bool sfp = block.Media is "sfp" or "sfp+" or "sfp28" or "sfp56";
                bool qsfp = block.Media.StartsWith("qsfp");
                float pw = qsfp ? 60 : sfp ? 44 : 30, ph = qsfp ? 22 : sfp ? 24 : 26;
                float pitch = pw + (sfp ? 8 : 4), gap = sfp ? 0 : 14;
                var row = new List<RectangleF>();
                int n = block.Ports.Count;
                // Only Rows == 2 gives two rows, with ceil(n / 2) columns; any other value draws
                // one row of n ports.
                int cols = block.Rows == 2 ? (n + block.Rows - 1) / block.Rows : n;
                for (int i = 0; i < n; i++)
                {
                    // In two-row blocks ports fill columns top then bottom: for 30×26 ports at
                    // pitch 34, i = 13 gives column 6, bottom row, px = x + 6·34 + 1·14 = x + 218
                    // and py = 50 + 26 + 14 = 90.
                    int col = block.Rows == 2 ? i / 2 : i, row2 = block.Rows == 2 ? i % 2 : 0;
                    float px = x + col * pitch + col / 6 * gap;
                    float py = block.Rows == 2 ? (row2 == 0 ? 50 : 50 + ph + 14) : 70;
                    var r = new RectangleF(px, py, pw, ph);
                    using (var b = new System.Drawing.SolidBrush(port)) g.FillRectangle(b, r);
                    // Steckernase im Portfenster der RJ45-Ports
                    if (!sfp && !qsfp)
                        using (var b = new System.Drawing.SolidBrush(body))
                            g.FillRectangle(b, px + pw / 2 - 5, row2 == 0 ? py + ph - 5 : py, 10, 5);
                    // The expected rectangle is the full port window, notch included.
                    row.Add(r);
                }
                expected.Add(row);
                // The next block starts after this block's width plus a 40-pixel spacing: 24 RJ45
                // ports in 2 rows give 12 columns, 12·34 + (11 / 6)·14 + 40 = 462.
                x += cols * pitch + (cols - 1) / 6 * gap + 40;
            }
        }
        // Encoded as PNG so the bytes can be written to disk, served by the test server or decoded
        // like a downloaded image.
        using var ms = new System.IO.MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>
    /// Expands the catalog blocks of a fixed model into plan blocks with ports numbered First to
    /// First + Count - 1; a SKU the catalog does not know throws here, and the caller's catch
    /// records that as a failure.
    /// </summary>
    static List<SwitchModels.PlanBlock> Blocks(string sku) => SwitchModels.FindFixed(sku)!.Blocks
        .Select(b => new SwitchModels.PlanBlock(b.Media, b.Rows,
            Enumerable.Range(b.First, b.Count).Select(n => new SwitchModels.PlanPort(n.ToString(), b.Media, b.Poe)).ToList()))
        .ToList();

    // Anteil der Ports, deren Mitte an der erwarteten Portstelle liegt
    static double Match(DeviceCalibration? cal, List<List<RectangleF>> expected, double sx = 1, double sy = 1, double ox = 0, double oy = 0)
    {
        // Returns the share of expected ports whose calibrated rectangle is centred on the
        // expected one; no calibration scores 0.
        if (cal == null) return 0;
        int good = 0, total = 0;
        for (int b = 0; b < expected.Count; b++)
            for (int i = 0; i < expected[b].Count; i++)
            {
                total++;
                // Expected ports that the calibration does not have still count toward total, so
                // missing ports lower the score.
                if (b >= cal.Blocks.Count || i >= cal.Blocks[b].Ports.Count) continue;
                var e = expected[b][i];
                var c = cal.Blocks[b].Ports[i];
                // The expected centre is moved by the offset and scaled into the calibrated
                // image's pixels; c holds x, y, width and height.
                double cx = (e.X + e.Width / 2f - ox) * sx, cy = (e.Y + e.Height / 2f - oy) * sy;
                // A hit needs both centre offsets under 30 % of the scaled port size: for a 30×26
                // port at scale 1 that allows up to 9 pixels in X and 7.8 in Y.
                if (Math.Abs(c[0] + c[2] / 2 - cx) < e.Width * sx * 0.3 && Math.Abs(c[1] + c[3] / 2 - cy) < e.Height * sy * 0.3)
                    good++;
            }
        return total == 0 ? 0 : (double)good / total;
    }

    /// <summary>
    /// Light runs a light two-row model with reflection, dark runs a dark model mixing RJ45 and
    /// SFP+ blocks; both write the generated image and, when detection returns a calibration, an
    /// outlined copy.
    /// </summary>
    static void DetectTest(string outDir, bool light)
    {
        // hell: USW-Pro-24-PoE mit Spiegelung,
        // dunkel: JL256A (2930F, RJ45 + SFP+)
        var sku = light ? "USW-Pro-24-PoE" : "JL256A";
        var blocks = Blocks(sku);
        var synth = Synthetic(blocks, light, out var expected, reflection: light);
        File.WriteAllBytes(Path.Combine(outDir, "synth_" + sku + ".png"), synth);
        // Detection gets the same plan blocks the image was drawn from, so the score measures
        // placement, not port counting.
        var cal = PortDetector.Detect(DeviceImageFetch.Load(synth), blocks, out var log);
        // Genauigkeit ist das Maß — das Konfidenzsignal kommt jeweils getrennt
        double match = Match(cal, expected);
        // Confidence and placement are separate checks: a confident but misplaced result fails the
        // second check, and a correct but unsure one fails the first.
        Check(cal != null && cal.Confidence >= 0.9,
            $"Erkennung {(light ? "hell" : "dunkel")} {sku}: Konfidenz {cal?.Confidence:P0} ({log})");
        Check(match >= 0.99, $"Erkennung {(light ? "hell" : "dunkel")} {sku}: {match:P0} der Ports an der richtigen Stelle");
        if (cal != null)
            File.WriteAllBytes(Path.Combine(outDir, "synth_" + sku + "_erkannt.png"), Overlay(synth, cal));
    }

    /// <summary>Umrandet die erkannten Portrechtecke zur Prüfung.</summary>
    public static byte[] Overlay(byte[] png, DeviceCalibration cal)
    {
        // Draws the original onto a new 32-bit bitmap so outlines are drawn on a known pixel
        // format whatever format the PNG decoded to.
        using var src = new System.Drawing.Bitmap(new System.IO.MemoryStream(png));
        using var bmp = new System.Drawing.Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.DrawImage(src, 0, 0, src.Width, src.Height);
            var pens = new[] { System.Drawing.Color.Lime, System.Drawing.Color.Magenta, System.Drawing.Color.Cyan, System.Drawing.Color.Orange };
            // Line width grows with image width: 1800 pixels gives 2, a 3000-pixel render about
            // 3.3, never below 1.5.
            float w = Math.Max(1.5f, src.Width / 900f);
            // Each block gets its own colour from four, cycling with the block index, so
            // neighbouring blocks can be told apart.
            for (int b = 0; b < cal.Blocks.Count; b++)
                using (var pen = new System.Drawing.Pen(pens[b % pens.Length], w))
                    foreach (var c in cal.Blocks[b].Ports)
                        g.DrawRectangle(pen, (float)c[0], (float)c[1], (float)c[2], (float)c[3]);
        }
        using var ms = new System.IO.MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>
    /// Checks the download allow-list and the name helpers with the loopback switch cleared, so a
    /// loopback address must be refused here.
    /// </summary>
    static void AllowTest()
    {
        Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_LOOPBACK", null);
        Check(DeviceImageFetch.Allowed("https://www.visiocafe.com/downloads/hp/HPE-Aruba-Networking.zip"), "Domänen: VisioCafe erlaubt");
        Check(DeviceImageFetch.Allowed("https://cdn.ecomm.ui.com/products/x/y.png"), "Domänen: UniFi-CDN erlaubt");
        // An allowed host over plain HTTP is refused, so both scheme and host are checked.
        Check(!DeviceImageFetch.Allowed("http://www.visiocafe.com/x.zip"), "Domänen: kein HTTP");
        Check(!DeviceImageFetch.Allowed("https://evil.example.com/x.png"), "Domänen: fremde Domäne abgelehnt");
        Check(!DeviceImageFetch.Allowed("http://127.0.0.1:1/x.png"), "Domänen: 127.0.0.1 ohne Testmodus abgelehnt");
        // Short codes and full model names must both map to the same lower-case, dash-separated
        // page slug.
        Check(DeviceImageFetch.UiSlug("US24PRO") == "usw-pro-24-poe" && DeviceImageFetch.UiSlug("UDMPRO") == "udm-pro"
              && DeviceImageFetch.UiSlug("USW-Lite-16-PoE") == "usw-lite-16-poe" && DeviceImageFetch.UiSlug("EF-Core") == "ef-core",
            "UniFi: Kurzcodes und Modellnamen → techspecs-Slug");
        // An unknown vendor yields an empty string, not null.
        Check(DeviceImageFetch.VendorOf("Aruba JL256A 2930F") == "hpe-aruba" && DeviceImageFetch.VendorOf("USW-Pro-24-PoE") == "unifi"
              && DeviceImageFetch.VendorOf("FortiGate 60F") == "", "Hersteller-Erkennung");
    }

    /// <summary>Ein schlchter lokaler Server dient VisioCafe-DokuWiki-Seite,
    /// Paket, Bildern und der techspecs-Produktseite — alles gegen localhost.</summary>
    sealed class MiniServer : IDisposable
    {
        /// <summary>
        /// The listener binds to port 0, so the system picks a free port; this reads back the one
        /// it chose.
        /// </summary>
        public int Port => ((System.Net.IPEndPoint)_l.LocalEndpoint).Port;
        readonly Dictionary<string, byte[]> _files;
        readonly System.Net.Sockets.TcpListener _l = new(System.Net.IPAddress.Loopback, 0);
        readonly System.Threading.CancellationTokenSource _cts = new();
        /// <summary>
        /// Host header of every request, recorded so the fetch test can check that no other host
        /// was asked.
        /// </summary>
        public readonly List<string> Hosts = new();
        /// <summary>
        /// The accept loop is started and not awaited; it ends when Dispose cancels the token and
        /// stops the listener.
        /// </summary>
        public MiniServer(Dictionary<string, byte[]> files) { _files = files; _l.Start(); _ = Loop(); }

        async Task Loop()
        {
            while (!_cts.IsCancellationRequested)
            {
                System.Net.Sockets.TcpClient c;
                // Accept throws once the token is cancelled or the listener stopped; any exception
                // ends the loop.
                try { c = await _l.AcceptTcpClientAsync(_cts.Token); } catch { break; }
                // Each connection is served on the thread pool, so requests can overlap and the
                // shared collections are locked.
                _ = Task.Run(() => Serve(c));
            }
        }

        /// <summary>
        /// Answers one request per connection: reads the header up to the blank line, serves the
        /// file stored under the request target or a 404, then closes.
        /// </summary>
        void Serve(System.Net.Sockets.TcpClient c)
        {
            using (c)
            {
                try
                {
                    var s = c.GetStream();
                    var head = new System.Text.StringBuilder();
                    var b = new byte[1];
                    while (!head.ToString().EndsWith("\r\n\r\n") && s.Read(b, 0, 1) == 1) head.Append((char)b[0]);
                    var lines = head.ToString().Split("\r\n");
                    // The target is the second token of the request line; if the line has fewer
                    // tokens, "/" is looked up and gives a 404.
                    string target = lines[0].Split(' ').ElementAtOrDefault(1) ?? "/";
                    string? hostLine = lines.FirstOrDefault(h => h.StartsWith("Host:", StringComparison.OrdinalIgnoreCase));
                    // Everything after "Host:" trimmed, so the recorded value keeps the port
                    // number.
                    string host = hostLine?[5..].Trim() ?? "";
                    lock (Hosts) Hosts.Add(host);
                    byte[] body; string status;
                    // The map was built with a case-insensitive comparer, so targets match
                    // regardless of case.
                    lock (_files)
                        if (_files.TryGetValue(target, out body!)) status = "200 OK";
                        else { body = System.Text.Encoding.ASCII.GetBytes("nicht gefunden"); status = "404 Not Found"; }
                    // Content-Length plus Connection: close lets the client read exactly one
                    // response.
                    var headOut = System.Text.Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n");
                    s.Write(headOut, 0, headOut.Length);
                    s.Write(body, 0, body.Length);
                    s.Flush();
                }
                catch (Exception e) { Core.Log.Write("Testserver: " + e.Message); }
            }
        }
        /// <summary>
        /// Cancelling first makes the accept loop treat the exception from Stop as the end of the
        /// loop.
        /// </summary>
        public void Dispose() { _cts.Cancel(); try { _l.Stop(); } catch { } }
    }

    /// <summary>Alles gegen EINEN lokalen Testserver: der VisioCafe-DokuWiki-Baum,
    /// die Pakete, die UniFi-Bilder und die techspecs-Produktseite. Keine
    /// Verbindung geht an eine Drittseite.</summary>
    static async Task FetchTest(string outDir)
    {
        // Points both download sources at the test server through environment variables, runs the
        // real fetch for five wanted devices and checks source choice, rendering, cropping,
        // auto-calibration, caching and which hosts were contacted.
        string root;
        Dictionary<string, byte[]> files;
        // The file map is assigned inside the constructor call so the server and the test fill the
        // same dictionary; it is filled before the fetch starts.
        using var server = new MiniServer(files = new(StringComparer.OrdinalIgnoreCase));
        root = $"http://127.0.0.1:{server.Port}/";
        // The loopback switch must be set because AllowTest shows a loopback URL is refused
        // without it; the finally block clears all three variables again.
        Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_LOOPBACK", "1");
        Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_VISIOCAFE_BASE", root + "vc/");
        Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_TECHSPECS_BASE", root + "ts/unifi/");
        try
        {
            // VisioCafe: ein Paket mit Transceiver, Rückseite, Montagesatz und
            // Front-Master des JL256A als EMF-Schablonen
            var jl = Blocks("JL256A");
            // Only the expected rectangles are kept; the EMF below is drawn from the same dark
            // render, so they are its ground truth.
            Synthetic(jl, false, out var expected, reflection: false);
            var emf = SyntheticEmf(jl, out double srcW, out double srcH);
            // A two-port EMF used for the rear view and the mounting kit, so they differ from the
            // full front.
            var small = SyntheticEmf(new() { new("rj45", 1, Enumerable.Range(1, 2).Select(n => new SwitchModels.PlanPort(n.ToString(), "rj45", false)).ToList()) }, out _, out _);
            // The transceiver master carries the same full EMF as the front master, so only its
            // name can rule it out; the check expects the front switch master.
            var vssx = MakeVssx(new[]
            {
                ("J9150D Aruba 10G SFP+ LC SR transceiver", emf),
                ("JL256A Aruba 2930F 48G PoE+ 4SFP+ switch rear", small),
                ("JL256A Aruba 2930F rack mount kit", small),
                ("JL256A Aruba 2930F 48G PoE+ 4SFP+ switch", emf),
            });
            // The stencil sits in a subfolder next to an unrelated text file, so the fetch has to
            // find the stencil inside the package.
            files["/vc/HPE-Aruba-Networking.zip"] = Zip(
                ("HPE-Aruba-Networking/HPE-Aruba-Networking-Switches-small.vssx", vssx),
                ("HPE-Aruba-Networking/readme.txt", System.Text.Encoding.UTF8.GetBytes("Test")));
            // UniFi: Frontansicht mit Spiegelung, Rückansicht, zwei
            // Fremdbilder und ein unlesbares WebP
            var pro = Blocks("USW-Pro-24-PoE");
            var unifi = Synthetic(pro, true, out var ex2, reflection: true);
            // A two-port light image with reflection serves as the rear view among the gallery
            // images.
            var back = Synthetic(new List<SwitchModels.PlanBlock> { new("rj45", 1, Enumerable.Range(1, 2).Select(n => new SwitchModels.PlanPort(n.ToString(), "rj45", false)).ToList()) }, true, out _, reflection: true);
            // Two plain discs in light and dark tones are gallery images with no ports; image 5 is
            // bytes that do not decode as an image.
            files["/img/1.png"] = Square(System.Drawing.Color.FromArgb(220, 220, 222));
            files["/img/2.png"] = unifi;
            files["/img/3.png"] = Square(System.Drawing.Color.FromArgb(40, 40, 40), 900, 500);
            files["/img/4.png"] = back;
            files["/img/5.webp"] = System.Text.Encoding.ASCII.GetBytes("RIFF....WEBP");
            // Each gallery item claims 3000×3000 PNG whatever the real file is, so the choice has
            // to rest on the downloaded pixels.
            string gallery = string.Join(",", new[] { "1.png", "2.png", "3.png", "4.png", "5.webp" }.Select(f =>
                $"{{\"data\":{{\"url\":\"{root}img/{f}\",\"height\":3000,\"width\":3000,\"mimeType\":\"image/png\"}}}}"));
            // The product page carries its data as JSON in a script element; the gallery URLs
            // point back at the test server.
            string nextData = "<html><head></head><body><script id=\"__NEXT_DATA__\" type=\"application/json\">"
                + "{\"props\":{\"pageProps\":{\"product\":{\"sku\":\"USW-Pro-24-POE\",\"name\":\"Pro 24 PoE\","
                + "\"gallery\":{\"items\":[" + gallery + "]}}}}}</script></body></html>";
            files["/ts/unifi/switching/usw-pro-24-poe"] = System.Text.Encoding.UTF8.GetBytes(nextData);   // UniFi-Slug

            // Keeps what the accept callback received, keyed by device key without case.
            var saved = new Dictionary<string, (DeviceImageInfo Info, byte[] Front, byte[]? Back)>(StringComparer.OrdinalIgnoreCase);
            // Five outcomes: in the package, absent from the package, on a product page, with no
            // product page, and with no vendor.
            var wanted = new List<DeviceImageFetch.Wanted>
            {
                new("JL256A", "hpe-aruba", "2930F-48G-PoE+-4SFP+", jl, "switch"),
                new("J9851A", "hpe-aruba", "5412R zl2", new(), "chassis"),              // nicht im Paket
                new("USW-PRO-24-POE", "unifi", "USW-Pro-24-PoE", pro, "switch"),
                new("USW-LITE-8-POE", "unifi", "USW-Lite-8-PoE", Blocks("USW-Lite-8-PoE"), "switch"), // keine Produktseite
                new("FPR1010", "", "Cisco Firepower 1010", new(), "switch")            // keine Quelle
            };
            var log = new List<string>();
            // The callback stores each accepted result and returns true; log lines go to
            // abruf.log.
            var results = await DeviceImageFetch.RunAsync(wanted, Path.Combine(outDir, "cache"),
                (i, f, r) => { saved[i.Key] = (i, f, r); return true; }, log.Add, CancellationToken.None, 30);
            File.WriteAllLines(Path.Combine(outDir, "abruf.log"), log);

            var jlr = results.First(r => r.Key == "JL256A");
            Check(jlr.Ok && saved.ContainsKey("JL256A"), "VisioCafe: JL256A gefunden (" + jlr.Message + ")");
            if (saved.TryGetValue("JL256A", out var svc))
            {
                Check(svc.Info.Master == "JL256A Aruba 2930F 48G PoE+ 4SFP+ switch", "VisioCafe: Front-Master gewählt (" + svc.Info.Master + ")");
                Check(svc.Back != null, "VisioCafe: Rückseite übernommen");
                // The EMF must be rendered near 3000 pixels wide, not at the 1800-pixel size it
                // was recorded at.
                Check(svc.Info.Width >= 2900 && svc.Info.Width <= 3000,
                    $"VisioCafe: EMF in hoher Auflösung gerendert ({svc.Info.Width}×{svc.Info.Height})");
                Check(HasAlpha(svc.Front), "VisioCafe: transparenter Hintergrund");
                File.WriteAllBytes(Path.Combine(outDir, "vssx_JL256A.png"), svc.Front);
                // Auto-Kalibrierung: 1800×180 im Fixture entspricht der EMF-Bemaßung
                // skaliert — die Soll-Rechtecke mit dem Seitenfaktor umrechnen
                var cal = svc.Info.Calibration;
                // Expected rectangles are in 1800×180 source pixels; a 3000×300 render gives sx =
                // sy ≈ 1.67 for Match.
                double sx = svc.Info.Width / srcW, sy = svc.Info.Height / srcH;
                double frac = Match(cal, expected, sx, sy);
                Check(cal != null && cal.Confidence >= 0.9 && frac >= 0.95,
                    $"VisioCafe: Auto-Kalibrierung {cal?.Confidence:P0}, {frac:P0} der Ports richtig");
                if (cal != null)
                    File.WriteAllBytes(Path.Combine(outDir, "vssx_JL256A_erkannt.png"), Overlay(svc.Front, cal));
                // The manifest must name the package URL and the stencil file inside it.
                Check(svc.Info.SourceUrl.EndsWith("HPE-Aruba-Networking.zip") && svc.Info.Pack.Contains("Switches-small.vssx"),
                    "VisioCafe: Paket und Schablone im Manifest");
            }
            // The cache entry is named after the package file with .json appended.
            Check(File.Exists(Path.Combine(outDir, "cache", "HPE-Aruba-Networking.zip.json")), "VisioCafe: Paket mit Datum im Cache");
            Check(!results.First(r => r.Key == "J9851A").Ok, "VisioCafe: fehlendes Modell als nicht gefunden gemeldet");

            var ur = results.First(r => r.Key == "USW-PRO-24-POE");
            // Of the five gallery images the plain front render, image 2, must be chosen.
            Check(ur.Ok && ur.Url.EndsWith("/img/2.png"), "UniFi: gerade Frontansicht gewählt (" + ur.Url + ")");
            if (saved.TryGetValue("USW-PRO-24-POE", out var su))
            {
                Check(su.Back != null, "UniFi: Rückseite erkannt");
                // The front was drawn 240 high with the reflection strip starting at 184, so at
                // most 186 rows mean the reflection was cut off.
                using (var keep = new System.Drawing.Bitmap(new System.IO.MemoryStream(su.Front)))
                    Check(keep.Height <= 186, $"UniFi: Spiegelung abgeschnitten ({keep.Width}×{keep.Height})");
                // Compared at scale 1, so the crop must not rescale the image.
                double frac = Match(su.Info.Calibration, ex2, 1, 1);
                var pcal = su.Info.Calibration;
                Check(pcal != null && pcal.Confidence >= 0.9 && frac >= 0.95,
                    $"UniFi: Auto-Kalibrierung heller Korpus {su.Info.Calibration?.Confidence:P0}, {frac:P0} richtig");
                if (su.Info.Calibration != null)
                    File.WriteAllBytes(Path.Combine(outDir, "unifi_erkannt.png"), Overlay(su.Front, su.Info.Calibration));
            }
            Check(!results.First(r => r.Key == "USW-LITE-8-POE").Ok, "UniFi: fehlende Seite als nicht gefunden gemeldet");
            Check(!results.First(r => r.Key == "FPR1010").Ok, "Firewall ohne Bildquelle sauber gemeldet");
            // Datenminimierung: nur der lokale Server angefragt
            Check(server.Hosts.All(h => h == "127.0.0.1:" + server.Port), "Abruf: nur der lokale Testserver angefragt");
        }
        finally
        {
            Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_LOOPBACK", null);
            Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_VISIOCAFE_BASE", null);
            Environment.SetEnvironmentVariable("VALSANEX_DEVIMG_TECHSPECS_BASE", null);
        }
    }

    /// <summary>
    /// Round-trips a calibration through the JSON export and import and checks that key,
    /// confirmation and a port value survive.
    /// </summary>
    static void CalJsonTest()
    {
        var info = new DeviceImageInfo { Key = "JL256A", Model = "2930F", Width = 3000, Height = 300,
            Calibration = new DeviceCalibration { Confirmed = true, Confidence = 1, Method = "manuell",
                Blocks = { new DeviceCalBlock { Media = "rj45", Rows = 2, Ports = { new double[] { 1, 2, 3, 4 } } } } } };
        string json = DeviceImages.SerializeCalibration(info);
        var cal = DeviceImages.ParseCalibration(json, out var key);
        // Index 2 of a port is its width, 3 in the sample; the JSON must not mention png, so the
        // image is not embedded.
        Check(key == "JL256A" && cal.Confirmed && cal.Blocks[0].Ports[0][2] == 3 && !json.Contains("png", StringComparison.OrdinalIgnoreCase),
            "Kalibrierung: Export/Import als JSON ohne Bild");
    }

    /// <summary>
    /// True if either corner pixel is not fully opaque, or if the decoded bitmap's pixel format
    /// carries alpha at all.
    /// </summary>
    static bool HasAlpha(byte[] png)
    {
        using var bmp = new System.Drawing.Bitmap(new System.IO.MemoryStream(png));
        bool opaque = bmp.GetPixel(0, 0).A == 255 && bmp.GetPixel(bmp.Width - 1, bmp.Height - 1).A == 255;
        return !opaque || System.Drawing.Image.IsAlphaPixelFormat(bmp.PixelFormat);
    }

    /// <summary>
    /// Draws a filled disc inset by an eighth of each side on a transparent canvas; 800×800 gives a
    /// 600×600 disc at (100, 100).
    /// </summary>
    static byte[] Square(System.Drawing.Color c, int w = 800, int h = 800)
    {
        using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.Clear(System.Drawing.Color.Transparent);
            using (var b = new System.Drawing.SolidBrush(c)) g.FillEllipse(b, w / 8, h / 8, w * 3 / 4, h * 3 / 4);
        }
        using var ms = new System.IO.MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>Synthetische EMF-Schablone im Maß des dunklen Renders
    /// mit den Soll-Portstellen.</summary>
    static byte[] SyntheticEmf(List<SwitchModels.PlanBlock> blocks, out double w, out double h)
    {
        using var src = new System.Drawing.Bitmap(new System.IO.MemoryStream(Synthetic(blocks, false, out var expected, false)));
        w = src.Width; h = src.Height;
        using var ms = new System.IO.MemoryStream();
        using (var screen = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
        {
            // The screen device context is the metafile's reference device and is released in
            // finally even if recording fails.
            var dc = screen.GetHdc();
            try
            {
                // The frame uses pixel units so the EMF's bounds match the source bitmap size.
                using var mf = new System.Drawing.Imaging.Metafile(ms, dc,
                    new RectangleF(0, 0, (float)w, (float)h), System.Drawing.Imaging.MetafileFrameUnit.Pixel,
                    System.Drawing.Imaging.EmfType.EmfOnly);
                // The Graphics and the metafile are disposed at the end of the try block, which
                // ends the recording before the stream bytes are read.
                using var g = System.Drawing.Graphics.FromImage(mf);
                using (var body = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(58, 60, 64)))
                    g.FillRectangle(body, 0, 0, (float)w, (float)h);
                using var port = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(196, 198, 200));
                foreach (var r in expected.SelectMany(x => x))
                    g.FillRectangle(port, r);
            }
            finally { screen.ReleaseHdc(dc); }
        }
        return ms.ToArray();
    }

    /// <summary>Packt ein Visio-Schablonenpaket (VSSX) aus Master-EMFs.</summary>
    static byte[] MakeVssx(IEnumerable<(string NameU, byte[] Emf)> masters)
    {
        var list = masters.ToList();
        var files = new List<(string, byte[])>();
        var ids = new System.Text.StringBuilder(
            "<?xml version='1.0' encoding='utf-8' ?><Masters xmlns='http://schemas.microsoft.com/office/visio/2012/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'>");
        var rels = new System.Text.StringBuilder(
            "<?xml version='1.0' encoding='UTF-8' standalone='yes'?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        for (int i = 0; i < list.Count; i++)
        {
            // Relationship ids and part names start at 1, while master IDs start at 2; both sides
            // of a link use rId{id}.
            int id = i + 1;
            // Names are encoded because they go into single-quoted attributes and may contain
            // characters such as +.
            ids.Append($"<Master ID='{id + 1}' NameU='{System.Net.WebUtility.HtmlEncode(list[i].NameU)}' IsCustomNameU='1' Name='{System.Net.WebUtility.HtmlEncode(list[i].NameU)}'><PageSheet LineStyle='0'/><Rel r:id='rId{id}'/></Master>");
            rels.Append($"<Relationship Id=\"rId{id}\" Type=\"http://schemas.microsoft.com/visio/2010/relationships/master\" Target=\"master{id}.xml\"/>");
            files.Add(($"visio/masters/master{id}.xml", System.Text.Encoding.UTF8.GetBytes("<?xml version='1.0' encoding='utf-8' ?><MasterContents><Shapes><Shape ID='1' Type='Foreign'><ForeignData ForeignType='EnhMetaFile' CompressionType='None' ExtentX='16630' ExtentY='1654'><Rel r:id='rId1'/></ForeignData></Shape></Shapes></MasterContents>")));
            files.Add(($"visio/masters/_rels/master{id}.xml.rels", System.Text.Encoding.UTF8.GetBytes($"<?xml version='1.0' encoding='UTF-8' standalone='yes'?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image{id}.emf\"/></Relationships>")));
            files.Add(($"visio/media/image{id}.emf", list[i].Emf));
        }
        ids.Append("</Masters>");
        rels.Append("</Relationships>");
        files.Add(("visio/masters/masters.xml", System.Text.Encoding.UTF8.GetBytes(ids.ToString())));
        files.Add(("visio/masters/_rels/masters.xml.rels", System.Text.Encoding.UTF8.GetBytes(rels.ToString())));
        // The masters list and its relationships are added after the loop since they need every
        // master.
        return Zip(files.ToArray());
    }

    /// <summary>
    /// Writes each entry uncompressed-to-compressed into an in-memory ZIP, with entry names taken
    /// as given.
    /// </summary>
    static byte[] Zip(params (string Path, byte[] Data)[] entries)
    {
        using var ms = new System.IO.MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed; disposing it at the end
        // of this block writes the central directory before ToArray reads the bytes.
        using (var z = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            foreach (var (p, d) in entries)
            {
                using var s = z.CreateEntry(p).Open();
                s.Write(d, 0, d.Length);
            }
        }
        return ms.ToArray();
    }
}
