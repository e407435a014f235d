/*
 * Renders a graph model's lanes, column titles, edges, port and edge labels and nodes into one
 * retained DrawingVisual, and pans or zooms it by replacing that visual's scale-and-offset matrix
 * instead of redrawing. SetModel measures each node's text, sizes its Bounds and builds each
 * edge's frozen geometry once per model. DrawAll then reads those cached results, both for the
 * on-screen visual and for the offscreen PNG export. Hover, selection and Mark state decide which
 * nodes and edges are emphasised or dimmed, so each change to them calls Redraw. Mouse handlers
 * map screen points back to model space through the same _scale, _ox and _oy fields to hit-test,
 * tell clicks from drags, and raise the click events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValsaNex.Core;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using DashStyle = System.Windows.Media.DashStyle;
using DrawingContext = System.Windows.Media.DrawingContext;
using DrawingVisual = System.Windows.Media.DrawingVisual;
using FlowDirection = System.Windows.FlowDirection;
using FormattedText = System.Windows.Media.FormattedText;
using MatrixTransform = System.Windows.Media.MatrixTransform;
using Pen = System.Windows.Media.Pen;
using PenLineCap = System.Windows.Media.PenLineCap;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using PngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using Size = System.Windows.Size;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Color = System.Windows.Media.Color;
using StreamGeometry = System.Windows.Media.StreamGeometry;
using PixelFormats = System.Windows.Media.PixelFormats;
using File = System.IO.File;
using FileStream = System.IO.FileStream;

namespace ValsaNex.Features.Graph;

/// <summary>One drawing surface for topology, routes, dependencies and connectivity.
/// Everything (bands, edges, nodes, labels) is rendered into a single DrawingVisual and zoomed by
/// a scale matrix - no per-element layout, so large graphs stay smooth. Hit-testing is
/// done mathematically. Pens and geometry are frozen and reused across renders.</summary>
public sealed class GraphCanvas : System.Windows.FrameworkElement
{
    /// <summary>
    /// Raised on a mouse-up over a node that was not dragged; by then the node is already the
    /// selection and has been redrawn.
    /// </summary>
    public event Action<GNode>? NodeClicked;
    /// <summary>
    /// Raised on the second press of a double-click over a node, after the hover tip is hidden;
    /// that press starts no drag tracking.
    /// </summary>
    public event Action<GNode>? NodeDoubleClicked;
    /// <summary>
    /// Raised on a click that hit no node, and no edge when EdgeClicked has a handler, after any
    /// selection has been cleared.
    /// </summary>
    public event Action? BackgroundClicked;
    /// <summary>
    /// Edges are hit-tested on click only while this event has a subscriber, and never when the
    /// model holds more than 1500 edges.
    /// </summary>
    public event Action<GEdge>? EdgeClicked;
    public GraphModel? Model => _m;
    public GNode? Selected => _selected;

    /// <summary>
    /// The only visual child. All content is drawn into it and its Transform carries zoom and pan,
    /// so panning never re-renders.
    /// </summary>
    private readonly DrawingVisual _content = new();
    private readonly HoverTip _tip;
    private GraphModel? _m;
    /// <summary>Static pen cache - same colour/width pairs recur thousands of times per redraw.</summary>
    private static readonly Dictionary<(Brush, double), Pen> _pens = new();
    /// <summary>
    /// Dashed counterpart of _pens with a 4-on, 3-off dash pattern. It is keyed the same way and,
    /// being static, is shared by every canvas.
    /// </summary>
    private static readonly Dictionary<(Brush, double), Pen> _dashPens = new();
    /// <summary>
    /// _scale, _ox and _oy form the content matrix: model point (x, y) appears at screen
    /// (x*_scale+_ox, y*_scale+_oy). _dpi is the pixels-per-dip passed to every FormattedText.
    /// </summary>
    private double _scale = 1, _ox, _oy, _dpi = 1;
    private readonly Dictionary<(string, Brush), FormattedText> _iconCache = new();
    /// <summary>
    /// Press point in screen coordinates; a drag sets the offsets to _sox/_soy plus the pointer's
    /// travel from here.
    /// </summary>
    private Point _down;
    /// <summary>
    /// _pressed holds between a captured left press and its release. _dragging turns true once the
    /// pointer moves more than 3 pixels on either axis, which makes the release end a pan rather
    /// than count as a click.
    /// </summary>
    private bool _dragging, _pressed;
    private double _sox, _soy;
    /// <summary>
    /// In DrawAll the hovered node takes precedence over the selected one as the emphasis focus.
    /// </summary>
    private GNode? _hover, _selected;
    /// <summary>
    /// DrawAll recomputes this on every pass as the emphasised node set, or null when nothing is
    /// emphasised. Node dimming later in the same pass reads it.
    /// </summary>
    private HashSet<GNode>? _hl;
    /// <summary>
    /// Set when SetModel wants a fit before the element has a usable width. The first SizeChanged
    /// with a width above 20 runs the deferred Fit and clears it.
    /// </summary>
    private bool _fitPending;

    public GraphCanvas()
    {
        // Adding the DrawingVisual as a visual child is what lets WPF render and hit-test it;
        // VisualChildrenCount and GetVisualChild below expose it.
        AddVisualChild(_content);
        Focusable = true;
        ClipToBounds = true;
        _tip = new HoverTip(this);
        SizeChanged += (_, _) => { if (_fitPending && ActualWidth > 20) { _fitPending = false; Fit(); } };
        // Refreshes the pixels-per-dip once the element is in the visual tree; SetModel reads it
        // again for each new model.
        Loaded += (_, _) => _dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
    }

    protected override int VisualChildrenCount => 1;
    protected override System.Windows.Media.Visual GetVisualChild(int index) => _content;
    /// <summary>
    /// Under an unconstrained measure it asks for 600 by 400; otherwise it takes the whole space
    /// offered.
    /// </summary>
    protected override Size MeasureOverride(Size a)
        => new(double.IsInfinity(a.Width) ? 600 : a.Width, double.IsInfinity(a.Height) ? 400 : a.Height);

    /// <summary>
    /// Draws beneath the content visual and is not scaled by its transform. The transparent fill
    /// lets clicks on empty areas reach the mouse handlers, and the model's message shows only when
    /// it has no nodes.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        // Keep the element hit-testable even when the diagram view is empty.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_m != null && _m.Nodes.Count == 0 && !string.IsNullOrEmpty(_m.Message))
            dc.DrawText(GfxUi.Text(_m.Message!, 14, Theme.ForeMuted, false, _dpi,
                Math.Max(200, ActualWidth - 60)), new Point(30, 30));
    }

    /// <summary>
    /// Prepare must run before Redraw, because drawing relies on the measured text and the built
    /// edge geometry. The first node flagged Focus becomes the selection. With keepView the current
    /// zoom and pan are kept; otherwise the view is fitted now, or deferred until the element is
    /// laid out.
    /// </summary>
    public void SetModel(GraphModel? m, bool keepView = false)
    {
        _m = m; _hover = null; _hl = null; _markN = null; _markE = null; _tip.Hide();
        _selected = m?.Nodes.FirstOrDefault(n => n.Focus);
        _dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (m != null) Prepare(m);
        Redraw(); InvalidateVisual();
        if (!keepView) { if (ActualWidth > 20) Fit(); else _fitPending = true; }
    }

    // ---------- measurement / layout ----------

    /// <summary>Glyph FormattedTexts are cached per (glyph,colour) - the same handful of glyphs is
    /// used by hundreds of nodes.</summary>
    private FormattedText IconText(string glyph, Brush fg, double size)
    {
        // The cache is cleared in Prepare, so entries are built with the _dpi current for the
        // model being shown.
        if (!_iconCache.TryGetValue((glyph, fg), out var ft))
            _iconCache[(glyph, fg)] = ft = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Icons.Face, size, fg, _dpi);
        return ft;
    }

    /// <summary>
    /// An explicit Glyph always wins. Outside chain (TwoLine) layouts, Icons.Kind decides from the
    /// kind. In chain layouts an empty kind gets no icon, and a kind Icons.TryFor doesn't know
    /// falls back to one of two fixed glyphs, chosen by whether it starts with "Server" ignoring
    /// case.
    /// </summary>
    private static string? NodeGlyph(GNode n, bool chain)
    {
        if (!string.IsNullOrEmpty(n.Glyph)) return n.Glyph;
        if (!chain) return Icons.Kind(n.Kind);
        var k = n.Kind ?? "";
        if (k.Length == 0) return null;
        var g = Icons.TryFor(k);
        return g ?? (k.StartsWith("Server", StringComparison.OrdinalIgnoreCase) ? "\uE7F4" : "\uE8FD");
    }

    /// <summary>
    /// Measures each node once per model. Label, optional subtitle (two-line layouts only), icon
    /// and info lines become FormattedTexts stored on the node, and Bounds is centred on (X, Y) and
    /// grown to fit them. Edges are built only after all nodes, because a directed edge trims its
    /// end to the target's Bounds.
    /// </summary>
    private void Prepare(GraphModel m)
    {
        _iconCache.Clear();
        foreach (var n in m.Nodes)
        {
            var fg = GfxUi.TextOn(n.Fill);
            n.Ft = GfxUi.Text(n.Label, m.TwoLine ? 11.5 : 11.5, fg, true, _dpi);
            if (m.TwoLine && !string.IsNullOrEmpty(n.Sub))
                n.FtSub = GfxUi.Text(n.Sub!, 8.5, GfxUi.SubOn(n.Fill), false, _dpi);
            var glyph = NodeGlyph(n, m.TwoLine);
            n.FtIcon = glyph == null ? null : IconText(glyph, fg, m.TwoLine ? 13 : 11);
            var iw = n.FtIcon != null ? n.FtIcon.Width + 5 : 0;
            n.FtLines = n.Lines is { Length: > 0 }
                ? n.Lines.Select(l => GfxUi.Text(l, 10, fg, false, _dpi)).ToArray() : null;
            // Width is the largest of W-4, the widest text plus 18 padding plus the icon and its 5
            // gap, and the widest info line plus 20. Example: W=120, label 90 wide, icon 11 wide
            // gives max(116, 90+18+16) = 124.
            var w = Math.Max(n.W - 4, Math.Max(Math.Max(n.Ft.Width, n.FtSub?.Width ?? 0) + 18 + iw,
                n.FtLines == null ? 0 : n.FtLines.Max(x => x.Width) + 20));
            // Two-line layouts stack subtitle and label plus 8; single-line layouts take H-2 or
            // the label height plus 7. When info lines exist, the next line replaces this with the
            // title block, 10 for rule and gaps, every line's height and 4 more.
            var h = m.TwoLine ? Math.Max(n.H, (n.FtSub?.Height ?? 0) + n.Ft.Height + 8)
                              : Math.Max(n.H - 2, n.Ft.Height + 7);
            if (n.FtLines != null) h = Math.Max(n.H, (n.FtSub?.Height ?? 0) + n.Ft.Height + 10 + n.FtLines.Sum(x => x.Height) + 4);
            n.Bounds = new Rect(n.X - w / 2, n.Y - h / 2, w, h);
        }
        foreach (var e in m.Edges) BuildEdge(e);
    }

    /// <summary>
    /// Builds the frozen geometry that DrawAll strokes, the label anchor Mid and, for directed
    /// curves, the arrowhead. A Route callback supplies an explicit polyline; otherwise a quadratic
    /// curve bends sideways off the straight line between the node centres. Drawing and hit-testing
    /// skip edges whose Geo is null.
    /// </summary>
    private static void BuildEdge(GEdge e)
    {
        if (e.Route != null)
        {
            var pts = e.Route(e);
            e.Arrow = null;                          // routed edges carry no arrowhead
            if (pts == null || pts.Count < 2) { e.Geo = null; return; }
            var g = new StreamGeometry();
            using (var cx = g.Open())
            { cx.BeginFigure(pts[0], false, false); cx.PolyLineTo(pts.Skip(1).ToList(), true, true); }
            g.Freeze(); e.Geo = g;
            // Mid is the middle of the polyline's central segment. With 4 points mi=2, so Mid lies
            // halfway between points 1 and 2; with 2 points it is halfway along the only segment.
            var mi = pts.Count / 2;
            e.Mid = new Point((pts[mi - 1].X + pts[mi].X) / 2, (pts[mi - 1].Y + pts[mi].Y) / 2);
            return;
        }
        var a = new Point(e.A.X, e.A.Y); var b = new Point(e.B.X, e.B.Y);
        var dx = b.X - a.X; var dy = b.Y - a.Y; var len = Math.Sqrt(dx * dx + dy * dy);
        // Endpoints closer than one unit get no geometry, which also avoids dividing by a
        // near-zero len below.
        if (len < 1) { e.Geo = null; return; }
        // Nearly-horizontal edges bow further out (a shallow 12% arc stays too flat when y1==y2);
        // everything else keeps the usual 12% lateral bend.
        var bow = Math.Abs(dy) < 20 ? Math.Min(80, 24 + len * 0.12) : Math.Min(60, len * 0.12);
        // The control point lies on the perpendicular through the midpoint, bow units out, since
        // (-dy, dx)/len is the unit normal. Example: A=(0,0), B=(100,0) gives dy=0, bow=min(80,
        // 24+12)=36, c=(50,36).
        var c = new Point((a.X + b.X) / 2 - dy / len * bow, (a.Y + b.Y) / 2 + dx / len * bow);
        var tx = b.X - c.X; var ty = b.Y - c.Y; var tl = Math.Max(1, Math.Sqrt(tx * tx + ty * ty));
        var ux = tx / tl; var uy = ty / tl;
        // ex and ey are the target's half-size plus 2. tEdge is how far back from the centre,
        // along the arriving direction, the curve leaves that box: the smaller axis distance wins.
        // Example: a 100 by 30 box gives ex=52, ey=17; with direction (0.6, 0.8), 52/0.6≈86.7 and
        // 17/0.8≈21.3, so the curve stops 21.3 short.
        var ex = e.B.Bounds.Width / 2 + 2; var ey = e.B.Bounds.Height / 2 + 2;
        var tEdge = Math.Min(Math.Abs(ux) > .001 ? ex / Math.Abs(ux) : 1e6,
                             Math.Abs(uy) > .001 ? ey / Math.Abs(uy) : 1e6);
        // Only directed edges stop at the box edge so the arrow tip touches the node. Undirected
        // ones run to the centre, where the node fill drawn later covers the end.
        var P2 = e.Directed ? new Point(b.X - ux * tEdge, b.Y - uy * tEdge) : b;
        var g2 = new StreamGeometry();
        using (var cx = g2.Open()) { cx.BeginFigure(a, false, false); cx.QuadraticBezierTo(c, P2, true, false); }
        g2.Freeze(); e.Geo = g2;
        // Mid evaluates the curve at parameter LabelAt with B(u) = (1-u)^2·a + 2u(1-u)·c + u^2·P2;
        // u=0 is the source and u=1 the trimmed end.
        var u = e.LabelAt; var v = 1 - u;
        e.Mid = new Point(v * v * a.X + 2 * v * u * c.X + u * u * P2.X,
                          v * v * a.Y + 2 * v * u * c.Y + u * u * P2.Y);
        if (e.Directed)
        {
            var arr = new StreamGeometry();
            using (var cx2 = arr.Open())
            { cx2.BeginFigure(P2, true, true); cx2.LineTo(new Point(P2.X - ux * 10 - uy * 5, P2.Y - uy * 10 + ux * 5), false, false); cx2.LineTo(new Point(P2.X - ux * 10 + uy * 5, P2.Y - uy * 10 - ux * 5), false, false); }
            arr.Freeze(); e.Arrow = arr;
        }
    }

    /// <summary>
    /// Pens are frozen so one instance can be shared by every edge and redraw; round caps soften
    /// the ends of the edge strokes.
    /// </summary>
    private static Pen PenOf(Brush b, double t)
    {
        if (!_pens.TryGetValue((b, t), out var p))
        { p = new Pen(b, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; p.Freeze(); _pens[(b, t)] = p; }
        return p;
    }
    /// <summary>
    /// Dashed pens use flat dash caps so the 4/3 pattern keeps its gaps.
    /// </summary>
    private static Pen DashPenOf(Brush b, double t)
    {
        if (!_dashPens.TryGetValue((b, t), out var p))
        { p = new Pen(b, t) { DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0), DashCap = System.Windows.Media.PenLineCap.Flat }; p.Freeze(); _dashPens[(b, t)] = p; }
        return p;
    }

    /// <summary>Highlight a set of nodes/edges (diagram view → dependency drill-through).</summary>
    public void Mark(IEnumerable<GNode>? nodes, IEnumerable<GEdge>? edges)
    {
        // Null nodes turn marking off. DrawAll applies marks only while no hover or selection
        // emphasis exists, that is when _hl ends up null.
        _markN = nodes == null ? null : new HashSet<GNode>(nodes);
        _markE = edges == null ? null : new HashSet<GEdge>(edges);
        Redraw();
    }
    private HashSet<GNode>? _markN;
    private HashSet<GEdge>? _markE;
    private bool _fitAll;   // set by FitAll to bypass the top-anchored fit of tall graphs

    // ---------- PNG export: render the whole model offscreen (not just the visible part) ----------
    public void SavePng(string file, double scale = 1.5)
    {
        // The export area covers the model's declared 0..Width by 0..Height and every node, plus a
        // 10-unit margin; nodes at negative coordinates extend it left or up.
        if (_m == null || _m.Nodes.Count == 0) return;
        var x0 = Math.Min(0, _m.Nodes.Min(n => n.Bounds.Left)) - 10;
        var y0 = Math.Min(0, _m.Nodes.Min(n => n.Bounds.Top)) - 10;
        var x1 = Math.Max(_m.Width, _m.Nodes.Max(n => n.Bounds.Right)) + 10;
        var y1 = Math.Max(_m.Height, _m.Nodes.Max(n => n.Bounds.Bottom)) + 10;
        var w = x1 - x0; var h = y1 - y0;
        // Keeps the bitmap near 1.2e8 pixels at most. For a 20000 by 10000 area,
        // sqrt(1.2e8/2e8)≈0.77 replaces the requested 1.5.
        scale = Math.Min(scale, Math.Sqrt(1.2e8 / Math.Max(1, w * h)));   // cap pixel count
        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            // Offscreen render target has no surface behind it - fill with the app's theme
            // background (made opaque) so the export is not transparent.
            var bg = TryFindResource("ApplicationBackgroundBrush") as Brush ?? Brushes.White;
            if (bg is SolidColorBrush opaque && opaque.Color.A < 255)
                bg = new SolidColorBrush(Color.FromRgb(opaque.Color.R, opaque.Color.G, opaque.Color.B));
            dc.DrawRectangle(bg, null, new Rect(0, 0, w * scale, h * scale));
            // Shifts and scales so model point (x0, y0) lands at the bitmap origin. DrawAll then
            // draws with the current hover, selection and marks.
            dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, -x0 * scale, -y0 * scale));
            DrawAll(dc);
            dc.Pop();
        }
        // At 96 DPI one device-independent unit is one pixel, so the bitmap is w*scale by h*scale
        // pixels and at least 1 by 1.
        var rt = new RenderTargetBitmap(Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale)), 96, 96, PixelFormats.Pbgra32);
        rt.Render(vis);
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rt));
        using var fs = File.Create(file); enc.Save(fs);
    }

    /// <summary>
    /// Re-renders all content into the retained visual. It runs on model, hover, selection and mark
    /// changes; zoom and pan only swap the transform.
    /// </summary>
    private void Redraw() { using var dc = _content.RenderOpen(); DrawAll(dc); }

    /// <summary>
    /// Draws back to front: lane bands, column titles, edges, port labels, connection labels, then
    /// nodes, so nodes cover edge ends. It also recomputes _hl for the current focus.
    /// </summary>
    private void DrawAll(DrawingContext dc)
    {
        if (_m == null) return;
        var dark = Theme.IsDark;

        // ----- swim lanes & column headers -----
        var band = dark ? Theme.Brush("#14FFFFFF") : Theme.Brush("#F3F5F8");
        var band2 = dark ? Theme.Brush("#08FFFFFF") : Theme.Brush("#FAFBFC");
        var bi = 0;
        var labelX = BandTitleX();
        // Bands alternate between two fills, and each is drawn at least 100 wide and 40 tall.
        foreach (var b in _m.Bands)
        {
            dc.DrawRoundedRectangle(bi++ % 2 == 0 ? band : band2, null,
                new Rect(5, b.Y, Math.Max(100, _m.Width - 10), Math.Max(40, b.H)), 6, 6);
            // band titles sit left of the leftmost node so they
            // never cross an edge entering the first column
            dc.DrawText(GfxUi.Text(b.Title, 12, Theme.ForeMuted, true, _dpi), new Point(labelX, b.Y + 4));
        }
        foreach (var c in _m.Columns)
        {
            var ft = GfxUi.Text(c.Title, 13, Theme.Fore, true, _dpi);
            dc.DrawText(ft, new Point(c.X - ft.Width / 2, 14));
        }

        // ----- edges -----
        var focus = _hover ?? _selected;
        _hl = null; HashSet<GEdge>? hlEdges = null;
        if (focus != null)
        {
            if (_m.PathMode) (_hl, hlEdges) = PathOf(focus);
            else
            {
                _hl = new HashSet<GNode> { focus };
                foreach (var e in _m.Edges) if (e.A == focus) _hl.Add(e.B); else if (e.B == focus) _hl.Add(e.A);
            }
            // A focus with no connected nodes emphasises nothing. The graph then draws normally,
            // and marks may apply, instead of dimming everything but one node.
            if (_hl.Count == 1) { _hl = null; hlEdges = null; focus = null; }
        }
        // Marks take over only when no focus emphasis exists and Mark has supplied a node set.
        var markOnly = _hl == null && _markN != null;
        foreach (var e in _m.Edges)
        {
            if (e.Geo == null) continue;
            // An edge is in path when it is in the path edge set. Without such a set, it is in
            // path when nothing is emphasised or when it touches the focus.
            var inPath = hlEdges?.Contains(e) ?? (_hl == null || e.A == focus || e.B == focus);
            if (markOnly) inPath = _markE?.Contains(e) ?? false;
            // Opacity is 0.75 for every edge when there is no emphasis. With a focus it is 0.95
            // for emphasised edges and 0.07 for the rest; when only marks apply it is 0.95 and
            // 0.12.
            var op = markOnly ? (inPath ? .95 : .12) : (_hl == null ? .75 : (inPath ? .95 : .07));
            dc.PushOpacity(op);
            // A positive Thick overrides the default, which is 2.4 when Count exceeds 2 and 1.5
            // otherwise.
            var th = e.Thick > 0 ? e.Thick : (e.Count > 2 ? 2.4 : 1.5);
            if (inPath && _hl != null |markOnly) th += 0.8;
            dc.DrawGeometry(null, e.Dashed ? DashPenOf(e.Stroke, th) : PenOf(e.Stroke, th), e.Geo);
            if (e.Arrow != null) dc.DrawGeometry(e.Stroke, null, e.Arrow);
            dc.Pop();
        }

        // ----- end port labels (cable end vs cable end) -----
        if (_m.PortLabels)
        {
            var bg = dark ? Theme.Brush("#D0202020") : Theme.Brush("#E8FFFFFF");
            foreach (var e in _m.Edges)
            {
                if (e.Geo == null) continue;
                var inPath = hlEdges?.Contains(e) ?? (_hl == null || e.A == focus || e.B == focus);
                if (markOnly) inPath = _markE?.Contains(e) ?? false;
                if (!inPath && (_hl != null |markOnly)) continue;
                // Each end label is drawn with its top-left at PosA or PosB. Text over 26
                // characters is cut to 25 plus an ellipsis.
                foreach (var (text, pos) in new[] { (e.LabelA, e.PosA), (e.LabelB, e.PosB) })
                {
                    if (string.IsNullOrEmpty(text)) continue;
                    var ft = GfxUi.Text(text!.Length > 26 ? text[..25] + "…" : text, 8.5, Theme.ForeMuted, false, _dpi);
                    var r = new Rect(pos.X, pos.Y, ft.Width + 6, ft.Height);
                    dc.DrawRoundedRectangle(bg, null, r, 3, 3);
                    dc.DrawText(ft, new Point(r.X + 3, r.Y));
                }
            }
        }

        // ----- 2-line connection labels (topology) -----
        if (_m.TwoLine)
        {
            foreach (var e in _m.Edges)
            {
                if (e.Geo == null || string.IsNullOrEmpty(e.Label)) continue;
                // Edges of category "Physisch" never get a middle label in this layout.
                if (e.Cat == "Physisch") continue;
                if (e.Cat == "Dienste" && _hl == null) continue; // service edges: label only on hover
                if (_hl != null && !(hlEdges?.Contains(e) ?? e.A == focus || e.B == focus)) continue;
                // Labels longer than LabelMax are cut to LabelMax-1 characters plus an ellipsis,
                // then centred on Mid on a padded backing rectangle.
                var ft = GfxUi.Text(e.Label!.Length > e.LabelMax ? e.Label[..(e.LabelMax - 1)] + "…" : e.Label,
                    9.5, Theme.ForeMuted, false, _dpi);
                var r = new Rect(e.Mid.X - ft.Width / 2 - 3, e.Mid.Y - ft.Height / 2, ft.Width + 6, ft.Height);
                dc.DrawRoundedRectangle(dark ? Theme.Brush("#CC202020") : Theme.Brush("#E6FFFFFF"), null, r, 3, 3);
                dc.DrawText(ft, new Point(r.X + 3, r.Y));
            }
        }

        // ----- nodes -----
        var stroke = dark ? PenOf(Theme.Brush("#40FFFFFF"), 1.2) : PenOf(Brushes.White, 1.5);
        var rootPen = PenOf(Theme.Brush("#FFD600"), 3);
        var extPen = PenOf(Theme.Brush("#78909C"), 1.2);
        var dashPen = DashPenOf(Theme.Brush(dark ? "#B0BEC5" : "#607D8B"), 1.4);
        var badgeBg = Theme.Brush("#455A64");
        foreach (var n in _m.Nodes)
        {
            // Nodes outside the emphasis set are drawn at 25% opacity, and so are unmarked nodes
            // when only marks apply. Both exits from this iteration pop the pushed opacity.
            var dimNode = _hl != null ? !_hl.Contains(n) : (markOnly && !_markN!.Contains(n));
            if (dimNode) dc.PushOpacity(0.25);
            // Border precedence: selected or root nodes take the thick pen, then dashed, then
            // external, then the default stroke.
            var pen = n == _selected || n.Root ? rootPen : n.Dashed ? dashPen : n.Ext ? extPen : stroke;
            // The corner radius is at most 11 and at most half the height, so short nodes get
            // fully rounded ends.
            var r = Math.Min(11, n.Bounds.Height / 2);
            dc.DrawRoundedRectangle(n.Fill, pen, n.Bounds, r, r);
            if (!string.IsNullOrEmpty(n.Badge))
            {
                var bt = GfxUi.Text(n.Badge!, 9, Brushes.White, true, _dpi);
                // The badge pill straddles the top edge, and its right side ends 4 units past the
                // node's right edge.
                var br = new Rect(n.Bounds.Right - bt.Width - 6, n.Bounds.Top - bt.Height / 2 - 1, bt.Width + 10, bt.Height + 2);
                dc.DrawRoundedRectangle(badgeBg, PenOf(Brushes.White, 1), br, br.Height / 2, br.Height / 2);
                dc.DrawText(bt, new Point(br.X + 5, br.Y + 1));
            }
            var iconInX = 0.0;   // icon->label offset; non-zero only in the single-line layout
            if (n.FtLines != null)        // tile mode: title + rule + info lines
            {
                // Tile layout runs top-down: icon, then subtitle and title at a shared indent,
                // then a thin rule, then the info lines at the left inset.
                var y = n.Bounds.Top + 4; var ix = n.Bounds.Left + 9;
                if (n.FtIcon != null) { dc.PushOpacity(.85); dc.DrawText(n.FtIcon, new Point(ix, y + 1)); dc.Pop(); ix += n.FtIcon.Width + 5; }
                if (n.FtSub != null) { dc.DrawText(n.FtSub, new Point(ix, y)); y += n.FtSub.Height - 1; }
                dc.DrawText(n.Ft, new Point(ix, y)); y += n.Ft.Height + 3;
                dc.DrawLine(PenOf(GfxUi.SubOn(n.Fill), 0.6), new Point(n.Bounds.Left + 7, y), new Point(n.Bounds.Right - 7, y));
                y += 3;
                foreach (var l in n.FtLines) { dc.DrawText(l, new Point(n.Bounds.Left + 9, y)); y += l.Height; }
                // The dimming is popped here because continue skips the pop at the end of the
                // loop.
                if (dimNode) dc.Pop();
                continue;
            }
            if (n.FtIcon != null)
            {
                // The icon and text block is centred on X. The icon sits at the block's left edge
                // and the texts shift right by half the icon width plus gap.
                iconInX = (n.FtIcon.Width + 5) / 2;
                var block = Math.Max(n.Ft.Width, n.FtSub?.Width ?? 0) + n.FtIcon.Width + 5;
                dc.PushOpacity(0.85);
                dc.DrawText(n.FtIcon, new Point(n.X - block / 2, n.Y - n.FtIcon.Height / 2));
                dc.Pop();
            }
            // With a subtitle, the subtitle sits at the top and the label follows just below;
            // without one, the label is centred vertically on Y.
            if (n.FtSub != null)
            {
                dc.DrawText(n.FtSub, new Point(n.X - n.FtSub.Width / 2 + iconInX, n.Bounds.Top + 3));
                dc.DrawText(n.Ft, new Point(n.X - n.Ft.Width / 2 + iconInX, n.Bounds.Top + 3 + n.FtSub.Height - 1));
            }
            else dc.DrawText(n.Ft, new Point(n.X - n.Ft.Width / 2 + iconInX, n.Y - n.Ft.Height / 2));
            if (dimNode) dc.Pop();
        }
    }

    /// <summary>Everything reachable from n downstream and upstream.</summary>
    private (HashSet<GNode>, HashSet<GEdge>) PathOf(GNode n)
    {
        // Runs two breadth-first searches from n, one following edges A to B and one B to A,
        // skipping NoPath edges. Every edge leaving a reached node is collected, even when its far
        // end was already seen. seen stops revisits, so cycles terminate, and each dequeued node
        // scans the full edge list.
        var nodes = new HashSet<GNode> { n }; var edges = new HashSet<GEdge>();
        foreach (var down in new[] { true, false })
        {
            var seen = new HashSet<GNode> { n }; var q = new Queue<GNode>(); q.Enqueue(n);
            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                foreach (var e in _m!.Edges)
                {
                    if (e.NoPath) continue;
                    var (from, to) = down ? (e.A, e.B) : (e.B, e.A);
                    if (from != cur) continue;
                    edges.Add(e); nodes.Add(to);
                    if (seen.Add(to)) q.Enqueue(to);
                }
            }
        }
        return (nodes, edges);
    }

    /// <summary>
    /// Only this matrix changes during zoom and pan, so those never re-render the content.
    /// </summary>
    private void ApplyTransform() => _content.Transform = new MatrixTransform(_scale, 0, 0, _scale, _ox, _oy);

    /// <summary>
    /// Fits the content box into the viewport with a 10-unit margin and a scale clamped to
    /// 0.12..1.6. The box starts as the declared model area, then takes node bounds, band titles
    /// and lane heights.
    /// </summary>
    public void Fit()
    {
        if (_m == null || ActualWidth < 20 || ActualHeight < 20) return;
        var x0 = 0.0; var y0 = 0.0;
        var x1 = _m.Width; var y1 = _m.Height;
        if (_m.Nodes.Count > 0)
        {
            x0 = Math.Min(x0, _m.Nodes.Min(n => n.Bounds.Left));
            // From here x1 and y1 follow the node bounds; the lanes, or the declared Height when
            // there are no lanes, extend y1 again below.
            x1 = _m.Nodes.Max(n => n.Bounds.Right);
            y0 = Math.Min(y0, _m.Nodes.Min(n => n.Bounds.Top));
            y1 = _m.Nodes.Max(n => n.Bounds.Bottom);
            // Band titles sit left of the nodes; include them and the full lane heights.
            if (_m.Bands.Count > 0)
            {
                var tx = BandTitleX();
                x0 = Math.Min(_m.Nodes.Min(n => n.Bounds.Left), tx - 10);
                x1 = Math.Max(x1, _m.Bands.Max(b => tx + 16 + GfxUi.Text(b.Title, 12, Theme.ForeMuted, true, _dpi).Width));
                // Without column titles the top comes from the lanes too. With columns, y0 stays
                // at or above 0, so the titles drawn at y=14 remain inside the box.
                if (_m.Columns.Count == 0) y0 = Math.Min(_m.Bands.Min(b => b.Y), _m.Nodes.Min(n => n.Bounds.Top));
                y1 = Math.Max(y1, _m.Bands.Max(b => b.Y + Math.Max(40, b.H)));
            }
            else y1 = Math.Max(y1, _m.Height);
        }
        var bw = x1 - x0 + 20; var bh = y1 - y0 + 20;
        // Example: an 800 by 600 viewport and a 1600 by 600 box give min(0.5, 1.0) = 0.5.
        _scale = Math.Max(0.12, Math.Min(1.6, Math.Min(ActualWidth / bw, ActualHeight / bh)));
        if (_m.FitTop && !_fitAll)
        {
            // Tall columnar graphs are read top-down: fit the width, then cap the scale at 1
            // (or the tall branch's 0.55) and anchor the TOP - a full height-fit shrinks
            // the label text past legibility.
            _scale = Math.Max(_scale, Math.Max(0.12, Math.Min(1.0, ActualWidth / bw)));
            _oy = -(y0 - 10) * _scale;
            if (_scale < 0.55 && _m.Nodes.Count > 0)
            {
                // Tall branch: at 0.55 the content is wider than the viewport, so the
                // top one or two rows are centered if they fit, else the top row is left-aligned.
                _scale = 0.55; _oy = -(y0 - 10) * _scale;
                // The first two distinct rounded Y values count as the top rows; w(k) returns the
                // horizontal extent of the nodes in the first k of them.
                var rows = _m.Nodes.Select(n => Math.Round(n.Y)).Distinct().OrderBy(v => v).Take(2).ToList();
                (double L, double R) w(int k)
                {
                    var g = _m.Nodes.Where(n => rows.Take(k).Contains(Math.Round(n.Y))).ToList();
                    return (g.Min(n => n.Bounds.Left), g.Max(n => n.Bounds.Right));
                }
                var (b0, c0) = w(2); var (b1, c1) = w(1);
                var cw = ActualWidth - 20;
                // Centres both top rows if they fit within the viewport width less 20, else
                // centres the first row, else puts the first row's left edge 10 pixels from the
                // left.
                _ox = (c0 - b0) * _scale <= cw ? ActualWidth / 2 - (b0 + c0) / 2 * _scale :
                      (c1 - b1) * _scale <= cw ? ActualWidth / 2 - (b1 + c1) / 2 * _scale :
                      10 - b1 * _scale;
                ApplyTransform();
                return;
            }
            // Centred when narrower than the viewport; otherwise the box's left margin is pinned
            // to the left edge.
            _ox = Math.Max(0, (ActualWidth - bw * _scale) / 2) - (x0 - 10) * _scale;
            ApplyTransform();
            return;
        }
        _ox = (ActualWidth - bw * _scale) / 2 - (x0 - 10) * _scale;
        // Centred vertically when shorter than the viewport; otherwise the box's top margin is
        // pinned to the top edge.
        _oy = Math.Max(0, (ActualHeight - bh * _scale) / 2) - (y0 - 10) * _scale;
        ApplyTransform();
    }

    /// <summary>Band title x: left of the leftmost node, clear of edges entering the left column.</summary>
    private double BandTitleX() => _m == null || _m.Nodes.Count == 0 ? 14
        : Math.Max(14, _m.Nodes.Min(n => n.Bounds.Left) - 60);

    /// <summary>
    /// finally resets the flag even if Fit throws, so later fits go back to the top-anchored path.
    /// </summary>
    public void FitAll() { _fitAll = true; try { Fit(); } finally { _fitAll = false; } }

    public void Zoom(double factor) => ZoomAt(new Point(ActualWidth / 2, ActualHeight / 2), factor);
    /// <summary>
    /// Zooms about screen point p, keeping the model point under it fixed. The new scale is clamped
    /// to 0.08..5, and the factor is recomputed from the clamped value: 4.8 times 1.15 becomes 5,
    /// an effective factor of 5/4.8.
    /// </summary>
    private void ZoomAt(Point p, double factor)
    {
        var ns = Math.Max(0.08, Math.Min(5, _scale * factor)); factor = ns / _scale;
        _ox = p.X - (p.X - _ox) * factor; _oy = p.Y - (p.Y - _oy) * factor;
        _scale = ns; ApplyTransform();
    }

    /// <summary>Ensure a minimal readable zoom (used on drill-down) and center on a node.</summary>
    public void EnsureReadable(double minScale, string centerId)
    {
        // Only ever zooms in and leaves the view alone at or above minScale. It centres
        // horizontally on the node, or on the model's middle, and puts the top 10 pixels down; if
        // the node would land within 40 pixels of the bottom or below, it centres vertically on
        // the node instead.
        if (_m == null || ActualWidth < 20 || _scale >= minScale) return;
        _scale = minScale;
        var topOut = _m.Nodes.Count > 0 ? Math.Min(0, _m.Nodes.Min(n => n.Bounds.Top)) : 0;
        var center = centerId != null && _m.ById.TryGetValue(centerId, out var cn) ? cn : null;
        var cx = center != null ? center.X : _m.Width / 2;
        _ox = ActualWidth / 2 - cx * _scale;
        _oy = 10 - topOut * _scale;
        if (center != null && center.Y * _scale + _oy > ActualHeight - 40)
            _oy = ActualHeight / 2 - center.Y * _scale;
        ApplyTransform();
    }

    /// <summary>
    /// Keeps the current scale and shifts so the node's centre sits in the middle of the viewport.
    /// </summary>
    public void CenterOn(string id)
    {
        if (_m == null || !_m.ById.TryGetValue(id, out var n) || ActualWidth < 20) return;
        _ox = ActualWidth / 2 - n.X * _scale;
        _oy = ActualHeight / 2 - n.Y * _scale;
        ApplyTransform();
    }

    // ---------- interaction ----------

    private Point ToModel(Point p) => new((p.X - _ox) / _scale, (p.Y - _oy) / _scale);

    /// <summary>
    /// Scans from last to first, so where bounds overlap the node drawn on top wins.
    /// </summary>
    private GNode? HitNode(Point p)
    {
        if (_m == null) return null;
        var m = ToModel(p);
        for (var i = _m.Nodes.Count - 1; i >= 0; i--)
            if (_m.Nodes[i].Bounds.Contains(m)) return _m.Nodes[i];
        return null;
    }

    /// <summary>
    /// Tests in model space with a pen 7 screen pixels wide (7/_scale model units), so the
    /// tolerance stays constant across zoom. A bounds check inflated by 6 screen pixels rejects
    /// distant edges first, and the first match in model order is returned.
    /// </summary>
    private GEdge? HitEdge(Point p)
    {
        if (_m == null || _m.Edges.Count > 1500) return null;
        var m = ToModel(p);
        var pen = new Pen(Brushes.Black, 7 / _scale);
        foreach (var e in _m.Edges)
        {
            if (e.Geo == null) continue;
            if (!e.Geo.Bounds.IsEmpty && !Rect.Inflate(e.Geo.Bounds, 6 / _scale, 6 / _scale).Contains(m)) continue;
            if (e.Geo.StrokeContains(pen, m)) return e;
        }
        return null;
    }

    /// <summary>
    /// Each wheel step zooms 15% in or out about the pointer.
    /// </summary>
    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    { ZoomAt(e.GetPosition(this), e.Delta > 0 ? 1.15 : 1 / 1.15); e.Handled = true; }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        // The first press of a double-click already took the normal press path below; the second
        // raises NodeDoubleClicked over a node and does nothing else.
        if (e.ClickCount >= 2)
        {
            var n = HitNode(p);
            if (n != null) { _tip.Hide(); NodeDoubleClicked?.Invoke(n); }
            e.Handled = true; return;
        }
        // Capturing the mouse keeps move and release events coming while the pointer is outside
        // the element.
        _down = p; _pressed = true; _dragging = false; _sox = _ox; _soy = _oy;
        CaptureMouse(); e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // While pressed, moves only pan; hover emphasis and the tip are not updated.
        if (_pressed && IsMouseCaptured)
        {
            if (!_dragging && (Math.Abs(p.X - _down.X) > 3 || Math.Abs(p.Y - _down.Y) > 3))
            { _dragging = true; _tip.Hide(); Cursor = System.Windows.Input.Cursors.SizeAll; }
            if (_dragging) { _ox = _sox + p.X - _down.X; _oy = _soy + p.Y - _down.Y; ApplyTransform(); }
            return;
        }
        var n = HitNode(p);
        // Redraws only when the hovered node changes, because hover changes the emphasis.
        if (n != _hover) { _hover = n; Redraw(); Cursor = n != null ? System.Windows.Input.Cursors.Hand : null; }
        // With a Tip, the node shows it, prefixed by "Sub: Label" when Sub is set; without one it
        // shows just the label.
        if (n != null) { _tip.Show(string.IsNullOrEmpty(n.Tip) ? n.Label : (n.Sub != null ? $"{n.Sub}: {n.Label}\n{n.Tip}" : n.Tip), p); return; }
        var ed = HitEdge(p);
        // With no edge under the pointer, Show receives null; an edge without Tip shows its
        // endpoint labels and its own label.
        _tip.Show(ed == null ? null : ed.Tip ?? $"{ed.A.Label} → {ed.B.Label}\n{ed.Label}", p);
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_pressed) return;
        _pressed = false; ReleaseMouseCapture(); Cursor = null;
        // A release after a drag only ends the pan and raises no click.
        if (_dragging) { _dragging = false; return; }
        var n = HitNode(e.GetPosition(this));
        if (n != null)
        {
            _selected = n; Redraw(); NodeClicked?.Invoke(n);
        }
        else
        {
            // A link can sit where no node is: hit-test edges before clearing the selection.
            if (EdgeClicked != null)
            {
                var ed = HitEdge(e.GetPosition(this));
                if (ed != null) { EdgeClicked(ed); return; }
            }
            // Redraws only when a selection actually existed.
            if (_selected != null) { _selected = null; Redraw(); }
            BackgroundClicked?.Invoke();
        }
    }

    /// <summary>
    /// Leaving the element hides the tip and drops hover emphasis, redrawing only when a node was
    /// hovered.
    /// </summary>
    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    { _tip.Hide(); if (_hover != null) { _hover = null; Redraw(); } }

    /// <summary>
    /// A null or unknown id clears the selection; every call redraws.
    /// </summary>
    public void Select(string? id)
    { _selected = id != null && _m != null && _m.ById.TryGetValue(id, out var n) ? n : null; Redraw(); }
}
