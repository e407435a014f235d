/*
 * Sets up the scan area of the program. It adds the toolbar buttons and the file menu, fills the
 * command palette, registers job openers and subscribes to engine events. It then reads the
 * engine's scan state, unlocks an existing vault, and shows either the setup wizard or the last
 * scan. Login state and three busy flags are mirrored from engine "scanState" replies and events,
 * and UpdateButtons reflects them on the login button. AD login is deferred until a scan needs it
 * via EnsureLoginAsync, which prefers the vault's AD credential over the dialog. Save and export
 * methods ask for a path and pass it to an engine call. InitAsync must run first, because almost
 * every member dereferences _shell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Systems;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Scan;

/// <summary>
/// Scan-Bereich (Einstieg des Programms): Zustand, Anmeldung, Assistent, Scans, Start- und
/// Export-Logik, Menü-Schaltflächen und Befehlspalette.
/// </summary>
public sealed class ScanStartup : IStartup
{
    /// <summary>
    /// Assigned in InitAsync; until then it is null despite the null-forgiving initializer, so no
    /// other member may run before InitAsync.
    /// </summary>
    private IShell _shell = null!;
    /// <summary>
    /// Created in InitAsync; UpdateButtons checks _bLogin for null so calls that arrive before
    /// initialization do nothing.
    /// </summary>
    private Button _bLogin = null!, _bScan = null!, _bFile = null!;
    /// <summary>
    /// Mirrors the engine's scan state: whether the user is logged in and whether a Windows-server,
    /// network or VMware scan is running. StartScan, NetScanAsync and VmScanAsync set their flag
    /// locally right after a start, and the next scanState event overwrites all of them.
    /// </summary>
    private bool _loggedIn, _win, _net, _vm;
    private string _user = "";

    public int Order => 10;
    
    /// <summary>
    /// Set inside InitAsync after the profile button is added, so it stays null until
    /// initialization has begun.
    /// </summary>
    internal static ScanStartup? Instance { get; private set; }
    internal IShell Shell => _shell;
    internal bool LoggedIn => _loggedIn;
    internal string User => _user;
    /// <summary>
    /// True while any of the three scan flags is set; ProfileAsync uses it to warn that a restart
    /// cancels running scans.
    /// </summary>
    internal bool Busy => _win || _net || _vm;

    /// <summary>
    /// Startup order matters. Buttons and palette are set up first, then the engine state is read
    /// so the buttons show the correct state. In a smoke run (App.SmokeDir set) the method stops
    /// there, without vault, auto-lock or wizard. Otherwise it unlocks the vault and finally opens
    /// either the wizard or the last scan.
    /// </summary>
    public async Task InitAsync(IShell shell)
    {
        _shell = shell;
        LogBuffer.Init();
        // Profil-Schaltfläche im Menü
        shell.AddToolbarButton(Lang.F("Profil: {0}", Profiles.Active?.Name ?? "Standard"),
            "\uE821", ProfileAsync, "account",
            Lang.T("Profil (Unternehmen) wechseln bzw. verwalten – eigene Scans, Einstellungen und Tresor-Zugänge je Profil"));

        // Published before the remaining buttons and palette commands exist, so other code that
        // reaches Instance during initialization finds this object.
        Instance = this;
        _bLogin = shell.AddToolbarButton(Lang.T("Anmelden"), "\uE77B", ShowLoginAsync, "account",
            Lang.T("Am Active Directory anmelden bzw. Konto wechseln"));
        // Scan-Center ist der zentrale Eintritt: alle Bereiche, Laufanzeige, „Alles neu scannen“.
        _bScan = shell.AddToolbarButton("Scan-Center", "\uE895", () => { _shell.Navigate("scans"); return Task.CompletedTask; },
            "scan", Lang.T("Scan-Center: alle Bereiche (AD, Windows-Server, Switches, VMware, UniFi, Cisco, Entra ID) scannen, Einstellungen, Laufanzeige und „Alles neu scannen“"));
        // TryFindResource returns null when the style is missing; the button then keeps its
        // default style.
        if (Application.Current.TryFindResource("AccentButtonStyle") is Style accent)
            _bScan.Style = accent;
        _bFile = shell.AddToolbarButton(Lang.T("Datei"), "\uE8B7", FileMenuAsync, "file",
            Lang.T("Scan speichern, Probleme exportieren (Excel/CSV), HTML-Bericht, Log-Paket, neue leere Sitzung"));
        // Built once here and reused on every click by FileMenuAsync, which only positions and
        // opens it.
        _bFile.ContextMenu = BuildFileMenu();

        // ----- Befehlspalette (Ctrl+P) -----
        MainWindow.PaletteCommands.Clear();
        // The shared list was cleared just before, so a repeated initialization does not duplicate
        // entries. The fixed commands come first and ScanCenter's entries are appended after them.
        MainWindow.PaletteCommands.AddRange(new[]
        {
            new PaletteItem { Glyph="\uE895", Title="Scan-Center", Sub=Lang.T("Seite · alle Scans, Einstellungen und Laufanzeige"),
                Group="Befehle", Run = () => _shell.Navigate("scans") },
            new PaletteItem { Glyph="\uE895", Title=Lang.T("Alles neu scannen …"), Sub=Lang.T("Befehl · alle eingerichteten Bereiche mit den gespeicherten Zugängen scannen"),
                Group="Befehle", Run = () => { _shell.Navigate("scans"); ScanCenter.ConfirmAndRunAllAsync(_shell.Window); } },
            new PaletteItem { Glyph="\uE713", Title=Lang.T("Einrichtungsassistent"), Sub=Lang.T("Befehl · Zugänge abfragen und testen"),
                Group="Befehle", Run = () => ShowWizardAsync() },
            new PaletteItem { Glyph="\uE74E", Title=Lang.T("Scan speichern …"), Sub=Lang.T("Befehl · aktuellen Stand als Scan-Datei"),
                Group="Befehle", Run = () => SaveAsync() },
            new PaletteItem { Glyph="\uE8A5", Title=Lang.T("HTML-Bericht …"), Sub=Lang.T("Befehl · Export"),
                Group="Befehle", Run = () => ExportHtml() },
            new PaletteItem { Glyph="\uE9F9", Title="Probleme als Excel …", Sub=Lang.T("Befehl · Export"),
                Group="Befehle", Run = () => ExportProblems("xlsx") },
            new PaletteItem { Glyph="\uE916", Title=Lang.T("Laufende Scans"), Sub=Lang.T("Befehl · Fortschritt, Abbrechen und Ergebnisse der letzten 30 Minuten"),
                Group="Befehle", Run = () => JobsWindow.ShowAll(_shell.Window) },
            new PaletteItem { Glyph="\uE8F4", Title=Lang.T("Neue leere Sitzung"), Sub=Lang.T("Befehl · geladene Systeme verwerfen, keine Datei wird gelöscht"),
                Group="Befehle", Run = () => NewSessionAsync() },
            new PaletteItem { Glyph="\uE74D", Title=Lang.T("Scan bereinigen …"), Sub=Lang.T("Befehl · Systeme anderer Umgebungen aus dem geladenen Scan entfernen"),
                Group="Befehle", Run = () => ValsaNex.Features.ProfileUi.MixedScan.OpenAsync(_shell.Window) },
            new PaletteItem { Glyph="\uE8DE", Title=Lang.T("Scans anderer Domänen verschieben …"), Sub=Lang.T("Befehl · in das Profil der jeweiligen Domäne"),
                Group="Befehle", Run = () => ValsaNex.Features.ProfileUi.ProfileSplit.RunAsync(_shell.Window, true) },
            new PaletteItem { Glyph="\uE72C", Title=Lang.T("Profil zurücksetzen …"), Sub=Lang.T("Befehl · Scans, Protokolle, Assistenten-Stand löschen – Zugänge bleiben"),
                Group="Befehle", Run = () => ValsaNex.Features.ProfileUi.ProfileReset.ShowAsync(_shell.Window) },
            new PaletteItem { Glyph="\uE77B", Title=Lang.T("Profil wechseln / verwalten …"), Sub=Lang.T("Befehl · Profile, Startverhalten"),
                Group="Befehle", Run = () => ProfileAsync() }
        });
        MainWindow.PaletteCommands.AddRange(ScanCenter.PaletteItems());

        // Every engine event reaches OnEvent, which ignores everything except "scanState".
        AppState.Engine.EventReceived += OnEvent;

        // Öffner für die Anzeige laufender Scans
        Jobs.RegisterOpener("net", NetScanAsync);
        // Each opener maps a job key to the action that reopens its view. "scan" navigates to the
        // Scan-Center page instead of opening a dialog.
        Jobs.RegisterOpener("vm", VmScanAsync);
        Jobs.RegisterOpener("scan", () => { _shell.Navigate("scans"); return Task.CompletedTask; });
        Jobs.RegisterOpener("wizard", () => ShowWizardAsync());

        // Anmeldezustand / laufende Scans (ggf. aus einer früheren Sitzung)
        try
        {
            // This covers scans still running from an earlier session. If the call throws, the
            // failure is only logged and the fields keep their defaults (not logged in, nothing
            // running, empty user).
            var st = await AppState.Engine.Call("scanState");
            _loggedIn = J.B(st, "loggedIn");
            _win = J.B(st, "windows");
            _net = J.B(st, "net");
            _vm = J.B(st, "vm");
            _user = J.S(st, "user");
        }
        catch (Exception ex) { Log.Write("scanState: " + ex.Message); }
        // Runs whether or not the state call succeeded, so the login button label is set before
        // any dialog appears.
        UpdateButtons();

        // Testlauf: kein Tresor, kein Assistent
        if (App.SmokeDir != null) return;

        // Placed after the smoke-run return, so test runs start neither auto-lock nor profile
        // unlock handling.
        VaultService.StartAutoLock();
        ValsaNex.Features.ProfileUi.ProfileUnlock.Init();

        // ----- Tresor vorhanden → beim Start entsperren -----
        if (CredentialVault.Exists)
        {
            // ShowDialog blocks until the unlock dialog closes. Credentials are pushed to the
            // engine only when the dialog returns true and the vault actually reports being
            // unlocked.
            var dlg = new ValsaNex.Features.Vault.VaultUnlockWindow(startup: true) { Owner = _shell.Window };
            // n is the number of credentials ApplyToEngineAsync handed to the engine; it is shown
            // in the status text.
            if (dlg.ShowDialog() == true && CredentialVault.IsUnlocked)
            {
                await ValsaNex.Features.ProfileUi.ProfileUnlock.AfterVaultUnlockAsync(_shell.Window);
                var n = await ValsaNex.Features.Vault.VaultService.ApplyToEngineAsync();
                _shell.SetStatus(Lang.F("Tresor entsperrt – {0} Zugang/Zugänge für die Scans bereit.", n));
            }
        }

        // ----- Assistent beim ersten Start (bzw. wenn noch nicht erledigt), sonst letzter Scan -----
        var info = await AppState.TryCall("wizardInfo");
        // A null reply (failed call) falls through to OpenLastAsync. The wizard opens only when
        // the engine answers and "done" is false.
        if (info != null && !J.B(info, "done")) await ShowWizardAsync();
        else await OpenLastAsync();
    }

    /// <summary>
    /// Lädt den letzten Scan als Startbild. Die AD-Anmeldung wird hier NICHT ausgelöst; sie folgt erst,
    /// wenn ein Scan sie braucht: <see cref="EnsureLoginAsync"/>.
    /// </summary>
    private async Task OpenLastAsync()
    {
        // Any exception is only logged, and the finally block still refreshes the buttons, so a
        // failed start leaves the window usable.
        try
        {
            // main is null when the shell window is not a MainWindow; nothing is opened then, not
            // even the empty state.
            var main = _shell.Window as MainWindow;
            // An empty path means there is no scan to open and leads to the empty-state message. A
            // non-empty path is opened only when nothing is loaded or loading. The profile prompt
            // (EnsureForOpenAsync) runs only when CanOpenSilently is false, because of
            // short-circuit evaluation. If the prompt is declined, or a summary already exists,
            // nothing is opened.
            var path = ScanPick.StartupPath(AppState.Hello);
            // Erst anzeigen (das Nachfragen zum fremden Profil gehört vor den Inhalt), dann die Anmeldung
            if (main != null && AppState.Summary == null && !AppState.ScanLoading && path.Length > 0
                 && (ProfileGate.CanOpenSilently(path) || await ValsaNex.Features.ProfileUi.ProfileUnlock.EnsureForOpenAsync(_shell.Window, path)))
            {
                await main.OpenScan(path);
                _shell.SetStatus(Lang.T("Letzter Scan geladen. Die AD-Anmeldung folgt erst, wenn ein Scan sie braucht (Scans bzw. „Anmelden“)."));
            }
            else if (path.Length == 0)
                main?.ShowEmptyState(Lang.T("Noch kein Scan geladen. Unter „Scans“ einen Scan starten (die Anmeldung folgt dann bei Bedarf) oder einen gespeicherten Scan öffnen."));
        }
        catch (Exception ex) { Log.Write("Start: letzter Scan – " + ex.Message); }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// Für Scans ohne AD-Anmeldung.
    /// Liegt ein gespeicherter AD-Zugang im entsperrten Tresor, meldet der automatisch an – kein Nachfragen mitten im
    /// Scan-Start. Sonst fragt der Anmeldedialog.
    /// </summary>
    internal async Task<bool> EnsureLoginAsync()
    {
        // The property pattern matches only a stored "ad" credential that has a non-empty
        // password; a missing credential or empty password goes to the dialog.
        if (_loggedIn) return true;
        if (CredentialVault.IsUnlocked && CredentialVault.Get("ad") is { Password.Length: > 0 })
            return await LoginFromVaultAsync();
        // After the dialog the current _loggedIn is returned, so cancelling or skipping the login
        // yields false.
        await ShowLoginAsync();
        return _loggedIn;
    }

    /// <summary>
    /// Meldet mit dem im Tresor gespeicherten AD-Zugang an. Schlägt die Anmeldung fehl,
    /// wird eine Meldung gezeigt und false zurückgegeben.
    /// </summary>
    internal async Task<bool> LoginFromVaultAsync()
    {
        // All vault credentials are applied first, even when no AD credential exists, so other
        // scan types still get their credentials; n feeds the status text.
        var n = await VaultService.ApplyToEngineAsync();
        var ad = CredentialVault.Get("ad");
        // Re-checked here because callers other than EnsureLoginAsync may reach this method
        // without a usable AD password; that case reports only the applied count and returns
        // false.
        if (ad == null || string.IsNullOrEmpty(ad.Password))
        {
            _shell.SetStatus(Lang.F("Tresor entsperrt – {0} Zugang/Zugänge für die Scans bereit.", n));
            return false;
        }
        try
        {
            _shell.SetStatus(Lang.T("Anmeldung mit dem gespeicherten AD-Zugang …"));
            // Uses explicit username and password (sso false) with the credential's Target as the
            // domain.
            var res = await AppState.Engine.Call("login", new JsonObject
            {
                ["domain"] = ad.Target, ["sso"] = false, ["user"] = ad.User, ["password"] = ad.Password
            });
            // If the profile check after login returns false, the method returns before _loggedIn
            // is set, even though the engine login call already succeeded.
            if (!await ValsaNex.Features.ProfileUi.ProfileUnlock.AfterLoginAsync(_shell.Window, ad.Target)) return false;
            // "display" from the engine reply becomes the name shown on the button tooltip and in
            // the status text.
            _loggedIn = true; _user = J.S(res, "display");
            _shell.SetStatus(Lang.F("Angemeldet als {0} (aus dem Tresor).", _user));

            // Same guard as at startup: the startup scan is opened only when nothing is loaded or
            // loading and a path exists. The AD structure is then read either way.
            if (_shell.Window is MainWindow mw && AppState.Summary == null && !AppState.ScanLoading
                && ScanPick.StartupPath(AppState.Hello) is { Length: > 0 } starter)
                await mw.OpenScan(starter);
            await LoadAdAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Catches failures of the login call and also of the later scan opening or AD read;
            // all of them give the same warning and a false result.
            Log.Write("Anmeldung aus dem Tresor: " + ex.Message);
            MessageBox.Show(_shell.Window,
                Lang.F("Die Anmeldung mit dem gespeicherten AD-Zugang ist fehlgeschlagen:\n\n{0}\n\n"
                     + "Bitte manuell anmelden (z. B. Kennwort geändert) und den Zugang im Assistenten neu speichern.", ex.Message),
                Lang.T("Tresor"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// Replaces all five fields from each event, which also overwrites flags that were set locally
    /// after a scan start.
    /// </summary>
    private void OnEvent(string name, JsonObject o)
    {
        if (name != "scanState") return;
        _loggedIn = J.B(o, "loggedIn"); _win = J.B(o, "windows");
        _net = J.B(o, "net"); _vm = J.B(o, "vm"); _user = J.S(o, "user");
        UpdateButtons();
    }

    /// <summary>
    /// Posts the update to the UI dispatcher at Background priority, so callers need not be on the
    /// UI thread. The queued action reads the fields when it runs, not when it is posted. The login
    /// button is disabled only while a Windows-server scan runs, not during network or VMware
    /// scans.
    /// </summary>
    private void UpdateButtons()
    {
        if (_bLogin == null) return;
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            _bLogin.IsEnabled = !_win;
            SetText(_bLogin, _loggedIn ? Lang.T("Konto wechseln") : Lang.T("Anmelden"));
            _bLogin.ToolTip = _loggedIn ? Lang.F("Angemeldet als {0} – anderes Konto verwenden", _user)
                                        : Lang.T("Am Active Directory anmelden");
            ScanCenter.NotifyChanged();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Relies on toolbar buttons holding a StackPanel whose last TextBlock is the label; any other
    /// content leaves the button unchanged.
    /// </summary>
    private static void SetText(Button b, string text)
    {
        // ToolbarButton-Inhalt: StackPanel [Icon, Label] – Label ist der letzte TextBlock
        if (b.Content is StackPanel sp)
        {
            var tb = sp.Children.OfType<TextBlock>().LastOrDefault();
            if (tb != null) tb.Text = text;
        }
    }

    /// <summary>
    /// If the last scan may open without a profile prompt, it starts loading in parallel while the
    /// login dialog is open. Every branch awaits that task before doing more, so a chosen file or a
    /// fallback scan opens only after the preload finished. Cancelling the dialog still waits for
    /// the preload.
    /// </summary>
    internal async Task ShowLoginAsync()
    {
        try
        {
            var main = _shell.Window as MainWindow;
            var path = ScanPick.StartupPath(AppState.Hello);
            // Letzten Scan schon während des Anmeldedialogs laden – nur, wenn das Profil ihn ohne Nachfrage öffnen darf.
            Task? preload = main != null && AppState.Summary == null && !AppState.ScanLoading && path.Length > 0 && ProfileGate.CanOpenSilently(path)
                ? main.OpenScan(path) : null;
            var w = new LoginWindow(AppState.Hello) { Owner = _shell.Window };
            if (w.ShowDialog() != true)
            {
                if (preload != null) await preload;
                return;
            }

            // Login and Skip share the scan-loading logic. With LoadLast and no preload,
            // w.LastScanPath is opened only if nothing is loaded or loading yet. Only Login marks
            // the session as logged in and then reads the AD structure. OpenFile opens the file
            // picked in the dialog after the preload.
            switch (w.Result)
            {
                case LoginWindow.Choice.Login:
                    _loggedIn = true;
                    _user = w.Display;
                    _shell.SetStatus(Lang.F("Angemeldet als {0}.", w.Display));
                    if (w.LoadLast)
                    {
                        if (preload != null) await preload;
                        else if (main != null && AppState.Summary == null && !AppState.ScanLoading)
                            await main.OpenScan(w.LastScanPath);
                    }
                    else if (preload != null) await preload;
                    // AD-Struktur für alle Ansichten bereitstellen
                    await LoadAdAsync();
                    break;

                case LoginWindow.Choice.OpenFile:
                    if (preload != null) await preload;
                    if (main != null) await main.OpenScan(w.OpenPath);
                    break;

                case LoginWindow.Choice.Skip:
                    if (w.LoadLast)
                    {
                        if (preload != null) await preload;
                        else if (main != null && AppState.Summary == null && !AppState.ScanLoading)
                            await main.OpenScan(w.LastScanPath);
                    }
                    else if (preload != null) await preload;
                    break;
            }
        }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// Neue leere Sitzung: verwirft geladene Systeme/Daten aus dem Speicher, gespeicherte Scan-Dateien
    /// werden NICHT berührt. Anmeldung bleibt bestehen, Einstellungen bleiben.
    /// </summary>
    private async Task NewSessionAsync()
    {
        // Clearing is refused while any of the three scan flags is set, since running scans would
        // still write into the session.
        if (_win || _net || _vm)
        {
            MessageBox.Show(_shell.Window, Lang.T("Es laufen noch Scans – bitte erst abwarten oder abbrechen."),
                Lang.T("Neue Sitzung"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A confirmation appears only when the summary counts more than zero servers; otherwise
        // the session is cleared without asking.
        if (J.I(AppState.Summary, "servers") > 0 &&
            new ValsaNex.Features.ProfileUi.AskWindow(Lang.T("Neue leere Sitzung"),
                    Lang.T("Die geladenen Systeme werden aus der Ansicht entfernt. Gespeicherte Scans bleiben erhalten (öffnen über „Scan öffnen“), die Anmeldung bleibt bestehen."),
                    Lang.T("Leere Sitzung"), Lang.T("Abbrechen"))
                { Owner = _shell.Window }.ShowDialog() != true)
            return;

        // The summary is replaced only when the engine returns an object. The empty-state view and
        // status text are shown either way.
        var s = await AppState.TryCall("sessionClear", null, true) as JsonObject;
        if (s != null) AppState.SetSummary(s);
        ((_shell.Window as MainWindow))?.ShowEmptyState(Lang.T("Leere Sitzung. Anmelden und scannen oder einen gespeicherten Scan öffnen."));
        _shell.SetStatus(Lang.T("Neue leere Sitzung – keine Datei gelöscht."));
    }

    /// <summary>Profilwahl: alles im Profil bleibt vollständig von den anderen getrennt.</summary>
    private Task ProfileAsync()
    {
        // A restart happens only when a profile was picked, it differs from the active one, and
        // the user confirms with OK. Picking the active profile again does nothing. The method is
        // synchronous and returns a completed task so it fits the toolbar's Func<Task>.
        var pw = new ValsaNex.Features.ProfileUi.ProfileWindow() { Owner = _shell.Window };
        if (pw.ShowDialog() == true && pw.Selected != null && pw.Selected.Id != Profiles.Active?.Id)
        {
            if (MessageBox.Show(_shell.Window,
                Lang.F("Zum Profil „{0}“ wechseln? Das Programm startet dafür neu{1}.\nDer aktuelle Stand ist automatisch gespeichert.",
                    pw.Selected.Name, Busy ? Lang.T(" – laufende Scans werden abgebrochen") : ""),
                Lang.T("Profil wechseln"), MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                Profiles.RestartWith(pw.Selected.Id);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// step selects single-step mode. The constructor flag is true only when the wizard was already
    /// completed and no single step was requested. The last scan preloads under the same
    /// silent-open rule as in ShowLoginAsync. "wizDone" is sent however the dialog closed.
    /// </summary>
    internal async Task ShowWizardAsync(string? step = null)
    {
        try
        {
            // Letzten Scan schon laden, während der Assistent offen ist.
            var main = _shell.Window as MainWindow;
            var path = ScanPick.StartupPath(AppState.Hello);
            Task? scanLoad = main != null && AppState.Summary == null && !AppState.ScanLoading && path.Length > 0 && ProfileGate.CanOpenSilently(path)
                ? main.OpenScan(path) : null;
            var wi = await AppState.TryCall("wizardInfo");
            var w = new ValsaNex.Features.Wizard.SetupWizardWindow(J.B(wi, "done") && step == null) { Owner = _shell.Window };
            if (step != null) w.SingleStep(step);
            // Scans start only when the dialog returned true and the wizard's own ScanNow choice
            // is set, and only after the preloaded scan has finished.
            var scanNow = w.ShowDialog() == true;
            await AppState.TryCall("wizDone");
            if (scanLoad != null) await scanLoad;
            if (scanNow && w.ScanNow) await StartFromWizardAsync(w);
        }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// Scans nach dem Assistenten starten: nur die eingerichteten Bereiche, mit den Angaben aus dem Assistenten.
    /// </summary>
    private async Task StartFromWizardAsync(ValsaNex.Features.Wizard.SetupWizardWindow w)
    {
        // Maps wizard areas to Scan-Center keys. "ad" adds two keys (AD read plus Windows-server
        // scan), "switch" becomes "net" and "vmware" becomes "vm", while the rest keep their name.
        // Example: Ready = {ad, switch} gives keys [ad, scan, net].
        var keys = new List<string>();
        if (w.Ready.Contains("ad")) { keys.Add("ad"); keys.Add("scan"); }          // AD + Server-Scan
        if (w.Ready.Contains("switch")) keys.Add("net");
        if (w.Ready.Contains("vmware")) keys.Add("vm");
        if (w.Ready.Contains("proxmox")) keys.Add("proxmox");
        if (w.Ready.Contains("hyperv")) keys.Add("hyperv");
        if (w.Ready.Contains("unifi")) keys.Add("unifi");
        if (w.Ready.Contains("scc")) keys.Add("scc");
        if (w.Ready.Contains("sophos")) keys.Add("sophos");
        if (w.Ready.Contains("pfsense")) keys.Add("pfsense");
        if (w.Ready.Contains("linux")) keys.Add("linux");
        if (w.Ready.Contains("veeamrest")) keys.Add("veeamrest");
        if (w.Ready.Contains("storage")) keys.Add("storage");
        if (w.Ready.Contains("entra")) keys.Add("entra");
        if (w.Ready.Contains("duo")) keys.Add("duo");
        if (w.Ready.Contains("printix")) keys.Add("printix");
        if (w.Ready.Contains("bmc")) keys.Add("bmc");
        // Per-area arguments taken from the wizard, looked up without regard to case. Most entries
        // are added only when the wizard supplies non-null arguments. For "bmc", the arguments are
        // assigned whenever the area is ready, even if they are null, together with the
        // credentials.
        var over = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
        if (w.Ready.Contains("switch"))
            over["netCreds"] = await w.SwitchCredsAsync();          // Scan-Konten aus dem Assistenten
        if (w.UniFiScanArgs is { } ua) over["unifi"] = ua;
        if (w.SccScanArgs is { } scc) over["scc"] = scc;
        if (w.SophosScanArgs is { } sp) over["sophos"] = sp;
        if (w.LinuxScanArgs is { } lx) over["linux"] = lx;
        if (w.VeeamScanArgs is { } vb) over["veeamrest"] = vb;
        if (w.DuoScanArgs is { } du) over["duo"] = du;
        if (w.PrintixScanArgs is { } pr) over["printix"] = pr;
        if (w.Ready.Contains("bmc"))
        {
            over["bmc"] = w.BmcScanArgs;
            over["bmcCreds"] = await w.BmcCredsAsync();
        }
        if (w.ProxmoxScanArgs is { } pm) over["proxmox"] = pm;
        if (w.HyperVScanArgs is { } hv) over["hyperv"] = hv;
        // The page is shown before the run starts so progress is visible while RunAllAsync is
        // awaited.
        _shell.Navigate("scans");                          // Seite dazu im Blick
        await ScanCenter.RunAllAsync(keys, over);     // zentral über das Scan-Center
        UpdateButtons();
    }

    /// <summary>
    /// SetProgress(-1) shows an indeterminate progress bar. The summary and status change only when
    /// the engine returns an object, and the finally block always clears the progress and refreshes
    /// the buttons.
    /// </summary>
    internal async Task LoadAdAsync()
    {
        try
        {
            _shell.SetStatus(Lang.T("Lese Active Directory …"));
            _shell.SetProgress(-1, Lang.T("AD wird gelesen …"));
            if ((await AppState.TryCall("loadAD", null, true) is JsonObject s))
            {
                AppState.SetSummary(s);
                _shell.SetStatus(Lang.F("AD gelesen: {0} Systeme.", J.I(s, "servers")));
            }
        }
        finally { _shell.SetProgress(null); UpdateButtons(); }
    }

    /// <summary>
    /// The server list is loaded only when empty. Rows without a "kind" count as Windows because of
    /// the default.
    /// </summary>
    internal async Task ScanAllAsync()
    {
        try
        {
            if (AppState.ServerRows.Count == 0) await AppState.LoadServersAsync();
            var win = AppState.ServerRows.Where(r => J.S(r, "kind", "Windows") == "Windows").ToList();
            if (win.Count == 0)
            {
                Info(Lang.T("Es sind noch keine Windows-Server bekannt. Zuerst „AD lesen“."));
                return;
            }
            // Aktiv: ohne Angabe zur letzten Anmeldung oder innerhalb von activeDays Tagen
            int days = J.I(AppState.Hello, "activeDays", 90);
            // A server counts as active when lastLogon is missing or at most activeDays (default
            // 90). Example: lastLogon 30 is active, lastLogon 120 is not. This count is only
            // passed to the options dialog; filtering is left to the engine through "onlyActive".
            int active = win.Count(r => r?["lastLogon"] == null || J.I(r, "lastLogon") <= days);
            var dlg = new ScanOptionsWindow(Lang.F("{0} Windows-Server scannen", win.Count), null, win.Count, active, days, true)
                { Owner = _shell.Window };
            if (dlg.ShowDialog() != true) return;

            await StartScan(new JsonObject
            {
                ["all"] = true, ["onlyActive"] = dlg.OnlyActive, ["parallel"] = dlg.Parallel, ["updates"] = dlg.Updates
            });
        }
        finally { UpdateButtons(); }
    }

    /// <summary>Scannt die auf der Seite „Systeme“ markierten Windows-Server.</summary>
    private async Task ScanSelectedAsync()
    {
        try
        {
            // Names that AppState.Systems does not know are kept as Windows servers; only known
            // non-Windows entries are dropped.
            var sel = SystemsPage.SelectedNames?.ToList() ?? new List<string>();
            var names = sel.Where(n => !AppState.Systems.TryGetValue(n, out var k) || k == "Windows").ToList();

            if (names.Count == 0)
            {
                Info(sel.Count == 0
                    ? Lang.T("Bitte auf der Seite „Systeme“ einen oder mehrere Server markieren (Strg/Umschalt + Klick).")
                    : Lang.T("Unter den markierten Systemen ist kein Windows-Server. Switches über „Netzwerk-Scan“, VMware über „VMware-Scan“ aktualisieren."));
                // The Systems page opens only when nothing was marked; if the marked systems
                // simply contain no Windows server, the user stays on the current page.
                if (!sel.Any()) _shell.Navigate("systems");
                return;
            }

            // Unlike the full scan, the marked names are passed as the active count with day limit
            // 0, and the last flag is false.
            var dlg = new ScanOptionsWindow(
                names.Count == 1 ? Lang.F("{0} scannen", names[0]) : Lang.F("{0} markierte Server scannen", names.Count),
                names, names.Count, /*active*/ names.Count, 0, false)
            { Owner = _shell.Window };
            if (dlg.ShowDialog() != true) return;
            await StartScan(new JsonObject
            {
                ["names"] = new JsonArray(names.Select(n => (JsonNode?)n).ToArray()),
                ["parallel"] = dlg.Parallel,
                ["updates"] = dlg.Updates
            });
        }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// A null engine reply means failure and returns false without touching state. On success _win
    /// is set at once so the UI shows a running scan before the next scanState event arrives.
    /// </summary>
    internal async Task<bool> StartScan(JsonObject args, bool navigate = true)
    {
        var r = await AppState.TryCall("scan", args, true);
        if (r == null) return false;
        _win = true;
        _shell.SetStatus(Lang.F("Scan läuft … ({0} Server) – Fortschritt im Scan-Center bzw. unten rechts.", J.I(r, "count")));
        if (navigate) _shell.Navigate("systems");      // Seite „Systeme“ zeigt den Fortschritt
        ScanCenter.NotifyChanged();
        return true;
    }

    /// <summary>
    /// A scan already running is attached so the window shows its progress and cancel option. _net
    /// is set only when the dialog started a scan and Jobs confirms it runs.
    /// </summary>
    internal async Task NetScanAsync()
    {
        try
        {
            var info = await AppState.TryCall("netScanInfo", null, true);
            if (info == null) return;
            var running = J.B(info, "running");
            var dlg = new NetScanWindow(info) { Owner = _shell.Window };
            // Läuft schon ein Netzwerk-Scan: Fortschritt und Abbrechen im Fenster
            if (running) { await Jobs.RefreshAsync(); dlg.AttachRunning(); }
            dlg.ShowDialog();
            if (dlg.Started && Jobs.IsRunning("net"))
            {
                _net = true;
                _shell.SetStatus(Lang.T("Netzwerk-Scan läuft im Hintergrund – Fortschritt unten rechts."));
            }
        }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// Same flow as NetScanAsync, for VMware scans and the _vm flag.
    /// </summary>
    internal async Task VmScanAsync()
    {
        try
        {
            var info = await AppState.TryCall("vmScanInfo", null, true);
            if (info == null) return;
            var running = J.B(info, "running");
            var dlg = new VmScanWindow(info) { Owner = _shell.Window };
            // Läuft schon ein VMware-Scan: Fortschritt und Abbrechen im Fenster
            if (running) { await Jobs.RefreshAsync(); dlg.AttachRunning(); }
            dlg.ShowDialog();
            if (dlg.Started && Jobs.IsRunning("vm"))
            {
                _vm = true;
                _shell.SetStatus(Lang.T("VMware-Scan läuft im Hintergrund – Fortschritt unten rechts."));
            }
        }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// Only an explicit Yes sends "cancel"; the progress bar is cleared, and the flags wait for the
    /// engine's next state.
    /// </summary>
    private async Task CancelAsync()
    {
        try
        {
            if (MessageBox.Show(_shell.Window, Lang.T("Laufende Scans abbrechen? Bereits gescannte Server bleiben erhalten."),
                    Lang.T("Abbrechen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await AppState.TryCall("cancel", null, true);
            _shell.SetProgress(null);
        }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// Fallback chain for file names: the summary's domain, then the default domain from the engine
    /// greeting, then "Inventar".
    /// </summary>
    private string DomainName()
    {
        var d = J.S(AppState.Summary, "domain");
        if (d.Length == 0) d = J.S(AppState.Hello, "defaultDomain");
        return d.Length > 0 ? d : "Inventar";
    }
    /// <summary>
    /// Replaces every character the file system forbids in names with '_', for example "a:b"
    /// becomes "a_b".
    /// </summary>
    private static string Safe(string s)
    {
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    /// <summary>
    /// The suggested name carries the domain and a minute-precise timestamp. The start folder is
    /// used only if it exists, and the status changes only when the engine confirms the save.
    /// </summary>
    internal async Task SaveAsync()
    {
        var dir = ScanUi.ScanDir();                         // Scan-Ordner aus den Einstellungen
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = ProfileGate.IsProtected ? Lang.T("Scan speichern (verschlüsselt mit dem Profilschlüssel)") : Lang.T("Scan speichern"),
            Filter = "IT-SB-Health-Checker-Scan (*.jsonl)|*.jsonl",
            FileName = Safe($"Scan_{DomainName()}_{DateTime.Now:yyyyMMdd_HHmm}.jsonl"),
            InitialDirectory = Directory.Exists(dir) ? dir : null
        };
        if (dlg.ShowDialog(_shell.Window) != true) return;
        if ((await AppState.TryCall("save", new { path = dlg.FileName }, true)) != null)
            _shell.SetStatus(Lang.F("Gespeichert: {0}", dlg.FileName));
    }

    /// <summary>Kontextmenü unter „Datei": Scan speichern, Exporte, Log-Paket, Neue Sitzung.</summary>
    private ContextMenu BuildFileMenu()
    {
        // The local Add wraps each action in try/catch. The click handler is an async lambda with
        // a void return, so an unhandled exception would otherwise reach the dispatcher; here it
        // becomes a warning box.
        var m = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Fehler der Aktion als Meldung anzeigen
        void Add(string text, string glyph, Func<Task> a)
        {
            var it = new MenuItem { Header = text, Icon = new TextBlock { Text = glyph, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("IconFont") } };
            it.Click += async (_, _) => { try { await a(); } catch (Exception ex) { MessageBox.Show(_shell.Window, ex.Message, Lang.T("Datei"), MessageBoxButton.OK, MessageBoxImage.Warning); } };
            m.Items.Add(it);
        }
        Add(Lang.T("Scan speichern …"), "\uE74E", SaveAsync);
        m.Items.Add(new Separator());
        Add(Lang.T("Probleme als Excel-Arbeitsmappe …"), "\uE9F9", () => ExportProblems("xlsx"));
        Add("Probleme als CSV …", "\uE9F9", () => ExportProblems("csv"));
        Add(Lang.T("HTML-Bericht …"), "\uE8A5", ExportHtml);
        m.Items.Add(new Separator());
        Add(Lang.T("Log-Paket für Fehlersuche/Support …"), "\uE9D9", () => LogBundle.ExportAsync(_shell.Window));
        m.Items.Add(new Separator());
        Add(Lang.T("Neue leere Sitzung …"), "\uE8F4", NewSessionAsync);
        return m;
    }

    /// <summary>Klick auf den Datei-Button: Kontextmenü ausklappen (gleicher Weg auf jeder Seite).</summary>
    private Task FileMenuAsync()
    {
        // The target is set on every click so the menu, with its Bottom placement, opens directly
        // below the file button.
        _bFile.ContextMenu!.PlacementTarget = _bFile;
        _bFile.ContextMenu!.IsOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// format selects the filter, where anything other than "csv" gets the Excel filter, and it is
    /// also used as the file extension. The open prompt follows only when the engine confirms the
    /// export.
    /// </summary>
    private async Task ExportProblems(string format)
    {
        var dir = ScanUi.ScanDir();                         // Scan-Ordner aus den Einstellungen
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.F("Probleme exportieren{0}", ProfileGate.ExportHint),
            Filter = format == "csv" ? "CSV – alle Probleme (*.csv)|*.csv" : "Excel-Arbeitsmappe (*.xlsx)|*.xlsx",
            FileName = Safe($"Probleme_{DomainName()}_{DateTime.Now:yyyyMMdd}.{format}"),
            InitialDirectory = Directory.Exists(dir) ? dir : null
        };
        if (dlg.ShowDialog(_shell.Window) != true) return;
        _shell.SetStatus(Lang.T("Exportiere Probleme …"));
        if ((await AppState.TryCall("exportProblems", new { path = dlg.FileName, format }, true)) != null)
            AskOpen(dlg.FileName);
    }

    /// <summary>
    /// The indeterminate progress shown during the export is cleared in finally, even when the
    /// engine call throws.
    /// </summary>
    private async Task ExportHtml()
    {
        var dir = ScanUi.ScanDir();                         // Scan-Ordner aus den Einstellungen
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.F("HTML-Bericht speichern{0}", ProfileGate.ExportHint),
            Filter = "HTML-Bericht (*.html)|*.html",
            FileName = Safe(Lang.F("Bericht_{0}_{1:yyyyMMdd}.html", DomainName(), DateTime.Now)),
            InitialDirectory = Directory.Exists(dir) ? dir : null
        };
        if (dlg.ShowDialog(_shell.Window) != true) return;
        _shell.SetStatus(Lang.T("Erstelle HTML-Bericht …"));
        _shell.SetProgress(-1, Lang.T("HTML-Bericht …"));
        try
        {
            if ((await AppState.TryCall("exportHtml", new { path = dlg.FileName }, true)) != null)
                AskOpen(dlg.FileName);
        }
        finally { _shell.SetProgress(null); }
    }

    /// <summary>
    /// The status line is updated first; the file opens only on Yes.
    /// </summary>
    private void AskOpen(string path)
    {
        _shell.SetStatus(Lang.F("Gespeichert: {0}", path));
        if (MessageBox.Show(_shell.Window, Lang.F("Gespeichert:\n{0}\n\nJetzt öffnen?", path), "Export",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            ScanUi.OpenFile(path);
    }

    /// <summary>
    /// Shared information box for the scan commands' hints.
    /// </summary>
    private void Info(string text) =>
        MessageBox.Show(_shell.Window, text, "ALNOLIA System Health Checker", MessageBoxButton.OK, MessageBoxImage.Information);
}
