/*
 * Shows the complete diagnostic output of one switch in a window that pages through it, jumps to
 * sections and search hits, and exports it to a file. The static Open keeps at most one registered
 * window, reactivating it for the same name and closing it for another. The constructor builds the
 * layout and wires the events, and Loaded runs InitAsync, which reads the header data and section
 * list through the engine call "switchDiag" and then shows the first page. LoadAsync fetches one
 * page of Page lines through "switchDiagText" and is the shared target of paging, section clicks
 * and hit clicks, while SearchAsync fills the hit list and ExportAsync hands a chosen path to the
 * engine. SwRow is a separate plain row type whose text properties leave zero counts blank.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using JSON = System.Text.Json.Nodes;

namespace ValsaNex.Features.Graph;

// Diagnose-Detailansicht je Switch: die vollständige Ausgabe des Diagnose-Befehls mit
// Navigation. Der Text wird in 2.000-Zeilen-Seiten vom Dienst geholt; dazu kommen die
// Abschnittsliste, die Treffersuche mit Sprung zur Zeile und der Export (mit Dateidialog).
public sealed class SwitchDiagWindow : Window
   {    private const int Page = 2000;

    private readonly string _name;
    private readonly TextBlock _head;
    private readonly TextBox _q;
    private readonly TextBlock _hitInfo;
    private readonly ListBox _sections;
    private readonly ListBox _hits;
    private readonly TabControl _left;
    private readonly TextBox _text;
    private readonly TextBlock _range;
    private readonly Button _prev, _next, _export, _search;
    private readonly TextBlock _err;
    /// <summary>
    /// First line of the page on screen, 1-based, taken from the engine's reply rather than from
    /// the requested value, so paging continues from what was actually delivered.
    /// </summary>
    private int _from;
    /// <summary>
    /// Total line count, set by InitAsync and refreshed on every page load; the self test polls it
    /// to tell when loading has finished.
    /// </summary>
    private int _total;

    // Höchstens ein Diagnose-Fenster.
    private static SwitchDiagWindow? _open;
    public static void Open(Window owner, string name)
      {
        // Names are compared case-insensitively, so reopening "SW1" while "sw1" is shown only
        // brings the existing window to the front.
        if (_open is not null && string.Equals(_open._name, name, StringComparison.OrdinalIgnoreCase))
          {
            _open.Activate();
            return;
          }

        // Closing the old window first clears _open through its Closed handler, and the assignment
        // below then registers the new one.
        _open?.Close();
        _open = new SwitchDiagWindow(name) { Owner = owner };
        _open.Show();
      }
    private SwitchDiagWindow(string name)
       {     _name = name;
        ScanUi.Theme(this);
        Title = Lang.F("Diagnose – {0}", name);
        Width = 1180;
        Height = 780;
        MinWidth = 720;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _head = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        _q = new TextBox { Padding = new Thickness(6, 4, 6, 4), MinWidth = 260 };
        _hitInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.75, Margin = new Thickness(10, 0, 0, 0) };
        _sections = new ListBox { BorderThickness = new Thickness(0) };
        _hits = new ListBox { BorderThickness = new Thickness(0) };
        _left = new TabControl();
        _text = new TextBox
          {    IsReadOnly = true,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            AcceptsReturn = true,
            Padding = new Thickness(6)
          };
        _range = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.75 };
        _prev = ScanUi.Button(Lang.T("◀ vorher"), width: 100);
        _next = ScanUi.Button(Lang.T("weiter ▶"), width: 100);
        _export = ScanUi.Button(Lang.T("Exportieren …"), width: 130);
        _search = ScanUi.Button(Lang.T("Suchen"), primary: true, width: 100);
        _err = ScanUi.Error();

        _from = 1;

        // ── Kopf ──────────────────────────────────────────────────────────────
        DockPanel root = new()
               {        Margin = new Thickness(18, 14, 18, 14) };
        StackPanel top = new();

        top.Children.Add(ScanUi.Title(Lang.F("Vollständige Diagnose – {0}", name)));
        top.Children.Add(_head);

        DockPanel searchRow = new() { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_export, Dock.Right);
        searchRow.Children.Add(_export);
        StackPanel searchBar = new() { Orientation = Orientation.Horizontal };

        Grids.SetPlaceholder(_q, Lang.T("In der Diagnose suchen (z. B. transceiver, error, crash) …"));
        searchBar.Children.Add(_q);
        searchBar.Children.Add(_search);
        searchBar.Children.Add(_hitInfo);
        searchRow.Children.Add(searchBar);

        top.Children.Add(searchRow);
        top.Children.Add(_err);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // ── Fuß: Seitennavigation ─────────────────────────────────────────────
        DockPanel foot = new() { Margin = new Thickness(0, 6, 0, 0) };
        StackPanel nav = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        nav.Children.Add(_prev);
        nav.Children.Add(_next);
        DockPanel.SetDock(nav, Dock.Right);
        foot.Children.Add(nav);
        foot.Children.Add(_range);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        // ── links: Abschnitte / Treffer – rechts: der Text ────────────────────
        Grid body = new();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // This header is overwritten in InitAsync with the section count once the sections have
        // arrived.
        _left.Items.Add(new TabItem { Header = Lang.T(""), Content = _sections });
        _left.Items.Add(new TabItem { Header = Lang.T("Treffer"), Content = _hits });
        body.Children.Add(_left);

        GridSplitter sp = new() { Width = 6, HorizontalAlignment = HorizontalAlignment.Center, Background = Brushes.Transparent };
        Grid.SetColumn(sp, 1);
        body.Children.Add(sp);

        Border frame = new()
               {        BorderThickness = new Thickness(1),
            BorderBrush = Theme.Line,
            CornerRadius = new CornerRadius(4),
            Child = _text
          };
        Grid.SetColumn(frame, 2);
        body.Children.Add(frame);

        root.Children.Add(body);
        Content = root;

        // ── Verhalten ────────────────────────────────────────────────────────
        _sections.SelectionChanged += async (_, _) =>
        {
            // A section's Tag holds its starting line, so the page begins exactly there and that
            // line is marked at the top of the view.
            if (_sections.SelectedItem is ListBoxItem li && li.Tag is int ln)
                await LoadAsync(ln, ln);
        };
        _hits.SelectionChanged += async (_, _) =>
        {
            if (_hits.SelectedItem is ListBoxItem li && li.Tag is int ln)
                await LoadAsync(Math.Max(1, ln - 40), ln);
        };
        _search.Click += async (_, _) => await SearchAsync();
        _q.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SearchAsync(); };
        _prev.Click += async (_, _) => await LoadAsync(Math.Max(1, _from - Page), 0);
        _next.Click += async (_, _) => await LoadAsync(_from + Page, 0);
        _export.Click += async (_, _) => await ExportAsync();
        // Only the registered window clears the slot, so closing a self-test window, which is
        // never stored in _open, leaves the registered one in place.
        Closed += (_, _) => { if (_open == this) _open = null; };
        Loaded += async (_, _) => await InitAsync();
    }
    private async Task InitAsync()
    {
        // Kenndaten der Diagnose laden + die Abschnittsliste zum Sprung.
        try
        {
            JSON.JsonNode o = await AppState.Engine.Call("switchDiag", new JSON.JsonObject { ["name"] = _name });
            _total = J.I(o, "lines");
            // Both a truncated and an aborted capture count as incomplete, and the engine's reason
            // is then appended on a line of its own.
            bool trunc = J.B(o, "truncated") || J.B(o, "aborted");
            string dt = J.S(o, "collected");
            // A parseable timestamp is shown in day.month.year form; otherwise the raw string
            // appears unchanged.
            if (DateTime.TryParse(dt, out DateTime dd)) dt = dd.ToString("dd.MM.yyyy HH:mm");
            // Characters are divided by 1,048,576 to give MB, so 3,145,728 characters read as 3.0
            // MB, and the answered-prompt note appears only when that field is not empty.
            _head.Text = Lang.F("Befehl „{0}“ · erfasst {1} · {2:N0} Zeilen, {3:N1} MB, {4:N0} s{5}{6}\nKennwörter, Schlüssel und Communitys sind maskiert. Im Scan verschlüsselt gespeichert (bei geschütztem Profil); der Export ist unverschlüsselt.",
                J.S(o, "command"), dt, J.I(o, "lines"), J.D(o, "chars") / 1048576.0, J.D(o, "seconds"),
                J.S(o, "answered").Length > 0 ? Lang.F(" · Rückfrage beantwortet: {0}", J.S(o, "answered")) : "",
                                trunc ? Lang.F("\nUNVOLLSTÄNDIG: {0}", J.S(o, "reason")) : "");

            _sections.Items.Clear();
            // Each section supplies a title "t" and a starting line "l"; the line is stored in Tag
            // for the jump handler.
            foreach (JSON.JsonNode s in J.A(o, "sections"))
                _sections.Items.Add(new ListBoxItem { Content = $"{J.S(s, "t")}   ({J.I(s, "l"):N0})", Tag = J.I(s, "l"), ToolTip = Lang.F("ab Zeile {0:N0}", J.I(s, "l")) });
            ((TabItem)_left.Items[0]).Header = Lang.F("Abschnitte ({0})", _sections.Items.Count);

            await LoadAsync(1, 0);
        }
        catch (Exception ex) { ScanUi.ShowError(_err, ex.Message); }
    }
    private async Task LoadAsync(int from, int markLine)
    {
        try
        {
            JSON.JsonNode o = await AppState.Engine.Call("switchDiagText", new JSON.JsonObject { ["name"] = _name, ["from"] = from, ["count"] = Page });
            _from = J.I(o, "from");
            _total = J.I(o, "total");
            _text.Text = J.S(o, "text");
            _range.Text = Lang.F("Zeilen {0:N0}–{1:N0} von {2:N0}", _from, J.I(o, "to"), _total);
            _prev.IsEnabled = _from > 1;
            _next.IsEnabled = J.I(o, "to") < _total;

            int idx = markLine > 0 ? markLine - _from : 0;
            if (idx >= 0 && idx < _text.LineCount)
            {
                // Scrolling 20 lines further down first and then back to the target is meant to
                // leave lines after the target in view instead of pinning it to the bottom edge.
                _text.ScrollToLine(Math.Min(_text.LineCount - 1, idx + 20));
                _text.ScrollToLine(idx);
                if (markLine > 0)
                {
                    int pos = _text.GetCharacterIndexFromLineIndex(idx);
                    // The selection spans the line's length less one and never goes negative, so
                    // an empty line gets an empty selection; focus makes it visible in the
                    // read-only box.
                    _text.Select(pos, Math.Max(0, _text.GetLineLength(idx) - 1));
                    _text.Focus();
                }
            }
            else _text.ScrollToHome();
        }
        catch (Exception ex) { ScanUi.ShowError(_err, ex.Message); }
    }
    private async Task SearchAsync()
    {
        // Passing null clears any earlier error before a new search.
        ScanUi.ShowError(_err, null);
        string q = _q.Text.Trim();
        // Queries shorter than two characters after trimming are not sent to the engine.
        if (q.Length < 2) { _hitInfo.Text = Lang.T("mindestens 2 Zeichen"); return; }
        try
        {
            // The engine returns at most 1,000 hits but reports the full total, so "shown" can be
            // lower than "total".
            JSON.JsonNode o = await AppState.Engine.Call("switchDiagSearch", new JSON.JsonObject { ["name"] = _name, ["q"] = q, ["max"] = 1000 });
            _hits.Items.Clear();
            foreach (JSON.JsonNode n in J.A(o, "hits"))
            {
                StackPanel sp = new();
                sp.Children.Add(new TextBlock { Text = J.S(n, "text"), TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = _text.FontFamily, FontSize = 11.5 });
                sp.Children.Add(new TextBlock { Text = Lang.F("Zeile {0:N0}{1}", J.I(n, "line"), J.S(n, "section").Length > 0 ? " · " + J.S(n, "section") : ""), Opacity = 0.65, FontSize = 11 });
                _hits.Items.Add(new ListBoxItem { Content = sp, Tag = J.I(n, "line") });
            }
            int total = J.I(o, "total"), shown = J.I(o, "shown");
            _hitInfo.Text = total == 0 ? Lang.T("keine Treffer") : shown < total ? Lang.F("{0:N0} Treffer (erste {1:N0} angezeigt)", total, shown) : Lang.F("{0:N0} Treffer", total);
            ((TabItem)_left.Items[1]).Header = Lang.F("Treffer ({0:N0})", total);
            // Switching to the hits tab and selecting the first hit fires the hits handler, so
            // each successful search with results also jumps to its first hit.
            _left.SelectedIndex = 1;
            if (_hits.Items.Count > 0) _hits.SelectedIndex = 0;
        }
        catch (Exception ex) { ScanUi.ShowError(_err, ex.Message); }
    }
    private async Task ExportAsync()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
               {        Title = Lang.T("Diagnose exportieren – Export ist unverschlüsselt"),
            Filter = "Textdatei (*.txt)|*.txt",
            FileName = $"Diagnose_{_name}_{DateTime.Now:yyyyMMdd_HHmm}.txt"
        };
        // Cancelling the dialog returns before any engine call.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            JSON.JsonNode o = await AppState.Engine.Call("switchDiagExport", new JSON.JsonObject { ["name"] = _name, ["path"] = dlg.FileName });
            // The path shown is the one the engine reports back, not the dialog's value.
            _hitInfo.Text = Lang.F("exportiert: {0} (unverschlüsselt)", J.S(o, "path"));
        }
        catch (Exception ex) { ScanUi.ShowError(_err, ex.Message); }
    }
    /// <summary>
    /// Opens a separate window that is not registered in _open, optionally runs a search, logs the
    /// resulting counts and texts, takes a snapshot and closes it again.
    /// </summary>
    internal static async Task SelfTestAsync(Window owner, string name, string file, string query)
    {
        var w = new SwitchDiagWindow(name) { Owner = owner };
        w.Show();
        // Waits up to 50 × 100 ms, about five seconds, for InitAsync to set _total; a diagnosis
        // with zero lines therefore always waits the full time.
        for (int i = 0; i < 50 && w._total == 0; i++) await Task.Delay(100);
        if (!string.IsNullOrEmpty(query))
        {
            w._q.Text = query;
            await w.SearchAsync();
            // The pause gives the page load triggered by selecting the first hit time to finish
            // before the values are logged.
            await Task.Delay(400);
        }
        Log.Write($"Diagnose-Fenster-Test {name}: {w._total} Zeilen, {w._sections.Items.Count} Abschnitte, Suche „{query}“: {w._hitInfo.Text}; {w._range.Text}");
        await ScanSelfTest.Snap(w, file);
        w.Close();
    }
}

/// <summary>Eine Zeile im Infrastruktur-Verzeichnis der Topologie-Ansicht.</summary>
public sealed class SwRow
{
    public string Name { get; set; } = "";
    public string IP { get; set; } = "";
    public string? Model { get; set; }
    public string? Firmware { get; set; }
    /// <summary>
    /// Rows without an assigned colour draw a transparent brush.
    /// </summary>
    public Brush Color { get; set; } = Brushes.Transparent;
    public int Crit { get; set; }
    public int High { get; set; }
    /// <summary>
    /// Zero or negative counts yield an empty string so the cell stays blank; the same rule applies
    /// to HighText and LogText.
    /// </summary>
    public string CritText => Crit > 0 ? Crit.ToString() : "";
    public string HighText => High > 0 ? High.ToString() : "";
    public string Ports { get; set; } = "";
    public int Log { get; set; }
    public string LogText => Log > 0 ? Log.ToString() : "";
    public string? Source { get; set; }
}
