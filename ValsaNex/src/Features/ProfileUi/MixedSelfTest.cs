/*
 * Runs an end-to-end self-test of the mixed-origin workflow in a test data folder. It logs in to a
 * test domain and checks that scan files moved to a second profile are encrypted for that profile.
 * It then cleans the mixed scan, clears the session and runs a real profile reset with a ZIP
 * backup, taking screenshots into `dir` along the way. Each step relies on global state left by
 * the one before it (`AppState`, `Profiles.Active`, `CredentialVault`, the opened scan), so the
 * order matters. Results are reported only through the `L` callback as "MISCH" lines, and
 * exceptions are logged rather than rethrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.ProfileUi;

/// <summary>
/// Selbsttest für die im Ausbau nachgewiesenen Wege: gemischter Scan, bereinigter
/// Scan, leere Sitzung und das geführte Profil-Zurücksetzen. Benutzt einen
/// Testordner (VALSANEX_DATADIR) – der echte Anwenderordner wird nicht angeat. Wird
/// nur ausgeführt, wenn VALSANEX_DATADIR und VALSANEX_VAULT_FILE gesetzt sind.
/// </summary>
internal static class MixedSelfTest
{
    /// <summary>
    /// Returns at once unless both environment variables are set, so the steps below that create,
    /// move and delete files never run against a default data folder.
    /// </summary>
    public static async Task RunAsync(MainWindow main, string dir, Action<string> L)
    {
        var data = Environment.GetEnvironmentVariable("VALSANEX_DATADIR");
        if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_VAULT_FILE")))
        { L("MISCH: nur mit VALSANEX_DATADIR und VALSANEX_VAULT_FILE (Testordner) – übersprungen"); return; };
        // `TestAnswer` auto-confirms every unlock prompt during the run. `TestLog` is cleared so
        // that only this login's steps are logged below.
        ProfileUnlock.Init();
        ProfileUnlock.TestAnswer = _ => true;            // Sicherheitsfrage in diesem Schritt bewusst bejahen
        ProfileUnlock.TestLog.Clear();
        try
        {
            // Die echte Anmeldung (testAuth) legt auch das zugehoerige Profil an:
            //     ein gespeicherter Zugang zu einem anderen Bereich, ein UniFi-Zugang
            //     im Profilordner – beide muessen mit umziehen.
            const string dom = "firma-b.test";
            // The vault entry with key "ad" is checked after the reset to show that credentials
            // survive it. `vaultBefore` is the count that the entry count after the reset is
            // compared against.
            if (!CredentialVault.Exists) CredentialVault.Create("Test-Passwort-123!");
            CredentialVault.Put(new VaultEntry { Key = "ad", Area = "Active Directory", Target = dom, User = $"admin@{dom}", Password = "geheim-Test-1" });
            int vaultBefore = CredentialVault.Entries.Count;
            // Written into the active profile before login, so this settings file is part of the
            // profile data that the login step handles.
            File.WriteAllText(Path.Combine(ProfileGate.ProfileDir, "UniFiSettings.json"), "{\"Consoles\":[{\"Url\":\"https://unifi.firma-b.test\"}]}");
            await AppState.Engine.Call("testAuth", new JsonObject { ["domain"] = dom });
            bool ok = await ProfileUnlock.AfterLoginAsync(main, dom);
            L($"MISCH Anmeldung {dom}: angenommen {ok}, Profil „{Profiles.Active.Name}“ → {Profiles.Active.Domain}, entsperrt {ProfileGate.IsUnlocked}");
            foreach (var l in ProfileUnlock.TestLog) L("MISCH   " + l);
            ProfileUnlock.TestLog.Clear();
            // If no second profile exists, the transfer checks are skipped and both file counts
            // used for the later comparison stay 0.
            var other = Profiles.FindByDomain("kunde01.example");
            L("MISCH Profil für kunde01.example: " + (other == null ? "FEHLT" : $"{other.Name} ({Profiles.DirOf(other)})"));
            if (other != null)
            {
                // A moved file counts as correct when it is encrypted, cannot be read with the
                // active profile's own key (a successful read is logged as an error) and yields
                // lines with the target key. The line count stays 0 if that read throws.
                var moved = Directory.EnumerateFiles(Profiles.ScanDirOf(other), "*.jsonl", SearchOption.AllDirectories).ToList();
                var kTgt = ProfileGate.KeyForTransfer(other);
                foreach (var f in moved)
                {
                    bool enc = Crypto.ValsaNexEnc.IsEncrypted(f);
                    string own = "–";
                    try { ProfileGate.ReadOwn(f); own = "LESBAR (FEHLER)"; } catch { own = "nicht lesbar (richtig)"; }
                    int tgt = 0; try { tgt = Crypto.ValsaNexEnc.ReadAllLines(kTgt, f).Length; } catch { }
                    L($"MISCH   verschoben: {Path.GetFileName(f)} verschlüsselt {enc}, mit Zielschlüssel {tgt} Zeilen, mit eigenem Schlüssel {own}");
                }
                // The transfer key bytes are wiped once all moved files are checked.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(kTgt);
            }
            await MixedScan.RefreshScanListAsync();
            L("MISCH Scans im Profil: " + string.Join(", ", J.A(AppState.Hello, "scans").Select(s => J.S(s, "name", ""))));
            // `pick` is taken while the start mode is still the default. Switching to "none" must
            // yield an empty path, and "last" is restored before `pick` is opened.
            string pick = ScanPick.StartupPath(AppState.Hello);
            L("MISCH Startauswahl: " + Path.GetFileName(pick));
            Profiles.SetStartLoad(Profiles.Active.Id, "none");
            L("MISCH Startauswahl bei „nichts laden“: " + (ScanPick.StartupPath(AppState.Hello).Length == 0 ? "keiner (richtig)" : "FEHLER"));
            Profiles.SetStartLoad(Profiles.Active.Id, "last");
            await main.OpenScan(pick);
            // Polls for up to 40 × 250 ms = 10 s until the notice bar appears.
            for (int i = 0; i < 40 && !main.NoticeVisible; i++) await Task.Delay(250);
            L($"MISCH Hinweisleiste sichtbar {main.NoticeVisible}: {main.NoticeText}");
            await Task.Delay(400);
            main.TestShot(Path.Combine(dir, "mix_banner.png"));

            // The origins of the scan just opened feed both the log and the cleaning dialog, so
            // this must follow `OpenScan`.
            var origins = MixedScan.LastOrigins;
            foreach (var o in J.A(origins, "origins")) L($"MISCH   Herkunft {J.S(o, "domain", "")}: {J.I(o, "count", 0)} Systeme, primär {J.B(o, "primary", false)}");
            var cw = new ScanCleanWindow(origins) { Owner = main };
            cw.Show();
            await ValsaNex.Features.Scan.ScanSelfTest.Snap(cw, Path.Combine(dir, "mix_clean_dialog.png"));
            // Newlines in the result are replaced so it fits on one log line.
            string res = await cw.Run(deep: true);
            L("MISCH Bereinigen: " + res.Replace("\n", " | "));
            await ValsaNex.Features.Scan.ScanSelfTest.Capture(cw, Path.Combine(dir, "mix_clean_done.png"));
            // After cleaning, the summary's `scanFile` names the cleaned scan. A second
            // `scanOrigins` query should then report it as no longer mixed.
            string cleanFile = J.S(AppState.Summary, "scanFile", "");
            L($"MISCH Bereinigter Scan {Path.GetFileName(cleanFile)} verschlüsselt {Crypto.ValsaNexEnc.IsEncrypted(cleanFile)}, Systeme {J.I(AppState.Summary, "servers", 0)}, Hinweisleiste {main.NoticeVisible}");
            var still = await AppState.Engine.Call("scanOrigins");
            L($"MISCH Herkunft danach: gemischt {J.B(still, "mixed", false)}");
            L("MISCH Startauswahl danach: " + Path.GetFileName(ScanPick.StartupPath(AppState.Hello)));

            // Leere Sitzung (deckt auch den bisher ungetesteten Streifen ab, der
            // nach dem Zuruecksetzen gezeigt werden soll)
            var empty = await AppState.Engine.Call("sessionClear");
            // `as JsonObject` passes null to `SetSummary` if the engine reply is not an object.
            AppState.SetSummary(empty as JsonObject);
            main.ShowEmptyState("Leere Sitzung. Anmelden und scannen oder einen gespeicherten Scan öffnen.");
            L($"MISCH Leere Sitzung: Systeme {J.I(empty, "servers", 0)}");
            await Task.Delay(400);
            main.TestShot(Path.Combine(dir, "mix_empty.png"));

            // Geführtes Profil-Zurücksetzen: vorbelegt, echt
            // ausgeführt - mit Sicherung, nur beim Ziel-Profil
            int otherFiles = other == null ? 0 : Directory.EnumerateFiles(Profiles.DirOf(other), "*", SearchOption.AllDirectories).Count();
            var rw = new ProfileResetWindow { Owner = main };
            // The backup goes to a "Sicherung" folder beside the data folder, named with the
            // current time as HHmmss.
            var zip = Path.Combine(data, "..", "Sicherung", $"Profil-Sicherung-{DateTime.Now:HHmmss}.zip");
            // Pre-fills the dialog with the active profile, the boolean option and the absolute
            // ZIP path, so `CurrentPlan` reflects these choices.
            rw.TestFill(Profiles.Active.Name, true, Path.GetFullPath(zip));
            rw.Show();
            await ValsaNex.Features.Scan.ScanSelfTest.Snap(rw, Path.Combine(dir, "mix_reset_dialog.png"));
            var plan = rw.CurrentPlan;
            L($"MISCH Zurücksetzen Plan: {plan.Delete.Count} Datei(en) – " + string.Join(", ", plan.Delete.GroupBy(i => i.Group).Select(g => $"{g.Key} {g.Count()}")) + " | bleibt: " + string.Join(" / ", plan.Keep));
            // Runs the plan with the backup ZIP. The returned message is logged after the dialog
            // closes.
            string msg = await ProfileReset.ExecuteAsync(plan, Path.GetFullPath(zip));
            rw.Close();
            L("MISCH " + msg);
            int zArchiv = 0;
            // The ZIP is opened only to count its entries and is disposed straight away.
            using (var zf = ZipFile.OpenRead(Path.GetFullPath(zip))) zArchiv = zf.Entries.Count;
            string prof = ProfileGate.ProfileDir;
            // A missing Scans folder counts as 0 remaining scans.
            int stillScans = Directory.Exists(Path.Combine(prof, "Scans"))
                ? Directory.EnumerateFiles(Path.Combine(prof, "Scans"), "*.jsonl", SearchOption.AllDirectories).Count() : 0;
            int otherAfter = other == null ? 0 : Directory.EnumerateFiles(Profiles.DirOf(other), "*", SearchOption.AllDirectories).Count();
            L($"MISCH Nach dem Zurücksetzen: Scans übrig {stillScans} (erwartet 0), ZIP-Einträge {zArchiv}, profile.key vorhanden {File.Exists(ProfileGate.KeyFileOf(Profiles.Active))}, " +
              $"UniFiSettings.json vorhanden {File.Exists(Path.Combine(prof, "UniFiSettings.json"))}, wizard.json vorhanden {File.Exists(Path.Combine(prof, "wizard.json"))}, " +
              $"Tresor-Einträge {CredentialVault.Entries.Count} (vorher {vaultBefore}), AD-Zugang {CredentialVault.Get("ad") != null}, anderes Profil unverändert {otherAfter == otherFiles} ({otherAfter})");
            await Task.Delay(300);
            main.ShowEmptyState("Profil zurückgesetzt – leere Sitzung. Anmelden und scannen oder einen Scan öffnen.");
            main.TestShot(Path.Combine(dir, "mix_after_reset.png"));

            // Aussehen der Profilverwaltung nach dem Durchgang dokumentieren
            var pw = new ProfileWindow { Owner = main }; pw.Show();
            await ValsaNex.Features.Scan.ScanSelfTest.Capture(pw, Path.Combine(dir, "mix_profile_window.png"));
            L("MISCH Ende");
        }
        catch (Exception ex) { L("MISCH FEHLER " + ex); }
        finally { ProfileUnlock.TestAnswer = null; }
    }
}
