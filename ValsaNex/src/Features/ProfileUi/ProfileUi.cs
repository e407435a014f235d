/*
 * Moves scans that belong to other domains out of the active profile into their domain's profile,
 * and resets the active profile to a first-start state. ProfileSplit refreshes the scan list,
 * groups foreign scans by domain, finds or creates a target profile per domain, fetches a transfer
 * key and moves the files on a background thread. ProfileReset first builds a Plan of existing
 * files under the profile directory, then ExecuteAsync optionally zips them, deletes them, clears
 * the session and refreshes the scan list. When ProfileUnlock.TestAnswer is set, questions and
 * notices go to ProfileUnlock.TestLog instead of dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using ValsaNex.Core;

namespace ValsaNex.Features.ProfileUi;

/// <summary>Scans anderer Domänen aus dem aktiven Profil in deren Profil verschieben.</summary>
public static class ProfileSplit
{
    /// <summary>Bietet die Aufteilung EINMALIG je Profil an (Marker SplitAsked, sofort gesetzt).
    /// Still bleibt die Prüfung, wenn kein Scan anderer Domäne vorliegt.</summary>
    public static async Task OfferOnceAsync(Window owner)
    {
        var p = Profiles.Active;
        // Returns early when there is no active profile, the offer was already made, or the
        // profile has no domain binding.
        if (p == null || p.SplitAsked || string.IsNullOrEmpty(p.Domain)) return;
        await MixedScan.RefreshScanListAsync();
        if (ScanPick.ForeignByDomain(AppState.Hello).Count == 0) return;
        // The marker is set before the dialog, so declining does not bring the offer back; when no
        // foreign scans exist the marker stays unset and the check can run again later.
        Profiles.SetSplitAsked(p.Id);
        await RunAsync(owner, confirm: true);
    }
    /// <summary>
    /// Builds one bullet line per domain; a domain without a bound profile is shown as new because
    /// RunAsync creates that profile.
    /// </summary>
    public static string Describe(Dictionary<string, List<JsonNode>> foreign) => string.Join("\n",
        foreign.Select(f => Lang.F("• {0} Scan(s) der Domäne {1} → Profil „{2}“",
            f.Value.Count, f.Key, Profiles.FindByDomain(f.Key)?.Name ?? Lang.F("{0} (neu)", f.Key))));

    /// <summary>confirm=false: ohne Rückfrage.
    /// Gibt die Zusammenfassung zurück.</summary>
    public static async Task<string> RunAsync(Window owner, bool confirm)
    {
        await MixedScan.RefreshScanListAsync();
        var foreign = ScanPick.ForeignByDomain(AppState.Hello);
        var p = Profiles.Active;
        if (foreign.Count == 0)
        {
            // With confirm=false, or in test mode, the empty case stays silent and only returns an
            // empty summary.
            if (confirm && ProfileUnlock.TestAnswer == null)
                new AskWindow("Scans aufteilen", Lang.F("Im Profil „{0}“ liegen keine Scans anderer Domänen.", p?.Name),
                    "OK") { Owner = owner }.ShowDialog();
            return "";
        }
        var total = foreign.Sum(f => f.Value.Count);
        var msg = Lang.F("Im Profil „{0}“ ({1}) liegen {2} Scan(s) anderer Domänen:\n{3}\n\n" +
            "In das Profil der jeweiligen Domäne verschieben? Jede Datei wird dort neu (mit dem Schlüssel " +
            "des Zielprofils) geschrieben, zur Kontrolle gelesen und verglichen – erst dann hier gelöscht. " +
            "Zugänge im Tresor und Einstellungen bleiben unverändert.", p!.Name, p.Domain, total, Describe(foreign));
        if (confirm && !Ask(owner, Lang.T("Scans anderer Domänen verschieben"), msg,
                Lang.F("{0} Scan(s) verschieben", total), Lang.T("Nicht jetzt"))) return "";
        // The lock check comes after the confirmation; a locked profile aborts with a notice and
        // moves nothing.
        if (ProfileGate.IsProtected && !ProfileGate.IsUnlocked)
        { Info(owner, "Scans aufteilen", Lang.T("Das Profil ist gesperrt – bitte zuerst entsperren (Anmeldung bzw. Tresor).")); return ""; }

        var scanDir = J.S(AppState.Hello, "scanDir");
        // Relative scan paths are computed against this folder, so a configured folder outside the
        // profile is replaced by the profile's own Scans folder.
        if (string.IsNullOrEmpty(scanDir) || !ProfileGate.IsInProfile(scanDir))
            scanDir = Path.Combine(ProfileGate.ProfileDir, "Scans");

        var lines = new List<string>();
        var errors = new List<string>();
        // Each domain is handled on its own: a failure while finding or creating the profile or
        // fetching its key is recorded and the loop goes on with the next domain.
        foreach (var (dom, files) in foreign)
        {
            ProfileInfo target;
            try
            {
                target = Profiles.FindByDomain(dom);
                if (target == null)
                {
                    var name = dom;
                    int m = 2;
                    // Avoids name clashes case-insensitively: if "example.org" is taken, the loop
                    // tries "example.org (2)", then "example.org (3)", and so on.
                    while (Profiles.All.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                        name = $"{dom} ({m++})";
                    target = Profiles.Create(name, dom);
                }
            }
            catch (Exception ex) { errors.Add(dom + ": " + ex.Message); continue; }
            byte[]? key;
            try { key = ProfileGate.KeyForTransfer(target); }
            catch (Exception ex) { errors.Add(dom + ": " + ex.Message); continue; }
            var destDir = Profiles.ScanDirOf(target);
            int moved = 0;
            try
            {
                var paths = files.Select(f => J.S(f, "path")).ToList();
                // The moves run off the UI thread and return the count of moved files plus one
                // error line per failed file.
                var (ok, errs) = await Task.Run(() =>
                {
                    var err = new List<string>();
                    int n = 0;
                    foreach (var path in paths)
                    {
                        try
                        {
                            var rel = Path.GetRelativePath(scanDir, path);
                            // A relative path starting with ".." lies outside scanDir; such a file
                            // keeps only its file name and lands directly in the target folder.
                            if (rel.StartsWith("..")) rel = Path.GetFileName(path);
                            ProfileGate.MoveTo(path, destDir, rel, key);
                            n++;
                        }
                        catch (Exception ex) { err.Add(Path.GetFileName(path) + ": " + ex.Message); }
                    }
                    return (n, err);
                });
                // Errors from single files are added and the loop goes on, so moved can be lower
                // than files.Count, for example 3 of 5.
                moved = ok; errors.AddRange(errs);
            }
            finally { if (key != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
            lines.Add(Lang.F("{0} von {1} Scan(s) der Domäne {2} → Profil „{3}“", moved, files.Count, dom, target.Name));
        }
        // Refreshes again so the moved scans no longer appear in this profile's list.
        await MixedScan.RefreshScanListAsync();
        var summary = string.Join("\n", lines)
            + (errors.Count > 0 ? Lang.F("\n\nNicht verschoben (Quelle unverändert):\n{0}", string.Join("\n", errors.Take(12))) : "");
        Log.Write("Scans aufgeteilt: " + summary.Replace("\n", " | "));
        if (ProfileUnlock.TestAnswer != null) ProfileUnlock.TestLog.Add("AUFTEILEN: " + summary.Replace("\n", " | "));
        else Info(owner, Lang.T("Scans verschoben"), summary);
        return summary;
    }

    /// <summary>
    /// In test mode the callback decides, and the answer is logged with the label of the chosen
    /// button.
    /// </summary>
    static bool Ask(Window owner, string title, string text, string yes, string no)
    {
        if (ProfileUnlock.TestAnswer != null)
        { var t = ProfileUnlock.TestAnswer(title + ": " + text); ProfileUnlock.TestLog.Add("FRAGE „" + title + "“ → " + (t ? yes : no)); return t; }
        // ShowDialog returns a nullable bool; only true counts as yes, so closing the window
        // counts as no.
        return new AskWindow(title, text, yes, no) { Owner = owner }.ShowDialog() == true;
    }
    static void Info(Window owner, string title, string text)
    {
        if (ProfileUnlock.TestAnswer != null) { ProfileUnlock.TestLog.Add("HINWEIS „" + title + "“: " + text); return; }
        new AskWindow(title, text, "OK") { Owner = owner }.ShowDialog();
    }
}

/// <summary>Das aktive Profil in einen sauberen Erststart-Zustand versetzen – ohne den Tresor
/// anzurühren. Gelöscht werden Scans, Protokolle, Zwischenstände, der Assistenten-Fortschritt und
/// auf Wunsch die Verbindungseinstellungen; danach wird die Sitzung geleert.</summary>
public static class ProfileReset
{
    public sealed class Item { public string? Path; public long Size; public string? Group; }
    /// <summary>
    /// Dir is the root that ExecuteAsync limits deletion to; Keep holds display texts only and is
    /// never acted on.
    /// </summary>
    public sealed class Plan
    {
        public string Dir = "";
        public List<Item> Delete = new();
        public List<string> Keep = new();
    }

    /// Was geloescht wuerde – auf dem Datenträger entlang der bekannten Grenzen zerlegt.
    public static Plan Build(bool keepConnections)
    {
        var pl = new Plan();
        // Falls back to the "standard" profile when none is active.
        var p = Profiles.Active ?? Profiles.Get("standard");
        var dir = Profiles.DirOf(p);
        pl.Dir = dir;
        var scanDir = J.S(AppState.Hello, "scanDir");
        if (string.IsNullOrEmpty(scanDir) || !IsUnder(scanDir, dir)) scanDir = Path.Combine(dir, "Scans");
        if (Directory.Exists(scanDir))
        {
            foreach (var f in Directory.EnumerateFiles(scanDir, "*.jsonl")) Add(pl, f, "Scans");
            foreach (var sub in Directory.EnumerateDirectories(scanDir))
            {
                // Only subfolders whose name is exactly four digits are searched; every other
                // subfolder is left alone.
                if (!Regex.IsMatch(Path.GetFileName(sub), @"^\d{4}$")) continue;
                foreach (var f in Directory.EnumerateFiles(sub, "*.jsonl")) Add(pl, f, "Scans");
                foreach (var f in Directory.EnumerateFiles(sub, "*.tmp*")) Add(pl, f, "Zwischenstände");
            }
            foreach (var f in Directory.EnumerateFiles(scanDir, "*.log"))
                if (Regex.IsMatch(Path.GetFileName(f), @"^(Protokoll|Detail)_\d{8}\.log$")) Add(pl, f, "Protokolle");
            foreach (var f in Directory.EnumerateFiles(scanDir, "*.tmp*")) Add(pl, f, "Zwischenstände");
        }
        // Add skips files that do not exist, so these fixed names can be listed unconditionally.
        Add(pl, Path.Combine(dir, "wizard.json"), "Assistenten-Fortschritt");
        if (!keepConnections) foreach (var n in ConnFiles) Add(pl, Path.Combine(dir, n), "Verbindungseinstellungen");
        pl.Keep.Add(Lang.T("Zugänge dieses Profils im Tresor (Kennwörter, Token, API-Schlüssel)"));
        pl.Keep.Add(Lang.T("Profilschlüssel (profile.key und Eintrag im Tresor) – das Profil bleibt verschlüsselt und entsperrbar"));
        pl.Keep.Add("Profilname „" + p.Name + "“" + (string.IsNullOrEmpty(p.Domain) ? "" : Lang.F(" und Bindung an {0}", p.Domain)));
        if (keepConnections)
        {
            var left = ConnFiles.Where(n => File.Exists(Path.Combine(dir, n))).ToList();
            pl.Keep.Add(left.Count > 0 ? Lang.F("Verbindungseinstellungen (Adressen, Entra-App): {0}", string.Join(", ", left)) : Lang.T("Verbindungseinstellungen (zurzeit keine gespeichert)"));
        }
        pl.Keep.Add(Lang.T("andere Profile, Tresor-Datei und Programmeinstellungen"));
        return pl;
    }
    static void Add(Plan pl, string f, string group)
    {
        try
        {
            var fi = new FileInfo(f);
            // FullName gives an absolute path for the later IsUnder check; any error drops the
            // file from the plan instead of failing the whole build.
            if (fi.Exists) pl.Delete.Add(new Item { Path = fi.FullName, Size = fi.Length, Group = group });
        }
        catch { }
    }
    static bool IsUnder(string path, string dir)
    { try { return Path.GetFullPath(path).StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase); } catch { return false; } }
    static readonly string[] ConnFiles = { "Settings.json", "UniFiSettings.json", "SccSettings.json", "entra-app.json" };
    /// <summary>
    /// Uses integer division below 1 MB: 1536 bytes gives "1 KB", and 500 bytes also gives "1 KB"
    /// through Math.Max; 1,572,864 bytes gives "1.5 MB" in the current culture's number format.
    /// </summary>
    public static string Size(long b)
        => b >= 1024L * 1024 * 1024 ? $"{b / 1024.0 / 1024 / 1024:0.0} GB"
         : b >= 1024L * 1024 ? $"{b / 1024.0 / 1024:0.0} MB"
         : $"{Math.Max(1, b / 1024)} KB";

    /// <summary>Das Profil leeren. backupZip: erst dorthin sichern, keines: sofort löschen.</summary>
    public static async Task<string> ExecuteAsync(Plan pl, string backupZip)
    {
        var p = Profiles.Active;
        var others = Path.Combine(Profiles.DataDir, "Profile") + Path.DirectorySeparatorChar;
        // Re-filters the plan at execution: only files under pl.Dir are kept, and for the
        // "standard" profile anything under DataDir's Profile folder is excluded.
        var files = pl.Delete.Where(i => IsUnder(i.Path!, pl.Dir)
            && (p.Id != "standard" || !i.Path!.StartsWith(others, StringComparison.OrdinalIgnoreCase))).ToList();
        if (!string.IsNullOrEmpty(backupZip))
            await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backupZip)!);
                // If the backup throws, the exception leaves ExecuteAsync before any file is
                // deleted; entry names are paths relative to pl.Dir.
                using var zip = ZipFile.Open(backupZip, ZipArchiveMode.Create);
                foreach (var f in files) zip.CreateEntryFromFile(f.Path!, Path.GetRelativePath(pl.Dir, f.Path!), CompressionLevel.Fastest);
            });
        int del = 0;
        var err = new List<string>();
        await Task.Run(() =>
        {
            // A file that cannot be deleted is recorded and the remaining files are still
            // processed.
            foreach (var i in files) { try { File.Delete(i.Path!); del++; } catch (Exception ex) { err.Add(Path.GetFileName(i.Path!) + ": " + ex.Message); } }
            // Only direct subfolders of the profile's own Scans folder are checked, and only empty
            // ones are removed.
            var scans = Path.Combine(pl.Dir, "Scans");                                    // leere Datums-Ordner weg
            if (Directory.Exists(scans)) foreach (var sub in Directory.EnumerateDirectories(scans))
                try { if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub); } catch { }
        });
        // The summary is applied only when the backend call returns a JsonObject.
        if (await AppState.TryCall("sessionClear", null, false) as JsonObject is { } summary)
            AppState.SetSummary(summary);
        await MixedScan.RefreshScanListAsync();
        // The reported size sums every planned file, including those that failed to delete; at
        // most the first 8 errors are listed.
        var result = Lang.F("Profil „{0}“ zurückgesetzt: {1} Datei(en) gelöscht ({2}){3}.{4}", p.Name, del,
            Size(files.Sum(f => f.Size)), string.IsNullOrEmpty(backupZip) ? "" : ", vorher gesichert in " + backupZip,
            err.Count > 0 ? Lang.F(" Nicht gelöscht: {0}", string.Join("; ", err.Take(8))) : "");
        Log.Write(result);
        return result;
    }

    /// <summary>Öffnet das Fenster zum Zurücksetzen und zeigt danach die leere Sitzung an.</summary>
    public static async Task ShowAsync(Window owner)
    {
        if (Profiles.Active == null) return;
        var win = new ProfileResetWindow { Owner = owner };
        // Nothing further happens when the window is cancelled or produced no result.
        if (win.ShowDialog() != true || win.Result == null) return;
        // The empty state and status are shown only when the main window is a MainWindow.
        if (Application.Current.MainWindow is MainWindow mw)
        {
            mw.ShowEmptyState(Lang.T("Profil zurückgesetzt – leere Sitzung. Anmelden und scannen oder einen Scan öffnen."));
            mw.SetStatus(win.Result);
        }
    }
}
