/*
 * Shows a read-only list of certificates with count tiles, a monthly chart, a filterable grid and
 * a detail pane. Reload calls the backend "certs" and rebuilds the tiles, chart and grid;
 * selecting a row makes ShowDetail call "cert" for the right-hand pane. The counters _token and
 * _dToken drop responses that arrive after a newer request has started. _suppress stops filter-box
 * changes made by code from starting a second Reload. Text search runs locally as a RowFilter on
 * the grid's DataView, and a fingerprint passed to ShowAsync is parked in _pendingKey until the
 * next grid exists.
 */
using System.Data;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Lists;

/// <summary>
/// „Zertifikate" – eine zeilenweise Übersicht über alle Zertifikate aus dem Windows-Scan
/// (Zertifikatspeicher, IIS-/RDP-Bindungen), je Fingerabdruck.
///
/// Die Daten kommen über die Aufrufe certs / cert – die Seite zeigt Kennzahlen, eine
/// Monatsübersicht, ein [DataGrid] und einen Detailbereich je Zertifikat. Reine Lesesicht.
/// </summary>
[Page("certs", "Zertifikate", "\uEB95", 130, Group = "Inventar")]
public sealed class CertsPage : UserControl, IPage, ISmokePage
{
    private readonly TextBlock _sub;
    private readonly WrapPanel _tiles;
    private readonly ColumnChart _months;
    private readonly ComboBox _filterBox;
    private readonly TextBox _text;
    private readonly CheckBox _all;
    private readonly TextBlock _count;
    private readonly ContentControl _listHost;
    private readonly TextBlock _dTitle, _dSub;
    private readonly ContentControl _detail;
    private DataGrid? _grid;
    private UiSection? _sec;
    /// <summary>
    /// _dirty starts true so the first ShowAsync loads, and Invalidate sets it again; _suppress is
    /// true only while code itself sets _filterBox.SelectedItem.
    /// </summary>
    private bool _dirty = true, _suppress;
    /// <summary>
    /// Each Reload or ShowDetail call increments its counter and keeps the value; if the field has
    /// moved on when its await returns, the result is discarded.
    /// </summary>
    private int _token, _dToken;
    private string? _shownKey;   // Fingerabdruck der angezeigten Detailansicht
    /// <summary>
    /// Fingerprint requested through ShowAsync; SelectPending reads it once and clears it.
    /// </summary>
    private string? _pendingKey;

    public CertsPage()
    {
        _tiles = new WrapPanel();
        _months = new ColumnChart { ChartHeight = 46, Margin = new Thickness(0, 0, 0, 6),
                                    MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        _filterBox = new ComboBox { Width = 210, Margin = new Thickness(0, 0, 6, 0) };
        _text = new TextBox { Width = 260, Margin = new Thickness(0, 0, 8, 0) };
        _all = new CheckBox
        {
            Content = Lang.T("auch Zertifikate ohne Schlüssel/Verwendung"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        _count = new TextBlock { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        _listHost = new ContentControl();

        _dTitle = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _dSub = new TextBlock { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
        _detail = new ContentControl();

        var header = ListUi.Header(Lang.T("Zertifikate"), out _sub,
            Lang.T("Alle Zertifikate aller Systeme an einer Stelle – je Fingerabdruck, mit Bindungen und Nachfolgern."));

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        DockPanel.SetDock(_tiles, Dock.Top);
        root.Children.Add(_tiles);
        DockPanel.SetDock(_months, Dock.Top);
        root.Children.Add(_months);

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        Grids.SetPlaceholder(_text, "Name, SAN, Aussteller, System …");
        top.Children.Add(_filterBox);
        top.Children.Add(_text);
        top.Children.Add(_all);
        top.Children.Add(_count);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var split = new Grid();
        // The list gets 1.4 star against 1 star for the details, about 58% to 42% of the free
        // width, with minimums of 400 and 320 pixels.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star), MinWidth = 400 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });
        split.Children.Add(_listHost);
        var grip = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(grip, 1);
        split.Children.Add(grip);
        var det = new DockPanel { Margin = new Thickness(10, 0, 0, 0) };
        var dhead = new StackPanel();
        dhead.Children.Add(_dTitle);
        dhead.Children.Add(_dSub);
        DockPanel.SetDock(dhead, Dock.Top);
        det.Children.Add(dhead);
        det.Children.Add(_detail);
        Grid.SetColumn(det, 2);
        split.Children.Add(det);

        root.Children.Add(split);
        Content = root;

        _dTitle.Text = Lang.T("Kein Zertifikat gewählt");
        _dSub.Text = Lang.T("Links ein Zertifikat auswählen.");

        // User changes of the filter reload the list; programmatic ones under _suppress do not.
        _filterBox.SelectionChanged += async (_, _) => { if (!_suppress) await Reload(); };
        _all.Click += async (_, _) => await Reload();

        // Debounce: every keystroke restarts the timer, so ApplyText runs once, 250 ms after the
        // last change, and Tick stops the timer so it does not repeat.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        t.Tick += (_, _) => { t.Stop(); ApplyText(); };
        _text.TextChanged += (_, _) => { t.Stop(); t.Start(); };
        _months.ItemClicked += _ => { };
    }

    public void Invalidate() => _dirty = true;

    /// <summary>Smoke: Filter-Datenprobe – Teilsicht der abgelaufenen Zertifikate.</summary>
    public IEnumerable<object?> SmokeArgs() { yield return "filter:Abgelaufen"; }

    /// <summary>
    /// Öffnet die „Zertifikate"-Ansicht. <paramref name="arg"/> ist optional eine
    /// Teilsichtsvorgabe <c>filter:&lt;name&gt;</c> oder ein Fingerabdruck
    /// (<c>cert:&lt;key&gt;</c>), der nach dem Laden ausgewählt wird.
    /// </summary>
    public async Task ShowAsync(object? arg)
    {
        // For "filter:Abgelaufen", text[7..] is "Abgelaufen"; it is selected only if the combo
        // already holds that item, and _dirty forces a reload either way.
        if (arg is string text && text.StartsWith("filter:"))
        {
            _suppress = true;
            if (_filterBox.Items.Contains(text[7..]))
                _filterBox.SelectedItem = text[7..];
            _suppress = false;
            _dirty = true;
            arg = null;
        }
        else if (arg is string text2 && text2.Length > 0)
            _pendingKey = text2.StartsWith("cert:") ? text2[5..] : text2;

        // Without a pending reload the requested key is applied to the existing grid at once;
        // otherwise Reload applies it at its end.
        if (_dirty) { _dirty = false; await Reload(); }
        else if (_pendingKey != null) SelectPending();
    }

    /// <summary>Zertifikatsliste laden (certs) bzw. die Daten neu holen.</summary>
    private async Task Reload()
    {
        int token = ++_token;
        // The loading placeholder appears only before the first grid exists; later reloads keep
        // the old grid visible until new data arrives.
        if (_grid == null) _listHost.Content = ListUi.Empty(Lang.T("Lade Zertifikate …"));

        // Before the combo is filled the filter falls back to "Alle"; onlyGaps stays true unless
        // the checkbox is ticked.
        string filter = _filterBox.SelectedItem as string ?? "Alle";
        JsonNode? d = await AppState.TryCall("certs",
            new { filter, onlyGaps = !(_all.IsChecked ?? false) });
        if (token != _token) return;
        // A failed call marks the page dirty so the next ShowAsync tries again.
        if (d == null) { _listHost.Content = ListUi.Empty(Lang.T("Zertifikate konnten nicht geladen werden.")); _dirty = true; return; }

        // Filter names are added only once, from the first successful response, and the current
        // filter is selected under _suppress so no nested Reload starts.
        if (_filterBox.Items.Count == 0)
        {
            _suppress = true;
            foreach (string f in J.Strings(d, "filters")) _filterBox.Items.Add(f);
            _filterBox.SelectedItem = filter;
            _suppress = false;
        }

        BuildTiles(d["tiles"]);
        _months.Items = BarItem.FromCols(d["months"]);
        _sec = UiSection.From(d["table"]);
        // Each reload builds a new grid with its own SelectionChanged handler, which loads details
        // for the selected row's fingerprint.
        _grid = Grids.Create(_sec);
        _grid.SelectionMode = DataGridSelectionMode.Single;
        _grid.SelectionChanged += async (_, _) =>
        {
            if (_grid.SelectedItem is DataRowView v) await ShowDetail(KeyOf(v));
        };
        _listHost.Content = _grid;
        // Re-applies the current search text to the new grid's view.
        ApplyText();

        // An empty result replaces the grid with a message; the checkbox hint appears only for
        // filter "Alle" with the checkbox off.
        if (_sec.Rows.Count == 0)
        {
            bool all = filter == "Alle";
            _listHost.Content = ListUi.Empty(all
                ? Lang.T("Keine Zertifikate in diesem Scan – sie kommen aus dem Windows-Scan (Zertifikatspeicher, IIS-/RDP-Bindungen).")
                : Lang.F("Keine Zertifikate für den Filter „{0}“.", Lang.D(filter)));
            _dTitle.Text = all ? Lang.T("Keine Zertifikate") : Lang.T("Keine Treffer");
            _dSub.Text = all && !(_all.IsChecked ?? false)
                ? Lang.T("Tipp: „auch Zertifikate ohne Schlüssel/Verwendung“ einschalten.") : "";
            return;
        }
        _dTitle.Text = Lang.T("Kein Zertifikat gewählt");
        _dSub.Text = Lang.T("Links ein Zertifikat auswählen.");
        // Cleared so that ShowDetail does not skip a fingerprint that was already shown before the
        // reload.
        _shownKey = null;
        SelectPending();
    }

    private string? KeyOf(DataRowView v)
    {
        // The fingerprint column is looked up by name; without it the key is null and ShowDetail
        // does nothing.
        int i = _sec!.IndexOf("Fingerabdruck");
        return i < 0 ? null : UiSection.CellText(v.Row[i]);
    }

    private void BuildTiles(JsonNode? t)
    {
        _tiles.Children.Clear();
        // Each tile turns Ok-coloured at zero and takes its severity colour otherwise; a click on
        // a tile switches the list to the matching filter.
        int expired = J.I(t, "expired"), soon30 = J.I(t, "d30"), soon90 = J.I(t, "d90"), unbound = J.I(t, "notBound");
        // The tile shows the "total" count, while the "all" count goes into the extra text.
        _tiles.Children.Add(ListUi.Tile(J.I(t, "total").ToString(), Lang.T("Zertifikate mit Schlüssel / Verwendung"), Theme.Accent, () => SetFilter("Alle"), Lang.F("{0} Zertifikate insgesamt", new object?[] { J.I(t, "all") })));
        _tiles.Children.Add(ListUi.Tile(expired.ToString(), Lang.T("abgelaufen ohne Nachfolger"), expired > 0 ? Theme.Crit : Theme.Ok, () => SetFilter("Abgelaufen")));
        _tiles.Children.Add(ListUi.Tile(soon30.ToString(), Lang.T("laufen in < 30 Tagen ab"), soon30 > 0 ? Theme.High : Theme.Ok, () => SetFilter("< 30 Tage")));
        _tiles.Children.Add(ListUi.Tile(soon90.ToString(), Lang.T("laufen in 30–90 Tagen ab"), soon90 > 0 ? Theme.Med : Theme.Ok, () => SetFilter("< 90 Tage")));
        _tiles.Children.Add(ListUi.Tile(J.I(t, "inUse").ToString(), Lang.T("gebunden / verwendet"), Theme.Info, () => SetFilter("In Verwendung")));
        _tiles.Children.Add(ListUi.Tile(unbound.ToString(), Lang.T("Nachfolger nicht gebunden"), unbound > 0 ? Theme.Crit : Theme.Ok, () => SetFilter("Ohne Nachfolger, < 90 Tage")));
    }

    private void ApplyText()
    {
        // Nothing to filter until a grid whose source is a DataView exists.
        if (_grid?.ItemsSource is not DataView v) return;
        v.RowFilter = Grids.BuildFilter(v.Table, _text.Text);
        // The count reflects the rows left after the text filter.
        _count.Text = Lang.F("{0} Zertifikate", new object[] { v.Count });
    }

    private void SelectPending()
    {
        if (_grid == null) return;
        string? key = _pendingKey;
        _pendingKey = null;
        if (key == null)
        {
            // With no requested key the first row is selected if none is, which loads its details
            // through SelectionChanged.
            if (_grid.SelectedItem == null && _grid.Items.Count > 0) _grid.SelectedIndex = 0;
            return;
        }
        // Fingerprints match case-insensitively; setting SelectedItem loads the details through
        // the grid's SelectionChanged handler.
        foreach (DataRowView v in _grid.Items)
            if (string.Equals(KeyOf(v), key, StringComparison.OrdinalIgnoreCase))
            { _grid.SelectedItem = v; _grid.ScrollIntoView(v); return; }
        // If the fingerprint is not among the visible rows, its details are loaded directly
        // without a grid selection.
        _ = ShowDetail(key);
    }

    private async Task ShowDetail(string? key)
    {
        // Empty keys and the fingerprint already on display are ignored.
        if (string.IsNullOrEmpty(key) || key == _shownKey) return;
        // Schlüssel gleich merken, damit dieselbe Auswahl die Detailansicht nicht erneut lädt.
        _shownKey = key;
        int token = ++_dToken;
        _dSub.Text = Lang.T("Lade Details …");
        JsonNode? d = await AppState.TryCall("cert", new { cert = key });
        if (token != _dToken) return;
        // Clearing _shownKey on failure lets a new selection of the same row try again.
        if (d == null) { _dSub.Text = Lang.T("Details konnten nicht geladen werden."); _shownKey = null; return; }

        _dTitle.Text = J.S(d, "title");
        string status = J.S(d, "status");
        // A status starting with "ABGELAUFEN" gives Crit; otherwise "< 30" is tested before "<
        // 90", giving High or Med, and anything else the normal foreground.
        _dTitle.Foreground = status.StartsWith("ABGELAUFEN") ? Theme.Crit
                           : status.Contains("< 30") ? Theme.High
                           : status.Contains("< 90") ? Theme.Med : Theme.Fore;
        _dSub.Text = J.S(d, "sub");
        _detail.Content = SectionsView.BuildScroll(UiSection.ListFrom(d["sections"]), 360);
    }

    /// <summary>
    /// Sets the combo under _suppress, so the SelectionChanged handler stays idle, and then reloads
    /// exactly once.
    /// </summary>
    private void SetFilter(string f)
    {
        _suppress = true;
        _filterBox.SelectedItem = f;
        _suppress = false;
        _ = Reload();
    }
}
