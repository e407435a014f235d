/*
 * Builds WPF graphics for report sections and pairs each one with a button that swaps it for a
 * table. TryBuild picks a builder from the section kind and passes the result to WithTableToggle.
 * Every builder reads row values by column name through Cell and Num, so a missing column gives
 * empty text or 0 rather than an exception. ToneBrush and Alpha turn tone names into full or
 * translucent theme colours. HScroll wraps wide content and passes mouse-wheel scrolling on to the
 * surrounding scroller.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>
/// Optische Bausteine für die Sektionen eines Berichts: Matrix (Ampel-Flächen mit Legende), Balkendiagramm
/// (horizontal), Histogramm (vertikal, Säulen gleich breit) und Kanalplan. Die Tabellenansicht bleibt über einen
/// Umschalter jeweils erreichbar; Sektionen ohne Baustein liefern keine Grafik.
/// </summary>
public static class SectionVisuals
{
    /// <summary>
    /// Liefert die Grafik zur Sektion samt Umschalter zwischen Grafik und Tabelle: die gleiche Fläche darf grafisch
    /// oder wie gewohnt tabellarisch (Kopieren/Sortieren) gesehen werden. Ohne passenden Baustein <c>null</c>.
    /// </summary>
    public static FrameworkElement? TryBuild(UiSection s, double tableMaxHeight)
    {
        // The graphic is built immediately, while the table is built only on the first switch. An
        // unknown kind returns null, and in that case no toggle is created either.
        return s.Kind switch
        {
            "matrix" => WithTableToggle(s, Matrix(s), tableMaxHeight),
            "bars" => WithTableToggle(s, Bars(s), tableMaxHeight),
            "histogram" => WithTableToggle(s, Histogram(s), tableMaxHeight),
            "chanplan" => WithTableToggle(s, new ChannelPlanView(s), tableMaxHeight),
            _ => null,
        };
    }

    /// <summary>Tönungen aus den Theme-Brushes des Kerns.</summary>
    public static Brush ToneBrush(string tone) => tone switch
    {
        "ok" => Theme.Ok,
        "warn" => Theme.Med,
        "bad" => Theme.Crit,
        "info" => Theme.Info,
        _ => Theme.Grey,
    };

    /// <summary>
    /// Keeps the RGB of a solid brush and replaces only its alpha. Any other brush type falls back
    /// to gray. Freezing makes the new brush unmodifiable, so it can be shared by many elements.
    /// </summary>
    private static SolidColorBrush Alpha(Brush b, byte a)
    {
        var c = b is SolidColorBrush s ? s.Color : Colors.Gray;
        var r = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
        r.Freeze();
        return r;
    }

    /// <summary>
    /// A missing column (index below 0) or a row shorter than the header gives an empty string.
    /// ToneBrush maps that to grey and Num maps it to 0.
    /// </summary>
    private static string Cell(UiSection s, object[] row, string col)
    {
        int i = s.IndexOf(col);
        return i < 0 || i >= row.Length ? "" : UiSection.CellText(row[i]);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture. Under a comma-decimal culture,
    /// "3,5" parses in the first attempt. "3.5" fails there because Float allows no thousands
    /// separator, and the invariant attempt then yields 3.5. Text that fails both attempts counts
    /// as 0.
    /// </summary>
    private static double Num(UiSection s, object[] row, string col) =>
        double.TryParse(Cell(s, row, col), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out double d) ? d
        : double.TryParse(Cell(s, row, col), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d) ? d
        : 0;

    /// <summary>
    /// Returns a panel with the button above a host whose content switches between the graphic and
    /// the table. Both views are kept alive, so switching back reuses the same instances.
    /// </summary>
    private static FrameworkElement WithTableToggle(UiSection s, FrameworkElement visual, double tableMaxHeight)
    {
        // Der Container bleibt stabil, nur sein Inhalt wird ausgetauscht.
        var host = new ContentControl { Content = visual, Focusable = false };
        // Captured by the click handler and null until the first switch to the table.
        FrameworkElement? table = null;
        var btn = new Button
        {
            Content = Lang.T("Als Tabelle"), Padding = new Thickness(8, 1, 8, 2), FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 4, 2),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = Lang.T("Zwischen Grafik und Tabelle (kopierbar, sortierbar) umschalten"),
        };
        btn.Click += (_, _) =>
        {
            // A reference comparison decides which view is currently shown.
            if (host.Content == visual)
            {
                // Created once and reused on every later switch.
                table ??= Grids.Create(s, tableMaxHeight, sortable: false);
                host.Content = table;
                btn.Content = Lang.T("Als Grafik");
            }
            else
            {
                host.Content = visual;
                btn.Content = Lang.T("Als Tabelle");
            }
        };
        // Adding the section title gives each toggle a distinct accessible name when a report
        // holds several of them.
        System.Windows.Automation.AutomationProperties.SetName(btn, Lang.F("Als Tabelle oder Grafik anzeigen: {0}", s.Title));
        var wrap = new StackPanel();
        wrap.Children.Add(btn);
        wrap.Children.Add(host);
        return wrap;
    }

    /// <summary>
    /// Scrolls horizontally only, so tall content is never clipped vertically here.
    /// </summary>
    private static ScrollViewer HScroll(UIElement content)
    {
        var sv = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        // Das Mausrad landet sonst in diesem eigenen ScrollViewer und nicht im äußeren Scrollen des Kartenhosts;
        // daher wird es an das Elternelement weitergereicht.
        sv.PreviewMouseWheel += (_, e) =>
        {
            // Nothing is forwarded if another handler already took the event or if the logical
            // parent is not a UIElement.
            if (e.Handled || sv.Parent is not UIElement parent) return;
            // Marking the preview event handled keeps this ScrollViewer from consuming the wheel
            // itself.
            e.Handled = true;
            // A fresh MouseWheel event raised on the parent bubbles upward until an outer scroller
            // handles it.
            parent.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent, Source = sv,
            });
        };
        return sv;
    }

    /// <summary>
    /// Columns whose title starts with '_' are hidden helper columns. A visible column "X" takes
    /// its tone from the column "_T_X" in the same row. Grid row 0 holds the headers and data
    /// starts at row 1. For example, a column "Score" whose row value in "_T_Score" is "warn" gets
    /// the Med tint and the tooltip "verbessern".
    /// </summary>
    private static FrameworkElement Matrix(UiSection s)
    {
        // Keeps the original column index, so the cell lookup below still reads the correct
        // position after filtering.
        var cols = s.Columns.Select((c, i) => (Title: c, Index: i)).Where(x => !x.Title.StartsWith('_')).ToList();
        var grid = new Grid { Margin = new Thickness(2, 2, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var _ in cols) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < cols.Count; i++)
        {
            var txt = new TextBlock
            {
                Text = cols[i].Title.Replace('_', ' '), FontWeight = FontWeights.SemiBold,
                Opacity = 0.8, Margin = new Thickness(6, 2, 6, 4), FontSize = 12,
            };
            Grid.SetColumn(txt, i); grid.Children.Add(txt);
        }
        int row = 1;
        foreach (var r in s.Rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cols.Count; c++)
            {
                string text = UiSection.CellText(r[cols[c].Index]);
                string tone = Cell(s, r, "_T_" + cols[c].Title);
                var cell = new Border { Margin = new Thickness(1), Padding = new Thickness(6, 3, 6, 3), CornerRadius = new CornerRadius(3), MinWidth = 34 };
                if (tone.Length > 0)
                {
                    // The background alpha is 85 of 255 (about a third) in the dark theme and 51
                    // (a fifth) in the light theme. The underline uses 153 (60 percent).
                    cell.Background = Alpha(ToneBrush(tone), (byte)(Theme.IsDark ? 85 : 51));
                    cell.BorderBrush = Alpha(ToneBrush(tone), 153);
                    cell.BorderThickness = new Thickness(0, 0, 0, 2);
                    // Unknown tones get no tooltip.
                    cell.ToolTip = tone switch { "ok" => "gut", "warn" => "verbessern", "bad" => "handeln", _ => null };
                }
                else
                {
                    // Untoned cells in the first column stay transparent because that column
                    // labels the row. The other untoned cells get a faint line-coloured fill.
                    cell.Background = c == 0 ? Brushes.Transparent : Alpha(Theme.Line, 24);
                }
                cell.Child = new TextBlock
                {
                    Text = text, FontWeight = c == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260,
                };
                // Text longer than 30 characters may be cut off at the 260 width limit, so its
                // full text replaces any tone tooltip.
                if (text.Length > 30) cell.ToolTip = text;
                Grid.SetRow(cell, row); Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
            row++;
        }
        var host = new StackPanel { Orientation = Orientation.Vertical };
        var legend = new StackPanel { Orientation = Orientation.Horizontal };
        legend.Margin = new Thickness(4, 2, 0, 6);
        // The legend always shows the three tones, whether or not they occur in the data.
        foreach (var (tone, label) in new[] { ("ok", "gut"), ("warn", "verbessern"), ("bad", "handeln") })
        {
            legend.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(2), Background = Alpha(ToneBrush(tone), (byte)136), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
            legend.Children.Add(new TextBlock { Text = label, Opacity = 0.75, FontSize = 11.5, Margin = new Thickness(0, 0, 14, 0) });
        }
        host.Children.Add(HScroll(grid));
        host.Children.Add(legend);
        return host;
    }

    /// <summary>
    /// Each data row becomes one grid row with three parts: the label, a bar track and a value
    /// text.
    /// </summary>
    private static FrameworkElement Bars(UiSection s)
    {
        var panel = new Grid { Margin = new Thickness(4, 4, 8, 8), MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 340 });   // Bezeichnung
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 }); // Balkenfläche
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                   // Text/Wert
        int row = 0;
        foreach (var r in s.Rows)
        {
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Negative values are clamped to 0, and Max is at least 1 so the division is defined.
            double value = Math.Max(0, Num(s, r, "Wert")), max = Math.Max(1, Num(s, r, "Max"));
            var label = new TextBlock { Text = Cell(s, r, "Bezeichnung"), Margin = new Thickness(0, 3, 12, 3), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            // Balkenspur: Hintergrund + gefüllter Anteil innerhalb einer Zelle mit Restspalte.
            var bar = new Grid { Height = 14, Margin = new Thickness(0, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center, Background = Alpha(Theme.Line, 48) };
            // The fill ratio is capped at 1. For example, Wert 30 and Max 120 give frac 0.25, so
            // the star columns split the track 0.25 to 0.75.
            double frac = Math.Min(1, value / max);
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(frac, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - frac, GridUnitType.Star) });
            // With no column set, the fill sits in column 0, the column sized by frac.
            var fill = new Border { Background = ToneBrush(Cell(s, r, "Ton")), CornerRadius = new CornerRadius(2) };
            bar.Children.Add(fill);
            var text = new TextBlock
            {
                Text = Cell(s, r, "Text"), Margin = new Thickness(0, 3, 0, 3), FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, MinWidth = 54,
            };
            Grid.SetRow(label, row); Grid.SetRow(bar, row); Grid.SetColumn(bar, 1); Grid.SetRow(text, row); Grid.SetColumn(text, 2);
            panel.Children.Add(label); panel.Children.Add(bar); panel.Children.Add(text);
            row++;
        }
        return panel;
    }

    /// <summary>
    /// Draws one fixed-width column per row and scales every column against a single shared
    /// maximum.
    /// </summary>
    private static FrameworkElement Histogram(UiSection s)
    {
        // The maximum over all Wert values is at least 1. DefaultIfEmpty keeps Max from throwing
        // when there are no rows.
        double max = Math.Max(1, s.Rows.Select(r => Num(s, r, "Wert")).DefaultIfEmpty(0).Max());
        // Every column is 96 wide, so all columns have equal width. HScroll handles the overflow
        // when there are many rows.
        const double plotHeight = 130, colWidth = 96;
        var bars = new Grid { Margin = new Thickness(4, 6, 8, 8), HorizontalAlignment = HorizontalAlignment.Left };
        for (int i = 0; i < s.Rows.Count; i++)
            bars.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(colWidth) });
        for (int i = 0; i < s.Rows.Count; i++)
        {
            var r = s.Rows[i];
            double value = Num(s, r, "Wert");
            // Bottom alignment inside the fixed-height plot puts every column on a common
            // baseline.
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 6, 0) };
            col.Children.Add(new TextBlock { Text = Cell(s, r, "Text"), HorizontalAlignment = HorizontalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
            // Height is 130 times value divided by max, with a minimum of 2 so zero or negative
            // values stay visible. For example, values 10 and 40 give max 40 and heights 32.5 and
            // 130.
            col.Children.Add(new Border { Height = Math.Max(2, plotHeight * value / max), Background = ToneBrush(Cell(s, r, "Ton")), CornerRadius = new CornerRadius(3, 3, 0, 0) });
            // The extra 22 leaves room for the value text above the tallest column.
            var plot = new Grid { Height = plotHeight + 22 };
            plot.Children.Add(col);
            var label = new TextBlock { Text = Cell(s, r, "Bezeichnung"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Opacity = 0.8, FontSize = 11.5, Margin = new Thickness(2, 4, 2, 0) };
            var wrap = new StackPanel();
            wrap.Children.Add(plot);
            // Horizontale Trennlinie unter der Säule, die Beschriftung steht darunter.
            wrap.Children.Add(new Border { Height = 1, Background = Theme.Line });
            wrap.Children.Add(label);
            Grid.SetColumn(wrap, i);
            bars.Children.Add(wrap);
        }
        return HScroll(bars);
    }
}
