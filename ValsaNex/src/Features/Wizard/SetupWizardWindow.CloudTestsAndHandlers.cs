/*
 * Runs the connection tests for the cloud steps of the setup wizard and holds the wizard's button,
 * key and window handlers. The four API tests (Sophos, Printix, Duo, Security Cloud Control)
 * follow one pattern. Each reads the step's fields and falls back to the vault picker when no
 * secret was typed. It then calls AppState.Engine, clears the secret box, keeps the tested target
 * in a _xxTested field and returns a status plus result text. A freshly typed secret can then go
 * to the vault through SaveToVaultAsync. The Entra test signs in itself and queries Microsoft
 * Graph directly. _busyFlag, set during module installs, blocks both Escape and window closing.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNex.Core;
using ValsaNex.Features.Entra;
using ValsaNex.Features.Vault;
using static ValsaNex.Core.Lang;

namespace ValsaNex.Features.Wizard;

public sealed partial class SetupWizardWindow : Window
{
    // Navigation: in Kategorien gegliedert.
    private static readonly (string Cat, string[] Keys)[] NavCats =
        { ("Grundlagen", new[] { "ad", "winrm" }),
          ("Netzwerk und Firewalls", new[] { "switch", "unifi", "firewalls" }),
          ("Server und Rechenzentrum", new[] { "virt", "linux", "bmc", "storage", "veeamrest" }),
          ("Cloud-Dienste", new[] { "entra", "duo", "printix" }) };

    // Sophos-Firewall
    private async Task<(St, string)> TestSophosAsync()
    {
        var url = _soUrl.Text.Trim();
        if (url.Length == 0) return (St.Fail, "Bitte die Adresse der Sophos Firewall angeben.");
        var pw = _soPw.Password;
        var user = _soUser.Text.Trim();
        // The vault picker is consulted only when the password box is empty, so a typed password
        // always wins over a stored one.
        bool fromVault = pw.Length == 0 && await _soPick.PrepareAsync();
        // A typed user name is kept; only an empty one is filled from the picked vault entry.
        if (fromVault && user.Length == 0) user = _soPick.Selected?.User ?? "";
        var args = new JsonObject { ["url"] = url, ["user"] = user, ["ignoreCert"] = _soIgnore.IsChecked == true };
        // With an empty password no "password" key is added, so the engine receives only url, user
        // and the certificate flag.
        if (pw.Length > 0) args["password"] = pw;
        JsonNode? r;
        // On failure the picked vault entry is marked as not working and the exception is rethrown
        // to the caller. The finally step nulls the password in the request object whether or not
        // the call succeeded.
        try { r = await AppState.Engine.Call("sophosTest", args); }
        catch { if (fromVault) _soPick.MarkResult(false); throw; }
        finally { args["password"] = null; }
        _soPw.Clear();
        // The target is taken from the engine's reply, not from the text box, so the vault key
        // below matches what the engine reports.
        _soTested = J.S(r, "url", "");
        if (fromVault) _soPick.MarkResult(true);
        // The ternary binds after the ||, so saving is skipped in test mode, for vault-sourced
        // logins and when no password was typed. SaveToVaultAsync then also checks the save box.
        var save = J.B(_soInfo, "testMode") || fromVault || pw.Length == 0 ? "" :
            await SaveToVaultAsync(new VaultEntry { Key = VaultService.SophosKey(_soTested), Area = "Sophos Firewall", Target = _soTested, User = user, Password = pw }, _soPick.ReplaceKey);
        // Uses the reply's hostname if present, otherwise its host. A successful call always
        // yields St.Ok.
        return (St.Ok, F("{0}: {1}, {2} Firewall-Regel(n), {3} Schnittstelle(n)\nKennwort bleibt 15 Minuten in der Sitzung – „Verfügbares jetzt scannen“ braucht keine neue Eingabe.{4}",
            J.S(r, "hostname", "").Length > 0 ? J.S(r, "hostname", "") : J.S(r, "host", ""), J.S(r, "firmware", ""), J.S(r, "rules", ""), J.S(r, "interfaces", ""), save));
    }

    // Printix
    private async Task<(St, string)> TestPrintixAsync()
    {
        var sk = _ptSecret.Password;
        var cid = _ptClient.Text.Trim();
        bool fromVault = sk.Length == 0 && await _ptPick.PrepareAsync();
        if (fromVault && cid.Length == 0) cid = _ptPick.Selected?.User ?? "";
        // Unlike Sophos, the client ID is checked only after the vault fallback, so a picked entry
        // can supply it.
        if (cid.Length == 0) return (St.Fail, "Bitte die Client-ID der Printix-API-Anwendung angeben.");
        var args = new JsonObject { ["tenantId"] = _ptTenant.Text.Trim(), ["clientId"] = cid };
        if (sk.Length > 0) args["secret"] = sk;
        JsonNode? r;
        try { r = await AppState.Engine.Call("printixTest", args); }
        catch { if (fromVault) _ptPick.MarkResult(false); throw; }
        finally { args["secret"] = null; }
        _ptSecret.Clear();
        _ptTested = J.S(r, "tenantId", "");
        // An empty tenant box is filled with the tenant ID the engine reports; a typed tenant is
        // left unchanged.
        if (_ptTenant.Text.Trim().Length == 0) _ptTenant.Text = _ptTested;
        if (fromVault) _ptPick.MarkResult(true);

        var save = J.B(_ptInfo, "testMode") || fromVault || sk.Length == 0 ? "" :
            await SaveToVaultAsync(new VaultEntry { Key = VaultService.PrintixKey(_ptTested), Area = "Printix (Cloud Print API)", Target = _ptTested, User = cid, Password = sk }, _ptPick.ReplaceKey);
        var ok = J.A(r, "permissions").Where(p => J.B(p, "ok")).Select(p => J.S(p, "area")).ToList();
        // Areas starting with "Workstations" are left out of the failure list. For example, Queues
        // ok plus Workstations not ok gives ok = [Queues], fail = [] and St.Ok, and Workstations
        // appears in neither list.
        var fail = J.A(r, "permissions").Where(p => !J.B(p, "ok") && !J.S(p, "area").StartsWith("Workstations")).Select(p => J.S(p, "area")).ToList();
        // Any other unreadable area turns the result into St.Warn. The tenant name falls back to
        // the tested tenant ID.
        return (fail.Count > 0 ? St.Warn : St.Ok,
            F("{0}: {1} Warteschlange(n), {2} Benutzer\nLesbar: {3}{4}\nDas Client Secret bleibt 15 Minuten in der Sitzung – „Verfügbares jetzt scannen“ braucht keine neue Eingabe.{5}",
                J.S(r, "tenantName", "").Length > 0 ? J.S(r, "tenantName", "") : _ptTested,
                J.S(r, "queues", ""), J.S(r, "users", ""), string.Join(", ", ok),
                fail.Count > 0 ? F("\nNicht lesbar: {0}", string.Join(", ", fail)) : "", save));
    }

    // Cisco Duo
    private async Task<(St, string)> TestDuoAsync()
    {
        var host = _duHost.Text.Trim();
        if (host.Length == 0) return (St.Fail, "Bitte den API-Hostname der Admin-API-Anwendung angeben.");
        var sk = _duSkey.Password;
        var ikey = _duIkey.Text.Trim();
        bool fromVault = sk.Length == 0 && await _duPick.PrepareAsync();
        // The integration key is not required here; an empty box stays empty unless the vault
        // entry supplies a user.
        if (fromVault && ikey.Length == 0) ikey = _duPick.Selected?.User ?? "";
        var args = new JsonObject { ["apiHost"] = host, ["ikey"] = ikey };
        if (sk.Length > 0) args["skey"] = sk;
        JsonNode? r;
        try { r = await AppState.Engine.Call("duoTest", args); }
        catch { if (fromVault) _duPick.MarkResult(false); throw; }
        finally { args["skey"] = null; }
        _duSkey.Clear();
        _duTested = J.S(r, "apiHost", "");
        if (fromVault) _duPick.MarkResult(true);

        var save = J.B(_duInfo, "testMode") || fromVault || sk.Length == 0 ? "" :
            await SaveToVaultAsync(new VaultEntry { Key = VaultService.DuoKey(_duTested), Area = "Cisco Duo (Admin API)", Target = _duTested, User = ikey, Password = sk }, _duPick.ReplaceKey);
        var ok = J.A(r, "permissions").Where(p => J.B(p, "ok")).Select(p => J.S(p, "area")).ToList();
        // Read permissions that are missing are listed but do not change the status.
        var fail = J.A(r, "permissions").Where(p => !J.B(p, "ok")).Select(p => J.S(p, "area")).ToList();
        var writes = J.Strings(r, "writePermissions").ToList();
        // Only write permissions cause St.Warn. A fully readable account that also has write
        // rights still warns and asks for them to be removed.
        return (writes.Count > 0 ? St.Warn : St.Ok,
            F("{0}: {1} Benutzer, {2} Anwendung(en)\nLesbar: {3}{4}{5}\nDer geheime Schlüssel bleibt 15 Minuten in der Sitzung – „Verfügbares jetzt scannen“ braucht keine neue Eingabe.{6}",
                J.S(r, "account", "").Length > 0 ? J.S(r, "account", "") : J.S(r, "apiHost", ""),
                J.S(r, "users", ""), J.S(r, "integrations", ""), string.Join(", ", ok),
                fail.Count > 0 ? F("\nNicht freigegeben: {0}", string.Join(", ", fail)) : "",
                writes.Count > 0 ? F("\nAchtung: die Admin-API-Anwendung hat Schreibrechte ({0}) – bitte entziehen.", string.Join(", ", writes)) : "", save));
    }

    // Cisco Security Cloud Control
    private async Task<(St, string)> TestSccAsync()
    {
        var url = _scUrl.Text.Trim();
        if (url.Length == 0) return (St.Fail, "Bitte die Adresse angeben (SCC-API der Region oder cdFMC-Hostname).");
        var token = _scToken.Password;
        bool fromVault = token.Length == 0 && await _scPick.PrepareAsync();
        JsonNode? r;
        // The token is sent even when empty, and the request object is not cleared afterwards,
        // unlike the other tests.
        try { r = await AppState.Engine.Call("sccTest", new JsonObject { ["url"] = url, ["token"] = token }); }
        catch { if (fromVault) _scPick.MarkResult(false); throw; }
        _scToken.Clear();
        // The tested URL comes from the reply's nested "console" object; a missing object gives an
        // empty string.
        _scTested = J.S(r?["console"], "url", "");
        if (fromVault) _scPick.MarkResult(true);

        // The saving condition has no empty-token check of its own; SaveToVaultAsync returns ""
        // for an empty password.
        var save = J.B(_scInfo, "testMode") || fromVault ? "" :
            await SaveToVaultAsync(new VaultEntry { Key = VaultService.SccKey(_scTested), Area = "Cisco Security Cloud", Target = _scTested, User = "API-Token", Password = token }, _scPick.ReplaceKey);

        // gefundene Domänen anbieten – wie in den Einstellungen gemerkt, sonst alle
        var domains = J.A(r, "domains").ToList();
        // The checkbox list is rebuilt from scratch on every successful test.
        _scDoms.Children.Clear();
        var remScu = Remembered.SccDomains(_scInfo, _scTested);
        // If none of the found domains were remembered, all boxes are checked; otherwise only the
        // remembered ones are. For example, found A, B, C with remembered {B, X} checks only B,
        // while remembered {X} checks all three.
        bool scRem = domains.Any(d => remScu.Contains(J.S(d, "uuid")));
        foreach (var d in domains)
        {
            var dev = J.S(d, "devices");
            // Each box carries the domain UUID in Tag. An empty device count is shown as "?".
            _scDoms.Children.Add(new CheckBox
            {
                Content = F("{0}  ({1} Gerät(e))", J.S(d, "name"), dev.Length > 0 ? dev : "?"),
                Tag = J.S(d, "uuid"),
                IsChecked = !scRem || remScu.Contains(J.S(d, "uuid")),
                Margin = new Thickness(0, 2, 0, 2)
            });
        }
        StepOf("scc").View = null; // neu bauen, damit die Domänenliste am Schritt hängt
        Dispatcher.BeginInvoke(() => RebuildIf("scc"));
        // The total uses J.I on the same "devices" field that the labels show as text.
        var geraete = domains.Sum(d => J.I(d, "devices"));
        // The summary names at most the first six domains.
        var info = F("cdFMC über {0}: {1} Domäne(n), {2} Gerät(e) – {3}", _scTested, domains.Count, geraete,
            string.Join(", ", domains.Take(6).Select(d => J.S(d, "name"))));
        // With no domains the result is St.Warn and the vault message is dropped, although the
        // save above has already run.
        return domains.Count == 0
            ? (St.Warn, F("{0}\nKeine Domäne sichtbar – Rolle des API-Benutzers prüfen.", info))
            : (St.Ok, F("{0}\nToken bleibt 15 Minuten in der Sitzung – „Verfügbares jetzt scannen“ braucht keine neue Eingabe.{1}", info, save));
    }

    /// <summary>Legt den Zugang im Tresor ab, wenn das Speichern gewählt ist. Rückgabe: kurze
    /// Statusmeldung für die Ergebnisanzeige, auch bei Abbruch.</summary>
    private async Task<string> SaveToVaultAsync(VaultEntry e, string? replaceKey = null)
    {
        // Returns "" when the save box is not checked or the secret is empty. Every non-empty
        // message starts with a line break so callers can append it to their result text.
        if (_save.IsChecked != true || string.IsNullOrEmpty(e.Password)) return "";
        try { return await VaultService.SaveAsync(this, e, replaceKey) ? T("\n✓ Im Tresor gespeichert.") : T("\nNicht im Tresor gespeichert (abgebrochen)."); }
        catch (Exception ex) { return F("\nTresor: {0}", ex.Message); }
    }

    // Microsoft Entra / Intune
    private async Task LoadEntraAppAsync()
    {
        // A reply that is not a JSON object also leaves _enAppInfo null. A failed call is logged,
        // not shown, and treated as "no own app".
        try { _enAppInfo = await AppState.Engine.Call("entraAppGet", null) as JsonObject; }
        catch (Exception ex) { Log.Write("Entra-App lesen: " + ex.Message); _enAppInfo = null; }
        // Needs both app info and a true "exists" flag.
        var own = _enAppInfo != null && J.B(_enAppInfo, "exists");
        _enApp.Text = own ? F("Eigene App eingerichtet: {0}\nApp-ID {1} · Tenant {2}", J.S(_enAppInfo!, "displayName"),
                J.S(_enAppInfo!, "appId"), J.S(_enAppInfo!, "tenantName").Length > 0 ? J.S(_enAppInfo!, "tenantName") : J.S(_enAppInfo!, "tenantId"))
            : T("Keine eigene App – Anmeldung über „Microsoft Graph Command Line Tools“ (Grundumfang). Empfohlen: „App einrichten …“ (einmalig, Administrator per Device Code).");
        _enSetup.Content = own ? T("Neu einrichten …") : T("App einrichten …");
        _enDelete.IsEnabled = own;
        // The tenant box is filled only when empty, preferring the tenant name over the tenant ID.
        if (own && _enTenant.Text.Trim().Length == 0)
            _enTenant.Text = J.S(_enAppInfo!, "tenantName").Length > 0 ? J.S(_enAppInfo!, "tenantName") : J.S(_enAppInfo!, "tenantId");
    }

    private async Task<(St, string)> TestEntraAsync()
    {
        var own = _enAppInfo != null && J.B(_enAppInfo, "exists");
        // With an own app its stored tenant ID is used and the text box is ignored.
        var tenant = own ? J.S(_enAppInfo!, "tenantId") : _enTenant.Text.Trim();
        var ownerH = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Shows the device code, URL and local expiry time on the UI thread. The returned Task
        // lets the sign-in wait until the box is shown.
        Func<EntraAuth.DeviceCodeInfo, Task> callout = dc => Dispatcher.InvokeAsync(() =>
            ShowBox(St.Warn, F("Device Code: auf {0} den Code {1} eingeben (gültig bis {2:HH:mm}).", dc.Url, dc.UserCode, dc.ExpiresOn.ToLocalTime()))).Task;
        // One ten-minute limit covers sign-in and the Graph request together; the source is
        // disposed in the finally block.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        EntraAuth.Result r;
        try
        {
            // An own app passes its app ID and the default scope; otherwise no client ID is passed
            // and ScopeUris(false) supplies the scopes. The device-code checkbox selects that
            // flow, and status text is shown synchronously on the UI thread.
            r = await EntraAuth.SignInAsync(ownerH, tenant,
                own ? J.S(_enAppInfo!, "appId") : null,
                own ? EntraAuth.DefaultScope : EntraAuth.ScopeUris(false),
                _enDevice.IsChecked == true, callout, s => Dispatcher.Invoke(() => ShowBox(St.Warn, s)), cts.Token);
            var token = r.Token;
            // The 30-second client timeout applies on top of the shared cancellation token.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                "https://graph.microsoft.com/v1.0/organization?$select=displayName,onPremisesSyncEnabled,onPremisesLastSyncDateTime");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await http.SendAsync(req, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            // Sign-in succeeded at this point, so the failure text names the signed-in account and
            // the HTTP status code.
            if (!resp.IsSuccessStatusCode)
                return (St.Fail, F("Angemeldet als {0}, aber Lesen fehlgeschlagen ({1}) – Rolle „Globaler Leser“ bzw. Zustimmung prüfen.", r.Account, (int)resp.StatusCode));
            // Graph returns the organization in a "value" array; only its first element is read,
            // and a missing array gives empty text.
            var org = System.Text.Json.Nodes.JsonNode.Parse(body)?["value"] as System.Text.Json.Nodes.JsonArray;
            var first = org?.FirstOrDefault();
            var name = J.S(first, "displayName");
            // Sync details are added only when on-premises sync is reported as enabled.
            var sync = J.B(first, "onPremisesSyncEnabled")
                ? F(", Synchronisation aktiv (zuletzt {0})", J.S(first, "onPremisesLastSyncDateTime")) : "";
            // No catch here: sign-in errors, timeouts and cancellation propagate to the caller.
            return (St.Ok, $"Tenant „{name}“ lesbar als {r.Account}{(own ? T(" über die eigene App") : T(" (Grundumfang ohne eigene App)"))}{sync}.");
        }
        finally { cts.Dispose(); }
    }

    private async Task InstallAsync(string module)
    {
        // Any module name other than "Posh-SSH" gets the PowerCLI prompt.
        var what = module == "Posh-SSH"
            ? T("Posh-SSH aus der PowerShell Gallery für den aktuellen Benutzer installieren?\n\nInstall-Module Posh-SSH -Scope CurrentUser (Internetzugang nötig).")
            : T("VMware PowerCLI aus der PowerShell Gallery für den aktuellen Benutzer installieren?\n\nInstall-Module VMware.PowerCLI -Scope CurrentUser (ca. 100–200 MB, Internetzugang nötig).");
        // Declining returns before anything is set busy or reloaded.
        if (MessageBox.Show(this, what, T("Modul installieren"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // _busyFlag stops Escape and window closing until the finally block clears it.
        _busyFlag = true; SetBusy(true);
        try
        {
            // The module name is sent as given, so the PowerCLI button sends "PowerCLI".
            var r = await AppState.Engine.Call("installModule", new { module });
            // Failures reported by the engine and thrown exceptions both end in a warning box,
            // never in a thrown error.
            if (!J.B(r, "installed")) MessageBox.Show(this, J.S(r, "message"), "Installation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Installation", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { _busyFlag = false; SetBusy(false); }
        // Info is reloaded and the view rebuilt after every confirmed attempt, successful or not.
        await LoadInfoAsync(rebuild: true);
    }

    private void OnBusyTick(object? s, EventArgs e) => ShowBusyText();
    private void OnBack(object? s, RoutedEventArgs e) => Go(_i - 1);
    private void OnSkip(object? s, RoutedEventArgs e)
    {
        var st = _steps[_i];
        // Only steps still open become skipped; a tested step keeps its state and result.
        if (st.State == St.Open) { st.State = St.Skipped; st.Result = T("übersprungen"); }
        UpdateNav();
        Go(_i + 1);
    }
    private async void OnTest(object? s, RoutedEventArgs e) => await RunTestAsync(_steps[_i]);
    private async void OnNext(object? s, RoutedEventArgs e) => await NextAsync();

    /// <summary>„Verfügbares jetzt scannen“: den Assistenten abschließen und sofort scannen.</summary>
    private void OnScanNow(object? s, RoutedEventArgs e)
    {
        // In single-step mode SingleReady runs before the dialog is closed.
        if (_single >= 0) SingleReady();
        ScanNow = true;
        // Setting DialogResult closes the window when it was shown with ShowDialog; the caller can
        // then read ScanNow.
        DialogResult = true;
    }

    private async void OnInstallPoshSsh(object? s, RoutedEventArgs e) => await InstallAsync("Posh-SSH");
    private async void OnInstallPowerCli(object? s, RoutedEventArgs e) => await InstallAsync("PowerCLI");

    private async void OnSetupEntraApp(object? s, RoutedEventArgs e)
    {
        // The setup flow is not awaited, and the app info is reloaded after it returns.
        EntraScanWindow.SetupAppFlow(this, _enTenant.Text.Trim());
        await LoadEntraAppAsync();
    }
    private async void OnDeleteEntraApp(object? s, RoutedEventArgs e)
    {
        // Without loaded app info, or when the delete flow reports false, nothing is reloaded.
        if (_enAppInfo == null || !await EntraScanWindow.DeleteAppFlowAsync(this, _enAppInfo)) return;
        await LoadEntraAppAsync();
    }

    /// <summary>
    /// While single sign-on is checked, the user and password boxes are disabled.
    /// </summary>
    private void OnAdSsoChanged(object? s, RoutedEventArgs e) { _adUser.IsEnabled = _adPw.IsEnabled = _adSso.IsChecked != true; }

    private void OnKeyDown(object? s, KeyEventArgs e) { if (e.Key == Key.Escape && !_busyFlag) Close(); }

    /// <summary>
    /// Entra app info is loaded only in overview mode, before the general info load.
    /// </summary>
    private async void OnLoaded(object? s, RoutedEventArgs e) { if (_overview) await LoadEntraAppAsync(); await LoadInfoAsync(rebuild: true); }

    /// <summary>
    /// Closing is refused while a module installation is running.
    /// </summary>
    private void OnClosing(object? s, System.ComponentModel.CancelEventArgs e) { if (_busyFlag) e.Cancel = true; }
}
