/*
 * Fetches front and rear pictures of switch models, trims them, detects their ports and hands them
 * to a caller's save callback. BuildAsync builds the wanted list from the SwitchModels catalogue
 * and passes it to RunAsync, which sends each model to FromVisioCafe or FromTechSpecs by vendor.
 * Both go through Get, which checks every URL and redirect against Allowed. View trims each
 * picture, measures it and runs port detection on it. Stencil packages are cached on disk by
 * Package and shared in memory for one run. Recalibrate reruns port detection on pictures listed
 * in an existing manifest.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNex.Technik.Visio;
using ValsaNex.Technik.Visio.Sources;

namespace ValsaNex.Features.Graph;

/// <summary>
/// Lädt Frontbilder der Hersteller: HPE/Aruba aus den VisioCafe-Schablonenpaketen (Cache mit
/// Höchstalter), UniFi aus der Galerie der techspecs-Seite. Nur HTTPS-GET auf die erlaubten
/// Quellen; 127.0.0.1 nur im Testmodus (VALSANEX_DEVIMG_LOOPBACK=1).
/// </summary>
public static class DeviceImageFetch
{
    public sealed record Wanted(string Key, string Vendor, string Model, List<SwitchModels.PlanBlock> Blocks, string Kind);
    public sealed record Result(string Key, bool Ok, string Message, string Url);

    /// <summary>
    /// Hosts must match exactly, ignoring case; subdomains of these names do not pass.
    /// </summary>
    static readonly string[] Hosts = ["www.visiocafe.com", "techspecs.ui.com", "cdn.ecomm.ui.com"];
    /// <summary>
    /// The word boundaries make whole words count, so "HP" and "HPE" match but a longer word that
    /// only contains them does not.
    /// </summary>
    static readonly Regex HpeRx = new(@"\b(HPE?|Aruba|ProCurve|FlexFabric|Comware)\b", RegexOptions.IgnoreCase);
    static readonly Regex UiRx = new(@"\b(Ubiquiti|UniFi|USW|USL|UDM|UDR|UCG|UXG|UAP|U6|U7|EFG|ECS)\b", RegexOptions.IgnoreCase);
    /// <summary>Breite, in der Schablonenbilder gerendert werden.</summary>
    const int RenderWidth = 3000;

    public static string[] HpePacks => VisioCafe.HpePacks;

    public static bool Allowed(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // A loopback address is decided by the environment variable alone, before the scheme and
        // host checks below.
        if (u.IsLoopback) return Environment.GetEnvironmentVariable("VALSANEX_DEVIMG_LOOPBACK") == "1";
        return u.Scheme == Uri.UriSchemeHttps && Hosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>techspecs-Slug: UniFi-Kurzcode über die Codetabelle, sonst der Modellname in Kleinschrift.</summary>
    public static string UiSlug(string model)
        => DeviceKeys.UniFiCodes.TryGetValue(Regex.Replace(model ?? "", "[^A-Za-z0-9]", ""), out var slug) ? slug : DeviceKeys.Norm(model ?? "").ToLowerInvariant();

    /// <summary>"hpe-aruba", "unifi" oder "" (keine Bildquelle).</summary>
    public static string VendorOf(string text)
    {
        var t = text ?? "";
        // HPE/Aruba is tested first, so text that also names a UniFi code still counts as
        // "hpe-aruba".
        if (SwitchModels.Skus(t).Any() || HpeRx.IsMatch(t)) return "hpe-aruba";
        // Besides the regex, each token split at spaces and punctuation is stripped to letters and
        // digits and looked up in the UniFi code table, so "(USW-24)" is looked up as "USW24".
        if (UiRx.IsMatch(t) || Regex.Split(t, @"[\s(),/;|]+").Any(x => DeviceKeys.UniFiCodes.ContainsKey(Regex.Replace(x, "[^A-Za-z0-9]", "")))) return "unifi";
        return "";
    }

    /// <summary>
    /// Needs at least 9 bytes, then checks the PNG signature start (0x89 'P' 'N' 'G') or the JPEG
    /// start (FF D8 FF); anything else is treated as EMF by the callers.
    /// </summary>
    public static bool IsPngOrJpeg(byte[] b)
        => b.Length > 8 && (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' || b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF);

    public static BitmapSource Load(byte[] img)
    {
        // OnLoad decodes all pixels now, so the stream is not needed afterwards.
        var f = BitmapFrame.Create(new MemoryStream(img), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // A frozen bitmap can be read from other threads.
        f.Freeze();
        return f;
    }

    /// <summary>
    /// Schneidet das Bild auf die Pixel mit mindestens minAlpha zu (transparenter Rand und
    /// halbtransparente Spiegelung fallen weg); null, wenn nichts wegfällt.
    /// </summary>
    public static byte[]? TrimPng(byte[] img, int minAlpha)
    {
        // Bgra32 puts alpha at byte offset 3 of every 4-byte pixel, which the scan below relies
        // on.
        var src = new FormatConvertedBitmap(Load(img), PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight, x0 = w, y0 = h, x1 = -1, y1 = -1;
        var px = new byte[w * h * 4];
        src.CopyPixels(px, w * 4, 0);
        // Scans for the bounding box of pixels at or above minAlpha; for a 100×20 picture whose
        // such pixels span x 10..89 and y 2..17, the crop is 80×16 at (10,2).
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (px[(y * w + x) * 4 + 3] >= minAlpha) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
        // x1 < 0 means no pixel reached minAlpha; a box covering the whole picture means nothing
        // would be cut, and null tells View to keep the original.
        if (x1 < 0 || x1 - x0 + 1 == w && y1 - y0 + 1 == h) return null;
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(new CroppedBitmap(src, new Int32Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1))));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Lädt die gewünschten Modelle nacheinander; save bekommt Eintrag, Front- und Rückbild
    /// (PNG) und meldet, ob gespeichert wurde. Ein Fehler betrifft nur sein Modell.
    /// </summary>
    public static async Task<List<Result>> RunAsync(IReadOnlyList<Wanted> wanted, string cache, Func<DeviceImageInfo, byte[], byte[]?, bool> save,
        Action<string> log, CancellationToken ct, int maxAgeDays)
    {
        // Redirects are turned off so that Get sees every hop and can check it with Allowed; the
        // timeout applies to each request.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ValsaNex-DeviceImages/1.0");
        // Each package is opened once per run and shared by every model that looks in it.
        var packs = new Dictionary<string, List<Stencil>>();
        var results = new List<Result>();
        try
        {
            foreach (var w in wanted)
            {
                // Cancellation is checked between models; a model already started is stopped only
                // by the token passed into its requests.
                ct.ThrowIfCancellationRequested();
                Result r;
                try
                {
                    r = w.Vendor switch
                    {
                        "hpe-aruba" => await FromVisioCafe(http, w, cache, maxAgeDays, packs, save, log, ct),
                        "unifi" => await FromTechSpecs(http, w, save, log, ct),
                        _ => new Result(w.Key, false, "keine Bildquelle für diesen Hersteller", "")
                    };
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    r = new Result(w.Key, false, e.Message, "");
                }
                log($"{w.Key}: {(r.Ok ? "OK" : "nicht gefunden")} – {r.Message}");
                results.Add(r);
            }
        }
        finally { foreach (var s in packs.Values.SelectMany(p => p)) s.Dispose(); }
        return results;
    }

    static async Task<Result> FromVisioCafe(HttpClient http, Wanted w, string cache, int maxAgeDays, Dictionary<string, List<Stencil>> packs,
        Func<DeviceImageInfo, byte[], byte[]?, bool> save, Action<string> log, CancellationToken ct)
    {
        // Packages are searched in the order of HpePacks, and within one the stencils in their
        // given order; the first stencil yielding a front image wins.
        foreach (var name in HpePacks)
        {
            var url = VisioCafe.Base + name;
            if (!packs.TryGetValue(url, out var stencils))
            {
                var file = await Package(http, url, cache, maxAgeDays, log, ct);
                // A package that could not be fetched is stored as an empty list, so later models
                // in the same run do not request it again.
                packs[url] = stencils = file is null ? [] : Stencil.InPackage(file);
            }
            foreach (var st in stencils)
            {
                var (front, rear) = VisioCafe.Pick(st.Masters, w.Key);
                // A master name without an image in the stencil is skipped like a missing master.
                if (front is null || st.Image(front) is not { } img) continue;
                log($"{w.Key}: Master „{front}“ in {st.Name}");
                // Images that are not PNG or JPEG are taken as EMF and rendered first; the front
                // gets port detection with the model's blocks.
                var (png, width, height, cal) = View(IsPngOrJpeg(img) ? img : RenderEmf(img), w.Blocks);
                // The rear is passed an empty block list, so it gets no calibration, only
                // trimming.
                var back = rear is not null && st.Image(rear) is { } ri ? View(IsPngOrJpeg(ri) ? ri : RenderEmf(ri), []).Png : null;
                var info = new DeviceImageInfo
                {
                    Key = w.Key, Vendor = w.Vendor, Model = w.Model, Source = "VisioCafe (HPE-Aruba-Schablonen)", SourceUrl = url,
                    Pack = st.Name, Master = front, Fetched = DateTime.Now.ToString("s"), Width = width, Height = height, Calibration = cal
                };
                // Ok reflects whether save stored the pictures, not only whether a master was
                // found.
                return new Result(w.Key, save(info, png, back), $"{name} / {st.Name} / {front}{Cal(cal)}", url);
            }
        }
        return new Result(w.Key, false, "kein Master in den VisioCafe-Paketen", "");
    }

    static async Task<Result> FromTechSpecs(HttpClient http, Wanted w, Func<DeviceImageInfo, byte[], byte[]?, bool> save, Action<string> log, CancellationToken ct)
    {
        var page = TechSpecs.PageUrl(UiSlug(w.Model));
        var html = await Get(http, page, ct);
        if (html is null) return new Result(w.Key, false, "keine Produktseite " + page, "");
        var views = new List<(string Url, byte[] Png, int W, int H, DeviceCalibration? Cal)>();
        foreach (var url in TechSpecs.Gallery(System.Text.Encoding.UTF8.GetString(html), page))
        {
            // Gallery links are checked here so that a foreign link is logged and skipped rather
            // than thrown by Get and failing the whole model.
            if (!Allowed(url)) { log($"{w.Key}: übersprungen (Quelle nicht erlaubt) {url}"); continue; }
            var img = await Get(http, url, ct);
            // A missing image (404) or one that is neither PNG nor JPEG is dropped without a log
            // line.
            if (img is null || !IsPngOrJpeg(img)) continue;
            try
            {
                // Reading errors of one picture are logged and only that picture is lost.
                var v = View(img, w.Blocks);
                // Only straight views are wide; perspective shots and square pictures are left out.
                if (v.W >= 3 * v.H) views.Add((url, v.Png, v.W, v.H, v.Cal));
            }
            catch (Exception e) { log($"{w.Key}: Bild nicht lesbar {url}: {e.Message}"); }
        }
        if (views.Count == 0) return new Result(w.Key, false, "keine gerade Ansicht in der Galerie " + page, "");
        // The front is the view whose ports fit best (the first on a tie); the next straight view
        // is the back.
        var front = views.OrderByDescending(v => v.Cal?.Confidence ?? 0).First();
        // With a single straight view this yields the default tuple, whose Png is null, so save
        // gets no rear picture.
        var back = views.FirstOrDefault(v => v.Url != front.Url);
        var info = new DeviceImageInfo
        {
            Key = w.Key, Vendor = w.Vendor, Model = w.Model, Source = "techspecs.ui.com", SourceUrl = front.Url,
            Fetched = DateTime.Now.ToString("s"), Width = front.W, Height = front.H, Calibration = front.Cal
        };
        return new Result(w.Key, save(info, front.Png, back.Png), page + Cal(front.Cal), front.Url);
    }

    /// <summary>
    /// P0 prints the confidence as a whole percentage, for example 0.874 as ", Kalibrierung 87 %"
    /// in a German culture.
    /// </summary>
    static string Cal(DeviceCalibration? c) => c is null ? "" : $", Kalibrierung {c.Confidence:P0}";

    /// <summary>Zuschnitt, Maße und Port-Erkennung eines Bilds.</summary>
    static (byte[] Png, int W, int H, DeviceCalibration? Cal) View(byte[] img, List<SwitchModels.PlanBlock> blocks)
    {
        // Alpha 200 keeps solid device pixels and drops faint shadows and reflections; if nothing
        // is cut the original bytes are kept.
        var png = TrimPng(img, 200) ?? img;
        var bmp = Load(png);
        // Without blocks there are no ports to look for, so no calibration is produced.
        return (png, bmp.PixelWidth, bmp.PixelHeight, blocks.Count > 0 ? PortDetector.Detect(bmp, blocks, out _) : null);
    }

    /// <summary>EMF der Schablone in hoher Auflösung auf transparentem Grund als PNG.</summary>
    static byte[] RenderEmf(byte[] emf)
    {
        using var mf = new System.Drawing.Imaging.Metafile(new MemoryStream(emf));
        // The height keeps the EMF's aspect ratio at 3000 pixels wide: a 400×100 EMF gives 750; it
        // never falls below 1.
        int h = Math.Max(1, (int)Math.Round(RenderWidth * (double)mf.Height / mf.Width));
        using var bmp = new System.Drawing.Bitmap(RenderWidth, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            // Clearing to transparent leaves the background at alpha 0, so TrimPng can cut it away
            // later.
            g.Clear(System.Drawing.Color.Transparent);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawImage(mf, 0, 0, RenderWidth, h);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>
    /// Paket aus dem Cache, solange es jünger als maxAgeDays ist, sonst neu geladen; neben dem
    /// Paket liegt &lt;name&gt;.json mit Quelle und Datum. null, wenn die Quelle es nicht hat.
    /// </summary>
    static async Task<string?> Package(HttpClient http, string url, string cache, int maxAgeDays, Action<string> log, CancellationToken ct)
    {
        var name = Path.GetFileName(new Uri(url).AbsolutePath);
        var file = Path.Combine(cache, name);
        var meta = file + ".json";
        // The cache is used only if both the package and its .json exist and the stored "fetched"
        // time is younger than maxAgeDays; with 30 days, a package fetched 10 days ago is reused,
        // and with 0 it is fetched again.
        if (File.Exists(file) && File.Exists(meta) && JsonNode.Parse(File.ReadAllText(meta))?["fetched"]?.GetValue<DateTime>() is { } t
            && DateTime.Now - t < TimeSpan.FromDays(maxAgeDays))
        {
            log($"{name}: aus dem Cache vom {t:dd.MM.yyyy}");
            return file;
        }
        var data = await Get(http, url, ct);
        // Returns null only on 404; other HTTP errors are thrown from Get.
        if (data is null) { log($"{name}: nicht vorhanden ({url})"); return null; }
        Directory.CreateDirectory(cache);
        // The package is written before its .json, so if writing the package fails there is no
        // metadata and the next run downloads it again.
        await File.WriteAllBytesAsync(file, data, ct);
        File.WriteAllText(meta, JsonSerializer.Serialize(new { url, fetched = DateTime.Now, size = data.Length }));
        // 1048576 bytes per MB, so 5,242,880 bytes log as 5.0 MB.
        log($"{name}: geladen, {data.Length / 1048576.0:N1} MB");
        return file;
    }

    /// <summary>HTTPS-GET nur auf erlaubte Quellen, auch bei Weiterleitungen; null bei 404.</summary>
    static async Task<byte[]?> Get(HttpClient http, string url, CancellationToken ct)
    {
        // At most 5 requests per call; each hop's URL is checked again, so a redirect to a host
        // outside the allowed list throws.
        for (int hop = 0; hop < 5; hop++)
        {
            if (!Allowed(url)) throw new InvalidOperationException("Quelle nicht erlaubt: " + url);
            using var r = await http.GetAsync(url, ct);
            if (r.StatusCode == HttpStatusCode.NotFound) return null;
            // A relative Location is resolved against the current URL before the next hop.
            if ((int)r.StatusCode is >= 300 and < 400 && r.Headers.Location is { } loc) { url = new Uri(new Uri(url), loc).ToString(); continue; }
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadAsByteArrayAsync(ct);
        }
        throw new InvalidOperationException("zu viele Weiterleitungen: " + url);
    }

    /// <summary>
    /// Each catalogue block becomes a plan block with ports numbered First to First+Count−1: First
    /// 1, Count 24 gives ports "1" to "24".
    /// </summary>
    static List<SwitchModels.PlanBlock> Blocks(SwitchModels.Block[]? blocks) => (blocks ?? []).Select(b => new SwitchModels.PlanBlock(b.Media, b.Rows,
        Enumerable.Range(b.First, b.Count).Select(n => new SwitchModels.PlanPort(n.ToString(), b.Media, b.Poe)).ToList())).ToList();

    /// <summary>
    /// Baut den Gerätebild-Ordner für alle Katalogmodelle (bzw. die mit --only): Bilder je
    /// Hersteller, manifest.json und build.log. 0 = alle gefunden, 1 = nicht alle.
    /// </summary>
    public static async Task<int> BuildAsync(string dir, string cache, int maxAgeDays, string? only)
    {
        Directory.CreateDirectory(dir);
        var man = DeviceImages.ReadManifest(dir);
        // UniFi pages are found by SKU, all other sources by model name.
        Wanted W(string sku, string name, SwitchModels.Block[]? b, string kind)
        {
            // The vendor is found from SKU and name together, so either one may carry the vendor
            // hint.
            var v = VendorOf(sku + " " + name);
            return new(DeviceImages.KeyFor(sku), v, v == "unifi" ? sku : name, Blocks(b), kind);
        }
        var wanted = SwitchModels.Fixed.Select(f => W(f.Sku, f.Name, f.Blocks, "switch"))
            .Concat(SwitchModels.Chassis.Select(c => W(c.Sku, c.Name, null, "chassis")))
            .Concat(SwitchModels.Modules.Select(m => W(m.Sku, m.Name, m.Blocks, "module")))
            .Where(w => only is null || w.Key.Contains(only, StringComparison.OrdinalIgnoreCase) || w.Model.Contains(only, StringComparison.OrdinalIgnoreCase))
            .GroupBy(w => w.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        var log = new List<string>();
        var results = await RunAsync(wanted, cache, (info, front, back) =>
        {
            // "eigene" is used as the subfolder when the vendor is empty.
            var vendor = info.Vendor.Length > 0 ? info.Vendor : "eigene";
            Directory.CreateDirectory(Path.Combine(dir, vendor));
            info.File = Path.Combine(vendor, info.Key + ".png");
            File.WriteAllBytes(Path.Combine(dir, info.File), front);
            if (back is not null) { info.RearFile = Path.Combine(vendor, info.Key + "_rear.png"); File.WriteAllBytes(Path.Combine(dir, info.RearFile), back); }
            // Any earlier manifest entry with the same key, ignoring case, is replaced, so reruns
            // do not duplicate models.
            lock (man) { man.Items.RemoveAll(x => string.Equals(x.Key, info.Key, StringComparison.OrdinalIgnoreCase)); man.Items.Add(info); }
            return true;
        }, l => { lock (log) log.Add(l); }, CancellationToken.None, maxAgeDays);
        // The manifest is written once after all models; pictures saved before a crash would be on
        // disk but not listed.
        man.Generated = DateTime.Now.ToString("s");
        man.Note = DeviceImages.Notice;
        DeviceImages.WriteManifest(dir, man);
        log.Add($"Fertig: {results.Count(r => r.Ok)} von {results.Count} Modellen mit Bild.");
        File.AppendAllLines(Path.Combine(dir, "build.log"), log);
        // An empty wanted list also returns 1, for example when --only matches nothing.
        return wanted.Count > 0 && results.All(r => r.Ok) ? 0 : 1;
    }

    /// <summary>
    /// Erkennt die Ports der Bilder eines Gerätebild-Ordners (manifest.json) neu; bestätigte
    /// Kalibrierungen bleiben. diag erhält je Bild die umrandeten Ports. 0 = alle sicher erkannt.
    /// </summary>
    public static int Recalibrate(string dir, string? diag, string? only)
    {
        var man = DeviceImages.ReadManifest(dir);
        var log = new List<string>();
        int weak = 0;
        foreach (var it in man.Items.Where(i => only is null || i.Key.Contains(only, StringComparison.OrdinalIgnoreCase)))
        {
            // Confirmed calibrations are never overwritten.
            if (it.Calibration is { Confirmed: true }) continue;
            // Blocks come from the fixed switch first, otherwise from the module; chassis have
            // neither and are skipped.
            var blocks = Blocks(SwitchModels.FindFixed(it.Key)?.Blocks ?? SwitchModels.FindModule(it.Key)?.Blocks);
            if (blocks.Count == 0) continue;
            var png = File.ReadAllBytes(Path.Combine(dir, it.File));
            it.Calibration = PortDetector.Detect(Load(png), blocks, out var detail);
            log.Add($"{it.Key}: {detail}");
            // A missing calibration or one below AutoConfidence counts as weak and makes the
            // result 1.
            if (it.Calibration is not { Confidence: >= DeviceImages.AutoConfidence }) weak++;
            if (diag is not null && it.Calibration is not null)
            {
                Directory.CreateDirectory(diag);
                File.WriteAllBytes(Path.Combine(diag, it.Key + ".png"), DeviceImageTests.Overlay(png, it.Calibration));
            }
        }
        // The manifest is written back even if nothing changed, together with the log lines
        // appended to build.log.
        DeviceImages.WriteManifest(dir, man);
        File.AppendAllLines(Path.Combine(dir, "build.log"), log);
        return weak == 0 ? 0 : 1;
    }
}
