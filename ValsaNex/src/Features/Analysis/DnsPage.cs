using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Graph;

namespace ValsaNex.Features.Analysis;

// ============================================================================
//  DNS-Fluss: wer fragt wen – Clients → DNS-Server → Zonen/Weiterleitungen →
//  Upstream/Internet, als Karte (Reiter „Fluss“) und als Tabellen.
//  Ziel „dns:…“ markiert den Knoten mit diesem Namen.
// ============================================================================

[Page("dns", "DNS", "\uE774", 260, Group = "Netzwerk")]
public sealed class DnsPage : UserControl, IPage, ISmokePage
{
    private readonly TextBlock _sum = new()
        { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly ContentControl _tiles = new() { Focusable = false }, _legend = new() { Focusable = false };
    private readonly GraphCanvas _graph = new();
    private readonly TabControl _tabs = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly ContentControl _tables = new() { Focusable = false };
    private GraphModel? _model;
    private bool _dirty = true;
    private int _tok;

    public DnsPage()
    {
        var head = new StackPanel();
        head.Children.Add(Icons.Titled("\uE774", new TextBlock { Text = Lang.T("DNS"), Style = (Style)Application.Current.FindResource("PageTitle") }));
        head.Children.Add(_sum);
        head.Children.Add(_tiles);
        var fluss = new DockPanel();
        var tb = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        tb.Children.Add(GfxUi.IconButton("\uE71F", "", Lang.T("Verkleinern"), () => _graph.Zoom(1 / 1.25)));
        tb.Children.Add(GfxUi.IconButton("\uE8A3", "", Lang.T("Vergrössern"), () => _graph.Zoom(1.25)));
        tb.Children.Add(GfxUi.IconButton("\uE9A6", "Einpassen", null, () => _graph.Fit()));
        tb.Children.Add(GfxUi.IconButton("\uE7BA", Lang.T("Alle DNS-Befunde"), null, () => Nav.Go("findings", "kategorie:DNS")));
        tb.Children.Add(_legend);
        DockPanel.SetDock(tb, Dock.Top);
        fluss.Children.Add(tb);
        fluss.Children.Add(new Border { BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = _graph, ClipToBounds = true });
        _tabs.Items.Add(new TabItem { Header = Lang.T("Fluss"), Content = fluss });
        _tabs.Items.Add(new TabItem { Header = Lang.T("Tabellen"), Content = _tables });

        var root = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(_tabs);
        Content = root;

        // Click highlights the path (the canvas selects by itself); double-click opens the system.
        _graph.NodeDoubleClicked += n => { if (!Nav.GoTarget(n.Nav) && !string.IsNullOrEmpty(n.Query)) Nav.Go("trace", n.Query); };
    }

    public void Invalidate() => _dirty = true;

    public IEnumerable<object> SmokeArgs()
    {
        if (AppState.ServerRows.Select(r => J.S(r, "name")).FirstOrDefault(n => n.Contains("DC", StringComparison.OrdinalIgnoreCase)) is { } dc)
            yield return dc;
        yield return "tabellen";
    }

    public async Task ShowAsync(object? arg)
    {
        if (_dirty)
        {
            // Same token scheme as the time page: a stale answer is dropped and _dirty stays set
            // after a failure, so the next visit retries.
            int tok = ++_tok;
            _sum.Text = Lang.T("Lade …");
            var r = await AppState.TryCall("dnsFlow");
            if (tok != _tok) return;
            if (r is null)
            {
                _sum.Text = Lang.T("Daten konnten nicht geladen werden (Details im Protokoll).");
                return;
            }
            _dirty = false;
            _sum.Text = J.S(r, "message").Length > 0 ? J.S(r, "message") : J.S(r, "summary");
            _tiles.Content = GfxUi.Tiles(r["tiles"]);
            _legend.Content = GfxUi.Legend(r["legend"]);
            _model = GraphModel.FromChain(r);
            _model.PathMode = true;
            _graph.SetModel(_model);
            _tables.Content = SectionsView.BuildScroll(UiSection.ListFrom(r["sections"]), 480);
        }
        if (arg is not string a || a.Length == 0) return;
        if (a == "tabellen") { _tabs.SelectedIndex = 1; return; }
        _tabs.SelectedIndex = 0;
        // Query or label first, then a tooltip line starting with the argument (e.g. a zone name).
        var n = _model?.Nodes.FirstOrDefault(x => string.Equals(x.Query, a, StringComparison.OrdinalIgnoreCase)
                                                || string.Equals(x.Label, a, StringComparison.OrdinalIgnoreCase))
              ?? _model?.Nodes.FirstOrDefault(x => x.Tip is not null && x.Tip.Split('\n').Any(l => l.StartsWith(a, StringComparison.OrdinalIgnoreCase)));
        if (n is not null) { _graph.Select(n.Id); _graph.CenterOn(n.Id); }
    }
}
