/*
 * Drives the vault page through a scripted scenario against a freshly created test vault and
 * records each check as an OK or FEHLER line. RunAsync seeds the vault through CredentialVault and
 * redirects confirmation questions, reauthentication and clipboard use to test hooks. It then
 * steps the page through its Test* members, with short delays between UI actions, and checks the
 * rows, the detail text, the vault contents and the captured log lines. The local T helper builds
 * the report and counts failures. The log subscription collects every written line so the final
 * check can search it for any seeded secret. Afterwards the hooks are unset, the vault is deleted,
 * and the report with a summary is written to vaultpage_selftest.txt in dir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.Vault;

/// <summary>
/// Selbsttest der Tresor-Seite: legt einen Testtresor an und prüft Liste und Art-Spalte,
/// Verwendung je Zugang, Suche und Art-Filter, Bearbeiten, Dubletten, BMC-Zugänge, die Bindung
/// „Gilt für“, Aufdecken mit Bestätigung, Löschen mit Rückfrage, den Linux-Schlüssel und dass
/// kein Kennwort im Protokoll steht. Der Verbindungstest läuft nur mit gesetzter
/// Umgebungsvariable VALSANEX_NET_TEST.
/// </summary>
internal static class VaultPageSelfTest
{
    /// <summary>
    /// Master password for the test vault; it is also handed to VaultReauthWindow.TestMaster so
    /// reveal confirmations pass without a dialog, and it is swapped once for a wrong value to
    /// check rejection.
    /// </summary>
    private const string Master = "Seiten-Test-456!";

    /// <summary>
    /// Baut einen Tresor-Eintrag aus Schlüssel, Bereich, Ziel, Benutzer und Kennwort.
    /// </summary>
    internal static VaultEntry MakeEntry(string key, string area, string target, string user, string pw)
        => new() { Key = key, Area = area, Target = target, User = user, Password = pw };

    /// <summary>
    /// Expects dir to be a writable folder for screenshots and the report, and L receives one
    /// progress line per check. An exception escaping any step ends the scenario and is recorded as
    /// a single failed "Ablauf" check, so later checks then do not appear in the report.
    /// </summary>
    public static async Task RunAsync(MainWindow main, VaultPage page, string dir, Action<string> L)
    {
        // rep holds report lines in check order; fail counts failed checks for the summary, while
        // passes are counted from rep at the end.
        var rep = new List<string>(); int fail = 0;
        // "OK    " is padded to the width of "FEHLER" so check names line up in the report; info
        // is appended after a dash only when it is non-empty.
        void T(string name, bool ok, string info = "")
        {
            rep.Add((ok ? "OK    " : "FEHLER") + " " + name + (!string.IsNullOrEmpty(info) ? " – " + info : ""));
            if (!ok) fail++; L($"TRESOR {(ok ? "OK" : "FEHLER")} {name} {info}");
        }
        // Every log line written during the run is captured here; the lock guards against writes
        // from work running off the UI thread, such as connection tests.
        var log = new List<string>();
        void OnLog(string s) { lock (log) log.Add(s); }
        Log.Written += OnLog;
        // asked collects the questions the page would show, and answer is the reply returned to
        // it, switched from false to true for the two delete steps.
        var asked = new List<string>(); bool answer = false;
        // Clipboard use is turned off so the reveal check can assert that CopyText.LastTexts stays
        // empty.
        CopyText.TestNoClipboard = true;
        VaultPage.TestAsk = q => { asked.Add(q); return answer; };
        VaultPage.TestMessages.Clear();
        VaultReauthWindow.TestMaster = Master;

        // Every secret is a distinct string, so the substring search over the log can name exactly
        // which one leaked; indices 9, 10 and 11 are used later for the edited password, the new
        // Sophos entry and the private key.
        string[] secrets = { "pw-sw-manager-1", "pw-sw-admin-2", "pw-vm-3", "pw-uf-4", "key-cloud-5",
            "tok-scc-6", "pw-so-7", "pw-win-8", "pw-duo-9", "pw-neu-10", "pw-so-neu-11", "PRIVATE-KEY-TEST-12" };
        try
        {
            // Starts from an empty vault so n0 depends only on the entries seeded below.
            if (CredentialVault.Exists) await CredentialVault.DeleteAsync();
            CredentialVault.Create(Master);
            CredentialVault.Upsert(new VaultEntry { Key = "ssh", Area = "Switches (SSH)", Target = "172.16.1.5", User = "manager", Password = secrets[0], Label = "ProCurve" });
            // A second SSH entry on the same target, differing in user and scope; the key returned
            // by Upsert is kept because this row is selected and deleted by that key later.
            string kAdmin = CredentialVault.Upsert(new VaultEntry { Key = "ssh", Area = "Switches (SSH)", Target = "172.16.1.5", User = "admin", Password = secrets[1], Label = "Comware", Scope = "172.16.61.0/24" });
            CredentialVault.Upsert(new VaultEntry { Key = "vm", Area = "VMware", Target = "vcenter.test.local", User = "ro@vsphere.local", Password = secrets[2], IgnoreCert = true });
            CredentialVault.Upsert(MakeEntry(VaultService.UniFiKey("https://10.0.10.1"), "UniFi", "https://10.0.10.1", "healthcheck", secrets[3]));
            CredentialVault.Upsert(VaultService.UniFiCloudEntry(secrets[4]));
            CredentialVault.Upsert(MakeEntry(VaultService.SccKey("https://api.eu.security.cisco.com"), "Cisco Security Cloud", "https://api.eu.security.cisco.com", "API-Token", secrets[5]));
            CredentialVault.Upsert(MakeEntry(VaultService.SophosKey("fw01.test.local"), "Sophos Firewall", "https://fw01.test.local:4444", "ro-api", secrets[6]));
            CredentialVault.Upsert(MakeEntry("win:dmz", "Windows-Server (DMZ)", "dmz-web01.test.local", "dmz\\scan", secrets[7]));
            // unbekannte Art ohne Test: Bereich als Name
            CredentialVault.Upsert(MakeEntry("duo:api-test", "Cisco Duo (neue Art)", "api-test.duosecurity.com", "DIXXXXXXXX", secrets[8]), overwrite: false);
            // Password holds secrets[11], the private key, which must never show up in the detail
            // view, the command window or the log.
            CredentialVault.Put(new VaultEntry { Key = "linuxkey~beef01", Area = "Linux-Schlüssel", Target = "SHA256:TestFingerabdruck0123456789abcdef", User = "alvarel-healthcheck@test", Label = "ssh-ed25519", Scope = "erzeugt 22.10.2026 10:00", Password = secrets[11],
                PublicKey = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOMqAADEJ1KclJ0fGNJ9NIZ6bgH5C9okWi0dh2l9GKJl alvarel-healthcheck@test", Deployed = "scan@10.9.9.21:2222" });
            // Baseline count: at the end, the BMC and bound Windows entries have been removed, one
            // Sophos entry has been added and the admin entry deleted, so n0 + 1 − 1 must equal n0
            // again.
            int n0 = CredentialVault.Entries.Count;

            string settingsPath = Environment.GetEnvironmentVariable("VALSANEX_SETTINGS") ?? "";
            // The settings file is snapshotted before the page is used, so the network test can
            // show that testing a credential does not rewrite the scan settings. If VALSANEX_SETTINGS
            // is unset, both before and after read as "", and the comparison passes trivially.
            string settingsBefore = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "";

            // The fixed delays give the window time to build and render the page before ShowAsync
            // loads the list.
            main.Navigate("vault");
            await Task.Delay(1500);
            await page.ShowAsync();
            // Polls every 200 ms for up to 15 seconds until usage data has loaded and the row
            // count matches the seeded count; on timeout the run just continues and the following
            // checks report the mismatch.
            await Wait(() => VaultUsage.LoadedAt != default && page.TestRows.Count == n0, 15000);
            await Task.Delay(500);

            // Liste: alle Zugänge mit ihrer Art
            var rows = page.TestRows;
            // The info part lists the distinct kind names shown, so a failure shows which kinds
            // were recognised.
            T($"Liste: {n0} Zugänge", rows.Count == n0, string.Join(", ", rows.Select(r => r.KindName).Distinct()));
            var duo = rows.FirstOrDefault(r => r.Entry.Key == "duo:api-test");
            T("unbekannte Art (duo) erscheint mit Bereich als Name, ohne Test", duo != null && duo.KindName == "Cisco Duo (neue Art)" && duo.Kind.Test == null, duo?.KindName);

            var useAdmin = rows.First(r => r.Entry.Key == kAdmin);
            // Usage derived from scan results can be checked only if the app state already
            // contains a switch system (key starting "SWI-"); without one, this check is skipped
            // and the system search below may find nothing.
            bool haveScan = AppState.Systems.Keys.Any(k => k.StartsWith("SWI-", StringComparison.OrdinalIgnoreCase));
            if (haveScan)
            {
                T("Switch admin (ssh~): Verwendung aus Zuordnung + Scan-Anmeldung",
                    useAdmin.Uses.Any(u => u.Area == "Switch" && u.Nav.StartsWith("switch:")), useAdmin.UsedFor);
            }
            T("Switch admin (ssh~): gebunden an 172.16.61.0/24 → „Switch (gebunden)“", useAdmin.Uses.Any(u => u.Area == "Switch (gebunden)"), useAdmin.UsedFor);
            var rowManager = rows.First(r => r.Entry.Key == "ssh");
            T("Switch manager (ssh): Netzwerk-Scan-Liste Nr. 1, nicht die admin-Zuordnung",
                rowManager.Uses.Any(u => u.System == "Netzwerk-Scan") && !rowManager.Uses.Any(u => u.User == "admin"), rowManager.UsedFor);
            T("VMware: vCenter aus den Einstellungen", rows.First(r => r.Entry.Key == "vm").Uses.Any(u => u.System == "vcenter.test.local"));
            T("UniFi lokal + Cloud zugeordnet", rows.First(r => r.Kind.Id == "unifi").Uses.Count > 0
                && rows.First(r => r.Kind.Id == "unifi-cloud").Uses.Count > 0);
            T("Cisco SCC und Sophos zugeordnet", rows.First(r => r.Kind.Id == "scc").Uses.Count > 0
                && rows.First(r => r.Kind.Id == "sophos").Uses.Count > 0);
            T("Windows eigene Anmeldung (win:dmz) zugeordnet", rows.First(r => r.Entry.Key == "win:dmz").Uses.Any(u => u.Area == "Windows-Server (manuell)"));
            // Linux-Schlüssel zeigt sein Einsatzziel (Bestand, Port) und den Verwendungsvermerk
            var keyRow = rows.First(r => r.Entry.Key == "linuxkey~beef01");
            T("Linux-Schlüssel: Bestand (Port 2222) + Vermerk",
                keyRow.Uses.Any(u => u.Detail.Contains("scan@10.9.9.21:2222")), keyRow.UsedFor);

            T("Spalte Letzter Test: ✓ bzw. ungetestet", rowManager.Test.StartsWith("✓") && duo.Test.Contains("ungetestet"), $"{rowManager.Test} / {duo.Test}");

            // Suche und Art-Filter
            page.TestFilter("vcenter", "");
            // Each filter is applied and its visible count read before the next one. "vcenter"
            // should match only the VMware entry (1), and kind ssh the two switch entries (2). The
            // final ("", "") restores the full list for the later steps.
            int hit = page.TestVisibleRows;
            page.TestFilter("", "ssh");
            int art = page.TestVisibleRows;
            page.TestFilter("SWI-", "");
            int sys = page.TestVisibleRows;
            page.TestFilter("", "");
            T("Suche „vcenter“ = 1, Art Switch = 2, Suche nach System findet Zugang", hit == 1 && art == 2 && (sys >= 1 || !haveScan), $"{hit}/{art}/{sys}");

            // Auswahl des gebundenen Eintrags
            page.TestSelect(kAdmin);
            await Task.Delay(400);
            // The short delay before the screenshot lets the selection fill the detail pane.
            main.TestShot(Path.Combine(dir, "vault_page_list.png"));
            // The detail pane must show the usage section but not the selected entry's password
            // secrets[1].
            T("Bearbeitungsbereich ohne Kennwort", !page.DetailText().Contains(secrets[1]) && page.DetailText().Contains("Verwendet für"));

            // Bezeichnung und Kennwort bearbeiten
            page.TestSelect("ssh");
            await Task.Delay(200);
            // Sets a new label and the password secrets[9]. After saving, the stored LastResult
            // must be null, so a changed password counts as untested, and the log line must name
            // both fields under the old label "ProCurve".
            page.TestSet("ProCurve Core", null, null, null, secrets[9]);
            await page.SaveAsync();
            await Task.Delay(800);
            var edited = CredentialVault.Get("ssh");
            T("Bearbeitet: Bezeichnung + Kennwort, neues Kennwort = ungetestet", edited!.Label == "ProCurve Core" && edited.Password == secrets[9] && edited.LastResult == null, $"{edited.Label} {edited.LastResult}");
            T("Protokoll: „Zugang … geändert (Bezeichnung, Kennwort)“",
                log.Any(l => l.Contains("Tresor: Zugang „ProCurve“ geändert (Bezeichnung, Kennwort)")),
                log.LastOrDefault(l => l.Contains("geändert")));

            // Dublette beim Speichern abgelehnt
            page.TestSelect(kAdmin);
            await Task.Delay(200);
            // Gives the admin entry user manager, an empty scope and the manager's new password
            // secrets[9]. That matches the manager entry in all three, so saving must throw, and
            // GuardAsync turns the exception into its message.
            page.TestSet(null, "manager", null, "", secrets[9]);
            string dub = await GuardAsync(page.SaveAsync);
            T("Dublette (Benutzer, Gilt für, Kennwort gleich) beim Speichern abgelehnt",
                CredentialVault.Get(kAdmin)?.User == "admin" && dub.Contains("gibt es schon"), dub);

            // BMC: Zugang je Server, derselbe Benutzer, eigenes Kennwort
            page.TestSelect("ssh");
            await Task.Delay(200);
            page.TestSelect(kAdmin);
            await Task.Delay(200);
            var bmcKeys = new string[5];
            for (int i = 0; i < 5; i++)
                bmcKeys[i] = CredentialVault.Upsert(new VaultEntry
                {
                    Key = "bmc", Area = "Server-Hardware (BMC)",
                    Target = $"10.1.0.{21 + i}", User = "Administrator",
                    Password = $"pw-ilo-{i}-x",
                    Scope = i < 2 ? "" : (i == 4 ? "10.1.0.24" : $"10.1.0.{21 + i}"),
                });
            T("BMC: 5 Zugänge mit gleichem Benutzer, verschiedene Kennwörter → 5 Einträge",
                CredentialVault.OfKind("bmc").Count == 5 && bmcKeys.Distinct().Count() == 5,
                string.Join(",", bmcKeys));
            // Same user, empty scope and the password of entry 0, but no target; Upsert must
            // return bmcKeys[0] and the count must stay at 5, so matching is expected to ignore
            // the target.
            var bmcAgain = CredentialVault.Upsert(new VaultEntry
            {
                Key = "bmc", Area = "Server-Hardware (BMC)",
                User = "Administrator",
                Password = "pw-ilo-0-x", Scope = "",
            });
            T("BMC: gleicher Benutzer + Gilt für + Kennwort = derselbe Eintrag (ersetzt)",
                bmcAgain == bmcKeys[0] && CredentialVault.OfKind("bmc").Count == 5, bmcAgain);

            // Neuer Windows-Zugang mit „Gilt für“
            await page.NewAsync("win");
            await Task.Delay(200);
            // The scope combines a host name and a subnet; the saved entry is found afterwards by
            // this exact scope string because its generated key is not known in advance.
            page.TestSet("Workgroup-Server", ".\\admin", "srv-wg01", "srv-wg01, 10.5.0.0/24", "pw-win-bind-13");
            await page.SaveAsync();
            await Task.Delay(600);
            var newWin = CredentialVault.OfKind("win").FirstOrDefault(x => x.Scope == "srv-wg01, 10.5.0.0/24");
            T("Windows: neuer Zugang mit „Gilt für“ gespeichert", newWin != null && newWin.Key.StartsWith("win"), newWin?.Key);

            if (newWin != null)
            {
                // Bindung sichtbar: Liste und Bearbeiten
                page.TestSelect(newWin.Key);
                await Task.Delay(300);
                var rowWin = page.TestRows.FirstOrDefault(r => r.Entry.Key == newWin.Key);
                // The list's target column is expected to begin with "nur" followed by the scope
                // text.
                T("Liste zeigt die Bindung („nur srv-wg01, 10.5.0.0/24“)", rowWin?.Target.StartsWith("nur srv-wg01") ?? false, rowWin?.Target);
                T("Bearbeiten: Feld „Gilt für“ vorhanden", page.DetailText().Contains("Gilt für"));
                main.TestShot(Path.Combine(dir, "vault_page_bind_win.png"));

                // falsches Eingabeformat wird abgelehnt
                page.TestSet(null, null, null, "10.5.0.0/33x", null);
                string bad = await GuardAsync(page.SaveAsync);
                T("Ungültiges „Gilt für“ abgelehnt", bad.Contains("Gilt für") && CredentialVault.Get(newWin.Key)?.Scope == "srv-wg01, 10.5.0.0/24", bad);

                // Änderung der Bindung wird protokolliert
                page.TestSet(null, null, null, "srv-wg01, srv-wg02", null);
                await page.SaveAsync();
                await Task.Delay(400);
                T("„Gilt für“ geändert, Protokoll nennt das Feld",
                    CredentialVault.Get(newWin.Key)?.Scope == "srv-wg01, srv-wg02"
                    && log.Any(l => l.Contains("geändert (Gilt für)")),
                    log.LastOrDefault(l => l.Contains("geändert")));
            }

            // Sophos: Hinweis auf die Bindung
            page.TestSelect("sophos:https://fw01.test.local:4444");
            await Task.Delay(300);
            T("Sophos: Hinweis „Gebunden an …“", page.DetailText().Contains("Gebunden an"));

            // Aufräumen, damit die Liste wieder die Ausgangszahl hat
            foreach (var k in bmcKeys) CredentialVault.Remove(k);
            if (newWin != null) CredentialVault.Remove(newWin.Key);

            // Aufdecken: zuerst verborgen, bestätigen, nach dem Countdown wieder verborgen; kein Kopieren
            await page.ShowAsync();
            await Task.Delay(600);
            page.TestSelect(kAdmin);
            await Task.Delay(200);
            page.TestSelect("vm");
            await Task.Delay(200);
            T("Kennwort anfangs verborgen", !page.SecretVisible);
            // With a wrong master the reveal must fail and the secret stay hidden; the page error
            // text goes into the report.
            VaultReauthWindow.TestMaster = "falsch-falsch-1A";
            await page.RevealAsync();
            T("falsche Bestätigung: bleibt verborgen", !page.SecretVisible, page.TestError);
            VaultReauthWindow.TestMaster = Master;
            await page.RevealAsync();
            T("nach Bestätigung sichtbar (mit Countdown)", page.SecretVisible && page.DetailText().Contains("ausgeblendet"));
            // Ends the reveal countdown at once instead of waiting for it to run out.
            page.TestExpireSecret();
            T("nach Ablauf wieder verborgen", !page.SecretVisible && !page.DetailText().Contains(secrets[2]));
            T("Zwischenablage nicht benutzt (nur auf Klick)", CopyText.LastTexts.Count == 0);

            // Verbindungstest nur mit VALSANEX_NET_TEST: Ergebnis am Zugang, Einstellungen unberührt
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_NET_TEST")))
            {
                page.TestSelect(kAdmin);
                await Task.Delay(200);
                await page.TestAsync();
                T("Test Switch admin: ✓ und vermerkt", page.TestOutput.StartsWith("✓") && CredentialVault.Get(kAdmin)?.LastResult == "ok", page.TestOutput);
                page.TestSelect("ssh");
                await Task.Delay(200);
                await page.TestAsync();
                T("Test Switch manager: ✗ und vermerkt", page.TestOutput.StartsWith("✗") && CredentialVault.Get("ssh")?.LastResult == "fehler", page.TestOutput);
                string settingsAfter = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "";
                T("Test ändert die Scan-Einstellungen nicht (Reihenfolge, Zuordnung)", settingsAfter == settingsBefore);
                main.TestShot(Path.Combine(dir, "vault_page_test.png"));
            }

            // Test der anderen Typen ohne Netzzugriff: Hinweis, kein Absturz
            page.TestSelect("ad");
            await Task.Delay(100);
            page.TestSelect("vm");
            await Task.Delay(200);
            await page.TestAsync();
            // The output only has to be non-empty, and just its first line goes into the report.
            T("Test VMware: Ergebnis ohne Absturz (PowerCLI/Ziel fehlt → Hinweis)", page.TestOutput.Length > 0, page.TestOutput.Split('\n')[0]);

            // Neuer Sophos-Zugang, danach eine Dublette
            await page.NewAsync("sophos");
            await Task.Delay(200);
            page.TestSet("Firewall Filiale", "ro", "fw02.test.local", null, secrets[10]);
            main.TestShot(Path.Combine(dir, "vault_page_new.png"));
            await page.SaveAsync();
            await Task.Delay(600);
            var sophoNew = CredentialVault.Get("sophos:https://fw02.test.local:4444");
            // The key is expected to be built from the entered address, with scheme and port 4444
            // added, and the label is expected as Name.
            T("Neuer Zugang Sophos: Schlüssel aus Adresse, Bezeichnung, ungetestet", sophoNew != null && sophoNew.Name == "Firewall Filiale" && sophoNew.LastResult == null, sophoNew?.Key);

            await page.NewAsync("vm");
            await Task.Delay(200);
            // User and target repeat the seeded VMware entry, so saving must be rejected, with
            // only one vm entry left in the vault.
            page.TestSet(null, "ro@vsphere.local", "vcenter.test.local", null, "x-egal");
            string dub2 = await GuardAsync(page.SaveAsync);
            T("Neuer Zugang als Dublette abgelehnt, vorhandener markiert", CredentialVault.OfKind("vm").Count == 1 && dub2.Contains("gibt es schon") && page.TestRows.Count > 0, dub2);
            // Löschen: Nein behält, Ja löscht; die Frage nennt die Verwendung
            page.TestSelect(kAdmin);
            await Task.Delay(200);
            // First a "no" answer: exactly one question must be asked, it must name the usage and
            // "Trotzdem löschen", and the entry must remain.
            answer = false; asked.Clear();
            await page.DeleteEntryAsync();
            T("Löschen fragt mit Verwendung („Wird verwendet für … Switch“) – Nein behält",
                CredentialVault.Get(kAdmin) != null && asked.Count == 1 && asked[0].Contains("Wird verwendet für") && asked[0].Contains("Switch") && asked[0].Contains("Trotzdem löschen"),
                asked.FirstOrDefault()?.Replace("\n", " "));
            answer = true;
            await page.DeleteEntryAsync();
            await Task.Delay(500);
            T("Ja löscht", CredentialVault.Get(kAdmin) == null && CredentialVault.Entries.Count == n0);

            // Linux-Schlüssel: öffentlicher Schlüssel sichtbar, kein privater Schlüssel, Befehl für den Server
            page.TestSelect("linuxkey~beef01");
            await Task.Delay(300);
            // The public key must be visible and the private key absent; the "Anzeigen …" text
            // must also be absent, since key entries are not revealed.
            T("Linux-Schlüssel: öffentlicher Schlüssel sichtbar, privater nie",
                page.DetailText().Contains("AADEJ1KclJ0fGNJ9NIZ6") && !page.DetailText().Contains(secrets[11]) && !page.DetailText().Contains("Anzeigen …"));
            main.TestShot(Path.Combine(dir, "vault_page_linuxkey.png"));
            page.TestShowCommand();
            await Task.Delay(600);
            var cmdWin = page.LastCommandWindow;
            if (cmdWin != null) await ScanSelfTest.Capture(cmdWin, Path.Combine(dir, "vault_page_linuxcmd.png"));
            // Collects the text of every TextBox in the command window's logical tree and joins it
            // into one string for the content check.
            string cmd = cmdWin == null ? "" : string.Join(" ", Descend(cmdWin).OfType<TextBox>().Select(t => t.Text));
            T("Befehl für Server: authorized_keys mit öffentlichem Schlüssel, Benutzer scan",
                cmd.Contains("authorized_keys") && cmd.Contains("AADEJ1KclJ0fGNJ9NIZ6") && cmd.Contains("scan") && !cmd.Contains(secrets[11]));
            // Errors on closing are ignored so the log and message checks still run.
            try { cmdWin?.Close(); } catch { }

            // Kein Kennwort und kein Schlüssel im Protokoll; keine Meldungsfenster (Fragen liefen über die Prüfung)
            string all;
            lock (log) all = string.Join("\n", log);
            // Every secret is checked as a plain substring of all captured log lines joined by
            // newlines.
            var leaked = secrets.Where(all.Contains).ToList();
            T("keine Kennwörter/Schlüssel im Protokoll", leaked.Count == 0, string.Join(", ", leaked));
            // TestMessages collects texts the page would otherwise show as message boxes, so any
            // entry here is a check failure.
            T("keine Meldungsfenster nötig", VaultPage.TestMessages.Count == 0, string.Join(" | ", VaultPage.TestMessages));
        }
        catch (Exception ex) { T("Ablauf", false, ex.ToString()); }
        finally { Log.Written -= OnLog; VaultPage.TestAsk = null; VaultReauthWindow.TestMaster = null; }

        // Runs after the try block, so the vault is deleted even after a failure; its errors are
        // ignored so the report is still written.
        try { await CredentialVault.DeleteAsync(); } catch { }
        // Passes are counted from report lines starting with "OK", and failures from fail; the
        // "Ablauf" line counts as a failure.
        rep.Add($"{rep.Count(x => x.StartsWith("OK"))} bestanden, {fail} Fehler");
        File.WriteAllLines(Path.Combine(dir, "vaultpage_selftest.txt"), rep);
    }

    /// <summary>
    /// Runs an action that is expected to fail and returns its exception message, or "" if it
    /// succeeds. The message is also logged, so the rejection appears in the captured log that the
    /// final check searches.
    /// </summary>
    static async Task<string> GuardAsync(Func<Task> a)
    {
        try { await a(); return ""; } catch (Exception ex) { Log.Write("Tresor-Seitentest: erwartete Ablehnung: " + ex.Message); return ex.Message; }
    }

    /// <summary>
    /// Evaluates cond at least once, then every 200 ms until it holds or ms milliseconds have
    /// passed. It returns silently on timeout, so callers must check the condition themselves.
    /// </summary>
    static async Task Wait(Func<bool> cond, int ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!cond() && sw.ElapsedMilliseconds < ms) await Task.Delay(200);
    }

    /// <summary>
    /// Walks the logical tree depth-first, returning a node before its children. Children that are
    /// not DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    static IEnumerable<DependencyObject> Descend(DependencyObject d)
    {
        yield return d;
        foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
            foreach (var x in Descend(c)) yield return x;
    }
}
