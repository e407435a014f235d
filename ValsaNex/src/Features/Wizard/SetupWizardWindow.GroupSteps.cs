using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ValsaNex.Core;
using ValsaNex.Features.Linux;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Storage;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Wizard;

public sealed partial class SetupWizardWindow : Window
{
    /// <summary>Baut Fenster, Felder und Schritte. <paramref name="explain"/>: der Assistent lief schon einmal –
    /// er öffnet dann auf der Zusammenfassung mit dem Stand jedes Bereichs.</summary>
    public SetupWizardWindow(bool explain)
    {
        // Summary mode: the constructor's last line then opens the last step instead of the first.
        _overview = explain;
        // -1 means the window was not opened for a single step. SingleStep sets the index, and
        // SingleReady relies on it.
        _single = -1;
        ScanUi.Theme(this);
        Title = explain ? Lang.T("Einrichtung – Übersicht – ALNOLIA System Health Checker") : Lang.T("Einrichtungsassistent") + " – ALNOLIA System Health Checker";
        Width = 1040; Height = 720; MinWidth = 820; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        static ComboBox Combo() => new() { IsEditable = true, Padding = new Thickness(6, 5, 6, 5) };
        static CheckBox Check(string text, bool on = false) => new()
        { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, IsChecked = on, Margin = new Thickness(0, 4, 0, 10) };
        static TextBlock Hint() => new() { Opacity = .75, FontSize = 11.5, Margin = new Thickness(0, -4, 0, 10), TextWrapping = TextWrapping.Wrap };
        static TextBox Lines() { var b = Box(); b.AcceptsReturn = true; b.TextWrapping = TextWrapping.Wrap; b.MinHeight = 54; return b; }
        static Button Btn(string text, RoutedEventHandler click, double width = double.NaN)
        {
            var b = new Button { Content = text, Width = width, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
            b.Click += click;
            return b;
        }

        // One label shared by _stIgnore, _vrIgnore and _vmIgnore.
        var cert = Lang.T("Zertifikat nicht prüfen (selbstsigniert) – Fingerabdruck wird gemerkt");
        _stUrl = Combo(); _stUser = Box(); _stIgnore = Check(cert);
        _steps = new(); _navGroups = new();
        _vg = new Group { Info = VendorGroups.Virtualization };
        _fw = new Group { Info = VendorGroups.Firewalls };
        _ufUrl = Combo(); _ufUser = Box(); _ufToken = Box(); _ufPw = Pw(); _ufKey = Pw(); _ufSites = new(); _ufNote = Hint();
        _ufIgnore = Check(Lang.T("Zertifikat nicht prüfen (selbstsigniert; nur für diese Verbindung)"));
        _ufProxy = Check(Lang.T("Über den Cloud-Connector vollständig lesen: Ports/PoE, Funk, Clients, Netze, WLANs, Firewall (Konsole ab UniFi OS 5.0.3)"));
        // Both radio buttons share a GroupName, so checking one clears the other; local is the
        // starting choice.
        _ufModeLocal = new RadioButton { Content = Lang.T("Lokal"), GroupName = "uf", IsChecked = true, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        _ufModeCloud = new RadioButton { Content = "Cloud (Site Manager)", GroupName = "uf", VerticalAlignment = VerticalAlignment.Center };
        _scUrl = Combo(); _scToken = Pw(); _scDoms = new(); _scNote = Hint();
        _soUrl = Combo(); _soUser = Box(); _soPw = Pw(); _soNote = Hint();
        _soIgnore = Check(Lang.T("Zertifikat nicht prüfen (selbstsigniertes Gerätezertifikat)"));
        _vrUrl = Combo(); _vrUser = Box(); _vrPw = Pw(); _vrIgnore = Check(cert); _vrNote = Hint();
        _duHost = Combo(); _duIkey = Box(); _duSkey = Pw(); _duNote = Hint();
        _ptTenant = Combo(); _ptClient = Box(); _ptSecret = Pw(); _ptNote = Hint();
        _pxUrl = Combo(); _pxToken = Box(); _pxSecret = Pw(); _pxNote = Hint();
        _pxIgnore = Check(Lang.T("Zertifikat nicht prüfen (selbstsigniertes Proxmox-Zertifikat) – Fingerabdruck wird gemerkt"));
        _hvHosts = Lines();
        _bmc = new Bmc.BmcSetupPanel();
        _lxTargets = new LinuxTargetList(); _lxUser = Box();
        _lxKeyState = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        _adDomain = Box(); _adUser = Box(); _adPw = Pw(); _adSso = Check("");
        // Checked from the start, unlike the other check boxes.
        _adLoad = Check(Lang.T("Danach gleich das Active Directory lesen (empfohlen – liefert Server und DCs für die nächsten Schritte)"), true);
        // Both events go to one handler, so it runs on every change of the box.
        _adSso.Checked += OnAdSsoChanged; _adSso.Unchecked += OnAdSsoChanged;
        _swHost = Box(); _swRanges = Lines(); _swCreds = new SshCredList();
        _swMod = new TextBlock { TextWrapping = TextWrapping.Wrap }; _swInstall = Btn(Lang.T("Posh-SSH installieren …"), OnInstallPoshSsh);
        _swDiag = Check(Lang.T("Beim Scan zusätzlich vollständige Diagnose je Switch lesen (show tech / display diagnostic-information)"));
        _vmServers = Box(); _vmUser = Box(); _vmPw = Pw(); _vmIgnore = Check(cert); _vmNote = Hint();
        _vmMod = new TextBlock { TextWrapping = TextWrapping.Wrap }; _vmInstall = Btn(Lang.T("PowerCLI installieren …"), OnInstallPowerCli);
        _enTenant = Box(); _enDevice = Check(Lang.T("Anmeldung per Device Code (Code auf einem anderen Gerät eingeben)"));
        _enApp = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        _enSetup = Btn(Lang.T("App einrichten …"), OnSetupEntraApp); _enSetup.Margin = new Thickness(0, 0, 8, 0);
        _enDelete = Btn(Lang.T("App löschen …"), OnDeleteEntraApp); _enDelete.IsEnabled = false;

        // Right side: header, page, busy line, result box, buttons.
        _stepNo = new TextBlock { Opacity = .65, FontSize = 12 };
        _title = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 4) };
        _sub = new TextBlock { Opacity = .8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        _host = new ContentControl();
        _resIcon = new TextBlock { FontSize = 18, Margin = new Thickness(0, 0, 10, 0) };
        _resText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var res = new DockPanel();
        DockPanel.SetDock(_resIcon, Dock.Left);
        res.Children.Add(_resIcon);
        res.Children.Add(new ScrollViewer { Content = _resText, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _resBox = new Border { Child = res, Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        _busy = new ProgressBar { IsIndeterminate = true, Height = 3, Margin = new Thickness(0, 10, 0, 4), Visibility = Visibility.Collapsed };
        _busyText = new TextBlock { Opacity = .8, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _busyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _busyTimer.Tick += OnBusyTick;
        _save = Check(Lang.T("Zugangsdaten nach erfolgreichem Test verschlüsselt im Tresor speichern (Master-Passwort bzw. Windows Hello) – beim nächsten Start ohne erneute Eingabe"));
        // The back button is docked at the left edge, so Btn's default left margin of 8 is
        // removed.
        _back = Btn(Lang.T("Zurück"), OnBack, 110); _back.Margin = new Thickness(0);
        _skip = Btn(Lang.T("Überspringen"), OnSkip, 110);
        _test = Btn(Lang.T("Testen"), OnTest, 110);
        _scanNow = Btn(Lang.T("Verfügbares jetzt scannen"), OnScanNow);
        _next = Btn(Lang.T("Weiter"), OnNext, 110);
        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(_back, Dock.Left);
        buttons.Children.Add(_back);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var b in new[] { _skip, _test, _scanNow, _next }) right.Children.Add(b);
        buttons.Children.Add(right);
        var foot = new StackPanel();
        // Children stack top to bottom in this order: busy bar, busy text, result box, vault
        // option, buttons.
        foreach (var e in new UIElement[] { _busy, _busyText, _resBox, _save, buttons }) foot.Children.Add(e);
        var head = new StackPanel();
        foreach (var e in new UIElement[] { _stepNo, _title, _sub }) head.Children.Add(e);
        // A DockPanel gives its last child the remaining space. So head and foot are docked first,
        // and the scrolling page content is added last.
        var page = new DockPanel { Margin = new Thickness(28, 20, 28, 18) };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        page.Children.Add(head);
        page.Children.Add(foot);
        page.Children.Add(new ScrollViewer { Content = _host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) });

        // Left side: the step list on the accent colour (white text, see BuildNav).
        _nav = new StackPanel { Margin = new Thickness(10, 14, 10, 14) };
        _nav.Children.Add(new TextBlock { Text = Lang.T("Einrichtungsassistent"), Foreground = Brushes.White, FontSize = 15,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 10) });
        var side = new Border { Background = Theme.Accent, Child = new ScrollViewer { Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        _root = new Grid();
        // A fixed 250-pixel step list; the page in column 1 takes the rest.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        _root.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(page, 1);
        _root.Children.Add(side);
        _root.Children.Add(page);
        Content = _root;

        KeyDown += OnKeyDown;
        Loaded += OnLoaded;
        Closing += OnClosing;
        // DefineSteps must fill _steps before BuildNav and Go read it.
        CreatePickers();
        DefineSteps();
        BuildNav();
        // With explain the last step is shown, which is the summary; otherwise the first step is
        // shown.
        Go(explain ? _steps.Count - 1 : 0);
    }

    /// <summary>Index eines Schritts in der Seitenfolge, -1 wenn es ihn nicht gibt.</summary>
    internal int StepIndex(string key) => _steps.FindIndex(x => x.Key == key);

    /// <summary>Öffnet nur diesen Schritt (aus dem Scan-Center). Ein Anbieter einer Gruppe öffnet die Gruppe mit
    /// seinen Eingaben, „gruppe:add“ bzw. „storage:add“ die Auswahl der Hersteller.</summary>
    public void SingleStep(string step)
    {
        // The part before the first ':' is the step key, e.g. "firewall:add" → "firewall". A
        // string without ':' is used whole.
        var key = step.Split(':')[0];
        // The key may be a group's own step or one of its providers; in both cases the group is
        // found.
        var g = GroupOfStep(key) ?? GroupOfMember(key);
        // A provider opens on its group's page, so the group key decides the index.
        int i = StepIndex(g?.Key ?? key);
        // An unknown key leaves the window, its title and _single unchanged.
        if (i < 0) return;
        // A provider key opens its inputs and lists it again, even if it was removed earlier.
        // Added and Removed stay disjoint.
        if (g != null && g.Key != key) { g.Edit = key; g.Added.Add(key); g.Removed.Remove(key); }
        else if (g != null) g.Picking = step.EndsWith(":add");
        else if (key == "storage") _stPicking = step.EndsWith(":add");
        _single = i;
        Title = Lang.F("Einrichten: {0} – ALNOLIA System Health Checker", _steps[i].Title);
        Go(i);
    }

    /// <summary>„Jetzt scannen“ im Einzelschritt: bereit ist nur dieser Bereich (bei einer Gruppe deren
    /// getestete Anbieter), nicht was sonst noch eingerichtet ist.</summary>
    void SingleReady()
    {
        // Only valid after SingleStep has set _single to a real index.
        var s = _steps[_single];
        // Cleared first, so areas set up elsewhere are not scanned together with this one.
        Ready.Clear();
        // Only listed providers whose last test ended Ok or Warn count. Untested and failed ones
        // are left out.
        if (GroupOfStep(s.Key) is { } g) Ready.UnionWith(Listed(g).Where(x => x.State is St.Ok or St.Warn).Select(x => x.Key));
        // WinRM has no scan of its own: the Windows server scan starts under the AD key.
        else Ready.Add(s.Key == "winrm" ? "ad" : s.Key);
    }

    /// <summary>Scan-Konten der Switches aus dem Assistenten (Reihenfolge und abgewählte berücksichtigt).</summary>
    public async Task<JsonArray> SwitchCredsAsync() => await _swCreds.PrepareAsync();

    /// <summary>
    /// Everything up to the first '\n', e.g. "a\nb" → "a". Text without a newline is returned
    /// whole.
    /// </summary>
    static string FirstLine(string s) => s.Split('\n')[0];

    /// <summary>Aktuellen Schritt neu aufbauen (z. B. nach dem Wechsel lokal/Cloud bei UniFi).</summary>
    void Render() { _steps[_i].View = null; Go(_i); }

    /// <summary>Alle bereit = Ok, keiner = Fail, sonst Warn; ohne Ergebnis default (Open). Dazu eine Zeile je Ergebnis.</summary>
    static (St, string) Aggregate(IEnumerable<(string Name, St State, string Msg)> all)
    {
        var l = all.ToList();
        // With no entries this returns the default tuple: St's default value and a null text.
        if (l.Count == 0) return default;
        // Ok needs every entry Ok and Fail needs every entry Fail. Any mix, or an Open entry,
        // gives Warn: [Ok, Fail] → Warn, [Fail, Fail] → Fail, [Open] → Warn.
        var st = l.All(x => x.State == St.Ok) ? St.Ok : l.All(x => x.State == St.Fail) ? St.Fail : St.Warn;
        // One line per entry, in input order, e.g. "✓ name: first line of message". Warn gets ⚠,
        // and every other state, Open included, gets ✗.
        return (st, string.Join("\n", l.Select(x => $"{(x.State == St.Ok ? "✓" : x.State == St.Warn ? "⚠" : "✗")} {x.Name}: {FirstLine(x.Msg)}")));
    }

    (St, string) StAggregate() => Aggregate(_stResults.Select(r => (r.Key, r.Value.st, r.Value.msg)));

    /// <summary>Eingetragene Anbieter einer Gruppe: eingerichtet, getestet oder hier hinzugefügt – ohne die entfernten.</summary>
    IEnumerable<Step> Listed(Group g) => g.Steps.Where(s => !g.Removed.Contains(s.Key)
        && (g.Added.Contains(s.Key) || s.State != St.Open || ConfigInfo(s.Key).Info.Length > 0));

    static Button Small(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        // The discards drop sender and event args, so callers pass plain actions.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Seite einer Gruppe: Liste der eingetragenen Anbieter, Auswahl beim Hinzufügen oder die Eingaben eines Anbieters.</summary>
    FrameworkElement BuildGroup(Group g)
    {
        // Runs on every build of the page, not only the first.
        g.Preload?.Invoke();
        // The group's own step must exist; its View is what Show clears.
        var head = StepOf(g.Key)!;
        var sp = new StackPanel();
        // Ignored while a test runs, so the page is not rebuilt under it. Clearing the group
        // step's View makes Go build the page again from the current Edit and Picking state.
        void Show() { if (_busyFlag) return; head.View = null; Go(_i); }
        // Three modes, checked in this order: the inputs of one provider, the vendor picker, the
        // list. An Edit key that names no step falls through to the other two.
        if (g.Edit != null && StepOf(g.Edit) is { } e)
        {
            var list = Lang.T("Zur Liste");
            var back = Small("← " + list, () => { g.Edit = null; Show(); });
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.Margin = new Thickness(0, 0, 0, 10);
            sp.Children.Add(back);
            sp.Children.Add(new TextBlock { Text = e.Title, FontSize = 16, FontWeight = FontWeights.SemiBold });
            sp.Children.Add(new TextBlock { Text = e.Sub, Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12) });
            // The provider's inputs are built anew on each visit and stored on its step.
            sp.Children.Add(e.View = e.Build());
            sp.Children.Add(new TextBlock { Text = Lang.F("„Verbindung testen“ prüft nur diesen Zugang; „{0}“ zeigt alle Einträge mit Zustand. Weitere über „{1}“.", list, g.Info.AddText),
                Opacity = .7, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
            return sp;
        }
        // The picker lists every provider of the group, listed or not. Choosing one ends picking,
        // opens its inputs and marks it added.
        if (g.Picking)
        {
            foreach (var s in g.Steps)
            {
                var v = g.Info.ByStep(s.Key);
                var listed = Listed(g).Contains(s);
                var icon = FirewallVendors.Icon(v, 20);
                icon.Margin = new Thickness(0, 0, 12, 0);
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = v.Title, FontWeight = FontWeights.SemiBold });
                text.Children.Add(new TextBlock { Text = v.Access + " · " + (listed ? Lang.T("bereits eingetragen – öffnet die Eingaben (weitere Adressen im Einstellungsdialog)") : Lang.T("neu – Zugang eintragen")),
                    Opacity = .75, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
                var tile = new StackPanel { Orientation = Orientation.Horizontal };
                tile.Children.Add(icon);
                tile.Children.Add(text);
                var b = new Button { Content = tile, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8) };
                b.Click += (_, _) => { g.Picking = false; g.Edit = s.Key; g.Added.Add(s.Key); g.Removed.Remove(s.Key); Show(); };
                sp.Children.Add(b);
            }
            return sp;
        }
        foreach (var s in Listed(g))
        {
            var (glyph, brush) = StateGlyph(s.State);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var edit = Small(Lang.T("Bearbeiten"), () => { g.Edit = s.Key; Show(); });
            // Removing only hides the provider in the wizard and in "scan now"; settings and vault
            // entries stay, as the tooltip says.
            var drop = Small("✕", () => { g.Removed.Add(s.Key); g.Added.Remove(s.Key); Show(); });
            drop.ToolTip = Lang.T("Nicht mehr verwenden (Assistent und „Verfügbares jetzt scannen“). Gespeicherte Einstellungen und Tresor-Einträge bleiben – löschen im Einstellungsdialog bzw. auf der Seite „Tresor“.");
            // drop is added first, so it sits rightmost with edit to its left. The text added last
            // fills the rest of the row.
            DockPanel.SetDock(drop, Dock.Right); DockPanel.SetDock(edit, Dock.Right);
            row.Children.Add(drop); row.Children.Add(edit);
            var icon = Icons.Glyph(glyph, 16, brush);
            icon.Margin = new Thickness(0, 1, 8, 0);
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            var cfg = ConfigInfo(s.Key).Info;
            // A tested provider shows the first line of its result, and an untested one its saved
            // settings. Otherwise the "new" hint is shown.
            row.Children.Add(new TextBlock { Text = s.Title + ": " + (s.State != St.Open ? FirstLine(s.Result) : cfg.Length > 0 ? cfg : Lang.T("neu – Zugang eintragen")),
                TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(row);
        }
        // Rows are only added by the loop above, so an empty panel means no listed provider.
        if (sp.Children.Count == 0)
            sp.Children.Add(new TextBlock { Text = Lang.F("Kein Eintrag – „{0}“ oder den Schritt überspringen.", g.Info.AddText), Opacity = .8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var add = Small(g.Info.AddText, () => { g.Picking = true; Show(); });
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 6, 0, 0);
        sp.Children.Add(add);
        return sp;
    }

    /// <summary>Test einer Gruppe: mit offenen Eingaben nur dieser Anbieter, sonst jeder eingetragene.</summary>
    async Task<(St, string)> TestGroupAsync(Group g)
    {
        // With open inputs only that provider is tested. With no listed provider the list is
        // empty, and Aggregate returns its default.
        var list = g.Edit != null ? new List<Step> { StepOf(g.Edit)! } : Listed(g).ToList();
        foreach (var s in list)
        {
            // Holds the provider currently under test and is updated before each test.
            _busyWhat = s.Title;
            // A throwing test becomes Fail with the exception text, so the remaining providers are
            // still tested.
            try { (s.State, s.Result) = await s.Test(); }
            catch (Exception ex) { s.State = St.Fail; s.Result = ex.Message; }
        }
        // The single provider's own result is returned, and the list is not rebuilt.
        if (g.Edit != null) return (list[0].State, list[0].Result);
        // The list shows each provider's state, so it is rebuilt once the test has finished.
        Dispatcher.BeginInvoke(() => RebuildIf(g.Key));
        return Aggregate(list.Select(s => (s.Title, s.State, s.Result)));
    }

    /// <summary>Storage-Seite für einen Hersteller öffnen: neues System (url null) oder ein eingetragenes.</summary>
    void StOpen(string vendor, string? url)
    {
        // With url null the condition never holds, so no saved system is matched.
        var s = StSystems().FirstOrDefault(x => url != null && J.S(x, "url", "") == url);
        // Opening the inputs ends picking; a null _stEditUrl marks a new system.
        _stEdit = vendor; _stEditUrl = url; _stPicking = false;
        _stUrl.Text = url ?? "";
        _stUser.Text = J.S(s, "user", "");
        _stIgnore.IsChecked = J.B(s, "ignoreCert", false);
        // Cleared so that Go builds the storage page with the new inputs.
        StepOf("storage")!.View = null;
        Go(StepIndex("storage"));
    }

    /// <summary>Storage-Seite: Liste der Systeme, Auswahl des Herstellers oder die Eingaben eines Systems.</summary>
    FrameworkElement BuildStorage()
    {
        // Started without waiting; the page is built now with what is already known.
        if (_stInfo == null) _ = LoadStorageInfoAsync();
        var sp = new StackPanel();
        if (_stEdit != null)
        {
            // Leaving the inputs is ignored while a test runs.
            var back = Small("← " + Lang.T("Zur Storage-Liste"), () => { if (_busyFlag) return; _stEdit = null; _stEditUrl = null; Render(); });
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.Margin = new Thickness(0, 0, 0, 10);
            sp.Children.Add(back);
            var v = StorageVendors.Get(_stEdit);
            sp.Children.Add(new TextBlock { Text = v?.Title ?? _stEdit, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
            sp.Children.Add(Field(v?.AddressHint ?? Lang.T("Adresse (URL)"), _stUrl));
            var pick = StPick(_stEdit);
            sp.Children.Add(Free(pick));
            sp.Children.Add(Pair(v?.UserHint ?? Lang.T("Benutzer"), _stUser, Lang.T("Kennwort"), pick.SecretField));
            sp.Children.Add(Free(_stIgnore));
            // Shown only for an existing system with known credentials, matching the hint to leave
            // the password empty.
            if (_stEditUrl != null && StHasCred(_stEdit, _stEditUrl))
                sp.Children.Add(new TextBlock { Text = Lang.T("✓  Zugang für diese Adresse ist aus dem Tresor bzw. der Sitzung bekannt – zum erneuten Testen Kennwort leer lassen."),
                    Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            if (v != null) { var help = ScanUi.HelpButton(v.Help, Lang.T("Schritt-für-Schritt-Anleitung")); help.HorizontalAlignment = HorizontalAlignment.Left; sp.Children.Add(help); }
            // Without a vendor the text starts with a space (" „Verbindung …"), which TrimStart
            // removes.
            sp.Children.Add(new TextBlock { Text = Lang.F("{0} „Verbindung testen“ prüft nur dieses System und merkt es sich; „Zur Storage-Liste“ zeigt alle Systeme mit Zustand. Rohantworten für den Test: im Scan-Center unter Storage → „Einstellungen …“.", v?.Description ?? "").TrimStart(),
                Opacity = .7, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            return sp;
        }
        if (_stPicking)
        {
            // Every vendor is offered. Choosing one opens the inputs for a new system (url null).
            foreach (var v in StorageVendors.All)
            {
                var tile = new StackPanel { Orientation = Orientation.Horizontal };
                var icon = StorageVendors.Icon(v, 20);
                icon.Margin = new Thickness(0, 0, 12, 0);
                tile.Children.Add(icon);
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = v.Title, FontWeight = FontWeights.SemiBold });
                text.Children.Add(new TextBlock { Text = v.Access, Opacity = .75, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
                tile.Children.Add(text);
                var b = new Button { Content = tile, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8) };
                var key = v.Key;
                b.Click += (_, _) => StOpen(key, null);
                sp.Children.Add(b);
            }
            return sp;
        }
        foreach (var s in StSystems())
        {
            var url = J.S(s, "url", "");
            var vendor = J.S(s, "vendor", "");
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Ignored while a test runs.
            var check = Small(Lang.T("Zugang prüfen"), () => { if (!_busyFlag) StOpen(vendor, url); });
            DockPanel.SetDock(check, Dock.Right);
            row.Children.Add(check);
            var icon = StorageVendors.Icon(StorageVendors.Get(vendor), 16);
            icon.Margin = new Thickness(0, 1, 8, 0);
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            var name = J.S(s, "name", "");
            // The last test result for this URL wins. Without one, the row only shows whether
            // credentials are known.
            var state = _stResults.TryGetValue(url, out var r) ? StateGlyph(r.st).Item1 + " " + FirstLine(r.msg)
                : StHasCred(vendor, url) ? Lang.T("Zugang bekannt (Tresor/Sitzung)") : Lang.T("Kennwort fehlt");
            // An unnamed system shows its URL.
            row.Children.Add(new TextBlock { Text = (name.Length > 0 ? name : url) + ": " + state, TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(row);
        }
        if (sp.Children.Count == 0)
            sp.Children.Add(new TextBlock { Text = Lang.T("Noch kein Storage-System eingetragen. Über „+ Storage hinzufügen“ den Hersteller wählen und den Zugang eintragen – oder den Schritt überspringen."),
                Opacity = .8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var add = Small(Lang.T("+ Storage hinzufügen"), () => { if (_busyFlag) return; _stPicking = true; Render(); });
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 6, 0, 0);
        sp.Children.Add(add);
        sp.Children.Add(new TextBlock { Text = Lang.T("Alle Storage-Zugriffe lesen nur (Positivliste). Zugangsdaten bleiben im Tresor bzw. 15 Minuten in der Sitzung. „Alle testen“ prüft jedes eingetragene System; im Scan-Center erscheinen alle in der Karte „Storage“, die Auswertung auf der Seite „Speicher (Storage)“."),
            Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        return sp;
    }

    /// <summary>Entra-Seite: eigene App (einrichten/löschen), Tenant und Anmeldung per Device Code.</summary>
    FrameworkElement BuildEntra()
    {
        // Loading starts without waiting, as on the storage page.
        if (_enAppInfo == null) _ = LoadEntraAppAsync();
        var sp = new StackPanel();
        sp.Children.Add(Free(_enApp));
        var btns = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        btns.Children.Add(Free(_enSetup));
        btns.Children.Add(Free(_enDelete));
        sp.Children.Add(btns);
        sp.Children.Add(Field(Lang.T("Tenant (Domäne oder Tenant-ID)"), _enTenant));
        sp.Children.Add(Free(_enDevice));
        sp.Children.Add(new TextBlock { Text = Lang.T("Test: Anmeldung und eine Leseabfrage (Name des Tenants). Zum Scannen genügt mindestens die Rolle „Globaler Leser“; Protokolle brauchen Entra ID P1, Risiken P2. Das Token bleibt nur im Arbeitsspeicher und wird nach dem Test verworfen – der eigentliche Scan meldet sich erneut an."),
            Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        return sp;
    }

    // ---- Hooks for the self-tests (SshCredSelfTest, LinuxSelfTest) ----
    internal async Task TestGoAsync(int i) { await LoadInfoAsync(false); Go(i); }
    internal SshCredList TestSwitchCreds => _swCreds;
    internal void TestSwitchHosts(string hosts) => _swHost.Text = hosts;
    internal async Task<string> TestRunCurrentAsync()
    {
        var s = _steps[_i];
        await RunTestAsync(s);
        // The state's enum name, then the result text, e.g. "Ok: …".
        return $"{s.State}: {s.Result}";
    }
}
