using System.Net.Http;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.License;

namespace ValsaNex.Features.Update;

/// <summary>Installation, Update-Quelle und Versionsvergleich für das Info-Fenster.</summary>
public static class UpdateCore
{
    /// <summary>Installationsordner: dort liegen Engine.ps1 und installed.json (wie bei Profiles.DataDir).</summary>
    public static string InstallRoot => Path.GetDirectoryName(EngineClient.FindEngine()) ?? AppContext.BaseDirectory;
    public static string DataDir => Profiles.DataDir;
    public static bool IsInstalled => Installed() != null;

    /// <summary>Inhalt von installed.json (vom Setup geschrieben); null = Entwicklungsstand.</summary>
    public static JsonNode? Installed()
    {
        var f = Path.Combine(InstallRoot, "installed.json");
        // An unreadable file still marks an installation, as in the setup.
        try { return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) ?? new JsonObject() : null; }
        catch { return new JsonObject(); }
    }

    static string SettingFile => Path.Combine(DataDir, "update.json");

    /// <summary>Gespeicherte Quelle; sonst die des Setups, sonst die des Herstellers. Leer = keine Suche.</summary>
    public static string Source
    {
        get
        {
            // A saved empty source stays empty: clearing the field turns update checks off.
            try { if (JsonNode.Parse(File.ReadAllText(SettingFile))?["source"] is JsonNode s) return s.GetValue<string>(); } catch { }
            var setup = J.S(Installed(), "UpdateSource", "");
            return setup.Length > 0 ? setup : AppBrand.UpdateSource;
        }
    }

    public static void SaveSource(string src)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(SettingFile, new JsonObject { ["source"] = src }.ToJsonString());
    }

    /// <summary>Liest version.json aus einem Ordner/einer Freigabe oder von einer HTTP(S)-Adresse.</summary>
    public static async Task<UpdateOffer?> CheckAsync(string src)
    {
        var url = src.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? src : src.TrimEnd('/', '\\') + "/version.json";
        string text;
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            text = await http.GetStringAsync(url);
        }
        else text = await File.ReadAllTextAsync(src.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? src : Path.Combine(src, "version.json"));
        var n = JsonNode.Parse(text);
        var o = new UpdateOffer { Version = J.S(n, "version", ""), Date = J.S(n, "date", ""), Notes = J.S(n, "notes", "") };
        return o.Version.Length > 0 ? o : null;
    }

    /// <summary>True, wenn <paramref name="offered"/> höher ist als <paramref name="current"/> (Teile numerisch, fehlende = 0).</summary>
    public static bool IsNewer(string offered, string current)
    {
        int[] a = Parts(offered), b = Parts(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    // "v1.2.3+abc" and "1.2.3-beta" compare as 1.2.3.
    static int[] Parts(string v) => v.Trim().TrimStart('v', 'V').Split('+', '-')[0].Split('.')
        .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();

    /// <summary>Die Wartung der Lizenz deckt das Angebot: kein Wartungsende oder Versionsdatum bis dahin.</summary>
    public static bool CoveredByMaintenance(UpdateOffer o) => CoveredByMaintenance(o, LicenseCore.Current.UpdatesUntil);

    public static bool CoveredByMaintenance(UpdateOffer o, DateTime? until) =>
        until is not DateTime u || !DateTime.TryParse(o.Date, System.Globalization.CultureInfo.InvariantCulture, out var d) || d.Date <= u.Date;
}
