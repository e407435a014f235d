/*
 * Shows a search overlay over a dimmed window that filters navigation targets as the user types
 * and opens the chosen one. Candidates come from a caller-supplied page list, the server rows in
 * AppState, and three cached lists (plan measures, finding categories, report tabs and areas).
 * LoadAsync fills those lists on Open and fetches them again when AppState.Generation has changed.
 * Refresh rebuilds the ListBox on each text change and stores each PaletteItem in its row's Tag.
 * Enter and mouse clicks read the item back from Tag and pass it to Execute, which hides the
 * overlay before running the item's action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using ValsaNex.Core;

namespace ValsaNex.Core;

/// <summary>Eintrag der Suche über alle Seiten und Systeme inkl. Spurensuche.</summary>
public sealed class PaletteItem
{
    /// <summary>
    /// Score matches query words only against Title and Sub, while Group both labels the row and
    /// adds a score bonus for "Seiten" and "Systeme".
    /// </summary>
    public string? Glyph, Title, Sub, Group;
    public Action? Run;
    /// <summary>
    /// Tiebreaker after the score, with lower values listed first; only plan items set it, taking
    /// it from Theme.SevRank, so all other items keep zero.
    /// </summary>
    public int Rank;
}

public sealed class CommandPalette : Grid
{
    private readonly TextBox _box;
    private readonly ListBox _list;
    private readonly TextBlock _hint;
    /// <summary>
    /// Invoked again on every Refresh, so the page list can change between keystrokes; with an
    /// empty query it is invoked twice.
    /// </summary>
    private readonly Func<IEnumerable<PaletteItem>> _pages;
    private readonly List<PaletteItem> _plan = new(), _cats = new(), _overviews = new();
    /// <summary>
    /// Set only when a load finds the reports ready, so a generation loaded before that point is
    /// fetched again on the next Open.
    /// </summary>
    private int _loadedGen = -1;
    /// <summary>
    /// Keeps Open from starting a second LoadAsync while one is still awaiting its calls.
    /// </summary>
    private bool _loading;

    public event Action? Closed;

    public CommandPalette(Func<IEnumerable<PaletteItem>> pages)
    {
        _pages = pages;
        Visibility = Visibility.Collapsed;

        // Abblendung über das ganze Fenster
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)) };
        // Clicking the dimmed area outside the panel closes the palette.
        scrim.MouseLeftButtonDown += (_, _) => Close();
        Children.Add(scrim);

        var panel = new Border
        {
            Width = 680, VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 70, 0, 0),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Background = Theme.Back, BorderBrush = Theme.Line
        };

        // Schatten hinter dem Panel
        var shadow = new Border
        {
            Width = 680, VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 70, 0, 0),
            CornerRadius = new CornerRadius(10), Background = Theme.Back,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35
            }
        };
        // The shadow is a separate border behind the panel, and this binding keeps its height
        // equal to the panel's as the result list grows or shrinks; the panel is added later, so
        // it draws on top.
        shadow.SetBinding(HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = panel });
        Children.Add(shadow);

        var dock = new DockPanel();
        var searchRow = new DockPanel { Margin = new Thickness(12, 8, 12, 4) };
        var icon = Icons.Glyph("\xE721", 16);
        icon.Opacity = 0.7; icon.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(icon, Dock.Left);
        searchRow.Children.Add(icon);
        searchRow.Children.Add(_box = new TextBox
        {
            FontSize = 15, Padding = new Thickness(8, 6, 8, 6), BorderThickness = new Thickness(0),
        });
        DockPanel.SetDock(searchRow, Dock.Top);
        dock.Children.Add(searchRow);

        _hint = new TextBlock { Opacity = .55, FontSize = 11.5, Margin = new Thickness(12, 4, 12, 8) };
        DockPanel.SetDock(_hint, Dock.Bottom);
        dock.Children.Add(_hint);

        _list = new ListBox { MaxHeight = 440, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        dock.Children.Add(_list);
        panel.Child = dock;
        Children.Add(panel);

        Grids.SetPlaceholder(_box, Lang.T("Seite, System, Massnahme, Kategorie oder IP/MAC für die Spurensuche …"));
        _hint.Text = Lang.T("↑↓ auswählen · Enter öffnen · Esc schliessen · Strg+K jederzeit");
        System.Windows.Automation.AutomationProperties.SetAutomationId(_box, "PaletteSearch");
        System.Windows.Automation.AutomationProperties.SetAutomationId(_list, "PaletteResults");

        _box.TextChanged += (_, _) => Refresh();
        // Handled as Preview on the box, so arrow, page and Enter keys are taken before the
        // TextBox uses them for the caret.
        _box.PreviewKeyDown += OnKey;
        _list.MouseLeftButtonUp += (_, e) =>
        {
            var src = e.OriginalSource as System.Windows.DependencyObject;
            if (src == null) return;
            // Klick irgendwo in einen Eintrag treffen. Das Klickziel ist oft das Textfeld selbst.
            var li = Grids.FindParent<ListBoxItem>(src);
            if (li?.Tag is PaletteItem it) Execute(it);
        };
        // Preview events tunnel through the grid first, so Escape closes the palette from
        // whichever child has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Open()
    {
        Visibility = Visibility.Visible;
        // If the text was already empty, no TextChanged fires, so the explicit Refresh below makes
        // sure the list is rebuilt.
        _box.Text = "";
        Refresh();
        // Focus is deferred to Input priority because the element was collapsed until a moment ago
        // and cannot take focus before layout.
        Dispatcher.BeginInvoke(() => { _box.Focus(); Keyboard.Focus(_box); },
            System.Windows.Threading.DispatcherPriority.Input);

        // Die Daten werden lazy geladen und nach einer neuen Prüfung (andere Generation) neu geholt.
        if (_loadedGen != AppState.Generation && !_loading) _ = LoadAsync();
    }

    public void Close()
    {
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        Closed?.Invoke();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        // The generation is captured before any await, so a change during loading leaves the older
        // number stored and the next Open reloads.
        var gen = AppState.Generation;
        try
        {
            // The return exits the method after the finally block, so the Refresh at the end is
            // skipped and the cached lists keep their previous contents.
            if (AppState.Summary == null || J.I(AppState.Summary, "servers") == 0) return; // noch nichts geprüft
            var pl = await AppState.TryCall("plan");
            // Each list is cleared only after its call returns, so old entries stay searchable
            // while the fetch is pending.
            _plan.Clear();
            foreach (var p in J.A(pl, "rows"))
            {
                // The number is captured per row for the Run closure, and also prefixes the title,
                // for example "3. Topic".
                var nr = J.I(p, "nr"); var sev = J.S(p, "sev");
                _plan.Add(new PaletteItem { Glyph = Icons.For(J.S(p, "category")),
                    Title = nr + ". " + J.S(p, "topic"),
                    Sub = Lang.F("Massnahme · {0} · {1} · {2} betroffen", sev, J.S(p, "category"), J.I(p, "affected")),
                    Group = "Massnahmen", Rank = Theme.SevRank(sev),
                    Run = () => Nav.Go("plan", nr) });
            }
            var fi = await AppState.TryCall("findings");
            _cats.Clear();
            foreach (var cat in J.Strings(fi, "categories"))
            {
                // Run opens the findings page with a "kategorie:" prefix followed by the category
                // name as its filter.
                var c = cat;
                _cats.Add(new PaletteItem { Glyph = Icons.For(c), Title = c, Sub = Lang.T("Probleme dieser Kategorie"), Group = "Kategorien",
                    Run = () => Nav.Go("findings", "kategorie:" + c) });
            }
            // Prüfberichte: Die vorhandenen Programme und Bereiche, damit der Bericht gezielt erreichbar ist.
            var es = await AppState.TryCall("engineStatus");
            // Report entries are built only when the shared engine entry with key "overviews" is
            // flagged ready.
            var fertig = J.A(es, "shared").Any(x => J.S(x, "key") == "overviews" && J.B(x, "ready"));
            _overviews.Clear();
            if (fertig)
            {
                // Die Programme aus dem Bericht selbst, nicht aus den festen Bereichsregeln: Neue Reiter erscheinen dann von selbst.
                var ov = await AppState.TryCall("overviews");
                var bereiche = new HashSet<string>();
                foreach (var tb in J.A(ov, "tabs"))
                {
                    // The normalized title serves as the area lookup input, the display text and
                    // the navigation target.
                    var titel = SectionsView.BaseTitle(J.S(tb, "title"));
                    var b = OverviewCatalog.AreaOf(titel, J.S(tb, "module"));
                    // The set collects distinct area keys, so each area gets one entry however
                    // many tabs belong to it.
                    bereiche.Add(b.Key);
                    _overviews.Add(new PaletteItem { Glyph = Icons.For(titel), Title = titel, Sub = Lang.F("Prüfbericht · {0}", b.Title),
                        Group = "Prüfberichte", Run = () => Nav.Go("overviews", titel) });
                }
                // Area entries follow the order of OverviewCatalog.Areas, and only areas with at
                // least one tab appear.
                foreach (var area in OverviewCatalog.Areas.Where(a => bereiche.Contains(a.Key)))
                {
                    var key = area.Key;
                    _overviews.Add(new PaletteItem { Glyph = area.Glyph, Title = area.Title,
                        Sub = Lang.F("Bereich der Prüfberichte: {0}", area.Description),
                        Group = "Prüfberichte", Run = () => Nav.Go("overviews", "cat:" + key) });
                }
            }
            // Until the reports are ready, the generation is not recorded, so every Open retries
            // the load.
            if (fertig) _loadedGen = gen;
        }
        finally { _loading = false; }

        // Reruns the current query so the freshly loaded entries appear if the overlay is still
        // shown.
        if (IsOpen) Refresh();
    }

    private IEnumerable<PaletteItem> Systems()
    {
        // Rows that are not JSON objects are skipped; each system yields its own entry, and UniFi
        // and Firewall systems also yield one entry per page area.
        return AppState.ServerRows.OfType<System.Text.Json.Nodes.JsonObject>().SelectMany(r =>
        {
            var name = J.S(r, "name");
            // Sub joins roles, status, IPs and a severity part, dropping empty pieces; the
            // severity part appears only when crit plus high is above zero, for example crit 2 and
            // high 0 gives "2 krit. / 0 hoch".
            var item = new PaletteItem
            {
                Glyph = Icons.Kind(J.S(r, "kind"), J.S(r, "roles")), Title = name, Group = "Systeme",
                Sub = string.Join(" · ", new[] { J.S(r, "roles"), J.S(r, "status"), J.S(r, "ips"),
                    J.I(r, "crit") + J.I(r, "high") > 0 ? J.I(r, "crit") + " krit. / " + J.I(r, "high") + " hoch" : null }
                    .Where(x => !string.IsNullOrEmpty(x))),
                Run = () => Nav.OpenSystem(name)
            };
            // Area entries navigate with "name|areaKey" so the page opens that system on that
            // area.
            if (J.S(r, "kind") == "UniFi")
                return new[] { item }.Concat(ValsaNex.Features.UniFi.UniFiPage.Areas.Select(a => new PaletteItem
                {
                    Glyph = a.Icon, Title = name + " · " + a.Title, Group = "UniFi",
                    Sub = Lang.F("UniFi-Seite: {0}", a.Title),
                    Run = () => Nav.Go("unifi", name + "|" + a.Key)
                }));
            // Firewalls haben eigene Seiten je Thema. Der Befehl öffnet direkt das System auf dieser Seite.
            if (J.S(r, "kind") != "Firewall") return new[] { item };
            return new[] { item }.Concat(ValsaNex.Features.Scc.FirewallsPage.Areas.Select(a => new PaletteItem
            {
                Glyph = a.Icon, Title = name + " · " + a.Title, Group = "Firewalls",
                Sub = Lang.F("Firewall-Seite: {0}", a.Title),
                Run = () => Nav.Go("firewalls", name + "|" + a.Key)
            }));
        });
    }

    private void Refresh()
    {
        var q = _box.Text.Trim();
        // The trimmed query is split on spaces, and Score requires every resulting word to match.
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        IEnumerable<PaletteItem> all = _pages.Invoke().Concat(Systems()).Concat(_plan).Concat(_cats).Concat(_overviews);

        List<PaletteItem> shown;
        if (words.Length == 0)
        {
            // An empty query lists only the pages, without scoring or search helpers.
            shown = _pages.Invoke().ToList();
        }
        else
        {
            // Results are ordered by score descending, then Rank ascending, then title; the cap of
            // 60 applies before the helper entries are added.
            shown = all.Select(it => (it, s: Score(it, q, words)))
                       .Where(x => x.s > 0)
                       .OrderByDescending(x => x.s).ThenBy(x => x.it.Rank)
                       .ThenBy(x => x.it.Title, StringComparer.CurrentCultureIgnoreCase)
                       .Take(60).Select(x => x.it).ToList();
            // Immer die Spurensuche anbieten.
            shown.Add(new PaletteItem { Glyph = "\xE721", Title = Lang.F("Spurensuche nach „{0}“", q),
                Sub = Lang.T("IP, MAC, Name, Konto oder Switchport"),
                Group = "Suche", Run = () => Nav.Go("trace", q) });
            // Trace-like queries move the trace entry from the end to the top; with only that
            // entry there is nothing to reorder.
            if (shown.Count > 1 && LooksLikeTrace(q))
            {
                var last = shown[^1]; shown.RemoveAt(shown.Count - 1); shown.Insert(0, last);
            }
            // Beim Eintippen einer (Teil-)IP die Adressen-Übersicht direkt oben anbieten, mit passendem Startfilter.
            if (Regex.IsMatch(q, @"^(\d{1,3}\.){1,3}\d{0,3}$"))
            {
                var full = Regex.IsMatch(q, @"^\d{1,3}(\.\d{1,3}){3}$");
                // The list always holds the trace entry here, so the index is 1; such queries also
                // count as trace-like, so when other results exist the trace entry sits first and
                // this entry second.
                shown.Insert(Math.Min(1, shown.Count), new PaletteItem
                {
                    Glyph = "\xE839", Title = full ? Lang.F("IP-Adressen: {0}", q) : Lang.F("IP-Adressen: Adressen „{0}…“", q),
                    Sub = full ? Lang.T("Netz, Adresskarte, Art (statisch/DHCP), MAC, Anschluss und alle Quellen") : Lang.T("Alle bekannten Adressen mit diesem Anfang"),
                    Group = "Suche", Run = () => Nav.Go("ipam", full ? "ip:" + q : "search:" + q)
                });
            }
        }

        _list.Items.Clear();
        foreach (var it in shown) _list.Items.Add(Row(it));
        // Selecting the first row lets Enter act at once without arrow keys.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    /// <summary>
    /// Trace-like means an IPv4 prefix, at least two hex pairs each followed by a colon or dash
    /// (such as "aa:bb:"), a backslash, an @ sign, or a leading "port" followed by whitespace;
    /// because the query is trimmed, "port" alone does not match.
    /// </summary>
    private static bool LooksLikeTrace(string q)
        => Regex.IsMatch(q, @"^(\d{1,3}\.){1,3}\d{0,3}$|^([0-9a-f]{2}[:-]){2,}|\\|@|^port\s", RegexOptions.IgnoreCase);

    /// <summary>
    /// Any word missing from both title and sub gives 0, which removes the item. Otherwise the base
    /// is 10, plus 50 if the title starts with the whole query or plus 30 if it merely contains it,
    /// plus a group bonus. Example: query "web 01" against a system titled "web01" matches both
    /// words but not the whole query, giving 10 + 10 = 20.
    /// </summary>
    private static int Score(PaletteItem it, string q, string[] words)
    {
        var t = it.Title ?? ""; var s = it.Sub ?? "";
        foreach (var w in words)
            if (t.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0 && s.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0)
                return 0;
        int sc = 10;
        if (t.StartsWith(q, StringComparison.OrdinalIgnoreCase)) sc += 50;
        else if (t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) sc += 30;
        if (it.Group == "Seiten") sc += 15;
        else if (it.Group == "Systeme") sc += 10;
        return sc;
    }

    private static ListBoxItem Row(PaletteItem it)
    {
        var dock = new DockPanel { Margin = new Thickness(2, 1, 2, 1) };
        var ic = Icons.Glyph(it.Glyph, 16);
        ic.Width = 26; ic.Opacity = 0.8; ic.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(ic, Dock.Left);
        dock.Children.Add(ic);
        var grp = new TextBlock { Text = it.Group, Opacity = .5, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(grp, Dock.Right);
        dock.Children.Add(grp);
        var col = new StackPanel();
        col.Children.Add(new TextBlock { Text = it.Title, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(it.Sub))
            col.Children.Add(new TextBlock { Text = it.Sub, TextTrimming = TextTrimming.CharacterEllipsis, Opacity = .65, FontSize = 11.5 });
        dock.Children.Add(col);
        // Tag carries the item so Enter and click handling can recover it from the row.
        return new ListBoxItem { Content = dock, Tag = it, Padding = new Thickness(8, 4, 8, 4) };
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                if (_list.Items.Count > 0)
                {
                    // Selection is clamped at the ends and does not wrap around.
                    _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
                    _list.ScrollIntoView(_list.SelectedItem);
                }
                e.Handled = true; break;
            case Key.Up:
                if (_list.Items.Count > 0)
                {
                    _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1);
                    _list.ScrollIntoView(_list.SelectedItem);
                }
                e.Handled = true; break;
            case Key.PageDown:
                if (_list.Items.Count > 0)
                {
                    // Page keys move the selection by eight rows, clamped like the arrow keys.
                    _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 8);
                    _list.ScrollIntoView(_list.SelectedItem);
                }
                e.Handled = true; break;
            case Key.PageUp:
                if (_list.Items.Count > 0)
                {
                    _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 8);
                    _list.ScrollIntoView(_list.SelectedItem);
                }
                e.Handled = true; break;
            case Key.Enter:
            {
                // Enter with no selected row does nothing but is still marked handled.
                if (_list.SelectedItem is ListBoxItem li && li.Tag is PaletteItem it) Execute(it);
                e.Handled = true; break;
            }
            case Key.Escape:
                Close();
                e.Handled = true; break;
        }
    }

    // Öffentliche Abfragen und Tastendrücke für automatisierte Tests der Suche.
    /// <summary>Ob die Daten gerade geladen werden.</summary>
    public bool IsLoading => _loading;
    /// <summary>
    /// Setting the text raises TextChanged, which runs Refresh as typing would.
    /// </summary>
    public void TestSetQuery(string q) { _box.Text = q; }
    /// <summary>
    /// Each row is reported as "Group: Title".
    /// </summary>
    public IEnumerable<string> TestItems =>
        _list.Items.OfType<ListBoxItem>().Select(li => li.Tag is PaletteItem p ? p.Group + ": " + p.Title : "");
    public string? TestSelected => (_list.SelectedItem as ListBoxItem)?.Tag is PaletteItem p ? p.Group + ": " + p.Title : null;
    public void TestKey(Key k)
    {
        var src = PresentationSource.FromVisual(_box);
        if (src == null) return;
        // Without a presentation source, meaning the box is not shown in a window, no event is
        // raised.
        _box.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, k) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
    }

    private void Execute(PaletteItem it)
    {
        // The palette closes before the action runs, so Closed handlers run first; an exception
        // from the action is logged by message and not rethrown.
        Close();
        try { it.Run?.Invoke(); } catch (Exception ex) { Log.Write("Befehlspalette: " + ex.Message); }
    }
}
