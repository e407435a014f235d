/*
 * Builds a WPF page that draws a dependency diagram from the backend "graph" call, with a details
 * table beneath it. Every control change (mode combo, category checkboxes, neighbour and external
 * toggles, node clicks) runs Load. Load sends the current mode, checked categories, focus and
 * toggles through AppState.TryCall, hands the result to GraphCanvas via GraphModel, and shows its
 * "table" part in a data grid. A counter token discards responses from older Load calls that
 * finish after a newer one has started. ShowAsync is the entry point when the page is shown: its
 * argument can switch the mode or set a focus, and without one it reloads only after Invalidate
 * has marked the data stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Graph;

/// <summary>
/// Abhängigkeits-Diagramm: wer hängt wovon ab, wer braucht dich, physisch (Switch/Port) und linearer Rechenzusammenhang
/// (Host → VMs → Appliances). Eine Liste unter dem Bild liefert die Details. Datenquelle: <c>graph</c>.
/// </summary>
[Page("deps", "Abhängigkeiten", "\uE9D2", 410, Group = "Auswerten")]
public sealed class DepsPage : UserControl, IPage, ISmokePage
{
    /// <summary>
    /// The order must match the combo box items, because _mode.SelectedIndex indexes this array and
    /// the Key is what gets sent to the backend.
    /// </summary>
    private static readonly (string Key, string Label)[] Modes =
    {
        ("layers", "Schichten nach Rolle"),
        ("focus", "Fokus-Ansicht (wird genutzt von / braucht)"),
        ("topology", "Netzwerk-Topologie (Switch ↔ Server)"),
    };

    /// <summary>
    /// Key is both the category name sent to the graph call and the lookup key in _cats; Default
    /// sets the initial check state, so only Infrastruktur starts unchecked.
    /// </summary>
    private static readonly (string Key, string Label, bool Default)[] Cats =
    {
        ("Netzwerk", "Netzwerk (beobachtet)", true),
        ("Konfiguration", "Konfiguration", true),
        ("Hochverfügbarkeit", "Hochverfügbarkeit", true),
        ("Virtualisierung", "Virtualisierung", true),
        ("Physisch", "Physisch (Switch/Port)", true),
        ("Infrastruktur", "Infrastruktur (DNS/DC/NTP)", false),
    };

    private readonly ComboBox _mode;
    private readonly Dictionary<string, CheckBox> _cats = new();
    private readonly CheckBox _focusOnly;
    private readonly CheckBox _ext;
    private readonly TextBlock _focusLbl;
    private readonly Button _clear;
    private readonly GraphCanvas _graph;
    private readonly ContentControl _table;
    private readonly TextBlock _info;
    /// <summary>
    /// _dirty starts true so the first ShowAsync loads; _init keeps SelectionChanged from loading
    /// while ShowAsync sets the mode programmatically.
    /// </summary>
    private bool _dirty = true, _init;
    /// <summary>
    /// Id of the selected node, or null for none; it is sent to the backend as an empty string when
    /// null.
    /// </summary>
    private string? _focus;
    /// <summary>
    /// Raised by each Load so that a response can tell whether it is still the latest request.
    /// </summary>
    private int _token;

    public DepsPage()
    {
        _mode = new ComboBox { Width = 270, Margin = new Thickness(0, 0, 10, 0) };
        _focusOnly = new CheckBox { Content = Lang.T("Nur Nachbarn der Auswahl"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        _ext = new CheckBox { Content = Lang.T("Externe Ziele in der Liste"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
            ToolTip = Lang.T("Ziele, die keine gescannten Server sind (Internet, NAS, Drucker, Appliances …)") };
        _focusLbl = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 6, 0) };
        _graph = new GraphCanvas();
        _table = new ContentControl();
        _info = new TextBlock { Opacity = 0.7, Margin = new Thickness(0, 0, 0, 4) };

        var grid = new Grid();
        // Rows are controls, categories, diagram, splitter and table. Auto has Value 1, so it gets
        // MinHeight 0; the star row gets 200; the fixed 230 row gets 80.
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(230) })
            grid.RowDefinitions.Add(new RowDefinition { Height = h, MinHeight = h.IsStar ? 200 : h.Value > 1 ? 80 : 0 });

        // Zeile 0: Steuerung
        var steuerung = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        foreach (var (Key, Label) in Modes) _mode.Items.Add(Label);
        _mode.SelectedIndex = 0;
        steuerung.Children.Add(_mode);
        steuerung.Children.Add(_focusOnly);
        steuerung.Children.Add(_ext);
        steuerung.Children.Add(_focusLbl);
        // Clearing the focus reloads but keeps the current zoom and pan.
        _clear = GfxUi.IconButton("\uE711", Lang.T("Auswahl aufheben"), Lang.T("Fokus aufheben"), async () => { _focus = null; await Load(true); });
        steuerung.Children.Add(_clear);
        steuerung.Children.Add(GfxUi.IconButton("\uE71F", "", Lang.T("Verkleinern"), () => _graph.Zoom(0.8)));
        steuerung.Children.Add(GfxUi.IconButton("\uE8A3", "", Lang.T("Vergrössern"), () => _graph.Zoom(1.25)));
        steuerung.Children.Add(GfxUi.IconButton("\uE9A6", "Einpassen", Lang.T("Ganzes Diagramm zeigen"), () => _graph.Fit()));
        grid.Children.Add(steuerung);

        // Zeile 1: Kategorien
        var cats = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var (Key, Label, Def) in Cats)
        {
            var cb = new CheckBox { Content = Label, IsChecked = Def, Margin = new Thickness(0, 0, 14, 0),
                Foreground = Theme.Brush(CatColor(Key)), FontWeight = FontWeights.SemiBold };
            cb.Click += async (_, _) => await Load(true);
            _cats[Key] = cb;
            cats.Children.Add(cb);
        }
        Grid.SetRow(cats, 1); grid.Children.Add(cats);

        // Zeile 2: Diagramm
        var frame = new Border { BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = _graph, ClipToBounds = true };
        Grid.SetRow(frame, 2); grid.Children.Add(frame);

        // Zeile 3: Trenner
        var sp = new GridSplitter { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = System.Windows.Media.Brushes.Transparent, ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(sp, 3); grid.Children.Add(sp);

        // Zeile 4: Tabelle
        var tableBox = new DockPanel();
        DockPanel.SetDock(_info, Dock.Top);
        tableBox.Children.Add(_info);
        tableBox.Children.Add(_table);
        Grid.SetRow(tableBox, 4);
        grid.Children.Add(tableBox);

        var dock = new DockPanel();
        var fam = PageFamily.Header(Lang.T("Abhängigkeiten"), Icons.For(Lang.T("Abhängigkeiten")), PageFamily.Deps, "deps", out _);
        DockPanel.SetDock(fam, Dock.Top);
        dock.Children.Add(fam);
        dock.Children.Add(grid);
        Content = dock;

        // A mode change reloads without keepView, so the diagram is refitted.
        _mode.SelectionChanged += async (_, _) => { if (_init) await Load(); };
        _focusOnly.Click += async (_, _) => await Load(true);
        _ext.Click += async (_, _) => await Load(true);
        _graph.NodeClicked += async n =>
        {
            var mode = Modes[Math.Max(0, _mode.SelectedIndex)].Key;
            // In focus mode a click always makes the node the focus. In other modes, clicking the
            // node that is already focused (compared case-insensitively) clears the focus, and
            // clicking any other node sets it.
            _focus = mode == "focus" ? n.Id : string.Equals(_focus, n.Id, StringComparison.OrdinalIgnoreCase) ? null : n.Id;
            // The view is kept except in focus mode, where the diagram is rebuilt around the new
            // centre.
            await Load(mode != "focus");
        };
        _graph.NodeDoubleClicked += n =>
        {
            // Opens the node's navigation target; if GoTarget returns false, the "trace" page is
            // opened with the node id instead.
            if (!Nav.GoTarget(n.Nav)) Nav.Go("trace", n.Id);   // nicht navigierbar → Pfad-Anzeige
        };
        _init = true;
        UpdateFocusLabel();
    }

    private static string CatColor(string c) => c switch
    {
        "Netzwerk" => "#1E88E5", "Konfiguration" => "#8E24AA", "Hochverfügbarkeit" => "#2E7D32",
        "Virtualisierung" => "#EF6C00", "Physisch" => "#00897B", _ => "#78909C",
    };

    private void UpdateFocusLabel()
    {
        _focusLbl.Text = _focus is null ? Lang.T("Klick auf einen Knoten = Auswahl, Doppelklick = öffnen")
            : Lang.F("Auswahl: {0}", _focus);
        _focusLbl.FontWeight = _focus is null ? FontWeights.Normal : FontWeights.SemiBold;
        _focusLbl.Opacity = _focus is null ? 0.7 : 1.0;
        _clear.Visibility = _focus is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void Invalidate() => _dirty = true;

    /// <summary>Smoke-Test: ein Domänen-Controller als Fokus und der Topologie-Modus.</summary>
    public System.Collections.Generic.IEnumerable<object?> SmokeArgs()
    {
        // Takes the first server row whose name contains "DC", ignoring case; with none, only the
        // mode argument is yielded.
        var dc = AppState.ServerRows.Select(r => J.S(r, "name", ""))
            .FirstOrDefault(n => n.Contains("DC", StringComparison.OrdinalIgnoreCase));
        if (dc is not null) yield return dc;
        yield return "mode:topology";
    }

    public async Task ShowAsync(object? arg)
    {
        if (arg is string s && s.StartsWith("mode:"))
        {
            // s[5..] drops the "mode:" prefix; an unknown key leaves the mode unchanged, but the
            // page still reloads.
            var idx = Array.FindIndex(Modes, m => m.Key == s[5..]);
            // _init is cleared so the SelectionChanged handler does not start a second Load next
            // to the one below.
            if (idx >= 0) { _init = false; _mode.SelectedIndex = idx; _init = true; }
            await Load();
        }
        else if (arg is string f && f.Length > 0) { _focus = f; await Load(); }
        else if (_dirty) await Load();
    }

    private async Task Load(bool keepView = false)
    {
        // Cleared before the call and set again on failure, so the next ShowAsync retries.
        _dirty = false;
        var tok = ++_token;
        UpdateFocusLabel();
        var mode = Modes[Math.Max(0, _mode.SelectedIndex)].Key;
        var cats = _cats.Where(k => k.Value.IsChecked == true).Select(k => k.Key).ToArray();
        // In topology mode the checkboxes are disabled, but the checked categories are still sent.
        foreach (var cb in _cats.Values) cb.IsEnabled = mode != "topology";   // Topologie: feste Kategorien
        _info.Text = Lang.T("Lade Diagramm …");

        var data = await AppState.TryCall("graph", new { mode, cats, focus = _focus ?? "", focusOnly = _focusOnly.IsChecked == true, ext = _ext.IsChecked == true });
        // A newer Load began during the await, so this result is dropped and that call updates the
        // page instead.
        if (tok != _token) return;
        if (data is null) { _info.Text = Lang.T("Diagramm konnte nicht erstellt werden."); _dirty = true; return; }

        var model = GraphModel.FromGraph(data);
        // The zoom and pan are kept only when the caller asks for it and the canvas already shows
        // nodes; an empty canvas is always laid out fresh.
        _graph.SetModel(model, keepView && _graph.Model is { Nodes.Count: > 0 });
        // The focus is highlighted only if the new model still contains that node.
        if (_focus is not null && model.ById.ContainsKey(_focus)) _graph.Select(_focus);

        var table = UiSection.From(data["table"]);
        // With title "Links", 12 rows, 40 nodes and 55 edges this reads "Links  (12)   ·   40
        // Knoten, 55 Verbindungen", and the model message is appended only when it is non-empty.
        _info.Text = Lang.F("{0}  ({1})   ·   {2} Knoten, {3} Verbindungen{4}", table.Title, table.Rows.Count,
            model.Nodes.Count, model.Edges.Count, model.Message.Length > 0 ? "   ·   " + model.Message : "");

        // An empty table is replaced by a hint, which names the focus when one is set.
        if (table.Rows.Count == 0)
        {
            _table.Content = new TextBlock { Text = _focus is not null
                    ? Lang.F("Keine Einträge für „{0}“ in der Liste – im Diagramm „Auswahl aufheben“ bzw. andere Kategorien wählen.", _focus)
                    : Lang.T("Keine Verbindungen für die gewählten Kategorien."),
                Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 6, 0, 0) };
            return;
        }
        var dg = Grids.Create(table);
        var panel = new DockPanel();
        // A filter box is added only from 25 rows upward, so short tables show just the grid.
        if (table.Rows.Count >= 25)
        {
            var f = Grids.CreateFilterBox(dg, table, Lang.F("{0} Verbindungen filtern …", table.Rows.Count));
            f.HorizontalAlignment = HorizontalAlignment.Left; DockPanel.SetDock(f, Dock.Top); panel.Children.Add(f);
        }
        panel.Children.Add(dg);
        _table.Content = panel;
    }
}
