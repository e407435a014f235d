/*
 * Turns a subset of Mermaid flowchart text into positioned nodes and edge routes, and then into a
 * WPF Canvas. Parse reads the header and statements into Nodes and Edges. Unless nothing usable or
 * more than 150 nodes came out, it calls Layout itself, so every graph it returns already has
 * coordinates, Routes and a size. Layout runs a layered pipeline: ranks from a topological order,
 * dummy slots on long edges, barycenter ordering, cross-axis placement, layer spacing, routes and
 * collision-checked label boxes. Draw only reads that result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using ValsaNex.Core;

namespace ValsaNex.Features.Assistant;

/// <summary>Small Mermaid graph subset: flowchart/graph TD|LR, plain nodes and
/// labelled links, dotted and thick edge styles; subgraphs are flattened.
/// Level assignment, ordering and routing are handled natively, so edge-heavy
/// diagrams stay readable instead of collapsing into one wide row.</summary>
public sealed class MermaidGraph
{
    /// <summary>
    /// Keyed by the Mermaid id, so repeated mentions of an id share one Node.
    /// </summary>
    public readonly Dictionary<string, Node> Nodes = new();
    /// <summary>
    /// After Parse only complete links remain, and each From and To is a key of Nodes.
    /// </summary>
    public readonly List<Edge> Edges = new();
    /// <summary>
    /// Filled by Layout with one Route per edge, in the order of Edges.
    /// </summary>
    public readonly List<Route> Routes = new();
    /// <summary>
    /// Set for LR and RL headers; it decides which axis holds the layers (main axis) and which one
    /// orders nodes within a layer (cross axis) in layout and drawing.
    /// </summary>
    public bool Horizontal;
    /// <summary>
    /// Canvas size computed at the end of Layout, including margins, same-layer lanes and label
    /// boxes.
    /// </summary>
    public double Width, Height;

    /// <summary>
    /// Group 1 is the id; groups 3 to 11 each capture the label of one bracket form, and Parse
    /// turns the index of the matching group into the shape.
    /// </summary>
    private static readonly Regex NodeRx = new(
        @"^([A-Za-z0-9_äöüÄÖÜ]+(?:[\-\.][A-Za-z0-9_äöüÄÖÜ]+)*)\s*(\[\[(.+?)\]\]|\[\((.+?)\)\]|\(\((.+?)\)\)|\(\[(.+?)\]\)|\[(.+?)\]|\((.+?)\)|\{\{(.+?)\}\}|\{(.+?)\}|>(.+?)\])?");

    /// <summary>
    /// The first alternative takes an arrow token in group 1 with an optional |label| in group 2,
    /// and its lookahead refuses the inline-text form; the second takes the form '-- text --&gt;'
    /// with the text in group 3 and the closing arrow in group 4.
    /// </summary>
    private static readonly Regex LinkRx = new(
        @"^\s*(?!(?:--|==|-\.)(?![ox]\s)\s*[^>\-=|]+?\s*(?:-{2,}>|={2,}>|\.->|---))(<?(?:-{2,}|={2,}|-\.+-?)(?:>|o|x)?)\s*(?:\|([^|]*)\|)?\s*|^\s*(?:--|==|-\.)\s*([^>\-=|]+?)\s*(-{2,}>|={2,}>|\.->|---)\s*");
    // Segoe UI for both layout and drawing, so both measure identical strings.
    private static readonly FontFamily Font = new("Segoe UI");
    private static readonly Typeface Face = new(Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    /// <summary>
    /// Point sizes of node text and edge label text; MaxText is the wrap width for node labels.
    /// </summary>
    private const double FontSize = 12.5, LabelFont = 11;
    private const double MaxText = 210;
    /// <summary>Clear gap between neighbours within a layer.</summary>
    private const double GapCross = 30;

    /// <summary>
    /// X, Y is the top-left corner and W, H the outer size of the drawn shape, all set by Layout.
    /// </summary>
    public sealed class Node
    {
        public string Id = "", Label = "";
        public string Shape = "rect";
        public int Layer, Order;
        public double X, Y, W, H;
    }
    /// <summary>
    /// To stays null while a link is open, until the next node in the statement closes it.
    /// </summary>
    public sealed class Edge
    {
        public string From = "", To = null!;
        public string? Label;
        public bool Dashed, Thick, Arrow = true;
    }
    /// <summary>
    /// Back marks a same-layer edge drawn as a straight lane beside the nodes; Reversed marks an
    /// edge pointing against the layer order. Points run from the source side to the target, and
    /// LabelBox stays Empty without a label.
    /// </summary>
    public sealed class Route
    {
        public Edge Edge = null!;
        public bool Back, Reversed;
        public List<Point> Points = new();
        public Rect LabelBox = Rect.Empty;
    }
    /// <summary>
    /// A real node or a dummy (Real null) standing in for a long edge in one crossed layer. Cross
    /// holds the order index during ordering and later the pixel center on the cross axis; Up and
    /// Down link slots of neighbouring layers along edge chains.
    /// </summary>
    private sealed class Slot
    {
        public Node? Real;
        public int Layer;
        public double Cross, Size;
        public readonly List<Slot> Up = new(), Down = new();
    }
    /// <summary>
    /// Returns null for empty input, a missing flowchart/graph header, no nodes or more than 150
    /// nodes; otherwise the graph comes back laid out.
    /// </summary>
    public static MermaidGraph? Parse(string src)
    {
        var lines = (src ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("%%")).ToList();
        if (lines.Count == 0) return null;
        // The direction is optional; BT and RL are laid out like TD and LR, since only Horizontal
        // is kept.
        var h = Regex.Match(lines[0], @"^(flowchart|graph)\s*(TD|TB|BT|LR|RL)?", RegexOptions.IgnoreCase);
        if (!h.Success) return null;
        var g = new MermaidGraph { Horizontal = h.Groups[2].Value.ToUpperInvariant() is "LR" or "RL" };

        foreach (string raw in lines.Skip(1))
        {
            if (Regex.IsMatch(raw, @"^(subgraph|end\b|classDef|class\s|style\s|linkStyle|click\s|direction\s)", RegexOptions.IgnoreCase))
                continue;                       // no use for styling or grouping native drawing
            // Each statement is read as an alternating chain of node, link, node.
            foreach (string stmt in raw.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                string s = stmt;
                // prev is null at the start of a statement, so its first node never closes a link
                // left open by an earlier statement.
                string? prev = null;
                while (s.Length > 0)
                {
                    var n = NodeRx.Match(s);
                    if (!n.Success || n.Length == 0) break;                 // unknown syntax: skip line
                    string id = n.Groups[1].Value;
                    string? label = null;
                    string shape = "rect";
                    // Only one label group can match; e.g. A((x)) hits group 5 and becomes a
                    // circle, A{x} hits group 10 and becomes a diamond, while [[..]], [..] and
                    // >..] stay rectangles.
                    for (int i = 3; i <= 11; i++)
                        if (n.Groups[i].Success)
                        {
                            label = n.Groups[i].Value;
                            shape = i switch { 5 => "circle", 6 => "round", 8 => "round", 9 or 10 => "diamond", 4 => "db", _ => "rect" };
                            break;
                        }
                    // The first mention creates the node labelled with its id; a later mention
                    // with brackets replaces label and shape, a bare mention keeps them.
                    if (!g.Nodes.TryGetValue(id, out var node)) g.Nodes[id] = node = new Node { Id = id, Label = id };
                    // Quotes are removed and <br> or <br/> become line breaks, which both Measure
                    // and the TextBlock honour.
                    if (label != null) { node.Label = label.Trim().Trim('"').Replace("<br>", "\n").Replace("<br/>", "\n"); node.Shape = shape; }
                    s = s.Substring(n.Length).TrimStart();

                    // This node closes the link left open by the previous one.
                    if (prev != null && g.Edges.Count > 0 && g.Edges[^1].To == null) g.Edges[^1].To = id;

                    // After '&' the next node is read without opening an edge from this one.
                    if (s.StartsWith("&")) { s = s.Substring(1).TrimStart(); prev = id; continue; }
                    var l = LinkRx.Match(s);
                    if (!l.Success || l.Length == 0) break;
                    // Only one LinkRx alternative matches, so token and label come from groups 1
                    // and 2 or from groups 4 and 3.
                    string arrow = l.Groups[1].Success && l.Groups[1].Value.Length > 0 ? l.Groups[1].Value : l.Groups[4].Value;
                    string? text = l.Groups[2].Success && l.Groups[2].Value.Length > 0 ? l.Groups[2].Value : l.Groups[3].Value;
                    // The flags follow the token: '-.->' is dashed with an arrow, '==>' thick with
                    // an arrow, '---' plain without one.
                    g.Edges.Add(new Edge { From = id, Label = text?.Trim().Trim('"'),
                        Dashed = arrow.Contains('.'), Thick = arrow.Contains('='), Arrow = arrow.EndsWith(">") });
                    s = s.Substring(l.Length).TrimStart();
                    prev = id;
                }
            }
        }
        // Links with no target, such as a statement ending in '-->', are dropped.
        g.Edges.RemoveAll(e => e.To == null);
        if (g.Nodes.Count == 0 || g.Nodes.Count > 150) return null;    // beyond the overview role: code instead

        g.Layout();
        return g;
    }

    /// <summary>WPF text size, wrapped at the given maximum width.</summary>
    public static Size Measure(string text, double size, double maxWidth)
    {
        // Width includes trailing whitespace; both sizes are rounded up, and width gets one extra
        // pixel. pixelsPerDip is fixed at 1.0, so no visual is needed.
        var f = new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Face, size, Brushes.Black, 1.0) { MaxTextWidth = maxWidth, Trimming = TextTrimming.None };
        return new Size(Math.Ceiling(f.WidthIncludingTrailingWhitespace) + 1, Math.Ceiling(f.Height));
    }

    // Layered layout: level assignment, ordering, coordinates, routing and
    // label placement.
    private void Layout()
    {
        // Sizes come first because every later step uses them; e.g. a 40x17 label gives W =
        // max(72, 66) = 72 and H = max(34, 33) = 34.
        foreach (var n in Nodes.Values)
        {
            var sz = Measure(n.Label, FontSize, MaxText);
            n.W = Math.Max(72, sz.Width + 26);
            n.H = Math.Max(34, sz.Height + 16);
            // Text centred in a rhombus only fits its middle, so diamonds grow more and skip the
            // 72 minimum width.
            if (n.Shape == "diamond") { n.W = sz.Width * 1.45 + 34; n.H = Math.Max(52, sz.Height * 1.6 + 22); }
            if (n.Shape == "circle") { n.H = Math.Max(n.H, 40); n.W = Math.Max(n.W + 10, n.H); }
        }

        // Cross-axis size of a node within its layer.
        double Size(Node n) => Horizontal ? n.H : n.W;

        // ---- 1) Level assignment from edge depth ----
        var outs = Nodes.Keys.ToDictionary(k => k, _ => new List<string>());
        // Kahn's algorithm: start from nodes without incoming edges; rem counts unprocessed
        // incoming edges per node.
        var indeg = Nodes.Keys.ToDictionary(k => k, _ => 0);
        foreach (var e in Edges) { outs[e.From].Add(e.To); indeg[e.To]++; }
        var order = new List<string>();
        var rem = new Dictionary<string, int>(indeg);
        var queue = new Queue<string>(Nodes.Keys.Where(k => indeg[k] == 0));
        while (queue.Count > 0)
        {
            string k = queue.Dequeue();
            order.Add(k);
            foreach (string o in outs[k])
                if (--rem[o] == 0) queue.Enqueue(o);
        }
        // Nodes on cycles never reach zero and are appended in Nodes order, so every node gets a
        // topo index.
        foreach (string k in Nodes.Keys) if (!order.Contains(k)) order.Add(k);
        var topo = order.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => x.i);
        foreach (var n in Nodes.Values) n.Layer = 0;
        // Longest-path layering over edges that go forward in the topo order; e.g. A->B, B->C,
        // A->C gives layers 0, 1, 2. Other edges get no say here.
        foreach (string k in order)
            foreach (string o in outs[k])
                if (topo[o] > topo[k]) Nodes[o].Layer = Math.Max(Nodes[o].Layer, Nodes[k].Layer + 1);

        // ---- 2) Virtual nodes on long edges (one per crossed layer) ----
        var slot = Nodes.Values.ToDictionary(n => n, n => new Slot { Real = n, Layer = n.Layer, Size = Size(n) });
        int maxL = Nodes.Values.Max(n => n.Layer);
        var layers = Enumerable.Range(0, maxL + 1).Select(_ => new List<Slot>()).ToList();
        foreach (string k in order) layers[Nodes[k].Layer].Add(slot[Nodes[k]]);
        var chains = new Dictionary<Edge, List<Slot>>();
        foreach (var e in Edges)
        {
            var f = Nodes[e.From]; var t = Nodes[e.To];
            if (t.Layer == f.Layer) continue;            // same-layer edge: no slot
            if (t.Layer < f.Layer) (f, t) = (t, f);      // back edge: routed below
            var chain = new List<Slot> { slot[f] };
            // An edge spanning k layers gets k-1 dummies of size 10; e.g. layer 0 to 3 adds
            // dummies in layers 1 and 2.
            for (int L = f.Layer + 1; L < t.Layer; L++)
            {
                var d = new Slot { Layer = L, Size = 10 };
                layers[L].Add(d);
                chain.Add(d);
            }
            chain.Add(slot[t]);
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                chain[i].Down.Add(chain[i + 1]);
                chain[i + 1].Up.Add(chain[i]);
            }
            // Only edges between different layers get a chain; routing treats edges without one as
            // same-layer lanes.
            chains[e] = chain;
        }

        // ---- 3) Ordering by the barycenter heuristic ----
        void InitialOrder()
        {
            foreach (var l in layers)
                for (int i = 0; i < l.Count; i++) l[i].Cross = i;
        }
        InitialOrder();
        // Twelve alternating sweeps: even ones go down and sort each layer by the mean index of
        // its Up neighbours, odd ones go up using Down neighbours; a slot with no neighbours keeps
        // its own index.
        for (int it = 0; it < 12; it++)
        {
            bool down = it % 2 == 0;
            foreach (int L in down ? Enumerable.Range(1, layers.Count - 1) : Enumerable.Range(0, layers.Count - 1).Reverse())
            {
                var l = layers[L];
                var key = l.Select(s =>
                {
                    var nb = down ? s.Up : s.Down;
                    return (s, b: nb.Count > 0 ? nb.Average(x => x.Cross) : s.Cross);
                }).ToDictionary(x => x.s, x => x.b);
                // Ties keep the previous relative order.
                l.Sort((a, b) => { int c = key[a].CompareTo(key[b]); return c != 0 ? c : a.Cross.CompareTo(b.Cross); });
                // Renumbering gives the next layer consistent positions to average.
                for (int i = 0; i < l.Count; i++) l[i].Cross = i;
            }
        }

        // ---- 4) Cross coordinate per layer: pulled toward the neighbours'
        // average while order and gap are kept ----
        foreach (var l in layers)
        {
            // Packs each layer from zero, each center half a size past the previous gap.
            double p = 0;
            foreach (var s in l) { s.Cross = p + s.Size / 2; p += s.Size + GapCross; }
        }
        for (int it = 0; it < 10; it++)
        {
            bool down = it % 2 == 0;
            foreach (int ly in down ? Enumerable.Range(1, layers.Count - 1) : Enumerable.Range(0, layers.Count - 1).Reverse())
            {
                var l = layers[ly];
                // Target center, then: keep order and clear gap.
                double[] want = l.Select(s =>
                {
                    // Both neighbour sides count; their order does not change the mean.
                    var nb = (down ? s.Up : s.Down).Concat(down ? s.Down : s.Up).ToList();
                    return nb.Count > 0 ? nb.Average(x => x.Cross) : s.Cross;
                }).ToArray();
                double prev = double.NegativeInfinity;
                for (int i = 0; i < l.Count; i++)
                {
                    // Clamping keeps order and a gap of GapCross; e.g. two 72-wide slots both
                    // wanting 100 end at 100 and 202.
                    l[i].Cross = Math.Max(want[i], prev + l[i].Size / 2);
                    prev = l[i].Cross + l[i].Size / 2 + GapCross;
                }
                // Shift the whole layer back by its mean displacement.
                double d = Enumerable.Range(0, l.Count).Average(i => want[i] - l[i].Cross);
                foreach (var s in l) s.Cross += d;
            }
        }
        // Back to the origin with a 12px margin.
        double min = layers.SelectMany(l => l).Min(s => s.Cross - s.Size / 2);
        foreach (var s in layers.SelectMany(l => l)) s.Cross += 12 - min;

        // ---- 5) Main coordinates per layer (proportional: rank separation
        // plus the free height of the taller labels in between) ----
        double Thick(List<Slot> l) => l.Where(s => s.Real != null).Select(s => Horizontal ? s.Real!.W : s.Real!.H).DefaultIfEmpty(10).Max();
        double[] thick = layers.Select(Thick).ToArray();
        var free = new double[layers.Count];
        {
            for (int li = 0; li < layers.Count; li++)
            {
                // free[li] is the gap after layer li, sized for labels of edges whose upper end
                // lies in it; same-layer edges are left out because their labels sit on side
                // lanes.
                var sizes = Edges.Where(e => !string.IsNullOrWhiteSpace(e.Label)
                    && Nodes[e.From].Layer != Nodes[e.To].Layer
                    && Math.Min(Nodes[e.From].Layer, Nodes[e.To].Layer) == li)
                    .Select(e => Measure(e.Label!, LabelFont, 160)).ToList();
                // E.g. vertical, no labels, layers 34 thick: layers start at 12, 94 and 176.
                free[li] = Horizontal
                    ? Math.Max(64, sizes.Select(z => z.Width + 34).DefaultIfEmpty(0).Max())
                    : 48 + (sizes.Count > 0 ? sizes.Max(z => z.Height) + 10 : 0);
            }
            var start = new double[layers.Count];
            double y = 12;
            for (int i = 0; i < layers.Count; i++) { start[i] = y; y += thick[i] + free[i]; }

            foreach (var l in layers)
                foreach (var s in l)
                {
                    // Nodes are centred on their layer's middle line, so shorter nodes line up
                    // with taller ones.
                    double main = start[s.Layer] + thick[s.Layer] / 2;
                    var n = s.Real;
                    if (n == null) continue;
                    if (Horizontal) { n.X = main - n.W / 2; n.Y = s.Cross - n.H / 2; }
                    else { n.X = s.Cross - n.W / 2; n.Y = main - n.H / 2; }
                }

            // Dummy points lie on the middle line of their layer, at the Cross that ordering
            // reserved for them.
            Point Anchor(Slot s) => Horizontal
                    ? new Point(start[s.Layer] + thick[s.Layer] / 2, s.Cross)
                    : new Point(s.Cross, start[s.Layer] + thick[s.Layer] / 2);
        double maxX = Nodes.Values.Max(n => n.X + n.W), maxY = Nodes.Values.Max(n => n.Y + n.H);
        // Counts same-layer lanes so each one sits 14 further out: 40, 54, 68.
        int back = 0;
        foreach (var e in Edges)
        {
            var a = Nodes[e.From]; var b = Nodes[e.To];
            var route = new Route { Edge = e };
            if (chains.TryGetValue(e, out var ch))
            {
                // from is the node on the upper layer; points are built downward and reversed for
                // edges pointing up.
                var (from, to) = b.Layer > a.Layer ? (a, b) : (b, a);
                route.Reversed = b.Layer < a.Layer;
                // Real endpoints on the exit side; dummies give the route a
                // fixed corridor between the layers.
                route.Points.Add(Horizontal ? new Point(from.X + from.W, from.Y + from.H / 2) : new Point(from.X + from.W / 2, from.Y + from.H));
                for (int i = 1; i + 1 < ch.Count; i++) route.Points.Add(Anchor(ch[i]));
                route.Points.Add(Horizontal ? new Point(to.X, to.Y + to.H / 2) : new Point(to.X + to.W / 2, to.Y));
                if (route.Reversed) route.Points.Reverse();
            }
            else
            {
                // No chain means both ends share a layer, an edge to the node itself included;
                // such an edge leaves and returns past both nodes.
                route.Back = true;
                back++;
                double lane = 26 + 14 * back;
                if (Horizontal)
                {
                    var p1 = new Point(a.X + a.W / 2, a.Y + a.H); var p2 = new Point(b.X + b.W / 2, b.Y + b.H);
                    // Horizontal layouts run the lane below both nodes, bottom center to bottom
                    // center.
                    double lowY = Math.Max(p1.Y, p2.Y) + lane;
                    route.Points.AddRange(new[] { p1, new Point(p1.X, lowY), new Point(p2.X, lowY), p2 });
                    maxY = Math.Max(maxY, lowY + 8);
                }
                else
                {
                    var p1 = new Point(a.X + a.W, a.Y + a.H / 2); var p2 = new Point(b.X + b.W, b.Y + b.H / 2);
                    // Vertical layouts run the lane right of both nodes, from side middle to side
                    // middle.
                    double outX = Math.Max(p1.X, p2.X) + lane;
                    route.Points.AddRange(new[] { p1, new Point(outX, p1.Y), new Point(outX, p2.Y), p2 });
                    maxX = Math.Max(maxX, outX + 8);
                }
            }
            Routes.Add(route);
        }
        // ---- 6) Edge label placement on the free gap, overlap avoided; maxima
        // include label boxes ----
        var occupied = Nodes.Values.Select(n => new Rect(n.X - 4, n.Y - 4, n.W + 8, n.H + 8)).ToList();
        foreach (var rt in Routes.Where(r => !string.IsNullOrWhiteSpace(r.Edge.Label)))
        {
            var szf = Measure(rt.Edge.Label!, LabelFont, 160);
            var sz = new Size(szf.Width + 8, szf.Height + 2);
            Point pc;
            if (rt.Back)
            {
                // Same-layer labels sit at the middle of the lane's outer segment.
                double c = (rt.Points[1].X + rt.Points[2].X) / 2, mid = (rt.Points[1].Y + rt.Points[2].Y) / 2;
                pc = new Point(c, mid);
            }
            else
            {
                int m = Math.Min(Nodes[rt.Edge.From].Layer, Nodes[rt.Edge.To].Layer);
                // Other labels sit where the route crosses the middle of the gap below its upper
                // layer, the gap step 5 sized for them.
                pc = PointAt(rt.Points, start[m] + thick[m] + free[m] / 2);
            }
            var box = new Rect(pc.X - sz.Width / 2, pc.Y - sz.Height / 2, sz.Width, sz.Height);
            // After a few vain shifts override: better to stand on an edge than in the air.
            for (int guard = 1; guard < 12 && occupied.Any(t => t.IntersectsWith(box)); guard++)
            {
                // Offsets alternate +1, -1, +2, -2 steps along the cross axis (integer division);
                // a step is half the width plus 6 when vertical, the height plus 3 when
                // horizontal.
                double d = (guard + 1) / 2 * (Horizontal ? sz.Height + 3 : sz.Width / 2 + 6) * (guard % 2 == 0 ? -1 : 1);
                box = Horizontal ? new Rect(box.X, pc.Y - sz.Height / 2 + d, sz.Width, sz.Height)
                                 : new Rect(pc.X - sz.Width / 2 + d, box.Y, sz.Width, sz.Height);
            }
            rt.LabelBox = box;
            occupied.Add(box);
            maxX = Math.Max(maxX, box.Right); maxY = Math.Max(maxY, box.Bottom);
        }
        // ---- 7) Labels must not leave the canvas on the left: shift
        // content right ----
        double minX = Math.Min(0, Routes.Where(r => !r.LabelBox.IsEmpty).Select(r => r.LabelBox.X).DefaultIfEmpty(0).Min());
        if (minX < 0) Shift(-minX + 6, 0);

        // maxX was taken before the shift, so the shift is added back; 14 is the far margin.
        Width = maxX + 14 + Math.Max(0, -minX + 6);
        Height = maxY + 14;
        }
    }

    /// <summary>
    /// Moves nodes, every route point and every label box by one offset, keeping them aligned.
    /// </summary>
    private void Shift(double dx, double dy)
    {
        foreach (var n in Nodes.Values) { n.X += dx; n.Y += dy; }
        foreach (var r in Routes)
        {
            for (int i = 0; i < r.Points.Count; i++) r.Points[i] = new Point(r.Points[i].X + dx, r.Points[i].Y + dy);
            if (!r.LabelBox.IsEmpty) r.LabelBox.Offset(dx, dy);
        }
    }

    /// <summary>
    /// Interpolates on the first segment whose main-axis range contains main; e.g. vertical, from
    /// (0,0) to (40,100), main 25 gives (10,25).
    /// </summary>
    private Point PointAt(List<Point> pts, double main)
    {
        double M(Point p) => Horizontal ? p.X : p.Y;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            double a = M(pts[i]), b = M(pts[i + 1]);
            if ((main >= a && main <= b) || (main <= a && main >= b))
            {
                // A segment flat on the main axis uses its midpoint instead of dividing by zero.
                double t = Math.Abs(b - a) < 0.01 ? 0.5 : (main - a) / (b - a);
                return new Point(pts[i].X + (pts[i + 1].X - pts[i].X) * t, pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t);
            }
        }
        return new Point((pts[0].X + pts[^1].X) / 2, (pts[0].Y + pts[^1].Y) / 2);
    }

    /// <summary>
    /// Lanes stay straight; other segments become Beziers with both control points halfway along
    /// the main axis, so curves leave and arrive parallel to it.
    /// </summary>
    private PathGeometry Geometry(Route r)
    {
        var p = r.Points;
        var fig = new PathFigure { StartPoint = p[0], IsClosed = false };
        if (r.Back)
            for (int i = 1; i < p.Count; i++) fig.Segments.Add(new LineSegment(p[i], true));
        else
            for (int i = 1; i < p.Count; i++)
            {
                var a = p[i - 1]; var b = p[i];
                double half = Horizontal ? (b.X - a.X) / 2 : (b.Y - a.Y) / 2;
                var c1 = Horizontal ? new Point(a.X + half, a.Y) : new Point(a.X, a.Y + half);
                var c2 = Horizontal ? new Point(b.X - half, b.Y) : new Point(b.X, b.Y - half);
                fig.Segments.Add(new BezierSegment(c1, c2, b, true));
            }
        var g = new PathGeometry(new[] { fig });
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Edges go in first, then labels, then nodes, so later children paint over earlier ones.
    /// </summary>
    public static FrameworkElement Draw(MermaidGraph g)
    {
        var canvas = new Canvas { Width = g.Width, Height = g.Height, SnapsToDevicePixels = true };
        var stroke = Theme.Fore; var muted = Theme.ForeMuted;

        foreach (var rt in g.Routes)
        {
            var e = rt.Edge;
            var path = new System.Windows.Shapes.Path { Stroke = muted, StrokeThickness = e.Thick ? 2.4 : 1.4,
                Data = g.Geometry(rt), StrokeLineJoin = PenLineJoin.Round };
            if (e.Dashed) path.StrokeDashArray = new DoubleCollection { 4, 3 };
            canvas.Children.Add(path);
            if (e.Arrow)
            {
                var last = rt.Points[^1];
                // Curves end parallel to the main axis, so the arrow points along it, flipped for
                // reversed edges; lanes use their last segment.
                Vector dir = rt.Back ? last - rt.Points[^2]
                           : g.Horizontal ? new Vector(rt.Reversed ? -1 : 1, 0) : new Vector(0, rt.Reversed ? -1 : 1);
                // A zero-length segment cannot be normalised, so the arrow then points down.
                if (dir.Length < 0.1) dir = new Vector(0, 1);
                dir.Normalize();
                var perp = new Vector(-dir.Y, dir.X);
                canvas.Children.Add(new Polygon
                {
                    Fill = muted,
                    Points = new PointCollection { last, last - dir * 9 + perp * 4.5, last - dir * 9 - perp * 4.5 }
                });
            }
        }
        foreach (var rt in g.Routes.Where(r => !r.LabelBox.IsEmpty))
        {
            var tb = new Border { Background = Theme.Back, BorderBrush = Theme.Line,
                BorderThickness = new Thickness(0.8), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(3, 0, 3, 1), Width = rt.LabelBox.Width, Height = rt.LabelBox.Height,
                Child = new TextBlock { Text = rt.Edge.Label, FontSize = LabelFont, FontFamily = Font, Foreground = Theme.ForeMuted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center } };
            Canvas.SetLeft(tb, rt.LabelBox.X); Canvas.SetTop(tb, rt.LabelBox.Y);
            canvas.Children.Add(tb);
        }
        foreach (var n in g.Nodes.Values)
        {
            var txt = new TextBlock { Text = n.Label, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Foreground = stroke, FontSize = FontSize, FontFamily = Font, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = MaxText + 1 };
            FrameworkElement host;
            if (n.Shape == "diamond")
            {
                var grid = new Grid { Width = n.W, Height = n.H };
                grid.Children.Add(new Polygon
                {
                    Points = new PointCollection { new Point(n.W / 2, 0), new Point(n.W, n.H / 2), new Point(n.W / 2, n.H), new Point(0, n.H / 2) },
                    Fill = Theme.Card, Stroke = Theme.Accent, StrokeThickness = 1.4
                });
                grid.Children.Add(txt);
                host = grid;
            }
            else
            {
                // Shapes differ only by corner radius: half the height for circles, up to 14 for
                // round, 10 for db, 4 otherwise.
                var radius = n.Shape switch { "circle" => n.H / 2, "round" => Math.Min(14, n.H / 2), "db" => 10, _ => 4 };
                var border = new Border { Width = n.W, Height = n.H, Child = txt,
                    Background = Theme.Card, BorderBrush = Theme.Accent, BorderThickness = new Thickness(1.4),
                    Padding = new Thickness(6, 4, 6, 4),
                    CornerRadius = new CornerRadius(radius) };
                host = border;
            }
            Canvas.SetLeft(host, n.X); Canvas.SetTop(host, n.Y);
            canvas.Children.Add(host);
        }
        return canvas;
    }
}
