/*
 * Draws a per-band channel chart from the rows of a UiSection. The constructor groups rows by
 * band, turns each row with a numeric start and end channel into a block with a tooltip, and
 * stacks own radios and foreign access points into separate lanes. MeasureOverride then gives each
 * band a vertical slice sized from its lane counts. OnRender draws the header, channel axis, DFS
 * shading and blocks, and stores each block's rectangle. The mouse handler hit-tests those stored
 * rectangles, so tooltips only work after a render has placed the blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>
/// Funk-Planung: je Band eine Spur mit den eigenen Funkmodulen oben und den sichtbaren
/// fremden APs darunter. Evil-Twin- und Rogue-Verdachtsfälle werden hervorgehoben,
/// überzählige Fremde werden nur als Anzahl genannt (siehe Tabelle).
/// </summary>
public sealed class ChannelPlanView : FrameworkElement
{
    /// <summary>
    /// Lane height plus gap gives the 25 px step that measure and render both use for every lane
    /// offset.
    /// </summary>
    const double LaneH = 22, LaneGap = 3;
    const double HeadH = 22, AxisH = 20, BandGap = 14;
    const double LeftPad = 4;
    /// <summary>
    /// Converted to int for Assign; foreign blocks beyond this many lanes get lane -1 and are only
    /// counted.
    /// </summary>
    const double MaxForeignLanes = 5;

    /// <summary>
    /// Filled once in the constructor in display order; measure and render walk it in the same
    /// order.
    /// </summary>
    readonly List<BandInfo> _bands = new();

    public ChannelPlanView(UiSection s)
    {
        Margin = new Thickness(2, 4, 8, 8);
        MinWidth = 420;

        // Bands are ordered 2.4, 5 and 6 GHz, then anything else. A band whose rows all fail
        // parsing still gets an entry with empty lists.
        foreach (var g in s.Rows.GroupBy(r => Cell(s, r, "Band")).OrderBy(g => BandOrder(g.Key)))
        {
            var bi = new BandInfo { Band = g.Key };
            foreach (var r in g)
            {
                var from = Num(s, r, "Von");
                var to = Num(s, r, "Bis");
                // A row without a numeric start or end channel is left out of the chart and the
                // tooltips.
                if (double.IsNaN(from) || double.IsNaN(to)) continue;

                var overlap = Cell(s, r, "Überlappung");
                // The overlap flag is set only for own radios. For foreign blocks the overlap text
                // appears only in the tooltip.
                var k = new Blk
                {
                    Band = g.Key,
                    Label = Cell(s, r, "Bezeichnung"),
                    Art = Cell(s, r, "Art"),
                    From = from,
                    To = to,
                    Overlap = overlap.Length > 0 && Cell(s, r, "Art") == "eigen",
                    Hint = Cell(s, r, "Hinweis"),
                };
                var signal = Cell(s, r, "Signal");
                var width = Cell(s, r, "Breite");
                var artText = k.Art switch
                {
                    "evil" => Lang.T("\nEvil Twin: fremder AP mit eigener SSID"),
                    "rogue" => Lang.T("\nRogue: fremder AP im eigenen Netz"),
                    "fremd" => Lang.T("\nfremder AP (Nachbar)"),
                    _ => "",
                };
                // An empty width or signal cell drops that whole part, including its comma and
                // unit. The hint line is appended only for own radios.
                k.Tip = Lang.F("{0} – {1}, Kanal {2}{3}{4}{5}{6}{7}",
                    k.Label, g.Key, Cell(s, r, "Kanal"),
                    width.Length > 0 ? ", " + width + " MHz" : "",
                    signal.Length > 0 ? ", " + signal + " dBm" : "",
                    artText,
                    overlap.Length > 0
                        ? (k.Art == "eigen" ? Lang.F("\nüberlappt mit: {0}", overlap) : Lang.F("\nauf dem Kanal von: {0}", overlap))
                        : "",
                    k.Hint.Length > 0 && k.Art == "eigen" ? "\n" + k.Hint : "");
                (k.Art == "eigen" ? bi.Own : bi.Foreign).Add(k);
            }

            // Own radios are not capped, so the lane count equals the deepest stack of overlapping
            // own blocks.
            bi.OwnLanes = Assign(bi.Own.OrderBy(x => x.From).ToList(), int.MaxValue, out _);
            // Foreign APs are ranked evil, then rogue, then ordinary before lane assignment, and
            // by start channel within each rank; Assign keeps this order, so suspects get lanes first.
            bi.ForeignLanes = Assign(bi.Foreign.OrderBy(x => x.Art == "evil" ? 0 : x.Art == "rogue" ? 1 : 2).ThenBy(x => x.From).ToList(),
                (int)MaxForeignLanes, out bi.Hidden);
            _bands.Add(bi);
        }

        // Sets ToolTip to null when nothing is hit, so the tip clears between blocks. Hidden
        // blocks are skipped because their rectangle is never set. Own blocks win over foreign
        // ones where they overlap.
        MouseMove += (_, e) =>
        {
            var p = e.GetPosition(this);
            var hit = _bands.SelectMany(b => b.Own.Concat(b.Foreign)).FirstOrDefault(b => b.Lane >= 0 && b.R.Contains(p));
            ToolTip = hit?.Tip;
        };
        ToolTipService.SetInitialShowDelay(this, 150);
    }

    static string Cell(UiSection s, object[] r, string c)
    {
        // A missing column or a row shorter than the column index yields an empty string instead
        // of an exception.
        var i = s.IndexOf(c);
        return i < 0 || i >= r.Length ? "" : UiSection.CellText(r[i]);
    }

    static double Num(UiSection s, object[] r, string c)
    {
        // Tries the invariant culture first, then the current one. NumberStyles.Float allows no
        // thousands separator, so "5,5" passes only if the current culture uses a decimal comma.
        // If both attempts fail, the result is NaN.
        var t = Cell(s, r, c);
        return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
               || double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out v)
            ? v : double.NaN;
    }

    /// <summary>
    /// Only the first character is checked, so any band text starting with "2" sorts first.
    /// </summary>
    static int BandOrder(string b) => b.StartsWith("2") ? 0 : b.StartsWith("5") ? 1 : b.StartsWith("6") ? 2 : 3;

    /// <summary>Verteilt die Blöcke in der übergebenen Reihenfolge auf Spuren; was über <paramref name="maxLanes"/> hinausginge, wird ausgeblendet.</summary>
    static int Assign(List<Blk> blocks, int maxLanes, out int hidden)
    {
        // First-fit packing: each entry holds the end of the last block in that lane plus 0.6
        // channels of spacing.
        var laneEnd = new List<double>();
        hidden = 0;
        foreach (var b in blocks)
        {
            // Example: after a block from 1 to 5 the lane end is 5.6. A block from 6 fits, because
            // 5.6 < 5.99. A block starting at 5.5 needs a new lane.
            var lane = laneEnd.FindIndex(e => e < b.From - 0.01);
            if (lane < 0)
            {
                // When every lane is full, the block is hidden. A later block can still fit into
                // an existing lane.
                if (laneEnd.Count >= maxLanes)
                {
                    b.Lane = -1;
                    hidden++;
                    continue;
                }
                laneEnd.Add(0);
                lane = laneEnd.Count - 1;
            }
            laneEnd[lane] = b.To + 0.6;
            b.Lane = lane;
        }
        // Returns the number of lanes used: 0 for an empty list, and never more than maxLanes.
        return laneEnd.Count;
    }

    /// <summary>Kanäle im 5-GHz-Band: 36–64, 100–144, 149–177.</summary>
    static readonly int[] Ch5 = [..Enumerable.Range(0, 8).Select(i => 36 + 4 * i), ..Enumerable.Range(0, 12).Select(i => 100 + 4 * i), ..Enumerable.Range(0, 8).Select(i => 149 + 4 * i)];
    /// <summary>Kanäle im 6-GHz-Band: 1–233.</summary>
    static readonly int[] Ch6 = [..Enumerable.Range(0, 59).Select(i => 1 + 4 * i)];

    /// <summary>
    /// The 5 GHz range is 0 to 30 because of 28 channel slots plus two gap slots. The 6 GHz range
    /// is 0 to 59.
    /// </summary>
    static ValueTuple<double, double> Domain(string band)
    {
        if (band.StartsWith("2")) return (-1.5, 15.5); // Puffer um 1 + 13
        return band.StartsWith("5") ? (0, Ch5.Length + 2) : (0, Ch6.Length); // +2 für die Lücken 64→100 und 144→149
    }

    /// <summary>Position eines Kanals auf der Achse (5/6 GHz nach Index, im 5-GHz-Band mit Lücken zwischen den Blöcken).</summary>
    static double Pos(string band, double ch, bool end)
    {
        if (band.StartsWith("2")) return ch;
        var lst = band.StartsWith("5") ? Ch5 : Ch6;
        // A channel that is not listed rounds up to the next listed one, for example 38 to the
        // slot of 40.
        var i = Array.FindIndex(lst, c => c >= ch - 0.01);
        if (i < 0) i = lst.Length - 1;                       // Kanal jenseits der Liste.
        // Example: channel 100 has index 8 plus one gap, so it starts at 9 and ends at 10. Channel
        // 64 ends at 8, which leaves slot 8 to 9 empty.
        var bw = band.StartsWith("5") ? (lst[i] >= 149 ? 2 : lst[i] >= 100 ? 1 : 0) : 0;
        return i + bw + (end ? 1 : 0);
    }

    protected override Size MeasureOverride(Size s)
    {
        double y = 0;
        foreach (var b in _bands)
        {
            // One own lane is always reserved, even for a band without own radios.
            var lc = Math.Max(1, b.OwnLanes) + b.ForeignLanes;
            b.Top = y;
            // Example: 2 own lanes, 3 foreign lanes and some hidden APs give 42 + 5·25 + 8 + 14 =
            // 189 px, plus a 14 px gap before the next band.
            b.Height = HeadH + AxisH + lc * (LaneH + LaneGap)
                     + (b.ForeignLanes > 0 ? 8 : 0) + (b.Hidden > 0 ? 14 : 0);
            y += b.Height + BandGap;
        }
        // With unconstrained width, 900 px is requested. The height is at least 40 px.
        return new Size(double.IsInfinity(s.Width) ? 900 : Math.Max(MinWidth, s.Width), Math.Max(40, y));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var tf = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var tfB = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        FormattedText TX(string s, double size, Brush b, bool bold = false) =>
            new(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, bold ? tfB : tf, size, b, dpi);
        var line = new Pen(Theme.Line, 1); line.Freeze();
        // The transparent fill makes the whole area hit-testable, so MouseMove also fires in gaps
        // and clears the tooltip.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));

        foreach (var b in _bands)
        {
            var top = b.Top;
            // ── Band-Kopf
            dc.DrawText(TX(Lang.F("{0}  ·  {1} eigene Funkmodule{2}", b.Band, b.Own.Count,
                b.Foreign.Count > 0 ? Lang.F(", {0} fremde APs", b.Foreign.Count) : ""), 12.5, Theme.Fore, true),
                new Point(LeftPad, top));

            // ── X-Mapping
            var (mn, mx) = Domain(b.Band);
            double x0 = LeftPad + 2, x1 = w - 8;
            // Maps the band's domain linearly onto the width. In 5 GHz, slot 15 of 0–30 lands
            // midway between x0 and x1.
            double X(double v) => x0 + (v - mn) / (mx - mn) * (x1 - x0);

            // ── DFS-Bereich & Kanalachse
            var axY = top + HeadH;
            var yHi = axY + AxisH;
            double yLo = yHi - 2;
            double lanesHeight = (Math.Max(1, b.OwnLanes) + b.ForeignLanes) * (LaneH + LaneGap) + (b.ForeignLanes > 0 ? 8 : 0);
            if (b.Band.StartsWith("5"))
            {
                // The shading runs from the start of 52 to the end of 144, including the gap slot
                // after 64.
                var r0 = X(Pos(b.Band, 52, false));
                var r1 = X(Pos(b.Band, 144, true));
                dc.DrawRectangle(Alpha(Theme.Med, 22), null, new Rect(r0, axY, r1 - r0, AxisH + lanesHeight));
                var rt = TX(Lang.T("DFS-Kanäle"), 10, Theme.ForeMuted);
                dc.DrawText(rt, new Point(r1 - rt.Width - 4, axY + AxisH + lanesHeight - rt.Height - 2));
            }

            dc.DrawLine(line, new Point(LeftPad + 2, yLo), new Point(x1, yLo));
            {
                var cs = b.Band.StartsWith("2") ? Enumerable.Range(1, 13).ToArray()
                       : b.Band.StartsWith("5") ? Ch5 : Ch6;
                var labY = axY + 2;
                double minGap = 26, last = -1e9;        // Mindestabstand der Beschriftungen in px
                foreach (var c in cs)
                {
                    // In 2.4 GHz a tick sits at the channel value. In the other bands it sits at
                    // the centre of the channel's slot.
                    var x = b.Band.StartsWith("2") ? X(c) : (X(Pos(b.Band, c, false)) + X(Pos(b.Band, c, true))) / 2;
                    var spar = !b.Band.StartsWith("2") || c == 1 || c == 6 || c == 11;
                    // In 2.4 GHz, channels 1, 6 and 11 are always labelled and bold, while the
                    // others need 26 px of spacing. In 5 and 6 GHz every label uses the normal
                    // colour and is thinned by spacing alone.
                    if (x - last >= minGap || b.Band.StartsWith("2") && spar)
                    {
                        var ft = TX(c.ToString(), 10.5, spar ? Theme.Fore : Theme.ForeMuted, b.Band.StartsWith("2") && spar);
                        dc.DrawText(ft, new Point(x - ft.Width / 2, labY));
                        dc.DrawLine(line, new Point(x, yLo - 3), new Point(x, yLo));
                        last = x;
                    }
                }
            }

            // ── Eigene Funkmodule
            foreach (var k in b.Own.Where(k => k.Lane >= 0))
            {
                var x = b.Band.StartsWith("2") ? X(k.From) : X(Pos(b.Band, k.From, false));
                var x1k = b.Band.StartsWith("2") ? X(k.To) : X(Pos(b.Band, k.To, true));
                // The rectangle is kept for hit-testing and is at least 4 px wide, so narrow
                // blocks stay visible.
                k.R = new Rect(x + 1, yHi + k.Lane * (LaneH + LaneGap), Math.Max(4, x1k - x - 2), LaneH);
                var fill = Alpha(Theme.Info, (byte)(Theme.IsDark ? 176 : 208));
                // The overlap outline takes precedence over the channel-grid hint.
                var outl = k.Overlap ? new Pen(Theme.Crit, 2)
                         : k.Hint.Contains("1/6/11") ? new Pen(Theme.High, 2)
                         : new Pen(Alpha(Theme.Info, 255), 1);
                dc.DrawRoundedRectangle(fill, outl, k.R, 3, 3);
                DrawLabel(dc, TX(k.Label, 11, Brushes.White, true), k.R);
            }

            // ── Fremde APs
            var yL = yHi + Math.Max(1, b.OwnLanes) * (LaneH + LaneGap) + 8;
            // The dashed separator sits 5 px into the 8 px gap that MeasureOverride reserves above
            // the foreign lanes.
            if (b.ForeignLanes > 0)
                dc.DrawLine(new Pen(Alpha(Theme.Line, 128), 1) { DashStyle = DashStyles.Dash },
                    new Point(LeftPad + 2, yL - 5), new Point(x1, yL - 5));

            foreach (var k in b.Foreign.Where(k => k.Lane >= 0))
            {
                var xl = b.Band.StartsWith("2") ? X(k.From) : X(Pos(b.Band, k.From, false));
                var xr = b.Band.StartsWith("2") ? X(k.To) : X(Pos(b.Band, k.To, true));
                k.R = new Rect(xl + 1, yL + k.Lane * (LaneH + LaneGap), Math.Max(4, xr - xl - 2), LaneH);
                // Any type other than evil or rogue is drawn grey.
                var (fill, outl, fore) = k.Art switch
                {
                    "evil" => (Alpha(Theme.Crit, 96), new Pen(Theme.Crit, 2), Theme.Fore),
                    "rogue" => (Alpha(Theme.High, 69), new Pen(Theme.High, 1.5), Theme.Fore),
                    _ => (Alpha(Theme.Grey, 48), new Pen(Alpha(Theme.Grey, 112), 1), Theme.ForeMuted),
                };
                dc.DrawRoundedRectangle(fill, outl, k.R, 3, 3);
                // The label is bold for every type except "fremd", which also covers unknown
                // types.
                DrawLabel(dc, TX(k.Art == "evil" ? "Evil Twin: " + k.Label : k.Label, 10.5, fore, k.Art != "fremd"), k.R);
            }

            // Drawn below the last foreign lane, in the 14 px that MeasureOverride added for
            // hidden APs.
            if (b.Hidden > 0)
                dc.DrawText(TX(Lang.F("+ {0} weitere fremde APs (siehe Tabelle)", b.Hidden), 10.5, Theme.ForeMuted),
                    new Point(LeftPad + 2, yL + b.ForeignLanes * (LaneH + LaneGap)));
        }
    }

    static void DrawLabel(DrawingContext dc, FormattedText ft, Rect r)
    {
        // Text is cut to one line with an ellipsis. Below 14 px the text is skipped and the box
        // stays.
        ft.MaxTextWidth = Math.Max(1, r.Width - 6); ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis;
        if (r.Width < 14) return; // zu schmal für Text — der Kasten bleibt als Markierung
        // The clip keeps glyphs inside the rounded box even where trimming leaves an overhang.
        dc.PushClip(new RectangleGeometry(r));
        dc.DrawText(ft, new Point(r.X + 4, r.Y + (r.Height - ft.Height) / 2));
        dc.Pop();
    }

    static SolidColorBrush Alpha(Brush b, byte a)
    {
        // A brush that is not a SolidColorBrush falls back to gray. The result is frozen so it can
        // be shared between draws.
        var c = (b as SolidColorBrush)?.Color ?? Colors.Gray;
        var br = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
        br.Freeze();
        return br;
    }

    /// <summary>
    /// One chart block built from a row. Its lane comes from Assign and its rectangle from
    /// OnRender.
    /// </summary>
    sealed class Blk
    {
        public string Band;
        public string Label;
        public string Art;
        public string Tip;
        public string Hint;
        public double From;
        public double To;
        public bool Overlap;
        /// <summary>
        /// -1 means hidden by the foreign lane cap. Such blocks are neither drawn nor hit-tested.
        /// </summary>
        public int Lane;
        /// <summary>
        /// Stays default until OnRender places the block.
        /// </summary>
        public Rect R;
    }

    /// <summary>
    /// Per-band lane counts and block lists from the constructor, plus the layout values set by
    /// MeasureOverride.
    /// </summary>
    sealed class BandInfo
    {
        public string Band;
        public int OwnLanes;
        public int ForeignLanes;
        public int Hidden;
        /// <summary>
        /// Top is the band's vertical offset from MeasureOverride. OnRender uses it as the header
        /// position.
        /// </summary>
        public double Top;
        public double Height;
        public List<Blk> Own = new();
        public List<Blk> Foreign = new();
    }
}
