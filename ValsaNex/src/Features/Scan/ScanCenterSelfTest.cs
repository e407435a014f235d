/*
 * Runs an unattended self-test of the scan center against test endpoints, and only when a test
 * vault file is configured. RunAsync first fills that vault with test credentials. In mode "1" it
 * also runs one scan per area with a small site or domain subset, then logs what the engine
 * reports as remembered and captures the page. Mode "1" additionally drives the scan-all
 * confirmation and a batch run. Both modes end by opening the UniFi and Cisco scan dialogs to log
 * their preselection, and the vault is deleted afterwards.
 */
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Scc;
using ValsaNex.Features.UniFi;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Scan;

// Selbsttest: Test-Tresor vorbereiten (nur mit VALSANEX_VAULT_FILE) → im ersten Lauf Geräte/Sites je
// Bereich wie der Benutzer auswählen → Gemerktes protokollieren → Scan-Center-Seite aufnehmen →
// im ersten Lauf das Bestätigungsfenster „Alles scannen" zeigen und die vorausgewählten Bereiche
// als Stapel durchlaufen lassen → gemerkte Vorauswahl der Scan-Dialoge prüfen.
// Niemand berührt Tastatur oder Maus.
static class ScanCenterSelfTest
{
    // Adressen, unter denen die Test-Gegenstellen erreichbar sind
    const string UfUrl = "https://unifi-a.example.test";
    const string SccUrl = "scc-gut.example.test";

    /// <summary>
    /// A mode of "1" is the first run; any other value is treated as the verify run after a
    /// restart. L receives every log line and dir is the screenshot folder.
    /// </summary>
    public static async Task RunAsync(MainWindow main, string dir, Action<string> L, string mode)
    {
        // Without VALSANEX_VAULT_FILE the test would create and later delete the user's real vault, so
        // it returns before touching anything.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_VAULT_FILE")))
        { L("SCANCENTER: übersprungen – nur mit Test-Tresor (VALSANEX_VAULT_FILE)"); return; }
        // Failures are logged rather than thrown. Because finally deletes the vault, the verify
        // run recreates it in PrepareVaultAsync, and its remembered values are read back through
        // AppState calls.
        try
        {
            await PrepareVaultAsync(L);
            if (mode == "1") await ChooseLikeUserAsync(L);   // Geräte- und Site-Auswahl je Bereich
            await LogRememberedAsync(L);                     // fängt auch den zweiten Lauf (nach Neustart) ab
            main.Navigate("scans", null);
            // Fixed delays stand in for a readiness signal, giving the page time to render before
            // each screenshot.
            await Task.Delay(2500);
            main.TestShot(Path.Combine(dir, mode == "1" ? "scancenter_idle.png" : "scancenter_verify.png"));
            await ShotFirewallsAsync(mode == "1" ? "scancenter_fw_idle.png" : "scancenter_fw_verify.png");
            // The virt-group shot is taken only if the current page really is a ScanCenterPage;
            // otherwise it is silently skipped.
            if (main.PageHost.Content is ScanCenterPage scp)
            { scp.TestShowGroup("virt");
              await Task.Delay(400);
              main.TestShot(Path.Combine(dir, mode == "1" ? "scancenter_virt_idle.png" : "scancenter_virt_verify.png")); }
            // Logs one line per card, and the reason is appended only when it is non-empty.
            foreach (var c in await ScanCenter.LoadAsync())
                L($"SCANCENTER Karte {c.Title}: {c.Chip} · bereit {c.Ready} · {string.Join(" | ", c.Uses)}" + (c.Reason.Length > 0 ? " · " + c.Reason : ""));
            if (mode == "1")
            {
                // Cards are loaded again so the confirmation window reflects the current state
                // rather than the list logged above.
                var all = new ScanAllWindow(await ScanCenter.LoadAsync()) { Owner = main };
                all.Show();
                await ScanSelfTest.Snap(all, Path.Combine(dir, "scanall_confirm.png"));
                all.TestSelectReady();
                // The keys "ad" and "scan" stay preselected in the window but are left out of the
                // batch; the log line shows both lists so the difference is visible.
                var runKeys = all.Selected.Where(k => k is not ("ad" or "scan")).ToList();
                all.Close();
                L("SCANCENTER Bestätigung: vorausgewählt " + string.Join(", ", all.Selected) + " → gestartet " + string.Join(", ", runKeys));
                var run = ScanCenter.RunAllAsync(runKeys);
                // Polls at most 120 × 250 ms (30 s) until three or more areas are running or the
                // batch has finished, so the running screenshot catches parallel work where
                // possible.
                for (int i = 0; i < 120 && ScanCenter.Keys.Count(ScanCenter.IsRunning) < 3 && !run.IsCompleted; i++) await Task.Delay(250);
                await Task.Delay(800);
                main.TestShot(Path.Combine(dir, "scancenter_running.png"));
                await ShotFirewallsAsync("scancenter_fw_running.png");
                L("SCANCENTER läuft: " + string.Join(", ", ScanCenter.Keys.Where(ScanCenter.IsRunning)));
                // The batch must complete before the done screenshot and the summary are taken.
                await run;
                await Task.Delay(1500);
                main.TestShot(Path.Combine(dir, "scancenter_done.png"));
                await ShotFirewallsAsync("scancenter_fw_done.png");
                L("SCANCENTER Ergebnis: " + ScanCenter.RunAllSummary);
                // Status precedence: Ok wins, then Cancelled, and anything else is logged as an
                // error.
                foreach (var r in ScanCenter.LastResults)
                    L($"  {ScanCenter.Title(r.Key)}: {(r.Ok ? "OK" : r.Cancelled ? "abgebrochen" : "FEHLER")} – {r.Message}");
            }
            await CheckDialogsAsync(main, dir, L, mode);   // gemerkte Vorauswahl der Scan-Dialoge (beide Läufe)
        }
        catch (Exception ex) { L("SCANCENTER FEHLER: " + ex); }
        finally { try { if (CredentialVault.Exists) await CredentialVault.DeleteAsync(); } catch { } }

        // This local function captures main and dir and does nothing when the page is not a
        // ScanCenterPage.
        async Task ShotFirewallsAsync(string name)   // Firewall-Teilsatz der Seite aufnehmen
        { if (main.PageHost.Content is ScanCenterPage scp) { scp.TestShowFirewalls(); await Task.Delay(400); main.TestShot(Path.Combine(dir, name)); } }
    }

    // ═══ Test-Tresor und Auswahl wie der Benutzer zwischen den Läufen ════════

    static async Task PrepareVaultAsync(Action<string> L)
    {
        // The vault is created only if absent. The Upserts below then replace or add entries under
        // fixed keys, and silent: true is passed on each.
        if (!CredentialVault.Exists) CredentialVault.Create("ScanCenter-Test-123!");
        // auf das hinterlegte Konto ausrichten – ohne das gilt „administrator@vsphere.local"
        var user = J.S((await AppState.TryCall("vmScanInfo"))?["settings"], "user", "");
        if (user.Length == 0) user = "administrator@vsphere.local";
        CredentialVault.Upsert(new VaultEntry { Key = "ssh", Area = "Switches (SSH)", Target = "10.99.0.1", User = "manager", Password = "test-ssh-1", Label = "ProCurve" }, silent: true);
        CredentialVault.Upsert(new VaultEntry { Key = "vm", Area = "VMware", Target = "vcenter.example.test", User = user, Password = "test-vm-1" }, silent: true);
        // The key is derived from UfUrl by VaultService, so it matches the later lookups that use
        // the same URL.
        CredentialVault.Upsert(new VaultEntry { Key = VaultService.UniFiKey(UfUrl), Area = "UniFi", Target = UfUrl, User = "ro", Password = "test-uf-1", IgnoreCert = true }, silent: true);
        CredentialVault.Upsert(VaultService.UniFiCloudEntry("test-cloud-key-1"), silent: true);
        CredentialVault.Upsert(new VaultEntry { Key = VaultService.SccKey("https://" + SccUrl), Area = "Cisco Security Cloud", Target = "https://" + SccUrl, User = "API-Token", Password = "test-token-1" }, silent: true);
        // Pushes the vault entries to the engine; the returned count is logged next to the number
        // of vault entries.
        int applied = await VaultService.ApplyToEngineAsync();
        L($"SCANCENTER Test-Tresor: {CredentialVault.Entries.Count} Zugänge, {applied} an die Engine");
    }

    // Geräte und Sites je Bereich aus dem Tresor, wie der Benutzer es speicherte
    static async Task ChooseLikeUserAsync(Action<string> L)
    {
        var sites = await AppState.TryCall("unifiSites", new JsonObject { ["url"] = UfUrl, ["user"] = "ro", ["password"] = "", ["ignoreCert"] = true });
        var names = J.A(sites, "sites").Select(s => J.S(s, "name", "")).Where(x => x.Length > 0).ToList();
        // Takes at most the first two named sites. Entries without a name are dropped above, so
        // fewer or none may be picked.
        var pick = names.Take(2).ToList();
        // These test scans with a chosen subset are the selection that the remembered-value log
        // and the dialog check later report on.
        var uf = await ScanCenter.TestRunJobAsync("unifi", "unifiScan", new JsonObject
        { ["url"] = UfUrl, ["user"] = "ro", ["ignoreCert"] = true, ["sites"] = new JsonArray(pick.Select(x => (JsonNode?)x).ToArray()) });
        L($"SCANCENTER Auswahl UniFi lokal: {string.Join(", ", pick)} von {names.Count} → {(uf.Ok ? "OK" : "FEHLER " + uf.Message)}");
        var clouds = await AppState.TryCall("unifiCloudSites", new JsonObject { ["proxy"] = false });
        // Each cloud site becomes a tag "consoleId|siteId", flattened across all consoles; only
        // the first tag is used.
        var cloudTags = J.A(clouds, "consoles").SelectMany(c => J.A(c, "sites").Select(s => J.S(c, "id", "") + "|" + J.S(s, "id", ""))).ToList();
        var pickC = cloudTags.Take(1).ToList();
        var cl = await ScanCenter.TestRunJobAsync("unifi", "unifiCloudScan", new JsonObject { ["sites"] = new JsonArray(pickC.Select(x => (JsonNode?)x).ToArray()), ["proxy"] = false });
        L($"SCANCENTER Auswahl UniFi Cloud: {pickC.Count} von {cloudTags.Count} → {(cl.Ok ? "OK" : "FEHLER " + cl.Message)}");
        var doms = await AppState.TryCall("sccTest", new JsonObject { ["url"] = SccUrl });
        // Unlike the UniFi site names, empty uuids are not filtered here.
        var domains = J.A(doms, "domains").Select(d => J.S(d, "uuid", "")).ToList();
        var pickS = domains.Take(1).ToList();
        var scc = await ScanCenter.TestRunJobAsync("scc", "sccScan", new JsonObject
        { ["url"] = J.S(doms?["console"], "url", ""), ["domains"] = new JsonArray(pickS.Select(x => (JsonNode?)x).ToArray()) });
        L($"SCANCENTER Auswahl Cisco: {pickS.Count} von {domains.Count} Domäne(n) → {(scc.Ok ? "OK" : "FEHLER " + scc.Message)}");
    }

    static async Task LogRememberedAsync(Action<string> L)
    {
        // u and s feed the remembered lookups. Only the keys of c's "history" object are logged,
        // and they are shown as empty when it is not a JsonObject.
        var u = await AppState.TryCall("unifiScanInfo"); var s = await AppState.TryCall("sccScanInfo"); var c = await AppState.TryCall("scanCenterInfo");
        L($"SCANCENTER gemerkt: UniFi lokal {string.Join(", ", Remembered.UniFiLocal(u, UfUrl))} · Cloud {Remembered.UniFiCloud(u).Count} Site(s) · Cisco {Remembered.SccDomains(s, "https://" + SccUrl).Count} Domäne(n) · Verlauf " + string.Join(", ", c?["history"] is JsonObject h ? h.Select(kv => kv.Key) : Array.Empty<string>()));
    }

    /// <summary>
    /// Runs in both modes; mode changes only the screenshot names and the log label.
    /// </summary>
    static async Task CheckDialogsAsync(MainWindow main, string dir, Action<string> L, string mode)
    {
        var u = await AppState.TryCall("unifiScanInfo");
        var ufw = new UniFiScanWindow(u) { Owner = main };
        ufw.Show();
        // The first call (false, UfUrl) is logged as the local controller and the second (true) as
        // the cloud. Each returned pair is printed as first/second.
        var (c1, t1) = await ufw.TestRememberedAsync(false, UfUrl);
        await ScanSelfTest.Snap(ufw, Path.Combine(dir, "scancenter_unifi_remembered_" + mode + ".png"));
        var (c2, t2) = await ufw.TestRememberedAsync(true);
        ufw.Close();
        var ss = await AppState.TryCall("sccScanInfo");
        var scw = new SccScanWindow(ss) { Owner = main };
        scw.Show();
        var (c3, t3) = await scw.TestRememberedAsync(SccUrl);
        await ScanSelfTest.Snap(scw, Path.Combine(dir, "scancenter_scc_remembered_" + mode + ".png"));
        scw.Close();
        // "gleiche Sitzung" is used for mode "1" and "nach Neustart" for every other mode.
        L($"SCANCENTER Vorauswahl im Dialog ({(mode == "1" ? "gleiche Sitzung" : "nach Neustart")}): UniFi lokal {c1}/{t1}, UniFi Cloud {c2}/{t2}, Cisco {c3}/{t3}");
    }
}
