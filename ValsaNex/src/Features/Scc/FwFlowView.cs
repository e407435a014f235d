using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ValsaNex.Core;

namespace ValsaNex.Features.Scc;

/// <summary>
/// Regelgrafik als Matrix Quelle × Ziel (Zonen): je Feld erlaubende und blockierende Regeln; ein Klick
/// setzt den Fokus auf diesen Weg und listet seine Regeln (Klick: Regeldetail in der Liste).
/// </summary>
internal sealed class FwFlowView : DockPanel
{
    /// <summary>Selbsttest: Kennzahlen der Grafik bzw. des letzten Fokus.</summary>
    public static string LastSmoke = "";

    readonly string? _fw;
    readonly Action<string> _toRule;
    readonly TextBlock _head = FwUi.Muted("");
    readonly ScrollViewer _matrix = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420 };
    readonly StackPanel _focus = new() { Margin = new Thickness(0, 8, 0, 0) };
    List<JsonNode> _rules = new();
    /// <summary>
    /// The single load task shared by Loaded, SmokeAsync and FocusLinkAsync.
    /// </summary>
    Task? _load;

    public FwFlowView(string? fw, Action<string> toObject, Action<string> toRule)
    {
        _fw = fw; _toRule = toRule;
        SetDock(_head, Dock.Top); Children.Add(_head);
        SetDock(_matrix, Dock.Top); Children.Add(_matrix);
        Children.Add(new ScrollViewer { Content = _focus, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Loaded += async (_, _) => await EnsureAsync();
    }

    /// <summary>
    /// Loads only once. Later calls await the same task, including after a failed load, which is
    /// not retried.
    /// </summary>
    Task EnsureAsync() => _load ??= LoadAsync();

    async Task LoadAsync()
    {
        var r = await AppState.TryCall("fwGraph", new { fw = _fw });
        if (r == null) { _head.Text = Lang.T("Regelgrafik konnte nicht geladen werden."); return; }
        // Disabled rules appear only in the list, not in the graph.
        _rules = J.A(r, "rules").Where(x => J.B(x, "enabled", true)).Select(x => x!).ToList();
        _head.Text = Lang.F("Zugriffsrichtlinie {0} – Standardaktion {1}. Klick auf Knoten, Linie oder Matrixfeld: Fokus mit Details (nur dieser Weg); Doppelklick im Fokus: weiter vertiefen. Dicke Linie = viele Regeln.{2}", J.S(r, "policy"), J.S(r, "defaultAction"), "");
        // With no active rules, no matrix is built and the focus area shows a note instead.
        if (_rules.Count == 0) { _focus.Children.Add(FwUi.Muted(Lang.T("Keine aktiven Zugriffsregeln."))); return; }
        var src = Zones("src"); var dst = Zones("dst");
        var g = new Grid();
        // One extra column and one extra row hold the zone headers at index 0.
        for (int i = 0; i <= dst.Count; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int i = 0; i <= src.Count; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell(g, 0, 0, new TextBlock { Text = Lang.T("Quelle ↓ / Ziel →"), Opacity = .7 });
        for (int c = 0; c < dst.Count; c++) Cell(g, 0, c + 1, new TextBlock { Text = dst[c], FontWeight = FontWeights.SemiBold });
        for (int row = 0; row < src.Count; row++)
        {
            Cell(g, row + 1, 0, new TextBlock { Text = src[row], FontWeight = FontWeights.SemiBold });
            for (int c = 0; c < dst.Count; c++)
            {
                var (s, d) = (src[row], dst[c]);
                var on = Pair(s, d);
                if (on.Count == 0) continue;
                // Actions starting with BLOCK count as blocking, and the rest show as ◦. For
                // example, 5 rules with 2 allowing and 1 blocking read "✓2 ✗1 ◦2". The cell is
                // coloured as allowing once any rule allows.
                int allow = on.Count(Allows), block = on.Count(x => J.S(x, "action").StartsWith("BLOCK"));
                var b = new Button
                {
                    Content = $"✓{allow} ✗{block}" + (on.Count > allow + block ? $" ◦{on.Count - allow - block}" : ""),
                    Padding = new Thickness(6, 2, 6, 2), Background = FwUi.ActionBrush(allow > 0 ? "ALLOW" : "BLOCK"), Foreground = Graph.GfxUi.TextOn(FwUi.ActionBrush(allow > 0 ? "ALLOW" : "BLOCK")),
                    ToolTip = Lang.F("{0} → {1}\n{2} erlaubend, {3} blockierend{4}{5}{6}\nKlick: Fokus auf dieses Zonenpaar", s, d, allow, block, "", "", "")
                };
                // s, d and on are per-cell locals, so each button focuses its own pair.
                b.Click += (_, _) => Focus(s + " → " + d, on);
                Cell(g, row + 1, c + 1, b);
            }
        }
        _matrix.Content = g;
        // Edges are the non-empty cells. For example, source zones a and b with target zones b and
        // c count as 3 nodes.
        LastSmoke = Lang.F("{0} Knoten, {1} Kanten, {2} Regeln, Matrix {3}×{4}", src.Union(dst).Count(), src.Sum(s => dst.Count(d => Pair(s, d).Count > 0)), _rules.Count, src.Count, dst.Count);
    }

    static bool Allows(JsonNode x) => J.S(x, "action") is "ALLOW" or "PERMIT" or "TRUST" or "FASTPATH";

    /// <summary>
    /// "any" appears only when no rule names a zone on that side. The list is sorted and never
    /// empty.
    /// </summary>
    List<string> Zones(string side) => _rules.SelectMany(x => J.Strings(x, side)).DefaultIfEmpty("any").Distinct().OrderBy(z => z).ToList();

    // A rule without zones on a side applies to every zone there ("any").
    List<JsonNode> Pair(string s, string d) => _rules.Where(x => On(x, "src", s) && On(x, "dst", d)).ToList();
    static bool On(JsonNode x, string side, string zone) => J.Strings(x, side).DefaultIfEmpty("any").Contains(zone);

    static void Cell(Grid g, int r, int c, FrameworkElement e) { e.Margin = new Thickness(2); Grid.SetRow(e, r); Grid.SetColumn(e, c); g.Children.Add(e); }

    /// <summary>Fokus: die Regeln eines Wegs als Links zum Regeldetail.</summary>
    void Focus(string title, List<JsonNode> rules)
    {
        _focus.Children.Clear();
        _focus.Children.Add(FwUi.Head(Lang.F("Fokus: {0}", title) + Lang.F("  ·  {0} Regel(n)", rules.Count), 13.5));
        foreach (var x in rules)
        {
            var t = new TextBlock { Margin = new Thickness(0, 1, 0, 1), TextWrapping = TextWrapping.Wrap };
            var key = J.S(x, "key");
            var l = new Hyperlink(new Run(Lang.F("Regel #{0} · {1}", J.S(x, "n"), J.S(x, "name"))));
            // key is per row, so each link opens its own rule.
            l.Click += (_, _) => _toRule(key);
            t.Inlines.Add(new Run(J.S(x, "action") + "  "));
            t.Inlines.Add(l);
            _focus.Children.Add(t);
        }
        // Matches the focus heading, for the self-test.
        LastSmoke = Lang.F("Fokus: {0}", title) + Lang.F("  ·  {0} Regel(n)", rules.Count);
    }

    /// <summary>Selbsttest: Grafik (bzw. Matrix) aufbauen und die Kennzahlen melden.</summary>
    public async Task SmokeAsync(string sub) => await EnsureAsync();

    /// <summary>Fokus nach Art („fokus:zone:auto“, „fokus:rule:auto“ …): das erste passende Element.</summary>
    public async Task FocusLinkAsync(string sub)
    {
        await EnsureAsync();
        if (_rules.Count == 0) return;
        // "fokus:zone:auto" gives "zone". A missing second part gives "" and falls through to the
        // pair focus.
        string kind = sub.Split(':').ElementAtOrDefault(1) ?? "";
        var first = _rules[0];
        // Zones never returns an empty list, so [0] always exists once there are rules.
        string zs = Zones("src")[0], zd = Zones("dst")[0];
        // The zone focus takes rules that have the zone on either side.
        if (kind == "zone") Focus(zs, _rules.Where(x => On(x, "src", zs) || On(x, "dst", zs)).ToList());
        else if (kind == "rule") SelectRule(J.S(first, "key"));
        else { var s = J.Strings(first, "src").DefaultIfEmpty("any").First(); var d = J.Strings(first, "dst").DefaultIfEmpty("any").First(); Focus(s + " → " + d, Pair(s, d)); }
    }

    /// <summary>Fokus auf eine Regel.</summary>
    public void SelectRule(string key)
    {
        var x = _rules.FirstOrDefault(r => J.S(r, "key") == key);
        // An unknown key changes nothing.
        if (x != null) Focus(Lang.F("Regel #{0} {1}", J.S(x, "n"), J.S(x, "name")), [x]);
    }
}
