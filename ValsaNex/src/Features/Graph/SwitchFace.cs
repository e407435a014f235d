/*
 * Draws vector faceplates of network-switch chassis into a caller's WPF DrawingContext. For picks
 * one of three prebuilt colour styles by matching the model and brand text, and each drawing
 * helper takes that Style plus a caller-supplied Rect and sizes its geometry in proportion to it.
 * The helpers cover the panel, rack ears, vents, recessed port channels, RJ45 jacks and their LED
 * rects, QSFP cages, LEDs, console/USB ports and labels. The styles are static presets whose
 * brushes and pens are derived once by Style.Freeze; the helpers keep no state between calls, and
 * text layout is handed to GfxUi.Text.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace ValsaNex.Features.Graph;

/// <summary>
/// Shared appliance-chassis drawing vocabulary for vendor accuracy in topology maps:
/// vendor-faithful body colours, front-panel ear strips with Phillips retaining screws,
/// louvered vents, recessed port channels, console / USB service ports, and QSFP cage
/// detail. Vectors and brushes are frozen, no images.
/// </summary>
internal static class SwitchFace
{
    /// <summary>
    /// Mutable bag of colours plus the brushes and pens derived from them; the brush and pen fields
    /// stay null until Freeze runs, so every Style handed to the drawing helpers must have been
    /// frozen first.
    /// </summary>
    internal sealed class Style
    {
        /// <summary>
        /// Label of the preset, set by each of the three presets.
        /// </summary>
        public string Vendor = "aruba";            // aruba | comware | unifi
        /// <summary>
        /// These colours are only inputs to Freeze; since Color is a struct, changing one after
        /// Freeze leaves the already built brushes and pens unchanged.
        /// </summary>
        public Color BodyTop, BodyBot, Edge, Shadow, Ear, Silk, SilkDim, Shell, ShellDark,
                     Hole, Recess, Pin, Cage, CageDark;
        /// <summary>
        /// Used by Panel both as the body radius and as the horizontal inset of its edge lines, so
        /// those lines stop where the rounded corners begin.
        /// </summary>
        public double Corner = 2.0;                // panel radius (UniFi is aluminium = 5)
        /// <summary>
        /// Switches Ears, Vents, Recess, Cage, Led and PinHole to the lighter tone variants meant
        /// for a pale body.
        /// </summary>
        public bool Light;                         // light-coloured body (UniFi)
        public Brush Body, EarBrush, SilkBrush, SilkDimBrush, HoleBrush, RecessBrush,
                     ShellBrush, CageBrush;
        public Pen EdgePen, ShadowPen, ShellPen, CagePen, PinPen, RecessPen;

        /// <summary>
        /// Builds every brush and pen from the colour fields and freezes them; it returns this so a
        /// preset can be created and frozen in one initializer expression.
        /// </summary>
        internal Style Freeze()
        {
            var stops = new GradientStopCollection();
            stops.Add(new GradientStop(BodyTop, 0));
            // The middle stop is the 55% blend from Mix placed at offset 0.55, so the body ramp
            // stays a straight top-to-bottom blend apart from byte rounding; angle 90 runs the
            // gradient downward.
            stops.Add(new GradientStop(Mix(BodyTop, BodyBot, 0.55), 0.55));
            stops.Add(new GradientStop(BodyBot, 1));
            Body = new LinearGradientBrush(stops, 90);
            ((LinearGradientBrush)Body).Freeze();
            EarBrush = F(new SolidColorBrush(Ear));
            SilkBrush = F(new SolidColorBrush(Silk));
            SilkDimBrush = F(new SolidColorBrush(SilkDim));
            HoleBrush = F(new SolidColorBrush(Hole));
            RecessBrush = F(new SolidColorBrush(Recess));
            var sh = new LinearGradientBrush(Shell, ShellDark, 90); sh.Freeze(); ShellBrush = sh;
            var ch = new LinearGradientBrush(Cage, CageDark, 90); ch.Freeze(); CageBrush = ch;
            // Stroke widths are fixed here, so helpers that reuse these pens (Jack's ticks reuse
            // ShellPen) inherit the same width.
            EdgePen = P(Edge, 1.0); ShadowPen = P(Shadow, 1.0); ShellPen = P(ShellDark, 0.8);
            CagePen = P(CageDark, 0.9); PinPen = P(Pin, 0.7); RecessPen = P(Shadow, 0.8);
            return this;
        }
    }

    /// <summary>
    /// Freezes and returns the same brush so a frozen brush can be created inline; frozen WPF
    /// objects are immutable and need no change tracking while rendering.
    /// </summary>
    private static Brush F(Brush b) { b.Freeze(); return b; }
    private static Pen P(Color c, double w) { var p = new Pen(new SolidColorBrush(c), w); p.Freeze(); return p; }
    /// <summary>
    /// Parses a "#RRGGBB" style string through WPF's ColorConverter; a string it cannot parse
    /// throws rather than yielding a default colour.
    /// </summary>
    internal static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    /// <summary>
    /// Per-channel linear blend with alpha forced to 255; t=0 gives a and t=1 gives b. The byte
    /// cast truncates, e.g. R from 75 to 43 at t=0.55 is 75-17.6=57.4, stored as 57.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t),
                      (byte)(a.B + (b.B - a.B) * t));

    // --- faceplate presets -------------------------------------------------
    private static readonly Style _aruba = new Style
    {
        Vendor = "aruba",
        BodyTop = C("#4B5258"), BodyBot = C("#2B3034"), Edge = C("#737C84"), Shadow = C("#15181B"),
        Ear = C("#3A3F44"), Silk = C("#E1E5E8"), SilkDim = C("#9AA3AA"),
        Shell = C("#C3C9CE"), ShellDark = C("#8E979E"), Hole = C("#0C0E10"), Recess = C("#24282C"),
        Pin = C("#C9A646"), Cage = C("#C9CFD4"), CageDark = C("#8A9399")
    }.Freeze();

    private static readonly Style _comware = new Style
    {
        Vendor = "comware",
        BodyTop = C("#3B3F43"), BodyBot = C("#1F2225"), Edge = C("#62696F"), Shadow = C("#0F1113"),
        Ear = C("#2D3135"), Silk = C("#D3D8DC"), SilkDim = C("#8E979E"),
        Shell = C("#B9C0C5"), ShellDark = C("#848D94"), Hole = C("#0A0B0D"), Recess = C("#1C1F22"),
        Pin = C("#C9A646"), Cage = C("#C2C8CD"), CageDark = C("#80898F")
    }.Freeze();

    /// <summary>
    /// The only preset with Light set and a larger Corner; its silkscreen colours are darker than
    /// its body, the reverse of the other two.
    /// </summary>
    private static readonly Style _unifi = new Style
    {
        Vendor = "unifi", Corner = 5, Light = true,
        BodyTop = C("#F4F5F6"), BodyBot = C("#D7DADD"), Edge = C("#FFFFFF"), Shadow = C("#A3A9AE"),
        Ear = C("#E1E4E6"), Silk = C("#5A6168"), SilkDim = C("#8A9197"),
        Shell = C("#D4D8DB"), ShellDark = C("#A6ACB1"), Hole = C("#2B2F33"), Recess = C("#E3E6E8"),
        Pin = C("#C9A646"), Cage = C("#CED3D7"), CageDark = C("#9AA1A7")
    }.Freeze();

    /// <summary>
    /// Returns one of the three shared preset instances, so callers must not modify the Style they
    /// get back.
    /// </summary>
    internal static Style For(string model, string brand)
    {
        // Model and brand are joined so a keyword in either field can match; a null part simply
        // concatenates as empty.
        string key = model + " " + brand;
        // The UniFi test runs first, so text matching both patterns resolves to the UniFi preset.
        // Matching ignores case, and each \b applies only to the alternative it prefixes.
        if (Regex.IsMatch(key, @"(?i)\bUSW|UniFi|Ubiquiti|\bUDM|\bUXG|\bUCG")) return _unifi;
        // Model-number alternatives need word boundaries, e.g. "5130" matches \b5[19]\d0\b while
        // the same digits inside a longer number do not.
        if (Regex.IsMatch(key, @"(?i)FlexFabric|Comware|\bFF\s?\d{4}|\bH3C|\b5[19]\d0\b|\b57[01]0\b")) return _comware;
        return _aruba; // default
    }

    /// <summary>Vendor face plate: bevelled body, 1 px highlight edge, inner inset lines.</summary>
    internal static void Panel(DrawingContext dc, Rect r, Style s)
    {
        // The body is filled first so the highlight, shadow and inset lines are drawn on top of
        // it.
        dc.DrawRoundedRectangle(s.Body, null, r, s.Corner, s.Corner);
        // The 0.5 offset centres the 1 px pen on a pixel row so the highlight renders as one crisp
        // line.
        dc.DrawLine(s.EdgePen, new Point(r.X + s.Corner, r.Y + 0.5), new Point(r.Right - s.Corner, r.Y + 0.5));
        dc.DrawLine(s.ShadowPen, new Point(r.X + s.Corner, r.Bottom - 0.5), new Point(r.Right - s.Corner, r.Bottom - 0.5));
        // Faint white inset pen created per call; the inset rect is 1.5 px in on each side, so r
        // must be at least 3 px wide and tall or Rect rejects the negative size.
        var inset = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 1.0); inset.Freeze();
        dc.DrawRoundedRectangle(null, inset, new Rect(r.X + 1.5, r.Y + 1.5, r.Width - 3, r.Height - 3),
                                Math.Max(0, s.Corner - 1), Math.Max(0, s.Corner - 1));
    }

    /// <summary>
    /// Rack-ear strip: a vertical plate at each end of the chassis with two round
    /// Phillips retaining screws set in cut-outs.
    /// </summary>
    internal static void Ears(DrawingContext dc, Rect box, double earW, Style s)
    {
        // Each ear plate is earW+4 wide, one flush with each end of box, with screws placed by the
        // centre computation below.
        var ridgePen = s.ShadowPen;
        foreach (var er in new[] {
            new Rect(box.X, box.Y, earW + 4, box.Height),
            new Rect(box.Right - earW - 4, box.Y, earW + 4, box.Height) })
        {
            // Horizontal gradient (angle 0) from a whitened to a darkened ear colour; pale bodies
            // get the stronger 25% highlight instead of 12%.
            var g = new LinearGradientBrush(Mix(s.Ear, Colors.White, s.Light ? 0.25 : 0.12),
                                            Mix(s.Ear, Colors.Black, 0.25), 0);
            g.Freeze();
            dc.DrawRoundedRectangle(g, ridgePen, er, 2.5, 2.5);
            // Puts both screws earW/2 from the outer edge, leaving the extra 4 px on the inner
            // side. With earW=20, left cx = box.X+10 and right cx = box.Right-10; the left ear is
            // told apart by its X equalling box.X.
            double cx = er.X + (er.Width - 4) / 2 + (er.X < box.X + 1 ? 0 : 4);
            // Screws sit 14 px from top and bottom, or 22% of the height when that is smaller; a
            // 40 px ear gives 8.8 and 31.2.
            foreach (double sy in new[] { er.Y + Math.Min(14, er.Height * 0.22),
                                          er.Bottom - Math.Min(14, er.Height * 0.22) })
            {
                // A radius equal to half the width gives the cut-out fully rounded ends, a slot
                // shape around the screw head.
                var cut = new Rect(cx - 3.2, sy - 5.5, 6.4, 11);      // rack-ear cut-out
                dc.DrawRoundedRectangle(s.HoleBrush, null, cut, 3.2, 3.2);
                var head = new RadialGradientBrush(C("#9BA3A9"), C("#4B5258"));
                head.Freeze();
                dc.DrawEllipse(head, null, new Point(cx, sy), 2.6, 2.6);
                dc.DrawLine(P(C("#2B3034"), 0.8), new Point(cx - 1.6, sy), new Point(cx + 1.6, sy));
            }
        }
    }

    /// <summary>Louvered ventilation slots down (or across) a jack field.</summary>
    internal static void Vents(DrawingContext dc, Rect area, Style s, bool vertical = true)
    {
        // Pale bodies get solid grey slots, dark bodies near-black slots with partial alpha.
        Brush slot = s.Light ? F(new SolidColorBrush(C("#B9BEC2")))
                             : F(new SolidColorBrush(Color.FromArgb(200, 10, 12, 14)));
        if (vertical)
        {
            double w = 3, gap = 3.2;
            // Only whole slots are drawn and the remainder stays empty. A 20 px wide area gets
            // slots at 0, 6.2 and 12.4, because the next one would end at 21.6; an area narrower
            // than 3 px gets none.
            for (double x = area.X; x + w <= area.Right; x += w + gap)
                dc.DrawRoundedRectangle(slot, null, new Rect(x, area.Y, w, area.Height), 1.5, 1.5);
        }
        else
        {
            double h = 2.6, gap = 2.8;
            for (double y = area.Y; y + h <= area.Bottom; y += h + gap)
                dc.DrawRoundedRectangle(slot, null, new Rect(area.X, y, area.Width, h), 1.3, 1.3);
        }
    }

    /// <summary>
    /// Recessed channel around a group of ports, with a light lip line below it
    /// so the ports inside read as physically set lower.
    /// </summary>
    internal static void Recess(DrawingContext dc, Rect r, Style s)
    {
        dc.DrawRoundedRectangle(s.RecessBrush, s.RecessPen, r, 2, 2);
        var lip = new Pen(new SolidColorBrush(s.Light
            ? Color.FromArgb(160, 255, 255, 255) : Color.FromArgb(50, 255, 255, 255)), 0.8);
        lip.Freeze();
        dc.DrawLine(lip, new Point(r.X + 2, r.Bottom + 0.6), new Point(r.Right - 2, r.Bottom + 0.6));
    }

    /// <summary>
    /// RJ45 jack: metal shell with bend ticks at the latch end, the notched opening
    /// and the 8-contact pin field.
    /// </summary>
    internal static void Jack(DrawingContext dc, Rect r, bool top, Style s)
    {
        // The top flag puts JackHole's notch on the top edge, while the bend ticks and pin row go
        // on the opposite edge; false mirrors all of them.
        dc.DrawRoundedRectangle(s.ShellBrush, s.ShellPen, r, 1.6, 1.6);
        var hole = JackHole(r, top);
        var tickPen = s.ShellPen;
        double by = top ? r.Bottom - 1.4 : r.Y + 1.4;        // bend ticks at the latch end
        dc.DrawLine(tickPen, new Point(r.X + r.Width * 0.22, by), new Point(r.X + r.Width * 0.34, by));
        dc.DrawLine(tickPen, new Point(r.X + r.Width * 0.66, by), new Point(r.X + r.Width * 0.78, by));
        dc.DrawGeometry(s.HoleBrush, null, hole);
        var inner = Inner(r);
        // Pins sit 2.6 px inside the inner opening, on the edge away from the notch.
        double pinY = top ? inner.Bottom - 2.6 : inner.Y + 2.6;
        for (int i = 0; i < 8; i++)
        {
            // Eight pins spread evenly from inner.X+2.6 to inner.Right-2.6; an inner width of 20
            // gives a step of 14.8/7, about 2.11, ending at 17.4.
            double x = inner.X + 2.6 + i * (inner.Width - 5.2) / 7.0;
            dc.DrawLine(s.PinPen, new Point(x, pinY - 1.6), new Point(x, pinY + 1.6));
        }
    }

    /// <summary>
    /// Insets 2.4 px per side but clamps width and height to at least 1, so a very small jack still
    /// yields a valid Rect.
    /// </summary>
    internal static Rect Inner(Rect r) => new Rect(r.X + 2.4, r.Y + 2.4,
        Math.Max(1, r.Width - 4.8), Math.Max(1, r.Height - 4.8));

    /// <summary>Jack opening outline: the inner rect with a latch notch centred on one edge.</summary>
    internal static Geometry JackHole(Rect r, bool top)
    {
        var inner = Inner(r);
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open())
        {
            // The notch spans 44% of the inner width, centred, with a depth of 20% of the height
            // but at least 2.5; a 20x14 inner gives nw 8.8, nh 2.8 and nx = inner.X+5.6.
            double nw = inner.Width * 0.44, nh = Math.Max(2.5, inner.Height * 0.2);
            double nx = inner.X + (inner.Width - nw) / 2;
            if (top)   // notch on the top edge
            {
                // The figure is filled and closed, so the last LineTo needs no segment back to the
                // start point.
                c.BeginFigure(new Point(inner.X, inner.Y + nh), true, true);
                c.LineTo(new Point(nx, inner.Y + nh), true, false);
                c.LineTo(new Point(nx, inner.Y), true, false);
                c.LineTo(new Point(nx + nw, inner.Y), true, false);
                c.LineTo(new Point(nx + nw, inner.Y + nh), true, false);
                c.LineTo(new Point(inner.Right, inner.Y + nh), true, false);
                c.LineTo(new Point(inner.Right, inner.Bottom), true, false);
                c.LineTo(new Point(inner.X, inner.Bottom), true, false);
            }
            else       // notch on the bottom edge
            {
                c.BeginFigure(new Point(inner.X, inner.Y), true, true);
                c.LineTo(new Point(inner.Right, inner.Y), true, false);
                c.LineTo(new Point(inner.Right, inner.Bottom - nh), true, false);
                c.LineTo(new Point(nx + nw, inner.Bottom - nh), true, false);
                c.LineTo(new Point(nx + nw, inner.Bottom), true, false);
                c.LineTo(new Point(nx, inner.Bottom), true, false);
                c.LineTo(new Point(nx, inner.Bottom - nh), true, false);
                c.LineTo(new Point(inner.X, inner.Bottom - nh), true, false);
            }
        }
        // Freezing makes the returned geometry immutable so it can be shared and rendered without
        // change tracking.
        g.Freeze();
        return g;
    }

    /// <summary>LED cut-out at the near end of the jack's outer edge.</summary>
    internal static Rect JackLed(Rect r, bool top)
    {
        // Bottom jack's LED sits along its low edge, top jack's along its high edge.
        if (!top)
            return new Rect(r.X + 1.2, r.Bottom - 3.6, Math.Max(3, r.Width * 0.2), 2.6);
        // Width is 20% of the jack, at least 3 px, and height is 2.6. Only the rect is returned,
        // and the caller fills it.
        return new Rect(r.X + 1.2, r.Y + 1.0, Math.Max(3, r.Width * 0.2), 2.6);
    }

    /// <summary>Second LED cut-out on the far end of the same row.</summary>
    internal static Rect JackLed2(Rect r, bool top)
    {
        var led = JackLed(r, top);
        // Mirrors JackLed across the jack with the same 1.2 px margin from the right edge, keeping
        // its row and size.
        return new Rect(r.Right - 1.2 - led.Width, led.Y, led.Width, led.Height);
    }

    /// <summary>
    /// QSFP28 cage: fingered cage ribs around an interior window; an empty cage shows
    /// its latch pocket, a fitted optic its module face.
    /// </summary>
    internal static void Cage(DrawingContext dc, Rect r, Style s, bool inserted,
                              string xcvrType, bool wide)
    {
        // The outline is drawn first and the interior window is then painted over its middle, so
        // only the rim stays visible.
        dc.DrawRoundedRectangle(s.CageBrush, s.CagePen, r, 1.2, 1.2);
        // spring-finger ribs along the top and bottom edges
        var rib = P(Mix(s.CageDark, Colors.Black, 0.20), 0.7);
        int n = wide ? 7 : 4;
        for (int i = 0; i < n; i++)
        {
            // Ribs run evenly from r.X+4 to r.Right-4; a 40 px cage with 4 ribs puts them at 4,
            // 14.67, 25.33 and 36.
            double x = r.X + 4 + i * (r.Width - 8) / Math.Max(1, n - 1);
            dc.DrawLine(rib, new Point(x, r.Y + 0.8), new Point(x, r.Y + 2.4));
            dc.DrawLine(rib, new Point(x, r.Bottom - 2.4), new Point(x, r.Bottom - 0.8));
        }
        // The window is inset 2.6 px horizontally and 2.8 px vertically, so r must be at least 5.2
        // wide and 5.6 tall or Rect rejects the negative size.
        var win = new Rect(r.X + 2.6, r.Y + 2.8, r.Width - 5.2, r.Height - 5.6);
        dc.DrawRectangle(s.HoleBrush, null, win);
        // An empty cage ignores xcvrType and returns after drawing the shaded interior and the
        // central pocket.
        if (!inserted)
        {
            // empty cage: shaded interior with a latch notch
            var dark = F(new SolidColorBrush(s.Light ? C("#3A3F44") : C("#1A1D20")));
            dc.DrawRoundedRectangle(dark, null, new Rect(win.X + 1.2, win.Y + 1.2, win.Width - 2.4, win.Height - 2.4), 1, 1);
            dc.DrawRoundedRectangle(F(new SolidColorBrush(C("#2E3338"))), null,
                new Rect(win.X + win.Width * 0.38, win.Y + win.Height * 0.25, win.Width * 0.24, win.Height * 0.5), 1, 1);
            return;
        }
        // fitted optic: module face
        string xt = (xcvrType ?? "").ToUpperInvariant();
        // Substring tests on the upper-cased type, checked before the distance codes, so a type
        // containing "DAC" draws the cable tail even if it also contains "LR".
        bool copper = xt.Contains("DAC") || xt.Contains("AOC") || xt.Contains("CU") ||
                      xt.Contains("TWINAX") || xt.Contains("COPPER");
        var face = new LinearGradientBrush(C("#D9DDE0"), C("#9EA6AC"), 90);
        face.Freeze();
        var inner = new Rect(win.X + 0.8, win.Y + 0.8, win.Width - 1.6, win.Height - 1.6);
        dc.DrawRectangle(face, null, inner);
        if (copper)
        {
            // black twinax tail out the back of the cage
            dc.DrawRectangle(F(new SolidColorBrush(C("#202326"))), null,
                new Rect(inner.X + inner.Width * 0.35, inner.Y, inner.Width * 0.65, inner.Height));
            dc.DrawRoundedRectangle(F(new SolidColorBrush(C("#121416"))), null,
                new Rect(inner.Right - 2, inner.Y + inner.Height * 0.3, 4, inner.Height * 0.4), 1.5, 1.5);
            return;
        }
        // distance tint + bale latch window
        Color tint = xt.Contains("LR") || xt.Contains("LX") ? C("#1E63C8")
                   : xt.Contains("ER") ? C("#D32F2F")
                   : xt.Contains("ZR") ? C("#2E7D32")
                   : xt.Contains("SR") || xt.Contains("SX") ? C("#D9C9A3")
                   : C("#6B747C");
        // Two bale windows, each 22% of the width but at most 6 px, 58% of the height and centred
        // vertically, placed side by side 1.6 px apart starting at 18% of the width.
        double bw = Math.Min(inner.Width * 0.22, 6), bh = inner.Height * 0.58;
        double by = inner.Y + (inner.Height - bh) / 2;
        var dark2 = F(new SolidColorBrush(C("#2A2E32")));
        dc.DrawRoundedRectangle(dark2, null, new Rect(inner.X + inner.Width * 0.18, by, bw, bh), 0.8, 0.8);
        dc.DrawRoundedRectangle(dark2, null, new Rect(inner.X + inner.Width * 0.18 + bw + 1.6, by, bw, bh), 0.8, 0.8);
        // The vertical tint tag near the right edge is at least 1.4 px thick and otherwise scales
        // with 14% of the height.
        var tag = new Pen(new SolidColorBrush(tint), Math.Max(1.4, inner.Height * 0.14));
        tag.Freeze();
        dc.DrawLine(tag, new Point(inner.Right - 2.2, inner.Y + 1), new Point(inner.Right - 2.2, inner.Bottom - 1));
    }

    /// <summary>Round panel LED, lit (on) or dark (cold standby).</summary>
    internal static void Led(DrawingContext dc, Point c, double rad, Brush on, Style s)
    {
        // A null brush for on means the LED is drawn unlit with the style's off colour; a pale
        // body gets a light off colour and rim.
        var off = F(new SolidColorBrush(s.Light ? C("#B8BDC1") : C("#30363A")));
        dc.DrawEllipse(on ?? off, P(s.Light ? C("#9AA1A6") : C("#14171A"), 0.6), c, rad, rad);
        if (on != null)
        {
            var halo = new RadialGradientBrush(Color.FromArgb(110, 255, 255, 255),
                                               Color.FromArgb(0, 255, 255, 255));
            halo.Freeze();
            // Lit LEDs get a white highlight shifted up-left by 0.3 of the radius with 0.7 of the
            // radius, a fading radial gradient.
            dc.DrawEllipse(halo, null, new Point(c.X - rad * 0.3, c.Y - rad * 0.3), rad * 0.7, rad * 0.7);
        }
    }

    /// <summary>
    /// Service jacks: an RJ45 console jack with a blue rim and the "Console" label
    /// above it, plus optional micro-USB and USB service ports below.
    /// </summary>
    internal static void Console(DrawingContext dc, Rect r, Style s, bool usb, bool microUsb, double dpi)
    {
        // Drawn with top=false, so the notch is on the bottom edge; the blue rim then sits 1.2 px
        // outside the jack and the label is centred 9 px above it.
        Jack(dc, r, false, s);
        // Blue rim + "Console" label above
        dc.DrawRoundedRectangle(null, P(C("#3D8FD6"), 1.1), new Rect(r.X - 1.2, r.Y - 1.2,
            r.Width + 2.4, r.Height + 2.4), 2, 2);
        Text(dc, "Console", r.X + r.Width / 2, r.Y - 9, 6.8, s.SilkBrush, dpi, false, true);
        // Service ports stack downward from 5 px under the jack; with r.Bottom=50 the micro-USB
        // sits at 55 and the USB at 62, or the USB at 55 when there is no micro-USB.
        double extra = r.Bottom + 5;
        if (microUsb)
        {
            var mu = new Rect(r.X + r.Width / 2 - 5, extra, 10, 3.6);
            dc.DrawRoundedRectangle(s.ShellBrush, s.ShellPen, mu, 1.2, 1.2);
            dc.DrawRectangle(s.HoleBrush, null, new Rect(mu.X + 1.5, mu.Y + 1, mu.Width - 3, mu.Height - 2));
            extra += 7;
        }
        if (usb)
        {
            var u = new Rect(r.X + r.Width / 2 - 7, extra, 14, 5.4);
            dc.DrawRoundedRectangle(s.ShellBrush, s.ShellPen, u, 0.8, 0.8);
            dc.DrawRectangle(F(new SolidColorBrush(C("#1E63C8"))), null,
                             new Rect(u.X + 2, u.Y + 1.4, u.Width - 4, 1.8));
        }
    }

    /// <summary>Small round pin hole with its silkscreen label below it.</summary>
    internal static void PinHole(DrawingContext dc, Point c, string label, Style s, double dpi)
    {
        // Outline colour follows the body tone, and the label is centred 3.5 px below the hole's
        // centre.
        dc.DrawEllipse(s.HoleBrush, P(s.Light ? C("#9AA1A6") : C("#5E666D"), 0.8), c, 2.4, 2.4);
        Text(dc, label, c.X, c.Y + 3.5, 6.2, s.SilkDimBrush, dpi, false, true);
    }

    /// <summary>
    /// Draws a single label at (x, y) as its top-left, or horizontally centred on x when center is
    /// set; null or empty text draws nothing.
    /// </summary>
    internal static void Text(DrawingContext dc, string t, double x, double y, double size,
                              Brush b, double dpi, bool bold = false, bool center = false, double maxW = 0)
    {
        if (string.IsNullOrEmpty(t)) return;
        // A maxW of zero or less is passed as NaN instead of a width.
        var ft = GfxUi.Text(t, size, b, bold, dpi, maxW > 0 ? maxW : double.NaN);
        // Centring uses the measured width of the built text, so the result depends on size,
        // boldness and the dpi passed in.
        dc.DrawText(ft, new Point(center ? x - ft.Width / 2 : x, y));
    }
}
