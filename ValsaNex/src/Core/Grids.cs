/*
 * Builds the read-only WPF DataGrids that show a UiSection, and the copy, export and filter tools
 * that work on them. Create turns the section into a DataTable, then adds one column per visible
 * section column: a brand-logo column, a category icon column, a percentage bar or a styled text
 * column, each bound to table column "c{i}". The TextBlock styles are built once and cached in
 * static fields. Copy, CSV and Excel export all read rows through the grid's current view, so the
 * user's filter and sort carry into the output. The filter box waits for a pause in typing, then
 * sets a DataView.RowFilter built from the typed words.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>DataGrid-Helfer und eine kleine Utility-Bibliothek.</summary>
public static partial class Grids
{
    /// <summary>DataGrid-Zelle mit horizontalem Fortschrittsbalken; Inhalt beleibt als Prozenttext lesbar.</summary>
    sealed class PctConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Selects which conversion Convert performs: 0 bar value, 1 bar brush, 2 bar visibility, 3
        /// label text; the four static instances below each fix one mode.
        /// </summary>
        readonly int _mode;
        PctConverter(int mode) { _mode = mode; }
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the listed numeric types count as a percentage; strings and DBNull give d = 0
            // and are told apart later through num.
            bool num = value is double || value is float || value is int || value is long || value is decimal;
            var d = num ? System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) : 0;
            // Example: 130 gives bar value 100, and -5 gives 0. A value of 92 gives Theme.Crit, 85
            // gives MedText and 50 gives Ok. Text mode shows 45.67 as "45.7 %" (decimal mark from
            // the culture). A non-numeric value hides the bar and gives an empty label.
            return _mode switch
            {
                0 => System.Math.Max(0d, System.Math.Min(100d, d)),
                1 => d >= 90 ? Theme.Crit : d >= 80 ? Theme.MedText : Theme.Ok,
                2 => num ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden,
                _ => num ? d.ToString("0.#", culture) + " %" : "",
            };
        }
        /// <summary>
        /// Bindings using these converters are all OneWay, so nothing is written back.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
        public static readonly PctConverter Value = new(0), Brush = new(1), Visible = new(2), Text = new(3);
    }

    /// <summary>
    /// Builds a cell with the percentage text docked right in a fixed 48 px slot and a progress bar
    /// filling the remaining width; all bindings read the same column path. With neutral set, the
    /// bar keeps Theme.Accent instead of the threshold colour.
    /// </summary>
    static DataTemplate PctBarTemplate(string path, bool neutral = false)
    {
        var panel = new FrameworkElementFactory(typeof(System.Windows.Controls.DockPanel));
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 3, 6, 3));

        var label = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        label.SetValue(System.Windows.Controls.DockPanel.DockProperty, System.Windows.Controls.Dock.Right);
        label.SetValue(FrameworkElement.WidthProperty, 48d);
        label.SetValue(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right);
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        label.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay, Converter = PctConverter.Text });

        var bar = new FrameworkElementFactory(typeof(System.Windows.Controls.ProgressBar));
        bar.SetValue(RangeBase.MaximumProperty, 100d);
        bar.SetValue(FrameworkElement.HeightProperty, 8d);
        bar.SetValue(FrameworkElement.MinHeightProperty, 8d);
        bar.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bar.SetBinding(RangeBase.ValueProperty, new Binding(path) { Mode = BindingMode.OneWay, Converter = PctConverter.Value });
        if (neutral) bar.SetValue(Control.ForegroundProperty, Theme.Accent);
        else bar.SetBinding(Control.ForegroundProperty, new Binding(path) { Mode = BindingMode.OneWay, Converter = PctConverter.Brush });
        // Zellen ohne Prozentwert zeigen nur Text – ohne Anteilswert würde der Balken
        // sonst falsch auf 0% zeigen.
        bar.SetBinding(UIElement.VisibilityProperty, new Binding(path) { Mode = BindingMode.OneWay, Converter = PctConverter.Visible });

        // Order matters: DockPanel gives the remaining space to the last child, so the bar must
        // come after the docked label to fill the width.
        panel.AppendChild(label);
        panel.AppendChild(bar);
        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// Cached severity style, built on first use and shared by all grids.
    /// </summary>
    static Style? _sevStyle;
    static Style SevStyle()
    {
        if (_sevStyle != null) return _sevStyle;
        var s = new Style(typeof(System.Windows.Controls.TextBlock));
        s.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.SemiBold));
        s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
        // Each severity label gets a trigger comparing the TextBlock's own Text, so colouring
        // follows the displayed string exactly; any other text keeps the default foreground.
        foreach (var (label, brush) in new[] { ("Kritisch", Theme.Crit), ("Hoch", Theme.High), ("Mittel", Theme.MedText), ("Info", Theme.Info) })
        {
            var t = new DataTrigger { Binding = new Binding("Text") { RelativeSource = RelativeSource.Self }, Value = label };
            t.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, brush));
            s.Triggers.Add(t);
        }
        // Added after the colour triggers because a later style trigger wins when several apply,
        // so a selected row's text switches to the highlight text colour.
        ReadableWhenSelected(s);
        return _sevStyle = s;
    }

    static Style? _stateStyle;
    /// <summary>Ok/problem-Färbung aktiver/inaktiver Richtlinienzustände. DE und EN sind
    /// markiert, weil denselben Richtlinien sonst die Farben fehlen.</summary>
    static Style StateStyle()
    {
        if (_stateStyle != null) return _stateStyle;
        // Based on CellStyle, so state cells keep trimming, margin and the full-text tooltip
        // besides the colour triggers.
        var s = new Style(typeof(System.Windows.Controls.TextBlock), CellStyle());
        // Each German term is paired with its Lang.D form; Distinct drops the pair's second entry
        // when Lang.D returns the term unchanged, so no value gets two identical triggers.
        foreach (var v in new[] { "Aktiviert", "Zulassen", "Zugewiesen" }.SelectMany(x => new[] { x, Lang.D(x) }).Distinct())
        {
            var t = new DataTrigger { Binding = new Binding("Text") { RelativeSource = RelativeSource.Self }, Value = v };
            t.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, Theme.Ok));
            s.Triggers.Add(t);
        }
        foreach (var v in new[] { "Deaktiviert", "Verweigern", "Gelöscht", "Löschen", "Deaktiviert (Element)", "Nur überwachen" }.SelectMany(x => new[] { x, Lang.D(x) }).Distinct())
        {
            var t = new DataTrigger { Binding = new Binding("Text") { RelativeSource = RelativeSource.Self }, Value = v };
            t.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, Theme.High));
            s.Triggers.Add(t);
        }
        ReadableWhenSelected(s);
        return _stateStyle = s;
    }

    /// <summary>In markierten Zeilen nimmt der Text die Systemfarbe für Markierungstext an,
    /// damit farbige Werte auf der Markierung lesbar bleiben.</summary>
    public static void ReadableWhenSelected(Style s) => s.Triggers.Add(new DataTrigger
    {
        Binding = new Binding("IsSelected") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) },
        Value = true,
        Setters = { new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.DynamicResourceExtension(SystemColors.HighlightTextBrushKey)) },
    });

    static Style? _cellStyle;
    /// <summary>DataGridTextColumn-Stil: kürzt überlange Werte mit „…“ (TextTrimming)
    /// und zeigt den vollen Text als Tooltip.</summary>
    static Style CellStyle()
    {
        // Built once; later calls, including StateStyle as a base style, share the same instance.
        if (_cellStyle != null) return _cellStyle;
        var s = new Style(typeof(System.Windows.Controls.TextBlock));
        s.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
        // The tooltip binds to the TextBlock's own Text, so it shows the untrimmed value.
        s.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("Text") { RelativeSource = RelativeSource.Self }));
        s.Setters.Add(new Setter(System.Windows.Controls.ToolTipService.InitialShowDelayProperty, 600));
        _cellStyle = s;
        return s;
    }

    /// <summary>Breitenschätzung pro Spalte: längster Wert + Kopf, gedeckelt. Mit
    /// Sternbreite teilen sich sonst alle Spalten die verfügbare Breite, und überlange
    /// Texte (Plattform, Betriebssystem …) fressen die schmalen Werte ohne Ertrag.</summary>
    static double EstimateWidth(DataTable t, int c, string header, bool isText)
    {
        // Counts characters; the floor is the header length plus two, at least 3.
        int len = System.Math.Max(3, header.Length + 2);   // lesesicherer Mindestraum: Spaltenkopf + etwas Atem
        // Only the first 200 rows are sampled to keep large tables fast.
        int n = System.Math.Min(t.Rows.Count, 200);
        for (int r = 0; r < n; r++)
        {
            var v = t.Rows[r][c];
            if (v is System.DBNull) continue;
            // Doubles are measured as they are displayed ("0.##", current culture); strings by
            // length; other values through ToString.
            int l = (v is string s ? s.Length : (v is double d ? d.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : v.ToString()!).Length);
            if (l <= len) continue;
            len = l;
            // At 70 characters the width is already past both caps, so scanning stops.
            if (len >= 70) break;
        }
        // Roughly 7 px per character plus 18 px padding. Example: header "Name" and longest value
        // "Windows Server" (14) give 14·7+18 = 116 px; 70 characters give 508, capped to 380 for
        // text and 170 otherwise; the minimum 3 gives 39, raised to 44.
        return System.Math.Clamp(len * 7.0 + 18, 44, isText ? 380 : 170);
    }

    /// <summary>
    /// Built lazily by ??= and then shared.
    /// </summary>
    static Style? _iconStyle;
    /// <summary>Zellstil für Symbolspalten: Symbolschrift, zentriert, leicht gedämpft.</summary>
    public static Style IconCellStyle() => _iconStyle ??= new Style(typeof(System.Windows.Controls.TextBlock))
    {
        Setters =
        {
            new Setter(System.Windows.Controls.TextBlock.FontFamilyProperty, Icons.Font),
            new Setter(System.Windows.Controls.TextBlock.FontSizeProperty, 13.0),
            new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Center),
            new Setter(UIElement.OpacityProperty, 0.75),
        },
    };

    /// <summary>
    /// Searched in array order, not column order: a section with both "Vendor" and "Software" uses
    /// "Vendor".
    /// </summary>
    static readonly string[] _brandCols = { "Hersteller", "Publisher", "Vendor", "Software", "Produkt", "Anwendung", "Programm", "Modell", "Model" };
    /// <summary>
    /// Case-insensitive match on the section title; only then is "Name" used as the logo column.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex _softTitle = new(@"(?i)software|installiert|anwendung|programm|produkt|agent",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Spalte für das Hersteller-/Produktlogo: erste Hersteller-/Produktspalte,
    /// bei Software-Tabellen ersatzweise die Namensspalte – nur wenn einer der ersten
    /// Werte ein bekanntes Logo hat.</summary>
    static int BrandColumn(UiSection s, DataTable table)
    {
        int i = -1;
        foreach (var name in _brandCols) { i = Array.IndexOf(s.Columns, name); if (i >= 0) break; }
        if (i < 0 && _softTitle.IsMatch(s.Title ?? "")) i = Array.IndexOf(s.Columns, "Name");
        // Uses the same index i in s.Columns and table.Columns; a non-string column is never
        // treated as a logo column.
        if (i < 0 || table.Columns[i].DataType != typeof(string)) return -1;
        // Up to 300 rows are checked, and the column is used as soon as one value has a BrandIcons
        // match.
        int n = System.Math.Min(table.Rows.Count, 300);
        for (int r = 0; r < n; r++)
            if (BrandIcons.Match(table.Rows[r][i] as string) != null) return i;
        return -1;
    }

    /// <summary>Tooltip aus der zugehörigen _Tip_-Spalte, ersatzweise der Zelltext.</summary>
    static Style TipStyle(Style basedOn, string path)
    {
        // The tooltip setter here replaces the one inherited from basedOn; the other base setters
        // stay.
        var s = new Style(typeof(System.Windows.Controls.TextBlock), basedOn);
        // Value 0 is the hidden tip column, value 1 the cell's own text; TipConverter picks
        // between them.
        var mb = new MultiBinding { Converter = TipConverter.Instance };
        mb.Bindings.Add(new Binding(path) { Mode = BindingMode.OneWay });
        mb.Bindings.Add(new Binding("Text") { RelativeSource = RelativeSource.Self });
        s.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, mb));
        s.Setters.Add(new Setter(System.Windows.Controls.ToolTipService.InitialShowDelayProperty, 400));
        s.Setters.Add(new Setter(System.Windows.Controls.ToolTipService.ShowDurationProperty, 60000));
        return s;
    }

    /// <summary>Erster nichtleerer Wert der Bindungen, sonst kein Tooltip.</summary>
    sealed class TipConverter : System.Windows.Data.IMultiValueConverter
    {
        public static readonly TipConverter Instance = new();
        public object? Convert(object?[] v, System.Type t, object? p, System.Globalization.CultureInfo c)
        {
            // Non-string values, such as DBNull from an empty tip column, count as empty.
            string tip = v.Length > 0 && v[0] is string s1 ? s1 : "", cell = v.Length > 1 && v[1] is string s2 ? s2 : "";
            // Returning null leaves ToolTip unset, so a cell with neither text shows no popup.
            return tip.Length > 0 ? tip : cell.Length > 0 ? cell : null;
        }
        /// <summary>
        /// The tooltip binding is one-way, so this is never meant to be reached.
        /// </summary>
        public object?[] ConvertBack(object? v, System.Type[] t, object? p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
    }

    static Style? _wrapStyle;
    /// <summary>
    /// Used only when Create is called with wrapText; it lets long values grow in height instead of
    /// being trimmed.
    /// </summary>
    static Style WrapStyle() => _wrapStyle ??= new Style(typeof(System.Windows.Controls.TextBlock))
    {
        Setters =
        {
            new Setter(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            new Setter(FrameworkElement.MarginProperty, new Thickness(4, 2, 4, 2)),
        },
    };

    /// <summary>Spaltenkopf für die Anzeige: übersetzt, interne Unterstriche (Prozesse_Ports,
    /// Rotation_Tage …) als Leerzeichen.</summary>
    public static string HeaderText(string name) => Lang.D(name).Replace('_', ' ');

    public static System.Windows.Controls.DataGrid Create(UiSection s, double maxHeight = double.NaN, bool wrapText = false, bool sortable = true)
    {
        // The Prof.Step scope is disposed when Create returns, so it spans the whole grid build.
        using var _step = Prof.Step($"Grids.Create {s.Title} ({s.Rows.Count}×{s.Columns.Length})");
        var g = new System.Windows.Controls.DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false, CanUserDeleteRows = false, CanUserResizeRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            Tag = s,
            MinHeight = 60,
            CanUserSortColumns = sortable,
        };
        // Recycling virtualization reuses row containers while scrolling; pixel scroll units keep
        // tall wrapped rows scrolling smoothly.
        System.Windows.Controls.VirtualizingPanel.SetIsVirtualizing(g, true);
        System.Windows.Controls.VirtualizingPanel.SetVirtualizationMode(g, System.Windows.Controls.VirtualizationMode.Recycling);
        System.Windows.Controls.VirtualizingPanel.SetScrollUnit(g, System.Windows.Controls.ScrollUnit.Pixel);
        if (!double.IsNaN(maxHeight)) g.MaxHeight = maxHeight;

        // Every column binding below uses "c{i}", the table column name that belongs to section
        // column i.
        var table = s.ToDataTable();
        // -1 when no column qualifies, so no section column matches and no logo column is
        // inserted.
        int brandCol = BrandColumn(s, table);
        for (int i = 0; i < s.Columns.Length; i++)
        {
            string name = s.Columns[i];
            if (name.StartsWith('_')) continue;   // Tooltip-/Zusatzspalten erscheinen nicht als eigene Spalte
            // The 26 px logo column comes directly before the brand column, which still gets its
            // normal column below because no continue follows.
            if (i == brandCol)
            {
                var bf = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
                bf.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty,
                              new System.Windows.Data.Binding("c" + i) { Mode = BindingMode.OneWay, Converter = BrandElementConverter.Instance });
                bf.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                g.Columns.Add(new System.Windows.Controls.DataGridTemplateColumn
                {
                    Header = "",
                    Width = new DataGridLength(26),
                    CanUserResize = false,
                    CellTemplate = new DataTemplate { VisualTree = bf },
                    SortMemberPath = "c" + i,
                });
            }
            // Textspalten "Kategorie"/"Bereich" erhalten davor eine Symbolspalte.
            if ((name == "Kategorie" || name == "Bereich") && table.Columns[i].DataType == typeof(string))
            {
                g.Columns.Add(new System.Windows.Controls.DataGridTextColumn
                {
                    Header = "",
                    Width = new DataGridLength(26),
                    CanUserResize = false,
                    Binding = new Binding($"c{i}") { Converter = IconConverter.Instance, Mode = BindingMode.OneWay },
                    SortMemberPath = $"c{i}",
                    ElementStyle = IconCellStyle(),
                });
            }
            // The checks below pick one column kind per section column; the bar branches end with
            // continue, so such a column never also becomes a text column.
            DataColumn dc = table.Columns[i];
            // Belegung (Prozent) als farbiger Balken, Anteil als neutraler Balken.
            if (name == "Belegung" && dc.DataType == typeof(double))
            {
                // Only a double "Belegung" column becomes a bar; another type falls through to a
                // normal text column.
                g.Columns.Add(new System.Windows.Controls.DataGridTemplateColumn
                {
                    Header = Grids.HeaderText("Belegung"),
                    Width = new DataGridLength(160),
                    MinWidth = 120,
                    CellTemplate = PctBarTemplate($"c{i}"),
                    SortMemberPath = $"c{i}",
                });
                continue;
            }
            if (name == "Anteil" || name.StartsWith("Anteil_"))
            {
                // A non-double "Anteil" column also falls through to an ordinary text column.
                if (dc.DataType == typeof(double))
                {
                g.Columns.Add(new System.Windows.Controls.DataGridTemplateColumn
                {
                    Header = Grids.HeaderText(name),
                    Width = new DataGridLength(150),
                    MinWidth = 110,
                    CellTemplate = PctBarTemplate($"c{i}", neutral: true),
                    SortMemberPath = $"c{i}",
                });
                continue;
                }
            }
            // Style order: the severity column first, then "Zustand", then wrapping, else the
            // trimming CellStyle; doubles show at most two decimals.
            var col = new System.Windows.Controls.DataGridTextColumn
            {
                Header = Grids.HeaderText(name),
                Binding = new Binding($"c{i}") { Mode = BindingMode.OneWay, StringFormat = dc.DataType == typeof(double) ? "0.##" : null },
                SortMemberPath = $"c{i}",
                ElementStyle = i == s.Sev ? SevStyle() : name == "Zustand" ? StateStyle() : wrapText ? WrapStyle() : CellStyle(),
            };
            // A hidden "_Tip_<name>" column, if present, supplies the tooltip for this column.
            int tip = s.IndexOf("_Tip_" + name);
            if (tip >= 0) col.ElementStyle = TipStyle(col.ElementStyle, $"c{tip}");
            // Caps string columns at 460 px, or 700 px when wrapping.
            if (dc.DataType == typeof(string)) col.MaxWidth = wrapText ? 700 : 460;
            if (!wrapText)
            {
                // Example of the minimum width on the next line: w = 116 stays the minimum, while
                // w = 300 for "Details" gives min(300, 7·7+26 = 75) = 75, raised to 90.
                double w = EstimateWidth(table, i, name, dc.DataType == typeof(string));
                col.Width = new DataGridLength(w);
                // Mindestbreite: schmale Werte bleiben voll lesbar, breite Spalten
                // schrumpfen höchstens bis auf die Breite ihres Kopfes.
                col.MinWidth = w <= 130 ? w : System.Math.Max(90, System.Math.Min(w, name.Length * 7 + 26));
                // Topic and problem columns keep more room, up to 220 px, so the key text stays
                // readable when space is short.
                if ((name == "Thema" || name == "Problem") && w > 130) col.MinWidth = System.Math.Min(w, 220);
            }
            if (wrapText && dc.DataType == typeof(string)) col.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            g.Columns.Add(col);
        }
        // Ohne feste Höhe füllt die letzte Textspalte (Details, Prozesse …) die
        // verfügbare Breite, statt sie auf die 460-px-Schätzung zu kappen.
        if (double.IsNaN(maxHeight) && !wrapText)
        {
            // Finds the column through its SortMemberPath "c{i}", which is also the table column
            // name, and keeps only string columns.
            var last = g.Columns.OfType<System.Windows.Controls.DataGridTextColumn>()
                       .LastOrDefault(c => c.SortMemberPath is string sp && table.Columns[sp].DataType == typeof(string));
            // Removes the cap and gives star width, so this column takes the leftover space but
            // does not drop below 160 px.
            if (last != null) { last.MaxWidth = double.PositiveInfinity; last.MinWidth = 160; last.Width = new DataGridLength(1, DataGridLengthUnitType.Star); }
        }

        // Binding to DefaultView is what lets ApplyFilter set RowFilter and VisibleRows follow the
        // user's sort.
        g.ItemsSource = table.DefaultView;
        g.MouseDoubleClick += (_, e) =>
        {
            // Double-clicks on headers or empty space have no DataGridRow ancestor and are
            // ignored.
            if (e.OriginalSource is DependencyObject d && FindParent<System.Windows.Controls.DataGridRow>(d) is { Item: DataRowView rv })
                Nav.OpenRow(s, rv);
        };
        g.ContextMenu = BuildMenu(g, s);

        // Mausrad an der festen Grenze zur äußeren Liste weiterreichen: der Grid-eigene
        // Scroll-Viewer nimmt sonst bei MaxHeight das Rad weg, obwohl der
        // äußere Bereich noch nicht am Ende ist.
        if (!double.IsNaN(maxHeight)) g.PreviewMouseWheel += ForwardWheel;
        return g;
    }

    /// <summary>
    /// Passes the wheel to the enclosing ScrollViewer only when the grid cannot scroll further in
    /// that direction or has nothing to scroll.
    /// </summary>
    static void ForwardWheel(object sender, MouseWheelEventArgs e)
    {
        var g = (System.Windows.Controls.DataGrid)sender;
        var sv = FindChild<ScrollViewer>(g);
        // Positive Delta scrolls up and needs an offset above 0; negative Delta scrolls down and
        // needs room below; if either holds, the inner list keeps the event.
        if (sv != null && sv.ScrollableHeight > 0
            && (e.Delta <= 0 || sv.VerticalOffset > 0)
            && (e.Delta >= 0 || sv.VerticalOffset < sv.ScrollableHeight))
            return; // Tabelle scrollt selbst
        // The search starts at the grid's parent so the grid's own ScrollViewer is not found.
        var outer = FindParent<ScrollViewer>(VisualTreeHelper.GetParent(g));
        if (outer == null) return; // keine äußere Liste (z. B. Gerät)
        e.Handled = true;
        // Subtracting Delta matches the wheel direction: Delta -120 moves the outer list 120 units
        // down.
        outer.ScrollToVerticalOffset(outer.VerticalOffset - e.Delta);
    }

    static System.Windows.Controls.ContextMenu BuildMenu(System.Windows.Controls.DataGrid g, UiSection s)
    {
        var m = new System.Windows.Controls.ContextMenu();
        // Local helper: each entry runs its action on Click.
        void Add(string text, Action a)
        {
            var mi = new System.Windows.Controls.MenuItem { Header = text };
            mi.Click += (_, _) => a();
            m.Items.Add(mi);
        }
        Add("Markierte Zeilen kopieren", () => CopyRows(g, s, selected: true));
        Add("Alle (gefilterten) Zeilen kopieren", () => CopyRows(g, s, selected: false));
        m.Items.Add(new System.Windows.Controls.Separator());
        Add("Als CSV speichern …", () => SaveCsv(g, s));
        // The async lambda becomes an Action, so the click handler does not wait for the export to
        // finish.
        Add("Als Excel speichern …", async () => await SaveXlsx(g, s));
        return m;
    }

    /// <summary>Sichtbare (gefilterte) Zeilen in Sortierreihenfolge der DataGrid.</summary>
    public static IEnumerable<DataRowView> VisibleRows(System.Windows.Controls.DataGrid g)
        => g.Items.OfType<DataRowView>();

    /// <summary>
    /// Names of the section columns without a leading underscore, in section order.
    /// </summary>
    static string[] VisibleCols(UiSection s)
        => s.Columns.Select((c, i) => (c, i)).Where(x => !x.c.StartsWith('_')).Select(x => x.c).ToArray();

    static void CopyRows(System.Windows.Controls.DataGrid g, UiSection s, bool selected)
    {
        // Selected rows come in selection order; all rows come in the grid's current filtered and
        // sorted order.
        var rows = selected ? g.SelectedItems.OfType<DataRowView>() : VisibleRows(g);
        // Indexes of the columns shown, used for both the header and each row.
        int[] idx = s.Columns.Select((c, i) => (c, i)).Where(x => !x.c.StartsWith('_')).Select(x => x.i).ToArray();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join("\t", idx.Select(i => HeaderText(s.Columns[i]))));
        // Tabs and line breaks inside values become spaces so each row stays one line and columns
        // do not shift.
        foreach (var r in rows)
            sb.AppendLine(string.Join("\t", idx.Select(i => UiSection.CellText(r.Row[i]).Replace('\t', ' ').Replace("\r", " ").Replace("\n", " "))));
        // A clipboard failure is swallowed, so nothing is copied and no error is shown.
        try { Clipboard.SetText(sb.ToString()); } catch { /* Zwischenablage belegt */ }
    }

    static string SafeName(string t)
    {
        // Example: "CPU/RAM" becomes "CPU_RAM"; names longer than 60 characters are cut to 60.
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) t = t.Replace(c, '_');
        return t.Length > 60 ? t[..60] : t;
    }

    /// <summary>
    /// Always quotes and doubles inner quotes: a"b becomes "a""b".
    /// </summary>
    internal static string CsvEscape(string v) => "\"" + v.Replace("\"", "\"\"") + "\"";

    internal static void SaveCsv(System.Windows.Controls.DataGrid g, UiSection s)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.F("Als CSV speichern{0}", ProfileGate.ExportHint),
            Filter = "CSV (Semikolon, Excel)|*.csv",
            FileName = SafeName(string.IsNullOrEmpty(s.Title) ? Lang.T("Tabelle") : s.Title) + ".csv",
        };
        // ShowDialog returns a nullable bool; only an explicit true continues.
        if (dlg.ShowDialog() != true) return;
        int[] idx = s.Columns.Select((c, i) => (c, i)).Where(x => !x.c.StartsWith('_')).Select(x => x.i).ToArray();
        var sb = new System.Text.StringBuilder();
        // Semicolons separate fields, matching the dialog's filter text; every field is quoted
        // through CsvEscape.
        sb.AppendLine(string.Join(";", idx.Select(i => CsvEscape(HeaderText(s.Columns[i])))));
        foreach (var r in VisibleRows(g))
            sb.AppendLine(string.Join(";", idx.Select(i => CsvEscape(UiSection.CellText(r.Row[i])))));
        // UTF8Encoding(true) writes a byte order mark ahead of the text.
        System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
    }

    internal static async Task SaveXlsx(System.Windows.Controls.DataGrid g, UiSection s)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Lang.F("Als Excel speichern{0}", ProfileGate.ExportHint),
            Filter = "Excel-Arbeitsmappe|*.xlsx",
            FileName = SafeName(string.IsNullOrEmpty(s.Title) ? Lang.T("Tabelle") : s.Title) + ".xlsx",
        };
        // Nothing happens if the dialog is cancelled.
        if (dlg.ShowDialog() != true) return;
        int[] idx = s.Columns.Select((c, i) => (c, i)).Where(x => !x.c.StartsWith('_')).Select(x => x.i).ToArray();
        // Rows are turned into string arrays before the await, so the export holds the view as it
        // was when the dialog closed.
        var rows = VisibleRows(g).Select(r => idx.Select(i => UiSection.CellText(r.Row[i])).ToArray()).ToArray();
        // The workbook is written outside this method by the "exportXlsx" call, with one sheet
        // named after the section title or "Tabelle".
        var result = await AppState.TryCall("exportXlsx", new {
            path = dlg.FileName,
            sheets = new[] { new { name = string.IsNullOrEmpty(s.Title) ? "Tabelle" : s.Title,
                headers = idx.Select(i => HeaderText(s.Columns[i])).ToArray(), rows } },
        }, true);
        // Logs only when TryCall returns a result; a null result is not logged.
        if (result != null) Log.Write("Excel gespeichert: " + dlg.FileName);
    }

    /// <summary>Filterfeld, das seinen Text verzögert als Zeilenfilter auf die Tabelle anwendet.</summary>
    public static System.Windows.Controls.TextBox CreateFilterBox(System.Windows.Controls.DataGrid g, UiSection s, string placeholder = "Filtern …")
    {
        var tb = new System.Windows.Controls.TextBox
        {
            MinWidth = 220,
            Margin = new Thickness(0, 0, 0, 4),
            ToolTip = placeholder,
        };
        SetPlaceholder(tb, placeholder);
        // Debounce: each keystroke restarts the 250 ms timer, so typing "win" quickly filters
        // once, 250 ms after the last key.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Stopping inside Tick makes the timer fire once per pause instead of repeating.
        timer.Tick += (_, _) => { timer.Stop(); ApplyFilter(g, s, tb.Text); };
        tb.TextChanged += (_, _) => { timer.Stop(); timer.Start(); };
        return tb;
    }

    public static void ApplyFilter(System.Windows.Controls.DataGrid g, UiSection s, string text)
    {
        // Does nothing unless the grid is bound to a DataView, as Create sets up.
        if (g.ItemsSource is not DataView v) return;
        v.RowFilter = BuildFilter(v.Table, text);
    }

    public static string BuildFilter(DataTable t, string text)
    {
        // Null or blank text gives an empty filter, which shows all rows again.
        string f = (text ?? "").Trim();
        if (f.Length == 0) return "";
        var parts = new List<string>();
        // Each space-separated word must match (AND), and any searchable column may match it (OR).
        foreach (var tok in f.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // *, %, ', [ im Datenwert würden sonst als LIKE-Jokerzeichen/Klammer greifen.
            string e = tok.Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
            // '[' is escaped before '*' and '%' so the brackets those add are not escaped again.
            // Example: "50%" becomes LIKE '%50[%]%'. Columns with a leading '_' in the caption are
            // skipped, except "_Tip_" columns, so tooltip text is searchable too.
            var cols = t.Columns.Cast<DataColumn>()
                .Where(c => !c.Caption.StartsWith('_') || c.Caption.StartsWith("_Tip_", StringComparison.Ordinal))
                .Select(c => c.DataType == typeof(string) ? $"{c.ColumnName} LIKE '%{e}%'"
                                                          : $"CONVERT({c.ColumnName}, 'System.String') LIKE '%{e}%'");
            parts.Add("(" + string.Join(" OR ", cols) + ")");
        }
        return string.Join(" AND ", parts);
    }

    /// <summary>Platzhaltertext in einem WPF-TextBox (wirkt wie Headline-Beschriftung).</summary>
    public static void SetPlaceholder(System.Windows.Controls.TextBox tb, string text)
    {
        // One adorner per text box, created lazily and reused by every later Show call.
        PlaceholderAdorner? ad = null;
        void Show()
        {
            if (ad == null)
            {
                var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(tb);
                if (layer == null) return;   // noch nicht gerendert → später erneut
                ad = new PlaceholderAdorner(tb, text);
                layer.Add(ad);
            }
            // Shown only while the box is visible and empty; otherwise collapsed rather than
            // removed.
            ad.Visibility = tb.IsVisible && string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
        // Three events call Show, so an adorner not created because no layer existed yet is
        // retried later.
        tb.TextChanged += (_, _) => Show();
        tb.Loaded += (_, _) => Show();
        tb.IsVisibleChanged += (_, _) => Show();
        // Keeps any tooltip already set, as CreateFilterBox does.
        tb.ToolTip ??= text;
    }
}
