/*
 * Shows a list loaded from a backend command on the left and the details of the selected entry on
 * the right, with an optional nesting graph above the details. Reload calls the list command,
 * rebuilds the filter combo box and a new grid, and then calls SelectPending, which picks a
 * requested row or the first one. Selecting a grid row calls ShowDetail, which fetches the entry
 * through the detail command. The counters _tok and _dTok let a newer request discard an older
 * response that arrives late. Search text either filters the loaded grid locally or goes to the
 * server with another list call, in both cases behind a debounce timer.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Lists;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColors = System.Windows.Media.Colors;
using WpfButton = System.Windows.Controls.Button;
using WpfButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using WpfPanel = System.Windows.Controls.Panel;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfUserControl = System.Windows.Controls.UserControl;
using SystemPath = System.IO.Path;
using Convert = System.Convert;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonObject = System.Text.Json.Nodes.JsonObject;

namespace ValsaNex.Features.Analysis;

public sealed class AdListDetailView : WpfUserControl
{
    /// <summary>
    /// Both commands go to AppState.TryCall; _nameCol names the column that SelectPending also
    /// matches, besides the hidden _Id column.
    /// </summary>
    private readonly string _listCmd, _detailCmd, _nameCol;
    /// <summary>
    /// When true, typing reloads the list with the text in the payload; when false, typing only
    /// sets a RowFilter on the grid that is already loaded.
    /// </summary>
    private readonly bool _serverText;
    private readonly ComboBox _filter = new() { Width = 300, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBox _text = new() { Width = 280, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _count = new() { Opacity = .7, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _summary = new() { Opacity = .7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly ContentControl _listHost = new() { Focusable = false };
    private readonly TextBlock _dTitle = new() { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _dSub = new() { Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
    /// <summary>
    /// Created only when withGraph is set, together with _graphBox; otherwise both stay null and
    /// ShowDetail skips the graph.
    /// </summary>
    private readonly Features.Graph.GraphCanvas? _graph;
    private readonly Border? _graphBox;
    private readonly ContentControl _detail = new() { Focusable = false };
    private DataGrid? _grid;
    /// <summary>
    /// Set in Reload before any grid exists; KeyOf and SelectPending only run once a grid is
    /// present, so the null! placeholder is never read.
    /// </summary>
    private UiSection _sec = null!;
    /// <summary>
    /// _suppress stops the filter's SelectionChanged handler while Reload refills the combo box,
    /// because each programmatic selection would otherwise start another Reload.
    /// </summary>
    private bool _loaded, _suppress;
    /// <summary>
    /// Each request takes a new value; when its await returns with a different current value, a
    /// later request has replaced it and the result is dropped.
    /// </summary>
    private int _tok, _dTok;
    /// <summary>
    /// _shown is the key whose details are shown or loading, used to skip repeat fetches; _pending
    /// is the key to select after the next load, used only once.
    /// </summary>
    private string? _shown, _pending;
    private string? _filterKey;

    public AdListDetailView(string listCmd, string detailCmd, string nameCol, string placeholder, bool withGraph, bool serverText, string emptyDetail)
    {
        _listCmd = listCmd; _detailCmd = detailCmd; _nameCol = nameCol; _serverText = serverText;
        var root = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };

        DockPanel.SetDock(_summary, Dock.Top);
        root.Children.Add(_summary);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        Grids.SetPlaceholder(_text, placeholder);
        bar.Children.Add(_filter);
        bar.Children.Add(_text);
        bar.Children.Add(_count);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star), MinWidth = 380 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 340 });
        split.Children.Add(_listHost);
        var gsp = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = WpfBrushes.Transparent };
        Grid.SetColumn(gsp, 1);
        split.Children.Add(gsp);

        var right = new DockPanel { Margin = new Thickness(10, 0, 0, 0) };
        var head = new StackPanel();
        head.Children.Add(_dTitle);
        head.Children.Add(_dSub);
        DockPanel.SetDock(head, Dock.Top);
        right.Children.Add(head);
        if (withGraph)
        {
            _graph = new Features.Graph.GraphCanvas();
            // Root nodes and nodes without a query are ignored; otherwise the entry is marked
            // pending, selected in the grid if it is listed, and its details are loaded directly
            // in case it is not listed.
            _graph.NodeDoubleClicked += async n =>
            {
                if (!n.Root && !string.IsNullOrEmpty(n.Query))
                {
                    _pending = n.Query;
                    SelectPending();
                    await ShowDetail(n.Query!);
                }
            };
            _graphBox = new Border
            {
                BorderBrush = Core.Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Child = _graph, ClipToBounds = true, Height = 280, Margin = new Thickness(0, 0, 0, 6),
                Visibility = Visibility.Collapsed,
                ToolTip = Core.Lang.T("Verschachtelung: links Mitglieder, rechts „Mitglied von“. Doppelklick auf eine Gruppe öffnet sie, Mausrad zoomt.")
            };
            DockPanel.SetDock(_graphBox, Dock.Top);
            right.Children.Add(_graphBox);
        }
        right.Children.Add(_detail);
        Grid.SetColumn(right, 2);
        split.Children.Add(right);
        root.Children.Add(split);

        Content = root;

        _dTitle.Text = emptyDetail;
        _dSub.Text = Core.Lang.T("Links einen Eintrag auswählen.");

        // The chosen item's Tag holds the filter key; an item without a Tag sets the key to null,
        // which the payload sends as an empty string.
        _filter.SelectionChanged += async (_, _) =>
        {
            if (_suppress) return;
            _filterKey = (_filter.SelectedItem as ComboBoxItem)?.Tag as string;
            await Reload();
        };
        // Each keystroke restarts the timer, so work happens only after a pause: 450 ms when it
        // triggers a server call, 250 ms for the local filter.
        var debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_serverText ? 450 : 250) };
        debounce.Tick += async (_, _) =>
        {
            debounce.Stop();
            if (_serverText) await Reload();
            else ApplyText();
        };
        _text.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
    }

    /// <summary>
    /// The next ShowAsync reloads the list, and clearing _shown lets the same detail be fetched
    /// again instead of being skipped.
    /// </summary>
    public void Invalidate() { _loaded = false; _shown = null; }

    /// <summary>
    /// A null or empty select keeps any key that is already pending.
    /// </summary>
    public async Task ShowAsync(string? select)
    {
        if (!string.IsNullOrEmpty(select)) _pending = select;
        if (!_loaded) await Reload();
        else SelectPending();
    }

    private async Task Reload()
    {
        int tok = ++_tok;
        // The loading placeholder appears only on the first load, so an existing grid stays
        // visible while it refreshes.
        if (_grid == null) _listHost.Content = ListUi.Empty(Core.Lang.T("Lade …"));
        var payload = _serverText
            ? new { filter = _filterKey ?? "", text = _text.Text ?? "" }
            : (object)new { filter = _filterKey ?? "" };
        var result = await AppState.TryCall(_listCmd, payload);
        if (tok != _tok) return;
        if (result is null)
        {
            _listHost.Content = ListUi.Empty(Core.Lang.T("Daten konnten nicht geladen werden (Details im Protokoll)."));
            return;
        }
        _loaded = true;
        // When "has" is false, the info text replaces the list, the search controls are hidden,
        // and _grid is cleared so SelectPending does nothing.
        if (!Core.J.B(result, "has"))
        {
            _summary.Text = "";
            _listHost.Content = ListUi.Empty(Core.J.S(result, "info"));
            _grid = null;
            _count.Text = "";
            _filter.Visibility = _text.Visibility = Visibility.Collapsed;
            return;
        }
        _summary.Text = Core.J.S(result, "summary");
        _filter.Visibility = _text.Visibility = Visibility.Visible;
        _suppress = true;
        string key = Core.J.S(result, "filter");
        _filter.Items.Clear();
        foreach (var f in Core.J.A(result, "filters"))
        {
            var it = new ComboBoxItem { Content = $"{Core.J.S(f, "title")} ({Core.J.I(f, "count")})", Tag = Core.J.S(f, "key") };
            _filter.Items.Add(it);
            if (Core.J.S(f, "key") == key) _filter.SelectedItem = it;
        }
        // _filterKey takes the key the response reports as selected, so the next payload matches
        // what the combo box shows.
        _filterKey = key;
        _suppress = false;
        _sec = Core.UiSection.From(result["table"]);
        // Every reload builds a new grid and attaches a new handler; the handler reads the field
        // _grid, so it always acts on the grid currently shown.
        _grid = Core.Grids.Create(_sec, double.NaN, false);
        _grid.SelectionMode = DataGridSelectionMode.Single;
        _grid.SelectionChanged += async (_, _) =>
        {
            if (_grid?.SelectedItem is DataRowView v) await ShowDetail(KeyOf(v)!);
        };
        _listHost.Content = _grid;
        // In local mode the current text is applied to the new view again; in server mode the
        // count reads, for example, "120 Einträge – note" when the section has a note.
        if (!_serverText) ApplyText();
        else _count.Text = Core.Lang.F("{0} Einträge{1}", _sec.Rows.Count, string.IsNullOrEmpty(_sec.Note) ? "" : " – " + _sec.Note);
        SelectPending();
    }

    /// <summary>
    /// Returns null when the table has no _Id column; ShowDetail then returns at once because the
    /// key is empty.
    /// </summary>
    private string? KeyOf(DataRowView v)
    {
        int i = _sec.IndexOf("_Id");
        return i < 0 ? null : Core.UiSection.CellText(v.Row[i]);
    }

    private void ApplyText()
    {
        // The count shows only the rows left after the filter, not the total.
        if (_grid?.ItemsSource is not DataView view) return;
        view.RowFilter = Core.Grids.BuildFilter(view.Table, _text.Text);
        _count.Text = Core.Lang.F("{0} Einträge", view.Count);
    }

    /// <summary>
    /// With nothing pending, the first row is selected only if no row is selected yet. Otherwise
    /// the first row whose _Id or name column equals the key, ignoring case, is selected. If no row
    /// matches, for example because the entry is filtered out, its details are still loaded
    /// directly.
    /// </summary>
    private void SelectPending()
    {
        if (_grid == null) return;
        string? want = _pending; _pending = null;
        if (want == null)
        {
            if (_grid.SelectedItem == null && _grid.Items.Count > 0) _grid.SelectedIndex = 0;
            return;
        }
        int ni = _sec.IndexOf(_nameCol);
        foreach (DataRowView v in _grid.Items)
        {
            if (string.Equals(KeyOf(v), want, StringComparison.OrdinalIgnoreCase)
                || (ni >= 0 && string.Equals(Core.UiSection.CellText(v.Row[ni]), want, StringComparison.OrdinalIgnoreCase)))
            { _grid.SelectedItem = v; _grid.ScrollIntoView(v); return; }
        }
        _ = ShowDetail(want);
    }

    private async Task ShowDetail(string key)
    {
        // Selecting the entry that is already shown causes no new request.
        if (string.IsNullOrEmpty(key) || key == _shown) return;
        _shown = key;
        int tok = ++_dTok;
        _dSub.Text = Core.Lang.T("Lade Details …");
        var d = await AppState.TryCall(_detailCmd, new { id = key });
        if (tok != _dTok) return;
        // Resetting _shown lets a later selection of the same entry try the fetch again.
        if (d is null) { _dSub.Text = Core.Lang.T("Details konnten nicht geladen werden."); _shown = null; return; }
        // _shown takes the id from the response, with the requested key passed as the third
        // argument, so a request made by name is recorded under the returned id.
        _shown = Core.J.S(d, "id", key);
        _dTitle.Text = Core.J.S(d, "title");
        _dSub.Text = Core.J.S(d, "sub");
        if (_graph != null)
        {
            var g = d["graph"];
            // The graph box appears only when the response has a graph with at least one node;
            // otherwise it is collapsed.
            if (g != null && Core.J.A(g, "nodes").Count > 0)
            {
                _graph.SetModel(Features.Graph.GraphModel.FromChain(g), false);
                _graphBox!.Visibility = Visibility.Visible;
            }
            else _graphBox!.Visibility = Visibility.Collapsed;
        }
        // The sections view is rebuilt on every detail load and replaces the previous content.
        _detail.Content = Core.SectionsView.BuildScroll(Core.UiSection.ListFrom(d["sections"]), 360);
    }

    // Rendering-Probe ohne Klick: lädt die Liste mit dem angegebenen Filter
    public async Task SmokeAsync(string? filterKey) { _filterKey = filterKey; await Reload(); }
}
