/*
 * Builds one search query string from a free-text box and a set of filter controls, runs it
 * against the search index in the background, and shows the hits in a grid that can be exported.
 * Every edit goes through Changed, which updates the shown query and restarts a 250 ms timer. The
 * timer tick, the Enter key and ShowAsync all call RunAsync, which rebuilds the query with
 * BuildQuery, matches on a worker task and drops results from any run that a newer one has
 * overtaken. Saved searches keep the free text, a JSON snapshot of the filter controls and any
 * user-chosen columns. Loading one restores the controls, and the query is then derived again from
 * them. The _suppress flag mutes Changed and the saved-search selection handler while code sets
 * many controls at once.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNex.Core;
using ValsaNex.Core.Search;
using ValsaNex.Features.Lists;

namespace ValsaNex.Features.Analysis;

/// <summary>
/// Suche – ein Begriff über den gesamten Datenbestand, mit Syntax, Filtern und gespeicherten Suchen.
/// Live ab jeder Eingabe gegen den Such-Index (Suche im Hintergrund). Bereiche sind wählbar, Wörter mit ODER
/// verknüpfbar, tiefer mit Klammern. Gespeicherte Suchen liegen je Profil.
/// </summary>
[Page("advsearch", "Suche", "\uE71C", 430, Group = "Auswerten")]
public sealed partial class AdvancedSearchPage : UserControl, IPage, ISmokePage
{
    // Bereiche als Ankreuzkästchen (leer = alle Bereiche gleichzeitig)
    static readonly string[] Groups =
    {
        "sys", "ip", "mac", "net", "port", "user", "group", "comp", "ou", "gpo",
        "finding", "plan", "cert", "dns", "share", "svc", "app", "obj", "ov", "page"
    };

    // sichtbare Operatoren → Syntax-Zeichen
    static readonly (string Label, string Op)[] Ops =
    {
        ("enthält", ":"), ("ist", "="), ("beginnt mit", "^"), ("endet mit", "$"), ("Regex", "~"),
        ("enthält nicht", "!:"), ("ist nicht", "!="), ("kleiner als", "<"), ("grösser als", ">")
    };

    // Standard-Spalten je Bereich (nur eingeblendet, wenn Treffer das Feld tragen)
    static readonly Dictionary<string, string[]> DefaultCols = new()
    {
        ["sys"] = new[] { "os", "ip", "rollen", "status", "lastlogon", "ou" },
        ["ip"] = new[] { "mac", "dns", "vlan", "art", "status", "port", "netz" },
        ["mac"] = new[] { "ip", "hersteller", "port", "vlan" },
        ["net"] = new[] { "vlan", "art", "belegung", "gateway" },
        ["port"] = new[] { "switch", "vlan", "status", "nachbar" },
        ["user"] = new[] { "sam", "upn", "ou", "aktiv", "admin", "lastlogon", "kennwortalter" },
        ["group"] = new[] { "sam", "ou", "bereich", "mitglieder", "privilegiert" },
        ["comp"] = new[] { "os", "ou", "aktiv", "lastlogon" },
        ["finding"] = new[] { "schweregrad", "server", "kategorie", "zustand", "zuerst" },
        ["plan"] = new[] { "schweregrad", "kategorie", "betroffen", "zustand" },
        ["cert"] = new[] { "ablauf", "gueltigbis", "status", "systeme", "aussteller" },
        ["dns"] = new[] { "ip" },
        ["share"] = new[] { "server", "info" },
        ["svc"] = new[] { "typ", "server", "info" },
        ["app"] = new[] { "typ", "server", "info" },
        ["obj"] = new[] { "typ", "server", "info" },
        ["ou"] = new[] { "dn", "gpos" },
        ["gpo"] = new[] { "status", "guid" }
    };

    // Zahlenspalten werden als Zahl übernommen
    static readonly HashSet<string> NumCols = new(StringComparer.OrdinalIgnoreCase)
    {
        "lastlogon", "kennwortalter", "ablauf", "mitglieder", "belegung", "belegt", "nutzbar",
        "krit", "hoch", "mittel", "nr", "eol", "gpos"
    };

    /// <summary>
    /// Assigned through the out parameter of PageFamily.Header in the constructor, and refreshed by
    /// UpdateSub.
    /// </summary>
    readonly TextBlock _sub;
    readonly TextBox _query = new() { Padding = new(6, 5, 6, 5), FontSize = 13.5 };
    /// <summary>
    /// Editable, so its Text works both as the name for Speichern/Löschen and as the chooser that
    /// loads an existing saved search.
    /// </summary>
    readonly ComboBox _saved = new() { IsEditable = true, Width = 210, Margin = new(6, 0, 0, 0), ToolTip = Lang.T("Gespeicherte Suchen (je Profil) – wählen lädt die Suche; neuen Namen eintippen und „Speichern“") };

    // Filter-Ansicht
    readonly Dictionary<string, CheckBox> _grp = new();
    /// <summary>
    /// Keyed by the German severity label; BuildQuery lowercases the key for schweregrad= terms,
    /// and FilterState stores the key unchanged.
    /// </summary>
    readonly Dictionary<string, CheckBox> _sev = new();
    /// <summary>
    /// Index 0 ("alle Zustände") means no state filter; FilterState stores the index, not the text.
    /// </summary>
    readonly ComboBox _state = new() { Width = 150 };
    /// <summary>
    /// _seen, _exp and _pwd add a term only when their text parses as an int; any other text is
    /// silently ignored.
    /// </summary>
    readonly TextBox _os = Tb(150), _dom = Tb(150), _vlan = Tb(150), _seen = Tb(60), _exp = Tb(60), _pwd = Tb(60);
    /// <summary>
    /// Each child is a DockPanel row whose Tag holds the (field combo, operator combo, value box)
    /// tuple; BuildQuery and FilterState read the rows only through that Tag.
    /// </summary>
    readonly StackPanel _conds = new();
    readonly TextBlock _effective = new() { FontFamily = ListUi.Mono, FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new(0, 6, 0, 4) };
    readonly TextBlock _count = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.75, Margin = new(0, 0, 12, 0) };
    readonly ContentControl _results = new();
    /// <summary>
    /// Debounce: every Changed stops and restarts it, so a search runs 250 ms after the last edit;
    /// the tick handler stops it again so it fires once.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _timer = new()
    { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Extra result columns by field key, compared case-insensitively; BuildTable shows them after
    /// the three fixed columns.
    /// </summary>
    readonly HashSet<string> _cols = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Once true (a column toggled in the menu, or a saved search with columns loaded), RunAsync
    /// stops replacing _cols with the per-area defaults.
    /// </summary>
    bool _colsByUser;
    bool _suppress;
    /// <summary>
    /// Incremented by each RunAsync; a finished background search is applied only if no newer run
    /// has started meanwhile.
    /// </summary>
    int _token;
    List<SearchEntry> _hits = new();
    List<string> _availCols = new();
    /// <summary>
    /// Null while no query is active, so the Excel/CSV buttons do nothing.
    /// </summary>
    System.Windows.Controls.DataGrid? _grid;
    UiSection _sec = new();

    /// <summary>
    /// Time and unlimited match count of the last run whose result was applied; a superseded or
    /// failed run leaves them unchanged.
    /// </summary>
    public long LastMs { get; private set; }
    public int LastTotal { get; private set; }

    static TextBox Tb(double w) => new() { Width = w, Padding = new(5, 3, 5, 3), Margin = new(0, 0, 10, 0) };

    public AdvancedSearchPage()
    {
        // The tooltip starts as a bare TextBlock; the Click handler below turns it into a ToolTip
        // object so it can also be opened by clicking.
        var help = new Button
        {
            Content = new TextBlock { Text = "?", FontWeight = System.Windows.FontWeights.SemiBold },
            Padding = new(10, 4, 10, 4), Margin = new(6, 0, 0, 0), ToolTip = HelpTip()
        };
        // Keeps the long syntax help visible for up to 60 s and opens it after 100 ms of hovering.
        ToolTipService.SetShowDuration(help, 60000); ToolTipService.SetInitialShowDelay(help, 100);
        help.Click += (_, _) =>
        {
            // IsOpen exists only on a ToolTip object, so the first click wraps a fresh help text
            // in one; later clicks reuse it.
            if (help.ToolTip is not System.Windows.Controls.ToolTip) help.ToolTip = new ToolTip { Content = HelpTip() };
            ((ToolTip)help.ToolTip!).IsOpen = true;
        };

        var root = new DockPanel();
        // The out parameter fills the readonly _sub field, which is why this happens in the
        // constructor.
        var head = PageFamily.Header(Lang.T("Suche"), "\uE721", PageFamily.Search, "advsearch", out _sub,
            Lang.T("Alle Daten des geladenen Scans: Systeme, Adressen, AD, Probleme, Massnahmen, Zertifikate, Ports, Dienste, Anwendungen … – Filter kombinierbar, Syntax feld:wert, Export und gespeicherte Suchen."));
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // Suchkasten + Ausführen (Enter)
        var searchBar = new DockPanel { Margin = new(0, 0, 0, 6) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(help);
        // The returned task is discarded; RunAsync shows its own search errors in _count.
        actions.Children.Add(ListUi.Button(Lang.T("Suchen"), "\uE721", () => _ = RunAsync(), null));
        actions.Children.Add(_saved);
        actions.Children.Add(ListUi.Button(Lang.T("Speichern"), "\uE74E", () => _ = SaveAsync(), Lang.T("Aktuelle Suche (Abfrage, Filter, Spalten) unter dem Namen im Feld links speichern – je Profil, ohne Geheimnisse")));
        actions.Children.Add(ListUi.Button(Lang.T("Löschen"), "\uE74D", () => _ = DeleteSavedAsync(), Lang.T("Gewählte gespeicherte Suche löschen")));
        DockPanel.SetDock(actions, Dock.Right);
        searchBar.Children.Add(actions);
        Grids.SetPlaceholder(_query, Lang.T("Suchbegriffe oder Syntax, z. B. typ:server os:2012 · ip:10.1.0.0/24 · user:müller deaktiviert:ja · zert:ablauf<30"));
        // Gives the query box a fixed automation id, so UI automation can locate it.
        System.Windows.Automation.AutomationProperties.SetAutomationId(_query, "AdvSearchQuery");
        searchBar.Children.Add(_query);
        DockPanel.SetDock(searchBar, Dock.Top);
        root.Children.Add(searchBar);

        // Filter (einklappbar)
        var filters = new StackPanel();
        // Bereiche (Gruppen) – Ankreuzen = eine Abfrage umfasst nur diese Bereiche (leer = alle)
        var line = new WrapPanel();
        // One checkbox per area key, in the order of Groups; the Tag and the _grp key are the raw
        // key that ends up in typ:.
        foreach (var g in Groups)
        {
            var meta = SearchGroups.Get(g);
            var cb = new CheckBox
            {
                Content = Icons.WithText(meta.Glyph, meta.Title, 13),
                Margin = new(0, 2, 14, 2), Tag = g
            };
            cb.Click += (_, _) => Changed();
            _grp[g] = cb;
            line.Children.Add(cb);
        }
        filters.Children.Add(Line(Lang.T("Bereich"), line));

        // Schweregrad
        var sevLine = new WrapPanel();
        // These labels are both the displayed text and the _sev keys, and they are what saved
        // searches store.
        foreach (var s in new[] { "Kritisch", "Hoch", "Mittel", "Info" })
        {
            var cb = new CheckBox
            {
                Content = new TextBlock { Text = s, Foreground = Theme.SevText(s), FontWeight = System.Windows.FontWeights.SemiBold },
                Margin = new(0, 2, 14, 2)
            };
            cb.Click += (_, _) => Changed();
            _sev[s] = cb;
            sevLine.Children.Add(cb);
        }
        // The selected text is written into the query as zustand:, quoted when it holds a space,
        // e.g. zustand:"wieder aufgetreten".
        foreach (var s in new[] { "alle Zustände", "aktiv", "neu", "wieder aufgetreten", "behoben", "offen", "erledigt" })
            _state.Items.Add(s);
        _state.SelectedIndex = 0;
        _state.SelectionChanged += (_, _) => Changed();
        sevLine.Children.Add(new TextBlock { Text = Lang.T("Zustand:"), VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 6, 0), Opacity = 0.75 });
        sevLine.Children.Add(_state);
        filters.Children.Add(Line(Lang.T("Schweregrad"), sevLine));

        var qf = new WrapPanel();
        // Adds a label and the box, plus an optional unit label; with a unit the box's right
        // margin shrinks to 4 so the unit sits next to it.
        void Field(string label, TextBox tb, string tip, string? unit = null)
        {
            qf.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0), Opacity = 0.75 });
            tb.ToolTip = tip;
            tb.TextChanged += (_, _) => Changed();
            if (unit == null) qf.Children.Add(tb);
            else
            {
                tb.Margin = new(0, 0, 4, 0);
                qf.Children.Add(tb);
                qf.Children.Add(new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 14, 0), Opacity = 0.75 });
            }
        }
        // Each quick-filter box maps to fixed fields in BuildQuery: os, domain/ou/dn, ip/netz or
        // vlan, lastlogon, ablauf and kennwortalter.
        Field("OS/Version", _os, Lang.T("Betriebssystem bzw. Version enthält, z. B. 2012, Ubuntu 22, ESXi 7"));
        Field(Lang.T("Domäne/OU"), _dom, Lang.T("Domäne bzw. OU enthält, z. B. Server/Produktion"));
        Field(Lang.T("VLAN/Subnetz"), _vlan, Lang.T("VLAN-Nummer (z. B. 30) oder Netz in CIDR-Schreibweise (z. B. 10.1.0.0/24)"));
        Field(Lang.T("zuletzt gesehen vor mehr als"), _seen, Lang.T("Letzte Anmeldung (AD) älter als … Tage"), Lang.T("Tagen"));
        Field(Lang.T("Ablauf in weniger als"), _exp, Lang.T("Zertifikate: Resttage kleiner als …"), Lang.T("Tagen"));
        Field(Lang.T("Kennwort älter als"), _pwd, Lang.T("AD-Benutzer: Kennwortalter grösser als … Tage"), Lang.T("Tagen"));
        filters.Children.Add(Line("Schnellfilter", qf));

        // Bedingungszeilen
        var condPanel = new StackPanel();
        condPanel.Children.Add(_conds);
        var addBtn = new Button { Content = Lang.T("+ Bedingung"), Padding = new(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 2, 0, 0) };
        // A new empty row uses the ":" (enthält) operator; it adds nothing to the query until both
        // field and value are filled.
        addBtn.Click += (_, _) => AddCondition("", ":", "");
        condPanel.Children.Add(addBtn);
        filters.Children.Add(Line(Lang.T("Bedingungen"), condPanel));

        var reset = new Button { Content = Lang.T("Filter zurücksetzen"), Padding = new(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 4, 0, 0) };
        // ResetFilters mutes Changed while it clears, so this single Changed call afterwards
        // triggers exactly one debounced search.
        reset.Click += (_, _) => { ResetFilters(); Changed(); };
        filters.Children.Add(reset);
        filters.Children.Add(_effective);

        var ex = new Expander { Header = new TextBlock { Text = "Filter", FontWeight = System.Windows.FontWeights.SemiBold }, Content = filters, IsExpanded = true, Margin = new(0, 0, 0, 6) };
        DockPanel.SetDock(ex, Dock.Top);
        root.Children.Add(ex);

        // Ergebnis
        var resHead = new DockPanel { Margin = new(0, 0, 0, 4) };
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        // The action is empty; the menu opens from a separate Click handler, which can pass colBtn
        // itself as the placement anchor.
        var colBtn = ListUi.Button(Lang.T("Spalten …"), "\uE8B3", () => { }, Lang.T("Zusätzliche Spalten wählen (Felder der Treffer)"));
        colBtn.Click += (_, _) => ShowColumnMenu(colBtn);
        bar.Children.Add(colBtn);
        // Exports the current _sec section through the current grid; both are replaced on every
        // BuildTable.
        bar.Children.Add(ListUi.Button("Excel", "", () => { if (_grid != null) Grids.SaveXlsx(_grid, _sec); }, Lang.T("Treffer als Excel-Arbeitsmappe speichern")));
        bar.Children.Add(ListUi.Button("CSV", "", () => { if (_grid != null) Grids.SaveCsv(_grid, _sec); }, Lang.T("Treffer als CSV (Semikolon) speichern")));
        DockPanel.SetDock(bar, Dock.Right);
        resHead.Children.Add(bar);
        resHead.Children.Add(_count);
        DockPanel.SetDock(resHead, Dock.Top);
        root.Children.Add(resHead);
        root.Children.Add(_results);
        Content = root;
        _results.Content = ListUi.Empty(Lang.T("Suchbegriff eingeben oder Filter wählen – die Treffer erscheinen sofort."));

        // Live: tippen läuft debouncet, Enter sofort
        _query.TextChanged += (_, _) => Changed();
        _query.KeyDown += (_, e) =>
        {
            // Stopping the timer first keeps a pending debounce tick from starting a second
            // identical search.
            if (e.Key == Key.Enter) { _timer.Stop(); _ = RunAsync(); }
        };
        _timer.Tick += (_, _) => { _timer.Stop(); _ = RunAsync(); };
        // gespeicherte Suche anklicken lädt sie (suppress, sonst würde das Eintippen eines neuen Namens laden)
        _saved.SelectionChanged += (_, _) =>
        {
            // Only a real ComboBoxItem carrying a SavedSearch loads; typing a new name gives no
            // such item, and FillSaved sets _suppress while it repopulates.
            if (!_suppress && _saved.SelectedItem is ComboBoxItem { Tag: SearchIndexService.SavedSearch s }) Load(s);
        };
        // When the index changes, the current search is re-run (debounced) only if the page is
        // visible and has input; the subtitle counts are refreshed every time.
        SearchIndexService.Changed += () =>
        {
            if (IsVisible && HasInput()) { _timer.Stop(); _timer.Start(); }
            UpdateSub();
        };
        UpdateSub();
    }

    /// <summary>
    /// A row with a 110-wide label docked left and the content filling the rest.
    /// </summary>
    static FrameworkElement Line(string label, UIElement content)
    {
        var dock = new DockPanel { Margin = new(0, 3, 0, 3) };
        var lbl = new TextBlock { Text = label, Width = 110, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 3, 0, 0) };
        DockPanel.SetDock(lbl, Dock.Left);
        dock.Children.Add(lbl);
        dock.Children.Add(content);
        return dock;
    }

    // Hilfetext mit Syntax
    static object HelpTip() => new TextBlock
    {
        FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, Segoe UI"), FontSize = 12,
        Text = Lang.T(@"Freie Wörter: alle müssen vorkommen (gross/klein, ä/ae, Akzente egal), ""in Anführungszeichen"" als Ausdruck
feld:wert     enthält         feld=wert   ist genau          feld:abc*   beginnt mit (Platzhalter * ?)
feld~regex    Regex           -feld:wert  NICHT              feld<30 / feld>90   Zahlen (Tage, Anzahl)
a OR b        ODER            NOT x       NICHT              ( … )      Klammern
typ:server    Bereich (server, ip, mac, netz, port, user, gruppe, computer, ou, gpo, befund, massnahme, zert, dns, freigabe, dienst, software)

Beispiele:
  typ:server os:2012
  ip:10.1.0.0/24
  user:müller deaktiviert:ja
  befund:hoch zustand:aktiv
  zert:ablauf<30
  typ:user lastlogon>180 aktiv:ja
  typ:comp os:""Windows 7"" OR os:XP
  dienst:spooler server:dc*
  vlan=30 typ:port status:up

Häufige Felder: name, ip, mac, os, rollen, status, ou, domain, sam, upn, aktiv, deaktiviert, admin, lastlogon, kennwortalter,
schweregrad, zustand, kategorie, server, ablauf, aussteller, vlan, netz, port, switch, nachbar, typ, info")
    };

    /// <summary>
    /// Shows the entry count of the index, plus its status text when that text is not empty.
    /// </summary>
    void UpdateSub()
    {
        var total = SearchIndexService.Entries.Count;
        var status = SearchIndexService.Status;
        _sub.Text = Lang.F("{0:N0} Einträge im Suchindex{1} · Doppelklick öffnet den Treffer",
            total, status.Length > 0 ? " · " + status : "");
    }

    /// <summary>
    /// Input means any part at all: free text, a checkbox, the state, a parsed number or a complete
    /// condition row.
    /// </summary>
    bool HasInput() => BuildQuery().Length > 0;

    // ---- Abfrage + Syntax + UI ----
    void Changed()
    {
        // While controls are set in bulk, no search is scheduled and the shown query is left
        // alone.
        if (_suppress) return;
        var q = BuildQuery();
        // The shown query updates at once, before the debounced search runs.
        _effective.Text = q.Length > 0 ? Lang.F("Wirksame Abfrage:  {0}", q) : "";
        _timer.Stop();
        _timer.Start();
    }

    // einen Ausdruck in Anführungszeichen (wenn er Leerstellen, Klammern oder Anführungszeichen hat)
    static string Quote(string? v) =>
        System.Text.RegularExpressions.Regex.IsMatch(v ?? "", @"[\s()""]") ? "\"" + (v ?? "").Replace("\"", "") + "\"" : v ?? "";

    /// <summary>
    /// Joins all parts with spaces, which the query syntax reads as AND. Example: free text "a OR
    /// b", area user checked and "90" in _seen give "(a OR b) typ:user lastlogon&gt;90". Values
    /// with spaces, parentheses or quotes go through Quote, which wraps them in quotes and removes
    /// any inner quotes.
    /// </summary>
    public string BuildQuery()
    {
        var parts = new List<string>();
        var free = _query.Text.Trim();
        // Free text that contains OR, ODER or | gets parentheses, so its alternatives do not
        // swallow the filter terms added after it.
        if (free.Length > 0)
            parts.Add(free.Contains(" OR ") || free.Contains(" ODER ") || free.Contains('|') ? "(" + free + ")" : free);

        // die angekreuzten Bereiche (Gruppen) schränken die Abfrage ein
        var gs = Groups.Where(g => _grp[g].IsChecked == true).Select(g => g).ToList();
        // All checked areas go into one comma-separated term, e.g. typ:sys,user.
        if (gs.Count > 0) parts.Add($"typ:{string.Join(",", gs)}");
        var sevs = _sev.Where(x => x.Value.IsChecked == true).Select(x => x.Key.ToLowerInvariant()).ToList();
        // One severity gives schweregrad=hoch; several are grouped as an OR in parentheses so they
        // combine with the other parts as one condition.
        if (sevs.Count == 1) parts.Add($"schweregrad={sevs[0]}");
        else if (sevs.Count > 1) parts.Add("(" + string.Join(" OR ", sevs.Select(s => $"schweregrad={s}")) + ")");
        if (_state.SelectedIndex > 0) parts.Add($"zustand:{Quote(_state.SelectedItem as string)}");
        var os = _os.Text.Trim();
        if (os.Length > 0) parts.Add("os:" + Quote(os));
        var dom = _dom.Text.Trim();
        // The domain text may match any of three fields, grouped so the OR stays local.
        if (dom.Length > 0) parts.Add($"(domain:{Quote(dom)} OR ou:{Quote(dom)} OR dn:{Quote(dom)})");
        var vlan = _vlan.Text.Trim();
        if (vlan.Length > 0) parts.Add(QField.TryCidr(vlan, out _) ? $"(ip:{vlan} OR netz:{vlan})" : "vlan=" + Quote(vlan));
        if (int.TryParse(_seen.Text.Trim(), out var inactive)) parts.Add("lastlogon>" + inactive);
        if (int.TryParse(_exp.Text.Trim(), out var days)) parts.Add("ablauf<" + days);
        if (int.TryParse(_pwd.Text.Trim(), out var pwd)) parts.Add("kennwortalter>" + pwd);

        foreach (var d in _conds.Children.OfType<DockPanel>())
        {
            // Skips any child that is not a condition row carrying the tuple Tag.
            if (d.Tag is not (ComboBox f, ComboBox o, TextBox t)) continue;
            var field = (f.Text ?? "").Trim().ToLowerInvariant();
            var value = t.Text.Trim();
            // Half-filled rows are skipped, so a newly added row does not change the query.
            if (field.Length == 0 || value.Length == 0) continue;
            // Only letters, digits, underscores, hyphens and äöü survive, so characters such as
            // colons, quotes or parentheses in the field name cannot change the query structure.
            field = System.Text.RegularExpressions.Regex.Replace(field, @"[^\w\-äöü]", "");
            // An unselected operator (-1) falls back to index 0, "enthält".
            var op = Ops[Math.Max(0, o.SelectedIndex)].Op;
            // Begins/ends-with become wildcard contains terms, with existing stars trimmed so none
            // are doubled: field "name", "beginnt mit", "dc*" gives name:dc*. Values for < and >
            // are not quoted.
            parts.Add(op switch
            {
                ":" => field + ":" + Quote(value),
                "=" => field + "=" + Quote(value),
                "^" => field + ":" + Quote(value.TrimEnd('*') + "*"),
                "$" => field + ":" + Quote("*" + value.TrimStart('*')),
                "~" => field + "~" + Quote(value),
                "!:" => "-" + field + ":" + Quote(value),
                "!=" => field + "!=" + Quote(value),
                "<" => field + "<" + value,
                ">" => field + ">" + value,
                _ => field + ":" + Quote(value)
            });
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Builds one condition row and appends it to _conds. The field list holds the known index
    /// fields sorted, but free text is allowed; an operator symbol that Ops does not contain
    /// selects "enthält". Ends with Changed, so restoring several rows restarts the timer each time
    /// but still runs one search.
    /// </summary>
    void AddCondition(string field, string op, string value)
    {
        var row = new DockPanel { Margin = new(0, 1, 0, 1) };
        var f = new ComboBox { IsEditable = true, Width = 170, Margin = new(0, 0, 6, 0), ToolTip = Lang.T("Feld (Liste: Felder im Suchindex)") };
        foreach (var k in SearchIndexService.KnownFields.OrderBy(x => x)) f.Items.Add(k);
        f.Text = field;
        var o = new ComboBox { Width = 120, Margin = new(0, 0, 6, 0) };
        foreach (var (label, _) in Ops) o.Items.Add(label);
        o.SelectedIndex = Math.Max(0, Array.FindIndex(Ops, x => x.Op == op));
        var t = new TextBox { Width = 220, Padding = new(5, 3, 5, 3), Text = value };
        var rm = new Button { Content = new TextBlock { Text = "\uE711", FontFamily = Icons.Font, FontSize = 11 }, Padding = new(7, 3, 7, 3), Margin = new(6, 0, 0, 0), ToolTip = Lang.T("Bedingung entfernen") };
        rm.Click += (_, _) => { _conds.Children.Remove(row); Changed(); };
        // Typing in the editable combo raises TextChanged on its inner TextBox; the routed handler
        // on the combo catches it.
        f.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => Changed()));
        // Deferred, so BuildQuery reads f.Text only after the combo has copied the newly selected
        // item into it.
        f.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new System.Action(Changed));
        o.SelectionChanged += (_, _) => Changed();
        t.TextChanged += (_, _) => Changed();
        var box = new StackPanel { Orientation = Orientation.Horizontal };
        box.Children.Add(f);
        box.Children.Add(o);
        box.Children.Add(t);
        box.Children.Add(rm);
        row.Children.Add(box);
        // This tuple is the only link that BuildQuery and FilterState use to find the row's
        // controls.
        row.Tag = (f, o, t);
        _conds.Children.Add(row);
        Changed();
    }

    /// <summary>
    /// Clears every filter control and all condition rows, but not the free text or the columns.
    /// _suppress is set to false on return whatever it was before, and no search is scheduled;
    /// callers call Changed themselves.
    /// </summary>
    void ResetFilters()
    {
        _suppress = true;
        foreach (var cb in _grp.Values) cb.IsChecked = false;
        foreach (var cb in _sev.Values) cb.IsChecked = false;
        _state.SelectedIndex = 0;
        foreach (var tb in new[] { _os, _dom, _vlan, _seen, _exp, _pwd }) tb.Text = "";
        _conds.Children.Clear();
        _suppress = false;
    }

    /// <summary>
    /// Snapshot for a saved search: area keys and severity labels of checked boxes, the state
    /// index, the raw quick-filter texts and each condition as field, operator symbol and value.
    /// </summary>
    JsonObject FilterState() => new()
    {
        ["groups"] = new JsonArray(_grp.Where(x => x.Value.IsChecked == true).Select(x => (JsonNode)x.Key).ToArray()),
        ["sev"] = new JsonArray(_sev.Where(x => x.Value.IsChecked == true).Select(x => (JsonNode)x.Key).ToArray()),
        ["state"] = _state.SelectedIndex,
        ["os"] = _os.Text,
        ["dom"] = _dom.Text,
        ["vlan"] = _vlan.Text,
        ["seen"] = _seen.Text,
        ["exp"] = _exp.Text,
        ["pwd"] = _pwd.Text,
        ["conds"] = new JsonArray(_conds.Children.OfType<DockPanel>().Where(d => d.Tag is (ComboBox f, ComboBox o, TextBox t)).Select(d =>
        {
            // The Where above already checked the Tag, so this tuple cast cannot fail.
            var (f, o, t) = ((ComboBox, ComboBox, TextBox))d.Tag!;
            // The operator is stored as its symbol, not its German label, and AddCondition looks
            // it up again by symbol.
            return (JsonNode)new JsonObject { ["f"] = f.Text, ["o"] = Ops[Math.Max(0, o.SelectedIndex)].Op, ["v"] = t.Text };
        }).ToArray())
    };

    /// <summary>
    /// Resets first, so keys missing from the snapshot leave empty controls and a null snapshot
    /// just clears everything. Unknown area or severity names are ignored. Condition rows are added
    /// after _suppress is cleared, because each AddCondition calls Changed.
    /// </summary>
    void ApplyFilterState(JsonObject? s)
    {
        ResetFilters();
        if (s == null) return;
        _suppress = true;
        foreach (var g in J.Strings(s, "groups")) if (_grp.TryGetValue(g, out var cb)) cb.IsChecked = true;
        foreach (var g in J.Strings(s, "sev")) if (_sev.TryGetValue(g, out var cb)) cb.IsChecked = true;
        // Clamped to the existing items: a stored 9 with seven states selects index 6; a negative
        // value selects 0.
        _state.SelectedIndex = Math.Max(0, Math.Min(_state.Items.Count - 1, J.I(s, "state", 0)));
        _os.Text = J.S(s, "os");
        _dom.Text = J.S(s, "dom");
        _vlan.Text = J.S(s, "vlan");
        _seen.Text = J.S(s, "seen");
        _exp.Text = J.S(s, "exp");
        _pwd.Text = J.S(s, "pwd");
        _suppress = false;
        foreach (var c in J.A(s, "conds")) AddCondition(J.S(c, "f"), J.S(c, "o"), J.S(c, "v"));
    }

    // ---- Suche ----
    public async Task RunAsync()
    {
        var q = BuildQuery();
        _effective.Text = q.Length > 0 ? Lang.F("Wirksame Abfrage:  {0}", q) : "";
        // Captures this run's token before any await; the check after the background search
        // compares against it.
        var token = ++_token;
        // An empty query clears hits, grid and count and shows the hint again, without searching.
        if (q.Length == 0)
        {
            _hits = new(); _grid = null;
            _results.Content = ListUi.Empty(Lang.T("Suchbegriff eingeben oder Filter wählen – die Treffer erscheinen sofort."));
            _count.Text = "";
            return;
        }
        // The entry list is read on the UI thread and handed to the worker task.
        var entries = SearchIndexService.Entries;
        var sw = Stopwatch.StartNew();
        int total = 0;
        List<SearchEntry> hits;
        // Returns at most 20000 hits and puts the full match count in total. A failure shows its
        // message in the count line and keeps the previous table.
        try { hits = await Task.Run(() => SearchMatcher.All(entries, q, 20000, out total)); }
        catch (System.Exception ex) { _count.Text = Lang.F("Suche fehlgeschlagen: {0}", ex.Message); return; }
        // A newer run has started since; this result is stale and is dropped without touching any
        // state.
        if (token != _token) return;
        LastMs = sw.ElapsedMilliseconds;
        LastTotal = total;
        _hits = hits;

        // Spalten-Vorrat: alle Felder der ersten Treffer, nach Häufigkeit geordnet
        var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Field frequencies are counted over the first 3000 hits only, to build the column menu
        // and to check the defaults.
        foreach (var h in hits.Take(3000))
            foreach (var k in h.Fields.Keys) freq[k] = freq.TryGetValue(k, out var v) ? v + 1 : 1;
        // name and typ are excluded because Name and Bereich are fixed columns.
        _availCols = freq.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Select(x => x.Key)
            .Where(k => k != "name" && k != "typ").ToList();
        if (!_colsByUser)
        {
            _cols.Clear();
            // Defaults come from the three most frequent areas among the first 3000 hits, keeping
            // only fields those hits actually have, up to 8 columns. Example: mostly user, then
            // comp hits: the seven user columns, then "os" from comp (ou, aktiv and lastlogon are
            // already in).
            foreach (var g in hits.Take(3000).GroupBy(e => e.Group).OrderByDescending(g => g.Count()).Select(g => g.Key).Take(3))
                if (DefaultCols.TryGetValue(g, out var cols))
                    foreach (var c in cols) if (_cols.Count < 8 && freq.ContainsKey(c)) _cols.Add(c);
        }
        BuildTable();
        // When total exceeds the returned hits, the text also says how many are shown, e.g. 25,000
        // matches with 20,000 displayed.
        _count.Text = Lang.F("{0:N0} Treffer{1} · {2} ms{3}",
            total, total > hits.Count ? Lang.F(" (die ersten {0:N0} angezeigt – Suche verfeinern)", hits.Count) : "", LastMs,
            SearchIndexService.Complete ? "" : " · " + SearchIndexService.Status);
    }

    /// <summary>
    /// Rebuilds the grid from _hits without searching again. Chosen columns appear in frequency
    /// order; chosen ones that no current hit has (e.g. from a saved search) are appended after
    /// them. _Nav is always the last column.
    /// </summary>
    void BuildTable()
    {
        var cols = _availCols.Where(c => _cols.Contains(c)).ToList();
        foreach (var c in _cols) if (!cols.Contains(c, StringComparer.OrdinalIgnoreCase)) cols.Add(c);
        var sec = new UiSection
        {
            Title = Lang.T("Suche"),
            Columns = new[] { "Bereich", "Name", "Details" }.Concat(cols.Select(Caption)).Append("_Nav").ToArray()
        };
        // Caption turns "schweregrad" into "Schweregrad", so this finds a chosen severity column;
        // the index is -1 if none is shown.
        sec.Sev = Array.IndexOf(sec.Columns, "Schweregrad");
        foreach (var e in _hits)
        {
            var row = new object?[sec.Columns.Length];
            var typ = e.Field("typ");
            // Shows the entry's own typ, except for sys and ip hits or an empty typ, which show
            // the area title instead.
            row[0] = typ.Length > 0 && e.Group != "sys" && e.Group != "ip" ? typ : SearchGroups.Get(e.Group).Title;
            row[1] = e.Title;
            row[2] = e.Sub;
            for (int i = 0; i < cols.Count; i++)
            {
                var v = e.Field(cols[i]);
                // Number columns are parsed with the comma read as a decimal point: "30" becomes
                // the long 30, "12,5" the double 12.5; text that does not parse stays a string,
                // and an empty field becomes null.
                row[3 + i] = v.Length == 0 ? null
                    : NumCols.Contains(cols[i]) && double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var dv) ? (dv == Math.Floor(dv) ? (object)(long)dv : dv) : v;
            }
            // Entries with a Run get exactly one "page:" prefix (any existing one is removed
            // first); the others keep their Nav value unchanged.
            row[^1] = e.Run != null ? "page:" + (e.Nav ?? "").Replace("page:", "") : e.Nav;
            sec.Rows.Add(row);
        }
        // Kept for the Excel/CSV buttons and TestColumns.
        _sec = sec;
        _grid = Grids.Create(sec);
        _results.Content = _grid;
    }

    /// <summary>
    /// Known keys get fixed abbreviations or translated captions; any other key just gets its first
    /// letter upper-cased, e.g. "kategorie" becomes "Kategorie".
    /// </summary>
    static string Caption(string k) => k switch
    {
        "os" => "OS", "ip" => "IP", "ou" => "OU", "dn" => "DN", "mac" => "MAC", "upn" => "UPN", "sam" => Lang.T("Konto"),
        "dns" => "DNS", "vlan" => "VLAN", "eol" => Lang.T("Support-Ende (Tage)"), "lastlogon" => Lang.T("Zuletzt angemeldet (Tage)"),
        "kennwortalter" => Lang.T("Kennwortalter (Tage)"), "ablauf" => Lang.T("Resttage"), "gueltigbis" => Lang.T("Gültig bis"),
        _ => char.ToUpperInvariant(k[0]) + k[1..]
    };

    /// <summary>
    /// Lists the first 60 available columns as checkable items that stay open, so several can be
    /// toggled in one go. The raw key is added in parentheses when the caption differs from it
    /// beyond case. Each toggle sets _colsByUser and redraws the table at once.
    /// </summary>
    void ShowColumnMenu(Button anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        if (_availCols.Count == 0) menu.Items.Add(new MenuItem { Header = Lang.T("(zuerst suchen)"), IsEnabled = false });
        foreach (var c in _availCols.Take(60))
        {
            var col = c;
            var mi = new MenuItem
            {
                Header = Caption(c) + (Caption(c).Equals(c, StringComparison.OrdinalIgnoreCase) ? "" : "  (" + c + ")"),
                IsCheckable = true, IsChecked = _cols.Contains(c), StaysOpenOnClick = true
            };
            mi.Click += (_, _) => { _colsByUser = true; if (mi.IsChecked) _cols.Add(col); else _cols.Remove(col); BuildTable(); };
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    // ---- gespeicherte Suchen ----
    void FillSaved(string? select = null)
    {
        // Muted so that clearing the items and setting Text do not trigger a load via
        // SelectionChanged. Names are sorted ignoring case, and the tooltip shows the saved query.
        _suppress = true;
        _saved.Items.Clear();
        foreach (var s in SearchIndexService.Saved.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            _saved.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s, ToolTip = s.Query });
        if (select != null) _saved.Text = select;
        _suppress = false;
    }

    /// <summary>
    /// Restores free text, filters and columns, then schedules one debounced search through
    /// Changed. Columns count as user-chosen only if the saved search stored any; otherwise the
    /// next run picks defaults again.
    /// </summary>
    void Load(SearchIndexService.SavedSearch s)
    {
        _suppress = true;
        _query.Text = s.Query;
        _suppress = false;
        ApplyFilterState(s.Filters);
        _cols.Clear();
        foreach (var c in s.Columns) _cols.Add(c);
        _colsByUser = s.Columns.Count > 0;
        Changed();
    }

    /// <summary>
    /// The name comes from the combo text, or else from the first 60 characters of the built query.
    /// An existing search with the same name, compared ignoring case, is replaced. Only the raw
    /// free text is stored as Query, because the filters are stored separately and would otherwise
    /// be applied twice on loading.
    /// </summary>
    async Task SaveAsync()
    {
        var name = (_saved.Text ?? "").Trim();
        if (name.Length == 0) { var q = BuildQuery(); name = q.Length > 0 ? (q.Length > 60 ? q[..60] : q) : ""; }
        if (name.Length == 0) { _count.Text = Lang.T("Nichts zu speichern – zuerst Suchbegriff oder Filter angeben."); return; }
        var list = SearchIndexService.Saved.Where(x => !string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Columns are stored only when the user chose them, so loading an unsaved column set falls
        // back to the defaults.
        list.Add(new SearchIndexService.SavedSearch { Name = name, Query = _query.Text.Trim(), Filters = FilterState(), Columns = _colsByUser ? _cols.ToList() : new() });
        await SearchIndexService.SaveSearchesAsync(list);
        FillSaved(name);
        _count.Text = Lang.F("Suche „{0}“ gespeichert (je Profil).", name);
    }

    /// <summary>
    /// Deletes every saved search whose name matches the combo text ignoring case; if none matches,
    /// the list is left unsaved and a message is shown.
    /// </summary>
    async Task DeleteSavedAsync()
    {
        var name = (_saved.Text ?? "").Trim();
        var list = SearchIndexService.Saved.Where(x => !string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (list.Count == SearchIndexService.Saved.Count) { _count.Text = Lang.T("Keine gespeicherte Suche mit diesem Namen."); return; }
        await SearchIndexService.SaveSearchesAsync(list);
        FillSaved("");
        _count.Text = Lang.F("Gespeicherte Suche „{0}“ gelöscht.", name);
    }

    /// <summary>
    /// Does nothing; every display is rebuilt by RunAsync.
    /// </summary>
    public void Invalidate() { }

    /// <summary>
    /// Three sample query strings, each of the kind ShowAsync accepts as a string argument.
    /// </summary>
    public IEnumerable<object?> SmokeArgs()
    {
        yield return "typ:server os:2022";
        yield return "befund:hoch zustand:aktiv";
        yield return "ip:10.77.10.0/24";
    }

    /// <summary>
    /// Refreshes the saved list and subtitle. A non-blank string argument replaces the free text
    /// and clears filters and automatic column choice. It then searches at once, without the
    /// debounce.
    /// </summary>
    public async Task ShowAsync(object? arg)
    {
        FillSaved(null);
        UpdateSub();
        if (arg is string s && s.Trim().Length > 0)
        {
            _suppress = true;
            ResetFilters();
            _colsByUser = false;
            _query.Text = s.Trim();
            _suppress = false;
        }
        await RunAsync();
        // The focus is set later at Input priority, with the caret at the end of the query text.
        Dispatcher.BeginInvoke(new System.Action(() => { _query.Focus(); _query.CaretIndex = _query.Text.Length; }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    // ---- Hooks für den Smoke-Test ----
    internal void TestSetFilters(string[] groups, string[] sev, int state, string seen = "", string vlan = "")
    {
        // Only adds checks, without clearing earlier ones. The state index is not clamped here,
        // unlike in ApplyFilterState.
        _suppress = true;
        foreach (var g in groups ?? Array.Empty<string>()) if (_grp.TryGetValue(g, out var cb)) cb.IsChecked = true;
        foreach (var g in sev ?? Array.Empty<string>()) if (_sev.TryGetValue(g, out var cb)) cb.IsChecked = true;
        _state.SelectedIndex = state;
        _seen.Text = seen;
        _vlan.Text = vlan;
        _suppress = false;
    }
    internal void TestAddCondition(string f, string op, string v) => AddCondition(f, op, v);
    /// <summary>
    /// Clears filters, then sets the free text; no search is scheduled.
    /// </summary>
    internal void TestSetQuery(string q) { _suppress = true; ResetFilters(); _query.Text = q; _suppress = false; }
    /// <summary>
    /// Saves under the given name, clears filters and free text, loads the search again and
    /// compares the built query before and after; the result text starts with "gleich" or
    /// "ABWEICHUNG".
    /// </summary>
    internal async Task<string> TestSaveLoadAsync(string name)
    {
        _saved.Text = name;
        await SaveAsync();
        var before = BuildQuery();
        ResetFilters();
        _query.Text = "";
        // Looks the name up with exact case, while SaveAsync matches names ignoring case.
        var found = SearchIndexService.Saved.FirstOrDefault(x => x.Name == name);
        if (found != null) Load(found);
        return before == BuildQuery() ? Lang.F("gleich: {0}", before) : Lang.F("ABWEICHUNG: {0} ≠ {1}", before, BuildQuery());
    }

    /// <summary>
    /// Read-only views of the last hits and the last table's column headers, for the smoke test.
    /// </summary>
    internal IReadOnlyList<SearchEntry> TestHits => _hits;
    internal string[] TestColumns => _sec?.Columns ?? Array.Empty<string>();
}
