/*
 * Shows time synchronisation as a flow graph with a summary, tiles, a legend, a table tab and a
 * detail panel for the chosen node. ShowAsync calls AppState.TryCall("ntpFlow") only when the page
 * is dirty or the group-expansion setting differs from the one last loaded, and it builds the
 * graph model, tables, tiles and legend from that one result. Graph clicks and navigation
 * arguments end in Select, which fills the detail panel and its action buttons. A token counter
 * lets the newest load win over older ones still awaiting their result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Graph;

namespace ValsaNex.Features.Analysis;

// ============================================================================
//  Zeit (NTP): Uebersichtskarte des Zeitquellen-Flusses mit Registerkarten
//  (Fluss/Tabellen), Zoom und Detailbereich zum gewaehlten Knoten.
//
//  Die Karte zeigt, was gerade synchronisiert wird und wo es klemmt; Details
//  liefern Spurensuche und Zeit-Befunde.
// ============================================================================

[Page("ntp", "Zeit (NTP)", "\uE823", 270, Group = "Netzwerk")]
public sealed class NtpPage : UserControl, IPage, ISmokePage
{
    private readonly TextBlock _sum = new()
        { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly ContentControl _tiles = new() { Focusable = false }, _legend = new() { Focusable = false };
    private readonly GraphCanvas _graph = new();
    private readonly TabControl _tabs = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly ContentControl _tables = new() { Focusable = false };
    private readonly CheckBox _expand = new()
        { Content = Lang.T("Gruppen auflösen"), VerticalAlignment = VerticalAlignment.Center,
          Margin = new Thickness(0, 0, 12, 0),
          ToolTip = Lang.T("Gleich eingestellte Systeme (gleiche Quelle, Methode und Zustand) einzeln statt als Gruppe zeigen") };
    private readonly TextBlock _selTyp = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _selTitle = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _selTip = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.9, Margin = new Thickness(0, 4, 0, 6) };
    private readonly WrapPanel _selActions = new();
    /// <summary>
    /// _model stays null until the first successful load, and argument lookups in ShowAsync then
    /// find no node.
    /// </summary>
    private GraphModel? _model;
    /// <summary>
    /// _dirty starts true so the first ShowAsync loads. _loadedExpand is the expansion state the
    /// current model was built with.
    /// </summary>
    private bool _dirty = true, _loadedExpand;
    /// <summary>
    /// Incremented for each load so that a finished older load can tell it has been superseded.
    /// </summary>
    private int _tok;

    public NtpPage()
    {
        var head = new StackPanel();
        head.Children.Add(Icons.Titled("\uE823", new TextBlock { Text = Lang.T("Zeit (NTP)"), Style = (Style)Application.Current.FindResource("PageTitle") }));
        head.Children.Add(_sum);
        head.Children.Add(_tiles);
        var fluss = new DockPanel();
        var tb = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        // The zoom factors are reciprocal, so one zoom out undoes one zoom in.
        tb.Children.Add(GfxUi.IconButton("\uE71F", "", Lang.T("Verkleinern"), () => _graph.Zoom(1 / 1.25)));
        tb.Children.Add(GfxUi.IconButton("\uE8A3", "", Lang.T("Vergrössern"), () => _graph.Zoom(1.25)));
        tb.Children.Add(GfxUi.IconButton("\uE9A6", "Einpassen", null, () => _graph.Fit()));
        tb.Children.Add(new Border { Width = 12 });
        tb.Children.Add(_expand);
        tb.Children.Add(_legend);
        DockPanel.SetDock(tb, Dock.Top);
        fluss.Children.Add(tb);
        var split = new Grid();
        // The graph column takes the remaining space (at least 300), the splitter sits in the Auto
        // column, and the detail column starts at 340 and can be dragged down to 220.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340), MinWidth = 220 });
        // ClipToBounds keeps the graph drawing inside the rounded frame when it is zoomed or
        // moved.
        split.Children.Add(new Border { BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = _graph, ClipToBounds = true });
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        split.Children.Add(splitter);
        var detail = new StackPanel { Margin = new Thickness(8, 0, 4, 8) };
        detail.Children.Add(_selTyp); detail.Children.Add(_selTitle); detail.Children.Add(_selTip); detail.Children.Add(_selActions);
        var scroll = new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetColumn(scroll, 2);
        split.Children.Add(scroll);
        fluss.Children.Add(split);
        _tabs.Items.Add(new TabItem { Header = Lang.T("Fluss"), Content = fluss });
        _tabs.Items.Add(new TabItem { Header = Lang.T("Tabellen"), Content = _tables });

        var root = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(_tabs);
        Content = root;

        _graph.NodeClicked += Select;
        _graph.BackgroundClicked += () => Select(null);
        // A double click navigates only for nodes that carry a Nav target.
        _graph.NodeDoubleClicked += n => { if (!string.IsNullOrEmpty(n.Nav)) Nav.GoTarget(n.Nav); };
        // Setting _dirty forces a reload. The null argument leaves the tab and the node selection
        // as they are.
        _expand.Click += async (_, _) => { _dirty = true; await ShowAsync(null); };
        _sum.Text = Lang.T("Lade Zeitquellen …");
        // This fills the detail panel with help text before any data arrives.
        Select(null);
    }

    /// <summary>
    /// This only sets a flag; the reload happens on the next ShowAsync.
    /// </summary>
    public void Invalidate() => _dirty = true;

    /// <summary>
    /// Yields one argument for each branch of ShowAsync: a server name for the node lookup,
    /// "gruppen" for expansion, and "tabellen" for the table tab.
    /// </summary>
    public IEnumerable<object> SmokeArgs()
    {
        // Erster Server mit "DC" im Namen, sofern vorhanden; kein fester DC-Name.
        if (AppState.ServerRows.Select(r => J.S(r, "name")).FirstOrDefault(n => n.Contains("DC", StringComparison.OrdinalIgnoreCase)) is { } dc)
            yield return dc;
        yield return "gruppen";
        yield return "tabellen";
    }

    public async Task ShowAsync(object? arg)
    {
        // "gruppen" can turn expansion on but never turns it off.
        if (arg is "gruppen") _expand.IsChecked = true;
        bool exp = _expand.IsChecked == true;
        if (_dirty || exp != _loadedExpand)
        {
            int tok = ++_tok;
            _sum.Text = Lang.T("Werte Zeitquellen aus (w32tm, Switches, Firewalls, ESXi, Linux) …");
            var r = await AppState.TryCall("ntpFlow", new JsonObject { ["expand"] = exp });
            // A newer call has started in the meantime, so this result is dropped and its argument
            // handling is skipped.
            if (tok != _tok) return;
            // _dirty stays true on failure, so the next ShowAsync tries again while the previous
            // graph stays on screen.
            if (r is null)
            {
                _sum.Text = Lang.T("Zeit-Auswertung fehlgeschlagen (Details im Protokoll).");
                return;
            }
            _dirty = false; _loadedExpand = exp;
            // A non-empty message is shown in place of the summary.
            _sum.Text = J.S(r, "message").Length > 0 ? J.S(r, "message") : J.S(r, "summary");
            _tiles.Content = GfxUi.Tiles(r["tiles"]);
            _legend.Content = GfxUi.Legend(r["legend"]);
            _model = GraphModel.FromChain(r);
            _model.PathMode = true;
            _graph.SetModel(_model);
            _tables.Content = SectionsView.BuildScroll(UiSection.ListFrom(r["sections"]), 480);
            // The checkbox is shown when the result reports groups, or while expansion is on, so
            // it can still be switched off.
            _expand.Visibility = J.I(r, "grouped") > 0 || exp ? Visibility.Visible : Visibility.Collapsed;
            // The old model's nodes are gone, so the detail panel returns to its help text.
            Select(null);
        }
        // This step runs even without a reload, so navigating to a page with cached data still
        // selects the target.
        if (arg is string a && a.Length > 0 && a != "gruppen")
        {
            if (a == "tabellen") _tabs.SelectedIndex = 1;
            else
            {
                _tabs.SelectedIndex = 0;
                // First an exact, case-insensitive match on Query or Label is tried. Otherwise the
                // first node is used whose Tip has a line starting with the argument, so "dc01"
                // matches a Tip line "DC01 (PDC) …".
                var n = _model?.Nodes.FirstOrDefault(x => string.Equals(x.Query, a, StringComparison.OrdinalIgnoreCase)
                                                        || string.Equals(x.Label, a, StringComparison.OrdinalIgnoreCase))
                      ?? _model?.Nodes.FirstOrDefault(x => x.Tip is not null && x.Tip.Split('\n').Any(l => l.StartsWith(a, StringComparison.OrdinalIgnoreCase)));
                // The node is highlighted in the graph and its details are filled in.
                if (n is not null) { _graph.Select(n.Id); Select(n); }
            }
        }
    }

    private void Select(GNode? n)
    {
        // Clearing first keeps buttons from piling up across selections.
        _selActions.Children.Clear();
        if (n is null)
        {
            _selTyp.Text = Lang.T("Auswahl"); _selTitle.Text = Lang.T("Knoten anklicken");
            _selTip.Text = Lang.T("Klick: Kette bis zur obersten Zeitquelle hervorheben (und wer von diesem System die Zeit bezieht) · Doppelklick: System öffnen · Mausrad: Zoom · Ziehen: verschieben.\n\nFarben: grün = Server synchron, dunkelblau = DC/PDC, türkis = Netzwerk/Infrastruktur synchron, braun = öffentliche Quelle, grau = nicht im Inventar/nicht gescannt, gelb = Hinweis, rot = Problem bzw. keine Quelle.\n\nAbweichung = beim Scan grob gegenüber dem Median aller Server gemessen; ab 5 Minuten scheitert Kerberos.");
            return;
        }
        _selTyp.Text = n.Sub; _selTitle.Text = n.Label; _selTip.Text = n.Tip;
        // A trace: target gets the Spurensuche caption; any other target is offered as Details
        // öffnen.
        if (!string.IsNullOrEmpty(n.Nav))
            _selActions.Children.Add(GfxUi.IconButton("\uE8A7", n.Nav.StartsWith("trace:") ? Lang.T("Spurensuche") : Lang.T("Details öffnen"), null, () => Nav.GoTarget(n.Nav!)));
        if (!string.IsNullOrEmpty(n.Query))
        {
            // The trace button is skipped when the Nav button already leads to the trace view, so
            // the detail panel never shows two Spurensuche buttons.
            if (n.Nav is null || !n.Nav.StartsWith("trace:"))
                _selActions.Children.Add(GfxUi.IconButton("\uE721", Lang.T("Spurensuche"), null, () => Nav.Go("trace", n.Query!)));
        }
        // Every selected node offers the findings view filtered to category Zeit.
        _selActions.Children.Add(GfxUi.IconButton("\uE7BA", Lang.T("Zeit-Befunde"), null, () => Nav.Go("findings", "kategorie:Zeit")));
    }
}
