/*
 * Builds the whole layout in code: a four-row grid holding a search and toolbar row, a collapsible
 * notice bar, a sidebar tree beside the page host, and a status row, with a command palette laid
 * over all rows. Pages come from PageRegistry.Discover. Each page is created on its first
 * navigation and then reused. Tree selection, Nav events and palette entries all lead to
 * NavigateAsync. After loading, StartAsync activates a profile, starts the engine, opens a scan
 * given as an argument, runs the startups in order, then adds the theme and Info buttons. When a
 * smoke directory is given, it screenshots every page, runs the self-tests and closes. The status
 * and progress setters move their work to the dispatcher thread, so other threads may call them.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ValsaNex.Core;
using ValsaNex.Core.Search;

namespace ValsaNex;

/// <summary>
/// Hauptfenster und Shell: Seitenleiste aller [Page]-Seiten, Menüleiste der Startups,
/// Hinweisleiste, Statuszeile und Befehlspalette; startet die Engine und die Startups.
/// </summary>
public sealed class MainWindow : Window, IShell
{
    /// <summary>Befehle der Startups für die Befehlspalette (Strg+K).</summary>
    public static List<PaletteItem> PaletteCommands { get; } = [];

    /// <summary>
    /// Prefers the informational version attribute, falls back to the three-part assembly version,
    /// and is empty when neither exists.
    /// </summary>
    public static string AppVersion
    {
        get
        {
            var asm = typeof(MainWindow).Assembly;
            var v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? asm.GetName().Version?.ToString(3) ?? "";
            // Build metadata after '+' is cut, e.g. "2.1.0+abc123" becomes "2.1.0".
            int plus = v.IndexOf('+');
            // A '+' at index 0 is not treated as a separator, so the whole string is kept.
            return plus > 0 ? v[..plus] : v;
        }
    }

    public static string AppCopyright =>
        typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright is { Length: > 0 } c ? c
            : "© " + DateTime.Now.Year + " " + AppBrand.Company + ", " + AppBrand.LicenseContact;

    /// <summary>Bricht den Copyright-Text in Zeilen um (nach dem ersten Komma und an jedem " · ").</summary>
    public static string CopyrightLines(string c)
    {
        // Example "A, B · C, D": the first ", " is at index 1, giving "A\nB · C, D", and the
        // replace yields "A\nB\nC, D". Only the first comma is broken, and a ", " at index 0 is
        // left alone.
        int i = c.IndexOf(", ", StringComparison.Ordinal);
        return (i > 0 ? c[..i] + "\n" + c[(i + 2)..] : c).Replace(" · ", "\n");
    }

    public ContentControl PageHost { get; } = new();
    public TextBox TxtSearch { get; } = new() { Width = 320, Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
    public string? CurrentPageKey { get; private set; }
    public object? CurrentPageArg { get; private set; }
    /// <summary>
    /// Reads whatever PageHost shows, which NavigateAsync sets to the cached instance of the
    /// current page.
    /// </summary>
    public object? CurrentPageInstance => PageHost.Content;
    public bool NoticeVisible => _notice.Visibility == Visibility.Visible;
    public string NoticeText => _noticeText.Text;
    Window IShell.Window => this;

    /// <summary>
    /// Discovered once at construction. This order sets the sidebar group order, the palette order,
    /// the first page shown after start and the smoke test order.
    /// </summary>
    readonly List<PageInfo> _pages = PageRegistry.Discover();
    readonly TreeView _nav = new() { BorderThickness = new Thickness(0), Padding = new Thickness(4) };
    /// <summary>
    /// Maps each page key to its tree item; _badges does the same for the badge border. BuildNav
    /// fills both, and Navigate and SetBadge look keys up here.
    /// </summary>
    readonly Dictionary<string, TreeViewItem> _items = [];
    readonly Dictionary<string, Border> _badges = [];
    readonly StackPanel _bar = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Maps toolbar group names to their button panels inside _bar.
    /// </summary>
    readonly Dictionary<string, StackPanel> _groups = [];
    readonly Border _notice = new() { Padding = new Thickness(12, 6, 12, 6), Visibility = Visibility.Collapsed };
    readonly TextBlock _noticeText = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    readonly Button _noticeBtn = new() { Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Replaced by each ShowNotice; HideNotice leaves it set.
    /// </summary>
    Func<Task>? _noticeAction;
    readonly Border _empty = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock _emptyText = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 15, MaxWidth = 560,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
    readonly TextBlock _status = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _progText = new() { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly ProgressBar _progress = new() { Width = 160, Height = 10, Visibility = Visibility.Collapsed };
    readonly CommandPalette _palette;
    readonly SearchSuggest _suggest;
    /// <summary>
    /// True while NavigateAsync selects a tree item itself, so the SelectedItemChanged handler does
    /// not start a second navigation.
    /// </summary>
    bool _selecting;
    /// <summary>
    /// The last text the engine's busy handler wrote, used to tell its own progress display from
    /// one shown by another caller.
    /// </summary>
    string? _busyText;
    /// <summary>
    /// Null until StartAsync adds the theme button; ShowTheme dereferences it.
    /// </summary>
    Button? _theme;

    public MainWindow()
    {
        Title = "ALNOLIA System Health Checker";
        Width = 1400; Height = 900;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A resource reference keyed by the Window type, so the style follows theme resource
        // changes.
        SetResourceReference(StyleProperty, typeof(Window));

        var root = new Grid();
        // Rows are header, notice bar, body taking the remaining height, and status line.
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = h });

        // Kopfzeile: Schnellsuche links, Menüleiste der Startups daneben
        var top = new DockPanel { Margin = new Thickness(8, 6, 8, 6) };
        Grids.SetPlaceholder(TxtSearch, Lang.T("Suchen …"));
        TxtSearch.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(TxtSearch, Dock.Left);
        top.Children.Add(TxtSearch);
        top.Children.Add(_bar);
        root.Children.Add(top);
        // Kept in a field so the smoke search test can drive it.
        _suggest = new SearchSuggest(TxtSearch);

        // Hinweisleiste (Lizenz, gemischte Scans …)
        _notice.Background = Theme.Card;
        _notice.BorderBrush = Theme.Line;
        _notice.BorderThickness = new Thickness(0, 1, 0, 1);
        var nd = new DockPanel();
        var hide = new Button { Content = "\uE711", FontFamily = Icons.Font, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(8, 0, 0, 0),
            ToolTip = Lang.T("Hinweis ausblenden") };
        hide.Click += (_, _) => HideNotice();
        // Does nothing while no action has been set.
        _noticeBtn.Click += async (_, _) => { if (_noticeAction != null) await _noticeAction(); };
        DockPanel.SetDock(hide, Dock.Right); DockPanel.SetDock(_noticeBtn, Dock.Right);
        nd.Children.Add(hide); nd.Children.Add(_noticeBtn); nd.Children.Add(_noticeText);
        _notice.Child = nd;
        Grid.SetRow(_notice, 1);
        root.Children.Add(_notice);

        // Seitenleiste und Seitenbereich
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The sidebar is 250 units wide and scrolls vertically when the tree is taller.
        body.Children.Add(new ScrollViewer { Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var host = new Grid { Margin = new Thickness(12, 8, 12, 8) };
        Grid.SetColumn(host, 1);
        _empty.Background = Theme.Back;
        _empty.Child = _emptyText;
        host.Children.Add(PageHost);
        // Added after PageHost in the same grid cell, so when visible it lies over the page.
        host.Children.Add(_empty);
        body.Children.Add(host);
        Grid.SetRow(body, 2);
        root.Children.Add(body);
        // Fills _items and _badges, which Navigate and SetBadge need.
        BuildNav();

        var status = new DockPanel { Margin = new Thickness(10, 4, 10, 4) };
        // The progress bar is added first, so it sits at the far right with its text to the left,
        // and the status text fills the rest.
        DockPanel.SetDock(_progress, Dock.Right); DockPanel.SetDock(_progText, Dock.Right);
        status.Children.Add(_progress); status.Children.Add(_progText); status.Children.Add(_status);
        Grid.SetRow(status, 3);
        root.Children.Add(status);

        // The palette gets a function rather than a list, so commands added to PaletteCommands
        // after construction are included whenever it is evaluated.
        _palette = new CommandPalette(() => _pages.Select(p => new PaletteItem { Glyph = p.Attr.Glyph, Title = Lang.T(p.Attr.Title),
            Sub = Lang.T(p.Attr.Group), Group = "Seiten", Run = () => Navigate(p.Attr.Key) }).Concat(PaletteCommands));
        // Spanning all four rows lets the palette cover the whole window.
        Grid.SetRowSpan(_palette, 4);
        root.Children.Add(_palette);
        Content = root;

        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown reaches the window before the focused control, such as the search
            // box, and Handled keeps the key from going further.
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control) { _palette.Open(); e.Handled = true; }
            else if (e.Key == Key.F && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { Navigate("advsearch"); e.Handled = true; }
        };
        // Pages hold no reference to the window; navigation and badges arrive through Nav.
        Nav.Requested += (p, a) => Dispatcher.BeginInvoke(() => Navigate(p, a));
        // BeginInvoke queues the work on the UI thread, so these events may be raised from any
        // thread.
        Nav.BadgeRequested += (p, n, sev) => Dispatcher.BeginInvoke(() => SetBadge(p, n, sev));
        AppState.SummaryChanged += () => Dispatcher.BeginInvoke(() =>
        {
            // A summary with at least one server hides the empty state; a summary with none leaves
            // it as it is.
            if (J.I(AppState.Summary, "servers") > 0) _empty.Visibility = Visibility.Collapsed;
        });
        // BusyChanged also comes from the caller's thread. A bar another caller shows keeps its
        // text; the engine's count fills only an idle bar or its own.
        AppState.Engine.BusyChanged += n => Ui(() =>
        {
            // If the bar is visible with text other than the engine's last text, another caller
            // owns it and this count is dropped.
            if (_progress.Visibility == Visibility.Visible && _progText.Text != _busyText) return;
            // A count above zero shows a running bar and a count of zero hides it. For n = 2 the
            // text ends in " (2)". _busyText is assigned inside the argument so the next event can
            // compare against it.
            SetProgress(n > 0 ? -1 : null, _busyText = Lang.T("Engine arbeitet …") + " (" + n + ")");
        });
        // StartAsync waits for Loaded, so its dialogs can use this window as owner.
        Loaded += async (_, _) => await StartAsync();
    }

    void BuildNav()
    {
        // Pages without a group are collected under an empty key.
        foreach (var g in _pages.GroupBy(p => p.Attr.Group ?? ""))
        {
            var gi = new TreeViewItem { Header = new TextBlock { Text = Lang.T(g.Key), FontWeight = FontWeights.SemiBold, Opacity = 0.7 },
                IsExpanded = true, Focusable = false, Margin = new Thickness(0, 6, 0, 0) };
            _nav.Items.Add(gi);
            foreach (var p in g)
            {
                var badge = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(6, 0, 0, 0),
                    Visibility = Visibility.Collapsed, Child = new TextBlock { FontSize = 11, Foreground = Brushes.White } };
                // Each badge starts collapsed and becomes visible only through SetBadge with a
                // count above zero.
                _badges[p.Attr.Key] = badge;
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                head.Children.Add(new TextBlock { Text = p.Attr.Glyph, FontFamily = Icons.Font, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                head.Children.Add(new TextBlock { Text = Lang.T(p.Attr.Title) });
                head.Children.Add(badge);
                // All items of a group exist before the placing pass, so a parent later in the
                // same group is found. A parent in a later group is not yet in _items, and such a
                // page falls back to its group header.
                _items[p.Attr.Key] = new TreeViewItem { Header = head, Tag = p.Attr.Key, IsExpanded = true };
            }
            // A page with a Parent sits under that page; without one (or an unknown one) under its group.
            foreach (var p in g)
                (p.Attr.Parent is { Length: > 0 } par && _items.TryGetValue(par, out var pi) ? pi : gi).Items.Add(_items[p.Attr.Key]);
        }
        // A group header has no string Tag and is ignored; selecting the page already shown does
        // nothing.
        _nav.SelectedItemChanged += (_, e) =>
        {
            if (!_selecting && e.NewValue is TreeViewItem { Tag: string key } && key != CurrentPageKey) Navigate(key);
        };
    }

    /// <summary>
    /// Unknown page keys are ignored. A count of zero or less hides the badge but still updates its
    /// colour and text.
    /// </summary>
    void SetBadge(string page, int count, string sev)
    {
        if (!_badges.TryGetValue(page, out var b)) return;
        b.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        b.Background = Theme.Sev(sev);
        ((TextBlock)b.Child).Text = count.ToString();
    }

    /// <summary>Profil wählen, Engine starten, Startups in ihrer Reihenfolge ausführen; danach --open und --smoke.</summary>
    async Task StartAsync()
    {
        // The profile is set before the engine starts, because the engine inherits its folder.
        var arg = App.ProfileArg;
        // With no argument the last used profile is activated. With one, it is tried as an id
        // first, then as a name ignoring case; if neither matches, null goes to Activate.
        Profiles.Activate(arg == null ? Profiles.Get(Profiles.LastId)
            : Profiles.Get(arg) ?? Profiles.All.FirstOrDefault(p => string.Equals(p.Name, arg, StringComparison.OrdinalIgnoreCase)));
        // Asked once the last profile is active, so the window starts on it and a cancelled choice keeps it.
        if (arg == null && App.SmokeDir == null && Profiles.AskAtStart && Profiles.All.Count > 1)
        {
            var pw = new Features.ProfileUi.ProfileWindow { Owner = this };
            // Cancelling or picking the profile already active changes nothing.
            if (pw.ShowDialog() == true && pw.Selected != null && pw.Selected.Id != Profiles.Active?.Id) Profiles.Activate(pw.Selected);
        }
        SetStatus(Lang.T("Engine wird gestartet …"));
        try
        {
            // Ready is awaited before the first call, and the hello reply is kept only if it is a
            // JSON object.
            AppState.Engine.Start();
            await AppState.Engine.Ready;
            AppState.Hello = await AppState.Engine.Call("hello") as JsonObject;
            SetStatus(Lang.T("Bereit. Anmelden und scannen oder einen gespeicherten Scan öffnen."));
            // Subscribed only after a good start, so a failed start is not reported twice.
            AppState.Engine.Exited += text =>
            {
                Log.Write("Engine: " + text);
                SetStatus(text);
                var tail = AppState.Engine.ErrorTail;
                // Skipped in smoke runs, so an unattended run is not blocked by a dialog.
                if (App.SmokeDir == null)
                    MessageBox.Show(this, string.IsNullOrEmpty(tail) ? text : text + "\n\n" + tail, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            };
        }
        catch (Exception ex)
        {
            Log.Write("Engine: " + ex);
            var tail = AppState.Engine.ErrorTail;
            SetStatus(ex.Message);
            // Again no dialog in smoke runs; the log file path is shown so the full exception can
            // be found.
            if (App.SmokeDir == null)
                MessageBox.Show(this, Lang.F("Die Engine konnte nicht gestartet werden:\n{0}{1}\n\nProtokoll: {2}", ex.Message,
                    string.IsNullOrEmpty(tail) ? "" : "\n\n" + tail, Log.FilePath), Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Search init, the first page and the startups run even after a failed engine start.
        SearchIndexService.Init();
        if (_pages.Count > 0) Navigate(_pages[0].Attr.Key);
        // Opened before the startups, so they find a loaded scan and do not load the last one.
        if (App.OpenArg != null) await OpenScan(App.OpenArg);
        // Each startup is awaited before the next, so it sees what earlier ones set up.
        foreach (var s in PageRegistry.Startups())
        {
            // One failing startup must not keep the others from running.
            try { await s.InitAsync(this); }
            catch (Exception ex) { Log.Write($"Startup {s.GetType().Name}: {ex}"); }
        }
        // Click switches light and dark, right-click also offers "same as Windows"; applied as
        // App.OnStartup does and saved for the next start.
        _theme = AddToolbarButton("", "\uE706", () => { SetTheme(Theme.IsDark ? "Light" : "Dark"); return Task.CompletedTask; }, "info");
        // The context menu offers each mode directly; the plain click only toggles between light
        // and dark.
        _theme.ContextMenu = new ContextMenu();
        foreach (var (mode, text) in new[] { ("Light", "Hell"), ("Dark", "Dunkel"), ("System", "Wie Windows") })
        {
            var it = new MenuItem { Header = Lang.T(text) };
            it.Click += (_, _) => SetTheme(mode);
            _theme.ContextMenu.Items.Add(it);
        }
        // Called only after _theme is assigned, since ShowTheme dereferences it.
        ShowTheme();
        // Info comes last in the menu bar; the licence dialog opens from there.
        AddToolbarButton("Info", "\uE946", async () =>
        {
            var w = new Features.Update.UpdateWindow { Owner = this };
            // Modal, so the checks below run only after the dialog closes.
            w.ShowDialog();
            // The dialog only sets InstallNow; the update runs here and the program ends so the setup can replace it.
            if (!w.InstallNow || w.Offer is not { } o) return;
            if (MessageBox.Show(this, Lang.F("Version {0} jetzt installieren?\n\n{1}Das Programm wird dafür beendet und danach neu gestartet. Scans und Einstellungen bleiben erhalten.",
                    o.Version, o.Notes.Length > 0 ? o.Notes + "\n\n" : ""), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The download runs on the thread pool; SetStatus is passed as the reporting
                // callback and moves itself to the UI thread.
                var setup = await Task.Run(() => Features.Update.UpdateCore.FetchSetupAsync(o, Features.Update.UpdateCore.Source, SetStatus));
                Features.Update.UpdateCore.StartSetup(setup);
                // Shutdown comes only after the setup has started. A failed download or start
                // leaves the program running with the message in the status line.
                Application.Current.Shutdown();
            }
            catch (Exception ex) { SetStatus(ex.Message); }
        }, "info", Lang.T("Version, Datenordner, Update-Quelle, nach Updates suchen"));
        if (App.SmokeDir != null) await SmokeAsync(App.SmokeDir);
    }

    /// <summary>
    /// Groups appear in the order they are first used. The button is returned so callers can change
    /// its label or add a menu, as StartAsync does for the theme.
    /// </summary>
    public Button AddToolbarButton(string text, string glyph, Func<Task> action, string group, string? tooltip = null)
    {
        // Buttons of one group sit together; a new group starts after a separator.
        if (!_groups.TryGetValue(group, out var panel))
        {
            // Rotated 90 degrees to stand upright between groups; none is placed before the first
            // group.
            if (_bar.Children.Count > 0) _bar.Children.Add(new Separator { Margin = new Thickness(6, 2, 6, 2), LayoutTransform = new RotateTransform(90) });
            _bar.Children.Add(panel = _groups[group] = new StackPanel { Orientation = Orientation.Horizontal });
        }
        // Content is [icon, label]; callers change the label as the last TextBlock.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = Icons.Font, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = content, ToolTip = tooltip, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 4, 0) };
        b.Click += async (_, _) => await action();
        panel.Children.Add(b);
        return b;
    }

    void SetTheme(string mode)
    {
        // Applied at once, saved for the next start, then the label is refreshed.
        Application.Current.ThemeMode = ThemePref.ToMode(mode);
        ThemePref.Save(mode);
        ShowTheme();
    }

    void ShowTheme()
    {
        // --light and --dark set the mode without saving it, so the label follows the mode in force.
        var mode = Application.Current.ThemeMode.Value;
        ((TextBlock)((StackPanel)_theme!.Content).Children[^1]).Text = Lang.T(mode == "Light" ? "Hell" : mode == "Dark" ? "Dunkel" : "Wie Windows");
        // Uses Theme.IsDark, the design in effect, which under the system mode can be either.
        _theme.ToolTip = Lang.F("{0} – Rechtsklick: Hell, Dunkel oder wie Windows", Lang.T(Theme.IsDark ? "Dunkles Design" : "Helles Design"));
    }

    public void SetStatus(string text) => Ui(() => _status.Text = text);

    /// <summary>
    /// Examples: -1 shows a running bar, 40 shows a bar at value 40, and null hides it and clears
    /// the text.
    /// </summary>
    public void SetProgress(double? percent, string? text = null) => Ui(() =>
    {
        // Null hides the bar; a negative value shows a running bar without a value.
        _progress.Visibility = percent == null ? Visibility.Collapsed : Visibility.Visible;
        // With null, the comparison is false, so the running state is reset.
        _progress.IsIndeterminate = percent < 0;
        if (percent >= 0) _progress.Value = percent.Value;
        _progText.Text = percent == null ? "" : text ?? "";
    });

    /// <summary>
    /// On the UI thread the action runs at once; from other threads it is queued and runs later.
    /// </summary>
    void Ui(Action a) { if (Dispatcher.CheckAccess()) a(); else Dispatcher.BeginInvoke(a); }

    /// <summary>
    /// Does not wait for the page; the smoke test calls NavigateAsync directly where it needs the
    /// page shown first.
    /// </summary>
    public void Navigate(string page, object? arg = null) => _ = NavigateAsync(page, arg);

    async Task NavigateAsync(string key, object? arg)
    {
        var p = _pages.FirstOrDefault(x => x.Attr.Key == key);
        if (p == null) { SetStatus(Lang.F("Ansicht '{0}' ist (noch) nicht vorhanden.", key)); return; }
        // Created once and reused. If creation throws, Instance stays null and the next navigation
        // tries again; the inner exception is preferred because Activator wraps constructor
        // errors.
        try { p.Instance ??= (FrameworkElement)Activator.CreateInstance(p.Type)!; }
        catch (Exception ex)
        {
            Log.Write($"Seite {key}: {ex}");
            SetStatus(Lang.F("Seite {0} konnte nicht erstellt werden: {1}", Lang.T(p.Attr.Title), (ex.InnerException ?? ex).Message));
            return;
        }
        _empty.Visibility = Visibility.Collapsed;
        PageHost.Content = p.Instance;
        CurrentPageKey = key;
        CurrentPageArg = arg;
        // _selecting brackets the selection so the tree handler does not navigate again.
        if (_items.TryGetValue(key, out var it)) { _selecting = true; it.IsSelected = true; _selecting = false; }
        await p.Page!.ShowAsync(arg!);
    }

    public async Task ReloadAllAsync()
    {
        // Every page marks its data stale, then the current page is shown again with its last
        // argument.
        foreach (var p in _pages) p.Page?.Invalidate();
        if (CurrentPageKey != null) await NavigateAsync(CurrentPageKey, CurrentPageArg);
    }

    /// <summary>Öffnet einen gespeicherten Scan (Datei oder Auswertungsordner) in der Engine.</summary>
    public async Task OpenScan(string path)
    {
        // Load time is reported with one decimal, so 2.34 s shows as "2.3".
        var sw = Stopwatch.StartNew();
        SetStatus(Lang.T("Scan wird geladen …"));
        SetProgress(-1, Lang.T("Scan wird geladen …"));
        // Stays true for the whole load; the finally block resets it and hides the bar even if the
        // call throws.
        AppState.ScanLoading = true;
        try
        {
            // If the reply is not a JSON object, summary and status stay unchanged and only the
            // progress bar is cleared.
            if (await AppState.TryCall("load", new JsonObject { ["path"] = path }, false) is JsonObject s)
            {
                AppState.SetSummary(s);
                SetStatus(Lang.F("Scan geladen: {0} Systeme, {1} Probleme ({2:0.0} s).", J.I(s, "servers"), J.I(s, "findings"), sw.Elapsed.TotalSeconds));
            }
        }
        finally { AppState.ScanLoading = false; SetProgress(null); }
    }

    /// <summary>
    /// Only one notice exists; a new one replaces text, button label and action.
    /// </summary>
    public void ShowNotice(string text, string button, Func<Task> action)
    {
        _noticeText.Text = text;
        _noticeBtn.Content = button;
        _noticeAction = action;
        _notice.Visibility = Visibility.Visible;
    }

    public void HideNotice() => _notice.Visibility = Visibility.Collapsed;

    /// <summary>Leerer Zustand über dem Seitenbereich, bis eine Seite gewählt oder ein Scan geladen wird.</summary>
    public void ShowEmptyState(string text)
    {
        _emptyText.Text = text;
        // Covers PageHost until NavigateAsync runs or a summary with servers arrives.
        _empty.Visibility = Visibility.Visible;
    }

    // -------------------------------------------------------- Selbsttest (--smoke)

    public Task TestWaitIdle() => Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;

    /// <summary>Bildschirmfoto des Fensterinhalts als PNG.</summary>
    public void TestShot(string path)
    {
        // Refreshes layout first so ActualWidth and ActualHeight are current; the sizes are
        // truncated to whole pixels at 96 DPI.
        UpdateLayout();
        var el = (FrameworkElement)Content;
        var bmp = new RenderTargetBitmap((int)el.ActualWidth, (int)el.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(el);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        // The file is disposed after the PNG is written.
        using var f = File.Create(path);
        png.Save(f);
    }

    /// <summary>Jede Seite mit ihren SmokeArgs aufnehmen, dann die Selbsttests; Protokoll smoke.txt, danach schliessen.</summary>
    async Task SmokeAsync(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new List<string>();
        // The lock lets self-tests call L from any thread; each line also goes to the main log.
        void L(string s) { lock (log) log.Add(s); Log.Write("Smoke: " + s); }
        int n = 0;
        foreach (var p in _pages)
        {
            // Starts with a single null argument. The loop reads args.Count on each pass, so
            // arguments added during the first pass are visited too: a page returning two
            // arguments gives three shots.
            var args = new List<object?> { null };
            for (int i = 0; i < args.Count; i++)
            {
                try
                {
                    await NavigateAsync(p.Attr.Key, args[i]);
                    // The arguments are asked for after the first showing, when the page has its data.
                    if (i == 0 && p.Instance is ISmokePage sp) args.AddRange(sp.SmokeArgs());
                    await TestWaitIdle();
                    // Shot numbers run across all pages with two digits, such as "03_key.png", and
                    // continue into the search test through its counter.
                    TestShot(Path.Combine(dir, $"{++n:00}_{p.Attr.Key}.png"));
                    L($"OK     {p.Attr.Key} {args[i]}");
                }
                catch (Exception ex) { L($"FEHLER {p.Attr.Key} {args[i]}: {ex.Message}"); }
            }
        }
        var tests = new (string Name, Func<Task> Run)[]
        {
            ("Suche", () => SearchSelfTest.RunAsync(this, _suggest, dir, L, () => ++n)),
            // The second run after a restart finds the first run's shot and checks what was remembered.
            ("Scan-Center", () => Features.Scan.ScanCenterSelfTest.RunAsync(this, dir, L, File.Exists(Path.Combine(dir, "scancenter_idle.png")) ? "2" : "1")),
            ("Linux", () => Features.Linux.LinuxSelfTest.RunAsync(this, dir, L)),
            ("Profile", () => Features.ProfileUi.MixedSelfTest.RunAsync(this, dir, L)),
            ("Tresor", async () =>
            {
                // The vault test is skipped when no page of that type was discovered.
                if (_pages.FirstOrDefault(p => p.Type == typeof(Features.Vault.VaultPage)) is { } vp)
                {
                    await NavigateAsync(vp.Attr.Key, null);
                    await Features.Vault.VaultPageSelfTest.RunAsync(this, (Features.Vault.VaultPage)vp.Instance!, dir, L);
                }
            }),
        };
        foreach (var (name, run) in tests)
        {
            // Each test is guarded, so one failure is logged and the rest still run.
            try { await run(); }
            catch (Exception ex) { L($"FEHLER {name}: {ex}"); }
        }
        // The log is written once, after all pages and tests, and then the window closes.
        File.WriteAllLines(Path.Combine(dir, "smoke.txt"), log);
        Close();
    }
}
