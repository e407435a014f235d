/*
 * Builds the WPF pieces the list pages share: a page header, cards, counter tiles, icon buttons, a
 * tree-and-detail split with a node template, and two charts drawn directly in OnRender. Chart
 * data arrives as BarItem lists, usually built from JSON arrays by FromBars or FromCols, and is
 * handed over through Items, which re-measures and redraws. ChartBase owns the shared tooltip and
 * click handling, and asks each chart's HitTest which item lies under the pointer. Each HitTest
 * repeats its chart's render geometry, so a layout change in OnRender must be made in HitTest as
 * well.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ValsaNex.Core;

namespace ValsaNex.Features.Lists;

/// <summary>Shared builders for the list pages: the page header, cards, summary tiles, buttons and small helpers.</summary>
internal static class ListUi
{
    /// <summary>
    /// The subtitle TextBlock comes back through sub so the caller can change it later. The
    /// "PageTitle" and "Muted" styles must exist in the application resources, because FindResource
    /// throws when a key is missing.
    /// </summary>
    public static StackPanel Header(string title, out TextBlock sub, string subText = "")
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        p.Children.Add(Icons.Titled(Icons.For(title), new TextBlock {
            Text = title, Style = (Style)Application.Current.FindResource("PageTitle") }));
        sub = new TextBlock { Text = subText, Style = (Style)Application.Current.FindResource("Muted") };
        p.Children.Add(sub);
        return p;
    }

    public static System.Windows.Controls.Border Card(string title, string note, UIElement content,
                                                       double width = 470, string? glyph = null)
    {
        var p = new StackPanel();
        // The cast on the next line assumes the panel from Icons.WithText has its title TextBlock
        // as the second child; any other shape makes it throw.
        var head = Icons.WithText(glyph ?? Icons.For(title), title, 15, null, 8, FontWeights.SemiBold, 0.7);
        ((TextBlock)head.Children[1]).FontSize = 14;
        head.Margin = new Thickness(0, 0, 0, 2);
        p.Children.Add(head);
        if (!string.IsNullOrEmpty(note))
        {
            p.Children.Add(new TextBlock { Text = note, FontSize = 11.5, Opacity = 0.65,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        }
        else
        {
            // Without a note, this 6 px spacer still keeps the content off the title.
            p.Children.Add(new System.Windows.Controls.Border { Height = 6 });
        }
        p.Children.Add(content);
        // The right and bottom margins of 12 put gaps between cards placed next to or under each
        // other.
        return new System.Windows.Controls.Border { Child = p, Width = width, Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(8),
            Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top };
    }

    /// <summary>A counter tile: a big value over a label, with an accent strip and an optional click action.</summary>

    public static System.Windows.Controls.Border Tile(string value, string label, Brush? accent, Action? onClick = null, string? tooltip = null, string? glyph = null)
    {
        var g = new Grid();
        // Column 0 is a fixed 4 px strip for the accent, and column 1 takes the rest for the value
        // and label.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new System.Windows.Controls.Border { Background = accent ?? Theme.Accent, CornerRadius = new CornerRadius(2) });
        var right = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        var topLine = new DockPanel();
        if (glyph != null)  // category icon on the tile's right end
        {
            var ic = Icons.Glyph(glyph, 16, null, null, 0);
            ic.Opacity = 0.55;
            ic.Margin = new Thickness(12, 2, 0, 0);
            ic.VerticalAlignment = VerticalAlignment.Top;
            // The glyph is docked right before the value is added because a DockPanel's last child
            // fills the remaining space, so the value must stay last.
            DockPanel.SetDock(ic, Dock.Right);
            topLine.Children.Add(ic);
        }
        // The value text falls back to Theme.Fore, while the strip and the hover border fall back
        // to Theme.Accent.
        topLine.Children.Add(new TextBlock { Text = value, FontSize = 24, FontWeight = FontWeights.SemiBold,
            Foreground = accent ?? Theme.Fore });
        right.Children.Add(topLine);
        right.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(right, 1); g.Children.Add(right);
        // Width is held between 112 and 190, so long labels wrap inside the tile instead of
        // widening it.
        var b = new System.Windows.Controls.Border { Child = g, MinWidth = 112, MaxWidth = 190,
            Padding = new Thickness(8, 8, 10, 8), Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(8), Background = Theme.Card,
            BorderBrush = Theme.Line, BorderThickness = new Thickness(1), ToolTip = tooltip };
        // Only tiles with an action get the hand cursor and the hover border. The action runs on
        // the left-button release over the tile.
        if (onClick != null)
        {
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.MouseLeftButtonUp += (_, _) => onClick();
            b.MouseEnter += (_, _) => b.BorderBrush = accent ?? Theme.Accent;
            b.MouseLeave += (_, _) => b.BorderBrush = Theme.Line;
        }
        return b;
    }

    /// <summary>A button with an optional icon-font glyph before its text.</summary>

    public static Button Button(string text, string? glyph, Action click,
                                 string? tooltip = null)

    {

        var inner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // With a glyph, the "IconFont" resource must exist or FindResource throws. Without one,
        // only the text is added.
        if (!string.IsNullOrEmpty(glyph)) inner.Children.Add(new TextBlock

        {

            Text = glyph, FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),

            Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center

        });

        inner.Children.Add(new TextBlock { Text = text });

        var b = new Button { Content = inner, Padding = new Thickness(10, 4, 10, 4),

            Margin = new Thickness(0, 0, 6, 0), ToolTip = tooltip };

        // The handler drops the sender and event args and calls the plain action.
        b.Click += (_, _) => click(); return b;

    }

    /// <summary>Baum links, Trenner, rechts Titel, Untertitel und Details des gewählten Knotens (AD-Browser, Virtualisierung).</summary>
    public static Grid TreeDetail(UIElement tree, TextBlock title, TextBlock sub, UIElement detail)
    {
        var split = new Grid();
        // The tree column starts at 360 px and cannot shrink below 220. The detail column takes
        // the rest, with at least 340.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360), MinWidth = 220 });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 340 });
        // The tree sets no column, so it lands in column 0 by default.
        split.Children.Add(tree);
        // The splitter is transparent but 6 px wide, so it can still be grabbed. Stretch alignment
        // in the Auto column makes it resize the columns on either side.
        var gsp = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(gsp, 1);
        split.Children.Add(gsp);
        var right = new DockPanel { Margin = new Thickness(10, 0, 0, 0) };
        var head = new StackPanel();
        head.Children.Add(title);
        head.Children.Add(sub);
        DockPanel.SetDock(head, Dock.Top);
        right.Children.Add(head);
        // The detail is added after the docked header, so as the last child it fills the remaining
        // height.
        right.Children.Add(detail);
        Grid.SetColumn(right, 2);
        split.Children.Add(right);
        return split;
    }

    /// <summary>
    /// Knotenvorlage eines Baums: Symbol, Name (Farbe/Gewicht vom Knoten), gedämpfter Zusatz. Auf- und
    /// Anwahl sind zweiseitig gebunden, so setzt ein Sprungziel sie über die Flags des Knotens.
    /// </summary>
    public static void NodeTree(TreeView tree, System.Windows.Data.Binding glyphBinding)
    {
        // The template binds by name to Text, Color (as Foreground, so a brush or something
        // convertible to one), Weight, Suffix, Children, IsExpanded and IsSelected. A node type
        // without one of them only produces a failed binding, and that property keeps its default.
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetValue(TextBlock.FontFamilyProperty, Icons.Font);
        glyph.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        glyph.SetBinding(TextBlock.TextProperty, glyphBinding);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text"));
        text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Color"));
        text.SetBinding(TextBlock.FontWeightProperty, new System.Windows.Data.Binding("Weight"));
        var suffix = new FrameworkElementFactory(typeof(TextBlock));
        suffix.SetValue(UIElement.OpacityProperty, 0.6);
        suffix.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        suffix.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Suffix"));
        row.AppendChild(glyph);
        row.AppendChild(text);
        row.AppendChild(suffix);
        // One style serves both the root items (tree.ItemContainerStyle) and the nested ones (the
        // template's ItemContainerStyle), so expansion and selection bind two ways at every depth.
        var item = new Style(typeof(TreeViewItem));
        item.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new System.Windows.Data.Binding("IsExpanded") { Mode = System.Windows.Data.BindingMode.TwoWay }));
        item.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty, new System.Windows.Data.Binding("IsSelected") { Mode = System.Windows.Data.BindingMode.TwoWay }));
        tree.ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new System.Windows.Data.Binding("Children"), VisualTree = row, ItemContainerStyle = item };
        tree.ItemContainerStyle = item;
        // A node selected by a jump target gets its container only once its branch opens; it is scrolled to then.
        tree.AddHandler(TreeViewItem.SelectedEvent, new RoutedEventHandler((_, e) => (e.OriginalSource as TreeViewItem)?.BringIntoView()));
    }

    public static TextBlock Empty(string text) => new() { Text = text, Opacity = 0.6,
        Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Every read creates a new FontFamily with a fallback chain, so the first installed font of
    /// the three is used.
    /// </summary>
    public static FontFamily Mono => new("Cascadia Mono, Consolas, Courier New");

    /// <summary>Doubles single quotes so a value can sit inside a quoted literal.</summary>
    public static string Esc(string? v) => (v ?? "").Replace("'", "''");
}

/// <summary>One bar or column: a label, coloured segments with tips, a value text and a drill-down payload.</summary>
public sealed class BarItem
{
    /// <summary>
    /// Tag is set to the source JSON node by FromBars and FromCols, so a click handler receives the
    /// original entry.
    /// </summary>
    public object? Tag;                                          // drill-down payload
    public string Label = "";
    public List<(double Value, string Color, string Tip)> Parts = new();
    public string Text = "";                                     // value label (empty = none)

    /// <summary>
    /// Sums every part, so parts of 3 and 5 give 8.
    /// </summary>
    public double Total => Parts.Sum(p => p.Value);

    /// <summary>
    /// A null or non-array node yields an empty list. Each "parts" entry becomes one (value, color,
    /// tip) segment.
    /// </summary>
    public static List<BarItem> FromBars(JsonNode? arr)          // bars with a list of coloured parts each
        => ((arr as JsonArray) ?? new JsonArray()).Select(b => new BarItem {
            Label = J.S(b, "label"), Text = J.S(b, "text"), Tag = b,
            Parts = J.A(b, "parts").Select(p => (J.D(p, "value"), J.S(p, "color"), J.S(p, "tip"))).ToList() }).ToList();

    /// <summary>
    /// The single value also becomes the text, formatted without decimals in the current culture,
    /// so 12.6 shows as "13".
    /// </summary>
    public static List<BarItem> FromCols(JsonNode? arr)          // one coloured part per bar
        => ((arr as JsonArray) ?? new JsonArray()).Select(c => new BarItem {
            Label = J.S(c, "label"), Text = J.D(c, "value").ToString("0", CultureInfo.CurrentCulture), Tag = c,
            Parts = new() { (J.D(c, "value"), J.S(c, "color"), J.S(c, "tip")) } }).ToList();
}

/// <summary>A drawn chart surface with hover tooltips and click hit testing.</summary>
public abstract class ChartBase : FrameworkElement
{
    /// <summary>
    /// Takes a point in the chart's own coordinates and returns the item under it, if any, plus the
    /// tip text to show.
    /// </summary>
    protected abstract (BarItem? Item, string? Tip) HitTest(Point p);
    public event Action<BarItem>? ItemClicked;
    /// <summary>
    /// True only while a click handler is subscribed. It decides whether the hand cursor appears.
    /// </summary>
    protected bool Clickable => ItemClicked != null;
    /// <summary>
    /// One tooltip is reused for the whole chart. Relative placement on the chart means its offsets
    /// are in chart coordinates.
    /// </summary>
    private readonly System.Windows.Controls.ToolTip _tt = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };
    protected ChartBase()
    {
        _tt.PlacementTarget = this;
        // Leaving the chart closes the tip and clears the remembered text, so the next hover sets
        // the content again.
        MouseLeave += (_, _) => { _tt.IsOpen = false; _tip = null; };
    }
    private string? _tip;
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        var (item, tip) = HitTest(p);
        Cursor = item != null && Clickable ? System.Windows.Input.Cursors.Hand : null;
        if (string.IsNullOrEmpty(tip)) { _tt.IsOpen = false; _tip = null; return; }
        // The content is replaced only when the tip text changes. Moves within the same segment
        // just reposition the tooltip.
        if (tip != _tip) { _tip = tip; _tt.Content = tip; }
        // The tooltip follows the pointer at 14 px right and below it.
        _tt.HorizontalOffset = p.X + 14; _tt.VerticalOffset = p.Y + 14; _tt.IsOpen = true;
    }
    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        // The hit test runs at the release point. Clicks on empty space raise nothing.
        var (item, _) = HitTest(e.GetPosition(this));
        if (item != null) ItemClicked?.Invoke(item);
    }
    /// <summary>
    /// A null string draws as empty. The text is Segoe UI scaled with this element's DPI.
    /// </summary>
    protected FormattedText Text(string s, double size, Brush b, FontWeight? w = null) => new(
        s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, w ?? FontWeights.Normal, FontStretches.Normal),
        size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);
}

public sealed class HBarChart : ChartBase
{
    private List<BarItem> _items = new();
    public double LabelWidth { get; set; } = 150;
    public double TextWidth { get; set; } = 110;   // value text at the bar's inline-end
    public double RowHeight { get; set; } = 22;
    /// <summary>
    /// Example: with Scale 100, a total of 50 fills half the track whatever the other items hold.
    /// </summary>
    public double Scale { get; set; }   // fixed max for comparable scales across items; 0 = auto
    public List<BarItem> Items { get => _items; set { _items = value ?? new(); InvalidateMeasure(); InvalidateVisual(); } }
    /// <summary>
    /// An unconstrained width falls back to 440. The height is one row per item with one row as a
    /// minimum, so 5 items at 22 give 110 and 0 items give 22.
    /// </summary>
    protected override Size MeasureOverride(Size a) => new(double.IsInfinity(a.Width) ? 440 : a.Width,
        Math.Max(RowHeight, _items.Count * RowHeight));

    /// <summary>The bar track's width: between the label and text columns, whatever the hosting card gives.</summary>

    private double BarWidth => Math.Max(40, ActualWidth - LabelWidth - TextWidth - 12);

    /// <summary>
    /// Without a fixed Scale this is the largest item total, but never below 1. Totals 3 and 8 give
    /// 8, and all-zero data gives 1, which keeps the segment division finite.
    /// </summary>
    private double Max => Scale > 0 ? Scale : Math.Max(1, _items.Count == 0 ? 1 : _items.Max(i => i.Total));

    protected override void OnRender(DrawingContext dc)
    {
        // Filling the whole area, even with a transparent brush, makes every point hit-testable.
        // Otherwise mouse events would reach only the drawn shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        // The empty track is a faint white on dark themes and a faint black on light ones.
        var fore = Theme.Fore; var muted = Theme.ForeMuted; var track = (Theme.IsDark
            ? Theme.Brush("#33FFFFFF") : Theme.Brush("#14000000"));
        double barW = BarWidth, max = Max;
        for (int n = 0; n < _items.Count; n++)
        {
            var it = _items[n]; double y = n * RowHeight;
            var label = Text(it.Label, 12, fore);
            label.MaxTextWidth = LabelWidth - 8; label.MaxLineCount = 1; label.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(label, new Point(0, y + (RowHeight - label.Height) / 2));
            // Bars are at most 14 px tall and centred in the row. At RowHeight 22 a bar is 14 px
            // and starts 4 px below the row top.
            double bh = Math.Min(14, RowHeight - 6), by = y + (RowHeight - bh) / 2, x = LabelWidth;
            dc.DrawRoundedRectangle(track, null, new Rect(LabelWidth, by, barW, bh), 3, 3);
            foreach (var (v, c, _) in it.Parts)
            {
                if (v <= 0) continue;
                // Example: a 200 px track, a value of 4 and a max of 8 give a 100 px segment. A
                // part with no colour draws nothing but still moves the next segment along.
                double segW = barW * v / max;
                if (!string.IsNullOrEmpty(c)) dc.DrawRectangle(Theme.Brush(c), null, new Rect(x, by, Math.Max(1, segW), bh));
                x += segW;
            }
            var text = Text(it.Text, 11.5, muted);
            text.MaxTextWidth = TextWidth; text.MaxLineCount = 1; text.Trimming = TextTrimming.CharacterEllipsis;
            // The value text sits 8 px after the end of the track and is trimmed to TextWidth.
            dc.DrawText(text, new Point(LabelWidth + barW + 8, y + (RowHeight - text.Height) / 2));
        }
    }
    protected override (BarItem? Item, string? Tip) HitTest(Point p)
    {
        // The row comes from the pointer's height, so with 22 px rows a y of 50 is row 2.
        int n = (int)(p.Y / RowHeight);
        if (n < 0 || n >= _items.Count) return (null, null);
        var it = _items[n];
        double x = LabelWidth, barW = BarWidth, max = Max;
        // Segments are walked left to right as in OnRender. The first one under the pointer that
        // has a tip wins.
        foreach (var (v, _, tip) in it.Parts)
        {
            double segW = barW * v / max;
            if (p.X >= x && p.X <= x + segW && !string.IsNullOrEmpty(tip)) return (it, tip);
            x += segW;
        }
        // Outside any tipped segment, the tip is the label plus the value text, such as "Disks:
        // 12".
        return (it, it.Label + (string.IsNullOrEmpty(it.Text) ? "" : ": " + it.Text));
    }
}

/// <summary>A vertical column chart: one coloured column per item with its value above, labels below.</summary>
public sealed class ColumnChart : ChartBase
{
    private List<BarItem> _items = new();
    /// <summary>
    /// The value labels above the columns and the item labels below them are drawn outside this
    /// height.
    /// </summary>
    public double ChartHeight { get; set; } = 100;       // the drawing area above the labels
    public List<BarItem> Items { get => _items; set { _items = value ?? new(); InvalidateMeasure(); InvalidateVisual(); } }
    /// <summary>
    /// The extra 34 px covers the 16 px kept above the columns for values plus the label row under
    /// the baseline.
    /// </summary>
    protected override Size MeasureOverride(Size a) => new(double.IsInfinity(a.Width) ? 440 : a.Width, ChartHeight + 34);

    /// <summary>
    /// Each item gets an equal share of the width, so 4 items in 400 px get 100 px each.
    /// </summary>
    private double ColW => _items.Count == 0 ? 0 : ActualWidth / _items.Count;
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_items.Count == 0) return;
        var fore = Theme.Fore; var muted = Theme.ForeMuted; double colW = ColW;
        // The tallest total sets the scale, never below 1. The baseline is drawn half a pixel down
        // so the 1 px line falls on whole pixels.
        double max = Math.Max(1, _items.Max(i => i.Total)), top = 16;       // room for the value above the tallest bar
        dc.DrawLine(new Pen(Theme.Line, 1), new Point(0, top + ChartHeight + 0.5), new Point(ActualWidth, top + ChartHeight + 0.5));
        for (int n = 0; n < _items.Count; n++)
        {
            var it = _items[n];
            // Example: ChartHeight 100, a total of 5 and a max of 20 give a 25 px column. Any
            // positive total gets at least 2 px.
            double v = it.Total, hh = v <= 0 ? 0 : Math.Max(2, ChartHeight * v / max);
            // The column fills the middle 64% of its slot, leaving 18% on each side.
            double x = n * colW + colW * 0.18, bw = colW * 0.64;
            // Only the first part's colour is used. An item with no parts has a total of 0, so the
            // default tuple's null colour never reaches the draw call.
            string c = it.Parts.FirstOrDefault().Color;
            if (hh > 0) dc.DrawRoundedRectangle(Theme.Brush(c), null,
                new Rect(x, top + ChartHeight - hh, bw, hh), 2, 2);
            if (v > 0)
            {
                var value = Text(v.ToString("0", CultureInfo.CurrentCulture), 11, fore, FontWeights.SemiBold);
                // The value is centred over its slot, 1 px above the column top.
                dc.DrawText(value, new Point(n * colW + (colW - value.Width) / 2, top + ChartHeight - hh - value.Height - 1));
            }
            var label = Text(it.Label, 10.5, muted);
            label.MaxTextWidth = Math.Max(10, colW); label.MaxLineCount = 1; label.Trimming = TextTrimming.CharacterEllipsis;
            // A label wider than its slot is trimmed, and its left edge is kept at the slot start.
            dc.DrawText(label, new Point(n * colW + Math.Max(0, (colW - label.Width) / 2), top + ChartHeight + 3));
        }
    }

    /// <summary>The tip: the column's label and total, then the first part's tip on its own line.</summary>

    protected override (BarItem? Item, string? Tip) HitTest(Point p)
    {
        // With no items ColW is 0, which returns here before any division.
        if (ColW <= 0) return (null, null);
        // The slot comes from the pointer's x position, so at 100 px slots an x of 250 is item 2.
        int n = (int)(p.X / ColW);
        if (n < 0 || n >= _items.Count) return (null, null);
        var it = _items[n];
        string tip = it.Parts.FirstOrDefault().Tip;
        // The total is shown without decimals, for example "Mon: 7", with the first part's tip on
        // a second line when it has one.
        return (it, $"{it.Label}: {it.Total:0}" + (string.IsNullOrEmpty(tip) ? "" : "\n" + tip));
    }
}
