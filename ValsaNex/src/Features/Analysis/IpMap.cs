/*
 * Draws a grid of address cells, sixteen per row, as one element and reports clicks on them.
 * SetData supplies the cells, a base value that is added to each cell's O to form its label, and
 * brushes keyed by S. MeasureOverride fits the cell width W to the available space. OnRender
 * paints every cell using that width and the selection and hover state, and Hit maps a mouse
 * position back to an O for the tooltip and for CellClicked. Only Selected and SetData change the
 * selection; a click only raises the event.
 */
using System.Collections.Generic;
// ============================================================================
//  IP-Plan-Karte (254 Adressen als Zellen-Raster, farbig nach Befund).
//
//  Gerendert wird auf einem einzigen DrawingContext statt mit einem Control je
//  Adresse. Hit-Test und Tooltip liegen ebenfalls hier.
// ============================================================================

using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Graph;

namespace ValsaNex.Features.Analysis;

public sealed class IpMap : FrameworkElement
{
    /// <summary>
    /// O fixes the grid slot (column O % 16, row O / 16) and the label, S chooses the fill brush
    /// and, when it is "conflict" or "warn", sets a flag on the label text, and T becomes the
    /// tooltip content.
    /// </summary>
    public sealed record Cell(int O, string? S, string? T);
    public event Action<int>? CellClicked;

    private List<Cell> _cells = new();
    private Dictionary<string, Brush> _colors = new();
    /// <summary>
    /// _sel and _hover hold O values, and -1 means no cell.
    /// </summary>
    private int _baseOctet, _sel = -1, _hover = -1;
    /// <summary>
    /// Relative placement makes the offsets set in OnMouseMove count from this element's corner.
    /// </summary>
    private readonly System.Windows.Controls.ToolTip _tt = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };

    // Layout: immer 16 Spalten, Zellbreite wird in Measure an die verfügbare
    // Breite angepasst.
    private const int Cols = 16;
    /// <summary>
    /// W is shared by OnRender and Hit, so painting and hit-testing always use the same grid.
    /// </summary>
    private double W = 36;
    private const double MaxW = 36, MinW = 24, H = 26, Gap = 3;

    public IpMap()
    {
        _tt.PlacementTarget = this;
        // OnMouseMove stops firing once the pointer leaves, so the tooltip and the hover frame are
        // cleared here.
        MouseLeave += (_, _) => { _tt.IsOpen = false; _hover = -1; InvalidateVisual(); };
        Cursor = System.Windows.Input.Cursors.Hand;
    }

    public int Selected
    {
        get => _sel;
        // Setting the value only redraws, and a value with no matching O highlights nothing.
        set { _sel = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Null arguments become empty collections, and selection resets because the old O may not
    /// exist in the new data.
    /// </summary>
    public void SetData(List<Cell> cells, int baseOctet, Dictionary<string, Brush> colors)
    {
        _cells = cells ?? new();
        _baseOctet = baseOctet;
        _colors = colors ?? new();
        _sel = -1;
        // The row count may change, and with it the desired height.
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// This is ceiling division: 254 cells give (254 + 15) / 16 = 16 rows, and 0 cells give 0 rows,
    /// so the height falls back to H.
    /// </summary>
    private int Rows => (_cells.Count + Cols - 1) / Cols;

    protected override Size MeasureOverride(Size a)
    {
        // For an available width of 500, (500 - 2) / 16 - 3 = 28.125, which lies in [24, 36]. For
        // a width of 300 the result of 15.6 is raised to 24, and the grid becomes wider than the
        // space.
        double w = double.IsInfinity(a.Width) ? MaxW : Math.Clamp((a.Width - 2) / Cols - Gap, MinW, MaxW);
        // Changes of 0.1 or less are ignored, so small layout jitter does not cause repaints.
        if (Math.Abs(w - W) > 0.1) { W = w; InvalidateVisual(); }
        // With W = 28.125 the size is 16 * 31.125 = 498 wide, and 16 rows give 16 * 29 = 464 high.
        return new(Cols * (W + Gap), Math.Max(H, Rows * (H + Gap)));
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Hintergrund malen, damit die ganze Fläche Maus-Treffer erhält.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Pen border = new(Theme.Line, 1), sel = new(Theme.Accent, 2.5), hov = new(Theme.Fore, 1.2);
        foreach (var cell in _cells)
        {
            // Position comes from O, not from the list index, so gaps in O leave empty slots.
            int col = cell.O % Cols, row = cell.O / Cols;
            var r = new Rect(col * (W + Gap), row * (H + Gap), W, H);
            // A null S looks up the "" key, and a missing key leaves brush null.
            _colors.TryGetValue(cell.S ?? "", out var brush);
            // Cells without a brush get a transparent fill with an outline; filled cells get no
            // outline.
            dc.DrawRoundedRectangle(brush ?? Brushes.Transparent, brush is null ? border : null, r, 3, 3);
            // The selection frame is drawn 1 px outside the cell. Hover is shown only on a cell
            // that is not selected.
            if (cell.O == _sel) dc.DrawRoundedRectangle(null, sel, new Rect(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), 4, 4);
            else if (cell.O == _hover) dc.DrawRoundedRectangle(null, hov, r, 3, 3);
            // Addition binds tighter than &, so the label is (_baseOctet + O) & 255: base 10 with
            // O 250 gives 260 & 255 = 4.
            var font = GfxUi.Text((_baseOctet + cell.O & 255).ToString(CultureInfo.InvariantCulture), 10.5,
                brush is null ? Theme.ForeMuted : GfxUi.TextOn(brush),
                cell.S is "conflict" or "warn", ppd);
            dc.DrawText(font, new Point(r.X + (W - font.Width) / 2, r.Y + (H - font.Height) / 2));
        }
    }

    private int Hit(Point p)
    {
        // The cast truncates, so gap pixels belong to the cell before them: with W = 28.125, X =
        // 100 gives 100 / 31.125 = 3.2, which is column 3.
        int col = (int)(p.X / (W + Gap)), row = (int)(p.Y / (H + Gap));
        if (col < 0 || col >= Cols || row < 0) return -1;
        // This is a grid index, and it is treated as an O value in the tooltip lookup and in
        // CellClicked. It only counts as a hit when a cell with that O exists.
        int i = row * Cols + col;
        return _cells.Any(x => x.O == i) ? i : -1;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        int i = Hit(p);
        // A repaint happens only when the hovered cell changes.
        if (i != _hover) { _hover = i; InvalidateVisual(); }
        if (i < 0) { _tt.IsOpen = false; return; }
        var cell = _cells.FirstOrDefault(x => x.O == i);
        if (cell is null) { _tt.IsOpen = false; return; }
        // Content is assigned only when it differs, so plain mouse movement does not reset the
        // tooltip.
        if (!Equals(_tt.Content, cell.T)) _tt.Content = cell.T;
        // The tooltip follows the pointer at 14 px right and below it.
        _tt.HorizontalOffset = p.X + 14; _tt.VerticalOffset = p.Y + 14; _tt.IsOpen = true;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        int i = Hit(e.GetPosition(this));
        // The argument is the cell's O, as returned by Hit.
        if (i >= 0) CellClicked?.Invoke(i);
    }
}
