/*
 * Shows a list of UiTab objects either as a pill bar or, above ListThreshold tabs, as a left-hand
 * navigation list with icons, optional group headers and a detail area. SetTabs rebuilds all
 * navigation state, keeps the previously open tab by its title without counter, and selects it.
 * The selection handlers then call Build, which creates a tab's content on first use and caches it
 * until the next SetTabs. BuildScroll stacks the sections, building the first ones at once and
 * queuing the rest in Background-priority dispatcher batches. BuildSection picks a special visual,
 * a key/value grid or a filterable table for each section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>
/// Anzeige der UiTabs. Wenige Tabs (≤ Schwelle) als horizontale Pill-Leiste,
/// viele Tabs als Navigationsliste mit Symbolen. Pro Tab wird der Inhalt nur
/// einmal gebaut und dann wiederverwendet.
/// </summary>
public class SectionsView : ContentControl
{
    /// <summary>Ab wie vielen Tabs die Navigationsliste statt Pills.</summary>
    public int ListThreshold { get; set; } = 12;
    /// <summary>0/1 Tabs: Navigation ausblenden.</summary>
    public bool HideSingleNav { get; set; } = true;
    /// <summary>Pill-Leiste umbrechen statt horizontal scrollen (Server-Hauptnavi).</summary>
    public bool WrapPills { get; set; }

    /// <summary>Optionaler Gruppenname je Tab — im Listen-Modus werden Tabs gleicher
    /// Gruppe zusammen eingeordnet (Gruppen in der Reihenfolge von GroupOrder,
    /// innerhalb einer Gruppe in der ursprünglichen Reihenfolge). null = keine Gruppierung.</summary>
    public Func<string, string> GroupOf { get; set; }
    /// <summary>
    /// Groups missing from this array sort after all listed groups, in their original tab order.
    /// </summary>
    public string[] GroupOrder { get; set; } = Array.Empty<string>();

    private readonly ListBox _list;
    private readonly SectionNav _pills = new();
    /// <summary>
    /// Maps each pill key (the running index "0", "1", …) to its tab; filled only in pill mode.
    /// </summary>
    private readonly Dictionary<string, UiTab> _pillTabs = new();
    private readonly ContentControl _tabHost;   // Detail im Pill-Modus
    private readonly DockPanel _tabMode;
    private readonly ContentControl _host;      // Detail im Listen-Modus
    private readonly DockPanel _listMode;
    private List<UiTab> _data = new();
    /// <summary>
    /// Content cache per tab instance; SetTabs clears it so new data is never shown through old
    /// elements.
    /// </summary>
    private readonly Dictionary<UiTab, FrameworkElement> _built = new();

    public SectionsView()
    {
        // --- Listen-Modus ---
        _list = new ListBox { Width = 214, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(4) };
        UiTheme.StyleList(_list);
        _host = new ContentControl();
        _listMode = new DockPanel { LastChildFill = true };
        // Neither child gets DockPanel.Dock, so the list docks left and, through LastChildFill,
        // the host takes the remaining space.
        _listMode.Children.Add(_list);
        _listMode.Children.Add(_host);

        // --- Pill-Modus ---
        _tabHost = new ContentControl();
        _tabMode = new DockPanel { LastChildFill = true };
        _tabMode.Children.Add(_pills);
        _tabMode.Children.Add(_tabHost);

        // Group headers have no UiTab in Tag and are disabled, so only real tabs replace the
        // detail; when the selection is cleared, the old detail stays.
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedItem is ListBoxItem it && it.Tag is UiTab t)
            {
                _host.Content = Build(t);
            }
        };
        _pills.Selected += k =>
        {
            if (_pillTabs.TryGetValue(k, out var t))
            {
                _tabHost.Content = Build(t);
            }
        };
        // Below 680 px total width the list narrows to 168 px to leave room for the detail.
        SizeChanged += (_, e) => _list.Width = e.NewSize.Width < 680 ? 168 : 214;
    }

    /// <summary>Titel des gerade geöffneten Tabs (erhält die Auswahl bei Refresh/Umschalten).</summary>
    public string SelectedTabTitle
    {
        get
        {
            // Pill mode covers every case except list mode, including before the first SetTabs;
            // the counter is stripped so a refresh with changed counts still finds the tab.
            if (!ReferenceEquals(Content, _listMode))
            {
                return _pills.Current is { } key && _pillTabs.TryGetValue(key, out var t) ? BaseTitle(t.Title) : null;
            }
            return (_list.SelectedItem as ListBoxItem)?.Tag is UiTab u ? BaseTitle(u.Title) : null;
        }
    }

    /// <summary>
    /// Each tab is built at most once per SetTabs; switching back returns the same element instead
    /// of building it again.
    /// </summary>
    private FrameworkElement Build(UiTab t)
    {
        if (!_built.TryGetValue(t, out var built))
        {
            _built[t] = built = BuildScroll(t.Sections);
        }
        return built;
    }

    // Übersicht/Probleme oben; dann Rollen; dann die System-Tabs; dann die
    // übrigen Prüfmodule; "Erfassung" zuletzt.
    /// <summary>Standard-Gruppierung für Server-Tabs (Hauptnavi).</summary>
    public static string ServerGroup(string title)
    {
        // Checks run in order and the first hit wins: "Probleme (4)" becomes "Überblick", "SQL
        // Server (3)" is found in the set as "SQL Server" and becomes "System", and an unknown
        // "Foo" becomes "Prüfmodule".
        var base0 = BaseTitle(title);
        if (Regex.IsMatch(base0, "^(Übersicht|Probleme|Auf einen Blick)", RegexOptions.IgnoreCase))
        {
            return "Überblick";
        }
        if (base0.StartsWith("Rolle", StringComparison.OrdinalIgnoreCase))
        {
            return "Rollen";
        }
        if (base0.StartsWith("Erfassung", StringComparison.OrdinalIgnoreCase))
        {
            return "Erfassung";
        }
        // A title can reach this only if it starts with none of "Rolle" or "Erfassung"; the set is
        // compared case-insensitively against the whole base title, and the regex only against its
        // start.
        if (_coreServerTabs.Contains(base0) || _coreServerRx.IsMatch(base0))
        {
            return "System";
        }
        return "Prüfmodule";
    }
    private static readonly HashSet<string> _coreServerTabs = new(StringComparer.OrdinalIgnoreCase)
    { "Dienste", "Geplante Tasks", "Zertifikate", "Netzwerk & Ports", "Abhängigkeiten",
      "Freigaben & Konten", "System-Konfiguration", "Anwendungen", "Updates", "Sicherheit",
      "Ereignisse", "Stabilität & Ausfälle", "Netzwerk & Firewall", "Ports", "VLANs & Trunks",
      "LLDP-Nachbarn", "802.1X & RADIUS", "Spanning Tree", "MAC-Tabelle", "Log & Hardware",
      "Rohausgaben", "Cluster", "Clustername", "Datastores", "Speicheradapter", "Netzwerk",
      "VMware", "Alarme & Ereignisse", "Lizenzen", "Lizenzen & Berechtigungen",
      "Fehlerereignisse", "Einstellungen & Funde", "Dienste & Einstellungen",
      "Backup (Konfig)", "Exchange (Konfig)", "Hyper-V (Konfig)", "IIS", "RDS",
      "Web (IIS)", "SQL Server", "Verknüpfungen" };
    private static readonly Regex _coreServerRx = new(
        "^(VMs|Hosts?|SQL |Cluster |Rollen \\(|Hardware)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Meant as GroupOrder together with ServerGroup as GroupOf; the names match the strings
    /// ServerGroup returns.
    /// </summary>
    public static readonly string[] ServerGroupOrder = { "Überblick", "Rollen", "System", "Prüfmodule", "Erfassung" };
    /// <summary>Tab-Titel ohne Zähler — "SQL Server (3)" gleich "SQL Server".</summary>
    public static string BaseTitle(string t) => Regex.Replace(t ?? "", "\\s*\\(\\d+\\)\\s*$", "");

    public void SetTabs(List<UiTab> tabs, string keepTab = null)
    {
        // Read before anything is cleared, because afterwards SelectedTabTitle can no longer see
        // the open tab.
        keepTab ??= SelectedTabTitle;
        _data = tabs ?? new List<UiTab>();
        _built.Clear();
        _pills.Clear();
        _pillTabs.Clear();
        _tabHost.Content = null;
        _list.Items.Clear();
        _host.Content = null;

        // Strictly greater: with the default of 12, exactly 12 tabs still become pills and 13
        // switch to the list.
        bool listMode = _data.Count > ListThreshold;
        Content = listMode ? _listMode : _tabMode;
        // Zu erhaltender Tab als Listeneintrag bzw. Pill-Schlüssel (erster Treffer);
        // Fallback bleibt der erste Tab.
        object preferred = null;
        // Im Listen-Modus Tabs gleicher Gruppe zusammenlegen — Gruppen in der
        // Reihenfolge von GroupOrder, innerhalb der Gruppe die ursprüngliche Reihenfolge.
        var seq = _data.Select((t, i) => (t, i, g: listMode && GroupOf != null ? GroupOf(t.Title) : null)).ToList();
        if (listMode && GroupOf != null)
        {
            // Example with ServerGroupOrder: "Rollen" gets 1 and "Erfassung" gets 4, while a group
            // outside the array gets 5; ThenBy on the index keeps the original order inside each
            // key.
            seq = seq.OrderBy(x => { int p = Array.IndexOf(GroupOrder, x.g); return p >= 0 ? p : GroupOrder.Length; })
                     .ThenBy(x => x.i).ToList();
        }
        // Headers appear only when at least two different groups occur, so a single group shows no
        // lone header.
        bool headers = listMode && GroupOf != null && seq.Select(x => x.g).Distinct().Count() > 1;
        string lastGroup = null;
        int pillIx = 0;
        foreach (var (t, _, grp) in seq)
        {
            object markItem;
            if (listMode)
            {
                // Because seq is sorted, a group change marks the start of a new block; only the
                // first header gets no top margin.
                if (headers && grp != lastGroup)
                {
                    _list.Items.Add(new ListBoxItem
                    {
                        Content = new TextBlock
                        {
                            Text = Lang.D(grp).ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                            Opacity = 0.55, Margin = new Thickness(2, lastGroup == null ? 0 : 6, 0, 0)
                        },
                        IsEnabled = false, Focusable = false, MinHeight = 0, Padding = new Thickness(6, 2, 4, 1)
                    });
                    lastGroup = grp;
                }
                // Problem and role tabs are shown semi-bold in the list.
                bool sonder = t.Title.StartsWith("Probleme", StringComparison.OrdinalIgnoreCase)
                              || t.Title.StartsWith("Rolle:", StringComparison.OrdinalIgnoreCase);
                var body = Icons.WithText(Icons.For(t.Title), Lang.D(t.Title), 14, null, 6,
                    sonder ? FontWeights.SemiBold : (FontWeight?)null, 0.8);
                body.Margin = new Thickness(0, 1, 2, 1);
                var it = new ListBoxItem
                {
                    Content = body,
                    Tag = t,
                    ToolTip = Lang.D(t.Title),
                    Padding = new Thickness(8, 4, 6, 4),
                    MinHeight = 28
                };
                _list.Items.Add(it);
                markItem = it;
            }
            else
            {
                // Keys are positions in seq, so "0" is always the first pill and the fallback in
                // the selection below.
                string k = pillIx++.ToString();
                _pillTabs[k] = t;
                if (WrapPills)
                {
                    _pills.Group(null);
                }

                _pills.Add(k, Lang.D(t.Title), Icons.For(t.Title), null);
                markItem = k;
            }
            // The first match wins for duplicate titles, and the comparison is exact and
            // case-sensitive, so keepTab must already be a base title without a counter, as
            // SelectedTabTitle returns it.
            if (preferred is null && keepTab is not null
                && BaseTitle(t.Title) == keepTab)
            {
                preferred = markItem;          // gleicher Tab erhalten (bei Refresh)
            }
        }

        if (listMode)
        {
            if (_list.Items.Count > 0)
            {
                // Gemerkten Eintrag auswählen, sonst den ersten Tab
                // (Gruppenköpfe werden übersprungen).
                _list.SelectedItem = preferred ?? _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is UiTab);
            }
        }
        else if (_pillTabs.Count > 0)
        {
            // In pill mode preferred is always a key string; without a match the first pill "0" is
            // selected.
            _pills.Select(preferred as string ?? "0", true);
        }
        // Only pill mode hides the bar, and only for zero or one tab; in list mode the bar is not
        // part of the visible content anyway.
        _pills.Visibility = !listMode && HideSingleNav && _pillTabs.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Öffnet einen Tab per Titel (Liste oder Pill).</summary>
    public bool SelectTab(string title)
    {
        // Only one of the two collections is filled after SetTabs, so at most one loop can match;
        // both sides are compared without counter and case-insensitively.
        foreach (var it in _list.Items.OfType<ListBoxItem>())
        {
            if (it.Tag is UiTab t && BaseTitle(t.Title).Equals(BaseTitle(title), StringComparison.OrdinalIgnoreCase))
            {
                _list.SelectedItem = it;
                return true;
            }
        }
        foreach (var kv in _pillTabs)
        {
            if (BaseTitle(kv.Value.Title).Equals(BaseTitle(title), StringComparison.OrdinalIgnoreCase))
            {
                _pills.Select(kv.Key, true);
                return true;
            }
        }
        // Without a match the current selection stays unchanged.
        return false;
    }

    /// <summary>Sektionsstapel in einem ScrollViewer. Die ersten Sektionen (bis zu einem
    /// Kostenbudget) werden sofort gebaut, der Rest portionsweise mit Hintergrund-Priorität
    /// über den Dispatcher nachgereicht.</summary>
    public static ScrollViewer BuildScroll(IEnumerable<UiSection> sections, double tableMaxHeight = 480)
    {
        var sp = new StackPanel { Margin = new Thickness(4, 0, 16, 16) };
        // An IList is used as it is and read again by the queued batches, so the caller must not
        // change it while loading.
        var list = sections as IList<UiSection> ?? sections.ToList();
        int idx = 0, shown = 0;
        // The first two sections are always built at once, then more until the budget of 120 is
        // used up. Example: two tables of cost 60 reach 120, so a third section waits for Pump.
        while (idx < list.Count && (idx < 2 || shown < 120))
        {
            shown += Cost(list[idx]);
            sp.Children.Add(BuildSection(list[idx++], tableMaxHeight));
        }
        if (idx < list.Count)
        {
            // idx is shared with the loop above, so Pump continues exactly where it stopped; a
            // batch stops once it reaches 150, and its last section can go past that.
            void Pump()
            {
                int n = 0;
                while (idx < list.Count && n < 150)
                {
                    n += Cost(list[idx]);
                    sp.Children.Add(BuildSection(list[idx++], tableMaxHeight));
                }
                if (idx < list.Count)
                {
                    // Each batch queues the next one at Background priority, so input and
                    // rendering run in between.
                    sp.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(Pump));
                }
            }
            sp.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(Pump));
        }
        // With the horizontal scroll bar disabled, content gets the viewport width and wrapping
        // text breaks instead of growing wider.
        return new ScrollViewer
        {
            Content = sp,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Empty sections cost 5, key/value lists with at most 300 rows cost 10 plus the row count, and
    /// everything else costs 60; the 300 limit matches the choice in BuildSection.
    /// </summary>
    private static int Cost(UiSection s) => s.Rows.Count == 0 ? 5 : (s.IsKv && s.Rows.Count <= 300 ? 10 + s.Rows.Count : 60);

    /// <summary>Eine Sektion: Überschrift + Hinweis, dann ein Visual aus SectionVisuals,
    /// eine Schlüsselliste oder eine Tabelle.</summary>
    public static FrameworkElement BuildSection(UiSection s, double tableMaxHeight = 480)
    {
        var box = new StackPanel();
        string label = Lang.D(s.Title);
        if (!s.IsKv && s.Rows.Count > 1)
        {
            // Tabellen zeigen die Zeilenzahl im Titel.
            label = $"{Lang.D(s.Title)}  ({s.Rows.Count})";
        }
        // FindResource throws if the application does not define the styles "SectionTitle" or
        // "Muted".
        var head = new TextBlock { Text = label, Style = (Style)Application.Current.FindResource("SectionTitle"), TextWrapping = TextWrapping.Wrap };
        string sic = Icons.TryFor(s.Title);
        if (sic is not null)
        {
            // Überschrift mit zartem Sektionssymbol voran.
            var ht = new DockPanel();
            var ico = Icons.Glyph(sic, 13, null, null, 0);
            ico.Opacity = 0.55;
            ico.Margin = new Thickness(0, 18, 7, 4);
            ico.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(ico, Dock.Left);
            ht.Children.Add(ico);
            ht.Children.Add(head);
            box.Children.Add(ht);
        }
        else
        {
            box.Children.Add(head);
        }
        if (!string.IsNullOrWhiteSpace(s.Note))
        {
            box.Children.Add(new TextBlock { Text = Lang.D(s.Note), Style = (Style)Application.Current.FindResource("Muted"), Margin = new Thickness(0, 0, 0, 4) });
        }
        // Empty sections return before SectionVisuals is asked, so visuals never receive a section
        // without rows.
        if (s.Rows.Count == 0)
        {
            box.Children.Add(new TextBlock { Text = Lang.T("– keine Einträge –"), Opacity = 0.5, Margin = new Thickness(4, 0, 0, 0) });
            return box;
        }
        // A special visual from SectionVisuals takes priority over the list and the table.
        if (SectionVisuals.TryBuild(s, tableMaxHeight) is FrameworkElement visual)
        {
            box.Children.Add(visual);
            return box;
        }
        // A key/value section with more than 300 rows falls through to the table.
        if (s.IsKv && s.Rows.Count <= 300)
        {
            box.Children.Add(BuildKv(s));
        }
        else
        {
            // Tabelle; ab 25 Zeilen mit Filterfeld darüber.
            var grid = Grids.Create(s, tableMaxHeight, false);
            if (s.Rows.Count >= 25)
            {
                var tb = Grids.CreateFilterBox(grid, s, Lang.F("{0} Zeilen filtern …", s.Rows.Count));
                tb.HorizontalAlignment = HorizontalAlignment.Left;
                box.Children.Add(tb);
            }
            box.Children.Add(grid);
        }
        return box;
    }

    /// <summary>Schlüsselliste: Grid statt Tabelle — kein Zeilenrand/Kachel, sonst wirkt jede Zeile riesig.
    /// Die rechte Spalte schrumpft bei Bedarf (Text wird umbrochen statt abgeschnitten);
    /// Rechtsklick kopiert die ganze Liste als Zeilen.</summary>
    public static FrameworkElement BuildKv(UiSection s)
    {
        // Column 0 holds the keys (Grid.Column default), column 1 the values.
        var grid = new Grid { Margin = new Thickness(4, 2, 0, 4) };
        // Die Schlüsselspalte passt sich dem Inhalt an, ist aber gedeckelt —
        // sonst verdrängt ein langer Schlüssel die Wertspalte.
        var keyCol = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto), MaxWidth = 320 };
        grid.ColumnDefinitions.Add(keyCol);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Schmaleres Fenster zieht den Schlüssel-Deckel mit – Werte bleiben lesbar
        grid.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged)
            {
                // Example: 500 px wide gives a limit of 200, 1000 px is capped at 320, and 180 px
                // is raised to the minimum of 90.
                keyCol.MaxWidth = Math.Clamp(e.NewSize.Width * 0.4, 90, 320);
            }
        };
        int r = 0;
        var copy = new System.Text.StringBuilder();
        // One-column helper section so that Nav.FindSystem can check a single value as if it were
        // a table cell.
        var pick = new UiSection { Columns = new[] { "Wert" } };   // für Wert→Server
        foreach (var row in s.Rows)
        {
            // Missing cells in short rows are passed to CellText as null.
            string k = Lang.D(UiSection.CellText(row.Length > 0 ? row[0] : null));
            string v = Lang.D(UiSection.CellText(row.Length > 1 ? row[1] : null));
            copy.Append(k).Append('\t').AppendLine(v);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = new TextBlock { Text = k, Opacity = 0.75, Margin = new Thickness(0, 2, 16, 2), TextWrapping = TextWrapping.Wrap };
            var val = new TextBlock { Text = v, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            // A value becomes a link only with 1–63 characters and only if the system found is
            // exactly the same name, ignoring case.
            if (v.Length > 0 && v.Length < 64 && Nav.FindSystem(pick, new object[] { v }) is string srv
                && srv.Equals(v, StringComparison.OrdinalIgnoreCase))
            {
                val.TextDecorations = TextDecorations.Underline;
                val.Cursor = Cursors.Hand;
                val.MouseLeftButtonUp += (_, _) => Nav.OpenSystem(srv);
            }
            Grid.SetRow(key, r);
            Grid.SetRow(val, r);
            Grid.SetColumn(val, 1);
            grid.Children.Add(key);
            grid.Children.Add(val);
            r++;
        }
        // The copied text is fixed when the grid is built, as tab-separated lines of translated
        // key and value.
        string text = copy.ToString();
        var copyItem = new MenuItem { Header = Lang.T("In Zwischenablage kopieren") };
        // Exceptions from Clipboard.SetText are ignored; the click then simply copies nothing.
        copyItem.Click += (_, _) => { try { Clipboard.SetText(text); } catch { } };
        grid.ContextMenu = new ContextMenu { Items = { copyItem } };
        // Without a background, WPF hit testing only reaches the TextBlocks, not the gaps between
        // them.
        grid.Background = Brushes.Transparent;              // treffbar für den Rechtsklick
        return grid;
    }
}
