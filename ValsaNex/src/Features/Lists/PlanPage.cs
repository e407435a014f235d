/*
 * A WPF page that loads measures from the backend with AppState.TryCall("plan") and shows them as
 * a filtered, single-select grid on the left, with a detail pane on the right. ShowAsync reloads
 * only while the page is marked dirty, and a load counter discards results that arrive late.
 * BuildView fills the grid and the header text from either the open rows or the done rows,
 * depending on the view combo. ApplyFilter turns the severity combo and the free text into a
 * DataView RowFilter. Selecting a row looks up its JSON node in _byNr and hands it to ShowDetail,
 * while Select turns entry arguments into a view switch, a jump to a number, or a text filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Assistant;

namespace ValsaNex.Features.Lists;

/// <summary>
/// Massnahmen: der Scan-Befund als Liste konkreter Anweisungen – die Pruefung sagt nicht nur
/// "DisablePagingExecutive ist falsch", sondern "dieser Server, diese Aenderung, dieser Grund, so geht's".
/// Links die priorisierte Liste; rechts die Loesung (zum Kopieren fuer die Massnahmenmappe) und die
/// Einzelbefunde. Auf Wunsch erstellt die KI daraus einen Umsetzungsplan.
/// </summary>
[Page("plan", "Massnahmen", "\uE9D5", 30, Group = "Start")]
public sealed class PlanPage : UserControl, IPage, ISmokePage
{
    private readonly TextBlock _sub;
    private readonly ComboBox _sev, _view;
    /// <summary>
    /// Both arrays are replaced wholesale on every successful load; _rows entries carry a "state"
    /// field, while _done entries carry doneAt and reason.
    /// </summary>
    private JsonArray _rows = [], _done = [];   // offen & zuletzt (Zusammenfassung kommt vom Backend)
    private JsonNode? _cur;
    private bool _building;  // waehrend der Ansicht umgebaut wird, loesen die Wechsel unten keinen Rueckfall aus
    private DataGrid? _grid;
    private UiSection? _sec;
    private readonly TextBox _filter;
    private readonly ContentControl _listHost;
    private readonly TextBlock _dTitle, _dMeta;
    private readonly Border _dSev;
    private readonly TextBox _solution;
    private readonly ContentControl _items;
    /// <summary>
    /// Open rows are keyed by their Nr and done rows by the negated Nr, matching the hidden _Id
    /// column, so done Nr 7 is stored under -7.
    /// </summary>
    private readonly Dictionary<long, JsonNode> _byNr = [];   // Nr -> Massnahme, fuer die Detailansicht
    /// <summary>
    /// Starts true so the first ShowAsync loads data.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Each load takes the next number; a load whose number is no longer the current one drops its
    /// result.
    /// </summary>
    private int _token;

    public PlanPage()
    {
        // The layout is a header, a toolbar holding the view, severity and text filter, then three
        // columns: list host, splitter and a scrolling detail pane. Clipboard errors on Copy are
        // swallowed, and the AI button does nothing until a measure is shown.
        Content = new DockPanel().Child(ListUi.Header(Lang.T("Massnahmen"), out _sub, Lang.T("Zusammengefasste Probleme mit Lösung – oben die dringendsten.")),
                                        b => DockPanel.SetDock(b, Dock.Top))
            .Child(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) }
                .Child(_view = new ComboBox { Width = 190, Margin = new Thickness(0, 0, 6, 0),
                       ToolTip = Lang.T("Offen = aktuelle Massnahmen; Erledigt = alle Befunde behoben (zählen nicht mit)") })
                .Child(_sev = new ComboBox { Width = 150, Margin = new Thickness(0, 0, 6, 0) })
                .Child(_filter = new TextBox { Width = 280, Margin = new Thickness(0, 0, 6, 0) }),
                b => DockPanel.SetDock(b, Dock.Top))
            .Child(new Grid()
                .Col(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star), MinWidth = 380 })
                .Col(new ColumnDefinition { Width = GridLength.Auto })
                .Col(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 340 })
                .Child(_listHost = new ContentControl())
                .Child(new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent }, 1)
                .Child(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                          HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                          Content =
                    new StackPanel { Margin = new Thickness(10, 0, 4, 12) }
                        .Child(new DockPanel().Child(_dSev = new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 1, 8, 2),
                                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center }, b => DockPanel.SetDock(b, Dock.Left))
                                         .Child(_dTitle = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }))
                        .Child(_dMeta = new TextBlock { Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) })
                        .Child(new DockPanel { Margin = new Thickness(0, 4, 0, 4) }
                            .Child(ListUi.Button(Lang.T("Kopieren"), "\uE8C8", () => { try { Clipboard.SetText(_solution.Text); } catch { } }, Lang.T("Lösung in die Zwischenablage")),
                                   b => DockPanel.SetDock(b, Dock.Right))
                            .Child(ListUi.Button(Lang.T("Mit KI analysieren"), "\uE8F2",
                                         () => { if (_cur != null) AssistantPage.Ask(Lang.F("Massnahme Nr. {0} „{1}“ ({2}, betroffen: {3}): Lies die Einzelbefunde und die hinterlegte Lösung, prüfe die betroffenen Systeme und erstelle einen konkreten Umsetzungsplan (Reihenfolge, Risiken, Wartungsfenster) mit Skripten zum manuellen Ausführen.",
                                             _cur.I("nr"), _cur.S("topic"), _cur.S("sev"), _cur.S("servers"))); }, Lang.T("KI-Assistent: Umsetzungsplan für diese Massnahme – nur lesend, vorher Bestätigung")),
                                   b => DockPanel.SetDock(b, Dock.Right))
                            .Child(new TextBlock { Text = Lang.T("Lösung"), FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center })
                        )
                        .Child(_solution = new TextBox { FontFamily = ListUi.Mono, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 120, MaxHeight = 360, FontSize = 12.5 })
                        .Child(_items = new ContentControl())
                }, 2));
        // These strings must match the cases in ApplyFilter: "Kritisch + Hoch" becomes an IN
        // clause, "Alle" adds no clause, and every other entry becomes an equality test.
        foreach (var v in new[] { "Alle", "Kritisch + Hoch", "Kritisch", "Hoch", "Mittel", "Info" })
            _sev.Items.Add(v);
        _sev.SelectedIndex = 0;
        Grids.SetPlaceholder(_filter, Lang.T("Thema, Server, Kategorie …"));
        // The order matters, because index 3 is DoneView, 1 and 2 select the state filter in
        // BuildView, and Select sets these indexes directly.
        foreach (var v in new[] { "Offen", "Neu seit letztem Scan", "Wieder aufgetreten", "Erledigt" })
            _view.Items.Add(v);
        _view.SelectedIndex = 0;
        ShowDetail(null);
        // A severity change only refilters the current grid, while a view change rebuilds it
        // unless Select is already doing so.
        _sev.SelectionChanged += (_, _) => ApplyFilter();
        _view.SelectionChanged += (_, _) => { if (!_building) BuildView(); };
        // Each keystroke restarts the 250 ms timer and the tick stops it, so typing five letters
        // quickly runs the filter once.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        t.Tick += (_, _) => { t.Stop(); ApplyFilter(); };
        _filter.TextChanged += (_, _) => { t.Stop(); t.Start(); };
    }

    /// <summary>
    /// Only marks the page; the reload happens on the next ShowAsync.
    /// </summary>
    public void Invalidate() => _dirty = true;

    /// <summary>
    /// One value per branch of Select: a number to jump to and the keyword for the done view.
    /// </summary>
    public IEnumerable<object?> SmokeArgs() { yield return 1L; yield return "erledigt"; }

    public async Task ShowAsync(object? arg)
    {
        if (_dirty)
        {
            _dirty = false;
            // The counter is taken before the await, so if a newer load begins meanwhile, this one
            // returns without touching the page.
            int token = ++_token;
            _listHost.Content = ListUi.Empty(Lang.T("Lade Massnahmen …"));
            var r = await AppState.TryCall("plan");
            if (token != _token) return;
            if (r == null)
            {
                _listHost.Content = ListUi.Empty(Lang.T("Die Massnahmen konnten nicht geladen werden."));
                _dirty = true;            // aufs naechste Betreten erneut versuchen statt "geladen" anzeigen
                return;
            }
            _rows = r.A("rows");   // offen + zuletzt erledigt: die Zusammenfassung kommt vom Backend
            _done = r.A("done");
            // BuildView resets the grid, the header text and the detail pane from the new arrays.
            BuildView();
        }
        // The argument is applied after any load, and also when cached data is reused.
        if (arg != null) Select(arg);
    }

    private bool DoneView => _view.SelectedIndex == 3;

    /// <summary>Aufgebaut wird, was die Ansicht zeigt; die Zaehlung in der Kopfzeile gilt weiter fuer alle.</summary>
    private void BuildView()
    {
        // Disposing the step at the end of the method closes the measurement.
        using var pp = Prof.Step("PlanPage.Build");
        // Cleared so that nodes from the previous view cannot be shown by a stale selection.
        _byNr.Clear();
        // Counted over all open rows regardless of the chosen view, so the header stays the same
        // while the list changes.
        int nReturn = _rows.Count(r => r.S("state") == "wieder aufgetreten");   // neu erkannt, trotz Markierung "erledigt"
        int nNew = _rows.Count(r => r.S("state") == "neu");                     // seit dem letzten Scan dazugekommen
        UiSection s;
        if (DoneView)
        {
            // The selection handler reads the last column as the id, so _Id must stay last.
            s = new UiSection { Title = Lang.T("Erledigte Massnahmen"), Columns = ["Nr", "Schweregrad", "Kategorie", "Thema", "Anz.", "Server", "Erledigt am", "Grund", "_Id"], Sev = 1 };
            foreach (var d in _done)
            {
                long nr0 = d.I("nr");
                _byNr[-nr0] = d;
                // Column 0 keeps the positive Nr for display, and only _Id carries the negated
                // key.
                s.Rows.Add([nr0, d.S("sev"), d.S("category"), d.S("topic"), (long)d.I("affected"), d.S("servers"),
                           d.S("doneAt"), d.S("reason"), -nr0]);
            }
            _sub.Text = Lang.F("{0} erledigte Massnahmen – alle zugehörigen Befunde sind behoben (danach korrigiert oder nicht mehr aufgetreten). Sie zählen nicht mehr mit.", _done.Count);
        }
        else
        {
            // View 0 ("Offen") has no state filter and shows every open row.
            string? want = _view.SelectedIndex == 1 ? "neu" : _view.SelectedIndex == 2 ? "wieder aufgetreten" : null;
            s = new UiSection { Title = Lang.T("Massnahmen"), Columns = ["Nr", "Schweregrad", "_Wann", "Kategorie", "Thema", "Anz.", "Server", "Massnahme", "Zustand", "_Id"], Sev = 1 };
            foreach (var r in _rows)
            {
                string st = r.S("state");
                if (want != null && st != want) continue;     // Kopfzeile bleibt; nur die Liste folgt der Ansicht
                long nr = r.I("nr");
                _byNr[nr] = r;
                s.Rows.Add([nr, r.S("sev"), r.S("when"), r.S("category"), r.S("topic"), (long)r.I("affected"), r.S("servers"), r.S("action"),
                           st == "offen" ? "" : st, nr]);
            }
            int crit = _rows.Count(r => r.S("sev") == "Kritisch");
            int high = _rows.Count(r => r.S("sev") == "Hoch");
            // Null parts are dropped: with 2 new, 0 recurring and 3 done this gives "2 neu, 3
            // erledigt (Ansicht „Erledigt“)", and the header then adds it after " · ".
            string also = string.Join(", ", new[] { nNew > 0 ? $"{nNew} neu" : null, nReturn > 0 ? $"{nReturn} wieder aufgetreten" : null,
                                        _done.Count > 0 ? $"{_done.Count} erledigt (Ansicht „Erledigt“)" : null }.Where(x => x != null));
            _sub.Text = Lang.F("{0} Massnahmen – {1} sofort (kritisch), {2} diese Woche (hoch){3}. Nur aktive Befunde zählen; Zeile wählen für Lösung und Einzelbefunde.",
                _rows.Count, crit, high, also.Length > 0 ? " · " + also : "");
        }
        _sec = s;
        // With no rows _grid becomes null, so ApplyFilter and Select do nothing until the next
        // build.
        if (s.Rows.Count == 0)
        {
            _grid = null;
            _listHost.Content = ListUi.Empty(DoneView ? Lang.T("Keine erledigten Massnahmen – erledigt ist eine Massnahme, wenn alle ihre Befunde behoben sind.") : Lang.T("Keine Massnahmen für diese Ansicht."));
            ShowDetail(null);
            return;
        }
        // A new grid and a new selection handler are created on every build, and the old grid is
        // dropped with the old content.
        _grid = Grids.Create(s, double.NaN, sortable: false);
        _grid.SelectionMode = DataGridSelectionMode.Single;
        int idCol = s.Columns.Length - 1;
        _grid.SelectionChanged += (_, _) =>
        {
            // Only rows whose id is a long that exists in _byNr open the detail pane.
            if ((_grid?.SelectedItem as DataRowView)?.Row[idCol] is long nr && _byNr.TryGetValue(nr, out var p))
                ShowDetail(p);
        };
        _listHost.Content = _grid;
        // Filters are applied before choosing the first row, so the first visible row is the one
        // whose detail appears.
        ApplyFilter();
        if (_grid.Items.Count > 0) _grid.SelectedIndex = 0;
    }

    private void ApplyFilter()
    {
        // Does nothing while there is no grid or its source is not a DataView.
        if (_grid?.ItemsSource is not DataView dv) return;
        var parts = new List<string>();
        switch (_sev.SelectedItem as string)
        {
            // The c1 clause tests the severity column; the values are escaped with ListUi.Esc
            // before being placed inside the quotes.
            case "Kritisch + Hoch": parts.Add($"c1 IN ('{ListUi.Esc(Lang.D("Kritisch"))}','{ListUi.Esc(Lang.D("Hoch"))}')"); break;
            case "Alle" or null:    break;
            default:                parts.Add("c1 = '" + ListUi.Esc(Lang.D(_sev.SelectedItem as string)) + "'"); break;
        }
        string f = Grids.BuildFilter(dv.Table!, _filter.Text);
        if (f.Length > 0) parts.Add(f);
        // The parts are joined with AND, for example "c1 = 'Hoch' AND <text clause>"; with no
        // parts the filter is empty and every row shows.
        dv.RowFilter = string.Join(" AND ", parts);
    }

    private void Select(object arg)
    {
        // Launcher-Einstiege: "erledigt" / "neu" / "wieder" setzen die Filteransicht, sonst gilt arg als Nr (Sprung von Befunden).
        if (arg is string sa && (sa.Equals("erledigt", StringComparison.OrdinalIgnoreCase) || sa.Equals("wieder", StringComparison.OrdinalIgnoreCase)
                                 || sa.Equals("neu", StringComparison.OrdinalIgnoreCase)))
        {
            // The flag keeps the view handler from rebuilding, so BuildView runs exactly once
            // here.
            _building = true;
            // "neu" is the remaining case and maps to index 1.
            _view.SelectedIndex = sa.ToLowerInvariant() switch { "erledigt" => 3, "wieder" => 2, _ => 1 };
            _building = false;
            BuildView();
            return;
        }
        else if (DoneView)            // Sprung auf eine offene Massnahme: Ansicht zuerst auf "Offen" stellen
        {
            _building = true;
            _view.SelectedIndex = 0;
            _building = false;
            BuildView();
        }
        // The grid is null when the chosen view has no rows.
        if (_grid == null) return;
        // Ints are widened; a string that is not a number, such as a server name, yields -1, as
        // does any other type.
        long nr = arg switch { long l => l, int i => i, string s when long.TryParse(s, out long n) => n, _ => -1 };
        if (nr < 0)                                // kein gueltiger Massnahmen-Nr-Sprung: als Filter behandeln
        {
            // Setting the text also starts the debounce timer, but the direct call applies the
            // filter at once.
            if (arg is string f) { _filter.Text = f; ApplyFilter(); }
            return;
        }
        // Severity and text filters are cleared first so the target row cannot be hidden by them.
        _sev.SelectedIndex = 0;
        _filter.Text = "";
        ApplyFilter();
        // Column 0 holds the positive Nr, so the jump can only match rows of the open views.
        foreach (DataRowView drv in _grid.Items)
            if (drv.Row[0] is long v && v == nr) { _grid.SelectedItem = drv; _grid.ScrollIntoView(drv); break; }
    }

    private void ShowDetail(JsonNode? p)
    {
        using var pd = Prof.Step("PlanPage.ShowDetail");
        // _cur is what the AI button reads, so it is set even when the pane is cleared.
        _cur = p;
        if (p == null)
        {
            _dTitle.Text = Lang.T("Keine Massnahme gewählt"); _dMeta.Text = Lang.T("Links eine Massnahme auswählen.");
            _dSev.Visibility = Visibility.Collapsed; _solution.Text = ""; _items.Content = null; return;
        }
        string sv = p.S("sev");
        _dSev.Visibility = Visibility.Visible;
        _dSev.Background = Theme.Sev(sv);
        // Theme.Sev supplies the badge colour; "Mittel" gets black text and every other severity
        // gets white.
        _dSev.Child = new TextBlock { Text = sv, Foreground = sv == "Mittel" ? Brushes.Black : Brushes.White, FontSize = 12 };
        _dTitle.Text = $"{p.I("nr")}. {p.S("topic")}";
        string st = p.S("state");
        // Done entries show their date, reason and stored action, while open entries show their
        // timing and age and prefer "solution", falling back to "action" when it is empty.
        if (st == "erledigt")
        {
            _dMeta.Text = Lang.F("{0}  ·  erledigt{1}  ·  {2} System(e): {3}{4}", p.S("category"),
                p.S("doneAt").Length > 0 ? " am " + p.S("doneAt") : "", p.I("affected"), p.S("servers"),
                p.S("reason").Length > 0 ? Lang.F("\nGrund: {0}", p.S("reason")) : "");
            _solution.Text = p.S("action");
        }
        else
        {
            string age = st == "wieder aufgetreten" ? Lang.T("  ·  wieder aufgetreten (war behoben)")
                       : st == "neu" ? Lang.T("  ·  neu seit dem letzten Scan") : "";
            _dMeta.Text = Lang.F("{0}  ·  {1}  ·  {2} betroffen: {3}{4}", p.S("category"), p.S("when"), p.I("affected"), p.S("servers"), age);
            string sol = p.S("solution"); if (sol.Length == 0) sol = p.S("action");
            _solution.Text = Lang.D(sol);
        }
        // The individual findings come from the node's "items" and are titled by state.
        var sec = UiSection.From(p["items"]);
        sec.Title = st == "erledigt" ? Lang.T("Behobene Befunde") : Lang.T("Einzelbefunde");
        _items.Content = SectionsView.BuildSection(sec, 420);
    }

}
