/*
 * Builds the support ZIP. ExportAsync asks for the target file and, only when a scan file is
 * loaded, whether to include it; it then fetches the engine status and runs Write on a worker
 * thread. Write maps each entry name to a reader that runs only while the archive is written. A
 * reader that throws leaves its entry out, so the returned count is the number of entries actually
 * written. Shared reads log files that are still open elsewhere. Masked replaces secret-looking
 * values in place, which is why callers hand it clones or freshly parsed nodes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using ValsaNex.Features.License;

namespace ValsaNex.Core;

/// <summary>
/// Log-Paket für Fehlersuche/Support: App- und Engine-Protokolle, Diagnose, Einstellungen ohne
/// Kennwörter, Scan-Übersicht und auf Wunsch der aktuelle Scan – als eine ZIP-Datei.
/// </summary>
public static class LogBundle
{
    public static async Task ExportAsync(Window owner)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.F("Log-Paket speichern{0}", ProfileGate.ExportHint),
            Filter = "ZIP (*.zip)|*.zip",
            FileName = $"Log-Paket_{DateTime.Now:yyyyMMdd_HHmm}.zip",
        };
        if (dlg.ShowDialog(owner) != true) return;
        // Without a loaded scan the question is never asked and the package holds no scan.
        bool withScan = false;
        if (J.S(AppState.Summary, "scanFile").Length > 0)
        {
            var a = MessageBox.Show(owner, Lang.T("Soll der aktuelle Scan beigelegt werden?\n\nJa = mit Scan (enthält Inventardaten der Umgebung: Server, Konfigurationen, Konten – nur weitergeben, wenn erlaubt)\nNein = nur Protokolle, Diagnose, Einstellungen und Scan-Übersicht (Status/Fehler je System)\n\nKennwörter, Tokens und Geheimnisse sind in keinem Fall enthalten."),
                Lang.T("Log-Paket exportieren"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel stops before anything is written. No still builds the package without the
            // scan.
            if (a == MessageBoxResult.Cancel) return;
            withScan = a == MessageBoxResult.Yes;
        }
        var shell = owner as IShell;
        // Progress shows only when the owner window implements IShell. The finally block clears it
        // on success, on error and after the open-folder prompt.
        shell?.SetProgress(-1, Lang.F("Erstelle das Log-Paket (Protokolle, Diagnose{0}) – bitte warten …", withScan ? ", Scan" : ""));
        try
        {
            // The status is fetched here, before the worker starts, and passed into Write as a
            // plain value.
            var status = await AppState.TryCall("engineStatus", null, false);
            int n = await Task.Run(() => Write(dlg.FileName, withScan, status));
            shell?.SetStatus(Lang.F("Log-Paket erstellt: {0}", dlg.FileName));
            // The size comes from integer division, so a 1500-byte file shows as 1 KB.
            if (MessageBox.Show(owner, Lang.F("Log-Paket gespeichert ({0} KB, {1} Dateien):\n{2}\n\nOrdner jetzt öffnen?", new FileInfo(dlg.FileName).Length / 1024, n, dlg.FileName),
                    Lang.T("Log-Paket exportieren"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\"");
        }
        catch (Exception ex)
        {
            Log.Write("Log-Paket: " + ex);
            MessageBox.Show(owner, Lang.F("Log-Paket fehlgeschlagen: {0}", ex.Message), Lang.T("Log-Paket exportieren"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { shell?.SetProgress(null); }
    }

    /// <summary>Schreibt das Paket; gibt die Zahl der Dateien darin zurück. Unlesbares fehlt nur.</summary>
    public static int Write(string zipPath, bool withScan, JsonNode? engineStatus = null)
    {
        string scans = J.S(AppState.Hello, "scanDir", Path.Combine(ProfileGate.ProfileDir, "Scans"));
        // These lambdas run in the loop below, not here. The summary reader throws
        // FileNotFoundException when no summary exists, so it is skipped like an unreadable file.
        var files = new Dictionary<string, Func<byte[]>>
        {
            ["App.log"] = () => Shared(Log.FilePath),
            [$"Protokoll_{DateTime.Now:yyyyMMdd}.log"] = () => Shared(Path.Combine(scans, $"Protokoll_{DateTime.Now:yyyyMMdd}.log")),
            [$"Detail_{DateTime.Now:yyyyMMdd}.log"] = () => Shared(Path.Combine(scans, $"Detail_{DateTime.Now:yyyyMMdd}.log")),
            ["Diagnose.txt"] = () => Encoding.UTF8.GetBytes(Diagnosis(engineStatus)),
            ["Scan-Übersicht.json"] = () => AppState.Summary is { } s ? Encoding.UTF8.GetBytes(s.ToJsonString()) : throw new FileNotFoundException(),
        };
        // Every settings file is parsed and masked. A missing or unparsable file throws inside the
        // reader and is left out.
        foreach (string n in new[] { "Settings.json", "UniFiSettings.json", "SccSettings.json", "wizard.json", "entra-app.json" })
            files["Einstellungen/" + n] = () => Encoding.UTF8.GetBytes(Masked(JsonNode.Parse(ProfileGate.ReadOwn(Path.Combine(ProfileGate.ProfileDir, n))))?.ToJsonString() ?? "");
        string scan = J.S(AppState.Summary, "scanFile");
        // The scan goes in only if the user answered Yes. Only its file name is kept, under Scan/.
        if (withScan && scan.Length > 0) files["Scan/" + Path.GetFileName(scan)] = () => ProfileGate.ReadOwn(scan);

        int count = 0;
        // The using declaration disposes the archive when Write returns, and the ZIP is complete
        // only then. ExportAsync reads the file size after that point.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, read) in files)
        {
            byte[] data;
            // OutOfMemoryException still propagates. Any other failure skips this entry and it is
            // not counted.
            try { data = read(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { continue; }
            // The entry is created only after its data was read, so a failing reader leaves no
            // empty entry behind.
            using var s = zip.CreateEntry(name).Open();
            s.Write(data);
            count++;
        }
        return count;
    }

    // The log files stay open for appending elsewhere, so they are read with shared access.
    private static byte[] Shared(string path)
    {
        // Sharing ReadWrite and Delete lets the open succeed while a writer still has the file
        // open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Hello and status are deep-cloned before masking, because Masked overwrites values in the
    /// node it gets. Without the clone, the shared Hello would lose those values for the rest of
    /// the session.
    /// </summary>
    private static string Diagnosis(JsonNode? status) => string.Join(Environment.NewLine,
        Lang.T("ALNOLIA System Health Checker – Diagnose"),
        $"Zeit: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
        $"Version: {typeof(LogBundle).Assembly.GetName().Version}",
        $"Windows: {Environment.OSVersion}, .NET {Environment.Version}, {(Environment.Is64BitProcess ? "64" : "32")} Bit",
        $"Sprache: {Lang.Code}",
        $"Profil: {Profiles.Active?.Name ?? "Standard"}, geschützt {ProfileGate.IsProtected}, entsperrt {ProfileGate.IsUnlocked}",
        $"Lizenz: {LicenseCore.Current.Text}",
        $"Engine: {AppState.Engine.EnginePath}, läuft {AppState.Engine.IsRunning}",
        AppState.Engine.ErrorTail,
        "hello: " + Masked(AppState.Hello?.DeepClone())?.ToJsonString(),
        "engineStatus: " + Masked(status?.DeepClone())?.ToJsonString());

    /// <summary>Werte mit Namen wie Kennwort, Secret, Token oder Schlüssel werden ersetzt.</summary>
    private static JsonNode? Masked(JsonNode? n)
    {
        // A key matching any fragment has its whole value replaced, even a nested object. For
        // example, "apiKey" and "tokens" both become "***". Other values are searched recursively.
        // ToList takes a snapshot, so assigning o[k] does not change the object while it is being
        // enumerated.
        if (n is JsonObject o)
            foreach (var (k, v) in o.ToList())
                if (Regex.IsMatch(k, "pass|kennw|secret|token|key|pwd|psk", RegexOptions.IgnoreCase)) o[k] = "***";
                else Masked(v);
        else if (n is JsonArray a)
            foreach (var v in a) Masked(v);
        // The same node is returned so callers can chain ToJsonString. Null in gives null out.
        return n;
    }
}
