/*
 * Runs a master/detail search page over an object index reached through AppState. The first show
 * loads the type list from "explorerTypes". Each search sends the trimmed text and the selected
 * type to "explorer" and rebuilds the left grid. Selecting a row whose hidden _Nav cell starts
 * with "explorer:#" loads that object from "explorerItem" into the right panel. Typing is
 * debounced, while a type change or Enter searches at once, and counters drop results that newer
 * calls have overtaken.
 */
using System.Data;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValsaNex.Core;

namespace ValsaNex.Features.Lists;

/// <summary>
/// Global search over all indexed system objects: pick an object type, search, click a row,
/// and the detail panel shows the object with its details and dependencies.
/// </summary>
[Page("explorer", "Suche: Objekte nach Typ", "\uE8B7", 432, Group = "Auswerten", Parent = "advsearch")]
public sealed class ExplorerPage : UserControl, IPage, ISmokePage
{
    private readonly TextBlock _sub, _count, _dTitle, _dSub;
    private readonly ComboBox _type;
    private readonly TextBox _text;
    private readonly ContentControl _listHost, _detail;
    private readonly Button _open;
    private DataGrid? _grid;
    private UiSection _sec = null!;
    /// <summary>
    /// _dirty makes the next ShowAsync reload the type list. _suppress is set around programmatic
    /// changes to the combo box and text box so their handlers start no search.
    /// </summary>
    private bool _dirty = true, _suppress;
    /// <summary>
    /// Generation counters: each search or detail load takes the next value and drops its result if
    /// the counter moved on while it awaited, so only the latest request updates the UI.
    /// </summary>
    private int _token, _dToken;
    /// <summary>
    /// _shown is the key now in the detail panel and is used to skip reloading it. _server is that
    /// object's system and is used by the open button.
    /// </summary>
    private string? _shown, _server;
    /// <summary>
    /// Each keystroke restarts this timer, so a typed search runs only after 400 ms without input.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public ExplorerPage()
    {
        _type = new ComboBox { Width = 200, Margin = new Thickness(0, 0, 6, 0) };
        _text = new TextBox { Width = 320, Margin = new Thickness(0, 0, 10, 0) };
        _count = new TextBlock { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        _listHost = new ContentControl();
        _dTitle = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _dSub = new TextBlock { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
        _detail = new ContentControl();

        var shell = new DockPanel();
        var head = PageFamily.Header(Lang.T("Suche"), "\uE721", PageFamily.Search, "explorer", out _sub,
            Lang.T("Dienste, Tasks, Zertifikate, Freigaben, IIS, SQL, Ports, Software, Konten, VMs, Switchports … aller Systeme – mit Abhängigkeiten."));
        DockPanel.SetDock(head, Dock.Top);
        shell.Children.Add(head);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        Grids.SetPlaceholder(_text, Lang.T("Suchbegriff (mehrere Wörter = UND) …"));
        bar.Children.Add(_type);
        bar.Children.Add(_text);
        bar.Children.Add(_count);
        DockPanel.SetDock(bar, Dock.Top);
        shell.Children.Add(bar);

        // List left – detail panel right (master/detail)
        var split = new Grid();
        // The two star columns split the width 1.1 : 1.3 between list and detail, each at least
        // 360 wide. The Auto column between them holds the splitter.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star), MinWidth = 360 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star), MinWidth = 360 });
        split.Children.Add(_listHost);
        var gs = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(gs, 1);
        split.Children.Add(gs);

        var detailHost = new DockPanel { Margin = new Thickness(10, 0, 0, 0) };
        var detailTop = new DockPanel();
        // Stays disabled until a loaded item names a system that AppState knows.
        _open = ListUi.Button(Lang.T("System öffnen"), "\uE7F4", () => { if (_server != null) Nav.OpenSystem(_server); }, null);
        _open.IsEnabled = false;
        DockPanel.SetDock(_open, Dock.Right);
        detailTop.Children.Add(_open);
        var titles = new StackPanel();
        titles.Children.Add(_dTitle);
        titles.Children.Add(_dSub);
        detailTop.Children.Add(titles);
        DockPanel.SetDock(detailTop, Dock.Top);
        detailHost.Children.Add(detailTop);
        detailHost.Children.Add(_detail);
        Grid.SetColumn(detailHost, 2);
        split.Children.Add(detailHost);
        shell.Children.Add(split);

        Content = shell;
        _dTitle.Text = Lang.T("Kein Objekt gewählt");
        _dSub.Text = Lang.T("Typ wählen oder suchen, dann links ein Objekt auswählen.");

        // Ignored while ShowAsync refills the type list, so refilling the list fires no extra
        // search.
        _type.SelectionChanged += async (_, _) => { if (!_suppress) await Search(); };
        _timer.Tick += async (_, _) => { _timer.Stop(); await Search(); };
        _text.TextChanged += (_, _) => { if (_suppress) return; _timer.Stop(); _timer.Start(); };
        // Stopping the timer first keeps Enter from running the same search a second time when the
        // debounce expires.
        _text.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { _timer.Stop(); await Search(); } };
    }

    /// <summary>
    /// Clearing _shown lets a later request for the same key reload its details instead of being
    /// skipped.
    /// </summary>
    public void Invalidate() { _dirty = true; _shown = null; }

    public IEnumerable<object?> SmokeArgs()
    {
        // The smoke run first passes plain search text, then a "#" key, which takes the detail
        // path.
        yield return "sql";  // search text, then an item's details
        yield return "#0";
    }

    public async Task ShowAsync(object? arg)
    {
        if (_dirty)
        {
            _dirty = false;
            _listHost.Content = ListUi.Empty(Lang.T("Objekt-Index wird aufgebaut … (beim ersten Mal bei vielen Systemen bis zu einer halben Minute)"));
            var w = await AppState.TryCall("explorerTypes");
            // On failure the page stays dirty, so the next ShowAsync tries to build the index
            // again.
            if (w is null) { _listHost.Content = ListUi.Empty(Lang.T("Objekt-Index konnte nicht erstellt werden.")); _dirty = true; return; }
            _suppress = true;
            var prev = _type.SelectedItem as string;
            _type.Items.Clear();
            foreach (var t in J.Strings(w, "types")) _type.Items.Add(t);
            // Keeps the earlier type if the new list still has it, else uses "Alle". _suppress
            // stops SelectionChanged from searching here.
            _type.SelectedItem = prev != null && _type.Items.Contains(prev) ? prev : "Alle";
            _suppress = false;
            _sub.Text = Lang.F("{0} Objekte auf {1} Systemen im Index.", J.I(w, "total"), J.I(w, "systems"));
            // With an argument the branches below run their own search, so searching here as well
            // would run it twice.
            if (arg is null) await Search();
        }

        if (arg is string key && key.Length > 0)
        {
            if (key.StartsWith("#"))
            {
                if (_grid is null) await Search();  // no list yet: load it first
                await ShowItem(key);
            }
            else if (key.StartsWith("type:"))
            {
                _suppress = true; _text.Text = "";
                // For example, "type:Dienste" gives key[5..] = "Dienste". An unknown type leaves
                // the current selection, and the search still runs with empty text.
                if (_type.Items.Contains(key[5..])) _type.SelectedItem = key[5..];
                _suppress = false;
                await Search();
            }
            else
            {
                _suppress = true; _text.Text = key; _suppress = false;
                await Search();
            }
        }
    }

    private async Task Search()
    {
        int token = ++_token;
        var text = _text.Text.Trim();
        var type = _type.SelectedItem as string ?? "Alle";
        var w = await AppState.TryCall("explorer", new { text, type });
        // A null result or a newer search begun meanwhile leaves the current list as it is.
        if (token != _token || w is null) return;

        _sec = UiSection.From(w["table"]);
        // The grid is rebuilt on every search, each with its own selection handler that reads the
        // current _sec.
        _grid = Grids.Create(_sec);
        _grid.SelectionMode = DataGridSelectionMode.Single;
        _grid.SelectionChanged += async (_, _) =>
        {
            if (_grid.SelectedItem is DataRowView drv)
            {
                // Only rows whose _Nav cell reads like "explorer:#12" open details. nav[9..] drops
                // the 9-character "explorer:" prefix and leaves "#12".
                var ni = _sec.IndexOf("_Nav");
                var nav = ni >= 0 ? UiSection.CellText(drv.Row[ni]) : "";
                if (nav.StartsWith("explorer:#")) await ShowItem(nav[9..]);
            }
        };
        _listHost.Content = _grid;
        var mode = J.S(w, "mode");
        // Summary mode lists counts per type instead of objects. Otherwise the total is shown,
        // with a hint when the result is flagged truncated.
        _count.Text = mode == "summary"
            ? Lang.T("Objekte je Typ – Doppelklick zeigt die Objekte")
            : Lang.F("{0} Treffer{1}", J.I(w, "total"), J.B(w, "truncated") ? Lang.T(" (gekürzt – Suche verfeinern)") : "");
    }

    private async Task ShowItem(string key)
    {
        // _shown is set before the await, so clicking the same row again during loading is skipped
        // as well.
        if (key == _shown) return;
        _shown = key;
        int token = ++_dToken;
        _dSub.Text = Lang.T("Lade Details …");
        var d = await AppState.TryCall("explorerItem", new { key });
        if (token != _dToken) return;
        if (d is null)
        {
            _dSub.Text = Lang.T("Details konnten nicht geladen werden (Daten evtl. neu bewertet – bitte erneut suchen).");
            // Resetting _shown lets the same key be tried again.
            _shown = null;
            return;
        }
        _dTitle.Text = J.S(d, "title");
        _dSub.Text = J.S(d, "sub");
        _server = J.S(d, "server");
        _open.IsEnabled = AppState.Systems.ContainsKey(_server);
        _detail.Content = SectionsView.BuildScroll(UiSection.ListFrom(d["sections"]), 360);
    }
}
