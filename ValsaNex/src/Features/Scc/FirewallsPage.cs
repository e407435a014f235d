/*
 * Shows firewalls read by earlier scans: a list with metric tiles on the left and, on the right, a
 * detail pane for one device whose areas appear as pill-shaped tabs. ShowAsync reloads the list
 * from the "firewalls" call when the page is marked dirty, picks a device, and then follows an
 * optional jump code of the form "name|area|sub". ShowFirewall fetches one device with the
 * "firewall" call and uses a token so late answers are dropped. SelectTab builds each area view
 * once and keeps it in _built until the next load. SmokeArgs and SelectSubAsync drive self-test
 * runs whose results go to the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValsaNex.Core;
using ValsaNex.Features;
using ValsaNex.Features.Graph;

namespace ValsaNex.Features.Scc;
/// <summary>Firewalls: links die gelesenen Geräte, rechts je Firewall die Rubriken als Reiter.</summary>
[Page("firewalls", "Firewalls", "\uE83D", order: 230, Group = "Netzwerk")]
public sealed class FirewallsPage : UserControl, IPage, ISmokePage
{
    /// <summary>
    /// Rows are FwRow items built in ShowAsync; a user selection here leads to ShowFirewall.
    /// </summary>
    readonly DataGrid _list = new();
    readonly WrapPanel _tiles = new();   // Kennzahlen-Kacheln über der Liste
    readonly TextBlock _title = new() { Style = (Style)Application.Current.FindResource("PageTitle"), TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _sub = new() { Opacity = .7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    readonly Ellipse _dot = new() { Width = 12, Height = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly WrapPanel _pills = new() { Margin = new Thickness(0, 2, 0, 2) };
    readonly TextBlock _desc = new() { Opacity = .72, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 0, 8), FontSize = 12.5 };
    readonly ContentControl _host = new() { Focusable = false };
    /// <summary>
    /// Visible only when the list reload yields zero rows; ShowAsync then collapses _root, so the
    /// frame shows this hint instead of empty panes.
    /// </summary>
    readonly Border _empty = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(18), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                                     Margin = new Thickness(0, 12, 0, 0), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    readonly Grid _root = new();    // Liste (links) · Trenner · Detail (rechts) – den Trenner zieht man
    readonly Grid _right = new();   // Detailseite: Kopf, Reiterleiste, Linie, Beschreibung, Inhalt
    /// <summary>
    /// Cache of area views keyed by tab key. It is cleared on every list reload and on every device
    /// load, so a view never outlives the JSON it was built from.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> _built = new();
    /// <summary>
    /// Maps a tab key to its pill; PaintPills walks these values and SelectTab checks the pill for
    /// the shown key.
    /// </summary>
    readonly Dictionary<string, RadioButton> _pillByKey = new();
    /// <summary>
    /// _dirty starts true, so the first ShowAsync loads the list. _busy is true while the code
    /// itself sets ItemsSource or SelectedItem, so the SelectionChanged handler does not start a
    /// second load.
    /// </summary>
    bool _dirty = true, _busy;
    string? _current;             // Name der angezeigten Firewall
    /// <summary>
    /// Kept when switching devices: a device change without a requested area tries the same key
    /// again, and SelectTab falls back to the first tab if the new device lacks it.
    /// </summary>
    string _tab = "overview";     // aktuelle Rubrik
    JsonNode? _fw;                // Antwort zur angezeigten Firewall
    int _token;                   // erhöht sich je Ladeauftrag; verwirft überholte Antworten
    /// <summary>
    /// Static, so all instances share the template, which is parsed only once.
    /// </summary>
    static ControlTemplate? _pillTpl;
    /// <summary>
    /// Key of the area currently placed in _host. The Checked handler compares against it so that
    /// SelectTab checking a pill does not call SelectTab again.
    /// </summary>
    string? _shownKey;

    public FirewallsPage()
    {
        // Column 0 holds the list (360 wide, at least 220), column 1 is auto-sized for the
        // splitter, and column 2 takes the remaining width for the detail pane.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360), MinWidth = 220 });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        DockPanel.SetDock(_tiles, Dock.Top);
        // links: die Kacheln stehen über der Liste
        DockPanel left = new(); left.Children.Add(_tiles); BuildList(); left.Children.Add(_list);
        _root.Children.Add(left);
        GridSplitter split = new() { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
                                     Background = System.Windows.Media.Brushes.Transparent };
        Grid.SetColumn(split, 1); _root.Children.Add(split);
        _right.Margin = new Thickness(8, 0, 0, 0);
        // Four auto rows hold the head, pills, divider line and description; the fifth, star-sized
        // row gives _host the rest of the height.
        for (int i = 0; i < 4; i++) _right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        StackPanel head = new();
        head.Children.Add(PageFamily.Crumb("Firewalls"));
        // Kopf: Symbol, Ampel und Name, darunter die Kurzzeile
        // Aktions-Symbole rechts im Kopf: Spurensuche, Kette, Systemliste
        StackPanel tools = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // These buttons do nothing until a firewall has loaded, because _current stays null before
        // that.
        tools.Children.Add(GfxUi.IconButton("\uE721", Lang.T("Spurensuche"), Lang.T("Spurensuche für diese Firewall"), () =>
        { if (_current != null) Nav.Go("trace", _current); }));
        tools.Children.Add(GfxUi.IconButton("\uF22C", Lang.T("Kette"), Lang.T("Abhängigkeiten dieser Firewall (Kette)"), () =>
        { if (_current != null) Nav.Go("chain", _current); }));
        tools.Children.Add(GfxUi.IconButton("\uE7F4", Lang.T("Systemdetails"), Lang.T("In der Systemliste öffnen"), () =>
        { if (_current != null) Nav.Go("systems", _current); }));
        DockPanel.SetDock(tools, Dock.Right);
        DockPanel tl = new(); tl.Children.Add(tools);   // eigenes DockPanel (nicht verschieben: der Umschlag hängt dran)
        TextBlock icon = Icons.Glyph("\uE83D", 20); icon.Opacity = .8; icon.Margin = new Thickness(0, 2, 10, 0);
        DockPanel.SetDock(icon, Dock.Left); DockPanel.SetDock(_dot, Dock.Left);
        tl.Children.Add(icon); tl.Children.Add(_dot); tl.Children.Add(_title);
        ContentControl toolsRow = new() { Focusable = false, Margin = new Thickness(0, 0, 0, 6) };   // schmale Breite: Symbole rücken eine Zeile tiefer
        head.Children.Add(tl); head.Children.Add(_sub); head.Children.Add(toolsRow);
        _right.Children.Add(head);
        // Below 720 px the tools panel moves from the name row into toolsRow, and back above that
        // width. The Parent checks make each move happen once per crossing, since an element can
        // have only one parent. Reinserting at index 0 keeps _title as the last child, so the
        // DockPanel's last-child fill gives the name the remaining width.
        _right.SizeChanged += (_, e) =>
        {
            bool stacked = e.NewSize.Width < 720;
            if (stacked && tools.Parent == tl)         // die Symbole rücken unter den Namen
            { tl.Children.Remove(tools); toolsRow.Content = tools; tools.HorizontalAlignment = HorizontalAlignment.Left; }
            else if (!stacked && tools.Parent == toolsRow)
            { toolsRow.Content = null; tl.Children.Insert(0, tools); }
        };
        // Under 1150 px page width the list column drops to 250, otherwise 360; every width change
        // resets any width set by dragging the splitter.
        SizeChanged += (_, e) => {
            if (e.WidthChanged) _root.ColumnDefinitions[0].Width = new GridLength(e.NewSize.Width < 1150 ? 250 : 360);
        };
        Grid.SetRow(_pills, 1); _right.Children.Add(_pills);
        Border line = new() { Height = 1, Background = Theme.Line, Margin = new Thickness(0, 2, 0, 4) };
        Grid.SetRow(line, 2); _right.Children.Add(line);
        Grid.SetRow(_desc, 3); _right.Children.Add(_desc);
        Grid.SetRow(_host, 4); _right.Children.Add(_host);
        Grid.SetColumn(_right, 2);
        _root.Children.Add(_right);
        // Erststart ohne Firewalls: statt leerer Ansicht eine Freifläche mit Hinweis und den Scan-Schaltflächen
        StackPanel emptyBody = new();
        emptyBody.Children.Add(Icons.WithText("\uE83D", Lang.T("Noch keine Firewalls in diesem Scan"), 18, null, 10, FontWeights.SemiBold, .85));
        emptyBody.Children.Add(new TextBlock { Text = Lang.T("Cisco Secure Firewall (FTD) wird über Security Cloud Control bzw. das cloud-gelieferte FMC gelesen, Sophos Firewall (SFOS v19–v21) über ihre XML-API, pfSense CE / Netgate pfSense Plus aus der config.xml bzw. per SSH-Schlüssel – nur lesend. Danach stehen hier je Firewall Schnittstellen, Zonen, Routing, Zugriffsrichtlinie, Prefilter, NAT, Site-to-Site- und Remote-Access-VPN, Authentifizierung und Plattform-Einstellungen."), TextWrapping = TextWrapping.Wrap, Opacity = .8, Margin = new Thickness(0, 8, 0, 12) });
        Button cscBtn = new() { Content = Icons.WithText("\uE83D", Lang.T("Cisco-Scan starten …"), opacity: .85), Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left };
        // Each scan button awaits a static opener delegate only if one has been set; otherwise the
        // click has no effect.
        cscBtn.Click += async (_, _) => { if (SccStartup.Open != null) await SccStartup.Open(); };
        Button sfBtn = new() { Content = Icons.WithText("\uE83D", Lang.T("Sophos-Scan starten …"), opacity: .85), Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(10, 0, 0, 0) };
        sfBtn.Click += async (_, _) => { if (ValsaNex.Features.Sophos.SophosStartup.Open != null) await ValsaNex.Features.Sophos.SophosStartup.Open(); };
        Button pfBtn = new() { Content = Icons.WithText("\uE83D", Lang.T("pfSense / Netgate einlesen …"), opacity: .85), Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(10, 0, 0, 0) };
        pfBtn.Click += async (_, _) => { if (ValsaNex.Features.PfSense.PfSenseStartup.Open != null) await ValsaNex.Features.PfSense.PfSenseStartup.Open(); };
        WrapPanel ab = new() { Orientation = Orientation.Horizontal };
        ab.Children.Add(cscBtn); ab.Children.Add(sfBtn); ab.Children.Add(pfBtn);
        emptyBody.Children.Add(ab);
        _empty.Child = emptyBody;
        // _root and emptyStack share one grid cell. ShowAsync toggles _root and _empty in opposite
        // directions, so only one of them is visible at a time.
        Grid frame = new();
        frame.Children.Add(_root);           // Startansicht: Anweisung statt leerem Rahmen
        StackPanel emptyStack = new();
        emptyStack.Children.Add(Icons.Titled(Icons.For("Firewalls"), new TextBlock { Text = "Firewalls", Style = (Style)Application.Current.FindResource("PageTitle") }));
        emptyStack.Children.Add(_empty);
        // The title-and-hint stack follows _empty's Visibility through this binding, so it shows
        // and hides together with the hint.
        emptyStack.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = _empty });
        frame.Children.Add(emptyStack); Content = frame;
        _title.Text = "Firewalls";
        // Reacts only to user picks. It is skipped while _busy and when the row is already shown,
        // and it passes a null area so the current tab is kept.
        _list.SelectionChanged += async (_, _) => { if (!_busy && _list.SelectedItem is FwRow r && r.Name != _current) await ShowFirewall(r.Name, null); };
        // Theme brushes are applied once the control is loaded.
        Loaded += (_, _) => { _empty.Background = Theme.Card; _empty.BorderBrush = Theme.Line; };
    }

    void BuildList()
    {
        _list.AutoGenerateColumns = false;
        _list.IsReadOnly = true;
        _list.CanUserAddRows = false;
        _list.SelectionMode = DataGridSelectionMode.Single;
        _list.HeadersVisibility = DataGridHeadersVisibility.Column;
        _list.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        // Ampelpunkt je Zeile
        FrameworkElementFactory dot = new(typeof(Ellipse));
        dot.SetValue(WidthProperty, 10d);
        dot.SetValue(HeightProperty, 10d);
        dot.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Color"));
        _list.Columns.Add(new DataGridTemplateColumn { Header = "", Width = 22, CellTemplate = new DataTemplate { VisualTree = dot } });
        // Herstellerzeichen
        FrameworkElementFactory brand = new(typeof(ContentPresenter));
        // The vendor string is turned into a brand element by the converter. SortMemberPath gives
        // this template column a sort key, because a template column has none of its own.
        brand.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Vendor")
        { Mode = System.Windows.Data.BindingMode.OneWay, Converter = BrandElementConverter.Instance });
        _list.Columns.Add(new DataGridTemplateColumn { Header = "", Width = 24, CellTemplate = new DataTemplate { VisualTree = brand }, SortMemberPath = "Vendor" });
        AddColumn("Firewall", "Name", 132);
        // K and H display text but sort on the numeric Crit and High fields, so 10 sorts after 9
        // rather than before it.
        AddColumn("K", "CritText", 34, "Crit", Theme.Crit);
        AddColumn("H", "HighText", 34, "High", Theme.High);
        AddColumn("Version", "Version", 72);
        AddColumn("Regeln", "Rules", 62);
        AddColumn("HA", "Ha", 150);
        AddColumn(Lang.T("Modell"), "Model", 210);
    }

    /// <summary>
    /// Adds a read-only, one-way text column with ellipsis trimming. When fg is given, the text is
    /// semibold in that brush, and Grids.ReadableWhenSelected is applied to the same style. The
    /// sort key defaults to the bound path.
    /// </summary>
    void AddColumn(string header, string path, double width, string? sort = null, Brush? fg = null)
    {
        Style st = new(typeof(TextBlock));
        st.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        st.Setters.Add(new Setter(MarginProperty, new Thickness(3, 0, 3, 0)));
        if (fg != null)
        {
            st.Setters.Add(new Setter(TextBlock.ForegroundProperty, fg));
            st.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            Grids.ReadableWhenSelected(st);
        }
        _list.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.OneWay },
            Width = width,
            SortMemberPath = sort ?? path,
            ElementStyle = st
        });
    }

    /// <summary>
    /// Only sets the flag; the reload happens on the next ShowAsync.
    /// </summary>
    public void Invalidate() => _dirty = true;

    /// <summary>Selbsttest: je Rubrik eines Geräts ein Aufruf, dazu Regeln, Regelgrafik, Regeltest, Objekte und ein Gerätewechsel.</summary>
    public IEnumerable<object> SmokeArgs()
    {
        // Names of all rows of kind "Firewall", sorted. With none, the self-test yields nothing
        // for this page.
        List<string> fws = AppState.ServerRows.Where(r => J.S(r, "kind", "") == "Firewall").Select(r => J.S(r, "name", "")).OrderBy(n => n).ToList();
        if (fws.Count == 0) yield break;
        // VALSANEX_SMOKE_FW selects the device only if that name exists; otherwise the
        // alphabetically last firewall is used.
        string fwPick = Environment.GetEnvironmentVariable("VALSANEX_SMOKE_FW") is { Length: > 0 } want && fws.Contains(want)
            ? want : fws[^1];
        string? fwArgs = Environment.GetEnvironmentVariable("VALSANEX_SMOKE_FW_ARGS");
        // A semicolon list restricts the run to the given codes. For example, "nat;fw2@access"
        // yields "pick|nat" and "fw2|access". Each yielded string reaches ShowAsync as a jump
        // code.
        if (fwArgs is { Length: > 0 })
        {
            // nur diese Rubriken; mit „@“ steht das Gerät mit im Argument
            foreach (string fwArg in fwArgs.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                yield return fwArg.Contains('@') ? fwArg.Replace('@', '|') : $"{fwPick}|{fwArg}";
            yield break;
        }
        // ohne Vorgabe: die Rubriken am gewählten Gerät
        foreach (string area in new[] { "policies", "interfaces", "routing", "access", "nat", "vpn", "identity" })
            yield return $"{fwPick}|{area}";
        // Sonderfälle: Regeln, Regelgrafik, Regeltest, Objekte
        foreach (string extra in new[] { "regeln|a:0", "graph|smoke", "graph|matrix", "test|smoke", "objekt|smoke" })
            yield return $"{fwPick}|{extra}";
        // One graph focus request per focus kind, e.g. "pick|graph|fokus:zone:auto", which
        // SelectSubAsync passes to FocusLinkAsync.
        foreach (string f in new[] { "zone", "rule", "edge", "cell", "object", "nested" })
            yield return $"{fwPick}|graph|fokus:{f}:auto";   // je Fokusart einmal
        // Gerätewechsel: zum ersten Gerät
        if (fws.Count > 1) yield return fws[0];
    }

    public async Task ShowAsync(object? arg)
    {
        // Reload path. _dirty is cleared before the await and set again if the call returns null,
        // so a failed fetch is retried on the next ShowAsync.
        if (_dirty)
        {
            _dirty = false;
            _built.Clear();
            JsonNode? d = await AppState.TryCall("firewalls");
            if (d == null) { _dirty = true; return; }
            _tiles.Children.Clear();
            foreach (JsonNode t in J.A(d, "tiles")) _tiles.Children.Add(GfxUi.Tile(J.S(t, "value", ""), J.S(t, "label", ""), J.S(t, "color", "")));
            // Vendor defaults to "Cisco". HA reads, for example, "pair1 (active)" from ha "pair1"
            // and haState "active". Colour is Crit when crit > 0, else High when high > 0, else Ok
            // when health is "green" or missing, and Med for any other health value.
            List<FwRow> rows = J.A(d, "rows").Select(r => new FwRow
            {
                Name = J.S(r, "name", ""), Model = J.S(r, "model", ""), Vendor = J.S(r, "vendor", "").Length > 0 ? J.S(r, "vendor", "") : "Cisco",
                Version = J.S(r, "version", ""),
                Crit = J.I(r, "crit", 0),
                High = J.I(r, "high", 0),
                Rules = J.I(r, "rules", 0),
                Ha = J.S(r, "ha", "").Length > 0 ? J.S(r, "ha", "") + " (" + J.S(r, "haState", "") + ")" : Lang.T("Einzelgerät"),
                Color = J.I(r, "crit", 0) > 0 ? Theme.Crit : J.I(r, "high", 0) > 0 ? Theme.High : J.S(r, "health", "") is "green" or "" ? Theme.Ok : Theme.Med
            }).ToList();
            // Setting ItemsSource can raise SelectionChanged; _busy keeps that from loading a
            // device.
            _busy = true;
            _list.ItemsSource = rows;
            _busy = false;
            _empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _root.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // _current and _fw are cleared, so ShowFirewall reloads even the same name and picks
            // up fresh data.
            string? keep = _current;
            _current = null;
            _fw = null;
            // Only without an argument. With a jump code, the code below chooses the device, so no
            // default pick is loaded first.
            if (arg == null)
            {
                // die bisherige Auswahl behalten, sonst die erste Firewall
                string? pick = keep != null && rows.Any(r => r.Name == keep) ? keep : rows.FirstOrDefault()?.Name;
                if (pick != null) await ShowFirewall(pick, null);
            }
        }
        // Sprungziel „Firewall|Rubrik|Zeile“
        if (arg is string code && code.Length > 0)
        {
            // At most three parts, so sub may itself contain '|'. For example, "fw1|regeln|p:12"
            // gives name fw1, area regeln and sub p:12.
            string[] parts = code.Split('|', 3); string name = parts[0]; string? area = parts.Length > 1 ? parts[1] : null;
            string? sub = parts.Length > 2 ? parts[2] : null;
            // Rule aliases are routed by the sub's prefix: "p:" goes to prefilter, "n:" to nat,
            // and anything else, including a missing sub, to access.
            if (area is "regeln" or "regel" or "rule") area = sub?.StartsWith("p:") == true ? "prefilter" : sub?.StartsWith("n:") == true ? "nat" : "access";
            else if (area is "objekt" or "object") area = "objects";
            else if (area is "grafik" or "regelgrafik") area = "graph";
            await ShowFirewall(name, area);
            // Passes _tab, the key actually shown after ResolveTab and its fallbacks, which can
            // differ from the requested area.
            if (sub != null) await SelectSubAsync(_tab, sub);   // bis in die Zeile darunter
        }
    }

    /// <summary>Einen Zeilenwunsch an die gewählte Rubrik weitergeben (Element anwählen und hinblättern).</summary>
    async Task SelectSubAsync(string tab, string sub)
    {
        // Works only on a built area; ShowFirewall has just built the shown one through SelectTab.
        if (!_built.TryGetValue(tab, out FrameworkElement? host)) return;
        // die Ansicht kann in einem ScrollViewer liegen – dann ist sie selbst das Ziel
        FrameworkElement? view = host is ScrollViewer sv ? sv.Content as FrameworkElement : null;
        // Rule list, flow and object views are the real targets even when wrapped in a
        // ScrollViewer.
        if (view is FwRuleListView or FwFlowView or FwObjectsView) host = view;
        if (host is FwRuleListView lv)
        {
            // warten, bis das Regeldetail einen neuen Stand meldet (höchstens 5 s)
            string lvBefore = FwRuleDetail.LastSmoke;
            lv.Select(sub);
            for (int wait = 0; wait < 50 && FwRuleDetail.LastSmoke == lvBefore; wait++) await Task.Delay(100);
            // A sub containing "+gruppen" also appends the rule list's own LastSmoke.
            Log.Write("Selbsttest Regeldetail: " + FwRuleDetail.LastSmoke + (sub.Contains("+gruppen", StringComparison.OrdinalIgnoreCase) ? " · " + FwRuleListView.LastSmoke : ""));
        }
        else if (host is FwObjectsView ov) { await ov.SelectAsync(sub); if (sub == "smoke") await SmokeFirstObject(ov); }
        else if (host is FwFlowView fv)
        {
            // "smoke" and "matrix" run the flow view's self-test, a "fokus:" prefix requests a
            // focus link, and any other sub is treated as a rule key to select.
            switch (sub)
            {
                case "smoke" or "matrix": await fv.SmokeAsync(sub); Log.Write("Selbsttest Regelgrafik: " + FwFlowView.LastSmoke); break;
                default: if (sub.StartsWith("fokus:", StringComparison.OrdinalIgnoreCase)) { await fv.FocusLinkAsync(sub); Log.Write("Selbsttest Regelgrafik " + sub + ": " + FwFlowView.LastSmoke); }
                         else fv.SelectRule(sub); break;
            }
        }
        else if (host is FwTesterView tv)
        {
            if (sub == "smoke") { var (s, d, p, po) = SmokeTest(); tv.Prefill(s, d, p, po); }
            else { Match m = Regex.Match(sub, @"^([^>]*)>([^:]*)(?::(\w+)(?:/(\d+))?)?$");
                   if (m.Success) tv.Prefill(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value); }
            // The test runs in every case, prefilled or not.
            await tv.RunAsync();
            if (sub == "smoke") Log.Write("Selbsttest Regeltest: " + FwTesterView.LastSmoke);
        }
    }

    /// <summary>
    /// Waits 50 ms, then logs the static FwObjectsView.LastSmoke.
    /// </summary>
    static async Task SmokeFirstObject(FwObjectsView ov)
    {
        await Task.Delay(50);
        Log.Write("Selbsttest Objekte: " + FwObjectsView.LastSmoke);
    }

    /// <summary>Nur Selbsttest: ein Adresspaar aus den Netzen der Schnittstellen ableiten
    /// (erstes und letztes Netz, jeweils ein paar Hosts höher), dazu TCP/443.</summary>
    (string, string, string, string) SmokeTest()
    {
        // Both addresses stay empty when there is no interfaces tab or no matching network.
        string src = "", dst = "";
        foreach (JsonNode t in J.A(_fw, "tabs"))
        {
            if (J.S(t, "key", "") != "interfaces") continue;
            foreach (JsonNode sec in J.A(t, "sections"))
            {
                UiSection s = UiSection.From(sec);
                // Column indexes are found by header; without an IP column the section is skipped,
                // and without a Zone column the zone filter is dropped.
                int ip = s.IndexOf("IP");
                int zo = s.IndexOf("Zone");
                if (ip < 0) continue;
                // nur Schnittstellen mit Zone (falls die Spalte da ist) und einer Adresse mit Präfix
                List<string> nets = s.Rows.Where(r => zo < 0 || UiSection.CellText(r[zo]).Length > 0)
                    .Select(r => Convert.ToString(UiSection.CellText(r[ip])) ?? "")
                    .Where(x => Regex.IsMatch(x ?? "", @"^\d+\.\d+\.\d+\.\d+/\d+$")).ToList();
                if (nets.Count > 0)
                {
                    string[] oct = nets[0].Split('/')[0].Split('.');
                    src = $"{oct[0]}.{oct[1]}.{oct[2]}.{Math.Min(250, int.Parse(oct[3]) + 7)}";
                }
                if (nets.Count > 1)
                {
                    string[] oct = nets[^1].Split('/')[0].Split('.');
                    dst = $"{oct[0]}.{oct[1]}.{oct[2]}.{Math.Min(250, int.Parse(oct[3]) + 9)}";
                }
            }
        }
        // Protocol and port are fixed at TCP/443.
        return (src, dst, "TCP", "443");
    }

    /// <summary>Eine Firewall laden (falls nicht schon angezeigt) und die gewünschte Rubrik zeigen.</summary>
    async Task ShowFirewall(string name, string? tab)
    {
        // The token is incremented before any await; a later call increments it again, so this
        // call's answer is discarded at the check below.
        int my = ++_token;
        // Fetches only when the name differs (case-insensitive) or no data is held; otherwise it
        // just switches the tab.
        if (!string.Equals(name, _current, StringComparison.OrdinalIgnoreCase) || _fw == null)
        {
            _sub.Text = Lang.F("Lade {0} …", name);
            JsonNode? j = await AppState.TryCall("firewall", new { name });
            if (my != _token) return;                    // von einem neueren Wahlvorgang überholt
            // On a failed fetch only the subtitle changes; the previously shown device and its
            // views stay in place.
            if (j == null) { _sub.Text = Lang.F("Firewall „{0}“ wurde nicht gefunden.", name); return; }
            _fw = j;
            // The new JSON invalidates every cached area view of the previous device.
            _built.Clear();
            // _current comes from the response, so it may differ in case from the requested name.
            _current = J.S(j, "name", "");
            _title.Text = _current;
            _sub.Text = J.S(j, "sub", "");
            _dot.Fill = Theme.Brush(J.S(j, "color", ""));
            BuildPills();
            // Syncs the list to the loaded device; _busy keeps the resulting SelectionChanged from
            // calling ShowFirewall again.
            FwRow? one = (_list.ItemsSource as IEnumerable<FwRow>)?.FirstOrDefault(r => string.Equals(r.Name, _current, StringComparison.OrdinalIgnoreCase));
            if (one != null && _list.SelectedItem != one)
            {
                _busy = true;
                _list.SelectedItem = one; _list.ScrollIntoView(one);
                _busy = false;
            }
        }
        // A null or unknown area keeps the previous _tab.
        SelectTab(ResolveTab(tab) ?? _tab);
    }

    /// <summary>
    /// Resolution order: exact key or title (case-insensitive), then the "interface" or
    /// "interfaces…" alias, then a partial title match. For example, "rout" finds title "Routing".
    /// The alias returns "interfaces" even if the device lacks it; SelectTab then falls back to the
    /// first tab.
    /// </summary>
    string? ResolveTab(string? t)
    {
        if (string.IsNullOrWhiteSpace(t) || _fw == null) return null;
        var rubs = J.A(_fw, "tabs").ToList();
        foreach (var x in rubs) if (string.Equals(J.S(x, "key", ""), t, StringComparison.OrdinalIgnoreCase) || string.Equals(J.S(x, "title", ""), t, StringComparison.OrdinalIgnoreCase))
                return J.S(x, "key", "");
        if (t.Equals("interface", StringComparison.OrdinalIgnoreCase) || t.StartsWith("interfaces", StringComparison.OrdinalIgnoreCase)) return "interfaces";
        foreach (var x in rubs) if (J.S(x, "title", "").Contains(t, StringComparison.OrdinalIgnoreCase)) return J.S(x, "key", "");            // Teilname
        return null;
    }

    void BuildPills()
    {
        _pills.Children.Clear();
        _pillByKey.Clear();
        // One pill per tab in the device's response, in that order.
        foreach (JsonNode t in J.A(_fw, "tabs"))
        {
            string key = J.S(t, "key", ""), title = J.S(t, "title", "");
            // A missing count defaults to -1, which hides the number; a warn above 0 adds an
            // orange badge.
            long cnt = J.I(t, "count", -1), warn = J.I(t, "warn", 0);
            // A key not found in Areas yields a default tuple with a null Icon, so the fallback
            // glyph is used.
            string icon = Areas.FirstOrDefault(a => a.Key == key).Icon ?? "\uE8FD";
            StackPanel inner = new() { Orientation = Orientation.Horizontal };
            TextBlock g = Icons.Glyph(icon, 13);
            g.Margin = new Thickness(0, 1, 7, 0); g.VerticalAlignment = VerticalAlignment.Center;
            inner.Children.Add(g);
            inner.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
            if (cnt >= 0) inner.Children.Add(new TextBlock { Text = cnt.ToString(), Opacity = .6, Margin = new Thickness(6, 0, 0, 0),
                                                   VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
            if (warn > 0)
            {
                Border w = new()
                {
                    Background = Theme.High, CornerRadius = new CornerRadius(8), Padding = new Thickness(5, 0, 5, 1),
                    Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = Lang.F("{0} kritische/hohe Befunde in diesem Bereich", warn),
                    Child = new TextBlock { Text = warn.ToString(), Foreground = System.Windows.Media.Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold }
                };
                inner.Children.Add(w);
            }
            // All pills share the group "fwArea", so checking one unchecks the others.
            RadioButton pill = new()
            {
                Content = inner, GroupName = "fwArea", Template = PillTemplate(), Tag = key,
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = J.S(t, "desc", "")
            };
            pill.Focusable = true;   // Tabulator-Folge je Rubrik
            AutomationProperties.SetName(pill, title);
            // SelectTab runs only for a key not already shown, which stops re-entry when SelectTab
            // itself checks the pill. Repainting follows every check and every hover change, since
            // the template has no triggers.
            pill.Checked += (_, _) => { if (pill.Tag is string k && k != _shownKey) SelectTab(k); PaintPills(); };
            pill.MouseEnter += (_, _) => PaintPills();
            pill.MouseLeave += (_, _) => PaintPills();
            _pillByKey[key] = pill;
            _pills.Children.Add(pill);
        }
        PaintPills();
    }

    /// <summary>
    /// The template binds Background, BorderBrush and Foreground, so the brushes set by PaintPills
    /// are what the pill shows.
    /// </summary>
    static ControlTemplate PillTemplate() => _pillTpl ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='RadioButton'>" +
        "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1'" +
        " CornerRadius='15' Padding='12,5,13,6' Margin='0,0,6,6'><ContentPresenter TextElement.Foreground='{TemplateBinding Foreground}'" +
        " VerticalAlignment='Center'/></Border></ControlTemplate>");

    /// <summary>Reiter nach Zustand färben: gewählt, unter der Maus, normal.</summary>
    void PaintPills()
    {
        // Checked pills get accent fill with white text. Hovered pills get the accent at alpha 38
        // with an accent border. All others use the card background and line border.
        foreach (RadioButton p in _pillByKey.Values)
        {
            bool on = p.IsChecked == true;
            p.Background = on ? Theme.Accent : p.IsMouseOver ? Tint(Theme.Accent, 38) : Theme.Card;
            p.BorderBrush = on ? Theme.Accent : p.IsMouseOver ? Theme.Accent : Theme.Line;
            p.Foreground = on ? System.Windows.Media.Brushes.White : Theme.Fore;
        }
    }

    /// <summary>
    /// Copies the brush's RGB with the new alpha and freezes the result. A brush that is not a
    /// solid colour uses the fixed fallback colour.
    /// </summary>
    static SolidColorBrush Tint(Brush b, byte alpha)
    {
        Color c = b is SolidColorBrush sb ? sb.Color : Color.FromRgb(52, 86, 107);   // Ersatzfarbe, wenn kein Vollfarbpinsel
        SolidColorBrush tb = new(Color.FromArgb(alpha, c.R, c.G, c.B));
        tb.Freeze();
        return tb;
    }

    void SelectTab(string key)
    {
        // Does nothing until a device has loaded; an unknown key falls back to the first tab, and
        // a device with no tabs shows nothing new.
        if (_fw == null) return;
        JsonNode? tab = J.A(_fw, "tabs").FirstOrDefault(x => J.S(x, "key", "") == key) ?? J.A(_fw, "tabs").FirstOrDefault();
        if (tab == null) return;
        // key is replaced by the tab's actual key so _tab, _shownKey and the pill lookup agree
        // after a fallback.
        key = J.S(tab, "key", ""); _tab = key; _shownKey = key;
        // Checking the pill raises Checked. _shownKey is already set, so the handler only
        // repaints.
        if (_pillByKey.TryGetValue(key, out RadioButton? p) && p.IsChecked != true) p.IsChecked = true;
        _desc.Text = J.S(tab, "desc", "");
        // einmal gebaute Rubriken bleiben bis zum nächsten Laden erhalten
        if (!_built.TryGetValue(key, out FrameworkElement? view)) _built[key] = view = BuildArea(key, tab);
        _host.Content = view;
        PaintPills();
    }

    FrameworkElement BuildArea(string key, JsonNode t)
    {
        // Captures the device name at build time; the cache is cleared on every device load, so it
        // stays matched to the view.
        string? fw = _current;
        // Cross-links switch to the target tab and forward the selection; the returned task is not
        // awaited.
        Action<string> toObject = id => { SelectTab("objects"); _ = SelectSubAsync("objects", id); };
        // Rule keys are routed by prefix the same way as jump codes: "p:" to prefilter, "n:" to
        // nat, else access.
        Action<string> toRule = k => { string g = k.StartsWith("p:") ? "prefilter" : k.StartsWith("n:") ? "nat" : "access"; SelectTab(g); _ = SelectSubAsync(g, k); };
        // Regelliste nur, wenn eine Rubrik Zeilen mit Schlüsselspalte hat
        bool hasRules = UiSection.ListFrom(t["sections"]).Any(s => s.IndexOf("_Key") >= 0 && s.Rows.Count > 0);
        // access, prefilter and nat without rules fall through to the generic sections view, as
        // does every key not listed here.
        switch (key)
        {
            case "access" or "prefilter" or "nat" when hasRules:
                return FwUi.MinHeightHost(new FwRuleListView(fw, t, toObject, toRule), 480);
            case "graph":
                return FwUi.MinHeightHost(new FwFlowView(fw, toObject, toRule), 560);
            case "test":
                return new FwTesterView(fw, toObject, toRule);
            case "objects":
            {
                FwObjectsView ov = new(fw);
                // Loaded is raised each time the cached view enters the visual tree, so LoadAsync
                // runs again on every return to this tab.
                ov.Loaded += async (_, _) => await ov.LoadAsync();
                return FwUi.MinHeightHost(ov, 480);
            }
        }
        return ValsaNex.Core.SectionsView.BuildScroll(ValsaNex.Core.UiSection.ListFrom(t["sections"]), 560);
    }

    /// <summary>
    /// Key, title and glyph per area. This page reads only the icons, in BuildPills; the titles it
    /// shows come from the response.
    /// </summary>
    public static readonly (string Key, string Title, string Icon)[] Areas =
    {
        ("overview", "Überblick", "\uE80F"),
        ("policies", "Richtlinien", "\uE8A5"),
        ("interfaces", "Schnittstellen", "\uE839"),
        ("zones", "Zonen", "\uE80A"),
        ("routing", "Routing", "\uE81E"),
        ("access", "Zugriffsrichtlinie", "\uE72E"),
        ("prefilter", "Prefilter", "\uE71C"),
        ("nat", "NAT", "\uE8AB"),
        ("graph", "Regelgrafik", "\uE9D5"),
        ("sophos", "Sophos", "\uE83D"),
        ("pfsense", "pfSense", "\uE83D"),
        ("test", "Was ist erlaubt?", "\uE9D5"),
        ("objects", "Objekte", "\uE8FD"),
        ("vpn", "VPN", "\uE705"),
        ("identity", "Identität", "\uE77B"),
        ("platform", "Plattform", "\uE713"),
        ("findings", "Befunde", "\uE7BA"),
        ("raw", "Rohdaten", "\uE943")
    };
}
