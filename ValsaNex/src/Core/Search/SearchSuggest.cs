/*
 * Drives a suggestion popup under a search TextBox. Each text change restarts a 150 ms timer, and
 * its tick runs QueryAsync. Focusing an empty box queries at once and lists recent choices. A
 * non-empty query runs the matcher on a worker thread, and a result is dropped when a newer query
 * has replaced the shared cancellation source. Fill rebuilds the panel and _rows, the list of
 * selectable hit rows that OnKey moves through by index in _sel. Open records the choice and then
 * runs the entry or navigates to it. The Test members drive the same paths without real typing.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValsaNex.Core.Search;

/// <summary>
/// Vorschläge unter dem Suchfeld: beim Tippen die besten Treffer je Gruppe, bei leerem Feld
/// „Zuletzt gewählt“. ↑/↓ wählen, Tab springt in die nächste Gruppe, Enter öffnet den Treffer
/// (ohne Auswahl: Spurensuche), Esc schliesst.
/// </summary>
public sealed class SearchSuggest
{
    /// <summary>
    /// This is the most hits per group the matcher returns. Any remainder shows as "+N" in the
    /// group header.
    /// </summary>
    private const int PerGroup = 5;
    private readonly TextBox _box;
    private readonly Popup _popup;
    private readonly StackPanel _panel = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Holds only hit rows in display order, not headers, the more link or the help line. _sel
    /// indexes into it, and -1 means no selection.
    /// </summary>
    private readonly List<(Border Row, SearchEntry E, int Group, string Label)> _rows = [];
    /// <summary>
    /// This is the source of the latest query. Each QueryAsync replaces it, and the comparison
    /// after the await relies on that.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Trimmed text of the last query started. Fill and the Enter fallback read it.
    /// </summary>
    private string _query = "";
    private int _sel = -1;

    /// <summary>Dauer der letzten Abfrage in Millisekunden.</summary>
    public long LastMs { get; private set; }
    public bool IsOpen => _popup.IsOpen;

    public SearchSuggest(TextBox box)
    {
        _box = box;
        // With StaysOpen false, a click outside the popup closes it.
        _popup = new Popup
        {
            PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border
            {
                Background = Theme.Back, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(4), MinWidth = 440,
                Child = new ScrollViewer { MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _panel },
            },
        };
        // Typing restarts the timer, so only the text after a short pause is searched.
        _timer.Tick += (_, _) => { _timer.Stop(); _ = QueryAsync(_box.Text); };
        box.TextChanged += (_, _) => { _timer.Stop(); _timer.Start(); };
        // An empty box shows the recent list right away, without waiting for the timer.
        box.GotKeyboardFocus += (_, _) => { if (_box.Text.Length == 0) _ = QueryAsync(""); };
        // Handled follows OnKey, so only consumed keys are kept from the TextBox. For example, Up
        // and Down do not move the caret while they move the selection.
        box.PreviewKeyDown += (_, e) => e.Handled = OnKey(e.Key);
    }

    public void Close()
    {
        _timer.Stop();
        // Cancels the token of any running query.
        _cts?.Cancel();
        _popup.IsOpen = false;
    }

    private async Task<int> QueryAsync(string text)
    {
        _cts?.Cancel();
        // The local copy is what gets compared with _cts after the await.
        var cts = _cts = new CancellationTokenSource();
        var sw = Stopwatch.StartNew();
        _query = text.Trim();
        List<SuggestGroup> groups;
        if (_query.Length == 0)
        {
            var recent = new SuggestGroup { Info = SearchGroups.Get("recent") };
            // Up to 8 recent entries are listed. Fill ignores the second tuple value.
            recent.Items.AddRange(SearchIndexService.RecentEntries().Take(8).Select(e => (e, 0)));
            recent.Total = recent.Items.Count;
            groups = recent.Total > 0 ? [recent] : [];
        }
        else
        {
            string q = _query;
            // Recent navigations are read on the UI thread, before the worker starts.
            var recentNavs = SearchIndexService.RecentNavs();
            // A cancelled query returns 0 and leaves the popup and rows untouched.
            try { groups = await Task.Run(() => SearchMatcher.Suggest(SearchIndexService.Entries, q, recentNavs, PerGroup, cts.Token), cts.Token); }
            catch (OperationCanceledException) { return 0; }
            // A newer query started meanwhile; its result is the one to show.
            if (cts != _cts) return 0;
        }
        // The measured time includes the wait for the worker.
        LastMs = sw.ElapsedMilliseconds;
        Fill(groups);
        // The popup is at least as wide as the box.
        _popup.MinWidth = _box.ActualWidth;
        _popup.IsOpen = _panel.Children.Count > 0;
        // The return value is the number of selectable rows, which the self-test reads.
        return _rows.Count;
    }

    private void Fill(List<SuggestGroup> groups)
    {
        _panel.Children.Clear();
        _rows.Clear();
        _sel = -1;
        for (int gi = 0; gi < groups.Count; gi++)
        {
            var g = groups[gi];
            // Example: Total 12 with 5 shown gives the header "TITLE  +7". Every group after the
            // first gets a larger top margin.
            _panel.Children.Add(new TextBlock
            {
                Text = g.Info.Title.ToUpperInvariant() + (g.Total > g.Items.Count ? "  +" + (g.Total - g.Items.Count) : ""),
                FontSize = 10.5, FontWeight = FontWeights.SemiBold, Opacity = 0.55, Margin = new Thickness(6, gi == 0 ? 2 : 8, 0, 2),
            });
            foreach (var (e, _) in g.Items)
            {
                var dock = new DockPanel();
                // The group's glyph is used when the entry has none. The fixed width of 24 lines
                // up the titles.
                var ic = Icons.Glyph(e.Glyph ?? g.Info.Glyph, 14, null, null, 24);
                ic.Opacity = 0.8;
                dock.Children.Add(ic);
                dock.Children.Add(new TextBlock { Text = e.Title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 10, 0) });
                dock.Children.Add(new TextBlock { Text = e.Sub, Opacity = 0.6, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                var row = new Border { Child = dock, Padding = new Thickness(4, 3, 8, 3), CornerRadius = new CornerRadius(4), Cursor = Cursors.Hand, Background = Brushes.Transparent };
                var entry = e;
                row.MouseLeftButtonUp += (_, _) => Open(entry);
                _panel.Children.Add(row);
                // The label "Group: Title" is what TestItems and TestSelected report.
                _rows.Add((row, e, gi, g.Info.Title + ": " + e.Title));
            }
        }
        if (_query.Length > 0)
        {
            // Beyond the instant hits, the whole result list opens in the advanced search.
            int total = groups.Sum(g => g.Total);
            var more = new TextBlock
            {
                Text = total > 0 ? Lang.F("Alle {0} Treffer in der erweiterten Suche anzeigen …", total) : Lang.F("Keine Sofort-Treffer – erweiterte Suche nach „{0}“ …", _query),
                Foreground = Theme.Accent, Cursor = Cursors.Hand, Margin = new Thickness(6, 8, 0, 2),
                ToolTip = Lang.T("Tabelle mit Filtern, Spalten, Export und gespeicherten Suchen (Strg+Umschalt+F)"),
            };
            string q = _query;
            // The popup closes before navigating, and the query captured at fill time is passed
            // on.
            more.MouseLeftButtonUp += (_, _) => { Close(); Nav.Go("advsearch", q); };
            _panel.Children.Add(more);
        }
        // The help line is always last. When the index is not current, its status is put in front.
        _panel.Children.Add(new TextBlock
        {
            Text = Lang.F("{0}↑↓ auswählen · Enter öffnen (ohne Auswahl: Spurensuche) · Tab nächste Gruppe · Esc schliessen · Syntax: typ:server os:2012, ip:10.1.0.0/24, befund:hoch",
                SearchIndexService.IsCurrent ? "" : SearchIndexService.Status + " · "),
            FontSize = 11, Opacity = 0.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 560, Margin = new Thickness(6, 6, 6, 2),
        });
    }

    private void Select(int i)
    {
        _sel = i;
        for (int k = 0; k < _rows.Count; k++)
            _rows[k].Row.Background = k == i ? Theme.Line : Brushes.Transparent;
        // Select(-1) clears every highlight. A valid index scrolls that row into view inside the
        // ScrollViewer.
        if (i >= 0) _rows[i].Row.BringIntoView();
    }

    /// <summary>Tastendruck im Suchfeld; true, wenn er hier verbraucht wurde.</summary>
    private bool OnKey(Key k)
    {
        switch (k)
        {
            case Key.Down when IsOpen && _rows.Count > 0:
                // Down stops at the last row and does not wrap.
                Select(Math.Min(_sel + 1, _rows.Count - 1)); return true;
            case Key.Up when IsOpen && _sel >= 0:
                // Above the first hit the selection is left, so Enter searches the text again.
                Select(_sel - 1); return true;
            case Key.Tab when IsOpen && _rows.Count > 0:
                // Tab selects the first row of the next group, or row 0 when there is none.
                // Example: with groups [0,0,1,1,2] and _sel 3 (group 1), it goes to index 4. From
                // index 4 it wraps to 0.
                int g = _sel < 0 ? -1 : _rows[_sel].Group;
                int next = _rows.FindIndex(r => r.Group > g);
                Select(next < 0 ? 0 : next); return true;
            case Key.Escape when IsOpen:
                Close(); return true;
            case Key.Enter:
                if (IsOpen && _sel >= 0) { Open(_rows[_sel].E); return true; }
                // Text typed just now may not have been searched yet.
                string q = _timer.IsEnabled ? _box.Text.Trim() : _query;
                // Returning false lets the TextBox handle Enter itself.
                if (q.Length == 0) return false;
                Close();
                Nav.Go("trace", q);
                return true;
        }
        return false;
    }

    private void Open(SearchEntry e)
    {
        // The popup closes before the entry runs or navigates away.
        Close();
        SearchIndexService.NoteChosen(e);
        // When an entry has both a Run action and a Nav target, Run wins.
        if (e.Run != null) e.Run();
        else Nav.GoTarget(e.Nav);
    }

    // Selbsttest (SearchSelfTest): Abfrage, Tasten und Liste ohne echtes Tippen.
    public Task<int> TestQueryAsync(string q) => QueryAsync(q);
    /// <summary>
    /// The result is discarded. The test reads the selection through TestSelected.
    /// </summary>
    public void TestKey(Key k) => OnKey(k);
    public IEnumerable<string> TestItems => _rows.Select(r => r.Label);
    public string? TestSelected => _sel >= 0 ? _rows[_sel].Label : null;
}
