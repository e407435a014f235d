/*
 * Fills and checks the wizard's server steps: Linux, Veeam, server hardware (BMC), Duo, Printix
 * and Sophos. Each Load…InfoAsync method awaits one "…ScanInfo" engine call and caches the result
 * in that step's info field. It fills only input fields that are still empty, so text the user has
 * typed survives a reload, and then rebuilds the step's page. The Build… methods start the load
 * without awaiting it while the cached info is null, so the page first shows empty fields and is
 * filled in later. The Test… methods check the input, call the engine and return a status with a
 * message for the wizard.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Linux;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Wizard;

public sealed partial class SetupWizardWindow : Window
{
    /// <summary>Linux-Seite mit den gespeicherten Einstellungen füllen.</summary>
    private async Task LoadLinuxInfoAsync()
    {
        // If the call throws, the assignment never happens and the method returns before touching
        // any control, so _lxInfo keeps its earlier value. A reply that is not a JsonObject
        // becomes null through the as cast.
        try { _lxInfo = await AppState.Engine.Call("linuxScanInfo", null) as JsonObject; }
        catch (Exception ex) { Log.Write("Linux-Einstellungen: " + ex.Message); return; }
        var s = _lxInfo?["settings"];
        // Targets are loaded only while the editor has none, so a later reload never replaces
        // targets the user has entered or edited.
        if (!_lxTargets.HasAny)
        {
            var hosts = J.A(s, "targets").ToList();
            // In test mode with no saved targets, Take(1) puts just the first test host into the
            // editor, as an object with only a "host" key.
            if (hosts.Count == 0 && J.B(_lxInfo, "testMode"))
                hosts = J.Strings(_lxInfo, "testHosts").Take(1).Select(h => (JsonNode?)new JsonObject { ["host"] = h }).ToList();
            _lxTargets.Load(hosts);
        }
        _lxTargets.Info = _lxInfo;
        // The saved defaultUser is used only if it is non-empty, with "healthcheck" as the
        // fallback, and only when the user field is still blank.
        if (_lxUser.Text.Length == 0) _lxUser.Text = J.S(s, "defaultUser") is { Length: > 0 } u ? u : "healthcheck";
        if (J.S(s, "keyKey").Length > 0) _lxPick.SelectKey(J.S(s, "keyKey"));
        // The load can finish while the Linux step is already on screen, so that step's cached
        // View is cleared and Go is called again for the same index.
        if (_steps[_i].Key == "linux") { _steps[_i].View = null; Go(_i); }
    }

    /// <summary>Linux-Einstellungen speichern und den ersten Server testen.</summary>
    private async Task<(St, string)> TestLinuxAsync()
    {
        List<string> errors;
        // The checks run in a fixed order: target errors first, then an empty target list, then
        // the user name, then the key. The first failure ends the test with St.Fail and its
        // message.
        JsonArray targets = _lxTargets.ToTargets(out errors);
        if (errors.Count > 0) return (St.Fail, string.Join("\n", errors));
        if (targets.Count == 0) return (St.Fail, "Bitte mindestens einen Linux-Server eintragen.");
        string user = _lxUser.Text.Trim();
        string userError = LinuxCommands.UserError(user);
        if (userError is not null) return (St.Fail, userError);
        VaultEntry? key = _lxPick.Selected;
        // A missing key is accepted only when the engine reports testMode.
        if (key is null && !J.B(_lxInfo, "testMode"))
            return (St.Fail, "Bitte zuerst über „Linux-Zugang einrichten …“ einen Schlüssel erzeugen und auf dem Server eintragen.");

        // Einstellungen vor dem Test speichern.
        JsonObject save = new() { ["targets"] = targets, ["defaultUser"] = user };
        // The selected key goes into the vault before the settings that refer to it by keyKey are
        // saved. In test mode without a key, no keyKey is written.
        if (key is not null) { save["keyKey"] = key.Key; await VaultService.PushAsync(key); }
        await _lxTargets.PushKeysAsync();
        // Settings are saved before the connection test, so they stay stored even if linuxTest
        // then throws.
        await AppState.Engine.Call("linuxSaveSettings", save);

        // Only the first target is tested. The rest are saved without a test, and the final
        // message reports how many were saved.
        JsonNode? first = targets[0];
        // A user set on the target takes the place of the default user from the user field.
        string u = J.S(first, "user", user);
        string kk = LinuxKeys.Resolve(J.S(first, "key"), J.S(first, "host"), key?.Key ?? "linuxkey").Item2;
        // The port falls back to 22 when the target does not give one. The key passed is the name
        // returned by LinuxKeys.Resolve, which falls back to "linuxkey" when no vault key is
        // selected.
        JsonNode? r = await AppState.Engine.Call("linuxTest", new JsonObject { ["host"] = J.S(first, "host"), ["port"] = J.I(first, "port", 22), ["user"] = u, ["keyKey"] = kk });
        // The key is marked as deployed under user@host, using the host that linuxTest returned
        // rather than the host that was typed.
        LinuxKeys.MarkDeployed(kk, $"{u}@{J.S(r, "host")}");
        return (St.Ok, Lang.F("{0}@{1}: {2} · Kernel {3}\nHostschlüssel {4} {5} ({6}) · {7} Linux-Server im Bestand gespeichert.",
            u, J.S(r, "host"), J.S(r, "os"), J.S(r, "kernel"), J.S(r, "hostKeyType"), J.S(r, "fingerprint"), J.S(r, "hostKeyStatus"), targets.Count));
    }

    private FrameworkElement BuildVeeam()
    {
        var panel = new StackPanel();
        // A failed load leaves _vrInfo null, so every later build of this page starts a new load.
        if (_vrInfo is null) _ = LoadVeeamInfoAsync();
        panel.Children.Add(Field(Lang.T("Backup-Server bzw. Appliance (REST-Port, Standard 9419 – z. B. vbr01.firma.local oder 192.0.2.10:9419)"), _vrUrl, 12));
        panel.Children.Add(Free(_vrPick));
        panel.Children.Add(Pair(Lang.T("Benutzer (eigenes Konto, Service account)"), _vrUser, Lang.T("Kennwort"), _vrPick.SecretField));
        // The vault note shows only after the info has loaded. Each stored vault URL, prefixed
        // with "veeam:", is compared case-insensitively with VaultService.VeeamKey of the typed
        // address.
        bool saved = _vrInfo is not null && J.Strings(_vrInfo, "vaultUrls").Any(v => string.Equals("veeam:" + v, VaultService.VeeamKey(_vrUrl.Text), StringComparison.OrdinalIgnoreCase));
        panel.Children.Add(SessionNote(_vrNote, _vrPick, saved ? Lang.T("✓  Zugang für diese Adresse ist aus dem Tresor für diese Sitzung bekannt – zum erneuten Testen Feld leer lassen.") : ""));
        panel.Children.Add(Free(_vrIgnore));
        Button help = Scan.ScanUi.HelpButton("Veeam-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (Konto, Rolle, MFA, Port, Zertifikat)"));
        help.HorizontalAlignment = HorizontalAlignment.Left; help.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(help);
        panel.Children.Add(new TextBlock { Text = Lang.T("Benötigt: ein eigenes Konto mit Rolle in Veeam (Users and Roles) und HTTPS zum Port 9419. Veeam kennt für die REST-API keine reine Leserolle – „Backup Viewer“ liest Jobs, Sitzungen und Repositories, Lizenz/Konfigurationssicherung/Sicherheitsanalyse nur „Backup Administrator“. Das Tool sendet trotzdem nur GET-Anfragen. Konto als „Service account“ markieren, sonst blockiert MFA die Anmeldung. Rohantworten für den Test: im Scan-Center unter Veeam → „Einstellungen …“."), Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        return panel;
    }

    /// <summary>
    /// Fills the address list from the saved servers. The first server's URL, user and certificate
    /// flag are copied in only if the address field is empty.
    /// </summary>
    private async Task LoadVeeamInfoAsync()
    {
        try { _vrInfo = await AppState.Engine.Call("veeamRestScanInfo", null) as JsonObject; }
        catch (Exception ex) { Log.Write("Veeam-Einstellungen: " + ex.Message); return; }
        // The list is cleared first so that repeated loads do not add duplicate entries.
        _vrUrl.Items.Clear();
        foreach (var c in J.A(_vrInfo?["settings"], "servers")) _vrUrl.Items.Add(J.S(c, "url"));
        JsonNode? first = J.A(_vrInfo?["settings"], "servers").FirstOrDefault();
        if (_vrUrl.Text.Length == 0 && first is not null) { _vrUrl.Text = J.S(first, "url"); _vrUser.Text = J.S(first, "user"); _vrIgnore.IsChecked = J.B(first, "ignoreCert"); }
        // In test mode, the first test host is used if neither the user nor the saved settings
        // gave an address.
        if (_vrUrl.Text.Length == 0 && J.B(_vrInfo, "testMode")) _vrUrl.Text = J.Strings(_vrInfo, "testHosts").FirstOrDefault() ?? "";
        // Rebuilds the Veeam page so that the saved-access note and the loaded values appear.
        RebuildIf("veeamrest");
    }

    private async Task<(St, string)> TestVeeamAsync()
    {
        string url = _vrUrl.Text.Trim();
        if (url.Length == 0) return (St.Fail, "Bitte die Adresse des Veeam-Backup-Servers angeben.");
        string typed = _vrPw.Password;
        string user = _vrUser.Text.Trim();
        // A typed password always wins. The vault is used only when the password box is empty and
        // PrepareAsync returns true.
        bool fromVault = typed.Length == 0 && await _vrPick.PrepareAsync();   // Kennwort aus dem Tresor
        // The user from the vault entry is used only if the user field is blank.
        if (fromVault && user.Length == 0) user = _vrPick.Selected?.User ?? "";   // Benutzer aus dem Tresor-Eintrag
        JsonObject args = new() { ["url"] = url, ["user"] = user, ["ignoreCert"] = _vrIgnore.IsChecked == true };
        // The "password" key is set only for a typed password. For a vault login, args carries
        // only url, user and ignoreCert.
        if (typed.Length > 0) args["password"] = typed;
        JsonNode? r;
        // On failure, a vault login is marked as failed and the exception is rethrown to the
        // caller. The finally block clears the password from args whether the call succeeds or
        // fails.
        try { r = await AppState.Engine.Call("veeamRestTest", args); }
        catch { if (fromVault) _vrPick.MarkResult(false); throw; }   // Fehlschlag nicht als „geprüft“ verbuchen
        finally { args["password"] = null; }
        // The password box is cleared only after a successful test, so after a failure the typed
        // password stays in the box.
        _vrPw.Clear();
        // The address returned by the engine, not the typed one, becomes the vault key and target
        // of any saved entry.
        _vrTested = J.S(r, "url");
        if (fromVault) _vrPick.MarkResult(true);
        // Nur ein neu eingegebenes Kennwort wird im Tresor gespeichert, im Testmodus nie.
        string saveNote = J.B(_vrInfo, "testMode") || fromVault || typed.Length == 0 ? "" : await SaveToVaultAsync(new VaultEntry { Key = VaultService.VeeamKey(_vrTested), Area = "Veeam Backup (REST)", Target = _vrTested, User = user, Password = typed, IgnoreCert = _vrIgnore.IsChecked == true }, _vrPick.ReplaceKey);
        // Each area the engine reports as not ok is listed as "area (reason)". One such entry is
        // enough to turn the result into St.Warn.
        List<string> denied = J.A(r, "areas").Where(a => !J.B(a, "ok")).Select(a => J.S(a, "area") + " (" + J.S(a, "reason") + ")").ToList();
        // The heading shows the server name, or the host when no name was returned. It adds the
        // build if one was readable and a job count only when the reply has a "jobs" node.
        string head = $"{(J.S(r, "name").Length > 0 ? J.S(r, "name") : J.S(r, "host"))}: {(J.S(r, "build").Length > 0 ? "Veeam B&R " + J.S(r, "build") : Lang.T("Build nicht lesbar"))}, REST-API {J.S(r, "apiVersion")}{(r?["jobs"] is not null ? ", " + J.S(r, "jobs") + " Job(s)" : "")}";
        // The certificate note and its fingerprint appear only when the reply sets newPin.
        string pin = J.B(r, "newPin") ? Lang.F("\nZertifikat gemerkt (SHA-256 {0}) – bitte mit der Appliance vergleichen.", J.S(r, "fingerprint")) : "";
        return (denied.Count > 0 ? St.Warn : St.Ok,
            Lang.F("{0}\nKennwort bleibt 15 Minuten in der Sitzung – „Verfügbares jetzt scannen“ braucht keine neue Eingabe.{1}",
                head + (denied.Count > 0 ? Lang.F("\nMit dieser Rolle nicht lesbar: {0}", string.Join(", ", denied)) : "") + pin, saveNote));
    }

    // ---------------------------------------------------------- Server-Hardware (BMC)
    private FrameworkElement BuildBmc()
    {
        var deck = new StackPanel();
        // _bmcLoading stops a rebuild during a running load from starting a second one.
        if (_bmcInfo is null && !_bmcLoading) _ = LoadBmcInfoAsync();
        deck.Children.Add(Free(_bmc));
        Button help = Scan.ScanUi.HelpButton("BMC-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (Leserolle je Hersteller, Netz, Zertifikat)"));
        help.HorizontalAlignment = HorizontalAlignment.Left; help.Margin = new Thickness(0, 6, 0, 0);
        deck.Children.Add(help);
        deck.Children.Add(new TextBlock { Text = Lang.T("Benötigt: je BMC ein eigenes Konto mit Rolle „ReadOnly“ (iLO: nur Recht „Login“, iDRAC: „Read Only“, Cisco IMC: „read-only“) und HTTPS (443) ins Verwaltungsnetz. Der Scan ordnet jeden BMC über Seriennummer, MAC oder Hostname dem Server zu. Rohantworten für den Test: im Scan-Center unter Server-Hardware → „Einstellungen …“."), Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        return deck;
    }

    private async Task LoadBmcInfoAsync()
    {
        // The flag is set before the first await. The finally block clears it again even when the
        // call fails.
        _bmcLoading = true;
        try
        {
            _bmcInfo = await AppState.Engine.Call("bmcScanInfo", null) as JsonObject;
            _bmc.Load(_bmcInfo);
        }
        catch (Exception ex) { Log.Write("BMC-Einstellungen: " + ex.Message); }
        finally { _bmcLoading = false; }
        // Unlike the other loaders, this one rebuilds its pages even after a failed load. The
        // summary page is rebuilt as well.
        RebuildIf("bmc");
        RebuildIf("summary");
    }

    /// <summary>BMC-Zugänge über das Einrichtungsfeld testen.</summary>
    private async Task<(St, string)> TestBmcAsync()
    {
        // Before testing, the BMC info is loaded and awaited if it is still missing.
        if (_bmcInfo is null) await LoadBmcInfoAsync();
        (bool ok, bool partial, string why) = await _bmc.TestAsync();
        // Maps the panel's result to a status: not ok gives St.Fail, a partial success gives
        // St.Warn, and anything else gives St.Ok.
        return (!ok ? St.Fail : partial ? St.Warn : St.Ok, why);
    }

    // --------------------------------------------------------------- Duo
    private FrameworkElement BuildDuo()
    {
        var panel = new StackPanel();
        if (_duInfo is null) _ = LoadDuoInfoAsync();
        panel.Children.Add(Pair("API-Hostname (api-….duosecurity.com)", _duHost, Lang.T("Integrationsschlüssel (ikey, beginnt mit DI)"), _duIkey));
        panel.Children.Add(Free(_duPick));
        panel.Children.Add(Field(Lang.T("Geheimer Schlüssel (skey) – wird nur im Tresor gespeichert"), _duPick.SecretField, 12));
        // The vault note shows only after the info has loaded. Each stored host, prefixed with
        // "duo:", is compared case-insensitively with VaultService.DuoKey of the typed API host.
        bool saved = _duInfo is not null && J.Strings(_duInfo, "vaultHosts").Any(v => string.Equals("duo:" + v, VaultService.DuoKey(_duHost.Text), StringComparison.OrdinalIgnoreCase));
        panel.Children.Add(SessionNote(_duNote, _duPick, saved ? Lang.T("✓  Zugang für dieses Konto ist aus dem Tresor für diese Sitzung bekannt – zum erneuten Testen Feld leer lassen.") : ""));
        Button help = Scan.ScanUi.HelpButton("Duo-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (Admin-API-Anwendung mit Leserechten)"));
        help.HorizontalAlignment = HorizontalAlignment.Left; help.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(help);
        panel.Children.Add(new TextBlock { Text = Lang.T("Benötigt: im Duo Admin Panel unter Applications eine Anwendung „Admin API“ mit den Rechten Grant read information, Grant read log, Grant resource – Read und Grant administrators – Read (keine Schreibrechte). Der Test zeigt das Konto und welche Bereiche tatsächlich freigegeben sind. Gelesen werden Benutzer, Geräte, Anwendungen, Richtlinien, Administratoren und Protokolle; Bypass-Codes und Schlüssel nie."), Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        return panel;
    }

    /// <summary>
    /// Only the API host and ikey are prefilled from the first saved tenant. The secret key has no
    /// plain field here and is entered through the vault picker's secret field.
    /// </summary>
    private async Task LoadDuoInfoAsync()
    {
        try { _duInfo = await AppState.Engine.Call("duoScanInfo", null) as JsonObject; }
        catch (Exception ex) { Log.Write("Duo-Einstellungen: " + ex.Message); return; }
        _duHost.Items.Clear();
        foreach (var c in J.A(_duInfo?["settings"], "tenants")) _duHost.Items.Add(J.S(c, "apiHost"));
        JsonNode? first = J.A(_duInfo?["settings"], "tenants").FirstOrDefault();
        if (_duHost.Text.Length == 0 && first is not null) { _duHost.Text = J.S(first, "apiHost"); _duIkey.Text = J.S(first, "ikey"); }
        // In test mode, the first test host is used only when the API host is still empty.
        if (_duHost.Text.Length == 0 && J.B(_duInfo, "testMode")) _duHost.Text = J.Strings(_duInfo, "testHosts").FirstOrDefault() ?? "";
        RebuildIf("duo");
    }

    // ------------------------------------------------------ Printix Cloud
    private FrameworkElement BuildPrintix()
    {
        var panel = new StackPanel();
        if (_ptInfo is null) _ = LoadPrintixInfoAsync();
        // The tenant ID may be left empty, as the field label says.
        panel.Children.Add(Pair(Lang.T("Tenant-ID (leer = aus der Anwendung ermitteln)"), _ptTenant, Lang.T("Client-ID der API-Anwendung"), _ptClient));
        panel.Children.Add(Free(_ptPick));
        panel.Children.Add(Field(Lang.T("Client Secret – wird nur im Tresor gespeichert"), _ptPick.SecretField, 12));
        // Each stored tenant, prefixed with "printix:", is compared case-insensitively with
        // VaultService.PrintixKey of the typed tenant.
        bool saved = _ptInfo is not null && J.Strings(_ptInfo, "vaultTenants").Any(v => string.Equals("printix:" + v, VaultService.PrintixKey(_ptTenant.Text, false), StringComparison.OrdinalIgnoreCase));
        panel.Children.Add(SessionNote(_ptNote, _ptPick, saved ? Lang.T("✓  Zugang für diesen Tenant ist aus dem Tresor für diese Sitzung bekannt – zum erneuten Testen Feld leer lassen.") : ""));
        Button help = Scan.ScanUi.HelpButton("Printix-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (API-Anwendung im Printix Administrator)"));
        help.HorizontalAlignment = HorizontalAlignment.Left; help.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(help);
        panel.Children.Add(new TextBlock { Text = Lang.T("Benötigt: im Printix Administrator unter Anwendungen → Hinzufügen eine Anwendung der Art „Cloud Print API“ (Client-ID, Client Secret, Tenant-ID). Printix kennt keine reine Leserolle – das Tool sendet nach der Anmeldung trotzdem nur GET. Gelesen werden Drucker und Warteschlangen, Netzwerke, SNMP, Benutzer, Gruppen und eine Auftragsstatistik ohne Dokumentnamen. Workstations optional im Printix-Dialog (eigene Anwendung „Workstation monitoring“)."), Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        return panel;
    }

    private async Task LoadPrintixInfoAsync()
    {
        try { _ptInfo = await AppState.Engine.Call("printixScanInfo", null) as JsonObject; }
        catch (Exception ex) { Log.Write("Printix-Einstellungen: " + ex.Message); return; }
        _ptTenant.Items.Clear();
        foreach (var t in J.A(_ptInfo?["settings"], "tenants")) _ptTenant.Items.Add(J.S(t, "tenantId"));
        JsonNode? first = J.A(_ptInfo?["settings"], "tenants").FirstOrDefault();
        // The tenant and client ID are copied from the first saved tenant only while the tenant
        // field is empty.
        if (_ptTenant.Text.Length == 0 && first is not null) { _ptTenant.Text = J.S(first, "tenantId"); _ptClient.Text = J.S(first, "clientId"); }
        if (_ptTenant.Text.Length == 0 && J.B(_ptInfo, "testMode"))
        {
            // In test mode, the tenant and client ID come from the first entry in "testTenants",
            // so both fields are filled together.
            JsonNode? t = J.A(_ptInfo, "testTenants").FirstOrDefault();              // Testrechner: ein Tenant zur Prüfung vorbelegen
            _ptTenant.Text = J.S(t, "tenantId"); _ptClient.Text = J.S(t, "clientId");
        }
        RebuildIf("printix");
    }

    /// <summary>Sophos-Konsolen aus den gespeicherten Einstellungen laden.</summary>
    private async Task LoadSophosInfoAsync()
    {
        // Follows the same pattern as the Veeam loader, using the "consoles" list. A failure is
        // logged and leaves the fields untouched.
        try { _soInfo = await AppState.Engine.Call("sophosScanInfo", null) as JsonObject; }
        catch (Exception ex) { Log.Write("Sophos-Einstellungen: " + ex.Message); return; }
        _soUrl.Items.Clear();
        foreach (var c in J.A(_soInfo?["settings"], "consoles")) _soUrl.Items.Add(J.S(c, "url"));
        JsonNode? first = J.A(_soInfo?["settings"], "consoles").FirstOrDefault();
        // URL, user and certificate flag come from the first saved console, but only while the URL
        // field is empty.
        if (_soUrl.Text.Length == 0 && first is not null)
        { _soUrl.Text = J.S(first, "url"); _soUser.Text = J.S(first, "user"); _soIgnore.IsChecked = J.B(first, "ignoreCert"); }
        if (_soUrl.Text.Length == 0 && J.B(_soInfo, "testMode"))
            _soUrl.Text = J.Strings(_soInfo, "testHosts").FirstOrDefault() ?? "";   // Testrechner: Konsole aus Testvorgabe
        // Rebuilds the Sophos page so that the loaded values appear.
        RebuildIf("sophos");
    }
}
