/*
 * Lets the user pick a device or system and draws its dependency chain as a graph, with a details
 * panel, breadcrumbs and a connection table. ShowAsync decides between the device list and Load.
 * EnsureEntities fetches the "chainPick" rows once and caches them until Invalidate marks them
 * dirty. Load sends the target, the checked layer keys and the depth to the "chain" call and
 * ignores replies overtaken by a newer Load via _token. It then fills the graph, path card,
 * legend, inspector and table. _current and the _history stack are shared by the back button, the
 * breadcrumbs and the layer and depth controls, which all reload through Load.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Analysis;

namespace ValsaNex.Features.Graph;

/// Explorer-Modell: zuerst ein Gerätelistenplan zur Auswahl, dann die Kette als Karte –
/// oben Wird-genutzt-von (Dienste, FileServer, IIS-Seiten, Tasks …), mittig die Auswahl,
/// darunter was sie braucht (Server, Netz, Storage, Physisch). Klick zeigt Details,
/// Doppelklick baut die Kette ab dort neu auf, die Brotkrumen führen zurück.
[Page("chain", "Abhängigkeiten: Kette eines Systems", "\uE71B", 411, Group = "Auswerten", Parent = "deps")]
public sealed class ChainPage : UserControl, IPage, ISmokePage
{
    readonly QueryBox _query = new("chainPick", Lang.T("Gerät/System: Name, IP oder MAC …")) { Width = 340, Margin = new Thickness(0, 0, 6, 0) };
    readonly ComboBox _depth = new() { Width = 60, Margin = new Thickness(0, 0, 12, 0), ToolTip = Lang.T("Wie viele Stufen weiterer Abhängigkeiten (Server der Server …)") };
    /// <summary>
    /// Keyed by the Key of each entry in Layers. Load sends the keys of the checked boxes, and the
    /// path card looks up "Physisch" directly, so that key must stay in Layers.
    /// </summary>
    readonly Dictionary<string, CheckBox> _layers = [];
    readonly Button _back;
    readonly GraphCanvas _graph = new();
    readonly TextBlock _title = new() { Style = (Style)Application.Current.FindResource("PageTitle"), TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _sum = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
    readonly WrapPanel _crumbs = new() { Margin = new Thickness(0, 0, 0, 4) };
    readonly ContentControl _path = new();
    readonly WrapPanel _legend = new() { Margin = new Thickness(0, 0, 0, 4) };
    readonly ContentControl _main = new();
    readonly Border _graphBox;
    readonly TextBlock _selTitle = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _selTyp = new() { Opacity = 0.7 };
    readonly TextBlock _selTip = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.85, Margin = new Thickness(0, 4, 0, 6) };
    readonly WrapPanel _selActions = new();
    readonly ContentControl _edges = new();
    /// <summary>
    /// Targets shown before the current one, with the most recent on top. The back button pops from
    /// it, and UpdateCrumbs lists it oldest first.
    /// </summary>
    readonly Stack<string> _history = new();
    /// <summary>
    /// Stays null until the first successful "chainPick" call. A failed refresh keeps the previous
    /// rows.
    /// </summary>
    List<(string Typ, string Name, string Ip, string Mac, string Quelle)>? _ents;
    FrameworkElement? _picker;
    string? _current;
    GNode? _sel;
    bool _pickDirty = true;
    /// <summary>
    /// Raised by every Load that passes the length check. A reply is applied only if no newer Load
    /// started while it was awaited.
    /// </summary>
    int _token;
    /// <summary>
    /// Set by Invalidate while a chain is shown, so the next ShowAsync without an argument rebuilds
    /// that chain once.
    /// </summary>
    bool _reload;

    /// <summary>
    /// Key is what the server receives. Label, Color and Tip only style the filter checkbox.
    /// </summary>
    static readonly (string Key, string Label, string Color, string Tip)[] Layers =
    [
        ("Dienste", "Dienste", "#5E35B1", "Welche Dienste (Ports) die Auswahl auf anderen Servern nutzt"),
        ("Genutzt", "Wird genutzt von", "#1E88E5", "Wer sich mit der Auswahl verbindet bzw. sie konfiguriert hat"),
        ("Konfiguration", "Konfiguration", "#8E24AA", "Abhängigkeiten aus Einstellungen (Tasks, Apps, ODBC, Freigaben …)"),
        ("Netz", "Netz (VLAN/DHCP/DNS)", "#3949AB", "VLAN, Subnetz, Gateway, DHCP und DNS"),
        ("Virtualisierung", "Virtualisierung", "#EF6C00", "Host, Cluster und Datastore einer VM"),
        ("Physisch", "Physisch", "#00897B", "Switchport, Switch und Uplinks"),
    ];

    public ChainPage()
    {
        var header = PageFamily.Header(Lang.T("Abhängigkeiten"), Icons.For(Lang.T("Abhängigkeiten")), PageFamily.Deps, "chain", out _);
        DockPanel.SetDock(header, Dock.Top);
        var dock = new DockPanel();
        dock.Children.Add(header);

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Loads with record=false so the popped target is not pushed straight back onto the
        // history.
        _back = GfxUi.IconButton("\uE72B", "", Lang.T("Vorherige Kette"), () => { if (_history.Count > 0) _ = Load(_history.Pop(), false); });
        _back.IsEnabled = false;
        bar.Children.Add(_back);
        bar.Children.Add(_query);
        bar.Children.Add(GfxUi.IconButton("\uE71B", Lang.T("Kette anzeigen"), null, () => _ = Load(_query.Text, true)));
        bar.Children.Add(GfxUi.IconButton("\uE8FD", Lang.T("Geräteliste"), Lang.T("Alle bekannten Geräte und Systeme"), () => _ = ShowPicker()));
        bar.Children.Add(new TextBlock { Text = Lang.T("Tiefe"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        // Depth offers 1 to 3 with 2 preselected. Load casts the selected item to int and falls
        // back to 2 if none is selected.
        foreach (var d in new[] { 1, 2, 3 }) _depth.Items.Add(d);
        _depth.SelectedItem = 2;
        bar.Children.Add(_depth);
        bar.Children.Add(GfxUi.IconButton("\uE71F", "", Lang.T("Verkleinern"), () => _graph.Zoom(0.8)));
        bar.Children.Add(GfxUi.IconButton("\uE8A3", "", Lang.T("Vergrössern"), () => _graph.Zoom(1.25)));
        bar.Children.Add(GfxUi.IconButton("\uE9A6", "Einpassen", null, () => _graph.Fit()));
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);

        var filter = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        filter.Children.Add(new TextBlock { Text = Lang.T("Ebenen:"), Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        foreach (var (k, label, color, tip) in Layers)
        {
            var cb = new CheckBox { Content = label, IsChecked = true, Foreground = Theme.Brush(color), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 14, 0), ToolTip = tip };
            // Toggling a layer rebuilds the current chain in place without adding a history entry.
            // Before any chain has loaded it does nothing.
            cb.Click += async (_, _) => { if (_current != null) await Load(_current, false); };
            _layers[k] = cb;
            filter.Children.Add(cb);
        }
        DockPanel.SetDock(filter, Dock.Top);
        dock.Children.Add(filter);

        var head = Icons.Titled("\uF22C", _title);
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        DockPanel.SetDock(_crumbs, Dock.Top);
        dock.Children.Add(_crumbs);
        DockPanel.SetDock(_sum, Dock.Top);
        dock.Children.Add(_sum);
        DockPanel.SetDock(_path, Dock.Top);
        dock.Children.Add(_path);
        DockPanel.SetDock(_legend, Dock.Top);
        dock.Children.Add(_legend);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360), MinWidth = 220 });
        _graphBox = new Border { BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = _graph, ClipToBounds = true };
        // _main swaps between this graph border and the cached device list built in ShowPicker.
        _main.Content = _graphBox;
        grid.Children.Add(_main);
        var split = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(split, 1);
        grid.Children.Add(split);
        var side = new DockPanel { Margin = new Thickness(8, 0, 0, 0) };
        var insp = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        insp.Children.Add(_selTyp);
        insp.Children.Add(_selTitle);
        insp.Children.Add(_selTip);
        insp.Children.Add(_selActions);
        DockPanel.SetDock(insp, Dock.Top);
        side.Children.Add(insp);
        side.Children.Add(_edges);
        Grid.SetColumn(side, 2);
        grid.Children.Add(side);
        dock.Children.Add(grid);

        Content = dock;
        _query.Submitted += q => _ = Load(q, true);
        _depth.SelectionChanged += async (_, _) => { if (_current != null) await Load(_current, false); };
        _graph.NodeClicked += Select;
        // The root is already the current target, so double-clicking it does nothing. Any other
        // node becomes the new target and is recorded in the history.
        _graph.NodeDoubleClicked += n => { if (!n.Root) _ = Load(n.Query, true); };
        _graph.BackgroundClicked += () => Select(null);
        _title.Text = Lang.T("Gerät oder System wählen");
        _sum.Text = Lang.T("Gerät oder System eingeben (Name, IP, MAC) oder aus der Geräteliste wählen. Zeigt: wer es nutzt → Dienste → Server → Netz → Virtualisierung → Switchport.");
        // Fills the inspector with the usage hints before any node exists.
        Select(null);
    }

    async Task EnsureEntities()
    {
        // Uses the cached rows unless Invalidate has marked them dirty.
        if (!_pickDirty && _ents != null) return;
        var j = await AppState.TryCall("chainPick", null, withProgress: false);
        // On a failed call the dirty flag stays set, so the next call retries.
        if (j == null) return;
        _pickDirty = false;
        _ents = [.. J.A(j, "rows").Select(r => (typ: J.S(r, "typ"), name: J.S(r, "name"), ip: J.S(r, "ip"), mac: J.S(r, "mac"), quelle: J.S(r, "quelle")))];
    }

    async Task ShowPicker()
    {
        await EnsureEntities();
        if (_ents == null) return;
        // The picker is rebuilt when none exists or the rows are still dirty, for example after a
        // failed refresh that left older rows in _ents.
        if (_picker == null || _pickDirty)
        {
            var s = new UiSection
            {
                Title = Lang.T("Bekannte Geräte und Systeme"),
                Columns = ["Typ", "Name", "IP", "MAC", "Quelle", "_Nav"],
            };
            // The hidden last column carries a target string built from the name alone, so rows
            // that share a name share a target.
            foreach (var e in _ents) s.Rows.Add([e.Typ, e.Name, e.Ip, e.Mac, e.Quelle, "chain:" + e.Name]);
            var grid = Grids.Create(s, double.NaN, false);
            var filter = Grids.CreateFilterBox(grid, s, Lang.F("{0} Geräte filtern … (Doppelklick zeigt die Kette)", s.Rows.Count));
            var dock = new DockPanel();
            var legend = new Border { Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8) };
            var lstack = new StackPanel();
            lstack.Children.Add(Icons.WithText("\uE946", Lang.T("So liest man die Kette"), 14, Theme.Accent, 8, FontWeights.SemiBold, 0.85));
            foreach (var l in new[]
            {
                "Oben „Wird genutzt von“, in der Mitte die Auswahl, darunter was sie braucht: Dienste → Server → Netz → Virtualisierung → Physisch (Switchport bis Core).",
                "Ein Pfeil heisst „braucht“. Maus über eine Linie erklärt die Abhängigkeit, Klick auf einen Knoten zeigt rechts Details.",
                "Doppelklick auf einen Knoten baut die Kette ab dort – die Brotkrumen oben führen zurück. „Pfad zum Netz“ zeigt den Anschlussweg wie in der Spurensuche.",
                "Ebenen oben ausblenden, wenn das Bild zu voll ist; Tiefe 1 zeigt nur direkte Abhängigkeiten.",
            }) lstack.Children.Add(new TextBlock { Text = "•  " + l, TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(0, 3, 0, 0) });
            legend.Child = lstack;
            DockPanel.SetDock(legend, Dock.Top);
            dock.Children.Add(legend);
            DockPanel.SetDock(filter, Dock.Top);
            dock.Children.Add(filter);
            dock.Children.Add(grid);
            _picker = dock;
        }
        // _current is kept, so changing layers or depth while the list is shown still rebuilds the
        // last chain.
        _main.Content = _picker;
        _path.Content = null;
        _legend.Children.Clear();
        _title.Text = Lang.T("Gerät oder System wählen");
        _sum.Text = Lang.T("Doppelklick auf eine Zeile baut die Kette auf – oder oben Name, IP oder MAC eingeben (Vorschläge beim Tippen).");
    }

    void Select(GNode? n)
    {
        _sel = n;
        _selActions.Children.Clear();
        if (n == null)
        {
            _selTyp.Text = Lang.T("Auswahl");
            _selTitle.Text = Lang.T("Knoten anklicken");
            _selTip.Text = Lang.T("Klick: Details hier · Doppelklick: Kette ab diesem Knoten · Maus über Linie: Erklärung · Mausrad: Zoom · Ziehen: verschieben");
            return;
        }
        _selTyp.Text = n.Sub;
        _selTitle.Text = n.Label;
        _selTip.Text = n.Tip;
        // Only Port, Switch and VLAN nodes get a specific button label. Every other kind gets the
        // generic one.
        var openLbl = n.Kind switch { "Port" => Lang.T("Port öffnen"), "Switch" => Lang.T("Switch öffnen"), "VLAN" => Lang.T("VLAN öffnen"), _ => Lang.T("Details öffnen") };
        // The open button appears only when the node carries a navigation target.
        if (!string.IsNullOrEmpty(n.Nav)) _selActions.Children.Add(GfxUi.IconButton("\uE8A7", openLbl, null, () => Nav.GoTarget(n.Nav!)));
        // The root is excluded because rebuilding from it would show the same chain.
        if (!n.Root) _selActions.Children.Add(GfxUi.IconButton("\uE71B", Lang.T("Kette ab hier"), null, () => _ = Load(n.Query, true)));
        _selActions.Children.Add(GfxUi.IconButton("\uE721", Lang.T("Spurensuche"), null, () => Nav.Go("trace", n.Query)));
    }

    public void Invalidate()
    {
        _pickDirty = true;
        _picker = null;                                 // neue Karte über die frische Inventarisierung
        QueryBox.Invalidate();
        if (_current != null) _reload = true;           // nur sichtbar laden, sonst beim Besuch
    }

    /// Smoke-Testfälle: ein Server als Auswahl, ein kommagetrennter Chain-Testfall-String
    /// aus der Umgebung und die Geräteliste.
    public IEnumerable<object?> SmokeArgs()
    {
        // Picks the first server whose name contains "DC" in any letter case. If there is none, no
        // server case is produced.
        var dc = AppState.ServerRows.Select(r => J.S(r, "name", "")).FirstOrDefault(n => n.Contains("DC", StringComparison.OrdinalIgnoreCase));
        if (dc != null) yield return dc;
        // The variable is split on commas and semicolons, trimmed, and stripped of empty parts.
        // For example, "a, b;;c" yields "a", "b" and "c", and an unset variable yields nothing.
        foreach (var c in (Environment.GetEnvironmentVariable("VALSANEX_SMOKE_CHAIN") ?? "").Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)) yield return c;
        // ShowAsync treats this literal as a request for the device list.
        yield return "liste";
    }

    public async Task ShowAsync(object? arg)
    {
        // Starts loading the device rows without waiting, so they are likely ready when the list
        // is opened later.
        _ = EnsureEntities();
        // Order matters: an explicit list request or target wins, then a pending reload, and the
        // device list is shown only when no chain has been loaded yet.
        if (arg is "liste") { await ShowPicker(); return; }
        if (arg is string q && q.Length > 0) { await Load(q, true); return; }
        if (_reload && _current != null) { _reload = false; await Load(_current, false); return; }
        if (_current == null) await ShowPicker();
    }

    /// Pfad oben: 🔍 Gerät › ‹Vorherige› … › Aktuell
    void UpdateCrumbs()
    {
        _crumbs.Children.Clear();
        // A Stack enumerates from the top, so Reverse puts the oldest target first. For example,
        // after pushing A and then B, hist is [A, B] and the crumbs read "Weg: A › B › current".
        var hist = _history.Reverse().ToList();
        if (hist.Count == 0) return;
        _crumbs.Children.Add(new TextBlock { Text = "Weg:", Opacity = 0.6, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        for (var i = 0; i < hist.Count; i++)
        {
            var q = hist[i];
            // Copies the loop index so each click handler keeps its own position.
            var keep = i;
            var crumb = new TextBlock
            {
                Text = q,
                Cursor = System.Windows.Input.Cursors.Hand,
                TextDecorations = System.Windows.TextDecorations.Underline,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Lang.F("Zurück zur Kette von {0}", q),
            };
            crumb.MouseLeftButtonUp += async (_, _) =>
            {
                while (_history.Count > keep) _history.Pop();
                await Load(q, false);
            };
            _crumbs.Children.Add(crumb);
            var arrow = Icons.Glyph("\uE76C", 10);
            arrow.Opacity = 0.5; arrow.Margin = new Thickness(6, 0, 6, 0);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            _crumbs.Children.Add(arrow);
        }
        // The current target closes the trail in bold and has no click handler.
        _crumbs.Children.Add(new TextBlock { Text = _current ?? "", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
    }

    async Task Load(string q, bool record)
    {
        q = (q ?? "").Trim();
        // Input shorter than two characters after trimming is ignored without touching any state.
        if (q.Length < 2) return;
        int tok = ++_token;
        // The previous target is pushed only for recorded navigation and only if it differs
        // ignoring case, so reloading the same system adds no entry.
        if (record && _current != null && !string.Equals(_current, q, StringComparison.OrdinalIgnoreCase)) _history.Push(_current);
        // Set before the await so the back button reflects the push right away.
        _back.IsEnabled = _history.Count > 0;
        _query.Text = q;
        _title.Text = Lang.F("Abhängigkeiten von {0}", q);
        _sum.Text = Lang.T("Baue Kette auf (Spurdaten, VLANs, Switches) …");
        var layers = _layers.Where(k => k.Value.IsChecked == true).Select(k => k.Key).ToArray();
        var j = await AppState.TryCall("chain", new { target = q, layers, depth = (int)(_depth.SelectedItem ?? 2) }, withProgress: false);
        // A newer Load has started in the meantime, so this reply is dropped and the newer one
        // owns the display.
        if (tok != _token) return;
        // The previous graph stays in place. Only the summary line reports the failure.
        if (j == null) { _sum.Text = Lang.T("Die Kette konnte nicht aufgebaut werden."); return; }
        // _current changes only after a usable reply, so layer, depth and back actions keep
        // working on a target that loaded.
        _current = q;
        _back.IsEnabled = _history.Count > 0;
        UpdateCrumbs();
        _main.Content = _graphBox;
        var model = GraphModel.FromChain(j);
        _graph.SetModel(model, false);
        _title.Text = Lang.F("Abhängigkeiten von {0}", J.S(j, "title", q));
        // An empty model means the server found nothing for the query, so the user is pointed to
        // the spelling or the device list instead of seeing counts.
        _sum.Text = model.Nodes.Count == 0
            ? Lang.F("Zu „{0}“ wurde nichts gefunden – Schreibweise prüfen oder aus der Geräteliste wählen.", q)
            : Lang.F("{0} Knoten · {1} Verbindungen   ·   {2}", model.Nodes.Count, model.Edges.Count, J.S(j, "summary"));
        // Pfad zum Netz (Spurensuche darunter)
        if (j["paths"] is JsonArray pj && pj.Count > 0 && _layers["Physisch"].IsChecked == true)
        {
            var card = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            card.Children.Add(Icons.WithText("\uE839", Lang.T("Pfad zum Netz"), 12, Theme.Accent, 6, FontWeights.SemiBold, 0.85));
            // Keeps at most two paths whose title does not start with "Anschluss unbekannt". They
            // are deep-cloned because a JsonNode that already belongs to the reply's array cannot
            // be added to another array.
            var paths = new JsonArray([.. pj.Where(p => !J.S(p, "title", "").StartsWith("Anschluss unbekannt", StringComparison.Ordinal)).Take(2).Select(p => p.DeepClone())]);
            // If every path was filtered out, the first one is shown anyway, so the card never
            // stays empty.
            if (paths.Count == 0) paths.Add(pj[0]!.DeepClone());
            card.Children.Add(PathStrip.Build(paths, true));
            _path.Content = card;
        }
        else _path.Content = null;
        // Legende
        _legend.Children.Clear();
        // One colored swatch per legend entry. A missing color falls back to a fixed grey.
        foreach (var l in J.A(j, "legend"))
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 2) };
            bar.Children.Add(new Border { Width = 11, Height = 11, CornerRadius = new CornerRadius(3), Background = Theme.Brush(J.S(l, "color", "#90A4AE")), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
            bar.Children.Add(new TextBlock { Text = J.S(l, "typ"), FontSize = 11.5, Opacity = 0.75 });
            _legend.Children.Add(bar);
        }
        // The arrow and border hint is added only when the reply carried legend entries.
        if (_legend.Children.Count > 0)
            _legend.Children.Add(new TextBlock { Text = Lang.T("Pfeil = „braucht“ · Rand gelb = Auswahl"), FontSize = 11.5, Opacity = 0.55 });
        // Selects the root node if the model has one. Otherwise Select receives null and shows the
        // usage hints.
        Select(model.Nodes.FirstOrDefault(n => n.Root));
        // Beziehungstabelle
        var ut = UiSection.From(j["table"]);
        var td = new DockPanel();
        td.Children.Add(new TextBlock { Text = Lang.F("Verbindungen ({0})", ut.Rows.Count), Style = (Style)Application.Current.FindResource("SectionTitle"), Margin = new Thickness(0, 4, 0, 4) });
        // The heading is docked to the top so the connection grid fills the remaining height of
        // the side panel.
        DockPanel.SetDock(td.Children[0], Dock.Top);
        td.Children.Add(Grids.Create(ut, double.NaN, false));
        _edges.Content = td;
    }
}
