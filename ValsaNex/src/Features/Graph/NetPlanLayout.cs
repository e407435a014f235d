/*
 * Reads a JSON network plan of bands, nodes and edges into NpNode and NpEdge objects, links each
 * node to its parent and sorts every child list, and then lays the visible nodes out as a
 * GraphModel. Parse has to run first. Build reads the public settings fields (Site, ShowLeaves,
 * ShowUnscanned, Collapsed) and writes widths, positions and leaf stacks back into the shared
 * NpNode objects before copying them into GNode and GEdge. Infrastructure trees run left to right,
 * leaf roots form a block on the far right, and each distinct layer becomes a horizontal band; all
 * leaves share the band keyed 50. Tree edges get orthogonal routes, while every other edge is
 * dashed and marked NoPath.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Graph;

/// <summary>Layout-Modell: Knoten/Kanten wie vom LAN-Agent geliefert (Schema 2). Hier liegen ParentId, PortA/B,
/// Ebenen und Anker; <see cref="Build"/> berechnet daraus Positionen, Blatt-Stapel und Routen für das GraphModel.</summary>
public sealed class NetPlanLayout
{
    /// <summary>
    /// Keyed by Id, ignoring case. A later node with the same id replaces the earlier one before
    /// any parent linking happens.
    /// </summary>
    public readonly Dictionary<string, NpNode> Nodes = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<NpEdge> Edges = [];
    /// <summary>
    /// Titles keyed by layer number. Key 50 is the band that Build uses for every leaf.
    /// </summary>
    public readonly Dictionary<int, string> BandTitles = [];
    /// <summary>
    /// Ids whose descendants Build removes from view, counting them into a "+N" badge on the
    /// collapsed node.
    /// </summary>
    public readonly HashSet<string> Collapsed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty value turns the site filter off.
    /// </summary>
    public string Site = "";
    public bool ShowLeaves = true, ShowUnscanned = true;
    private const double NodeH = 40;
    private const double BandHead = 26;
    private const double InfraBand = 92;
    /// <summary>
    /// Vertical distance between stacked leaf rows. The leaf band is 38 + stackMax * 46 tall, so a
    /// stack of 3 gives 176 against 92 for each infrastructure band.
    /// </summary>
    private const double StackStep = 46;
    private const double Gap = 22;
    private const double RootGap = 70;
    private const double Indent = 16;

    public static NetPlanLayout Parse(JsonNode d)
    {
        var p = new NetPlanLayout();
        // If two bands share a layer, the later title wins.
        foreach (var b in J.A(d, "bands")) p.BandTitles[J.I(b, "layer")] = J.S(b, "title");
        foreach (var v in J.A(d, "nodes"))
        {
            var n = new NpNode
            {
                Id = J.S(v, "id"), Label = J.S(v, "label"), Sub = J.S(v, "sub"), Kind = J.S(v, "kind"), Role = J.S(v, "role"),
                ParentId = J.S(v, "parent"), Site = J.S(v, "site"), Floor = J.S(v, "floor"), Nav = J.S(v, "nav"), Query = J.S(v, "query"),
                Color = J.S(v, "color", "#CFD8DC"), Glyph = J.S(v, "glyph"), Tip = J.S(v, "tip"), Src = J.S(v, "src"),
                Anchor = J.S(v, "anchor"), Layer = J.I(v, "layer"), Count = J.I(v, "count"), Crit = J.I(v, "crit"), High = J.I(v, "high"),
                Scanned = J.B(v, "scanned", false), Dashed = J.B(v, "dashed"), Detail = v?["detail"],
            };
            // Each entry is converted with Int, and entries that give no number are skipped.
            foreach (var t in J.A(v, "vlans")) { var q = Int(t); if (q != null) n.Vlans.Add(q.Value); }
            // Only two-element arrays are kept, stored as label/value pairs.
            foreach (var t in J.A(v, "info"))
                if (t is JsonArray ja && ja.Count == 2) n.Info.Add((ja[0]?.ToString() ?? "", ja[1]?.ToString() ?? ""));
            p.Nodes[n.Id] = n;
        }
        foreach (var v in J.A(d, "edges"))
        {
            var e = new NpEdge
            {
                From = J.S(v, "from"), To = J.S(v, "to"), Kind = J.S(v, "kind"), Src = J.S(v, "src"), Conf = J.S(v, "conf"),
                PortA = J.S(v, "portA"), PortB = J.S(v, "portB"), Speed = J.S(v, "speed"), Lag = J.S(v, "lag"), Tip = J.S(v, "tip"),
                Note = J.S(v, "note"), Dashed = J.B(v, "dashed"), Tree = J.B(v, "tree"), Errors = J.D(v, "errors"),
            };
            foreach (var t in J.A(v, "vlans")) { var q = Int(t); if (q != null) e.Vlans.Add(q.Value); }
            // Edges whose ends name unknown nodes are dropped, because Build and the routes look
            // up both endpoints.
            if (p.Nodes.ContainsKey(e.From) && p.Nodes.ContainsKey(e.To)) p.Edges.Add(e);
        }
        // Linking runs only after every node is read, so node order in the JSON does not matter. A
        // node naming itself as parent is ignored.
        foreach (var n in p.Nodes.Values)
            if (n.ParentId.Length > 0 && p.Nodes.TryGetValue(n.ParentId, out var par) && par != n) { n.P = par; par.Kids.Add(n); }
        // A tree edge into a leaf child writes the port into the child's subtitle. For example,
        // PortA "12" and PortB "eth0" on a host give "Port 12 ↔ eth0".
        foreach (var e in p.Edges.Where(e => e.Tree))
            if (p.Nodes.TryGetValue(e.To, out var k) && k.Leaf && k.P?.Id == e.From && k.Kind != "endpoints" && e.PortA.Length > 0)
                k.PortSub = "Port " + e.PortA + (e.PortB.Length > 0 && k.Kind == "host" ? " ↔ " + e.PortB : "");
        // Children sort by device-kind rank, then by label ignoring case.
        foreach (var n in p.Nodes.Values) n.Kids.Sort((a, b) => Order(a).CompareTo(Order(b)) == 0 ? string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase) : Order(a).CompareTo(Order(b)));
        return p;
    }

    /// <summary>
    /// Integers pass through, doubles are truncated (10.7 becomes 10), and anything else is parsed
    /// from its text. Non-values and unparseable text give null.
    /// </summary>
    private static int? Int(JsonNode v) { if (v is not JsonValue jv) return null; if (jv.TryGetValue(out int i)) return i; if (jv.TryGetValue(out double d)) return (int)d; return int.TryParse(jv.ToString(), out var x) ? x : null; }
    /// <summary>Sortierreihenfolge nach Geräteart: Firewall, Gateway, Switch, AP, Host, Server, Sonstige, Endgeräte.</summary>
    private static int Order(NpNode n) => n.Kind switch { "firewall" => 0, "gateway" => 1, "switch" => 2, "ap" => 3, "host" => 4, "server" => 5, "endpoints" => 7, _ => 6 };
    /// <summary>
    /// Looks up by exact id first, then by label ignoring case, then by the node's own Matches
    /// test.
    /// </summary>
    public NpNode? Find(string q) => Nodes.TryGetValue(q, out var n) ? n : Nodes.Values.FirstOrDefault(x => string.Equals(x.Label, q, StringComparison.OrdinalIgnoreCase)) ?? Nodes.Values.FirstOrDefault(x => x.Matches(q));

    /// <summary>Ebenen-Schichtung, Blatt-Stapel und orthogonale Routen der sichtbaren Knoten.</summary>
    public GraphModel Build()
    {
        // Visibility starts with every node, and each filter below only removes nodes.
        var vis = new HashSet<NpNode>(Nodes.Values);
        if (!ShowLeaves) vis.RemoveWhere(n => n.Leaf);
        // Standortwahl filtert hart.
        if (!string.IsNullOrEmpty(Site))
        {
            var keep = new HashSet<NpNode>();
            // Matching nodes are kept together with all their ancestors, so their trees stay
            // connected up to the root.
            foreach (var n in Nodes.Values.Where(n => string.Equals(n.Site, Site, StringComparison.OrdinalIgnoreCase))) for (var x = n; x != null; x = x.P) keep.Add(x);
            foreach (var n in Nodes.Values.Where(n => n.Kind == "internet" && (string.IsNullOrEmpty(n.Site) || string.Equals(n.Site, Site, StringComparison.OrdinalIgnoreCase)))) keep.Add(n);
            vis.IntersectWith(keep);
        }
        if (!ShowUnscanned)
        {
            // A node counts as seen if it is scanned (or an endpoints group) and still visible, or
            // if any descendant is seen.
            bool Seen(NpNode n) => (n.Scanned || n.Kind == "endpoints") && vis.Contains(n) || n.Kids.Any(Seen);
            // Unscanned infrastructure survives only when it leads to something seen, so paths to
            // scanned devices stay intact.
            vis.RemoveWhere(n => !n.Scanned && n.Kind != "endpoints" && n.Kind != "internet" && !n.Kids.Any(Seen));
        }
        // versteckte Nachfahren zaehlen (gedaempftes "+N")
        var hidden = new Dictionary<NpNode, int>();
        foreach (var n in Nodes.Values.Where(n => Collapsed.Contains(n.Id) && vis.Contains(n)))
        {
            int cnt = 0;
            // The walk recurses through all children whatever their visibility. Only nodes
            // actually removed here are counted, so nodes hidden by earlier filters add nothing to
            // the badge.
            void Cnt(NpNode x) { foreach (var c in x.Kids) { if (vis.Remove(c)) cnt++; Cnt(c); } }
            Cnt(n); hidden[n] = cnt;
        }
        // Ankerbaum der sichtbaren Knoten
        var kids = vis.ToDictionary(n => n, _ => new List<NpNode>());
        var roots = new List<NpNode>();
        // Ordered iteration makes both the child lists and the roots come out by kind rank, then
        // label.
        foreach (var n in vis.OrderBy(Order).ThenBy(n => n.Label, StringComparer.OrdinalIgnoreCase))
        {
            var par = Parent(n);
            // A non-leaf under a leaf becomes a root of its own, so kids of a leaf hold only
            // leaves.
            if (par != null && par.Leaf && !n.Leaf) par = null;            // Leaf-Parent ist Darstellung, nicht Besitz
            if (par != null) kids[par].Add(n); else roots.Add(n);
        }
        // Blatt-Wurzeln bilden den Endgeräte-Block rechts neben den Bäumen
        foreach (var n in vis) n.W = Measure(n);
        // Every leaf is mapped to layer 50, and each distinct layer value gets one band.
        var layers = vis.Select(n => n.Leaf ? 50 : n.Layer).Distinct().OrderBy(x => x).ToList();
        double endX = 20; var blockHosts = new List<NpNode>(); var blockDepth = new Dictionary<NpNode, int>();
        // Collects each leaf root and its leaf descendants in depth-first order with their depth,
        // which later sets both indentation and row.
        void AddHost(NpNode h, int hd) { blockHosts.Add(h); blockDepth[h] = hd; foreach (var c in kids[h]) if (c.Leaf) AddHost(c, hd + 1); }
        foreach (var r in roots.Where(r => r.Leaf).ToList()) AddHost(r, 0);
        var attached = new Dictionary<NpNode, List<NpNode>>();
        // A childless internet root is placed beside the tree of its anchor. It is skipped if the
        // anchor is hidden, or if the anchor's root is itself or is no longer a root.
        foreach (var r in roots.Where(r => r.Kind == "internet" && kids[r].Count == 0 && r.Anchor.Length > 0).ToList()) // kinderlose Internet-Knoten neben die Wurzel ihres Ankers
        {
            if (!Nodes.TryGetValue(r.Anchor, out var anch) || !vis.Contains(anch)) continue;
            var ab = Ancestor(anch);
            if (ab == r || !roots.Contains(ab)) continue;
            if (!attached.TryGetValue(ab, out var list)) attached[ab] = list = [];
            list.Add(r); roots.Remove(r);
        }
        foreach (var n in roots.Where(r => !r.Leaf).ToList())
        {
            // Each infrastructure root is laid out at endX, followed by RootGap 70 before the next
            // tree.
            endX += Subtree(n, endX) + RootGap;
            if (attached.TryGetValue(n, out var list))
            {
                // Attached nodes line up starting right of the root's centre. endX moves past them
                // if they reach further than the tree did.
                double ax = n.X + n.W / 2 + Gap;
                foreach (var a in list) { a.Stack = []; a.X = ax + a.W / 2; ax += a.W + Gap; }
                endX = System.Math.Max(endX, ax - Gap + RootGap);
            }
        }
        // The block begins where the last tree ended, indented 16 per depth level.
        foreach (var r in blockHosts) { r.Stack = []; r.X = endX + Indent * blockDepth[r] + r.W / 2; }

        // The tallest stack, counting the right-hand block, sets the height of the leaf band.
        int stackMax = System.Math.Max(blockHosts.Count, vis.Where(n => !n.Leaf && n.Stack != null).Select(n => n.Stack!.Count).DefaultIfEmpty(0).Max());
        var bandOf = new Dictionary<int, double>();
        var model = new GraphModel { TwoLine = true, PathMode = true, PortLabels = true, FitTop = true };
        double y = 10;
        foreach (var layer in layers)
        {
            double bandH = layer >= 50 ? 38 + System.Math.Max(1, stackMax) * StackStep : InfraBand; // Blatt-Band wächst mit dem höchsten Stapel
            bandOf[layer] = y;
            // Uses the supplied title if there is one, otherwise a fixed leaf title or "Ebene"
            // plus the layer number.
            model.Bands.Add((BandTitles.TryGetValue(layer, out var t) ? t : layer >= 50 ? Lang.T("Access Points · Hosts & Server · Endgeräte") : $"Ebene {layer}", y, bandH));
            y += bandH + 8;
        }
        // Infrastructure nodes sit 52 below their band top (26 header + 20 + 6).
        foreach (var n in vis) if (!n.Leaf) n.Y = bandOf[n.Layer] + BandHead + 20 + 6; // Kopfzeile+Icon-Band
        // The i-th entry of every stack and of the block gets the same Y (band top + 52 + i * 46),
        // so leaf rows line up across trees. This runs only when a leaf band exists.
        if (bandOf.TryGetValue(50, out var koerbeY))                        // Stack-Leaves bzw. Endgeräte-Reihe (identische Y)
        {
            foreach (var n in vis.Where(n => !n.Leaf && n.Stack != null)) for (int i = 0; i < n.Stack!.Count; i++) n.Stack[i].node.Y = koerbeY + BandHead + 20 + 6 + i * StackStep;
            for (int i = 0; i < blockHosts.Count; i++) blockHosts[i].Y = koerbeY + BandHead + 20 + 6 + i * StackStep;
        }

        foreach (var n in vis)
        {
            // Built the same way as in Measure, so the drawn text matches the measured width.
            var sub = n.PortSub.Length > 0 ? (n.Sub.Length > 0 ? n.PortSub + " · " + n.Sub : n.PortSub) : n.Sub;
            // Ext flags unscanned infrastructure. Badge shows the count of descendants hidden by
            // collapsing.
            var gn = new GNode { Id = n.Id, Label = n.Label, Sub = sub.Length > 0 ? sub : n.KindText, Kind = n.Kind, Tip = n.Tip, Nav = n.Nav, Query = n.Query,
                X = n.X, Y = n.Y, W = n.W, H = NodeH, Fill = Theme.Brush(n.Color), Glyph = n.Glyph, Dashed = n.Dashed, Ext = !n.Scanned && n.Kind != "endpoints" && n.Kind != "internet",
                Data = n, Badge = hidden.TryGetValue(n, out int hc) && hc > 0 ? "+" + hc : null };
            model.Nodes.Add(gn);
        }
        var mute = Theme.Brush("#78909C"); var wan = Theme.Brush("#455A64"); var dashed = Theme.Brush("#9AA7B0"); var err = Theme.Brush("#EF6C00"); var logless = Theme.Brush("#8E7CC3");
        foreach (var e in Edges)
        {
            // Edges touching a hidden node are not drawn.
            if (!Nodes.TryGetValue(e.From, out var f) || !Nodes.TryGetValue(e.To, out var t) || !vis.Contains(f) || !vis.Contains(t)) continue;
            // Only an edge marked tree whose From is the direct visible anchor parent of To gets
            // routed. Every other edge is drawn dashed in the "logless" colour.
            bool treeEdge = e.Tree && Parent(t) == f;
            var ge = new GEdge { From = f.Id, To = t.Id, Cat = e.Kind, Tip = e.Tip, Count = 1, Directed = false, Data = e,
                Dashed = e.Dashed || !treeEdge, NoPath = !treeEdge, Thick = e.Kind == "agg" ? 1 : SpeedThick(e.Speed),
                Stroke = !treeEdge ? logless : e.Kind == "wan" ? wan : e.Dashed ? dashed : e.Errors > 0 ? err : mute };
            if (treeEdge)
            {
                // fs is captured because TrunkX is read when the route is drawn.
                var fs = f; // Blätter hängen über die TrunkX-Bahn des Elternknotens
                // Route goes down 10 below the parent's centre, across to the parent's trunk line,
                // down to the leaf's centre height, then right to the leaf's left edge.
                if (t.Leaf && !f.Leaf) ge.Route = g => { var fr = g.A.Bounds; var tr = g.B.Bounds; double fy = fr.Bottom + 10;
                    return new() { new Point(g.A.X, fr.Bottom), new Point(g.A.X, fy), new Point(fs.TrunkX, fy), new Point(fs.TrunkX, g.B.Y), new Point(tr.Left, g.B.Y) }; };
                else if (t.Leaf && f.Leaf) ge.Route = g => { var fr = g.A.Bounds; var tr = g.B.Bounds; double fx = fr.Left + 8;
                    return new() { new Point(fx, fr.Bottom), new Point(fx, g.B.Y), new Point(tr.Left, g.B.Y) }; };
                else
                {
                    // Drops 10 below the parent, runs across to the child's centre, then down to
                    // its top. Port labels are placed beside that last vertical segment.
                    ge.Route = g => { var fr = g.A.Bounds; var tr = g.B.Bounds; double fy = fr.Bottom + 10; var pts = new List<Point> { new(g.A.X, fr.Bottom), new(g.A.X, fy), new(g.B.X, fy), new(g.B.X, tr.Top) };
                        g.PosA = new Point(g.B.X + 4, fy + 2); g.PosB = new Point(g.B.X + 4, tr.Top - 15); return pts; };
                    ge.LabelA = e.PortA; ge.LabelB = e.PortB;
                }
            }
            model.Edges.Add(ge);
        }
        // Width covers all trees and the widest indented block entry, plus 20, with a minimum of
        // 600.
        model.Width = System.Math.Max(600, endX + (blockHosts.Count > 0 ? blockHosts.Max(b => b.W + Indent * blockDepth[b]) + 20 : 0));
        model.Height = y + 10;
        model.Message = vis.Count == 0 ? Lang.T("Keine Geräte für diese Auswahl.") : "";
        model.Finish();
        return model;

        // Nächster sichtbarer Vorfahr; liegt dazwischen ein versteckter Knoten, gibt es keinen Anker.
        NpNode? Parent(NpNode n)
        {
            // Returns the ancestor only if it is the direct parent. A hidden parent in between
            // also makes Ancestor stop at that gap.
            for (var a = n.P; a != null; a = a.P)
                if (vis.Contains(a)) { if (a != n.P) return null; return a; }
            return null;
        }

        // Wurzel des sichtbaren Ankerbaums.
        NpNode Ancestor(NpNode n)
        {
            var a = n;
            // Climbs through Parent until no visible direct parent remains.
            for (var p = Parent(a); p != null; p = Parent(a)) a = p;
            return a;
        }

        // Legt den Teilbaum ab x0 aus: Blatt-Stapel links, Infrastruktur-Kinder daneben; liefert die Breite.
        double Subtree(NpNode n, double x0)
        {
            // For example, with n.W 120 and one leaf of width 110 at depth 0: stackW = 110 + 26 =
            // 136 and w = max(120, 136) = 136. n.X is then x0 + 68 and the leaf's X is x0 + 26 +
            // 55.
            var inner = kids[n].Where(k => !k.Leaf).ToList();
            var stack = new List<(NpNode node, int depth)>();
            // Descends only through leaf children, matching the rule that kids of a leaf are
            // leaves.
            void Collect(NpNode p, int depth) { foreach (var c in kids[p]) if (c.Leaf) { stack.Add((c, depth)); Collect(c, depth + 1); } }
            Collect(n, 0);
            n.Stack = stack;
            double stackW = stack.Count > 0 ? stack.Max(s => s.node.W + Indent * s.depth) + BandHead : 0;
            // Inner children start to the right of the leaf stack plus Gap.
            double x = x0 + (stackW > 0 ? stackW + Gap : 0);
            double start = x;
            foreach (var k in inner) x += Subtree(k, x) + Gap;
            double innerW = inner.Count > 0 ? x - Gap - start : 0;
            double w = System.Math.Max(n.W, (stackW > 0 ? stackW : 0) + (inner.Count > 0 ? (stackW > 0 ? Gap : 0) + innerW : 0));
            // The parent is centred over the span of its inner children, then pushed right if it
            // would overhang x0.
            n.X = inner.Count > 0 ? (start + start + innerW) / 2 : x0 + w / 2;
            if (inner.Count > 0 && n.X - n.W / 2 < x0) n.X = x0 + n.W / 2;
            // The trunk line sits 12 inside the subtree's left edge, and leaf-to-parent routes run
            // along it.
            n.TrunkX = x0 + 12;
            n.StackLeft = x0 + BandHead;
            foreach (var (leaf, depth) in stack) leaf.X = n.StackLeft + Indent * depth + leaf.W / 2;
            return w;
        }
    }

    /// <summary>Messbreiten-Cache für WPF-FormattedText.</summary>
    private static readonly Dictionary<string, double> _mw = [];
    /// <summary>Textbreite je Schriftgröße und -stärke, zwischengespeichert.</summary>
    private static double TextW(string s, double size, bool bold)
    {
        // Key combines the weight flag, font size and text, for example "b11.5|Router".
        var key = (bold ? "b" : "n") + size.ToString() + "|" + (s ?? "");
        if (!_mw.TryGetValue(key, out var v)) _mw[key] = v = GfxUi.Text(s ?? "", size, Brushes.Black, bold, 1).Width;
        return v;
    }

    /// <summary>Knotenbreite: max(Name, Untertitel) + Icon 18 + 20 + 8, min 110.</summary>
    private static double Measure(NpNode n)
    {
        // A port subtitle is prefixed to Sub, and the kind text is used when both are empty.
        var sub = n.PortSub.Length > 0 ? (n.Sub.Length > 0 ? n.PortSub + " · " + n.Sub : n.PortSub) : n.Sub.Length > 0 ? n.Sub : n.KindText;
        // A label 60 wide and a subtitle 40 wide give 60 + 46 = 106, which is raised to the
        // minimum of 110.
        return System.Math.Max(110, System.Math.Max(TextW(n.Label, 11.5, true), TextW(sub, 8.5, false)) + 18 + 20 + 8);
    }

    /// <summary>Linkstärke aus der Speed-Zeichenkette ("10G"/"2.5G"/"1G"/"100M"): 10G dick, 2.5G mittel, 1G dünn.</summary>
    private static double SpeedThick(string speed)
    {
        // Missing or unparseable speeds get the medium-thin default of 1.5.
        if (string.IsNullOrEmpty(speed)) return 1.5;
        double v; if (!double.TryParse(speed.TrimEnd('G', 'M'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) return 1.5;
        // A "G" suffix multiplies by 1000, and anything else counts as Mbit, so "2.5G" becomes
        // 2500 (2.2) and "100M" becomes 100 (1.1).
        double mbit = speed.EndsWith("G") ? v * 1000 : v;
        if (mbit >= 10000) return 2.8; if (mbit >= 2500) return 2.2; if (mbit >= 1000) return 1.6; return 1.1;
    }
}
