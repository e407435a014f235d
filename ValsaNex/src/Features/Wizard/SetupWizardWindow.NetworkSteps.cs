/*
 * Builds the wizard pages for the network checks: UniFi (local console or cloud), Cisco SCC,
 * Sophos, pfSense and Linux servers. Each Build method creates a new StackPanel on every render
 * but reuses the input controls kept in fields, which are wrapped with Free before being added. On
 * the first render of a page, while its info object is still null, a Load…Async call asks the
 * engine for saved settings without waiting for the result. When the answer arrives it fills the
 * address drop-downs and empty defaults, then triggers a redraw (Go or RebuildIf). The vault notes
 * compare the typed address with the engine's vaultUrls. The pfSense test reads fresh engine info
 * and reports Ok or Warn.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Wizard;

/// <summary>
/// Einmalige Einrichtung bzw. Nachbearbeitung: je Prüfwerkzeug öffnen, Zugangsdaten eintragen,
/// Verbindung testen – die Schritte überspringen bzw. weitergehen, wenn einzelne Ziele noch
/// nicht erreichbar sind (fehlende Schritte lassen sich jederzeit im Scan-Center ergänzen).
/// </summary>
public sealed partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Runs on every Render and draws whichever access mode is currently checked. Local mode shows
    /// the address, login, 2FA and site list. Cloud mode is handed to BuildUniFiCloud after the
    /// shared mode row.
    /// </summary>
    private FrameworkElement BuildUniFi()
    {
        var sp = new StackPanel();
        // Not awaited, so the page appears at once with the current field values;
        // LoadUniFiInfoAsync fills them in later. A failed load leaves _ufInfo null, so the next
        // render tries again.
        if (_ufInfo == null) _ = LoadUniFiInfoAsync();
        // The flag attaches the two Checked handlers only once. Because this method runs on every
        // Render, attaching them without the guard would add another handler each time, and one
        // click would trigger several renders.
        if (!_ufModeSet)
        {
            _ufModeSet = true;
            _ufModeLocal.Checked += (_, _) => Render();
            _ufModeCloud.Checked += (_, _) => Render();
        }

        var mode = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        mode.Children.Add(new TextBlock { Text = Lang.T("Zugang:"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center });
        mode.Children.Add(Free(_ufModeLocal));
        mode.Children.Add(Free(_ufModeCloud));
        sp.Children.Add(mode);

        // The mode row is already in sp, so the cloud page continues on the same panel and none of
        // the local fields below are added.
        if (UniFiCloud) return BuildUniFiCloud(sp);

        sp.Children.Add(Field(Lang.T("Konsole: https://IP (UniFi OS) oder https://Host:8443 (selbst gehostet)"), _ufUrl, 12));
        sp.Children.Add(Free(_ufPick));
        // Five columns: user | 12 px gap | password | 12 px gap | fixed 100 px 2FA code. The user
        // field sets no column and therefore stays in column 0.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        // The password box is the secret field of the _ufPick picker, so choosing a stored
        // credential and typing a password both use the same control.
        var pw = Field(Lang.T("Kennwort"), _ufPick.SecretField, 0);
        var tok = Field("2FA-Code", _ufToken, 0);
        Grid.SetColumn(pw, 2);
        Grid.SetColumn(tok, 4);
        grid.Children.Add(Field(Lang.T("Benutzer (lokales Nur-Lesen-Konto)"), _ufUser, 0));
        grid.Children.Add(pw);
        grid.Children.Add(tok);
        sp.Children.Add(grid);
        sp.Children.Add(Free(_ufIgnore));
        // The site list appears only once _ufSites has entries. The ScrollViewer caps it at 160
        // px, so long lists scroll instead of stretching the page.
        if (_ufSites.Children.Count > 0)
        {
            sp.Children.Add(SitesHeader());
            sp.Children.Add(new Border
            {
                Child = new ScrollViewer { Content = Free(_ufSites), MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), BorderBrush = Theme.Line, Background = Theme.Card
            });
        }
        sp.Children.Add(new TextBlock { Text = Lang.T("Benötigt: ein lokales Konto mit Rolle „View Only“ (UniFi OS: Admins & Users → „Restrict to local access only“; selbst gehostet: Admins → „Read Only“), erreichbar per HTTPS (443 bzw. 8443). ui.com-Cloud-Konten gehen an der lokalen API nicht. Konsole nicht erreichbar? Zugang „Cloud (Site Manager)“ wählen. Weitere Konsolen später über „UniFi-Scan“."),
            Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        var help = Scan.ScanUi.HelpButton("UniFi-Einrichtung.html", "Schritt-für-Schritt-Anleitung");
        help.Margin = new Thickness(0, 8, 0, 0);
        sp.Children.Add(help);
        return sp;
    }

    /// <summary>
    /// Adds the cloud API-key picker, its secret field, the vault or session note, the proxy option
    /// and the site list to the panel that BuildUniFi started.
    /// </summary>
    private FrameworkElement BuildUniFiCloud(StackPanel sp)
    {
        sp.Children.Add(Free(_ufKeyPick));
        sp.Children.Add(Field(Lang.T("API-Schlüssel (unifi.ui.com → Einstellungen → API Keys → „Create API Key“; nur lesend)"),
            _ufKeyPick.SecretField, 4));
        // The note depends on the engine's cloud key value. An empty value shows no note, "vault"
        // shows the vault text, and any other non-empty value shows the session text. In both
        // texts, leaving the field empty means the known key is used for the test.
        var key = J.S(_ufInfo?["cloud"], "key");
        sp.Children.Add(SessionNote(_ufNote, _ufKeyPick, key.Length == 0 ? "" : key == "vault"
            ? Lang.T("✓  API-Schlüssel ist aus dem Tresor bekannt – zum Testen Feld leer lassen.")
            : Lang.T("✓  API-Schlüssel ist aus dieser Sitzung bekannt – zum Testen Feld leer lassen.")));
        sp.Children.Add(Free(_ufProxy));
        if (_ufSites.Children.Count > 0)
        {
            sp.Children.Add(SitesHeader());
            sp.Children.Add(new Border
            {
                Child = new ScrollViewer { Content = Free(_ufSites), MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), BorderBrush = Theme.Line, Background = Theme.Card
            });
        }
        sp.Children.Add(new TextBlock { Margin = new Thickness(0, 12, 0, 0), Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
            Text = Lang.T("Benötigt: ein Konto mit Owner- bzw. Super-Admin-Recht für die Konsolen erzeugt unter unifi.ui.com einen API-Schlüssel (wird nur einmal angezeigt, gilt für alle Konsolen des Kontos, jederzeit widerrufbar). Nur GET an https://api.ui.com – keine Verbindung zur Konsole nötig. Über die Cloud prüfbar: Geräte, Firmware, Online-Status, Client-Zahlen, WAN/ISP, Sicherung – mit Cloud-Connector auch Ports/PoE, Funk, Clients, Netze, WLANs und Firewall-Richtlinien; nur lokal: VLANs/Clients je Port, Portweiterleitungen, Einstellungen, Alarme.") });
        var help = Scan.ScanUi.HelpButton("UniFi-Einrichtung.html", "Schritt-für-Schritt-Anleitung");
        help.Margin = new Thickness(0, 8, 0, 0);
        sp.Children.Add(help);
        return sp;
    }

    /// <summary>
    /// Fetches "unifiScanInfo" from the engine. On an exception it only logs and returns, so no
    /// field is changed and _ufInfo stays null.
    /// </summary>
    private async Task LoadUniFiInfoAsync()
    {
        try { _ufInfo = await AppState.Engine.Call("unifiScanInfo") as JsonObject; }
        catch (Exception ex) { Log.Write("UniFi-Einstellungen: " + ex.Message); return; }
        // Every saved console URL goes into the drop-down. The first console fills URL, user and
        // certificate option only if the URL box is still empty, so an address typed during the
        // load is kept.
        var first = J.A(_ufInfo?["settings"], "consoles").FirstOrDefault();
        _ufUrl.Items.Clear();
        foreach (var cc in J.A(_ufInfo?["settings"], "consoles"))
            _ufUrl.Items.Add(J.S(cc, "url"));
        if (_ufUrl.Text.Length == 0 && first != null)
        {
            _ufUrl.Text = J.S(first, "url");
            _ufUser.Text = J.S(first, "user");
            _ufIgnore.IsChecked = J.B(first, "ignoreCert", true);
        }
        // Test hosts are a last fallback: they are used only in test mode and only when neither
        // the user nor a saved console provided a URL.
        if (_ufUrl.Text.Length == 0 && J.B(_ufInfo, "testMode"))
            _ufUrl.Text = J.Strings(_ufInfo, "testHosts").FirstOrDefault() ?? "";
        _ufProxy.IsChecked = J.B(_ufInfo?["cloud"], "proxy");
        // Switches to cloud when the engine's saved mode is "cloud", the page is still local and
        // no sites are listed, so a site list the user has already loaded is not thrown away.
        // Setting IsChecked fires the Checked handler, which renders. The local fields are the
        // same controls shown on the page, so their new text needs no redraw. The cloud note is
        // computed from _ufInfo at build time, so if cloud is already active and this step is
        // current, Go(_i) redraws it.
        if (J.S(_ufInfo, "mode") == "cloud" && !UniFiCloud && _ufSites.Children.Count == 0)
            _ufModeCloud.IsChecked = true;
        else if (UniFiCloud && _steps[_i].Key == "unifi")
            Go(_i);
    }

    /// <summary>
    /// Builds the Cisco SCC page from the address box, token picker, vault note and, once _scDoms
    /// has entries, a domain list capped at 140 px.
    /// </summary>
    private FrameworkElement BuildScc()
    {
        var sp = new StackPanel();
        if (_scInfo == null) _ = LoadSccInfoAsync();
        sp.Children.Add(Field(Lang.T("Adresse: SCC-API der Region (z. B. https://api.eu.security.cisco.com) oder cdFMC-Hostname aus SCC"), _scUrl, 12));
        sp.Children.Add(Free(_scPick));
        sp.Children.Add(Field("API-Token (SCC → Firewall → Administration → API User Management → „+“ → „Generate API Token“)",
            _scPick.SecretField, 4));
        // Each vault URL gets the "scc:" prefix and is compared, ignoring case, with
        // VaultService.SccKey of the typed address. The check runs at build time, so editing the
        // address changes the note only after the next render; before the info has loaded it is
        // always false.
        bool vaulted = _scInfo != null && J.Strings(_scInfo, "vaultUrls").Any(v =>
            string.Equals("scc:" + v, VaultService.SccKey(_scUrl.Text), StringComparison.OrdinalIgnoreCase));
        sp.Children.Add(SessionNote(_scNote, _scPick, vaulted
            ? Lang.T("✓  Token für diese Adresse ist aus dem Tresor für diese Sitzung bekannt – zum erneuten Testen Feld leer lassen.") : ""));
        if (_scDoms.Children.Count > 0)
        {
            sp.Children.Add(new TextBlock { Text = Lang.T("Domänen für den Scan"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
            sp.Children.Add(new Border
            {
                Child = new ScrollViewer { Content = Free(_scDoms), MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), BorderBrush = Theme.Line, Background = Theme.Card
            });
        }
        sp.Children.Add(new TextBlock { Margin = new Thickness(0, 12, 0, 0), Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
            Text = Lang.T("Benötigt: in SCC einen API-Benutzer (Name ohne „@“) mit Rolle „Read Only“ anlegen und dafür ein Token erzeugen – das Token wird nur einmal angezeigt und läuft nicht ab, bis es erneuert oder widerrufen wird. Gelesen werden Geräte, Zonen, Zugriffs-/NAT-Richtlinien, Routing und VPN; Geheimnisse (Pre-Shared Keys, Communities) nie. Weitere Mandanten später im Scan-Center unter Cisco → „Einstellungen …“.") });
        return sp;
    }

    /// <summary>
    /// Fills the SCC drop-down with saved consoles first and the engine's regions after them.
    /// </summary>
    private async Task LoadSccInfoAsync()
    {
        try { _scInfo = await AppState.Engine.Call("sccScanInfo") as JsonObject; }
        catch (Exception ex) { Log.Write("Cisco-Einstellungen: " + ex.Message); return; }
        _scUrl.Items.Clear();
        foreach (var c in J.A(_scInfo?["settings"], "consoles"))
            _scUrl.Items.Add(J.S(c, "url"));
        foreach (var r in J.A(_scInfo, "regions"))
            _scUrl.Items.Add(J.S(r, "url"));
        // Fills an empty address in this order: first saved console, then the first test host in
        // test mode, then the first region URL.
        if (_scUrl.Text.Length == 0)
            _scUrl.Text = J.A(_scInfo?["settings"], "consoles").Select(x => J.S(x, "url"))
                .FirstOrDefault() ?? "";
        if (_scUrl.Text.Length == 0 && J.B(_scInfo, "testMode"))
            _scUrl.Text = J.Strings(_scInfo, "testHosts").FirstOrDefault() ?? "";
        if (_scUrl.Text.Length == 0)
            _scUrl.Text = J.A(_scInfo, "regions").Select(r => J.S(r, "url")).FirstOrDefault() ?? "";
        // Redraws the SCC page with the loaded info so the vault note can be evaluated.
        RebuildIf("scc");
    }

    /// <summary>
    /// Sophos page: the same pattern as SCC, with the "sophos:" prefix and VaultService.SophosKey
    /// for the vault check, plus user, password and the certificate option.
    /// </summary>
    private FrameworkElement BuildSophos()
    {
        var sp = new StackPanel();
        if (_soInfo == null) _ = LoadSophosInfoAsync();
        sp.Children.Add(Field(Lang.T("Adresse der Firewall (Port der Weboberfläche, Standard 4444 – z. B. fw.firma.local oder 192.0.2.1:4444)"), _soUrl, 12));
        sp.Children.Add(Free(_soPick));
        sp.Children.Add(Pair(Lang.T("Benutzer (Administrator mit Profil „Read-only“)"), _soUser, Lang.T("Kennwort"), _soPick.SecretField));
        bool vaulted = _soInfo != null && J.Strings(_soInfo, "vaultUrls").Any(v =>
            string.Equals("sophos:" + v, VaultService.SophosKey(_soUrl.Text), StringComparison.OrdinalIgnoreCase));
        sp.Children.Add(SessionNote(_soNote, _soPick, vaulted
            ? Lang.T("✓  Zugang für diese Adresse ist aus dem Tresor für diese Sitzung bekannt – zum erneuten Testen Feld leer lassen.") : ""));
        sp.Children.Add(Free(_soIgnore));
        var help = Scan.ScanUi.HelpButton("Sophos-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (API, erlaubte IPs, Profil, Benutzer)"));
        help.HorizontalAlignment = HorizontalAlignment.Left;
        help.Margin = new Thickness(0, 12, 0, 0);
        sp.Children.Add(help);
        sp.Children.Add(new TextBlock { Margin = new Thickness(0, 12, 0, 0), Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
            Text = Lang.T("Benötigt: API eingeschaltet (Backup & firmware → API), die IP dieses PCs als erlaubte Adresse, ein Geräte-Zugriffsprofil mit allen Bereichen „Read-only“ und ein Administrator mit diesem Profil. Gelesen werden Regeln, NAT, Objekte, Zonen, Routing, VPN und Gerätezugriff; Kennwörter, Pre-Shared Keys und private Schlüssel nie. Rohantworten für den Test: im Scan-Center unter Sophos → „Einstellungen …“.") });
        return sp;
    }

    /// <summary>
    /// pfSense needs no info load when the page is built; its state is read only by the test.
    /// </summary>
    private FrameworkElement BuildPfSense()
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            Text = Lang.T("Empfohlen: auf der pfSense unter Diagnostics → Backup & Restore „Download configuration as XML“ und die Datei hier einlesen – ohne Zugriff auf die Firewall. Optional live per SSH-Schlüssel (Version, Gateway-Status, Pakete, IPsec-Tunnel): Schlüssel im Tresor, öffentlicher Schlüssel beim Benutzer admin bzw. einem eigenen Benutzer mit sudo-Regel."),
        });
        var call = new Button
        {
            Content = Icons.WithText("\uE83D", Lang.T("pfSense-Dialog öffnen …"), 14),
            Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // After the pfSense dialog closes (it opens only if the Open hook is set), _pfInfo is
        // cleared so the next reading comes from the engine. The test then runs on the current
        // step if it is the combined "firewalls" step; otherwise it runs on the "pfsense" step, if
        // one exists.
        call.Click += async (_, _) =>
        {
            if (PfSense.PfSenseStartup.Open != null) await PfSense.PfSenseStartup.Open();
            _pfInfo = null;
            if (_steps[_i].Key == "firewalls") await RunTestAsync(_steps[_i]);
            else { var st = StepOf("pfsense"); if (st != null) await RunTestAsync(st); }
        };
        sp.Children.Add(call);
        var help = Scan.ScanUi.HelpButton("pfSense-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (Export, SSH-Schlüssel, sudo)"));
        help.HorizontalAlignment = HorizontalAlignment.Left;
        sp.Children.Add(help);
        sp.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0), Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
            Text = Lang.T("Gelesen werden Schnittstellen, Regeln, Aliase, NAT, Gateways und Gruppen, VPN, CARP, Pakete und Zertifikate; Kennwort-Hashes, Pre-Shared Keys und private Schlüssel nie. Das Kennwort einer verschlüsselten Sicherung wird nur zum Entschlüsseln verwendet."),
        });
        return sp;
    }

    /// <summary>
    /// The engine call is not wrapped in try/catch, so its exceptions reach the caller.
    /// ConfigInfo("pfsense") decides the result: a stored config or SSH target gives Ok with its
    /// line, otherwise Warn with a hint to open the dialog or skip.
    /// </summary>
    private async Task<(St, string)> TestPfSenseAsync()
    {
        _pfInfo = await AppState.Engine.Call("pfsenseScanInfo") as JsonObject;
        var (has, line) = ConfigInfo("pfsense");
        return has ? (St.Ok, line)
            : (St.Warn, "Noch keine config.xml eingelesen bzw. keine pfSense für SSH eingetragen – „pfSense-Dialog öffnen …“ oder überspringen.");
    }

    private FrameworkElement BuildLinux()
    {
        var sp = new StackPanel();
        if (_lxInfo == null) _ = LoadLinuxInfoAsync();
        // The defaults are passed as delegates, so the target list reads the current login name
        // and selected key each time. "linuxkey" is used when no key is selected.
        _lxTargets.DefaultUser = () => _lxUser.Text.Trim();
        _lxTargets.DefaultKey = () => _lxPick.Selected?.Key ?? "linuxkey";
        // Assigned on every build, so the list always gets the info loaded by this render; before
        // the load finishes this is null.
        _lxTargets.Info = _lxInfo;
        sp.Children.Add(Field(Lang.T("Linux-Server – je Server eigener Anmeldename und Schlüssel möglich (leer bzw. „automatisch“ = Standard bzw. „Gilt für“ des Schlüssels)"), _lxTargets, 12));
        sp.Children.Add(Field(Lang.T("Standard-Anmeldename auf den Servern (z. B. healthcheck – nicht root)"), _lxUser, 12));
        sp.Children.Add(Free(_lxPick));
        UpdateLinuxKey();
        sp.Children.Add(Free(_lxKeyState));
        var btns = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var wizard = Scan.ScanUi.Button(Lang.T("Linux-Zugang einrichten … (Schlüssel, Befehle für PuTTY)"), true, 0d);
        wizard.Margin = new Thickness(0, 0, 8, 4);
        wizard.Padding = new Thickness(12, 4, 12, 4);
        // The setup dialog is modal. If no Linux info has loaded yet it receives an empty
        // JsonObject. Afterwards the key list is reloaded, and a key or login name from the dialog
        // is applied only if one was returned.
        wizard.Click += (_, _) =>
        {
            var w = new Features.Linux.LinuxSetupWindow(_lxInfo ?? new JsonObject(), _lxUser.Text.Trim(), _lxPick.Selected?.Key)
            { Owner = this };
            w.ShowDialog();
            _lxPick.Refresh();
            if (w.KeyKey != null) _lxPick.SelectKey(w.KeyKey);
            if (w.LoginName.Length > 0) _lxUser.Text = w.LoginName;
            UpdateLinuxKey();
            // The dialog may have created the missing key, so the Test button is checked again: it
            // is enabled when the step has no CanTest check or that check returns true.
            _test.IsEnabled = _steps[_i].CanTest == null || _steps[_i].CanTest!();
        };
        btns.Children.Add(wizard);
        var help = Scan.ScanUi.HelpButton("Linux-Einrichtung.html", Lang.T("Anleitung (PuTTY)"));
        help.Margin = new Thickness(0, 0, 8, 4);
        btns.Children.Add(help);
        sp.Children.Add(btns);
        sp.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0), Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
            Text = Lang.T("„Testen“ speichert die Liste (Server-Bestand) und meldet sich an der ersten Adresse an; der Hostschlüssel des Servers wird dabei gemerkt (bei Änderung keine Anmeldung). Weitere Server lassen sich jederzeit im Scan-Center unter „Linux-Server“ bzw. „Server hinzufügen …“ ergänzen."),
        });
        return sp;
    }
}
