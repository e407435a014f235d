/*
 * Runs the setup wizard's connection tests for Active Directory, WinRM, SSH switches, VMware and
 * UniFi (local console or cloud API key). Each test reads its step's input controls, sends a named
 * command with a JSON payload through AppState.Engine.Call, and turns the reply into a state (Ok,
 * Warn or Fail) plus display text. When a password box is left empty, the step's picker can supply
 * a stored vault entry, and its acceptance or rejection is recorded with MarkResult. Newly typed
 * credentials that pass are handed to SaveToVaultAsync. The UniFi tests also rebuild the site
 * checkboxes and drop the step's cached view so the page is redrawn.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Wizard;

/// <summary>
/// Einstellungsassistent: Active Directory, WinRM, SSH/Switche, VMware und UniFi.
/// Erfolgreich geprüfte Zugänge werden im Tresor abgelegt.
/// </summary>
public sealed partial class SetupWizardWindow : Window
{
    // --- Active Directory -----------------------------------------------------

    private async Task<(St state, string text)> TestAdAsync()
    {
        var domain = _adDomain.Text.Trim();
        var sso = _adSso.IsChecked == true;   // Windows-Kerberos: Terminal-Server-User
        if (domain.Length == 0) return (St.Fail, "Bitte eine Domäne angeben.");
        // A vault entry is used only when SSO is off and the password box is empty; it is the
        // picker's current selection and may be null.
        VaultEntry? vaultAd = !sso && _adPw.Password.Length == 0 ? _adPick.Selected : null;
        // Without a vault entry or a complete user/password pair, no new login is attempted: an
        // existing session reported by _info as loggedIn passes as Ok, otherwise the test fails.
        if (!sso && vaultAd == null
            && (_adUser.Text.Trim().Length == 0 || _adPw.Password.Length == 0))
            return J.B(_info, "loggedIn")
                ? (St.Ok, "angemeldet als " + J.S(_info, "user"))
                : (St.Fail, "Bitte Benutzername und Kennwort eingeben oder einen gespeicherten Zugang wählen.");
        // With SSO both user and password are sent as empty strings, so the engine logs in with
        // the current Windows account.
        var pw = sso ? "" : vaultAd != null ? vaultAd.Password : _adPw.Password;
        var user = sso ? "" : vaultAd != null ? vaultAd.User : _adUser.Text.Trim();
        JsonNode? r;
        try
        {
            r = await AppState.Engine.Call("login", new JsonObject
            {
                ["domain"] = domain, ["sso"] = sso, ["user"] = user, ["password"] = pw
            });
        }
        catch
        {
            // A rejected vault entry is marked as failed before the exception is rethrown, so the
            // caller still sees and reports the error.
            if (vaultAd != null) _adPick.MarkResult(false);   // Tresor-Zugang abgelehnt
            pw = null;
            throw;
        }
        // Reached only after a successful call, so a failed attempt leaves the typed password in
        // place for correction.
        _adPw.Clear();   // Kennwort aus der Anzeige heraus
        // If the profile check refuses this domain, the test returns Fail naming the active
        // profile, and neither the vault nor AD loading is touched.
        if (!await ProfileUi.ProfileUnlock.AfterLoginAsync(this, domain))
            return (St.Fail, Lang.F("Die Anmeldung an {0} gilt nicht für das Profil „{1}“ (andere Domäne) und wurde verworfen.",
                domain, Profiles.Active?.Name));
        var text = Lang.F("Angemeldet als {0} (Domäne {1}).", J.S(r, "display"), domain);
        // A vault entry that worked is only marked accepted; manual credentials are saved under
        // key "ad" with the domain as target; SSO logins save nothing.
        if (vaultAd != null)
        {
            _adPick.MarkResult(true);   // schon abgelegt
            text += Lang.F("\nZugang aus dem Tresor: {0}.", _adPick.SelectedText);
        }
        else if (!sso)
            text += await SaveToVaultAsync(new VaultEntry
            {
                Key = "ad", Area = "Active Directory", Target = domain,
                User = user, Password = pw
            }, _adPick.ReplaceKey);
        // ShowBox puts up an interim message before the potentially long loadAD call; a JSON
        // object reply becomes the application summary and its "servers" count is appended.
        if (_adLoad.IsChecked == true)
        {
            ShowBox(St.Ok, Lang.F("{0}\nLese Active Directory …", text));
            if (await AppState.Engine.Call("loadAD", null) is JsonObject sum)
            {
                AppState.SetSummary(sum);
                text += Lang.F("\nAD gelesen: {0} Systeme.", J.I(sum, "servers"));
            }
        }
        return (St.Ok, text);
    }

    // --- WinRM ----------------------------------------------------------------

    private async Task<(St state, string text)> TestWinRmAsync()
    {
        // The engine is asked to test at most three targets.
        var r = await AppState.Engine.Call("wizTestWinRm", new { limit = 3 });
        List<JsonNode?> results = J.A(r, "targets").ToList();
        var ok = results.Count(x => J.B(x, "ok"));
        var detail = string.Join("\n", results.Select(x =>
            $"{(J.B(x, "ok") ? "✓" : "✗")} {J.S(x, "name")} ({J.I(x, "ms")} ms): {J.S(x, "detail")}"));
        // Ok needs every target reachable and at least one result, so an empty list ends in Fail;
        // for example 2 of 3 reachable gives Warn.
        if (ok == results.Count && ok > 0)
            return (St.Ok, Lang.F("{0} von {1} Servern erreichbar.\n{2}", ok, results.Count, detail));
        return ok > 0
            ? (St.Warn, Lang.F("{0} von {1} Servern erreichbar – die übrigen prüfen.\n{2}", ok, results.Count, detail))
            : (St.Fail, Lang.F("Kein Server per WinRM erreichbar.\n{0}", detail));
    }

    // --- Switche (SSH) --------------------------------------------------------

    private async Task<(St state, string text)> TestSwitchAsync()
    {
        // Only the first three hosts from the list are tested.
        var hosts = ScanUi.SplitList(_swHost.Text).Take(3).ToArray();
        if (hosts.Length == 0) return (St.Fail, "Bitte die Adresse eines Switches angeben.");
        if (_swCreds.ActiveCount == 0)
            return (St.Fail, "Bitte mindestens einen SSH-Zugang auswählen bzw. hinzufügen.");
        var r = await AppState.Engine.Call("wizTestSshMulti", new JsonObject
        {
            ["hosts"] = new JsonArray(hosts.Select(x => (JsonNode)x).ToArray()),
            ["creds"] = await _swCreds.PrepareAsync(),
            ["ranges"] = new JsonArray(ScanUi.SplitList(_swRanges.Text)
                .Select(x => (JsonNode)x).ToArray())
        });
        // A reply with module set to false ends the test with Warn and the reply's detail text; a
        // missing flag counts as true.
        if (!J.B(r, "module", true)) return (St.Warn, J.S(r, "detail"));
        var results = J.A(r, "results").ToList();
        // Credentials whose results came back ok are marked as used by their key.
        _swCreds.MarkUsed(results.Where(x => J.B(x, "ok")).Select(x => J.S(x, "key")), false);
        var ok = results.Count(x => J.B(x, "ok"));
        var detail = string.Join("\n", results.Select(SshTestLine));
        // The scan-order note is appended to every outcome; maxAttempts falls back to 5 when the
        // reply omits it.
        var order = Lang.F(
            "\nReihenfolge beim Scan: genau gebunden („Gilt für“ = IP/Name) → Bereich/Muster → " +
            "zuletzt erfolgreich → übrige, ohne die genau gebundenen höchstens {0} Versuche je Switch. Zugänge: {1}",
            J.I(r, "maxAttempts", 5), _swCreds.Summary);
        // Same grading as WinRM: all ok and at least one gives Ok, some ok gives Warn, none gives
        // Fail.
        if (ok == results.Count && ok > 0) return (St.Ok, detail + order);
        return ok > 0 ? (St.Warn, detail + order) : (St.Fail, detail + order);
    }

    // --- VMware ---------------------------------------------------------------

    private async Task<(St state, string text)> TestVmAsync()
    {
        var srv = ScanUi.SplitList(_vmServers.Text);
        if (srv.Length == 0) return (St.Fail, "Bitte vCenter- oder ESXi-Adresse(n) angeben.");
        var args = new JsonObject
        {
            ["servers"] = new JsonArray(srv.Select(x => (JsonNode)x).ToArray()),
            ["user"] = _vmUser.Text.Trim(), ["password"] = _vmPw.Password,
            ["ignoreCert"] = _vmIgnore.IsChecked == true
        };
        // The password is copied before the box is cleared, so it can still be saved to the vault
        // afterwards.
        var pw = _vmPw.Password;
        // The && short-circuits: the picker is prepared only when no password was typed, and
        // fromVault is true only if PrepareAsync succeeds.
        var fromVault = pw.Length == 0 && await _vmPick.PrepareAsync();
        var r = await AppState.Engine.Call("wizTestVm", args);
        _vmPw.Clear();   // vCenter-Antwort abgewartet – Kennwort aus der Anzeige heraus
        var results = J.A(r, "results").ToList();
        var ok = results.Count(x => J.B(x, "ok"));
        var detail = string.Join("\n", results.Select(x =>
            $"{(J.B(x, "ok") ? "✓" : "✗")} {J.S(x, "server")}: {J.S(x, "detail")}"));
        // Checked after the per-server lines are built, so the Warn still shows them; the vault
        // result is then left unmarked.
        if (!J.B(r, "module", true)) return (St.Warn, detail);
        // A vault entry counts as accepted if at least one server answered ok.
        if (fromVault) _vmPick.MarkResult(ok > 0);   // Tresor-Zugang: Ergebnis vermerken
        if (ok == results.Count)
        {
            // On full success a vault entry is only named; typed credentials are saved with all
            // servers joined as the target, e.g. "vc1, esx2".
            var suffix = fromVault
                ? Lang.F(" Zugang aus dem Tresor: {0}.", _vmPick.SelectedText)
                : await SaveToVaultAsync(new VaultEntry
                {
                    Key = "vm", Area = "VMware", Target = string.Join(", ", srv),
                    User = _vmUser.Text.Trim(), Password = pw,
                    IgnoreCert = _vmIgnore.IsChecked == true
                }, _vmPick.ReplaceKey);
            return (St.Ok, Lang.F("{0}\nKennwort für diese Sitzung gemerkt.{1}", detail, suffix));
        }
        return ok > 0 ? (St.Warn, detail) : (St.Fail, detail);
    }

    // --- UniFi ----------------------------------------------------------------

    private async Task<(St state, string text)> TestUniFiAsync()
    {
        // Cloud mode takes a separate path with an API key instead of console credentials.
        if (UniFiCloud) return await TestUniFiCloudAsync();
        var url = _ufUrl.Text.Trim();
        if (url.Length == 0) return (St.Fail, "Bitte die Adresse der UniFi-Konsole angeben.");
        var pw = _ufPw.Password;
        var fromVault = pw.Length == 0 && await _ufPick.PrepareAsync();
        JsonNode? r;
        try
        {
            r = await AppState.Engine.Call("unifiSites", new JsonObject
            {
                ["url"] = url, ["user"] = _ufUser.Text.Trim(), ["password"] = pw,
                ["token"] = _ufToken.Text.Trim(), ["ignoreCert"] = _ufIgnore.IsChecked == true
            });
        }
        catch
        {
            if (fromVault) _ufPick.MarkResult(false);   // Tresor-Zugang abgelehnt
            throw;
        }
        // Password and token are cleared only after the console has answered; a thrown call leaves
        // them in place.
        _ufPw.Clear(); _ufToken.Clear();   // UniFi-Antwort abgewartet
        if (fromVault) _ufPick.MarkResult(true);
        var suffix = fromVault
            ? Lang.F("\nZugang aus dem Tresor: {0}.", _ufPick.SelectedText)
            : await SaveToVaultAsync(new VaultEntry
            {
                Key = VaultService.UniFiKey(url), Area = "UniFi", Target = url,
                User = _ufUser.Text.Trim(), Password = pw, IgnoreCert = _ufIgnore.IsChecked == true
            }, _ufPick.ReplaceKey);
        var console = r?["console"];
        var sites = J.A(r, "sites").ToList();
        _ufSites.Children.Clear();
        // Site names remembered for this URL decide which checkboxes start checked; the Tag
        // carries the site name, while the label prefers the description.
        var remUf = Remembered.UniFiLocal(_ufInfo, url);
        foreach (var site in sites)
        {
            var n = J.S(site, "name"); var d = J.S(site, "desc");
            _ufSites.Children.Add(new CheckBox
            {
                Content = Lang.F("{0}  ({1} Geräte)", d.Length > 0 ? d : n, J.I(site, "devices")),
                Tag = n, IsChecked = remUf.Contains(n), Margin = new Thickness(0, 2, 0, 2)
            });
        }
        // Holds how many sites were remembered and how many of them still exist, e.g. 3 remembered
        // and 2 still listed gives (3, 2).
        _ufRemembered = (remUf.Count,
            sites.Count(s => remUf.Contains(J.S(s, "name"))));
        // Clearing the cached view forces Go to rebuild the UniFi page with the new checkboxes.
        _steps.First(x => x.Key == "unifi").View = null;
        // Up to eight sites are listed, followed by " …" when there are more; the version part
        // appears only when the reply has one.
        var detail = Lang.F("Konsole {0} ({1}{2}): {3} Site(s) – {4}{5}",
            J.S(console, "name"), J.S(console, "type"),
            J.S(console, "version").Length > 0 ? ", Version " + J.S(console, "version") : "",
            sites.Count, string.Join(", ", sites.Take(8).Select(s => J.S(s, "desc").Length > 0 ? J.S(s, "desc") : J.S(s, "name"))),
            sites.Count > 8 ? " …" : "");
        // Seite neu aufbauen, falls sie gerade angezeigt wird.
        Dispatcher.BeginInvoke(() => { if (_steps[_i].Key == "unifi") Go(_i); });
        // Any visible site gives Ok; an empty list gives Warn, without the vault suffix.
        return sites.Count > 0
            ? (St.Ok, Lang.F("{0}\nAnmeldung bleibt 15 Minuten bestehen – „Verfügbares jetzt scannen“ braucht kein neues Kennwort.{1}", detail, suffix))
            : (St.Warn, Lang.F("{0}\nDas Konto sieht keine Site.", detail));
    }
    
    /// <summary>
    /// UniFi, Cloud: Konsolen und Standorte des Kontos per API-Schlüssel lesen;
    /// jeder Standort wird als „Konsolen-id|Standort-id“ geführt.
    /// </summary>
    private async Task<(St state, string text)> TestUniFiCloudAsync()
    {
        var key = _ufKey.Password.Trim();
        var fromVault = key.Length == 0 && await _ufKeyPick.PrepareAsync();
        JsonNode? r;
        try
        {
            r = await AppState.Engine.Call("unifiCloudSites", new JsonObject
            {
                ["apiKey"] = key, ["proxy"] = _ufProxy.IsChecked == true
            });
        }
        catch
        {
            if (fromVault) _ufKeyPick.MarkResult(false);   // Tresor-Zugang abgelehnt
            throw;
        }
        _ufKey.Clear();   // ui.com-Antwort abgewartet
        if (fromVault) _ufKeyPick.MarkResult(true);
        // Nothing is saved in test mode or when the key came from the vault.
        var suffix = J.B(r, "testMode") || fromVault ? ""
            : await SaveToVaultAsync(VaultService.UniFiCloudEntry(key), _ufKeyPick.ReplaceKey);
        _ufSites.Children.Clear();
        // Counts consoles, sites and remembered sites found, for the summary text and
        // _ufRemembered.
        var console = 0; var sites = 0; var found = 0;
        var names = new List<string>();
        var remembered = Remembered.UniFiCloud(_ufInfo);
        foreach (var c in J.A(r, "consoles"))
        {
            console++;
            var siteList = J.A(c, "sites").ToList();
            // Each console gets a bold header; consoles after the first get extra top margin, and
            // a state is shown only when it is not "connected".
            _ufSites.Children.Add(new TextBlock
            {
                Text = J.S(c, "name")
                    + (J.S(c, "model").Length > 0 ? " · " + J.S(c, "model") : "")
                    + (J.S(c, "state").Length > 0 && J.S(c, "state") != "connected" ? " · " + J.S(c, "state") : ""),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, console > 1 ? 6 : 0, 0, 2)
            });
            foreach (var s in siteList)
            {
                sites++;
                names.Add(J.S(s, "desc"));
                // Cloud sites are keyed as console id plus site id, so equal site ids on different
                // consoles stay distinct.
                var siteKey = J.S(c, "id") + "|" + J.S(s, "id");
                if (remembered.Contains(siteKey)) found++;
                _ufSites.Children.Add(new CheckBox
                {
                    Content = Lang.F("{0}  ({1} Geräte)", J.S(s, "desc"), J.I(s, "devices")),
                    Tag = siteKey, IsChecked = remembered.Contains(siteKey),
                    Margin = new Thickness(14, 2, 0, 2)
                });
            }
        }
        _ufRemembered = (remembered.Count, found);
        _steps.First(x => x.Key == "unifi").View = null;
        // Queued on the dispatcher, so the redraw happens after this method returns and only if
        // the UniFi step is on screen.
        Dispatcher.BeginInvoke(() => { if (_steps[_i].Key == "unifi") Go(_i); });
        // Errors reported by the engine do not change the outcome; they are appended as a hint
        // line.
        var errors = J.Strings(r, "errors").ToList();
        var detail = Lang.F("UniFi-Cloud: {0} Konsole(n), {1} Site(s) – {2}{3}{4}",
            console, sites, string.Join(", ", names.Take(8)),
            names.Count > 8 ? " …" : "",
            errors.Count > 0 ? Lang.F("\nHinweis: {0}", string.Join("; ", errors)) : "");
        // The closing note differs depending on whether the cloud connector option was checked.
        return sites > 0
            ? (St.Ok, Lang.F("{0}\nSchlüssel bleibt 15 Minuten in der Sitzung – „Verfügbares jetzt scannen“ braucht keine neue Eingabe. " +
                "Über die Cloud{1}{2}", detail,
                _ufProxy.IsChecked == true
                    ? Lang.T(" mit Connector: Ports, Funk, Clients, Netze, WLANs, Firewall – nur lokal: VLANs/Clients je Port, Portweiterleitungen, Einstellungen.")
                    : Lang.T(": Teilprüfung – Ports, WLAN, Netze, Firewall mit „Cloud-Connector“ bzw. lokal."),
                suffix))
            : (St.Warn, Lang.F("{0}\nKeine Site sichtbar – Rechte des Kontos (Owner/Super Admin) prüfen.{1}", detail, suffix));
    }

    /// <summary>
    /// Springt zum UniFi-Schritt im Cloud-Modus; im Testmodus wird gleich geprüft.
    /// </summary>
    internal async Task TestUniFiCloudStepAsync()
    {
        var i = _steps.FindIndex(x => x.Key == "unifi");
        // The UniFi info is loaded first when missing, because the test-mode check below reads it.
        if (_ufInfo is null) await LoadUniFiInfoAsync();
        // The page is shown before switching to cloud mode so the mode control exists on the built
        // page.
        Go(i);
        _ufModeCloud.IsChecked = true;   // Cloud-Weg
        var step = _steps[i];
        // The test runs by itself only when the cloud info reports test mode.
        if (J.B(_ufInfo?["cloud"], "testMode")) await RunTestAsync(step);
        // Calling Go again redraws the page after the mode switch and any test result.
        Go(i);
    }
}
