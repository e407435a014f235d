/*
 * Builds the dialog for reading a firewall through its XML API: it collects address, user,
 * password and options, runs a connection test through the engine, and only then allows a
 * read-only scan. The constructor fills the controls from the info node (remembered consoles,
 * vault addresses, test mode). TestAsync calls "sophosTest" and records both the typed input and
 * the address the engine returned. StartAsync sends "sophosScan" for that returned address and
 * hands tracking to the run panel; the result comes back later as a "sophosDone" engine event. The
 * fields _testedInput, _testedUrl and _running decide, through UpdateStart, whether the start
 * button is enabled, and static self-test helpers open instances and capture screenshots.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Sophos;

/// Sophos-Scan (SFOS/XML-API): Adresse der Firewall (Web-Port, Standard 4444), Benutzer + Kennwort,
/// Testmodus-Hinweis und Rohantworten-Mitschnitt; rein lesend per XML-API (Get-Abfragen).
public sealed class SophosScanWindow : Window
{
    /// <summary>
    /// Editable, so any address can be typed as well as picked from the remembered list; every
    /// reader uses the trimmed _url.Text, not the selected item.
    /// </summary>
    readonly ComboBox _url = new() { IsEditable = true, Padding = new(6, 5, 6, 5) };
    readonly TextBox _user = new() { Padding = new(6, 5, 6, 5) };
    readonly RevealPasswordBox _pw = new() { Padding = new(6, 5, 6, 5) };
    readonly TextBlock _vaultHint = ScanUi.VaultHint();
    readonly CheckBox _ignoreCert = new()
    { Content = new TextBlock { Text = Lang.T("Zertifikat nicht prüfen (selbstsigniertes Gerätezertifikat – nur im eigenen Netz)"), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 0, 0, 6) };
    readonly CheckBox _capture = new()
    { Content = new TextBlock { Text = Lang.T("Rohantworten mitschreiben (Testmodus) – maskierte XML-Antworten je Bereich für den Kollegen-Test, landen im Log-Paket"), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 0, 0, 10) };
    readonly CheckBox _save = new()
    { Content = new TextBlock { Text = Lang.T("Zugang nach erfolgreichem Test verschlüsselt im Tresor speichern"), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 0, 0, 10) };
    readonly Button _testBtn = ScanUi.Button(Lang.T("Verbindung testen"), width: 150), _saveSet = ScanUi.Button(Lang.T("Einstellungen speichern"), width: 180), _start = ScanUi.Button(Lang.T("Scan starten"), primary: true, width: 140), _close = ScanUi.Button(Lang.T("Schliessen"), width: 110), _cancelScan = ScanUi.Button(Lang.T("Scan abbrechen"), width: 130);
    readonly TextBlock _found = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), FontWeight = FontWeights.SemiBold, Visibility = Visibility.Collapsed };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
    readonly ProgressBar _bar = new() { Height = 4, IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 10) };
    readonly TextBlock _err = ScanUi.Error();
    readonly RunStatePanel _run = new()
    {
        DoneNote = Lang.T("Je Sophos Firewall erscheint ein System „Firewall“ unter „Systeme“ und auf der Seite „Firewalls“ (Regeln, NAT, VPN, Zonen, Regelgrafik, Regeltest, Bereich „Sophos“)."),
        RunningNote = Lang.T("Die XML-API liefert je Bereich eine Antwort – meist unter einer Minute. Du kannst dieses Fenster schliessen, der Scan läuft im Hintergrund weiter (Fortschritt unten in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.")
    };
    /// <summary>
    /// Entries are stored without the "sophos:" prefix; InVault adds the prefix back before
    /// comparing them with a vault key.
    /// </summary>
    readonly List<string> _vaultUrls = [];          /// Ziele mit gespeichertem Zugang im Tresor
    readonly JsonNode _info;
    readonly bool _test;
    readonly VaultPicker _pick;
    /// <summary>
    /// _testedInput is compared with the current trimmed text, so editing the address after a
    /// successful test disables the start button again; _testedUrl comes from the engine's answer
    /// and is used for the scan and for the vault key.
    /// </summary>
    string? _testedInput, _testedUrl;               /// Eingabe (normalisiert); getestete Adresse (mit Port)
    /// <summary>
    /// Mirrors the run panel's Busy state through SetRunning and blocks a second start.
    /// </summary>
    bool _running;
    /// <summary>
    /// Set only when a scan reports success in Done.
    /// </summary>
    public string? ResultMessage { get; private set; }

    public SophosScanWindow(JsonNode info)
    {
        ScanUi.Theme(this);
        Title = Lang.T("Sophos Firewall (XML-API, nur lesend)");
        Width = 720; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        _info = info;
        // In test mode TestAsync accepts an empty password and never saves to the vault.
        _test = J.B(info, "testMode");

        StackPanel root = new() { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(Lang.T("Sophos Firewall über die XML-API lesen")));
        root.Children.Add(ScanUi.Muted(Lang.T("Liest per XML-API (SFOS v19–v21) Schnittstellen und Zonen, Firewall-Regeln, NAT, Host-/Dienst-Objekte, Gateways und Routen, IPsec- und SSL-VPN, Authentifizierungsserver, Gerätezugriff je Zone, Syslog/NTP/SNMP und Hochverfügbarkeit – ausschliesslich lesend (nur <Get>-Abfragen). Kennwörter, Pre-Shared Keys, Communities und private Schlüssel werden nie übernommen.")));
        /// Hinweis: noch nicht an einem Gerät getestet
        Border note = new()
        {
            Background = Theme.Brush("#22EF6C00"), BorderBrush = Theme.Brush("#EF6C00"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock { Text = Lang.T("Neu und noch nicht an einem echten Gerät getestet – bitte mit „Rohantworten mitschreiben“ testen und die Ergebnisse mit der Testcheckliste gegenprüfen."), TextWrapping = TextWrapping.Wrap, Foreground = Theme.Fore }
        };
        root.Children.Add(note);
        /// Anforderungen auf der Firewall ausklappbar
        WrapPanel reqRow = new() { Margin = new Thickness(0, 0, 0, 8) };
        // The expander sits inside a WrapPanel, and SelfTestAsync finds it by exactly that shape
        // to expand it, so changing the container breaks the screenshot.
        reqRow.Children.Add(Requirements());
        root.Children.Add(reqRow);
        /// Schritt-für-Schritt-Anleitung (SFOS v20/v21)
        Button setup = ScanUi.HelpButton("Sophos-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (SFOS v20/v21)"));
        setup.HorizontalAlignment = HorizontalAlignment.Left; setup.Margin = new Thickness(0, 0, 0, 12);
        root.Children.Add(setup);

        // Three columns: the address field at 1.4 star in the default column 0, a fixed 12 px gap,
        // and the user field at 1 star in column 2.
        Grid f = new(); f.ColumnDefinitions.Add(new() { Width = new GridLength(1.4, GridUnitType.Star) }); f.ColumnDefinitions.Add(new() { Width = new GridLength(12) }); f.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        f.Children.Add(ScanUi.Field(Lang.F("Adresse der Firewall (Port der Weboberfläche, Standard {0})", J.I(info, "defaultPort", 4444)), _url));
        StackPanel uF = ScanUi.Field(Lang.T("Benutzer (Administrator mit Profil „Read-only“)"), _user); Grid.SetColumn(uF, 2); f.Children.Add(uF);
        root.Children.Add(f);
        // Target is a lambda, so the picker reads the address current at each call, not the one
        // present at construction.
        _pick = new VaultPicker("sophos", _pw, _user, Lang.T("Gespeicherter Zugang")) { Target = () => _url.Text.Trim() };
        // Only a pick made by the user with a non-empty target overwrites the address; the hint is
        // refreshed in every case because a selected entry hides it.
        _pick.Picked += (e, byUser) => { if (e != null && byUser && !string.IsNullOrEmpty(e.Target)) _url.Text = e.Target; UpdateHint(); };
        root.Children.Add(_pick);
        root.Children.Add(ScanUi.Field(Lang.T("Kennwort"), _pick.SecretField));
        root.Children.Add(_vaultHint);
        root.Children.Add(_ignoreCert);
        root.Children.Add(_capture);

        DockPanel row = new() { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
        _testBtn.Margin = new Thickness(0); DockPanel.SetDock(_testBtn, Dock.Left);
        _save.VerticalAlignment = VerticalAlignment.Center; _save.Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(_testBtn); row.Children.Add(_save);
        root.Children.Add(row);
        root.Children.Add(_found);
        root.Children.Add(_status);
        root.Children.Add(_bar);
        root.Children.Add(_run);
        root.Children.Add(_err);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Start stays disabled until a test succeeds; IsDefault makes Enter trigger it and
        // IsCancel makes Escape trigger close.
        _start.IsDefault = true; _start.IsEnabled = false; _close.IsCancel = true;
        actions.Children.Add(_saveSet); actions.Children.Add(_start); actions.Children.Add(_cancelScan); actions.Children.Add(_close);
        _saveSet.Margin = new Thickness(0, 0, 8, 0);
        _saveSet.ToolTip = Lang.T("Einstellungen dieses Dialogs speichern, ohne zu scannen (z. B. „Rohantworten mitschreiben“) – nie Kennwörter oder Secrets");
        _saveSet.Click += async (_, _) => await SaveSettingsAsync();
        _run.BindButtons(_close, _cancelScan);
        // The input lock follows the run panel, so a scan attached through AttachRunning locks the
        // fields as well.
        _run.StateChanged += _ => SetRunning(_run.Busy);
        root.Children.Add(actions);
        Content = new Border { Child = root };

        // Each remembered console adds its url to the dropdown; the first one becomes the start
        // address.
        List<JsonNode> consoles = J.A(info?["settings"], "consoles").ToList();
        foreach (JsonNode c in consoles) _url.Items.Add(J.S(c, "url"));
        _vaultUrls.AddRange(J.Strings(info, "vaultUrls"));
        _save.IsChecked = CredentialVault.Exists;          /// Haken vorbelegt, wenn ein Tresor existiert
        string startUrl = J.S(consoles.FirstOrDefault(), "url");
        // In test mode the status lists the test hosts, and when no console is remembered the
        // first test host becomes the start address.
        if (_test)
        {
            _status.Text = Lang.F("Testmodus (VALSANEX_SOPHOS_TEST): keine Verbindung, die Engine liest die Testdatei. Adressen: {0}", string.Join(", ", J.Strings(info, "testHosts")));
            if (startUrl.Length == 0) startUrl = J.Strings(info, "testHosts").FirstOrDefault() ?? "";
        }
        _url.Text = startUrl;
        // The handlers below are attached only after this initial text is set, so this assignment
        // does not fire them; UpdateHint is then called explicitly.
        ApplyRemembered(startUrl);
        /// Auswahl aus dem Merkliste-Dropdown übernehmen (Einstellungen je Firewall), Eingabe tippen jederzeit
        _url.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(() => { ApplyRemembered(_url.Text); UpdateHint(); UpdateStart(); });
        // TextChanged bubbles up from the combo's inner text box, so every typed character
        // re-evaluates the vault hint and the start button.
        _url.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => { UpdateHint(); UpdateStart(); }));
        UpdateHint();
        _testBtn.Click += async (_, _) => await TestAsync();
        _start.Click += async (_, _) => await StartAsync();
        _close.Click += (_, _) => Close();
        // The subscription is removed again on Closed, so a closed dialog no longer handles engine
        // events.
        AppState.Engine.EventReceived += OnEvent;
        Closed += (_, _) => AppState.Engine.EventReceived -= OnEvent;
        /// Fokus auf das erste leere Feld (Adresse → Benutzer → Kennwort)
        ContentRendered += (_, _) =>
        {
            if (_url.Text.Length == 0) _url.Focus();
            else if (_user.Text.Length == 0) _user.Focus();
            else _pw.Focus();
        };
    }

    /// Gemerkte Einstellungen (Benutzer, Haken) je Adresse anwenden (Sophos kann mehrere Firewalls merken)
    void ApplyRemembered(string url)
    {
        // The stored console is matched case-insensitively against the trimmed address; a null url
        // is compared as an empty string.
        JsonNode? c = J.A(_info?["settings"], "consoles")
            .FirstOrDefault(x => string.Equals(J.S(x, "url"), (url ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        // For an unknown address the fields stay as they are, so a user name already typed is not
        // wiped.
        if (c == null) return;
        // The user is overwritten only when a stored name exists; both checkboxes are always taken
        // from the stored entry.
        if (J.S(c, "user").Length > 0) _user.Text = J.S(c, "user");
        _ignoreCert.IsChecked = J.B(c, "ignoreCert");
        _capture.IsChecked = J.B(c, "capture");
    }

    /// Anforderungen auf der Firewall (ausklappbar)
    static Expander Requirements()
    {
        // Each step is added as a separate inline ending in a newline, so the steps appear as
        // lines inside one wrapping block.
        TextBlock t = new() { TextWrapping = TextWrapping.Wrap, Opacity = .9, Margin = new Thickness(0, 6, 0, 0) };
        t.Inlines.Add(Lang.T("1. API einschalten: Weboberfläche → Backup & firmware → API → „API configuration“ aktivieren.\n"));
        t.Inlines.Add(Lang.T("2. Erlaubte IP-Adressen: dort die IP dieses PCs eintragen (sonst Fehler 534 „IP nicht zugelassen“).\n"));
        t.Inlines.Add(Lang.T("3. Profil: Profiles → Device access → neues Profil „Healthcheck-ReadOnly“ mit allen Bereichen „Read-only“.\n"));
        t.Inlines.Add(Lang.T("4. Benutzer: Authentication → Users → Benutzertyp „Administrator“, Profil „Healthcheck-ReadOnly“, starkes Kennwort (nicht „admin“ verwenden).\n"));
        t.Inlines.Add(Lang.T("5. Netzwerk: HTTPS zum Port der Weboberfläche (Standard 4444) von diesem PC zur LAN-Adresse der Firewall – nicht über das WAN.\n"));
        t.Inlines.Add(Lang.T("Gelesen wird nur (<Get>) – es wird nichts geändert. Die Engine lehnt jede andere Abfrage ab (Set, Remove …)."));
        return new Expander { Header = Lang.T("Was muss auf der Firewall eingerichtet sein?"), Content = t, IsExpanded = false, Margin = new Thickness(0, 0, 0, 4) };
    }

    /// Hinweis: Für diese Adresse ist im Tresor ein Zugang gespeichert
    bool InVault()
    {
        // The address counts as known from two sources: the vault address list from the info node,
        // which needs no unlocked vault, or a direct lookup by key while the vault is unlocked.
        string u = _url.Text.Trim();
        if (u.Length == 0) return false;
        string key = VaultService.SophosKey(u);
        // Example: with a key "sophos:X", a list entry v matches when "sophos:" + v equals the
        // key, ignoring case.
        return _vaultUrls.Any(v => string.Equals("sophos:" + v, key, StringComparison.OrdinalIgnoreCase))
               || (CredentialVault.IsUnlocked && CredentialVault.Get(key) != null);
    }

    void UpdateHint()
    {
        // The hint is shown only when no picker entry is selected, because a picked entry already
        // supplies the credential.
        bool has = InVault() && _pick?.Selected == null;   /// gleiche Adresse, Zugang hier vorhanden
        _vaultHint.Text = has ? Lang.T("✓  Zugang für diese Adresse ist aus dem Tresor für diese Sitzung bekannt – Kennwort leer lassen.") : "";
        _vaultHint.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
    }

    /// „Scan starten“ erst nach erfolgreichem Test der aktuellen Adresse
    void UpdateStart() => _start.IsEnabled = !_running && _testedInput != null && _testedInput == _url.Text.Trim();

    /// Einstellungen dieses Dialogs ohne Scan sichern (nie Kennwörter/Secrets)
    async Task SaveSettingsAsync()
    {
        ScanUi.ShowError(_err, null);
        // Args(false) never carries the password; "kind" tells the engine which dialog's settings
        // these are.
        JsonObject v = Args(false); v["kind"] = "sophos";
        try
        {
            JsonNode? r = await AppState.Engine.Call("scanSettingsSave", v);
            // Shows the engine's own text when the answer has one, otherwise a default
            // confirmation.
            _status.Text = "✓ " + (r?["text"]?.ToString() ?? Lang.T("Einstellungen gespeichert."));
        }
        catch (Exception ex) { ScanUi.ShowError(_err, ScanUi.EngineError(ex)); }
    }

    /// <summary>
    /// Builds the engine arguments from the trimmed fields and the two checkboxes.
    /// </summary>
    JsonObject Args(bool withPassword)
    {
        JsonObject a = new()
        {
            ["url"] = _url.Text.Trim(),
            ["user"] = _user.Text.Trim(),
            ["ignoreCert"] = _ignoreCert.IsChecked == true,
            ["capture"] = _capture.IsChecked == true
        };
        // An empty password box adds no "password" key at all, rather than an empty value.
        if (withPassword && _pw.Password.Length > 0) a["password"] = _pw.Password;
        return a;
    }

    /// Verbindungstest: Anmeldung prüfen und Eckdaten der Firewall anzeigen
    public async Task TestAsync()
    {
        ScanUi.ShowError(_err, null);
        string url = _url.Text.Trim();
        // An empty address stops before any engine call.
        if (url.Length == 0) { ScanUi.ShowError(_err, Lang.T("Bitte die Adresse der Firewall angeben (z. B. fw.firma.local oder 192.0.2.1:4444).")); return; }
        // An empty password box together with a picker selection means the picked vault entry
        // supplies the credential.
        bool fromVault = _pw.Password.Length == 0 && _pick.Selected != null;
        // Without a typed password the test proceeds only if the address is in the vault, test
        // mode is on, or an entry is picked; otherwise it stops with a message.
        if (_pw.Password.Length == 0 && !InVault() && !_test && !fromVault)
        { ScanUi.ShowError(_err, Lang.T("Bitte Benutzer und Kennwort angeben oder einen gespeicherten Zugang wählen.")); return; }
        _testBtn.IsEnabled = false; _bar.Visibility = Visibility.Visible; Cursor = Cursors.Wait;
        _status.Text = Lang.T("Verbindung zur Sophos Firewall …");
        // Copied before the call because the box is cleared after success and the copy is needed
        // for saving to the vault.
        string? pw = _pw.Password;
        string user = _user.Text.Trim();
        try
        {
            // The picker is prepared before the arguments are built; an empty user field falls
            // back to the picked entry's user.
            if (fromVault) { await _pick.PrepareAsync(); if (user.Length == 0) user = _pick.Selected?.User ?? ""; }
            // The user key from Args is replaced with the resolved user, which may come from the
            // picked entry.
            JsonObject args = Args(true); args["user"] = user;
            JsonNode r;
            // A failure marks the picked entry as failed and then goes to the outer catch; the
            // finally removes the password from the arguments in both outcomes.
            try { r = await AppState.Engine.Call("sophosTest", args); }
            catch { if (fromVault) _pick.MarkResult(false); throw; }
            finally { args["password"] = null; }             /// Kennwort aus den Argumenten entfernen
            if (fromVault) _pick.MarkResult(true);
            // The engine's answer gives the address to scan, while the typed input is kept for the
            // UpdateStart comparison.
            _testedUrl = J.S(r, "url");
            _testedInput = url;
            // The host name is preferred and the plain host is shown only when the name is empty.
            _found.Text = Lang.F("{0} · {1} · {2} Firewall-Regel(n) · {3} Schnittstelle(n)",
                J.S(r, "hostname").Length > 0 ? J.S(r, "hostname") : J.S(r, "host"),
                J.S(r, "firmware"), J.S(r, "rules"), J.S(r, "interfaces"));
            _found.Visibility = Visibility.Visible;
            string saveNote = "";
            // Saved only for a password typed into the box (not one taken from the vault), with
            // the box ticked, and outside test mode.
            if (pw.Length > 0 && _save.IsChecked == true && !_test)
            {
                try
                {
                    bool did = await VaultService.SaveAsync(this, new VaultEntry
                    {
                        Key = VaultService.SophosKey(_testedUrl), Area = "Sophos Firewall", Target = _testedUrl,
                        User = user, Password = pw
                    }, _pick.ReplaceKey);
                    saveNote = did ? Lang.T(" Zugang im Tresor gespeichert.") : Lang.T(" Nicht im Tresor gespeichert (abgebrochen).");
                }
                catch (Exception ex) { saveNote = Lang.F(" Tresor: {0}", ex.Message); }
                // Success is recognised by comparing against the same translated text; the key
                // minus its "sophos:" prefix is added to _vaultUrls so InVault finds it without
                // reloading the info.
                if (saveNote == Lang.T(" Zugang im Tresor gespeichert.")) _vaultUrls.Add(VaultService.SophosKey(_testedUrl).Substring("sophos:".Length));
            }
            // Cleared only on success; after a failure the typed password stays for another
            // attempt.
            _pw.Clear();
            _status.Text = Lang.F("Verbunden. „Scan starten“ liest alle Bereiche.{0}", saveNote);
        }
        catch (Exception ex)
        {
            _status.Text = "";
            _found.Visibility = Visibility.Collapsed;
            ScanUi.ShowError(_err, ex.Message);
            // Resetting the tested input disables the start button until a new test succeeds.
            _testedInput = null;
        }
        finally
        {
            pw = null;                                       /// Kennwort-Referenz freigeben
            _testBtn.IsEnabled = true; _bar.Visibility = Visibility.Collapsed; Cursor = null;
            // Runs after success and failure alike, so the hint and start button always reflect
            // the final state.
            UpdateHint(); UpdateStart();
        }
    }

    /// „Scan starten“ ist nicht-blockierend (Event + Statusleiste); der Dialog bleibt offen.
    async Task StartAsync()
    {
        if (_running) return;                             /// gegen Doppelklick: ein Scan zur Zeit
        ScanUi.ShowError(_err, null);
        _status.Text = "";
        // Showing the starting state also raises StateChanged, which locks the inputs through
        // SetRunning.
        _run.ShowStarting("sophos", Lang.T("Starte den Sophos-Scan …"));
        try
        {
            JsonObject args = Args(false);
            if (_testedUrl != null) args["url"] = _testedUrl;          /// exakt die getestete Adresse auslesen
            // The call only starts the job; the outcome arrives later as the "sophosDone" event.
            await AppState.Engine.Call("sophosScan", args);
            _run.Track("sophos", adopt: true);
        }
        catch (Exception ex) { _run.Reset(); Done(false, ex.Message, fromJob: false); }
    }

    /// <summary>
    /// Locks address, credentials, test and both checkboxes while a scan runs; the save-settings
    /// button stays usable.
    /// </summary>
    void SetRunning(bool on)
    {
        _running = on;
        _testBtn.IsEnabled = !on; _url.IsEnabled = !on; _user.IsEnabled = !on; _pw.IsEnabled = !on;
        _ignoreCert.IsEnabled = !on; _capture.IsEnabled = !on;
        UpdateStart();
    }

    /// <summary>
    /// A success stores the message and clears the tested input, so another scan needs a fresh
    /// test.
    /// </summary>
    void Done(bool ok, string message, bool fromJob = true)
    {
        SetRunning(false);
        if (ok) { ResultMessage = message; _testedInput = null; }
        else if (!fromJob) ScanUi.ShowError(_err, Lang.F("Sophos-Scan fehlgeschlagen: {0}", message));
        UpdateStart();
    }

    /// <summary>
    /// Other event names are ignored; the handler moves to the window's dispatcher before it
    /// touches any controls.
    /// </summary>
    void OnEvent(string name, JsonObject o)
    {
        if (name == "sophosDone")
            Dispatcher.BeginInvoke(() => Done(J.B(o, "ok"), J.S(o, "message")));
    }

    /// Einen bereits laufenden Sophos-Scan im Dialog verfolgen.
    public void AttachRunning() => _run.Track("sophos", adopt: false);

    /// <summary>
    /// Runs the same sequence a user would, a test first, then the start button through RunAndSnap.
    /// </summary>
    internal async Task<string?> SelfTestRunAsync(string dir)
    {
        await TestAsync();                                   /// Start nur nach erfolgreichem Test (wie beim Anwender)
        return await ScanSelfTest.RunAndSnap(this, _run, StartAsync, dir, "dlg_sophos_run");
    }

    /// Selbsttest: Sophos-Dialog (bei Testmodus inkl. Test-Firewalls geprüft), Fehlerfall
    internal static async Task SelfTestAsync(string dir, Window owner)
    {
        // Fetches the same info node the real dialog gets from the engine.
        JsonNode info = await AppState.Engine.Call("sophosScanInfo");
        SophosScanWindow w = new(info) { Owner = owner };
        w.Show();
        // The connection test runs only in test mode, so without it the self-test contacts no
        // device.
        if (J.B(info, "testMode")) await w.TestAsync();
        Log.Write("Selbsttest Sophos-Dialog: " + (!J.B(info, "testMode") ? "ohne Testmodus – kein Verbindungstest"
            : w._found.Visibility == Visibility.Visible ? w._found.Text : "Fehler: " + w._err.Text));
        await ScanSelfTest.Capture(w, Path.Combine(dir, "dlg_sophos.png"));
        if (J.B(info, "testMode"))
        {
            // A second instance with a preset address and user records the error shown for a
            // failing test.
            SophosScanWindow w3 = new(info) { Owner = owner };
            w3._url.Text = "fw-noapi.example.test"; w3._user.Text = "healthcheck";
            w3.Show();
            await w3.TestAsync();
            Log.Write("Selbsttest Sophos-Dialog Fehlerfall: " + w3._err.Text);
            await ScanSelfTest.Capture(w3, Path.Combine(dir, "dlg_sophos_fehler.png"));
        }
        /// ausgeklappte Anforderungen
        SophosScanWindow w2 = new(info) { Owner = owner };
        // Walks the layout built by the constructor, Border → root StackPanel → WrapPanel →
        // Expander, to open the requirements before the screenshot.
        if (w2.Content is Border b && b.Child is StackPanel sp)
            foreach (Expander ex in sp.Children.OfType<WrapPanel>().SelectMany(x => x.Children.OfType<Expander>()))
                ex.IsExpanded = true;
        w2.Show();
        await ScanSelfTest.Capture(w2, Path.Combine(dir, "dlg_sophos_hinweis.png"));
    }
}
