/*
 * Shows scanned sites as a two-column page: a site grid on the left filled from the bridge call
 * "unifiPage", and on the right the detail view of one site fetched with "unifiSiteView".
 * ShowAsync reloads the list only while the page is dirty, then hands any "site|area:sub" argument
 * to ShowSite. ShowSite loads the site, builds the header and area pills, and calls SelectTab.
 * SelectTab builds each area's content once per site through BuildArea or BuildSubArea and caches
 * it in _built. The _token counter drops outdated loads, _busy keeps programmatic list selection
 * from starting a second load, and LastSmoke holds a text summary of whatever was shown last.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using ValsaNex.Core;
using ValsaNex.Features.Graph;
using Brushes = System.Windows.Media.Brushes;
using WinCursors = System.Windows.Input.Cursors;
using Window = System.Windows.Window;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ImageSource = System.Windows.Media.ImageSource;
using Point = System.Windows.Point;
using Stretch = System.Windows.Media.Stretch;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ValsaNex.Features.UniFi;

/// <summary>
/// UniFi &amp; WLAN: links die Liste der erkannten Sites, rechts je Site horizontale Bereichsreiter
/// (Überblick · Geräte · WLAN · Netze &amp; Firewall · Clients · Befunde · Verwaltung) und ein Knopf „UniFi-Scan".
/// Alle Inhalte kommen aus der Bridge (<c>unifiPage</c>, <c>unifiSiteView</c>).
/// </summary>
[Page("unifi", "UniFi & WLAN", "\uE701", 220, Group = "Netzwerk")]
public sealed class UniFiPage : UserControl, IPage, ISmokePage
{
    /// <summary>
    /// Area keys with title and glyph; BuildPills looks up the pill icon here by the tab's key, and
    /// keys not in this list get a fallback glyph.
    /// </summary>
    public static readonly (string Key, string Title, string Icon)[] Areas =
    [
        ("overview", "Überblick",        "\uE80F"),
        ("devices",  "Geräte",           "\uE8CE"),
        ("wlan",     "WLAN",             "\uE701"),
        ("net",      "Netze & Firewall", "\uE83D"),
        ("clients",  "Clients",          "\uE716"),
        ("findings", "Befunde",          "\uE7BA"),
        ("admin",    "Verwaltung",       "\uE713"),
    ];

    // Namen aus Scans vor der Bereichs-Neuordnung → neue Bereiche (alte Suchtreffer/Befunde weiterhin verlinkt)
    private static readonly Dictionary<string, string> OldAreas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["radio"] = "wlan:radio", ["wlans"] = "wlan:ssid", ["networks"] = "net:networks",
        ["firewall"] = "net:firewall", ["routing"] = "net:routing", ["radius"] = "net:radius",
        ["settings"] = "admin:settings", ["events"] = "admin:alarms", ["raw"] = "admin:raw",
    };

    /// <summary>
    /// Static text summary of the last shown view, written by SelectTab, by sub-tab selection and
    /// by ShowAsync for the "smoke:empty" argument.
    /// </summary>
    internal static string LastSmoke = "";

    private readonly DataGrid _list = new();
    private readonly WrapPanel _tiles = new();
    private readonly TextBlock _note = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(2, 0, 0, 6) };
    private readonly TextBlock _title = new() { Style = (Style)Application.Current.FindResource("PageTitle"), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _sub = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly Ellipse _dot = new() { Width = 12, Height = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly WrapPanel _pills = new() { Margin = new Thickness(0, 2, 0, 2) };
    private readonly TextBlock _desc = new() { Opacity = 0.72, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 0, 8), FontSize = 12.5 };
    private readonly ContentControl _host = new() { Focusable = false };
    private readonly Border _empty = new()
    {
        Visibility = Visibility.Collapsed, Padding = new Thickness(18), CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1), Margin = new Thickness(0, 12, 0, 0), MaxWidth = 720,
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
    };
    private readonly Grid _root = new();
    private readonly Grid _right = new();
    /// <summary>
    /// Area content of the current site keyed by area key; it is cleared on a list reload and
    /// whenever a different site is loaded, because the content is built from that site's JSON.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _built = new();
    private readonly Dictionary<string, RadioButton> _pillByKey = new();
    /// <summary>
    /// _dirty starts true so the first ShowAsync loads the list; _busy is set around programmatic
    /// changes of the grid's selection so the SelectionChanged handler does not start a ShowSite of
    /// its own.
    /// </summary>
    private bool _dirty = true, _busy;
    /// <summary>
    /// Name of the loaded site as returned by the site view (not the requested name); null until a
    /// site is loaded and after a list reload.
    /// </summary>
    private string? _current;
    private string _tab = "overview";      // bevorzugter Unterreiter (bleibt bei Site-Wechsel erhalten)
    /// <summary>
    /// Key of the area currently in _host; the pill Checked handler compares against it so
    /// SelectTab is not re-entered when SelectTab itself checks the pill.
    /// </summary>
    private string? _shownKey;
    private string? _subWanted;            // Unterbereich aus „site|bereich:unterbereich" (z. B. wlan:rogue)
    /// <summary>
    /// Per area key, the callback registered by BuildSubArea that picks a sub-tab; a null argument
    /// keeps the checked sub-tab, or falls back to the first one.
    /// </summary>
    private readonly Dictionary<string, Action<string?>> _subSelect = new();
    /// <summary>
    /// Static counter appended to each sub-area's radio GroupName, so the sub pills of different or
    /// rebuilt sub-areas form separate exclusive groups.
    /// </summary>
    private static int _subSeq;

    private JsonNode? _site;
    /// <summary>
    /// Generation counter: every ShowSite increments it, and after its await a call only continues
    /// if no newer call has started meanwhile.
    /// </summary>
    private int _token;
    /// <summary>
    /// Header box for a gateway or console image; it stays collapsed until ShowGateway finds a
    /// bitmap.
    /// </summary>
    private readonly Border _gwBox = new() { Width = 170, Height = 64, Margin = new Thickness(0, 0, 14, 4), Padding = new Thickness(6), CornerRadius = new CornerRadius(6), Visibility = Visibility.Collapsed };

    public UniFiPage()
    {
        // The list columns are set up first; the right side uses five rows: header, pills,
        // divider, description and the star-sized content host.
        BuildList();
        _right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var listPanel = new DockPanel();
        DockPanel.SetDock(_tiles, Dock.Top);
        listPanel.Children.Add(_tiles);
        DockPanel.SetDock(_note, Dock.Top);
        listPanel.Children.Add(_note);

        // Three columns: the site list (380 px, at least 230), the splitter column, and the detail
        // view taking the rest.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380), MinWidth = 230 });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _right.Margin = new Thickness(8, 0, 0, 0);

        listPanel.Children.Add(_list);
        _root.Children.Add(listPanel);
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        _root.Children.Add(splitter);

        // rechts: Kopf · Bereichsreiter · Beschreibung · Inhalt
        var tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The scan dialog opens with false here, while the local-only note in BuildArea passes
        // true; nothing happens if UniFiStartup.Open is not set.
        tools.Children.Add(GfxUi.IconButton("\uE701", "UniFi-Scan", Lang.T("UniFi-Scan öffnen (lokal oder Cloud, Sites auswählen)"), async () => { if (UniFiStartup.Open != null) await UniFiStartup.Open(false); }));
        // The network plan is opened with the site's "site" field, while the systems list below is
        // opened with the site name in _current.
        tools.Children.Add(GfxUi.IconButton("\uE9D5", Lang.T("Netzwerkplan"), Lang.T("Netzwerkplan dieser Site"), () => { if (_current != null) Nav.Go("netplan", J.S(_site, "site")); }));
        tools.Children.Add(GfxUi.IconButton("\uE7F4", Lang.T("Systemdetails"), Lang.T("In der Systemliste öffnen"), () => { if (_current != null) Nav.Go("systems", _current); }));
        DockPanel.SetDock(tools, Dock.Right);
        var tl = new DockPanel();
        tl.Children.Add(tools);
        var icon = Icons.Glyph("\uE701", 20);
        icon.Opacity = .8; icon.Margin = new Thickness(0, 2, 10, 0); DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(_dot, Dock.Left);
        tl.Children.Add(icon); tl.Children.Add(_dot); tl.Children.Add(_title);
        var toolsRow = new ContentControl { Focusable = false, Margin = new Thickness(0, 0, 0, 6) };   // schmale Ansicht: in eigener Zeile
        var head = new DockPanel();
        DockPanel.SetDock(_gwBox, Dock.Left);
        head.Children.Add(_gwBox);
        var tlCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        tlCol.Children.Add(tl); tlCol.Children.Add(_sub);
        head.Children.Add(tlCol);
        _right.Children.Add(new StackPanel { Children = { PageFamily.Crumb("UniFi & WLAN"), head, toolsRow } });
        // die Symbolleiste bleibt am Knopf, bis die rechte Ansicht aufgrund ihrer Breite umbricht
        DeviceImages.Changed += () => Dispatcher.BeginInvoke((Action)ShowGateway);
        _right.SizeChanged += (_, e) =>
        {
            // Below 720 px of detail width the toolbar moves out of the title line into its own
            // row; the Parent checks make each move happen only once per crossing of that width.
            var narrow = e.NewSize.Width < 720;
            if (narrow && tools.Parent == tl) { tl.Children.Remove(tools); toolsRow.Content = tools; tools.HorizontalAlignment = HorizontalAlignment.Left; }
            else if (!narrow && tools.Parent == toolsRow) { toolsRow.Content = null; tl.Children.Insert(0, tools); }
        };
        // Each width change of the page sets the list column to 260 px below 1150 px of page width
        // and to 380 px otherwise, replacing any width set by dragging the splitter.
        SizeChanged += (_, e) => { if (e.WidthChanged) _root.ColumnDefinitions[0].Width = new GridLength(e.NewSize.Width < 1150 ? 260 : 380); };
        Grid.SetRow(_pills, 1);
        _right.Children.Add(_pills);
        var divider = new Border { Height = 1, Background = Theme.Line, Margin = new Thickness(0, 2, 0, 4) };
        Grid.SetRow(divider, 2);
        _right.Children.Add(divider);
        Grid.SetRow(_desc, 3);
        _right.Children.Add(_desc);
        Grid.SetRow(_host, 4);
        _right.Children.Add(_host);
        Grid.SetColumn(_right, 2);
        _root.Children.Add(_right);

        // Leerhinweis
        var emptyStack = new StackPanel();
        emptyStack.Children.Add(Icons.WithText("\uE701", Lang.T("Noch keine UniFi-Sites in diesem Scan"), 18, pad: 10, weight: FontWeights.SemiBold));
        emptyStack.Children.Add(new TextBlock
        {
            Text = Lang.T("UniFi-Konsolen werden lokal (UniFi OS bzw. Network Application, Konto mit Nur-Lesen-Rolle) oder über die UniFi-Cloud (Site Manager, API-Schlüssel) gelesen – ausschliesslich lesend. Danach stehen hier je Site Geräte, WLANs, Netze/VLANs, Firewall und Portweiterleitungen, Routing/VPN, RADIUS, Einstellungen, Clients und Ereignisse."),
            TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(0, 8, 0, 12),
        });
        var scanLink = new Button
        {
            Content = Icons.WithText("\uE701", Lang.T("UniFi-Scan starten …"), 14, opacity: .85),
            Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left,
        };
        scanLink.Click += async (_, _) => { if (UniFiStartup.Open != null) await UniFiStartup.Open(false); };
        emptyStack.Children.Add(scanLink);
        _empty.Child = emptyStack;

        var page = new Grid();
        page.Children.Add(_root);
        var holder = new StackPanel
        {
            Children = { Icons.Titled(Icons.For("UniFi & WLAN"), new TextBlock
            {
                Text = "UniFi & WLAN",
                Style = (Style)Application.Current.FindResource("PageTitle"),
            }) },
        };
        holder.Children.Add(_empty);
        // The holder with the page title and the empty hint follows _empty's visibility, so it
        // only covers the page when the scan has no sites; ShowAsync then also collapses _root.
        holder.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = _empty });
        page.Children.Add(holder);
        Content = page;
        _title.Text = "UniFi & WLAN";
        // Selecting the already shown site does nothing, and selections made while _busy is set
        // are ignored.
        _list.SelectionChanged += async (_, _) =>
        {
            if (_busy) return;
            if (_list.SelectedItem is UfRow r && r.Name != _current) await ShowSite(r.Name);
        };
        // The theme brushes of the empty hint are assigned when the control loads rather than at
        // construction.
        Loaded += (_, _) => { _empty.Background = Theme.Card; _empty.BorderBrush = Theme.Line; };
    }

    /// <summary>
    /// Configures the read-only, single-select site grid: a colour-dot column bound to the row's
    /// Color, followed by the text columns added through AddColumn.
    /// </summary>
    private void BuildList()
    {
        _list.AutoGenerateColumns = false;
        _list.IsReadOnly = true;
        _list.CanUserAddRows = false;
        _list.SelectionMode = DataGridSelectionMode.Single;
        _list.HeadersVisibility = DataGridHeadersVisibility.Column;
        _list.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        var dot = new FrameworkElementFactory(typeof(Ellipse));
        dot.SetValue(FrameworkElement.WidthProperty, 10.0);
        dot.SetValue(FrameworkElement.HeightProperty, 10.0);
        dot.SetBinding(Shape.FillProperty, new Binding("Color"));
        _list.Columns.Add(new DataGridTemplateColumn { Header = "", Width = 22, CellTemplate = new DataTemplate { VisualTree = dot } });
        // The K and H columns show CritText and HighText but sort by the numeric Crit and High
        // properties.
        AddColumn("Site", "Site", 120); AddColumn("K", "CritText", 30, sort: "Crit", fg: Theme.Crit); AddColumn("H", "HighText", 30, sort: "High", fg: Theme.High);
        // Devices reads "online/total", with a trailing * when the row reports unmapped devices;
        // Missing stays empty when the count is zero.
        AddColumn(Lang.T("Geräte"), "Devices", 70, tip: Lang.T("online / angezeigt")); AddColumn(Lang.T("Fehlend"), "Missing", 56, fg: Theme.High, tip: Lang.T("von der Konsole gemeldet, aber nicht gelesen (Grund im Überblick)"));
        AddColumn(Lang.T("Quelle"), "Source", 82);
        AddColumn(Lang.T("Konsole"), "Console", 150);
        AddColumn("Network", "Version", 90);
    }

    /// <summary>
    /// Makes the next ShowAsync reload the site list and discard the cached area content.
    /// </summary>
    public void Invalidate() => _dirty = true;

    /// <summary>
    /// Area suffixes for the smoke arguments; several of them are old names that ShowSite maps
    /// through OldAreas (for example "firewall" to "net:firewall").
    /// </summary>
    private static readonly string[] SmokeCats = ["devices", "wlans", "networks", "firewall", "routing", "radius", "clients", "wlan", "wlan:ssid", "wlan:radio", "wlan:chan", "wlan:clients", "wlan:rogue", "wlan:mesh", "wlan:events"];
    private static readonly string[] SmokeWlanCats = ["wlan", "wlan:ssid", "wlan:radio", "wlan:chan", "wlan:clients", "wlan:rogue", "wlan:mesh", "wlan:events"];

    /// <summary>
    /// Builds arguments in the "site|area" form that ShowAsync parses, from the server rows of kind
    /// "UniFi" sorted by name. With no such rows it yields only "smoke:empty". With sites A and B
    /// it yields 15 arguments for A, then B alone, then "B|wlans" and 8 WLAN arguments for B: 25 in
    /// all.
    /// </summary>
    public IEnumerable<object> SmokeArgs()
    {
        var ufs = AppState.ServerRows.Where((JsonNode r) => J.S(r, "kind") == "UniFi").Select((JsonNode r) => J.S(r, "name")).OrderBy((string n) => n).ToList();
        if (ufs.Count == 0) { yield return "smoke:empty"; yield break; }
        var first = ufs[0];
        foreach (var c in SmokeCats) yield return first + "|" + c;
        if (ufs.Count > 1)
        {
            // A bare site name keeps the preferred area in _tab, so this step shows a site switch
            // that stays on the previously selected area.
            yield return ufs[^1];                          // Sites wechseln: der Unterreiter bleibt erhalten
            yield return ufs[^1] + "|wlans";
            foreach (var c in SmokeWlanCats) yield return ufs[^1] + "|" + c;
        }
    }

    /// <summary>
    /// Reloads the list only while _dirty is set, then shows the site named in the argument, if
    /// there is one. Without an argument and without a pending reload nothing changes.
    /// </summary>
    public async Task ShowAsync(object arg)
    {
        if (_dirty)
        {
            // _dirty is cleared before the await and set again if the bridge call fails, so the
            // next ShowAsync tries again.
            _dirty = false;
            _built.Clear();
            var page = await AppState.TryCall("unifiPage");
            if (page == null) { _dirty = true; return; }
            _tiles.Children.Clear();
            foreach (var t in J.A(page, "tiles"))
                _tiles.Children.Add(GfxUi.Tile(J.S(t, "value"), J.S(t, "label"), J.S(t, "color")));
            _note.Text = J.S(page, "note");
            // Maps each bridge row to a grid row; for example online 3, devices 5 and unmapped 1
            // give "3/5*", and missing 0 gives an empty Missing cell.
            var rows = J.A(page, "rows").Select((JsonNode r) => new UfRow
            {
                Name = J.S(r, "name"), Site = J.S(r, "site"), Console = J.S(r, "console"), Source = J.S(r, "source"), Version = J.S(r, "version"),
                Devices = $"{J.I(r, "online")}/{J.I(r, "devices")}" + (J.I(r, "unmapped") > 0 ? "*" : ""),
                Missing = J.I(r, "missing") > 0 ? J.I(r, "missing").ToString() : "",
                Crit = J.I(r, "crit"), High = J.I(r, "high"), Color = Theme.Brush(J.S(r, "color")),
            }).ToList();
            // Replacing ItemsSource can raise SelectionChanged; _busy keeps that from loading a
            // site.
            _busy = true;
            _list.ItemsSource = rows;
            _busy = false;
            _empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _root.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            var keep = _current;
            // Clearing _current and _site forces ShowSite to fetch again, even for the same name,
            // since the scan data may have changed.
            _current = null; _site = null;
            // A site is picked automatically only when no site argument follows; otherwise the
            // argument below selects it.
            if (arg is null or "smoke:empty")
            {
                // The previously shown site is kept if it is still in the list; otherwise the
                // first row is used, and nothing is loaded for an empty list.
                var pick = keep != null && rows.Any((UfRow r) => r.Name == keep) ? keep : rows.FirstOrDefault()?.Name;
                if (pick != null) await ShowSite(pick);
            }
        }
        if (arg is string s && s.Length > 0 && s != "smoke:empty")
        {
            // Splits at the first '|' only: "Office|wlan:rogue" gives site "Office" and area
            // "wlan:rogue", and any further '|' stays in the area part.
            var p = s.Split('|', 2);
            await ShowSite(p[0], p.Length > 1 ? p[1] : null);
        }
        // For "smoke:empty" the summary only reports whether the empty hint is visible.
        if (arg is string e && e == "smoke:empty")
            LastSmoke = _empty.Visibility == Visibility.Visible ? Lang.T("leer: „UniFi-Scan starten …“") : Lang.T("Sites vorhanden");
    }

    /// <summary>Eine Site anzeigen, optional einen Bereich auswählen ("devices", "wlans", …).</summary>
    private async Task ShowSite(string name, string? tab = null)
    {
        // The generation is taken before anything else so that every later call invalidates this
        // one.
        var gen = ++_token;
        _subWanted = null;
        // Old area names are mapped first, so "wlans" becomes "wlan:ssid" and is then split into
        // area "wlan" and sub-tab "ssid".
        if (tab != null && OldAreas.TryGetValue(tab, out var old)) tab = old;
        if (tab != null)
        {
            var bar = tab.IndexOf(':');                    // "wlan:rogue": Hauptbereich:Unterbereich
            // bar > 0 means a leading colon is not treated as a separator and the whole string
            // stays the area name.
            if (bar > 0) { _subWanted = tab[(bar + 1)..]; tab = tab[..bar]; }
        }
        // The site is fetched only when the name differs case-insensitively from the loaded one or
        // nothing is loaded; otherwise only the area changes.
        if (!string.Equals(name, _current, StringComparison.OrdinalIgnoreCase) || _site == null)
        {
            _sub.Text = Lang.F("Lade {0} …", name);
            var site = await AppState.TryCall("unifiSiteView", new { name });
            // A newer ShowSite started during the await; this outdated result is dropped.
            if (gen != _token) return;
            // On a failed lookup the previous site stays loaded and only the subtitle shows the
            // message.
            if (site == null) { _sub.Text = Lang.F("UniFi-Site „{0}“ wurde nicht gefunden.", name); return; }
            _site = site; _built.Clear();
            // The returned name becomes _current, so later comparisons and the list sync use the
            // bridge's spelling.
            _current = J.S(site, "name");
            _title.Text = J.S(site, "site") + "   ·   " + J.S(site, "console");
            _sub.Text = J.S(site, "sub");
            _dot.Fill = Theme.Brush(J.S(site, "color"));
            ShowGateway();
            BuildPills();
            // Brings the grid selection in line with the loaded site, for example when it was
            // opened by argument; _busy keeps the handler from loading again.
            var mark = (_list.ItemsSource as IEnumerable<UfRow>)?.FirstOrDefault((UfRow r) => string.Equals(r.Name, _current, StringComparison.OrdinalIgnoreCase));
            if (mark != null && !ReferenceEquals(_list.SelectedItem, mark)) { _busy = true; _list.SelectedItem = mark; _list.ScrollIntoView(mark); _busy = false; }
        }
        // The requested area is resolved against the site's tabs; if it is missing or unknown, the
        // preferred area _tab is used, which SelectTab falls back from to the first tab.
        SelectTab(ResolveTab(tab) ?? _tab);
    }

    /// <summary>Kopfbild der Site: das erste Gateway- bzw. Konsolenmodell, für das ein Gerätebild vorliegt.</summary>
    private void ShowGateway()
    {
        _gwBox.Visibility = Visibility.Collapsed;
        _gwBox.Child = null;
        if (_site == null) return;
        var devs = J.A(_site, "gateways").Select((JsonNode g) => (Model: J.S(g, "model"), Name: J.S(g, "name"),
            Ip: J.S(g, "ip"), Fw: J.S(g, "version"))).ToList();
        if (J.S(_site, "consoleModel").Length > 0)
            devs.Add((J.S(_site, "consoleModel"), J.S(_site, "console"), "", ""));
        foreach (var (model, name, ip, fw) in devs.Where((c) => c.Model.Length > 0))
        {
            DeviceImageInfo? img = null;
            try { img = DeviceImages.Resolve(model, out _); } catch (Exception x) { Log.Write("Gerätebild: " + x.Message); }
            if ((img != null ? DeviceImages.Bitmap(img) : null) is not { } bmp) continue;
            _gwBox.Background = Theme.Card;
            _gwBox.Child = new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.Uniform };
            // The tooltip lists name and model, adds IP and firmware lines only when present, and
            // names the image source.
            _gwBox.ToolTip = Lang.F("{0}\n{1}{2}{3}\nBild: {4}", name, model, ip.Length > 0 ? "\nIP " + ip : "", fw.Length > 0 ? "\nFirmware " + fw : "", img!.Source);
            _gwBox.Visibility = Visibility.Visible;
            return;
        }
    }

    /// <summary>
    /// Matches a key or title exactly (case-insensitive) first, then any title containing the text;
    /// for example "fire" finds a tab titled "Netze &amp; Firewall". Returns null for blank input,
    /// when no site is loaded, or when nothing matches.
    /// </summary>
    private string? ResolveTab(string? t)
    {
        if (string.IsNullOrWhiteSpace(t) || _site == null) return null;
        var tabs = J.A(_site, "tabs").ToList();
        foreach (var m in tabs)
            if (string.Equals(J.S(m, "key"), t, StringComparison.OrdinalIgnoreCase)
                || string.Equals(J.S(m, "title"), t, StringComparison.OrdinalIgnoreCase)) return J.S(m, "key");
        foreach (var m in tabs)
            if (J.S(m, "title").Contains(t, StringComparison.OrdinalIgnoreCase)) return J.S(m, "key");
        return null;
    }

    /// <summary>Bereichsauswahl wie bei den übrigen Plattform-Seiten: Pillen mit Symbol, Zähler und Warnmarke; darunter die Beschreibung und der Inhalt.</summary>
    private void BuildPills()
    {
        // Pills are rebuilt per site from its "tabs" list, replacing those of the previous site.
        _pills.Children.Clear();
        _pillByKey.Clear();
        foreach (var t in J.A(_site, "tabs"))
        {
            var key = J.S(t, "key");
            var title = J.S(t, "title");
            // A count of -1 (field absent) shows no counter; a local-only tab shows the italic
            // "nur lokal" marker instead, dimmed to 0.6.
            var count = J.I(t, "count", -1);
            var warn = J.I(t, "warn");
            var localOnly = J.B(t, "localOnly");
            var icon = Areas.FirstOrDefault((a) => a.Key == key).Icon ?? "\uE8FD";
            var lbl = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Opacity = localOnly ? .6 : 1 };
            var ic = Icons.Glyph(icon, 13);
            ic.Margin = new Thickness(0, 1, 7, 0); ic.VerticalAlignment = VerticalAlignment.Center;
            lbl.Children.Add(ic);
            lbl.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
            if (localOnly)
                lbl.Children.Add(new TextBlock { Text = Lang.T("nur lokal"), Opacity = .75, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 11, FontStyle = FontStyles.Italic });
            else if (count >= 0)
                lbl.Children.Add(new TextBlock { Text = count.ToString(), Opacity = .6, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
            // Any tab with warn above zero gets a badge with that number.
            if (warn > 0)
                lbl.Children.Add(new Border
                {
                    Background = Theme.High, CornerRadius = new CornerRadius(8), Padding = new Thickness(5, 0, 5, 1),
                    Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = Lang.F("{0} kritische/hohe Befunde in diesem Bereich", warn),
                    Child = new TextBlock { Text = warn.ToString(), Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold },
                });
            var pill = new RadioButton
            {
                Content = lbl, GroupName = "ufArea", Template = PillTemplate(), Tag = key,
                Cursor = WinCursors.Hand,
                ToolTip = J.S(t, "desc"),
            };
            pill.Focusable = true;
            AutomationProperties.SetName(pill, title);
            // Checking a pill selects its area unless that area is already shown, which is the
            // case when SelectTab checked it itself; the repaint always runs.
            pill.Checked += (_, _) => { if (pill.Tag is string k && k != _shownKey) SelectTab(k); PaintPills(); };
            // The pill template has no triggers, so hover colours are repainted in code on each
            // enter and leave.
            pill.MouseEnter += (_, _) => PaintPills();
            pill.MouseLeave += (_, _) => PaintPills();
            _pillByKey[key] = pill;
            _pills.Children.Add(pill);
        }
        PaintPills();
    }

    /// <summary>
    /// Parsed once and cached in _pillTpl; Background, BorderBrush and Foreground are
    /// template-bound, which lets PaintPills and PaintSub set the colours directly.
    /// </summary>
    private static ControlTemplate PillTemplate() => _pillTpl ??= (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='RadioButton'>" +
        "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='15' Padding='12,5,13,6' Margin='0,0,6,6'>" +
        "<ContentPresenter TextElement.Foreground='{TemplateBinding Foreground}' VerticalAlignment='Center'/></Border></ControlTemplate>");
    private static ControlTemplate? _pillTpl;
    /// <summary>
    /// Checked pill: accent background and white text; hovered: accent at alpha 38 of 255 (about 15
    /// %) with an accent border; otherwise the card background with a line-coloured border.
    /// </summary>
    private void PaintPills()
    {
        foreach (var rb in _pillByKey.Values)
        {
            var on = rb.IsChecked == true;
            rb.Background = on ? Theme.Accent : rb.IsMouseOver ? Tint(Theme.Accent, 38) : Theme.Card;
            rb.BorderBrush = on || rb.IsMouseOver ? Theme.Accent : Theme.Line;
            rb.Foreground = on ? Brushes.White : Theme.Fore;
        }
    }

    /// <summary>Eingefrorene, teiltransparente Variante eines Pinsels.</summary>
    private static SolidColorBrush Tint(Brush b, byte alpha)
    {
        var c = (b as SolidColorBrush)?.Color ?? Color.FromRgb(0x34, 0x56, 0x6B);
        var tinted = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        tinted.Freeze();
        return tinted;
    }

    /// <summary>
    /// Adds a one-way bound text column with trimming; columns with a foreground brush are also
    /// drawn semibold and passed to Grids.ReadableWhenSelected. A tooltip becomes a header
    /// TextBlock, and sorting uses the binding path unless sort is given.
    /// </summary>
    private void AddColumn(string h, string p, double w, string? sort = null, Brush? fg = null, string? tip = null)
    {
        var st = new Style(typeof(TextBlock));
        st.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        st.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0)));
        if (fg != null) { st.Setters.Add(new Setter(TextBlock.ForegroundProperty, fg)); st.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold)); Grids.ReadableWhenSelected(st); }
        _list.Columns.Add(new DataGridTextColumn { Header = tip != null ? new TextBlock { Text = h, ToolTip = tip } : h, Binding = new Binding(p) { Mode = BindingMode.OneWay }, Width = w, SortMemberPath = sort ?? p, ElementStyle = st });
    }

    /// <summary>Einen Bereich der Site anzeigen; der Inhalt wird je Site einmal aufgebaut und danach wiederverwendet.</summary>
    private void SelectTab(string key)
    {
        if (_site == null) return;
        var t = J.A(_site, "tabs").FirstOrDefault((JsonNode x) => J.S(x, "key") == key)
            ?? J.A(_site, "tabs").FirstOrDefault();
        if (t == null) return;
        key = J.S(t, "key");
        // _shownKey is set before the pill is checked, so the Checked handler sees the key as
        // shown and does not call SelectTab again.
        _tab = key;
        _shownKey = key;
        if (_pillByKey.TryGetValue(key, out var pill) && pill.IsChecked != true) pill.IsChecked = true;
        _desc.Text = J.S(t, "desc");
        // The content is built once per site and area, so sub-tab choices and scroll positions
        // stay while switching areas.
        if (!_built.TryGetValue(key, out var content)) _built[key] = content = BuildArea(t);
        _host.Content = content;
        PaintPills();
        var secs = UiSection.ListFrom(t["sections"]);
        LastSmoke = $"{J.S(_site, "site")} · {J.S(t, "title")}: {(J.B(t, "localOnly") ? Lang.T("nur lokal (Hinweis + Knopf)") : Lang.F("{0} Abschnitt(e), {1} Zeilen", secs.Count, secs.Sum((UiSection s) => s.Rows.Count)))}";
        // Applies the wanted sub-tab, if any; right after a first build no sub pill is checked
        // yet, so null selects the first sub-tab. _subWanted is cleared so a later area switch
        // does not apply it again.
        if (_subSelect.TryGetValue(key, out var subSelect)) { subSelect(_subWanted); _subWanted = null; }
    }

    /// <summary>Mehrere Unterreiter (z. B. WLAN → WLANs · Funk · Ereignisse).
    /// Unterreiter mit <c>localOnly</c> sind nur mit einem lokalen Zugang lesbar – der Bereich zeigt
    /// dann ausschliesslich den Hinweistext und den «UniFi-Scan (lokal)»-Knopf.</summary>
    private FrameworkElement BuildArea(JsonNode t)
    {
        if (J.B(t, "localOnly"))
        {
            var noteBox = new Border
            {
                Padding = new Thickness(18), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Background = Theme.Card, BorderBrush = Theme.Line, MaxWidth = 720,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 0, 0),
            };
            var noteStack = new StackPanel();
            noteStack.Children.Add(Icons.WithText("\uE946", Lang.F("{0}: nur mit lokalem Zugang lesbar", J.S(t, "title")), 15, pad: 8, weight: FontWeights.SemiBold));
            // The note combines the site's "localOnlyText" with its "cloudNote", or a fixed text
            // when "cloudNote" is empty.
            noteStack.Children.Add(new TextBlock
            {
                Text = J.S(_site, "localOnlyText") + " " + (J.S(_site, "cloudNote").Length > 0 ? J.S(_site, "cloudNote") : Lang.T("Die Site wurde über die UniFi-Cloud gelesen – Geräteliste, Firmware, Status, WAN-/ISP-Werte und Sicherung sind vorhanden.")),
                TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(0, 8, 0, 12),
            });
            var scanLink = new Button
            {
                Content = Icons.WithText("\uE701", Lang.T("UniFi-Scan (lokal) starten …"), 14, opacity: .85),
                Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left,
            };
            scanLink.Click += async (_, _) => { if (UniFiStartup.Open != null) await UniFiStartup.Open(true); };
            noteStack.Children.Add(scanLink);
            noteBox.Child = noteStack;
            return noteBox;
        }
        if (J.A(t, "sub").Any()) return BuildSubArea(t);
        var secs = UiSection.ListFrom(t["sections"]);
        var scroll = SectionsView.BuildScroll(secs, 560);
        if (J.S(t, "key") != "devices") return scroll;
        // Geräteliste mit Gerätebildern darüber
        if (DeviceGallery(secs) is not { } gallery) return scroll;
        var pane = new DockPanel();
        DockPanel.SetDock(gallery, Dock.Top);
        pane.Children.Add(gallery);
        pane.Children.Add(scroll);
        return pane;
    }

    /// <summary>Gerätebild-Streifen, der sich neu aufbaut, sobald sich die Gerätebilder ändern.</summary>
    private static FrameworkElement? DeviceGallery(List<UiSection> secs)
    {
        var host = new ContentControl();
        void Render() => host.Content = DeviceGalleryContent(secs);
        Action changed = () => host.Dispatcher.BeginInvoke((Action)Render);
        host.Loaded += (_, _) => DeviceImages.Changed += changed;
        host.Unloaded += (_, _) => DeviceImages.Changed -= changed;
        Render();
        return host.Content != null ? host : null;
    }

    /// <summary>Je aufgetretenes Gerätemodell ein Bild (aus dem lokalen Ordner oder techspecs),
    /// darunter die Modelle ohne Bild und der Knopf «Gerätebilder laden».</summary>
    private static FrameworkElement? DeviceGalleryContent(List<UiSection> secs)
    {
        // Counts models case-insensitively from the column named "Modell" of every section; rows
        // shorter than that column and blank values are skipped. For example "U7" twice and "u7 "
        // once give one entry counted 3.
        var models = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in secs)
        {
            var i = s.IndexOf("Modell");
            if (i < 0) continue;
            foreach (var r in s.Rows)
            {
                var m = i < r.Length ? Convert.ToString(r[i]) : "";
                if (!string.IsNullOrWhiteSpace(m)) models[m.Trim()] = models.TryGetValue(m.Trim(), out var c) ? c + 1 : 1;
            }
        }
        if (models.Count == 0) return null;
        var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var missing = new List<string>();
        // The most frequent models come first and ties are ordered by name; a model without a
        // bitmap goes to the missing list instead of getting a tile.
        foreach (var (model, count) in models.OrderByDescending((KeyValuePair<string, int> x) => x.Value).ThenBy((KeyValuePair<string, int> x) => x.Key))
        {
            DeviceImageInfo? img = null;
            var url = "";
            try { img = DeviceImages.Resolve(model, out url); } catch (Exception x) { Log.Write("Gerätebild: " + x.Message); }
            if ((img != null ? DeviceImages.Bitmap(img) : null) is not { } bmp) { missing.Add(model); continue; }
            wrap.Children.Add(new StackPanel
            {
                Width = 170, Margin = new Thickness(0, 0, 10, 6),
                Children =
                {
                    new Border { Height = 70, Background = Theme.Card, CornerRadius = new CornerRadius(6), Padding = new Thickness(6),
                        Child = new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.Uniform } },
                    new TextBlock { Text = $"{count}× {model}", FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 3, 0, 0),
                        ToolTip = Lang.F("{0}\nQuelle: {1}", model, img!.Source) },
                },
            });
        }
        var box = new StackPanel();
        if (wrap.Children.Count > 0) box.Children.Add(wrap);
        var row = new WrapPanel { Margin = new Thickness(2, 0, 0, 8) };
        if (missing.Count > 0)
            row.Children.Add(new TextBlock
            {
                Text = Lang.F("Ohne Gerätebild: {0}{1}", string.Join(", ", missing.Take(10)), missing.Count > 10 ? " …" : ""),
                Opacity = .65, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            });
        var btn = new Button
        {
            Content = Icons.WithText("\uE896", Lang.T("Gerätebilder laden …"), 13, opacity: .85), Padding = new Thickness(10, 3, 10, 3),
            ToolTip = Lang.T("Frontbilder der Gateways, Access Points und Switches dieser Site von techspecs.ui.com laden (nur HTTPS-GET, keine Daten über Ihre Systeme)"),
        };
        // Each model that SwitchModels.FindFixed resolves becomes a switch target whose port plan
        // is expanded from its blocks, so First 1 and Count 8 give ports "1" to "8"; any other
        // model gets DeviceKeys.Primary as SKU with kind "unifi". Targets with an empty SKU are
        // dropped, and the window is owned by the window that contains the gallery.
        btn.Click += (_, _) => new DeviceImageFetchWindow(models.Keys
            .Select(m => SwitchModels.FindFixed(m) is { } f
                ? new DeviceTarget(f.Sku, f.Name, f.Blocks.Select(b => new SwitchModels.PlanBlock(b.Media, b.Rows,
                    Enumerable.Range(b.First, b.Count).Select(n => new SwitchModels.PlanPort(n.ToString(), b.Media, b.Poe)).ToList()))
                    .ToList(), "switch")
                : new DeviceTarget(DeviceKeys.Primary(m), m, new(), "unifi"))
            .Where(t => !string.IsNullOrEmpty(t.Sku)).ToList()) { Owner = Window.GetWindow(box) }.Show();
        row.Children.Add(btn);
        box.Children.Add(row);
        return box;
    }

    /// <summary>
    /// Builds sub pills, a description line and a content host for one area; sub-tab content is
    /// built once and cached in the local dictionary, and a selector is registered in _subSelect.
    /// </summary>
    private FrameworkElement BuildSubArea(JsonNode t)
    {
        var areaTitle = J.S(t, "title");
        var subs = J.A(t, "sub").ToList();
        var subBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        var subPills = new Dictionary<string, RadioButton>();
        var desc = new TextBlock { Opacity = .7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 6), FontSize = 12 };
        var host = new ContentControl { Focusable = false };
        var built = new Dictionary<string, FrameworkElement>();
        void PaintSub()
        {
            foreach (var p in subPills.Values)
            {
                var on = p.IsChecked == true;
                // Sub pills use lighter tints than the area pills: alpha 64 when checked, 26 on
                // hover, otherwise transparent, and the text colour stays unchanged.
                p.Background = on ? Tint(Theme.Accent, 64) : p.IsMouseOver ? Tint(Theme.Accent, 26) : Brushes.Transparent;
                p.BorderBrush = on || p.IsMouseOver ? Theme.Accent : Theme.Line;
                p.Foreground = Theme.Fore;
            }
        }
        // The static counter makes the group name unique even when the same area is built again
        // for another site.
        var scope = "ufSub" + J.S(t, "key") + (++_subSeq);
        foreach (var s in subs)
        {
            var k = J.S(s, "key");
            var pill = new RadioButton
            {
                Content = new TextBlock { Text = J.S(s, "title"), FontSize = 12.5 },
                GroupName = scope, Template = PillTemplate(), Tag = k, Focusable = true,
                Cursor = WinCursors.Hand, Padding = new Thickness(0),
                ToolTip = J.S(s, "desc"),
            };
            AutomationProperties.SetName(pill, areaTitle + ": " + J.S(s, "title"));
            pill.Checked += (_, _) => SelectSub(k);
            pill.MouseEnter += (_, _) => PaintSub();
            pill.MouseLeave += (_, _) => PaintSub();
            subPills[k] = pill;
            subBar.Children.Add(pill);
        }
        void SelectSub(string k)
        {
            // An unknown key falls back to the first sub-tab; with no sub-tabs nothing happens.
            var st = subs.FirstOrDefault((JsonNode x) => J.S(x, "key") == k) ?? subs.FirstOrDefault();
            if (st == null) return;
            k = J.S(st, "key");
            // If the pill is not checked yet, checking it raises Checked, which calls SelectSub
            // again with the pill already checked; returning here keeps the work from running
            // twice.
            if (subPills.TryGetValue(k, out var pill) && pill.IsChecked != true) { pill.IsChecked = true; return; }
            desc.Text = J.S(st, "desc");
            var secs = UiSection.ListFrom(st["sections"]);
            // The sub-tab's content is built on first selection and reused afterwards.
            if (!built.TryGetValue(k, out var content)) built[k] = content = SectionsView.BuildScroll(secs, 560);
            host.Content = content;
            PaintSub();
            // Besides section and row counts, the summary lists every section kind other than
            // "table" and "kv" as graphics.
            LastSmoke = Lang.F("{0} · {1} › {2}: {3} Abschnitt(e), {4} Zeilen{5}", J.S(_site, "site"), areaTitle,
                J.S(st, "title"), secs.Count, secs.Sum((UiSection x) => x.Rows.Count),
                secs.Any((UiSection x) => x.Kind != "table" && x.Kind != "kv") ? ", Grafik: " + string.Join("/", secs.Where((UiSection x) => x.Kind != "table" && x.Kind != "kv").Select((UiSection x) => x.Kind)) : "");
        }
        // Uses the wanted key, or else the key of the checked sub pill; if neither exists,
        // SelectSub's fallback chooses the first sub-tab.
        void SelectSubFrom(string? w)
        {
            SelectSub(w ?? (subPills.Values.FirstOrDefault((RadioButton p) => p.IsChecked == true)?.Tag as string)!);
        }
        // Registered under the area key, so SelectTab can pass a sub-tab to the most recently
        // built copy of this area.
        _subSelect[J.S(t, "key")] = SelectSubFrom;
        var pane = new DockPanel();
        DockPanel.SetDock(subBar, Dock.Top);
        DockPanel.SetDock(desc, Dock.Top);
        pane.Children.Add(subBar);
        pane.Children.Add(desc);
        pane.Children.Add(host);
        return pane;
    }

}
