/*
 * Builds the WPF pieces for framework views: text helpers, colored badges, key/value strips,
 * read-only tables and a collapsible tree built from JSON nodes. Trees takes a JSON array or a
 * single object and turns each node into a TreeViewItem through the recursive Item, which pages
 * children when there are many and wires navigation links, tooltips, a context menu and
 * double-click to the onObject callback. Table loads a section's rows into a DataTable, hides
 * columns whose names start with an underscore, and filters rows live from a TextBox. Cell and
 * SelectRow then read and locate rows by column name through the section's column index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Scc;

/// <summary>Kompakte Darstellung der Frameworkbaeume (Details in Tabellen).</summary>
internal static class FwUi
{
    /// <summary>
    /// Number of children shown before the "more" entry once Item pages a node's children.
    /// </summary>
    private const int PageSize = 40;

    public static TextBlock Head(string text, double size = 14.5) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, FontSize = size,
                Margin = new Thickness(0, 6, 0, 4), TextWrapping = TextWrapping.Wrap };

    public static TextBlock Muted(string text) => new()
    { Text = text, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 4) };

    /// <summary>
    /// Exact action names are matched first; any other value starting with "BLOCK" (ordinal, so
    /// case-sensitive) gets brown, e.g. "BLOCK_HARD", while "block" falls to the default slate
    /// brush.
    /// </summary>
    public static Brush ActionBrush(string a) => a switch
    {
        "ALLOW" or "PERMIT" => Theme.Brush("#2E7D32"),
        "TRUST" => Theme.Brush("#00897B"),
        "FASTPATH" => Theme.Brush("#7CB342"),
        "MONITOR" => Theme.Brush("#78909C"),
        "ANALYZE" => Theme.Brush("#5C6BC0"),
        _ when a.StartsWith("BLOCK", StringComparison.Ordinal) => Theme.Brush("#6D4C41"),
        _ => Theme.Brush("#607D8B"),
    };

    /// <summary>Kopfwerte als kompakte Zeile, Listen als Tabelle.</summary>
    public static FrameworkElement Compact(UiSection s)
    {
        // Only "kv" sections get the compact strip; every other kind is handed to
        // SectionsView.BuildSection unchanged.
        if (s.Kind != "kv") return SectionsView.BuildSection(s, 220);
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        if (!string.IsNullOrEmpty(s.Title))
            panel.Children.Add(new TextBlock { Text = s.Title, FontWeight = FontWeights.SemiBold,
                                               FontSize = 13.5, Margin = new Thickness(0, 2, 0, 2) });
        var wrap = new WrapPanel();
        foreach (var row in s.Rows)
        {
            var tb = new TextBlock { Margin = new Thickness(0, 0, 18, 2), FontSize = 12.5,
                                     TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
            // The first cell is the muted label and the second is the value; a row shorter than
            // that passes null to CellText instead of throwing.
            tb.Inlines.Add(new Run(UiSection.CellText(row.Length > 0 ? row[0] : null) + ": ")
            { Foreground = Theme.ForeMuted });
            tb.Inlines.Add(new Run(UiSection.CellText(row.Length > 1 ? row[1] : null)));
            wrap.Children.Add(tb);
        }
        panel.Children.Add(wrap);
        return panel;
    }

    /// <summary>
    /// Legt die Ansicht in einen ScrollViewer; ihre Hoehe folgt dem sichtbaren
    /// Bereich, ist aber mindestens <paramref name="min"/>.
    /// </summary>
    public static ScrollViewer MinHeightHost(FrameworkElement view, double min)
    {
        var sv = new ScrollViewer
        { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
          HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
          Content = view };
        sv.SizeChanged += (_, e) =>
        {
            // Reacts only to height changes: with min 300, a 500-high viewport gives the view 500,
            // and a 200-high viewport keeps it at 300 so the ScrollViewer scrolls.
            if (e.HeightChanged) view.Height = Math.Max(min, e.NewSize.Height);
        };
        return sv;
    }

    public static Border Badge(string text, Brush bg)
    {
        return new Border
        {
            Background = bg, CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 1, 8, 2), Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, Foreground = Graph.GfxUi.TextOn(bg),
                                    FontSize = 11.5, FontWeight = FontWeights.SemiBold }
        };
    }

    public static string Cell(UiSection s, DataRowView v, string col)
    {
        var i = s.IndexOf(col);
        // Returns "" for an unknown column, a null row view or a DBNull cell.
        if (i < 0 || v == null || v.Row[i] is DBNull) return "";
        var o = v.Row[i];
        // A JSON string node is unwrapped to its raw text without quotes; any other JSON node is
        // rendered as JSON text.
        return (o is JsonNode n)
            ? (n.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? n.GetValue<string>() : n.ToJsonString())
            : Convert.ToString(o) ?? "";
    }

    /// <summary>Der Frameworkbaum als TreeView – Pfeile, aufklappbar, Doppelklick oeffnet die flow-Seite.</summary>
    public static FrameworkElement Trees(JsonNode? trees, Action<string>? onObject, int expandLevels = 2)
    {
        var tv = new TreeView { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0) };
        ScrollViewer.SetHorizontalScrollBarVisibility(tv, ScrollBarVisibility.Disabled);
        // A single object is deep-cloned before being wrapped, because a System.Text.Json node
        // that already has a parent cannot be added to another array; null or any other node kind
        // yields an empty tree.
        foreach (var n in trees as JsonArray ?? (trees is JsonObject o ? new JsonArray(o.DeepClone()) : new JsonArray()))
            tv.Items.Add(Item(n!, onObject, 0, expandLevels));
        return tv;
    }

    private static TreeViewItem Item(JsonNode n, Action<string>? onObject, int level, int expandLevels)
    {
        var label = J.S(n, "label"); var type = J.S(n, "type"); var info = J.S(n, "info");
        var nav = J.S(n, "nav"); var id = J.S(n, "id"); var tip = J.S(n, "tip");
        var desc = J.S(n, "desc"); var big = J.B(n, "big"); var sys = J.B(n, "sys");
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        // Type "Wert" gets no chip and, below, a normal-weight label, so plain values look
        // different from objects.
        if (type.Length > 0 && type != "Wert")
        {
            var chip = new Border
            {
                BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 0, 4, 1), Margin = new Thickness(0, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = type, FontSize = 10.5, Opacity = 0.75 }
            };
            header.Children.Add(chip);
        }
        header.Children.Add(new TextBlock { Text = label, FontWeight = type == "Wert" ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = big ? Theme.High : Theme.Fore, VerticalAlignment = VerticalAlignment.Center });
        if (info.Length > 0) header.Children.Add(new TextBlock { Text = "  " + info, Opacity = .65,
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        if (sys) header.Children.Add(new TextBlock { Text = Lang.T("  (Systemobjekt)"), Opacity = .5,
            FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
        if (nav.Length > 0)
        {
            var link = new TextBlock
            {
                Text = "  " + (nav.StartsWith("server:")
                    ? Lang.T("System öffnen") : Lang.T("Spurensuche")),
                Foreground = Theme.Accent, FontSize = 12, Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, TextDecorations = TextDecorations.Underline,
            };
            // Handled is set so the click on the link is not also treated as a click on the tree
            // item.
            link.MouseLeftButtonUp += (_, e) => { e.Handled = true; Nav.GoTarget(nav); };
            header.Children.Add(link);
        }
        // Auto-expands only the first expandLevels levels, and only nodes with at most 60
        // children; with the default of 2, levels 0 and 1 open.
        var it = new TreeViewItem { Header = header, IsExpanded = level < expandLevels && J.A(n, "kids").Count <= 60 };
        // Joins the description and the "Werte:" line with a newline and drops the empty ones, so
        // a node with neither gets no tooltip.
        var tips = string.Join("\n", new[] { desc, tip.Length > 0 ? "Werte: " + tip : "" }.Where(x => x.Length > 0));
        if (tips.Length > 0) it.ToolTip = tips;
        if (id.Length > 0 && onObject is not null)
        {
            var cm = new ContextMenu();
            var open = new MenuItem { Header = Lang.T("Objekt öffnen (Aufbau und wo verwendet)") };
            open.Click += (_, _) => onObject(id);
            cm.Items.Add(open); it.ContextMenu = cm;
            // Acts when the event comes from this item itself or from an element without a
            // DataContext; Handled keeps ancestor items from also opening their own object as the
            // event bubbles up.
            it.MouseDoubleClick += (_, e) => { if (!ReferenceEquals(e.Source, it) && (e.OriginalSource as FrameworkElement)?.DataContext is not null) return; e.Handled = true; onObject(id); };
        }
        var kids = J.A(n, "kids").ToList();
        // Paging starts above 45 children rather than at PageSize, so 41 to 45 children are all
        // shown at once; with 100 children, 40 are shown plus an entry reading +60.
        bool paged = kids.Count > 45;
        foreach (var k in paged ? kids.Take(PageSize) : kids)
            it.Items.Add(Item(k!, onObject, level + 1, expandLevels));
        if (paged)
        {
            var more = new TreeViewItem();
            more.Header = new TextBlock { Text = Lang.F("+{0} weitere – anklicken zum Aufklappen", kids.Count - PageSize),
                Foreground = Theme.Accent, Cursor = Cursors.Hand };
            // Selecting the entry removes it and appends the remaining children, using the kids
            // list captured when the item was built.
            more.Selected += (_, e) => { e.Handled = true; it.Items.Remove(more); foreach (var k in kids.Skip(PageSize)) it.Items.Add(Item(k!, onObject, level + 1, expandLevels)); };
            it.Items.Add(more);
        }
        return it;
    }

    public static IEnumerable<string> TreeLines(JsonNode? trees, int depth = 0)
    {
        foreach (var n in trees as JsonArray ?? (trees is JsonObject o ? new JsonArray(o.DeepClone()) : new JsonArray()))
        {
            // Walks the tree depth-first, indenting two spaces per level and appending info after
            // a space, e.g. "    Child info" at depth 2.
            yield return new string(' ', depth * 2) + J.S(n, "label")
                + (J.S(n, "info").Length > 0 ? " " + J.S(n, "info") : "");
            foreach (var s in TreeLines(n!["kids"], depth + 1)) yield return s;
        }
    }

    /// <summary>
    /// Tabelle einer Rubrik: Spalten mit „_“ (z. B. _Key) bleiben verborgen; <paramref name="filter"/> blendet
    /// Zeilen ohne den Text aus. Zeilen sind <see cref="DataRowView"/>s, lesbar mit <see cref="Cell"/>.
    /// </summary>
    public static DataGrid Table(UiSection s, TextBox filter)
    {
        var t = new DataTable();
        foreach (var c in s.Columns) t.Columns.Add(c);
        // Each row is padded to the column count with CellText(null), and cells beyond the last
        // column are dropped.
        foreach (var r in s.Rows) t.Rows.Add(s.Columns.Select((_, i) => (object)UiSection.CellText(i < r.Length ? r[i] : null)).ToArray());
        var g = new DataGrid
        {
            ItemsSource = t.DefaultView, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Margin = new Thickness(0, 0, 0, 8), MaxHeight = 420
        };
        // Underscore columns stay in the DataTable, so Cell can still read them; only their grid
        // columns are not generated.
        g.AutoGeneratingColumn += (_, e) => { if (e.PropertyName.StartsWith('_')) e.Cancel = true; };
        filter.TextChanged += (_, _) =>
        {
            string f = filter.Text.Trim();
            // DataView filters need escaped expressions; a plain predicate over the cells is simpler.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(g.ItemsSource);
            // Each change replaces the previous filter; blank text clears it. The match is a
            // case-insensitive substring search over every cell, hidden columns included.
            view.Filter = f.Length == 0 ? null : o => o is DataRowView v && v.Row.ItemArray.Any(x => Convert.ToString(x)?.Contains(f, StringComparison.OrdinalIgnoreCase) == true);
        };
        return g;
    }

    /// <summary>Zeile mit dem Wert <paramref name="key"/> in der Spalte <paramref name="col"/> wählen und hinblättern.</summary>
    public static bool SelectRow(DataGrid g, UiSection s, string col, string key)
    {
        // g.Items reflects the current filter, so a row hidden by the filter text is not found and
        // the method returns false.
        var v = g.Items.OfType<DataRowView>().FirstOrDefault(x => string.Equals(Cell(s, x, col), key, StringComparison.OrdinalIgnoreCase));
        if (v == null) return false;
        g.SelectedItem = v; g.ScrollIntoView(v);
        return true;
    }
}
