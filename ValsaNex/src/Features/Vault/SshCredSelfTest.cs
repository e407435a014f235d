using System.Text;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Wizard;

namespace ValsaNex.Features.Vault;

/// <summary>
/// Geführter Selbsttest für die Switch-Zugänge (CLI: VALSANEX_SSHCRED_TEST=1). Assistent: Zugänge hinzufügen,
/// gezielt für einzelne Ziele, umsortieren, nur-Sitzung; danach Netzwerk-Scan-Dialog mit Testlauf und
/// der Netzwerk-Scan-Dialog bei gesperrtem Tresor.
/// </summary>
internal static class SshCredSelfTest
{
    /// <summary>
    /// Runs only when VALSANEX_SSHCRED_TEST is "1" and both a vault file and a network test setting are
    /// present; if either is empty, the self-test stays off.
    /// </summary>
    internal static bool Enabled =>
        Environment.GetEnvironmentVariable("VALSANEX_SSHCRED_TEST") == "1"
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_VAULT_FILE"))
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_NET_TEST"));

    public static async Task RunAsync(string dir, System.Windows.Window owner)
    {
        var rep = new StringBuilder();
        try
        {
            // A vault left from an earlier run is deleted first so the counts below begin from
            // exactly the entries created here.
            if (CredentialVault.Exists) await CredentialVault.DeleteAsync();
            CredentialVault.Create("SshCred-Test-123!");
            // drei Zugänge + eine Dublette (Benutzer/Kennwort/Art gleich)
            CredentialVault.Upsert(SshEntry("manager", "pw-test-manager", "ProCurve", "", "172.16.1.5"), null, true);
            CredentialVault.Upsert(SshEntry("admin", "pw-test-admin", "Aruba CX", "", ""), null, true);
            CredentialVault.Upsert(SshEntry("comware", "pw-test-comware", "Comware", "172.16.1.6", ""), null, true);
            int vorher = CredentialVault.OfKind("ssh").Count;
            // Same user, password and label as the earlier admin entry, so the count is expected
            // to stay the same; the report prints whether it did.
            CredentialVault.Upsert(SshEntry("admin", "pw-test-admin", "Aruba CX", "", "10.9.9.9"), null, true);
            R($"Tresor: {CredentialVault.OfKind("ssh").Count} SSH-Zugänge (vorher {vorher}) – Dublette ersetzt: {CredentialVault.OfKind("ssh").Count == vorher}; " +
              $"Schlüssel: {string.Join(", ", CredentialVault.OfKind("ssh").Select(e => e.Key))}");
            // derselbe Benutzer mit ANDEREM Kennwort = eigener Eintrag
            string doppelKey = CredentialVault.Upsert(SshEntry("admin", "pw-test-admin-2", "Aruba CX (Filiale)", "", ""), null, true);
            // Adding one entry with a different password should give the earlier count plus one,
            // for example 3 + 1 = 4.
            R($"Gleicher Benutzer, anderes Kennwort → eigener Eintrag: {CredentialVault.OfKind("ssh").Count == vorher + 1} ({doppelKey})");
            // The extra entry is removed again so that the wizard and scan steps see only the
            // three base entries.
            CredentialVault.Remove(doppelKey);
            // Clears a session login left over from an earlier run, so the list summaries contain
            // only what this run adds.
            SshCredList.TestClearSession();   // Sitzungs-Zugang aus einem Vorlauf weg

            // 1) geführter Assistent → Schritt Switches
            var wiz = new SetupWizardWindow(explain: false) { Owner = owner };
            wiz.Show();
            await wiz.TestGoAsync(wiz.StepIndex("switch"));
            // The fixed delays give the window time to lay out and fill its lists before the
            // summary is read or a screenshot is taken.
            await Task.Delay(800);
            var list = wiz.TestSwitchCreds;
            R("Assistent: " + list.Summary);
            await ScanSelfTest.Snap(wiz, Path.Combine(dir, "sshcred_wiz_liste.png"));

            // Sitzungs-Zugang (erscheint in der Liste), danach einen Zugang nach oben verschieben
            list.TestAddSession("operator", "pw-test-operator", "", "nur Sitzung");
            // Moves the entry at index 1 up by one place; the next summary shows whether the order
            // changed.
            list.TestMove(1, -1);
            await Task.Delay(300);
            R("Assistent nach Sitzungs-Zugang + Umsortieren: " + list.Summary);

            // gebundener Sitzungs-Zugang, dann „Hinzufügen" mit Auswahl mehrerer bekannter Ziele
            list.TestAddSession("bind", "pw-test-bind", "172.16.1.7", "gebunden");
            // Supplies the known targets so the add dialog has addresses to pick; the two picks
            // below should both show up in the scope text.
            list.KnownTargets = () => new[] { "172.16.1.5", "172.16.1.6", "172.16.1.7" };
            list.TestShowAdd();
            list.TestPickScope("172.16.1.6");
            list.TestPickScope("172.16.1.7");
            await Task.Delay(300);
            R($"Gilt für über Auswahl: „{list.TestScopeText}“; Liste: {list.Summary}");
            await ScanSelfTest.Snap(wiz, Path.Combine(dir, "sshcred_wiz_hinzufuegen.png"));

            // Testlauf gegen die Geräte der Testliste
            wiz.TestSwitchHosts("172.16.1.5, 172.16.1.6, 172.16.1.7");
            string test = await wiz.TestRunCurrentAsync();
            R("Assistent-Test: " + test.Replace("\n", " ⏎ "));
            await Task.Delay(500);
            await ScanSelfTest.Capture(wiz, Path.Combine(dir, "sshcred_wiz_test.png"));

            // Assistent mit Erklärungen
            var wizSum = new SetupWizardWindow(explain: true) { Owner = owner };
            wizSum.Show();
            await Task.Delay(1500);
            await ScanSelfTest.Capture(wizSum, Path.Combine(dir, "sshcred_wiz_summary.png"));

            // 2) Netzwerk-Scan-Dialog (realer Dialogtext + Felder) mit Testlauf der Zugänge
            var net = await AppState.Engine.Call("netScanInfo");
            // The dialog is built from the engine's netScanInfo response, so it shows the same
            // text and fields as a normal run.
            var netWin = new NetScanWindow(net!) { Owner = owner };
            netWin.Show();
            await Task.Delay(800);
            R("Netzwerk-Scan-Dialog: " + netWin.TestCreds.Summary);
            await ScanSelfTest.Snap(netWin, Path.Combine(dir, "sshcred_netscan.png"));
            string netTest = await netWin.SelfTestCredsRunAsync(dir, "172.16.1.5, 172.16.1.6, 172.16.1.7, 172.16.1.8");
            R("Netzwerk-Scan: " + netTest);
            // A failure while closing is ignored so the locked-vault step below still runs.
            try { netWin.Close(); } catch { }

            // 3) Sperr-Zustand im Netzwerk-Scan-Dialog
            CredentialVault.Lock("Test");
            // The same info is reused after the lock, so the only difference in this dialog is the
            // locked vault.
            var netWin2 = new NetScanWindow(net!) { Owner = owner };
            netWin2.Show();
            await Task.Delay(600);
            R("Gesperrt: " + netWin2.TestCreds.Summary);
            await ScanSelfTest.Capture(netWin2, Path.Combine(dir, "sshcred_netscan_gesperrt.png"));
        }
        catch (Exception e) { R("FEHLER " + e); }
        finally
        {
            // Runs even after an error, so no session login or test vault is left behind.
            SshCredList.TestClearSession();
            // If deleting the vault fails, this is written to the report instead of stopping the
            // report file from being written.
            try { if (CredentialVault.Exists) await CredentialVault.DeleteAsync(); }
            catch (Exception e) { R("Test-Tresor nicht löschbar: " + e.Message); }
            // The report is written last, after cleanup, so it also contains any cleanup error.
            File.WriteAllText(Path.Combine(dir, "sshcred_selftest.txt"), rep.ToString());
        }
        void R(string s) { rep.AppendLine(s); Log.Write("Switch-Zugänge-Test: " + s); }
    }

    /// <summary>
    /// Every entry is stored under the kind key "ssh" and the area "Switches (SSH)"; OfKind("ssh")
    /// counts them by that key.
    /// </summary>
    internal static VaultEntry SshEntry(string user, string pw, string label, string scope, string target) =>
        new() { Key = "ssh", Area = "Switches (SSH)", User = user, Password = pw, Label = label,
                Scope = scope, Target = target };
}
