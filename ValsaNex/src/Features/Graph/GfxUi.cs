/*
 * Builds the WPF pieces shared by the graph and tile views. Frozen typefaces and contrast helpers
 * draw text on coloured fills, and a FormattedText factory serves canvas rendering. Element
 * factories turn JSON arrays into stat tiles, legend swatches and bar-chart blocks, reading fields
 * through the J alias and brushes from Core.Theme. HoverTip is a separate delayed tooltip: callers
 * pass the text and pointer position on each move, and it opens one shared Popup after a pause,
 * then only repositions it while the text stays the same.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using S = ValsaNex.Core.J;

namespace ValsaNex.Features.Graph;

/// <summary>WPF building blocks shared by the graph and tile modules.</summary>
internal static class GfxUi
{
    public static readonly Typeface Face = new(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    public static readonly Typeface FaceBold = new(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    // Fixed dark text — coloured fills are mode-independent so foreground must be too.
    static readonly Brush DarkText = Core.Theme.Freeze("#1F2A37");
    static readonly Brush DarkSub = Core.Theme.Freeze("#37474F");

    /// <summary>
    /// Perceived brightness on the 0..255 scale using 0.299/0.587/0.114 channel weights, ignoring
    /// alpha. Any non-solid brush counts as mid-grey 128. For example, white gives 255, while pure
    /// red gives about 76.
    /// </summary>
    public static double Luma(Brush b) => b is System.Windows.Media.SolidColorBrush s ? (0.299 * s.Color.R + 0.587 * s.Color.G + 0.114 * s.Color.B) : 128;
    /// <summary>
    /// The threshold of 150 flips to dark text on bright fills: white (255) gets DarkText, pure red
    /// (76) gets white, and non-solid brushes (128) get white.
    /// </summary>
    public static Brush TextOn(Brush fill) => Luma(fill) > 150 ? DarkText : System.Windows.Media.Brushes.White;
    /// <summary>
    /// Uses the same threshold as TextOn, so a subtitle always switches together with its title.
    /// </summary>
    public static Brush SubOn(Brush fill) => Luma(fill) > 150 ? DarkSub : Core.Theme.Brush("#E3F2FD");

    public static FormattedText Text(string s, double size, Brush fg, bool bold, double dpi, double maxWidth = 0)
    {
        var ft = new FormattedText(s ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                   bold ? FaceBold : Face, size, fg, dpi);
        // A positive maxWidth turns the text into a single ellipsis-trimmed line, and widths
        // between 0 and 1 are raised to 1. Zero or negative leaves the text unbounded.
        if (maxWidth > 0) { ft.MaxTextWidth = Math.Max(1, maxWidth); ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis; }
        return ft;
    }

    /// <summary>Compact icon button (glyph + caption) used for tile actions, so the printed
    /// strip reads as symbols rather than walls of small text.</summary>
    public static System.Windows.Controls.Button IconButton(string glyph, string text, string tip, Action onClick)
    {
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The glyph uses the application resource "IconFont", so that resource must exist. The
        // right gap of 6 is added only when a caption follows, so a glyph-only button has no
        // trailing space.
        sp.Children.Add(new TextBlock { Text = glyph, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("IconFont"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, string.IsNullOrEmpty(text) ? 0 : 6, 0) });
        if (!string.IsNullOrEmpty(text)) sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var b = new System.Windows.Controls.Button { Content = sp, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 0) };
        // A null tip falls back to the caption, but an empty tip string is kept as is.
        b.ToolTip = tip ?? text;
        b.VerticalAlignment = VerticalAlignment.Center;
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A summary tile — large value over a small label, themed card surface.
    /// Used for counting strips and as the shared "stat card" look.</summary>
    public static FrameworkElement Tile(string value, string label, string? color)
    {
        // Stat card on the theme card surface. The right and bottom margins of 6 space the tiles
        // when a WrapPanel wraps them.
        var border = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6), MinWidth = 78, Background = Core.Theme.Card, BorderBrush = Core.Theme.Line, BorderThickness = new Thickness(1) };
        var sp = new StackPanel();
        var v = new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.SemiBold };
        // With no colour, the value keeps the inherited foreground instead of a fixed one.
        if (!string.IsNullOrEmpty(color)) v.Foreground = Core.Theme.Brush(color);
        sp.Children.Add(v);
        sp.Children.Add(new TextBlock { Text = label, FontSize = 11, Opacity = 0.7 });
        border.Child = sp;
        return border;
    }

    /// <summary>Tile row from a JSON array of <c>{value,label,color}</c> objects.</summary>
    public static WrapPanel Tiles(JsonNode? arr)
    {
        var p = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        // A null or non-array node yields an empty panel rather than an error.
        foreach (var t in arr as JsonArray ?? new JsonArray())
            p.Children.Add(Tile(S.S(t, "value"), S.S(t, "label"), S.S(t, "color")));
        return p;
    }

    /// <summary>Legend swatches from a JSON array of <c>{name,color}</c> objects.</summary>
    public static WrapPanel Legend(JsonNode? arr)
    {
        var p = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var it in arr as JsonArray ?? new JsonArray())
        {
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 2) };
            sp.Children.Add(new System.Windows.Shapes.Rectangle { Width = 12, Height = 12, RadiusX = 2, RadiusY = 2, Fill = Core.Theme.Brush(S.S(it, "color")), Stroke = Core.Theme.Line, StrokeThickness = 1, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = S.S(it, "name"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
            p.Children.Add(sp);
        }
        return p;
    }

    /// <summary>Horizontal bar chart block — title + rows of label / proportional bar / value.</summary>
    public static FrameworkElement Bars(JsonNode? block)
    {
        // Left-aligned with MinWidth 420, so short charts still line up at one width.
        var border = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 6, 10, 6), Background = Core.Theme.Card, BorderBrush = Core.Theme.Line, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 420 };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = S.S(block, "title"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        var grid = new Grid();
        // The label column sizes to its content but stops at 220; long labels are cut off with an
        // ellipsis.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 220 });
        // The bar track column is fixed at 240, which is the same constant used to scale each fill
        // width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        int r = 0;
        foreach (var row in S.A(block, "rows"))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lab = new TextBlock { Text = S.S(row, "label"), Margin = new Thickness(0, 2, 10, 2), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            // Clamps pct to 0..100 and treats a missing value as 0; for example, 150 becomes 100
            // and -5 becomes 0.
            var pct = Math.Max(0, Math.Min(100, S.D(row, "pct", 0)));
            var track = new Grid { Height = 12, Margin = new Thickness(0, 2, 10, 2), VerticalAlignment = VerticalAlignment.Center };
            track.Children.Add(new Border { Background = Core.Theme.Line, CornerRadius = new CornerRadius(3) });
            // The grey track fills the cell, and this left-aligned fill is laid over it at 240 *
            // pct / 100. For example, pct 37.5 gives 90 px. Rows default to green.
            track.Children.Add(new Border { Background = Core.Theme.Brush(S.S(row, "color", "#2E7D32")), CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 240 * pct / 100 });
            var val = new TextBlock { Text = S.S(row, "text"), Opacity = 0.8, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(lab, r); Grid.SetRow(track, r); Grid.SetRow(val, r);
            // The label stays in column 0, the default, so only the track and value need a column
            // set.
            Grid.SetColumn(track, 1); Grid.SetColumn(val, 2);
            grid.Children.Add(lab); grid.Children.Add(track); grid.Children.Add(val);
            r++;
        }
        sp.Children.Add(grid);
        border.Child = sp;
        return border;
    }

    /// <summary>Muted placeholder body (placeholder tiles, errors).</summary>
    public static TextBlock Muted(string text, double size = 13)
        => new() { Text = text, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, FontSize = size };
}

/// <summary>Single shared tooltip popup that follows the pointer with a small delay —
/// used where many small canvas elements each need their own description (row cells,
/// legend swatches, pills, bars).</summary>
internal sealed class HoverTip
{
    readonly Popup _p;
    readonly TextBlock _t;
    readonly DispatcherTimer _timer;
    readonly FrameworkElement _owner;
    /// <summary>
    /// _text is the text pending or shown, and _pt is the last pointer position in owner
    /// coordinates.
    /// </summary>
    string? _text;
    Point _pt;

    public HoverTip(FrameworkElement owner)
    {
        _owner = owner;
        _t = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 520, FontSize = 12 };
        var border = new Border { Child = _t, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
        // Relative placement measures the offsets from the owner's top-left corner, so callers
        // must pass points relative to owner. The popup is not hit-testable, so it never takes
        // mouse events from the canvas beneath.
        _p = new Popup { Child = border, PlacementTarget = owner, Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
                         AllowsTransparency = true, IsHitTestVisible = false, StaysOpen = true };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // One-shot delay: the timer stops itself before opening, so each Show call schedules at
        // most one Open.
        _timer.Tick += (_, _) => { _timer.Stop(); Open(); };
    }

    void Open()
    {
        // Hide clears _text, so a tick that fires after hiding does nothing.
        if (string.IsNullOrEmpty(_text)) return;
        var border = (Border)_p.Child;
        // The colours are read at open time so theme changes apply. A translucent card colour is
        // replaced by an opaque one, because the popup floats over arbitrary content.
        border.Background = Core.Theme.Card is System.Windows.Media.SolidColorBrush cs && cs.Color.A < 255
            ? (Core.Theme.IsDark ? Core.Theme.Freeze("#2B2B2B") : System.Windows.Media.Brushes.White)
            : Core.Theme.Card;
        border.BorderBrush = Core.Theme.Line;
        _t.Foreground = Core.Theme.Fore;
        _t.Text = _text;
        // Places the tip 16 px right and 18 px below the pointer so it does not sit under the
        // cursor.
        _p.HorizontalOffset = _pt.X + 16; _p.VerticalOffset = _pt.Y + 18;
        _p.IsOpen = true;
    }

    public void Show(string? text, Point p)
    {
        _pt = p;
        if (string.IsNullOrEmpty(text)) { Hide(); return; }
        // Moving over the same, already open text only follows the pointer.
        if (text == _text && _p.IsOpen) { _p.HorizontalOffset = p.X + 16; _p.VerticalOffset = p.Y + 18; return; }
        // New text, or the same text before it has opened, closes the tip and restarts the 350 ms
        // delay. The tip therefore appears only once the pointer has paused that long without
        // further Show calls.
        _text = text; _p.IsOpen = false; _timer.Stop(); _timer.Start();
    }

    public void Hide() { _timer.Stop(); _text = null; _p.IsOpen = false; }
}
