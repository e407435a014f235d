using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValsaNex.Core;

/// <summary>
/// Anonyme Fehlerberichte an den Hersteller: Fehlertyp, Meldung und Programmstelle – ohne Namen,
/// Server, Pfade, Adressen und Gerätekennung. Gesendet wird nur, solange die Einstellung an ist.
/// </summary>
public static class ErrorReport
{
    private static string? _url;
    private static string _app = "", _version = "", _dataDir = "";
    private static Func<bool> _enabled = () => false;
    private static readonly HashSet<string> _sent = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Berichte sind eingerichtet (im Smoke-Test nicht).</summary>
    public static bool Available => _url != null;

    public static void Init(string url, string app, string version, string dataDir, Func<bool> enabled)
    {
        _url = url; _app = app; _version = version; _dataDir = dataDir; _enabled = enabled;
    }

    /// <summary>Absturz: wartet kurz auf das Senden, weil das Programm danach enden kann.</summary>
    public static void Crash(Exception? ex, string where) => Send(ex, where, "crash")?.Wait(5000);

    public static void Error(Exception? ex, string where) => Send(ex, where, "error");

    private static Task? Send(Exception? ex, string where, string kind)
    {
        if (ex is null || _url is null || !_enabled()) return null;
        string stack = Clean(string.Join("\n", (ex.StackTrace ?? "").Split('\n').Take(12)
            .Select(l => Regex.Replace(l, @"\s+in\s+.*:(line|Zeile)\s+\d+", "").Trim())));
        // Each kind of fault goes out once per session, so a repeating error does not flood.
        lock (_sent) if (!_sent.Add(ex.GetType().FullName + stack)) return null;
        var body = new JsonObject
        {
            ["app"] = _app, ["version"] = _version, ["kind"] = kind, ["where"] = where,
            ["type"] = ex.GetType().FullName, ["message"] = Clean(ex.Message), ["stack"] = stack,
            ["os"] = Environment.OSVersion.VersionString, ["lang"] = Lang.Code,
        };
        return Task.Run(async () =>
        {
            try { (await Http.PostAsync(_url, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"))).Dispose(); }
            catch (Exception e) { Log.Write("Fehlerbericht nicht gesendet: " + e.Message); }
        });
    }

    /// <summary>
    /// Entfernt Pfade, Freigaben, Adressen, Mail-Adressen, Konten (DOMÄNE\Benutzer), Hostnamen,
    /// die Systemnamen des geladenen Scans und den Rechnernamen aus einem Text.
    /// </summary>
    private static string Clean(string s)
    {
        if (_dataDir.Length > 0) s = s.Replace(_dataDir, "<Daten>", StringComparison.OrdinalIgnoreCase);
        s = Regex.Replace(s, @"([A-Za-z]:\\|\\\\)[^\s""'<>|]*", "<Pfad>");
        s = Regex.Replace(s, @"\b\d{1,3}(\.\d{1,3}){3}\b|\b[0-9a-f]{1,4}(:[0-9a-f]{0,4}){2,7}\b", "<Adresse>", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"[\w.+-]+@[\w-]+(\.[\w-]+)+", "<Mail>");
        // Not after a backslash, so the rest of a masked path (<Daten>\Scans\…) stays readable.
        s = Regex.Replace(s, @"(?<![\\\w])[\w.-]+\\[\w.$-]+", "<Konto>");
        // Two dots or more and a lower-case last label: host names, but not the type and method
        // names of the stack (ValsaNex.Core.ErrorReport.Send), which end in upper case.
        s = Regex.Replace(s, @"\b[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+\.[a-z]{2,}\b", "<Host>");
        // Rows may change on the UI thread while a report is built on another one.
        string[] names;
        try { names = AppState.Systems.Keys.Where(n => n.Length > 0).OrderByDescending(n => n.Length).ToArray(); }
        catch { names = []; }
        if (names.Length > 0)
            s = Regex.Replace(s, @"\b(" + string.Join("|", names.Select(Regex.Escape)) + @")\b", "<System>", RegexOptions.IgnoreCase);
        return s.Replace(Environment.MachineName, "<Rechner>", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Fehlerberichte senden ja/nein (ui.json → errorReports, Standard: ja).</summary>
public static class ErrorReportSetting
{
    private static string FilePath => Path.Combine(Profiles.DataDir, "ui.json");

    public static bool Enabled
    {
        get
        {
            try { return JsonNode.Parse(File.ReadAllText(FilePath))?["errorReports"]?.GetValue<bool>() ?? true; }
            catch { return true; }
        }
        set
        {
            try
            {
                JsonObject? o = null;
                // Other keys of ui.json (the language) stay as they are.
                try { o = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject; } catch { }
                o ??= new JsonObject();
                o["errorReports"] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, o.ToJsonString());
            }
            catch (Exception ex) { Log.Write("Fehlerberichte speichern: " + ex.Message); }
        }
    }
}
