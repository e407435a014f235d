using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using S = ValsaNex.Core.J;

namespace ValsaNex.Features.Graph;

/// <summary>
/// One node of a movable visual — model only, no layout. The minimal-crossing layered layout
/// (Sugiyama framework: cycle removal, rank assignment, crossing-minimising ordering by the
/// barycenter heuristic with transpose refinement, coordinate assignment by median alignment)
/// is computed at PRINT time in <c>GraphLayout</c>: its whole value is that it re-runs whenever
/// the printed subset changes, so nothing flows through the save data. X/Y persist only for
/// models whose layout is free-positioned (contact graph / signal path).
/// </summary>
public sealed class GNode
{
    /// <summary>
    /// These fields are not initialised here. The factories fill most of them, but a node built
    /// elsewhere may leave any of them null.
    /// </summary>
    public string Id, Label, Sub, Kind, Tip, Nav, Query;
    public double X, Y, W, H;
    public Brush Fill;
    public bool Ext, Focus, Root;
    // Rich-card fields (Active Directory objects) — all optional, empty = card omitted.
    public string? Glyph;                 // Segoe Fluent glyph in the header band
    public string? Badge;                 // small text badge in the header band (e.g. "OU", "DIR")
    public bool Dashed;                   // dashed border (disabled objects)
    public object? Data;                  // caller payload for layout callbacks (e.g. expand kind)
    public string[]? Lines;               // multi-line body (avatar cards); null = single title
    /// <summary>
    /// The layout fills this in; the factories here never set it.
    /// </summary>
    public Rect Bounds;
    // Memoised measurement: text never changes after print; only edge geometry does.
    internal FormattedText? Ft, FtSub, FtIcon;
    internal FormattedText[]? FtLines;

}

public sealed class GEdge
{
    public string From, To, Cat, Tip, Label;
    public Brush Stroke;
    public int Count;
    // Straight edges (org chains / ports) draw an arrow at their target end; contact solids do not.
    public bool Directed;
    /// <summary>
    /// Valid only after Link; edges whose endpoints don't resolve are removed, so a linked edge
    /// never has a null A or B.
    /// </summary>
    public GNode A = default!, B = default!;   // resolved by Link()
    /// <summary>Custom layout route producing 2+ waypoints from A to B (center-to-center).
    /// Endpoints are clipped to the node border by the framework, so the line starts/ends ON
    /// the box. null = default L-route. Multiple edges may share one route callback.</summary>
    public Func<GEdge, List<Point>>? Route;
    public bool Dashed;                   // "not a member" — dashed stroke (cross-forest member edges)
    public bool NoPath;                   // "cannot resolve"
    public string? LabelA;                // the "permitted" half of a two-sided route label (org chain)
    public string? LabelB;                // the "forbidden" half
    public int LabelMax = 30;             // >0 route-label truncation; 0 = unbounded (device names,
                                          //   target_display "M (CIDR)" is far past 30)
    public double LabelAt = 0.5;          // route-label position along the chord (0..1). 0.15 puts
                                          //   LabelA near A; 0.85 puts LabelB near B — independent
                                          //   positioning is what keeps the two halves' boxes apart.
    public Point PosA, PosB;              // port placements
    public object? Data;                  // caller payload for layout callbacks (bundle index, side)
    public double Thick;                  // stroke thickness override (0 = theme default)
    // Memoised geometry: labels depend on node POSITIONS (Mid, Arrow), so these are computed
    // ONCE after layout and never rebuilt on hover.
    internal System.Windows.Media.Geometry? Geo;
    internal System.Windows.Media.Geometry? Arrow;
    /// <summary>
    /// Set together with Geo and Arrow; stale when nodes move.
    /// </summary>
    internal Point Mid;
}

public sealed class GraphModel
{
    public List<GNode> Nodes = new();
    public List<GEdge> Edges = new();
    public List<(string Title, double Y, double H)> Bands = new();   // background swim bands
    public List<(double X, string Title)> Columns = new();           // column headers
    public double Width = 900, Height = 300;
    public string Message = "";
    /// <summary>
    /// Rebuilt by every Link. It is case-insensitive, so ids that differ only in case collapse to
    /// one entry.
    /// </summary>
    public Dictionary<string, GNode> ById = new();
    /// <summary>Two-line cards: the label over the <c>GNode.Sub</c> subtitle.</summary>
    public bool TwoLine;   // spare GNode.Sub for the subtitle, not the badge
    public bool PathMode;  // Signal Path: dependency-driven staircase geometry
    public bool PortLabels;   // full target_display render, no 30-char cap
    /// <summary>Hierarchy drawn TOP→BOTTOM with tiers left→right (the org chart): every
    /// directed edge must descend toward its SUBORDINATE (target Y &gt; source Y) or it is
    /// a backward violation rendered dashed/undirected. Written by EngineModule.</summary>
    public bool FitTop;

    /// <summary>
    /// Call after adding or removing nodes or edges by hand, so that ById, A and B stay consistent.
    /// </summary>
    public void Finish() => Link();

    static void Common(GraphModel m, JsonNode d)
    {
        // Floors of 200x100 keep a tiny or zero size in the data from collapsing the canvas.
        m.Width = Math.Max(200, S.D(d, "width", 900));
        m.Height = Math.Max(100, S.D(d, "height", 300));
        m.Message = S.S(d, "message");
        // A band without a height gets 40.
        foreach (var b in S.A(d, "bands")) m.Bands.Add((S.S(b, "title"), S.D(b, "y"), S.D(b, "h", 40)));
        foreach (var c in S.A(d, "columns")) m.Columns.Add((S.D(c, "x"), S.S(c, "title")));
    }

    void Link()
    {
        ById = new Dictionary<string, GNode>(StringComparer.OrdinalIgnoreCase);
        // A duplicate id leaves the last node with that id in ById; edges attach to that node.
        foreach (var n in Nodes) ById[n.Id] = n;
        // Drops edges whose endpoints are missing, including edges that point at nodes outside the
        // printed subset, so drawing never meets a dangling end.
        Edges.RemoveAll(e => !ById.ContainsKey(e.From) || !ById.ContainsKey(e.To));
        foreach (var e in Edges) { e.A = ById[e.From]; e.B = ById[e.To]; }
    }

    /// <summary>Contact-topology model: nodes are placed at the coordinates supplied with the
    /// data, edges carry their category, colour, count and direction.</summary>
    public static GraphModel FromGraph(JsonNode d)
    {
        var m = new GraphModel();
        Common(m, d);
        foreach (var n in S.A(d, "nodes"))
        {
            var id = S.S(n, "id");
            // A missing coordinate becomes 0, which puts the node at the origin.
            double x = S.D(n, "x"), y = S.D(n, "y");
            m.Nodes.Add(new GNode
            {
                Id = id, Label = S.S(n, "label"), Kind = S.S(n, "kind"), Tip = S.S(n, "tip"),
                Nav = S.S(n, "nav"), Query = S.S(n, "id"), X = x, Y = y, W = S.D(n, "w", 80), H = S.D(n, "h", 26),
                Fill = Core.Theme.Brush(S.S(n, "color", "#C3CAD2")), Ext = S.B(n, "ext"), Focus = S.B(n, "focus"),
            });
        }
        foreach (var e in S.A(d, "edges"))
        {
            m.Edges.Add(new GEdge
            {
                From = S.S(e, "from"), To = S.S(e, "to"), Cat = S.S(e, "cat"), Tip = S.S(e, "tip"),
                Stroke = Core.Theme.Brush(S.S(e, "color", "#90A4AE")), Count = S.I(e, "count", 1),
                Directed = S.B(e, "directed"),
            });
        }
        m.Link();
        return m;
    }

    /// <summary>The detailed Signal Path module. Same node/edge shape as the
    /// contact graph, but edges carry a LABEL (the protocol/port) and are always directed, with
    /// colour already encoding the outcome (required allowed / fallback / forbidden / missing).</summary>
    public static GraphModel FromChain(JsonNode d)
    {
        // TwoLine shows typ as the subtitle under the label.
        var m = new GraphModel { TwoLine = true };
        Common(m, d);
        foreach (var n in S.A(d, "nodes"))
            m.Nodes.Add(new GNode
            {
                Id = S.S(n, "id"), Label = S.S(n, "label"), Sub = S.S(n, "typ"), Kind = S.S(n, "typ"), Tip = S.S(n, "tip"),
                Nav = S.S(n, "nav"), Query = S.S(n, "query"), X = S.D(n, "x"), Y = S.D(n, "y"), W = S.D(n, "w", 90), H = S.D(n, "h", 34),
                Fill = Core.Theme.Brush(S.S(n, "color", "#78909C")), Root = S.B(n, "root"),
            });
        foreach (var e in S.A(d, "edges"))
        {
            m.Edges.Add(new GEdge
            {
                From = S.S(e, "from"), To = S.S(e, "to"), Cat = S.S(e, "cat"), Label = S.S(e, "label"),
                // An empty tip means no tooltip.
                Tip = string.IsNullOrEmpty(S.S(e, "tip")) ? null : S.S(e, "tip"),
                Stroke = Core.Theme.Brush(S.S(e, "color", "#90A4AE")), Count = 1, Directed = true,
            });
        }
        m.Link();
        return m;
    }
}
