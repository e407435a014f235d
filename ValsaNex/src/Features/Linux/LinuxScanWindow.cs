/*
 * Builds a WPF dialog for a read-only Linux scan over SSH. It collects targets, a default login
 * name, a vault key, a sudo option and a parallelism level, then sends them to the engine either
 * to test the first target or to start a scan. The constructor builds all controls in code and
 * Fill loads the saved settings from the info node. ReloadAsync later refreshes that node and the
 * list of remembered host keys after setup, a test, forgetting a key or the end of a scan. Args
 * turns the inputs into the engine arguments used by both TestAsync and StartAsync, and both push
 * the selected key and the per-target keys to the engine before calling it. The run state follows
 * RunStatePanel, and the engine's linuxDone event is passed to the UI thread to finish the run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Linux;

public sealed class LinuxScanWindow : Window
{
    private readonly LinuxTargetList _targets;
    private readonly TextBox _user;
    private readonly VaultPicker _pick;
    private readonly TextBlock _keyState;
    private readonly CheckBox _sudo;
    private readonly ComboBox _par;
    private readonly StackPanel _hostKeys;
    private readonly Button _testBtn, _start, _close, _cancelScan;
    private readonly TextBlock _status;
    private readonly TextBlock _err;
    private readonly RunStatePanel _run;
    /// <summary>
    /// Latest info node from the engine. ReloadAsync replaces it, and it is read for testMode and
    /// hostKeys.
    /// </summary>
    private JsonNode _info;
    /// <summary>
    /// Mirrors _run.Busy through SetRunning. StartAsync refuses a second start while it is set, and
    /// TestAsync's finally block reads it to decide whether the test button may be enabled again.
    /// </summary>
    private bool _running;

    /// <summary>
    /// Set only when a finished scan reports ok; it stays null after a failure or when no scan ran.
    /// </summary>
    public string? ResultMessage { get; private set; }

    public LinuxScanWindow(JsonNode info)
    {
        ScanUi.Theme(this);
        Title = Lang.T("Linux-Server scannen (SSH-Schlüssel, nur lesend)");
        Width = 920; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        // SizeToContent lets the window grow with its content, so the height is capped to the work
        // area, and the ScrollViewer set as Content scrolls whatever is left over.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        _info = info;
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(Lang.T("Linux-Server per SSH-Schlüssel lesen")));
        root.Children.Add(ScanUi.Muted(Lang.T("Liest Distribution, Kernel, Ressourcen, Netzwerk, offene Ports, Dienste, ausstehende Updates (nur aus dem Paket-Cache), Neustart-Bedarf, Konten, SSH-Server, Zeit, DNS, Cron, Docker, letzte Anmeldungen, SELinux/AppArmor, Fehler im Journal sowie Webserver/PHP – ausschliesslich über eine feste Liste lesender Befehle. Es wird nichts geändert, installiert oder aktualisiert.")));

        var linkRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        var setup = ScanUi.Button(Lang.T("Linux-Zugang einrichten …"), false, 190);
        setup.Margin = new Thickness(0, 0, 8, 4);
        var help = ScanUi.HelpButton("Linux-Einrichtung.html", Lang.T("Anleitung (PuTTY)"));
        help.Margin = new Thickness(0, 0, 8, 4);
        linkRow.Children.Add(setup);
        linkRow.Children.Add(help);
        root.Children.Add(linkRow);

        root.Children.Add(ScanUi.Label(Lang.T("Linux-Server – je Server eigener Anmeldename und Schlüssel möglich (leer bzw. „automatisch“ = Standard unten bzw. „Gilt für“ des Schlüssels)")));
        _targets = new LinuxTargetList { Margin = new Thickness(0, 0, 0, 8) };
        root.Children.Add(_targets);

        var defGrid = new Grid();
        defGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        defGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var userBox = ScanUi.Field(Lang.T("Standard-Anmeldename (z. B. healthcheck)"), _user = new TextBox { Padding = new Thickness(6, 5, 6, 5) }, 8);
        var parPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 0, 8) };
        parPanel.Children.Add(new TextBlock { Text = Lang.T("gleichzeitig:"), VerticalAlignment = VerticalAlignment.Center });
        parPanel.Children.Add(_par = new ComboBox { Width = 90, Margin = new Thickness(8, 0, 0, 0) });
        Grid.SetColumn(parPanel, 1);
        defGrid.Children.Add(userBox);
        defGrid.Children.Add(parPanel);
        root.Children.Add(defGrid);

        _pick = new VaultPicker("linuxkey", null, null, Lang.T("Standard-Schlüssel")) { NewText = Lang.T("– kein Schlüssel gewählt –") };
        // Targets without their own key fall back to the picked key, so a new pick refreshes both
        // the key status line and the target list's info.
        _pick.Picked += (_, _) => { UpdateKey(); _targets.UpdateInfo(); };
        root.Children.Add(_pick);
        root.Children.Add(_keyState = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -4, 0, 8), FontSize = 12.5 });

        _sudo = new CheckBox
        {
            Content = new TextBlock { Text = Lang.T("Leserechte über sudo (nur mit eingerichteter sudo-Regel d: Firewall, Prozesse der Ports, sshd -T, Journal)"), TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 0, 0, 8)
        };
        root.Children.Add(_sudo);

        var hostExp = new Expander { Header = Lang.T("Gemerkte Hostschlüssel (Vertrauen beim ersten Verbinden)"), Content = _hostKeys = new StackPanel(), Margin = new Thickness(0, 0, 0, 10) };
        root.Children.Add(hostExp);

        var testRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
        _testBtn = ScanUi.Button(Lang.T("Verbindung testen"), false, 150);
        _testBtn.Margin = new Thickness(0);
        DockPanel.SetDock(_testBtn, Dock.Right);
        testRow.Children.Add(_testBtn);
        testRow.Children.Add(new TextBlock { Text = Lang.T("Testet die erste Adresse der Liste."), Opacity = .75, VerticalAlignment = VerticalAlignment.Center });
        root.Children.Add(testRow);
        root.Children.Add(_status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) });

        _err = ScanUi.Error();
        _start = ScanUi.Button(Lang.T("Scan starten"), true, 140);
        _close = ScanUi.Button(Lang.T("Schliessen"), false, 110);
        _cancelScan = ScanUi.Button(Lang.T("Scan abbrechen"), false, 130);
        _run = new RunStatePanel
        {
            DoneNote = Lang.T("Je Server erscheint ein System „Linux-Server“ unter „Systeme“ (Reiter „Linux“, „Webserver & PHP“, Rohausgaben) und die Übersicht „Linux-Server“."),
            RunningNote = Lang.T("Je Server einige Sekunden. Du kannst dieses Fenster schliessen – der Scan läuft im Hintergrund weiter (Fortschritt in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.")
        };
        root.Children.Add(_run);
        root.Children.Add(_err);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        _start.IsDefault = true;
        _close.IsCancel = true;
        actions.Children.Add(_start);
        actions.Children.Add(_cancelScan);
        actions.Children.Add(_close);
        // The run panel drives the close and cancel buttons, and every state change locks or
        // unlocks the inputs through SetRunning.
        _run.BindButtons(_close, _cancelScan);
        _run.StateChanged += _ => SetRunning(_run.Busy);
        root.Children.Add(actions);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // These are delegates, not copied values, so the target list always reads the current
        // default user and key; "linuxkey" is the same fallback Args and TestAsync use when no key
        // is picked.
        _targets.DefaultUser = () => _user.Text.Trim();
        _targets.DefaultKey = () => _pick.Selected?.Key ?? "linuxkey";
        _user.TextChanged += (_, _) => _targets.UpdateInfo();

        // Each item's Tag holds the int that Fill matches against and Args sends as "parallel".
        foreach (int n in new[] { 1, 2, 4, 8, 16 })
            _par.Items.Add(new ComboBoxItem { Content = n.ToString(), Tag = n });
        // Must run after the parallelism items exist, because Fill selects one of them.
        Fill(info);

        // The setup dialog runs modally. The picker is then refreshed so a key created there
        // appears and can be selected. The login name is copied only into an empty field, and the
        // host keys are reloaded afterwards.
        setup.Click += async (_, _) =>
        {
            var win = new LinuxSetupWindow(_info, _user.Text.Trim(), _pick.Selected?.Key, null) { Owner = this };
            win.ShowDialog();
            _pick.Refresh();
            if (win.KeyKey != null) _pick.SelectKey(win.KeyKey);
            // Standard-Anmeldename nur übernehmen, wenn das Feld noch leer ist.
            if (win.LoginName.Length > 0 && _user.Text.Trim().Length == 0) _user.Text = win.LoginName;
            await ReloadAsync();
        };
        _testBtn.Click += async (_, _) => await TestAsync();
        _start.Click += async (_, _) => await StartAsync();
        _close.Click += (_, _) => Close();
        // The handler is removed on Closed so the engine stops calling into a closed window while
        // a scan may still be running in the background.
        AppState.Engine.EventReceived += OnEvent;
        Closed += (_, _) => AppState.Engine.EventReceived -= OnEvent;
    }

    /// <summary>
    /// Saved values sit under "settings". With no saved targets in test mode, each entry of
    /// testHosts becomes a target with only a host.
    /// </summary>
    private void Fill(JsonNode info)
    {
        var s = info?["settings"];
        _targets.Info = info;
        var targets = J.A(s, "targets").ToList();
        if (targets.Count == 0 && J.B(info, "testMode", false))
            targets = J.Strings(info, "testHosts").Select(h => (JsonNode?)new JsonObject { ["host"] = h }).ToList();
        _targets.Load(targets);
        _user.Text = J.S(s, "defaultUser", "");
        // A blank saved login name falls back to "healthcheck".
        if (_user.Text.Length == 0) _user.Text = "healthcheck";
        _sudo.IsChecked = J.B(s, "useSudo", false);
        int par = J.I(s, "parallel", 4);
        // If no item matches the saved value, Items[2] is chosen, which is 4, the same as the
        // default. For example, a saved 3 shows as 4.
        _par.SelectedItem = _par.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag! == par) ?? _par.Items[2];

        var k2 = J.S(s, "keyKey", "");
        if (k2.Length > 0) _pick.SelectKey(k2);
        if (J.B(info, "testMode", false))
            _status.Text = Lang.T("Testmodus (VALSANEX_LINUX_TEST): keine Verbindung, die Engine liest die Testdatei.");
        else if (!J.B(info, "poshSsh", false))
            _status.Text = Lang.T("Hinweis: Posh-SSH (SSH.NET) wurde nicht gefunden – es wird mit dem Setup mitgeliefert.");
        BuildHostKeys();
        UpdateKey();
    }

    /// <summary>
    /// A null result (a failed call) keeps the old _info and host list. Only the host keys are
    /// rebuilt, so the user's unsaved edits in other fields survive.
    /// </summary>
    private async Task ReloadAsync()
    {
        var info = await AppState.TryCall("linuxScanInfo", null, false);
        if (info != null) { _info = info; BuildHostKeys(); }
    }

    /// <summary>
    /// Rebuilds one row per remembered host key from _info, or a single hint line when there are
    /// none.
    /// </summary>
    private void BuildHostKeys()
    {
        _hostKeys.Children.Clear();
        var keys = J.A(_info, "hostKeys").ToList();
        if (keys.Count == 0)
        {
            _hostKeys.Children.Add(new TextBlock { Text = Lang.T("Noch keine – beim ersten Verbinden wird der Fingerabdruck je Server gemerkt (Vergleich: Befehl „Fingerabdruck des Servers anzeigen“ im Einrichtungsdialog)."), Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) });
            return;
        }
        foreach (var k in keys)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var reset = new Button { Content = "vergessen", Padding = new Thickness(8, 1, 8, 1), ToolTip = Lang.T("Beim nächsten Verbinden wird der Hostschlüssel neu gemerkt – nur, wenn der Server bewusst neu installiert bzw. der Schlüssel erneuert wurde.") };
            // Host and port are captured per row, so each forget button acts on its own entry.
            var host = J.S(k, "host", "");
            var port = J.I(k, "port", 22);
            reset.Click += async (_, _) =>
            {
                // Forgetting needs an explicit Yes. The engine is then told via linuxTrustHost for
                // that host and port, and the list is reloaded to show the change.
                if (MessageBox.Show(this, Lang.F("Gemerkten Hostschlüssel von {0}:{1} vergessen?\n\nNur, wenn der Server bewusst neu installiert bzw. sein Schlüssel erneuert wurde – sonst könnte ein fremdes Gerät die Verbindung abfangen.", host, port),
                    Lang.T("Hostschlüssel"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                await AppState.TryCall("linuxTrustHost", new JsonObject { ["host"] = host, ["port"] = port }, true);
                await ReloadAsync();
            };
            DockPanel.SetDock(reset, Dock.Right);
            row.Children.Add(reset);
            row.Children.Add(new TextBlock
            {
                Text = Lang.F("{0}:{1}  ·  {2} {3}  ·  seit {4}", host, port, J.S(k, "type", ""), J.S(k, "fingerprint", ""), J.S(k, "first", "")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5
            });
            _hostKeys.Children.Add(row);
        }
    }

    private void UpdateKey()
    {
        var k = _pick.Selected;
        // Three cases: a picked key shows its description, test mode says no key is needed, and
        // otherwise the user is pointed to the setup dialog.
        _keyState.Text = k != null
            ? Lang.F("✓ Schlüssel im Tresor gespeichert · {0}", LinuxKeys.Describe(k))
            : J.B(_info, "testMode", false)
                ? Lang.T("Testmodus: ohne Schlüssel möglich.")
                : Lang.T("Kein Schlüssel gewählt – „Linux-Zugang einrichten …“ erzeugt einen (im Tresor) und zeigt die Befehle für den Server.");
        _keyState.Foreground = k != null ? Theme.Ok : Theme.ForeMuted;
    }

    /// <summary>Eine Server-Adresse je Zeile: "host", "host:Port" oder "host Benutzer".</summary>
    public static JsonArray ParseTargets(string text, out List<string> errors)
    {
        var list = new JsonArray();
        errors = new List<string>();
        // Each line is trimmed, so Windows line endings leave no stray carriage return; empty
        // lines and lines starting with # are skipped.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var parts = line.Split(new[] { ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var host = parts[0];
            int port = 22;
            // A trailing colon with one to five digits is split off as the port unless the host
            // contains "::". So "db1:2222" gives host db1 and port 2222, while an address like
            // "fe80::1" stays whole with port 22.
            var m = System.Text.RegularExpressions.Regex.Match(host, @"^(.+):(\d{1,5})$");
            if (m.Success && !host.Contains("::")) { host = m.Groups[1].Value; port = int.Parse(m.Groups[2].Value); }
            string user = parts.Length > 1 ? parts[1] : "";
            // The user is checked before the host. A bad user or a bad host records an error and
            // skips only that line, so the other lines are still returned.
            if (user.Length > 0 && LinuxCommands.UserError(user) is { } ue) { errors.Add($"{host}: {ue}"); continue; }
            // The host must start with a letter or digit, followed by at most 252 letters, digits,
            // dots, hyphens or colons, so it has at most 253 characters.
            if (!System.Text.RegularExpressions.Regex.IsMatch(host, @"^[A-Za-z0-9][A-Za-z0-9.\-:]{0,252}$"))
                { errors.Add(Lang.F("Ungültige Adresse: {0}", host)); continue; }
            var o = new JsonObject { ["host"] = host, ["port"] = port };
            if (user.Length > 0) o["user"] = user;
            list.Add(o);
        }
        return list;
    }

    /// <summary>
    /// Throws ArgumentException with all target errors joined by newlines, or with the default-user
    /// error; both callers catch it and show the message.
    /// </summary>
    private JsonObject Args()
    {
        var targets = _targets.ToTargets(out var werrors);
        if (werrors.Count > 0) throw new ArgumentException(string.Join("\n", werrors));
        var user = _user.Text.Trim();
        var uerr = LinuxCommands.UserError(user);
        if (uerr != null) throw new ArgumentException(uerr);
        var args = new JsonObject
        {
            ["targets"] = targets,
            ["defaultUser"] = user,
            ["useSudo"] = _sudo.IsChecked == true,
            ["parallel"] = _par.SelectedItem is ComboBoxItem item ? (int)item.Tag : 4
        };
        // keyKey is sent only when a key is picked; otherwise it is left for the engine to
        // resolve.
        if (_pick.Selected != null) args["keyKey"] = _pick.Selected.Key;
        return args;
    }

    /// <summary>
    /// Only the first target is tested, after the same key check as a scan. Keys are pushed first
    /// so the engine can use them.
    /// </summary>
    public async Task TestAsync()
    {
        ScanUi.ShowError(_err, null);
        try
        {
            var args = Args();
            var first = (args["targets"] as JsonArray)?.FirstOrDefault();
            if (first == null) { ScanUi.ShowError(_err, Lang.T("Bitte mindestens einen Linux-Server eintragen.")); return; }
            if (_pick.Selected == null && !J.B(_info, "testMode", false))
                { ScanUi.ShowError(_err, Lang.T("Bitte einen Scan-Schlüssel wählen bzw. über „Linux-Zugang einrichten …“ erzeugen.")); return; }
            _testBtn.IsEnabled = false;
            Cursor = Cursors.Wait;
            _status.Text = Lang.F("Verbinde mit {0} …", J.S(first, "host", ""));
            if (_pick.Selected != null) await VaultService.PushAsync(_pick.Selected);
            await _targets.PushKeysAsync();
            // A per-target user overrides the default login name.
            var user = J.S(first, "user", J.S(args, "defaultUser", ""));
            // Only the resolved key name is used, from the target's own key, its host and the
            // default key in that order of arguments.
            var (_, kk, _) = LinuxKeys.Resolve(J.S(first, "key", ""), J.S(first, "host", ""), J.S(args, "keyKey", "linuxkey"));
            var r = await AppState.Engine.Call("linuxTest", new JsonObject
            {
                ["host"] = J.S(first, "host", ""), ["port"] = J.I(first, "port", 22), ["user"] = user, ["keyKey"] = kk
            });
            _status.Text = Lang.F("✓ {0}@{1}: {2} · Kernel {3} · Hostschlüssel {4} ({5})",
                user, J.S(r, "host", ""), J.S(r, "os", ""), J.S(r, "kernel", ""), J.S(r, "fingerprint", ""), J.S(r, "hostKeyStatus", ""));
            // On success the key is recorded as deployed for user@host, and the host keys are
            // reloaded because a first connection may have stored one.
            LinuxKeys.MarkDeployed(kk, user + "@" + J.S(r, "host", ""));
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _status.Text = "";
            ScanUi.ShowError(_err, ex.Message);
        }
        finally
        {
            // The test button is enabled again only if no scan started meanwhile, since SetRunning
            // may have disabled it during the await.
            _testBtn.IsEnabled = !_running;
            Cursor = null;
        }
    }

    private async Task StartAsync()
    {
        // Guards against a second start while a scan runs. Validation failures below return
        // without touching the run state.
        if (_running) return;
        ScanUi.ShowError(_err, null);
        JsonObject args;
        try { args = Args(); }
        catch (Exception ex) { ScanUi.ShowError(_err, ex.Message); return; }
        if ((args["targets"] as JsonArray)?.Count == 0) { ScanUi.ShowError(_err, Lang.T("Bitte mindestens einen Linux-Server eintragen.")); return; }
        if (_pick.Selected == null && !J.B(_info, "testMode", false))
            { ScanUi.ShowError(_err, Lang.T("Bitte einen Scan-Schlüssel wählen bzw. über „Linux-Zugang einrichten …“ erzeugen.")); return; }
        _status.Text = "";
        // The run panel switches to starting before the keys are pushed. Track is called only once
        // the engine has accepted linuxScan.
        _run.ShowStarting("linux", Lang.T("Starte den Linux-Scan …"));
        try
        {
            if (_pick.Selected != null) await VaultService.PushAsync(_pick.Selected);
            await _targets.PushKeysAsync();
            await AppState.Engine.Call("linuxScan", args);
            _run.Track("linux", true);
        }
        catch (Exception ex)
        {
            // A failure to start resets the panel and shows the error here, through fromJob false.
            _run.Reset();
            Done(false, ex.Message, false);
        }
    }

    /// <summary>
    /// Locks every input that feeds Args while a scan runs, so the settings cannot change under it.
    /// </summary>
    private void SetRunning(bool on)
    {
        _running = on;
        _testBtn.IsEnabled = !on;
        _targets.IsEnabled = !on;
        _user.IsEnabled = !on;
        _sudo.IsEnabled = !on;
        _par.IsEnabled = !on;
        _start.IsEnabled = !on;
    }

    /// <summary>
    /// On success the message is stored in ResultMessage. A failure is shown in the dialog only
    /// when it came from starting, not from the job itself.
    /// </summary>
    private void Done(bool ok, string message, bool fromJob = true)
    {
        SetRunning(false);
        if (ok) ResultMessage = message;
        else if (!fromJob) ScanUi.ShowError(_err, Lang.F("Linux-Scan fehlgeschlagen: {0}", message));
    }

    /// <summary>
    /// Only linuxDone is handled. The work is queued on the window's dispatcher because it touches
    /// controls and awaits ReloadAsync.
    /// </summary>
    private void OnEvent(string name, JsonObject o)
    {
        if (name == "linuxDone")
            Dispatcher.BeginInvoke(new System.Func<Task>(async () =>
            {
                Done(J.B(o, "ok", false), J.S(o, "message", ""), true);
                await ReloadAsync();
            }));
    }

    /// <summary>
    /// Lets the panel follow a linux job that is already running, without going through StartAsync.
    /// </summary>
    public void AttachRunning() => _run.Track("linux", false);

    internal async Task<string> SelfTestRunAsync(string dir)
    {
        // Runs the connection test first, then starts a scan through the shared self-test helper
        // and returns its result.
        await TestAsync();
        return await ScanSelfTest.RunAndSnap(this, _run, StartAsync, dir, "dlg_linux_run", 240);
    }
    internal LinuxTargetList TestTargets => _targets;
    /// <summary>
    /// Appends the error text whenever the error block is visible, so a test can check status and
    /// error in one string.
    /// </summary>
    internal string TestStatus => _status.Text + (_err.Visibility == Visibility.Visible ? Lang.F(" FEHLER {0}", _err.Text) : "");
}
