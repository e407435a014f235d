/*
 * Shows the IP address inventory as a page with three tabs: networks, all addresses and notable
 * findings. All data comes from AppState.TryCall requests ("ipam", "ipamSubnet", "ipamIp",
 * "ipamAll", "exportXlsx"), and the page renders the returned JSON sections. ShowAsync loads the
 * overview once per data state, fills the network grid, legend colours and findings, and then
 * dispatches its argument. Choosing a network calls ShowNet, which loads one page of at most 256
 * cells into the map. Clicking a cell or a table row calls ShowIp, which draws the address card.
 * The all-addresses table loads lazily through EnsureAllAsync, and three token counters drop async
 * results that a newer request has superseded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Graph;

namespace ValsaNex.Features.Analysis;

/// <summary>
/// IP Adressen: jedes Netz wie ein Belegungsplan (256 Adressen als Karte, farbig nach Legende);
/// Klick auf eine Adresse oder ein Netz zeigt passende DHCP-Bereiche, freie Blöcke und die Quellen
/// der Adresse. Mehr als 256 Adressen: je Block eine eigene Seite (Auswahl über der Karte).
/// </summary>
[Page("ipam", "IP-Adressen", "\uE839", 250, Group = "Netzwerk")]
public sealed class IpamPage : UserControl, IPage, ISmokePage
{
    private readonly TextBlock _sum;
    private readonly ContentControl _tiles;
    private readonly TabControl _tabs;

    // Tab 1: Netze
    private readonly ContentControl _netList;
    private readonly TextBlock _netTitle, _netSub;
    private readonly ComboBox _pageBox;
    private readonly IpMap _map;
    private readonly ContentControl _legend, _netIp;
    private readonly StackPanel _netSecs;
    // Tab 2: alle Adressen
    private readonly ContentControl _allGrid;
    private readonly DockPanel _allHead;
    private readonly ContentControl _allIp;
    // Tab 3: Auffälligkeiten
    private readonly ContentControl _issues;

    /// <summary>
    /// Maps each legend key to a brush. It is rebuilt in ShowAsync from legend entries that carry a
    /// non-empty colour and is handed to the map in ShowNet.
    /// </summary>
    private readonly Dictionary<string, Brush> _colors = new();
    private UiSection _netTable, _allTable, _issueTable;
    private DataGrid _netGrid, _allDataGrid;
    private TextBox _allFilter;
    /// <summary>
    /// The network currently shown or being loaded. ShowNet sets it before its await, so handlers
    /// that compare against it treat a pending load as already open.
    /// </summary>
    private string _cidr;
    /// <summary>
    /// The last subnet response that loaded successfully, holding base, cells and pages. OffsetOf,
    /// PageFor, PageHas, MapClicked and FirstIpAsync all read it, and it keeps its old value when a
    /// later load fails.
    /// </summary>
    private JsonNode _netData;
    /// <summary>
    /// _dirty forces the overview to reload and _allDirty forces the address table to reload.
    /// _pageEvents mutes the page combo box while ShowNet refills it, because clearing the items
    /// and setting SelectedIndex would otherwise start another ShowNet.
    /// </summary>
    private bool _dirty = true, _allDirty = true, _pageEvents = true;
    /// <summary>
    /// Each async loader increments its own counter before awaiting and compares it afterwards. If
    /// a newer call has started in the meantime, the older result is thrown away instead of
    /// overwriting the newer view.
    /// </summary>
    private int _tok, _netTok, _ipTok;

    public IpamPage()
    {
        _sum = new TextBlock { Opacity = .75, TextWrapping = TextWrapping.Wrap,
                               Margin = new Thickness(0, 0, 0, 6) };
        _tiles = new ContentControl { Focusable = false };
        _tabs = new TabControl { Margin = new Thickness(0, 4, 0, 0) };

        _netList = new ContentControl { Focusable = false };
        _netTitle = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold,
                                    TextWrapping = TextWrapping.Wrap };
        _netSub = new TextBlock { Opacity = .7, TextWrapping = TextWrapping.Wrap,
                                  Margin = new Thickness(0, 0, 0, 6) };
        _pageBox = new ComboBox { MinWidth = 200, Margin = new Thickness(0, 0, 8, 6),
                                  Visibility = Visibility.Collapsed };
        _map = new IpMap { Margin = new Thickness(0, 2, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        _legend = new ContentControl { Focusable = false };
        _netIp = new ContentControl { Focusable = false };
        _netSecs = new StackPanel();

        _allGrid = new ContentControl { Focusable = false };
        _allHead = new DockPanel { Margin = new Thickness(0, 6, 0, 4) };
        _allIp = new ContentControl { Focusable = false };
        _issues = new ContentControl { Focusable = false };

        var root = new DockPanel();
        var head = BuildToolbar();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        _tabs.Items.Add(new TabItem { Header = Lang.T("Netze"), Content = BuildNetTab() });
        _tabs.Items.Add(new TabItem { Header = Lang.T("Alle Adressen"), Content = BuildAllTab() });
        _tabs.Items.Add(new TabItem { Header = Lang.T("Auffälligkeiten"), Content = _issues });
        // SelectionChanged is a routed event that bubbles up from the inner DataGrids and the
        // ComboBox. Checking OriginalSource limits the handler to real tab switches, and only the
        // second tab triggers loading the address table.
        _tabs.SelectionChanged += async (_, e) =>
        {
            if (e.OriginalSource == _tabs && _tabs.SelectedIndex == 1) await EnsureAllAsync();
        };
        root.Children.Add(_tabs);
        Content = root;
        // The map reports the offset of the clicked cell, counted from the network base, not a
        // full address.
        _map.CellClicked += async off => await MapClicked(off);
        _pageBox.SelectionChanged += async (_, _) =>
        {
            // The handler is skipped while ShowNet refills the box and while no network is open.
            // The selected index is sent to the server as the page number.
            if (_pageEvents && _cidr != null && _pageBox.SelectedIndex >= 0) await ShowNet(_cidr, _pageBox.SelectedIndex);
        };
        _sum.Text = Lang.T("Lade IP-Adressen …");
        _netTitle.Text = Lang.T("Kein Netz gewählt");
        _netSub.Text = Lang.T("Links ein Netz anklicken: Adresskarte (je Feld eine Adresse), DHCP-Bereiche, freie Blöcke und alle Adressen.");
    }

    /// <summary>
    /// Only sets flags. Both datasets reload on the next ShowAsync, and the address table reloads
    /// only when its tab is opened or an export needs it.
    /// </summary>
    public void Invalidate()
    {
        _dirty = true;
        _allDirty = true;
    }

    /// <summary>
    /// These arguments are fed to ShowAsync and exercise the first-address selection, the address
    /// tab and the findings tab.
    /// </summary>
    public IEnumerable<object> SmokeArgs()
    {
        yield return "first";
        yield return "tab:alle";
        yield return "tab:auff";
    }

    private StackPanel BuildToolbar()
    {
        var icons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Both export actions run fire-and-forget, so the button click returns before the save
        // dialog and any export call complete.
        icons.Children.Add(GfxUi.IconButton("\uE9F9", "Excel", Lang.T("Netze, alle Adressen und Auffälligkeiten als Excel-Arbeitsmappe speichern"),
            () => { _ = ExportXlsxAsync(); }));
        icons.Children.Add(GfxUi.IconButton("\uE8A5", Lang.T("CSV für phpIPAM"),
            Lang.T("Alle Adressen als CSV (ip, hostname, mac, description, subnet) – Import in phpIPAM oder ein anderes IPAM; es wird nichts gesendet"),
            () => { _ = ExportPhpIpamAsync(); }));
        DockPanel.SetDock(icons, Dock.Right);

        var title = Icons.Titled("\uE839", new TextBlock { Text = Lang.T("IP-Adressen"),
                Style = (Style)Application.Current.FindResource("PageTitle") });
        var top = new DockPanel { Children = { icons, title } };

        var head = new StackPanel();
        head.Children.Add(top);
        head.Children.Add(_sum);
        head.Children.Add(_tiles);
        return head;
    }

    /// <summary>Netze-Tab: links die Netzliste, rechts die gewählte Karte + Details.</summary>
    private Panel BuildNetTab()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(560), MinWidth = 260 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 360 });
        grid.Children.Add(_netList);
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        grid.Children.Add(splitter);
        var right = new StackPanel { Margin = new Thickness(8, 0, 16, 16) };
        right.Children.Add(_netTitle);
        right.Children.Add(_netSub);
        var pagePanel = new WrapPanel();
        pagePanel.Children.Add(_pageBox);
        right.Children.Add(pagePanel);
        right.Children.Add(_map);
        right.Children.Add(_legend);
        right.Children.Add(_netIp);
        right.Children.Add(_netSecs);
        var rb = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetColumn(rb, 2);
        grid.Children.Add(rb);
        return grid;
    }

    /// <summary>Adressen-Tab: Filterzeile oben, links die Adressliste, rechts die Details der gewählten Adresse.</summary>
    private Panel BuildAllTab()
    {
        var root = new DockPanel();
        DockPanel.SetDock(_allHead, Dock.Top);
        root.Children.Add(_allHead);
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 400 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420), MinWidth = 260 });
        split.Children.Add(_allGrid);
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        split.Children.Add(splitter);
        var ip = new ScrollViewer { Content = _allIp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                    Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(ip, 2);
        split.Children.Add(ip);
        root.Children.Add(split);
        return root;
    }

    /// <summary>Lädt die Netzübersicht (einmal je Datenstand); öffnet auf Wunsch ein Netz oder eine Adresse.</summary>
    public async Task ShowAsync(object arg)
    {
        // The overview is reloaded only while _dirty is set. The argument dispatch below runs on
        // every call, whether or not a reload happened.
        if (_dirty)
        {
            int tok = ++_tok;
            _sum.Text = Lang.T("Werte Adressen aus (Netzwerkkarten, ARP, DHCP, DNS, Switches, Firewalls, UniFi, VMs) …");
            var data = await AppState.TryCall("ipam", null);
            // A newer ShowAsync started during the await, so this result is stale and is dropped.
            if (tok != _tok) return;
            // _dirty stays true on failure, so the next call tries the request again.
            if (data == null) { _sum.Text = Lang.T("Die IP-Adressen konnten nicht ermittelt werden (Details im Protokoll)."); return; }
            _dirty = false;
            // A new overview means the cached address table is out of date, so it is flagged for
            // reloading.
            _allDirty = true;
            _sum.Text = J.S(data, "summary");
            _tiles.Content = GfxUi.Tiles(data["tiles"]);
            _colors.Clear();
            foreach (var l in J.A(data, "legend"))
            {
                var col = J.S(l, "color");
                if (col.Length > 0) _colors[J.S(l, "key")] = Theme.Brush(col);
            }
            _legend.Content = GfxUi.Legend(data["legend"]);

            _netTable = UiSection.From(data["subnets"]);
            _issueTable = UiSection.From(data["issues"]);
            _netGrid = Grids.Create(_netTable, double.NaN, false);
            _netGrid.SelectionMode = DataGridSelectionMode.Single;
            // Selecting a row opens its network at the server's default page (-1). Reselecting the
            // network that is already open does nothing.
            _netGrid.SelectionChanged += async (_, _) =>
            {
                if (_netGrid.SelectedItem is DataRowView r)
                {
                    string cidr = Cell(_netTable, r, "Netz");
                    if (cidr != null && cidr != _cidr) await ShowNet(cidr, -1);
                }
            };
            var netPanel = new DockPanel();
            var netFilter = Grids.CreateFilterBox(_netGrid, _netTable,
                Lang.F("{0} Netze filtern (Netz, VLAN, Name, Gateway) …", _netTable.Rows.Count));
            DockPanel.SetDock(netFilter, Dock.Top);
            netPanel.Children.Add(netFilter);
            netPanel.Children.Add(_netGrid);
            _netList.Content = _netTable.Rows.Count > 0 ? netPanel : ListEmpty(Lang.T("Keine Netze erkannt – dafür werden Netzwerkkarten (Windows-/Linux-Scan), DHCP-Bereiche, Switches, Firewalls oder UniFi benötigt."));
            _issues.Content = SectionsView.BuildScroll(new[] { _issueTable }, 480);
            if (_tabs.Items[2] is TabItem it3)
                it3.Header = _issueTable.Rows.Count > 0 ? Lang.F("Auffälligkeiten ({0})", _issueTable.Rows.Count) : Lang.T("Auffälligkeiten");

            // _cidr is cleared so that selecting the same network again below passes the handler's
            // cidr != _cidr check and reloads it against the new data.
            string keep = _cidr;
            _cidr = null;
            if (arg == null || (arg as string) == "first")
            {
                // The previously open network is preferred. Otherwise the row with the most
                // findings is chosen, with ties broken by the used count; for example, rows with
                // 3/10 and 3/40 pick the one with 40. A row is auto-selected only for a null or
                // "first" argument.
                var row = (keep != null ? RowOf(_netGrid, _netTable, "Netz", keep) : null)
                    ?? _netGrid.Items.OfType<DataRowView>().OrderByDescending(r => Num(Cell(_netTable, r, "Auffällig")))
                           .ThenByDescending(r => Num(Cell(_netTable, r, "Belegt"))).FirstOrDefault();
                if (row != null) _netGrid.SelectedItem = row;
                else if (_netGrid.Items.Count > 0) _netGrid.SelectedIndex = 0;
            }
        }
        // The argument is dispatched by prefix: "first", "tab:alle", "tab:auff", "search:", "net:"
        // and "ip:". Any other text is used as an address or as a filter term.
        if (arg is not string s || s.Length == 0) return;
        if (s == "first") { _tabs.SelectedIndex = 0; await FirstIpAsync(); return; }
        // Besides selecting the first row, the VALSANEX_IPAM_CSV_TEST environment variable, when
        // set, names a file path that receives the phpIPAM CSV of the loaded table.
        if (s == "tab:alle") { _tabs.SelectedIndex = 1; await EnsureAllAsync(); if (_allDataGrid is { Items.Count: > 0 }) _allDataGrid.SelectedIndex = 0;
            string tst = Environment.GetEnvironmentVariable("VALSANEX_IPAM_CSV_TEST");
            if (!string.IsNullOrEmpty(tst) && _allTable != null) File.WriteAllText(tst, BuildPhpIpamCsv(_allTable), new UTF8Encoding(false));
            return; }
        if (s.StartsWith("tab:auff")) { _tabs.SelectedIndex = 2; return; }
        // The text after the seven-character "search:" prefix becomes the filter of the address
        // table.
        if (s.StartsWith("search:")) { _tabs.SelectedIndex = 1; await EnsureAllAsync(); if (_allFilter != null) _allFilter.Text = s.Substring(7); return; }
        if (s.StartsWith("net:")) { _tabs.SelectedIndex = 0; await SelectNet(s.Substring(4)); return; }
        // An "ip:" prefix is optional. The regex checks only the dotted four-part shape, not the
        // octet range, and text that does not match goes into the address filter instead.
        string ip = s.StartsWith("ip:") ? s.Substring(3) : s;
        if (System.Text.RegularExpressions.Regex.IsMatch(ip, @"^\d{1,3}(\.\d{1,3}){3}$")) await GoIp(ip);
        else { _tabs.SelectedIndex = 1; await EnsureAllAsync(); if (_allFilter != null) _allFilter.Text = ip; }
    }

    /// <summary>
    /// Tries invariant culture first, then the current culture, and falls back to 0. For example,
    /// "12" gives 12 and an empty or missing cell gives 0, so it never throws during sorting.
    /// </summary>
    private static double Num(string s) =>
        double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ||
        double.TryParse(s, out d) ? d : 0;

    private static TextBlock ListEmpty(string t) =>
        new() { Text = t, Opacity = .65, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 8, 8) };
    /// <summary>
    /// Returns null when the column does not exist or the cell holds DBNull, so callers can
    /// pattern-match on a non-null result.
    /// </summary>
    private static string Cell(UiSection s,DataRowView r, string col)
    {
        int i = s.IndexOf(col);
        return i >= 0 && r.Row[i] is not DBNull ? UiSection.CellText(r.Row[i]) : null;
    }
    /// <summary>
    /// Searches only the grid's current Items, so rows hidden by the filter box are not found. The
    /// match ignores case, and a null grid yields null.
    /// </summary>
    private static DataRowView RowOf(DataGrid g,UiSection s, string col, string val) =>
        g?.Items.OfType<DataRowView>().FirstOrDefault(r => string.Equals(Cell(s, r, col), val, StringComparison.OrdinalIgnoreCase));

    // ------------------- Navigation -------------------

    /// <summary>Netz in der Liste wählen und öffnen.</summary>
    private async Task SelectNet(string cidr)
    {
        // Setting SelectedItem fires the grid handler at once, and its ShowNet sets _cidr before
        // the first await. The check below therefore stops a second load when the row exists.
        var row = RowOf(_netGrid, _netTable, "Netz", cidr);
        if (row != null) { _netGrid.SelectedItem = row; _netGrid.ScrollIntoView(row); }
        if (_cidr != cidr) await ShowNet(cidr, -1);
    }

    /// <summary>Adresse suchen: deren Netz (und die Seite mit der Adresse) öffnen, dann die
    /// Adresskarte zeigen.</summary>
    private async Task GoIp(string ip)
    {
        _tabs.SelectedIndex = 0;
        // The detail's nav.net value is expected to begin with "ipam:net:". The nine characters
        // after that prefix are taken as the network to open.
        var detail = await AppState.TryCall("ipamIp", new { ip });
        if (detail == null) return;
        string netNav = J.S(detail["nav"], "net");
        if (netNav.StartsWith("ipam:net:"))
        {
            string cidr = netNav.Substring(9);
            var row = RowOf(_netGrid, _netTable, "Netz", cidr);
            if (row != null) { _netGrid.SelectedItem = row; _netGrid.ScrollIntoView(row); }
            // Reloads when a different network is needed or the address's offset is outside the
            // current page. The page index comes from the page list that is loaded at that moment.
            if (_cidr != cidr || !PageHas(ip)) await ShowNet(cidr, PageFor(ip));
            if (_netData != null && OffsetOf(ip) is { } o) _map.Selected = o;
        }
        // The address card is shown even when the response names no network to navigate to.
        ShowIpCard(_netIp, detail);
    }

    private int PageFor(string ip)
    {
        if (_netData == null) return -1;
        var parts = ip.Split('.');
        string pre = string.Join('.', parts.Take(3)) + ".";
        int i = 0;
        foreach (var p in J.A(_netData, "pages"))
        {
            if (J.S(p, "label").StartsWith(pre)) return i;
            i++;
        }
        return -1;
    }

    private bool PageHas(string ip)
    {
        // An offset of 0–255 from the base counts as on this page only if it is smaller than the
        // number of cells returned.
        if (_netData != null && OffsetOf(ip) is { } o && o >= 0) return o < J.A(_netData, "cells").Count;
        return false;
    }

    private int? OffsetOf(string ip)
    {
        if (_netData == null) return null;
        long b = IpVal(J.S(_netData, "base")), v = IpVal(ip);
        if (b < 0 || v < 0) return null;
        long d = v - b;
        return d is >= 0 and < 256 ? (int)d : null;
    }
    private static long IpVal(string ip)
    {
        var p = (ip ?? "").Split('.');
        if (p.Length != 4) return -1;
        long v = 0;
        foreach (var x in p)
        {
            if (!int.TryParse(x, out int o) || o is < 0 or > 255) return -1;
            v = v * 256 + o;
        }
        return v;
    }

    // ------------------- Netz-Ansicht -------------------

    private async Task ShowNet(string cidr, int page)
    {
        // Title and _cidr change immediately so the user sees which network is loading. On failure
        // only the subtitle shows the error and _netData keeps the previous network.
        int tok = ++_netTok;
        _cidr = cidr;
        _netTitle.Text = cidr;
        _netSub.Text = Lang.T("Lade …");
        var data = await AppState.TryCall("ipamSubnet", new { cidr, page });
        if (tok != _netTok) return;
        if (data == null) { _netSub.Text = Lang.T("Netz konnte nicht geladen werden."); return; }
        _netData = data;
        _netTitle.Text = J.S(data, "title");
        _netSub.Text = J.S(data, "sub");
        var pages = J.A(data, "pages");
        // The page list is refilled with events muted. The server's "page" value chooses the
        // selected entry, and the box is shown only when there is more than one page.
        _pageEvents = false;
        _pageBox.Items.Clear();
        foreach (var p in pages)
            _pageBox.Items.Add($"{J.S(p, "label")}  ({J.I(p, "used")} belegt)");
        _pageBox.SelectedIndex = J.I(data, "page");
        _pageBox.Visibility = pages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _pageEvents = true;
        _map.SetData(J.A(data, "cells").Select(c => new IpMap.Cell(J.I(c, "o"), J.S(c, "s"), J.S(c, "t"))).ToList(),
                     (int)(IpVal(J.S(data, "base")) & 255), _colors);
        _netIp.Content = null;
        _netSecs.Children.Clear();
        // Sections are added in a fixed order and an empty scopes section is left out. The address
        // table gets a height of 520 and the other sections get 300.
        foreach (string key in new[] { "info", "scopes", "free", "table" })
        {
            var sec = UiSection.From(data[key]);
            if (key == "scopes" && sec.Rows.Count == 0) continue;
            var v = SectionsView.BuildSection(sec, key == "table" ? 520 : 300);
            // Choosing a row in the network's address table highlights that cell on the map and
            // loads the card below the map.
            if (key == "table" && FindGrid(v) is { } tg)
                tg.SelectionChanged += async (_, _) =>
                {
                    if (tg.SelectedItem is DataRowView r && Cell(sec, r, "IP") is { } ip)
                    {
                        if (OffsetOf(ip) is { } o) _map.Selected = o;
                        await ShowIp(ip, _netIp);
                    }
                };
            _netSecs.Children.Add(v);
        }
    }

    /// <summary>
    /// A depth-first search that descends only through Panel children. A grid wrapped in a Border,
    /// ScrollViewer or other non-panel container is not found.
    /// </summary>
    private static DataGrid FindGrid(DependencyObject el)
    {
        if (el is DataGrid g) return g;
        if (el is Panel p)
            foreach (UIElement c in p.Children)
                if (FindGrid(c) is { } f) return f;
        return null;
    }

    private async Task MapClicked(int o)
    {
        // Clicks on offsets that have no cell in the current data are ignored. The address is
        // built from the base plus the offset.
        if (_netData == null) return;
        var cells = J.A(_netData, "cells");
        if (cells.FirstOrDefault(x => J.I(x, "o") == o) == null) return;
        _map.Selected = o;
        string ip = IpText(IpVal(J.S(_netData, "base")) + o);
        await ShowIp(ip, _netIp);
    }

    /// <summary>
    /// The inverse of IpVal: each octet is shifted down and masked to 0–255.
    /// </summary>
    private static string IpText(long v) =>
        $"{(v >> 24) & 255}.{(v >> 16) & 255}.{(v >> 8) & 255}.{v & 255}";

    /// <summary>Beim Öffnen der Seite ohne konkrete Adresse: auf das erste Netz warten und die erste
    /// interessante Adresse (Konflikt/Warnung, sonst die erste belegte) wählen.</summary>
    private async Task FirstIpAsync()
    {
        // Polls for up to 40 × 100 ms, about four seconds, until the first ShowNet has filled
        // _netData. If nothing has loaded by then, it gives up quietly.
        for (int i = 0; i < 40 && _netData == null; i++) await Task.Delay(100);
        if (_netData == null) return;
        var cells = J.A(_netData, "cells");
        // Conflict or warning cells come first. Otherwise the first cell with a status of static,
        // dhcp, res, obs or gw is used.
        var pick = cells.FirstOrDefault(x => J.S(x, "s") is "conflict" or "warn")
                   ?? cells.FirstOrDefault(x => J.S(x, "s") is "static" or "dhcp" or "res" or "obs" or "gw");
        if (pick != null) await MapClicked(J.I(pick, "o"));
    }

    private async Task ShowIp(string ip, ContentControl target)
    {
        // One token covers both targets, so a newer request from either tab drops the older one's
        // result.
        int tok = ++_ipTok;
        var d = await AppState.TryCall("ipamIp", new { ip });
        if (tok != _ipTok || d == null) return;
        ShowIpCard(target, d);
    }

    private void ShowIpCard(ContentControl target, JsonNode d)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 10) };
        var top = new DockPanel();
        string status = J.S(d, "status");
        if (status.Length > 0)
        {
            // The badge is green for exactly "OK", red for any status containing "Konflikt", and
            // orange for everything else.
            var pill = status == "OK" ? Theme.Brush("#2E7D32")
                : status.Contains("Konflikt") ? Theme.Brush("#C62828")
                : Theme.Brush("#EF6C00");
            var badge = new Border { Background = pill, CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(8, 2, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = status, Foreground = Brushes.White, FontSize = 11,
                                        TextWrapping = TextWrapping.Wrap, MaxWidth = 260 } };
            DockPanel.SetDock(badge, Dock.Right);
            top.Children.Add(badge);
        }
        top.Children.Add(new TextBlock { Text = J.S(d, "title"), FontSize = 15,
                                         FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(top);
        panel.Children.Add(new TextBlock { Text = J.S(d, "sub"), Opacity = .7, TextWrapping = TextWrapping.Wrap,
                                           Margin = new Thickness(0, 0, 0, 4) });
        var nav = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        var nv = d["nav"];
        string sys = J.S(nv, "system"), trace = J.S(nv, "trace"), port = J.S(nv, "port");
        // Each navigation button appears only when its nav string is non-empty. The tooltip shows
        // the string without its leading characters, and for the port "|" is replaced by " Port ".
        if (sys.Length > 0)
            nav.Children.Add(GfxUi.IconButton("\uE7F4", Lang.T("System öffnen"), sys.Substring(7), () => Nav.GoTarget(sys)));
        if (port.Length > 0)
            nav.Children.Add(GfxUi.IconButton("\uE839", "Switchport", port.Substring(5).Replace("|", " Port "),
                () => Nav.GoTarget(port)));
        if (trace.Length > 0)
            nav.Children.Add(GfxUi.IconButton("\uE721", Lang.T("Spurensuche"), Lang.T("Alles, was diese Adresse berührt (Ereignisse, Verbindungen, Verweise)"), () => Nav.GoTarget(trace)));
        panel.Children.Add(nav);
        // Every section in the response is rendered with a height of 260 beneath the header and
        // the navigation buttons.
        foreach (var sec in UiSection.ListFrom(d["sections"]))
            panel.Children.Add(SectionsView.BuildSection(sec, 260));
        target.Content = new Border { Child = panel, BorderBrush = Theme.Line,
            BorderThickness = new Thickness(0, 1, 0, 1), Padding = new Thickness(0, 4, 0, 4),
            Margin = new Thickness(0, 4, 0, 4) };
    }

    // ------------------- Alle Adressen -------------------

    private async Task EnsureAllAsync()
    {
        // Loads only while the table is flagged dirty or absent. The flag is restored on failure
        // so that a later call retries.
        if (!_allDirty && _allTable != null) return;
        _allDirty = false;
        _allHead.Children.Clear();
        _allHead.Children.Add(new TextBlock { Text = Lang.T("Lade alle Adressen …"), Opacity = .7 });
        var d = await AppState.TryCall("ipamAll", null);
        if (d == null)
        {
            _allHead.Children.Clear();
            _allHead.Children.Add(new TextBlock { Text = Lang.T("Adressen konnten nicht geladen werden.") });
            _allDirty = true;
            return;
        }
        _allTable = UiSection.From(d["table"]);
        _allDataGrid = Grids.Create(_allTable, double.NaN, false);
        _allDataGrid.SelectionMode = DataGridSelectionMode.Single;
        // Selecting a row loads the address card into the panel next to the table.
        _allDataGrid.SelectionChanged += async (_, _) =>
        {
            if (_allDataGrid.SelectedItem is DataRowView r && Cell(_allTable, r, "IP") is { } ip)
                await ShowIp(ip, _allIp);
        };
        _allFilter = Grids.CreateFilterBox(_allDataGrid, _allTable,
            Lang.T("Filtern: IP oder Teil (10.1.2.), MAC, Name, VLAN, Quelle, Status (Konflikt, nur DNS) …"));
        _allFilter.MinWidth = 420;
        _allHead.Children.Clear();
        var count = new TextBlock { Text = Lang.F("{0} Adressen", J.I(d, "count")), Opacity = .7,
                                    Margin = new Thickness(10, 4, 0, 0) };
        DockPanel.SetDock(_allFilter, Dock.Left);
        _allHead.Children.Add(_allFilter);
        _allHead.Children.Add(count);
        _allGrid.Content = _allDataGrid;
        // The hint is placed only when no card is shown yet, so reloading the table keeps the
        // current card.
        if (_allIp.Content == null) _allIp.Content = ListEmpty(Lang.T("Adresse in der Tabelle wählen: alle Quellen (Netzwerkkarte, ARP, DHCP, DNS, Switch, Firewall, UniFi, VM) und Auffälligkeiten."));
    }

    /// <summary>Eine Zeile nur mit den sichtbaren Spalten (ohne Spalten, die mit '_' beginnen).</summary>
    private static string[] VisibleRow(UiSection s,object[] row, int[] idx) =>
        idx.Select(i => UiSection.CellText(row[i])).ToArray();
    /// <summary>
    /// Indexes of the columns whose names do not start with '_'. The export uses the same array for
    /// headers and rows, so the two stay aligned.
    /// </summary>
    private static int[] VisibleIdx(UiSection s) =>
        s.Columns.Select((c, i) => (c, i)).Where(x => !x.c.StartsWith('_')).Select(x => x.i).ToArray();

    private async Task ExportXlsxAsync()
    {
        // Export needs the overview and loads the address table first. A table that is still null,
        // for example after a failed load, is left out as a sheet.
        if (_netTable == null) return;
        await EnsureAllAsync();
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.F("IP-Adressen als Excel speichern{0}", ProfileGate.ExportHint),
            Filter = "Excel-Arbeitsmappe|*.xlsx",
            FileName = "IP-Uebersicht.xlsx"
        };
        if (dlg.ShowDialog() != true) return;
        var sheets = new[] { ("Netze", _netTable), ("Adressen", _allTable), ("Auffälligkeiten", _issueTable) }
            .Where(x => x.Item2 != null)
            .Select(x => {
                int[] idx = VisibleIdx(x.Item2);
                return new { name = x.Item1, columns = idx.Select(i => x.Item2.Columns[i]).ToArray(),
                             rows = x.Item2.Rows.Select(r => VisibleRow(x.Item2, r, idx)).ToArray() };
            })
            .ToArray();
        // The sheets are sent to the backend call together with the chosen path. A success line is
        // logged only when the call returns a result.
        var r = await AppState.TryCall("exportXlsx", new { path = dlg.FileName, sheets }, true);
        if (r != null) Log.Write("IP-Adressen als Excel gespeichert: " + dlg.FileName);
    }

    private async Task ExportPhpIpamAsync()
    {
        await EnsureAllAsync();
        if (_allTable == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.F("Adressen als CSV für phpIPAM speichern{0}", ProfileGate.ExportHint),
            Filter = "CSV (Komma, UTF-8)|*.csv",
            FileName = "ipam-import.csv"
        };
        if (dlg.ShowDialog() != true) return;
        // The CSV is written as UTF-8 without a byte order mark.
        File.WriteAllText(dlg.FileName, BuildPhpIpamCsv(_allTable), new UTF8Encoding(false));
        Log.Write("Adressen als CSV (phpIPAM) gespeichert: " + dlg.FileName);
    }

    /// <summary>CSV im phpIPAM-Importformat: ip, hostname, mac, description (Art, VLAN, Anschluss, Status), subnet.</summary>
    public static string BuildPhpIpamCsv(UiSection t)
    {
        // Q quotes a field only when it contains a comma, quote, CR or LF, and doubles inner
        // quotes, so a"b becomes "a""b". V returns an empty string for a column index of -1.
        static string Q(string v) => v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
        static string V(object[] r, int o) => o >= 0 ? UiSection.CellText(r[o]) : "";
        // A column missing from the table yields -1 here, so its value stays empty in every row
        // instead of throwing.
        int ip = t.IndexOf("IP"), name = t.IndexOf("Name"), dns = t.IndexOf("DNS_Name"), mac = t.IndexOf("MAC"),
            netc = t.IndexOf("Netz"), art = t.IndexOf("Art"), vlan = t.IndexOf("VLAN"), port = t.IndexOf("Anschluss"),
            stat = t.IndexOf("Status");
        var sb = new StringBuilder();
        sb.AppendLine("ip,hostname,mac,description,subnet");
        foreach (var r in t.Rows)
        {
            // The hostname is the first comma-separated entry of DNS_Name, trimmed, with Name used
            // as a fallback when that is empty.
            string host = V(r, dns).Split(',')[0].Trim();
            if (host.Length == 0) host = V(r, name);
            // Non-empty parts are joined with " · " and a status of exactly "OK" is dropped. For
            // example, Art "Server", VLAN "20", no port and status OK give "Server · VLAN 20".
            string desc = string.Join(" · ", new[] { V(r, art), V(r, vlan).Length > 0 ? "VLAN " + V(r, vlan) : "", V(r, port), V(r, stat) == "OK" ? "" : V(r, stat) }.Where(x => x.Length > 0));
            // Only the first comma-separated MAC is exported, and every field passes through Q
            // before being written.
            sb.Append(Q(V(r, ip))).Append(',').Append(Q(host)).Append(',').Append(Q(V(r, mac).Split(',')[0].Trim())).Append(',').Append(Q(desc)).Append(',').AppendLine(Q(V(r, netc)));
        }
        return sb.ToString();
    }
}
