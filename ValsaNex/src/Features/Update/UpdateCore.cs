using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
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

    /// <summary>
    /// Liest version.json aus einem Ordner/einer Freigabe oder von einer HTTP(S)-Adresse. Wie bei der
    /// Lizenz ist data (Base64-JSON) mit dem Update-Schlüssel signiert (sig) und nennt den Kanal.
    /// </summary>
    public static async Task<UpdateOffer?> CheckAsync(string src, string pem = AppBrand.UpdatePublicKeyPem)
    {
        var url = src.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? src : src.TrimEnd('/', '\\') + "/version.json";
        string text;
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            text = await http.GetStringAsync(url);
        }
        else text = await File.ReadAllTextAsync(src.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? src : Path.Combine(src, "version.json"));
        var j = JsonNode.Parse(text);
        byte[] data = Convert.FromBase64String(J.S(j, "data")), sig = Convert.FromBase64String(J.S(j, "sig"));
        var n = JsonNode.Parse(data);
        using var ec = ECDsa.Create();
        ec.ImportFromPem(pem);
        // The channel is part of the signed data, so an offer signed for another product is refused too.
        if (!ec.VerifyData(data, sig, HashAlgorithmName.SHA256) || J.S(n, "channel") != AppBrand.UpdateChannel)
            throw new InvalidOperationException(Lang.F("Die Signatur der angebotenen Version {0} ist ungültig – Update wird nicht angeboten.", J.S(n, "version")));
        var o = new UpdateOffer { Version = J.S(n, "version", ""), Date = J.S(n, "date", ""), Notes = J.S(n, "notes", ""),
            Setup = J.S(n, "setup", ""), Sha256 = J.S(n, "sha256", "") };
        return o.Version.Length > 0 ? o : null;
    }

    /// <summary>
    /// Lädt das in version.json genannte Setup aus derselben Quelle in einen temporären Ordner und
    /// prüft seine Prüfsumme; liefert den Pfad des geprüften Setups.
    /// </summary>
    public static async Task<string> FetchSetupAsync(UpdateOffer o, string src, Action<string> status)
    {
        if (o.Setup.Length == 0) throw new InvalidOperationException(Lang.T("version.json nennt kein Setup."));
        var json = src.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? src : src.TrimEnd('/', '\\') + "/version.json";
        var dir = Directory.CreateTempSubdirectory("ValsaNex-Update-").FullName;
        var file = Path.Combine(dir, Path.GetFileName(o.Setup));
        status(Lang.F("Lade Setup {0} …", Path.GetFileName(o.Setup)));
        // A bare file name lies beside version.json, on the share or under the same address.
        if (IsHttp(o.Setup) || IsHttp(json))
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            await using var s = await http.GetStreamAsync(new Uri(new Uri(json), o.Setup));
            await using var f = File.Create(file);
            await s.CopyToAsync(f);
        }
        else File.Copy(Path.Combine(Path.GetDirectoryName(json)!, o.Setup), file);
        status(Lang.T("Prüfe Prüfsumme …"));
        byte[] sum;
        using (var f = File.OpenRead(file)) sum = await SHA256.HashDataAsync(f);
        if (!Convert.ToHexString(sum).Equals(o.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Directory.Delete(dir, true);
            throw new InvalidOperationException(Lang.T("Die Prüfsumme des Setups stimmt nicht mit version.json überein – Update abgebrochen."));
        }
        return file;
    }

    static bool IsHttp(string s) => s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Startet das Setup als Update dieser Installation; es startet danach das Programm mit denselben Argumenten.</summary>
    public static void StartSetup(string setup)
    {
        // Arguments with spaces are quoted again, as Lang.Restart does.
        var args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
        var psi = new ProcessStartInfo(setup) { UseShellExecute = false };
        // /dir keeps the update in this installation folder rather than the setup's default one.
        foreach (var a in new[] { "/update", "/dir=" + InstallRoot, "/source=" + Source, "/restartargs=" + args }) psi.ArgumentList.Add(a);
        Process.Start(psi);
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
