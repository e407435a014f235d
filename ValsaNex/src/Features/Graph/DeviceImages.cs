/*
 * Keeps a catalogue of device pictures described by manifest.json files in a bundled folder and a
 * per-user data folder, and computes where port rectangles fall on such a picture. Index merges
 * both manifests into one case-insensitive map, with user entries replacing bundled ones of the
 * same key, and Get and Resolve look models up in it through KeyFor and further candidate keys.
 * Every save goes through the user manifest and ends in Reload, which drops the index and the
 * bitmap cache and raises Changed. View modes per switch live in a separate lazily loaded map and
 * file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using ValsaNex.Core;

namespace ValsaNex.Features.Graph;

/// <summary>
/// Port positions on a picture, grouped into blocks; the owning entry is Usable only with at least
/// one port and either Confirmed or Confidence of at least AutoConfidence.
/// </summary>
public sealed class DeviceCalibration
{
    public bool Confirmed { get; set; }
    public double Confidence { get; set; }
    public List<DeviceCalBlock> Blocks { get; set; } = [];

    /// <summary>
    /// Derived from the blocks and never written to JSON; an empty Blocks list gives 0, which makes
    /// the owning entry not Usable.
    /// </summary>
    [JsonIgnore]
    public int PortCount => Blocks.Sum(b => b.Ports.Count);

    public string Method { get; set; } = "";
}

public sealed class DeviceCalBlock
{
    public string Media { get; set; } = "";
    public int Rows { get; set; }

    public List<double[]> Ports { get; set; } = [];
}

/// <summary>
/// Manifest entry for one picture; File and RearFile are relative paths that are combined with Dir,
/// which Index sets to the folder whose manifest listed the entry.
/// </summary>
public sealed class DeviceImageInfo
{
    public string Key { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>Vorderseite (relativ).</summary>
    public string File { get; set; } = "";
    /// <summary>Rückseite (optional).</summary>
    public string RearFile { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string Pack { get; set; } = "";
    public string Master { get; set; } = "";
    public string Fetched { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Members marked JsonIgnore are never written to a manifest and come back at their defaults
    /// after Clone; Index sets Bundled and Dir again on load.
    /// </summary>
    [JsonIgnore] public bool Bundled { get; set; }
    [JsonIgnore] public string FullPath => Path.Combine(Dir, File);
    /// <summary>Basis-Ordner der Datei (mitgeliefert oder Datenordner).</summary>
    [JsonIgnore] public string Dir { get; set; } = "";
    /// <summary>
    /// Example: 12 ports at Confidence 0.95 is usable unconfirmed, 0.8 only once Confirmed, and a
    /// missing calibration or zero ports never.
    /// </summary>
    [JsonIgnore]
    public bool Usable => Calibration is { PortCount: > 0 } && (Calibration.Confirmed || Calibration.Confidence >= DeviceImages.AutoConfidence);
    public DeviceCalibration? Calibration { get; set; }
}

public sealed class DeviceImageManifest
{
    public string Generated { get; set; } = "";
    public string Note { get; set; } = "";
    public List<DeviceImageInfo> Items { get; set; } = [];
}

public static class DeviceImages
{
    public const double AutoConfidence = 0.9;

    public const string Notice = "Gerätebilder stammen von den Herstellern (VisioCafe/HPE-Aruba, techspecs.ui.com, Herstellerseiten), Nutzung laut Freigabe der Hersteller; Quellen je Bild im Manifest Gerätebilder\\manifest.json";

    /// <summary>
    /// Shared by manifests, calibration export and Clone: camelCase names and null values left out,
    /// so an entry without Calibration has no "calibration" property.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Decoded pictures keyed case-insensitively by full path; cleared by Reload.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> _bmp = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Primary keys already reported as missing, so each is logged once per run; Reload does not
    /// clear it.
    /// </summary>
    private static readonly HashSet<string> _missLogged = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Merged index, null until first use and again after Reload.
    /// </summary>
    private static Dictionary<string, DeviceImageInfo>? _index;
    private static Dictionary<string, string>? _views;

    public static event Action? Changed;
    public static string UserFolder => Path.Combine(Profiles.DataDir, "Gerätebilder");

    /// <summary>
    /// The environment variable overrides the search; otherwise each folder from the program folder
    /// upward is tried, "Gerätebilder" before "_build/DeviceImages", and the nearest one holding a
    /// manifest.json wins. An empty result makes Index skip bundled pictures.
    /// </summary>
    public static string BundledFolder
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("VALSANEX_DEVIMG_BUNDLED");
            if (!string.IsNullOrEmpty(env)) return env;
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                var inSmokes = Path.Combine(d.FullName, "Gerätebilder");
                if (File.Exists(Path.Combine(inSmokes, "manifest.json"))) return inSmokes;
                var build = Path.Combine(d.FullName, "_build", "DeviceImages");
                if (File.Exists(Path.Combine(build, "manifest.json"))) return build;
            }
            return "";
        }
    }

    /// <summary>
    /// If SwitchModels.Skus finds no SKU, the text is upper-cased and each run of characters other
    /// than letters, digits, '+' and '-' becomes one '-', with dashes trimmed at both ends; for
    /// example " ab 12/x " gives "AB-12-X", and null gives "".
    /// </summary>
    public static string KeyFor(string? skuOrModel)
    {
        var s = (skuOrModel ?? "").Trim();
        var sku = SwitchModels.Skus(s).FirstOrDefault();
        if (sku is not null) return sku;
        s = System.Text.RegularExpressions.Regex.Replace(s.ToUpperInvariant(), @"[^A-Z0-9+\-]+", "-").Trim('-');
        return s;
    }

    /// <summary>
    /// Built once and cached; the bundled folder loads before the user folder, so a user entry with
    /// the same key overwrites the bundled one.
    /// </summary>
    private static Dictionary<string, DeviceImageInfo> Index()
    {
        if (_index is not null) return _index;
        var idx = new Dictionary<string, DeviceImageInfo>(StringComparer.OrdinalIgnoreCase);
        void Load(string dir, bool bundled)
        {
            if (string.IsNullOrEmpty(dir)) return;
            var mf = Path.Combine(dir, "manifest.json");
            if (!File.Exists(mf)) return;
            // Read or parse errors are logged and do not stop the other folder from loading.
            try
            {
                var man = JsonSerializer.Deserialize<DeviceImageManifest>(File.ReadAllText(mf), Json);
                foreach (var it in man?.Items ?? [])
                {
                    if (string.IsNullOrEmpty(it.Key) || string.IsNullOrEmpty(it.File)) continue;
                    it.Bundled = bundled;
                    it.Dir = dir;
                    // Only entries whose front image exists on disk are indexed, so an entry
                    // pointing at a deleted file is dropped.
                    if (File.Exists(it.FullPath)) idx[it.Key] = it;
                }
            }
            catch (Exception e) { Log.Write("Gerätebilder: " + mf + ": " + e.Message); }
        }
        Load(BundledFolder, true);
        Load(UserFolder, false);
        _index = idx;
        return idx;
    }

    public static void Reload()
    {
        _index = null;
        _bmp.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Tries the normalized key first, then each key from DeviceKeys.Candidates in order; blank
    /// input returns null without building the index.
    /// </summary>
    public static DeviceImageInfo? Get(string? skuOrModel)
    {
        if (string.IsNullOrWhiteSpace(skuOrModel)) return null;
        var idx = Index();
        if (idx.TryGetValue(KeyFor(skuOrModel), out var hit)) return hit;
        foreach (var k in DeviceKeys.Candidates(skuOrModel))
            if (idx.TryGetValue(k, out var h)) return h;
        return null;
    }

    /// <summary>
    /// On a miss for non-blank input, missing gets a message naming the input and its primary key;
    /// blank input returns null with missing left empty.
    /// </summary>
    public static DeviceImageInfo? Resolve(string? skuOrModel, out string missing)
    {
        missing = "";
        var i = Get(skuOrModel);
        if (i is not null || string.IsNullOrWhiteSpace(skuOrModel)) return i;
        var key = DeviceKeys.Primary(skuOrModel);
        missing = Lang.F("Kein Gerätebild für {0} (Schlüssel {1})", skuOrModel.Trim(), key);
        // The lock guards the shared set so concurrent misses still log each key once; the log
        // line also notes when no bundled folder was found.
        lock (_missLogged)
            if (_missLogged.Add(key)) Log.Write("Gerätebild: " + missing + (string.IsNullOrEmpty(BundledFolder) ? " – keine mitgelieferten Bilder gefunden" : ""));
        return null;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while keys are added.
    /// </summary>
    public static IReadOnlyCollection<string> MissingKeys { get { lock (_missLogged) return _missLogged.ToList(); } }

    /// <summary>
    /// True when a picture exists but its calibration is not Usable; null gives false.
    /// </summary>
    public static bool PictureOnly(DeviceImageInfo? i) => i is not null && !i.Usable;

    /// <summary>
    /// Values of the index current at the call; Reload builds a new dictionary instead of changing
    /// this one.
    /// </summary>
    public static IReadOnlyCollection<DeviceImageInfo> All => Index().Values;

    /// <summary>Bild laden (gecacht).</summary>
    public static BitmapSource? Bitmap(DeviceImageInfo? info)
    {
        if (info is null) return null;
        if (_bmp.TryGetValue(info.FullPath, out var b)) return b;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad decodes the whole image during EndInit so the file is not kept open, and
            // Freeze lets other threads use the bitmap; a failed load is logged and not cached, so
            // the next call retries.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(info.FullPath);
            bi.EndInit();
            bi.Freeze();
            _bmp[info.FullPath] = bi;
            return bi;
        }
        catch (Exception e) { Log.Write("Gerätebild laden: " + e.Message); return null; }
    }

    /// <summary>Übernahme ins Techniker-Datenverzeichnis.</summary>
    public static DeviceImageInfo SaveUser(DeviceImageInfo info, byte[] png, byte[]? rearPng = null)
    {
        // Images go under a subfolder named after the vendor, or "eigene" when none is set, with
        // invalid file-name characters replaced by '_'; the front image is named after the key and
        // the rear one adds "_rear".
        Directory.CreateDirectory(Path.Combine(UserFolder, Safe(string.IsNullOrEmpty(info.Vendor) ? "eigene" : info.Vendor)));
        var rel = Path.Combine(Safe(string.IsNullOrEmpty(info.Vendor) ? "eigene" : info.Vendor), Safe(info.Key) + ".png");
        File.WriteAllBytes(Path.Combine(UserFolder, rel), png);
        info.File = rel;
        if (rearPng is not null)
        {
            info.RearFile = Path.Combine(Path.GetDirectoryName(rel)!, Safe(info.Key) + "_rear.png");
            File.WriteAllBytes(Path.Combine(UserFolder, info.RearFile), rearPng);
        }
        // An earlier Fetched value is kept; otherwise the local time is stored in sortable "s"
        // form.
        if (string.IsNullOrEmpty(info.Fetched)) info.Fetched = DateTime.Now.ToString("s");
        WriteUserManifest(info);
        // Returns the entry from the reloaded index rather than the passed object, so Dir and
        // Bundled are filled in.
        return Get(info.Key)!;
    }

    /// <summary>Kalibrierung ins eigene Datenverzeichnis übernehmen; mitgelieferte Bilder
    /// bekommen eine Kopie des Bilds.</summary>
    public static void SaveCalibration(DeviceImageInfo info)
    {
        // Bundled folders are not written to: the entry is cloned and its front and optional rear
        // images are copied to the user folder, where the new entry then overrides the bundled one
        // by key. A listed rear file that is missing on disk is skipped.
        if (info.Bundled)
        {
            var png = File.ReadAllBytes(info.FullPath);
            var rearPath = string.IsNullOrEmpty(info.RearFile) ? "" : Path.Combine(info.Dir, info.RearFile);
            byte[]? rear = rearPath.Length > 0 && File.Exists(rearPath) ? File.ReadAllBytes(rearPath) : null;
            var copy = Clone(info);
            copy.Bundled = false;
            SaveUser(copy, png, rear);
            return;
        }
        WriteUserManifest(info);
    }

    /// <summary>
    /// Touches only the user manifest; a missing manifest or unknown key does nothing. Delete
    /// errors are ignored, and Reload afterwards lets a bundled entry with the same key appear
    /// again.
    /// </summary>
    public static void RemoveUser(string key)
    {
        var mf = Path.Combine(UserFolder, "manifest.json");
        if (!File.Exists(mf)) return;
        var man = JsonSerializer.Deserialize<DeviceImageManifest>(File.ReadAllText(mf), Json) ?? new DeviceImageManifest();
        var it = man.Items.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (it is null) return;
        man.Items.Remove(it);
        try { var p = Path.Combine(UserFolder, it.File); if (File.Exists(p)) File.Delete(p); } catch { }
        File.WriteAllText(mf, JsonSerializer.Serialize(man, Json));
        Reload();
    }

    /// <summary>
    /// Replaces any entry with the same key case-insensitively, stamps Generated and Note, writes
    /// the file and reloads; the passed object itself goes into the written list.
    /// </summary>
    private static void WriteUserManifest(DeviceImageInfo info)
    {
        Directory.CreateDirectory(UserFolder);
        var mf = Path.Combine(UserFolder, "manifest.json");
        var man = File.Exists(mf)
            ? JsonSerializer.Deserialize<DeviceImageManifest>(File.ReadAllText(mf), Json) ?? new DeviceImageManifest()
            : new DeviceImageManifest();
        man.Items.RemoveAll(x => string.Equals(x.Key, info.Key, StringComparison.OrdinalIgnoreCase));
        man.Items.Add(info);
        man.Generated = DateTime.Now.ToString("s");
        man.Note = Notice;
        File.WriteAllText(mf, JsonSerializer.Serialize(man, Json));
        Reload();
    }

    public static void WriteManifest(string dir, DeviceImageManifest m)
        => File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(m, Json));

    public static DeviceImageManifest ReadManifest(string dir)
    {
        var mf = Path.Combine(dir, "manifest.json");
        return File.Exists(mf)
            ? JsonSerializer.Deserialize<DeviceImageManifest>(File.ReadAllText(mf), Json) ?? new DeviceImageManifest()
            : new DeviceImageManifest();
    }

    /// <summary>
    /// With the camelCase policy the names come out as "key", "model", "width", "height" and
    /// "calibration", the names ParseCalibration reads back.
    /// </summary>
    public static string SerializeCalibration(DeviceImageInfo i)
        => JsonSerializer.Serialize(new { i.Key, i.Model, i.Width, i.Height, i.Calibration }, Json);

    /// <summary>
    /// A missing "key" gives an empty key and a missing "calibration" gives null; malformed JSON
    /// makes JsonDocument.Parse throw.
    /// </summary>
    public static DeviceCalibration? ParseCalibration(string json, out string key)
    {
        using var doc = JsonDocument.Parse(json);
        key = doc.RootElement.TryGetProperty("key", out var k) ? k.GetString()! : "";
        return doc.RootElement.TryGetProperty("calibration", out var c)
            ? JsonSerializer.Deserialize<DeviceCalibration>(c.GetRawText(), Json) : null;
    }

    /// <summary>
    /// Deep copy through a JSON round-trip.
    /// </summary>
    private static DeviceImageInfo Clone(DeviceImageInfo i)
        => JsonSerializer.Deserialize<DeviceImageInfo>(JsonSerializer.Serialize(i, Json), Json)!;

    private static string Safe(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    private static string ViewsFile => Path.Combine(UserFolder, "ansicht.json");

    /// <summary>
    /// The file is read once; read or parse errors give an empty map, which is copied with a
    /// case-insensitive comparer because deserialization uses the default one. Null or unknown
    /// switches get "photoPorts".
    /// </summary>
    public static string ViewMode(string? sw)
    {
        if (_views is null)
        {
            try { _views = File.Exists(ViewsFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ViewsFile))! : []; }
            catch { _views = []; }
            _views = new Dictionary<string, string>(_views, StringComparer.OrdinalIgnoreCase);
        }
        return sw is not null && _views.TryGetValue(sw, out var m) ? m : "photoPorts";
    }

    public static void SetViewMode(string sw, string mode)
    {
        if (string.IsNullOrEmpty(sw)) return;
        _ = ViewMode(sw); // Cache aufbauen
        _views![sw] = mode;
        // With App.SmokeDir set and VALSANEX_DATADIR unset, the mode stays in memory only; write
        // failures likewise leave just the in-memory value.
        if (App.SmokeDir is not null && Environment.GetEnvironmentVariable("VALSANEX_DATADIR") is null) return;
        try
        {
            Directory.CreateDirectory(UserFolder);
            File.WriteAllText(ViewsFile, JsonSerializer.Serialize(_views));
        }
        catch { }
    }
}

public static class PortGrid
{
    /// <summary>
    /// Places count rectangles of first's size; rows is clamped to 1 or 2, and with 2 rows ports
    /// alternate top and bottom, last.Y giving the bottom row. Example: 48 ports in 2 rows give 24
    /// columns, and index 5 lands in column 2, bottom row.
    /// </summary>
    public static List<Rect> Compute(int count, int rows, Rect first, Rect last, Point? second, int groupCols = 6)
    {
        var r = new List<Rect>();
        rows = Math.Max(1, Math.Min(2, rows));
        var n = rows == 2 ? (count + 1) / 2 : count;
        if (n <= 0) return r;
        double x0 = first.X, x1 = last.X;
        double xg;          // Schritt in X je Schnittstelle innerhalb einer Reihe
        double xr = 0;      // Versatz je Gruppe
        // Here second is taken as the first column of the second group; the column step xg and the
        // extra gap per group xr are solved by Cramer's rule from groupCols·xg + xr = second.X −
        // first.X and (n−1)·xg + groups·xr = last.X − first.X.
        if (second is { } s && n > groupCols)
        {
            var groups = (n - 1) / groupCols;
            double A = groupCols, B = 1;
            double dx = s.X - x0;
            double cStep = n - 1;
            double aPos = groups;
            double cSpan = x1 - x0;
            // Example: n = 24, groupCols = 6 gives groups = 3 and det = 18 − 23 = −5; with x0 = 0,
            // second.X = 65, last.X = 245 this yields xg = (195 − 245)/−5 = 10 and xr = (1470 −
            // 1495)/−5 = 5.
            var det = A * aPos - cStep * B;
            // det is 0 when n−1 is a multiple of groupCols (n = 13: 6·2 = 12), so the equations
            // cannot be separated and ports fall back to even spacing with no group gap.
            if (Math.Abs(det) < 1e-6)
            {
                xg = n > 1 ? (x1 - x0) / (n - 1) : 0;
            }
            else
            {
                xg = (dx * aPos - cSpan * B) / det;
                xr = (A * cSpan - cStep * dx) / det;
            }
        }
        else
            xg = n > 1 ? (x1 - x0) / (n - 1) : 0;
        double y0 = first.Y;
        double y1 = rows == 2 ? last.Y : first.Y;
        for (int i = 0; i < count; i++)
        {
            int col = rows == 2 ? i / 2 : i;
            int row = rows == 2 ? i % 2 : 0;
            // The integer division col / groupCols gives the number of gaps already passed.
            double x = x0 + col * xg + (second is { } && groupCols > 0 ? col / groupCols * xr : 0.0);
            r.Add(new Rect(x, row == 0 ? y0 : y1, first.Width, first.Height));
        }
        return r;
    }
}
