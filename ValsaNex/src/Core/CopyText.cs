using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ValsaNex.Core;

/// <summary>
/// Kopieren-Menüeinträge für die ganze App: an jedem Text (TextBlock) und in den Kacheln
/// (Text bzw. Tab-getrennte Tabelle am echten WPF-Layout gelesen), an Tabellen (Zelle, Zeile,
/// markierte Zeilen, ganze Tabelle) und als zusätzliche Einträge in vorhandenen Kontextmenüs.
/// Texte werden über WPFs internen TextEditor markierbar gemacht.
/// </summary>
public static class CopyText
{
    private const string Tag = "ValsaNex.CopyText";
    internal static readonly List<string> LastTexts = [];
    internal static ContextMenu? LastMenu;
    internal static string LastSkip = "";
    internal static bool TestNoClipboard;

    /// <summary>WPFs interner TextEditor (PresentationFramework). Fehlt er ganz <b>oder</b>
    /// fehlt eines der PropertyInfos, bleibt das Markieren von Text abgeschaltet.</summary>
    private static class Sel
    {
        internal static readonly Type? Editor = Type.GetType("System.Windows.Documents.TextEditor, PresentationFramework");
        private static readonly Type? Container = Type.GetType("System.Windows.Documents.ITextContainer, PresentationFramework");
        internal static readonly System.Reflection.MethodInfo? Register = Editor?.GetMethod("RegisterCommandHandlers",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic, null,
            [typeof(Type), typeof(bool), typeof(bool), typeof(bool)], null);
        private static readonly System.Reflection.PropertyInfo? ReadOnly = Editor?.GetProperty("IsReadOnly", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static readonly System.Reflection.PropertyInfo? View = Editor?.GetProperty("TextView", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static readonly System.Reflection.PropertyInfo? Selection = Editor?.GetProperty("Selection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static readonly System.Reflection.PropertyInfo? ContainerView = Container?.GetProperty("TextView");
        private static readonly System.Reflection.PropertyInfo? TbContainer = typeof(TextBlock).GetProperty("TextContainer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        internal static bool Ok = Register != null && ReadOnly != null && View != null && Selection != null && ContainerView != null && TbContainer != null;
        private static readonly ConditionalWeakTable<TextBlock, object> Editors = new();
        private const System.Reflection.BindingFlags NP = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

        internal static object? Of(TextBlock tb) => Editors.TryGetValue(tb, out var e) ? e : null;

        internal static bool Attach(TextBlock tb)
        {
            if (!Ok || Of(tb) != null) return Ok;
            try
            {
                var container = TbContainer!.GetValue(tb)!;
                // ctor(ITextContainer, DependencyObject, bool Undo)
                var ed = Activator.CreateInstance(Editor!, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                    null, [container, tb, false], null)!;
                ReadOnly!.SetValue(ed, true);
                View!.SetValue(ed, ContainerView!.GetValue(container));
                tb.Focusable = true; // der Editor macht den TextBlock nicht selbst fokussierbar
                tb.FocusVisualStyle = null; // kein Rahmen um die markierte Zeile
                Editors.Add(tb, ed);
                return true;
            }
            catch (Exception e) { Ok = false; Log.Write("Text markieren nicht verfügbar: " + e.Message); return false; }
        }

        internal static void DetachAll()
        {
            var m = Editor?.GetMethod("OnDetach", NP);
            if (m == null) return;
            foreach (var kv in Editors.ToList())
                try { m.Invoke(kv.Value, null); } catch { /* Editor wird eh geschlossen */ }
            Editors.Clear();
        }

        internal static TextRange? Range(TextBlock tb)
            => Of(tb) is { } ed ? Selection!.GetValue(ed) as TextRange : null;
    }

    public static void Register()
    {
        // Rechtsklick auf Text: Kopieren-Menü (auch für bereits behandelte Klicks, wenn der Text markierbar ist).
        EventManager.RegisterClassHandler(typeof(TextBlock), UIElement.MouseRightButtonUpEvent,
            new MouseButtonEventHandler(OnTextRightUp), true);
        // Tabellen: nur unbehandelte Rechtsklicks; ein eigenes Kontextmenü der Tabelle hat Vorrang.
        EventManager.RegisterClassHandler(typeof(DataGrid), UIElement.MouseRightButtonUpEvent,
            new MouseButtonEventHandler(OnGridRightUp));
        // Vorhandene Kontextmenüs: beim Öffnen passende Kopieren-Einträge oben einfügen.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ContextMenuOpeningEvent,
            new ContextMenuEventHandler(OnMenuOpening), true);
        if (Sel.Ok)
            try
            {
                Sel.Register!.Invoke(null, [typeof(TextBlock), true, true, true]);
                EventManager.RegisterClassHandler(typeof(TextBlock), UIElement.PreviewMouseLeftButtonDownEvent,
                    new MouseButtonEventHandler(OnTextPreviewDown), true);
            }
            catch (Exception e) { Sel.Ok = false; Log.Write("Text markieren nicht verfügbar: " + e.Message); }
    }

    public static void Shutdown() => Sel.DetachAll();

    /// <summary>Markierter Text (leer wenn nichts markiert).</summary>
    internal static string SelectedText(TextBlock tb)
    {
        try { return Sel.Range(tb)?.Text ?? ""; } catch { return ""; }
    }

    /// <summary>Test/Pilot.</summary>
    internal static bool TestSelect(TextBlock tb, int from, int len)
    {
        TextPointer P(int n)
        {
            var p = tb.ContentStart.GetInsertionPosition(LogicalDirection.Forward)!;
            for (int i = 0; i < n && p != null; i++) p = p.GetNextInsertionPosition(LogicalDirection.Forward) ?? p;
            return p;
        }
        if (!Sel.Attach(tb) || Sel.Range(tb) is not { } r) return false;
        tb.SetValue(TextBoxBase.IsInactiveSelectionHighlightEnabledProperty, true);
        r.Select(P(from), P(from + len));
        return true;
    }

    /// <summary>Nur frei stehender Text: nicht in Schaltflächen, Menüs, Listen, Tabellen, Eingabefeldern oder Klickflächen.</summary>
    private static bool CanSelect(TextBlock tb)
    {
        if (IsIcon(tb) || tb.IsMouseCaptured) return false; // mitten im Klick
        for (DependencyObject? d = tb; d != null; d = Up(d))
        {
            if (d is ButtonBase or MenuItem or ComboBox or DataGrid or TabItem or ListBoxItem or TreeViewItem
                or TextBoxBase or Thumb or ScrollBar) return false;
            if (d is FrameworkElement f && f.Cursor == Cursors.Hand) return false; // Klickhilfen liegen als TextBlocks drin
            if (d is Window or Popup) break;
        }
        return TextOf(tb).Trim().Length > 0;
    }

    private static void OnTextPreviewDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is TextBlock tb && Sel.Of(tb) == null && CanSelect(tb)) Sel.Attach(tb);
    }

    /// <summary>Vor dem Öffnen: eigene Einträge aus früheren Öffnungen entfernen und für den aktuellen Kontext
    /// frisch einfügen.</summary>
    private static void OnMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.ContextMenu is not { } cm) return;
        foreach (var old in cm.Items.OfType<Control>().Where(x => Equals(x.Tag, Tag)).ToList()) cm.Items.Remove(old);
        // Zelle am eigentlichen Rechtsklick: kopiert wird, was das eingebaute Kopieren der Spalte liefert.
        var src = e.OriginalSource as DependencyObject;
        var entries = new List<Control>();
        DataGridCell? cell = null; DataGridRow? row = null;
        for (DependencyObject? d = src; d != null && d != fe; d = Up(d))
        {
            cell ??= d as DataGridCell;
            if (d is DataGridRow r) { row = r; break; }
        }
        if (cell?.Column != null && row != null)
        {
            string cv;
            try { cv = Convert.ToString(cell.Column.OnCopyingCellClipboardContent(row.Item)) ?? ""; }
            catch { cv = ""; }
            if (cv.Trim().Length > 0) entries.Add(Item(Lang.T("Zelle kopieren"), "\uE8C8", () => Set(cv.Trim())));
        }
        else if (src is TextBlock tb && !IsIcon(tb) && TextOf(tb).Trim() is { Length: > 0 } t) // rechts angeklickter Text
            entries.Add(Item(t.Length <= 40 ? Lang.F("Kopieren: „{0}“", t) : Lang.T("Kopieren"), "\uE8C8", () => Set(t)));
        if (entries.Count == 0) return;
        entries.Add(new Separator());
        for (int i = 0; i < entries.Count; i++) { entries[i].Tag = Tag; cm.Items.Insert(i, entries[i]); }
        if (TestNoClipboard) LastMenu = cm;
    }

    // VisualTreeHelper wirft bei nicht-visuellen Elementen (z. B. Run) — dort LogicalTreeHelper,
    // bei Visuals zuerst der VisualTree.
    private static DependencyObject? Up(DependencyObject d)
        => (d is Visual or Visual3D) ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
                                     : LogicalTreeHelper.GetParent(d);

    /// <summary>Glyphen-Symbole (Private Use Area): Löschen, Pfeil, … — kein Inhalt zum Kopieren.</summary>
    private static bool IsIcon(TextBlock t) => t.Text is { Length: > 0 and <= 2 } s && s.All(c => c is >= '\uE000' and <= '\uF8FF');

    private static string TextOf(TextBlock t)
    {
        if (!string.IsNullOrEmpty(t.Text)) return t.Text;
        try { return new TextRange(t.ContentStart, t.ContentEnd).Text; }
        catch { return ""; }
    }

    /// <summary>Öffentlicher Zugriff auf die Zwischenablage — gleicher Weg wie bei den Menüeinträgen.</summary>
    public static void Copy(string text) => Set(text);

    /// <summary>
    /// Zwischenablage-Setzung einheitlich für alle Einträge und den öffentlichen Zugriff. Ist die Zwischenablage
    /// kurz gesperrt („OpenClipboard failed (CLIPBRD_E_CANT_OPEN)"), wird bis zu fünfmal erneut versucht.
    /// </summary>
    private static void Set(string text)
    {
        if (TestNoClipboard) { LastTexts.Add(text); return; }
        if (string.IsNullOrEmpty(text)) return; // SetText("") ist auch nicht das richtige Ende
        for (int n = 0; n < 5; n++)             // kurze Blockade abwarten, nicht abbrechen
            try { Clipboard.SetText(text); return; }
            catch { System.Threading.Thread.Sleep(50); }
    }

    private static MenuItem Item(string header, string glyph, Action a)
    {
        var mi = new MenuItem { Header = header, Icon = new TextBlock { Text = glyph, FontFamily = Icons.Font } };
        mi.Click += (_, _) => a();
        return mi;
    }

    private static void OnTextRightUp(object sender, MouseButtonEventArgs e)
    {
        if (TestNoClipboard) LastSkip = $"handled={e.Handled} sender={sender?.GetType().Name}";
        if (sender is not TextBlock tb || IsIcon(tb) || e.Handled && Sel.Of(tb) == null) return;

        // Hat ein Vorfahr ein eigenes Kontextmenü, kommen die Einträge dort oben hinein (mit Tag
        // gefiltert, nicht gestapelt) und dieses Menü wird geöffnet.
        FrameworkElement? pane = null;
        for (DependencyObject? d = tb; d != null; d = Up(d))
        {
            // Typen, bei denen die eigene Aktion des Elements gewinnen soll.
            if (d is ButtonBase or MenuItem or ComboBox or DataGrid or TabItem or ListBoxItem or TextBoxBase or ContextMenu)
            { if (TestNoClipboard) LastSkip = Lang.F("ausgeschlossen: {0}", d.GetType().Name); return; }
            if (d is FrameworkElement f && f.ContextMenu != null) { pane = f; break; }
            if (d is Window) break;
        }
        var text = TextOf(tb).Trim();
        if (text.Length == 0) return;
        var sel = SelectedText(tb).Trim();

        var entries = new List<Control>();
        if (sel.Length > 0 && sel != text)
            entries.Add(Item(sel.Length <= 40 ? Lang.F("Markierung kopieren: „{0}“", sel) : Lang.T("Markierung kopieren"), "\uE8C8", () => Set(sel)));
        entries.Add(Item(pane != null && text.Length <= 40 ? Lang.F("Kopieren: „{0}“", text) : Lang.T("Kopieren"),
            "\uE8C8", () => Set(text)));

        if (pane != null)
        {
            // Alte eigene Einträge weg, sonst stapeln sie sich mit jedem Rechtsklick.
            var cm = pane.ContextMenu!;
            foreach (var old in cm.Items.OfType<Control>().Where(x => Equals(x.Tag, Tag)).ToList())
                cm.Items.Remove(old);
            entries.Add(new Separator());
            for (int i = 0; i < entries.Count; i++) { entries[i].Tag = Tag; cm.Items.Insert(i, entries[i]); }
            cm.PlacementTarget = pane;
            cm.IsOpen = true;
            LastMenu = cm;
            e.Handled = true;
            return;
        }

        var menu = new ContextMenu { Tag = Tag }; // Tag: als eigenes Menü erkennbar
        foreach (var it in entries) menu.Items.Add(it);
        var box = FindBlock(tb);
        string all = box != null ? Collect(box) : "";
        if (all.Length > 0 && all != text)
            menu.Items.Add(Item(Lang.T("Ganze Kachel kopieren"), "\uE8A4", () => Set(all)));
        menu.PlacementTarget = tb;
        menu.IsOpen = true;
        LastMenu = menu;
        e.Handled = true;
    }

    /// <summary>Nächste umgebende Einheit (Border oder Panel, höchstens 8 Ebenen hoch) mit 2 bis 300 Texten.
    /// Bei mehr als 300 Texten, an ScrollViewer, Fenster oder Seitengrenze endet die Suche.</summary>
    private static FrameworkElement? FindBlock(TextBlock tb)
    {
        var d = Up(tb);
        for (int i = 0; i < 8 && d != null; i++, d = Up(d))
        {
            if (d is ScrollViewer or Window) break;
            if (d is ContentPresenter { Name: "PageHost" }) break; // nicht über die Seitengrenze hinaus
            if (d is not FrameworkElement fe || fe is not (Border or Panel)) continue;
            int n = CountTexts(fe, 400);
            if (n is >= 2 and <= 300) return fe;
            if (n > 300) break; // zu groß, weiter oben wird es nur mehr
        }
        return null;
    }

    /// <summary>Sichtbare Texte unter einem Element (Glyphen und leere Texte zählen nicht).
    /// Iterativ mit Stapel statt rekursiv; bricht nach <paramref name="stop"/> ab.</summary>
    private static int CountTexts(DependencyObject root, int stop)
    {
        int n = 0;
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0 && n <= stop)
        {
            var cur = stack.Pop();
            if (cur is TextBlock tb && !IsIcon(tb) && tb.IsVisible && TextOf(tb).Trim().Length > 0) n++;
            int c = cur is Visual ? VisualTreeHelper.GetChildrenCount(cur) : 0;
            for (int i = c - 1; i >= 0; i--) stack.Push(VisualTreeHelper.GetChild(cur, i));
        }
        return n;
    }

    /// <summary>Texte in Ansichtsreihenfolge: Zeilen auf ein 6-px-Raster gerundet, innerhalb der Zeile
    /// links nach rechts, Tab-getrennt.</summary>
    private static string Collect(FrameworkElement root)
    {
        var cells = new List<(double Row, double X, string Text)>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            if (cur is TextBlock tb && !IsIcon(tb) && tb.IsVisible)
            {
                var s = TextOf(tb).Trim();
                if (s.Length > 0)
                {
                    try { var p = tb.TransformToAncestor(root).Transform(new Point(0, 0)); cells.Add((Math.Round(p.Y / 6) * 6, p.X, s)); }
                    catch { cells.Add((double.MaxValue, 0, s)); }
                }
                continue;
            }
            if (cur is ButtonBase) continue; // keine Schaltflächentexte mitkopieren
            int c = cur is Visual ? VisualTreeHelper.GetChildrenCount(cur) : 0;
            for (int i = c - 1; i >= 0; i--) stack.Push(VisualTreeHelper.GetChild(cur, i));
        }
        var sb = new System.Text.StringBuilder();
        foreach (var row in cells.GroupBy(c => c.Row).OrderBy(g => g.Key))     // echte Zeilen nach Position
            sb.AppendLine(string.Join("\t", row.OrderBy(c => c.X).Select(c => c.Text)));
        return sb.ToString().TrimEnd();
    }

    /// <summary>Zellinhalt wie beim eingebauten Kopieren (<see cref="DataGridColumn.OnCopyingCellClipboardContent"/>),
    /// Tabs und Zeilenumbrüche durch Leerzeichen ersetzt.</summary>
    internal static string OnCopy(DataGridColumn c, object item)
    {
        try { return Convert.ToString(c.OnCopyingCellClipboardContent(item))?.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ") ?? ""; }
        catch { return ""; }
    }

    private static void OnGridRightUp(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled || sender is not DataGrid g || g.ContextMenu != null) return; // eigenes Zellmenü hat Vorrang

        DataGridCell? cell = null;
        DataGridRow? row = null;
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && d != g; d = Up(d))
        {
            cell ??= d as DataGridCell;
            if (d is DataGridRow r) { row = r; break; }
        }
        if (row == null) return;

        var cols = g.Columns.Where(c => c.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(Convert.ToString(c.Header)))
                            .OrderBy(c => c.DisplayIndex).ToList();
        if (cols.Count == 0) cols = g.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();

        string Header() => string.Join("\t", cols.Select(c => Convert.ToString(c.Header)));
        string Line(object item) => string.Join("\t", cols.Select(c => OnCopy(c, item)));

        var menu = new ContextMenu { Tag = Tag }; // Tag: als eigenes Menü erkennbar
        if (cell?.Column != null && OnCopy(cell.Column, row.Item) is { Length: > 0 } cv)
            menu.Items.Add(Item(Lang.T("Zelle kopieren"), "\uE8C8", () => Set(cv)));
        menu.Items.Add(Item(Lang.T("Zeile kopieren"), "\uE8C8", () => Set(Header() + Environment.NewLine + Line(row.Item))));
        if (g.SelectedItems.Count > 1)
            menu.Items.Add(Item(Lang.F("Markierte Zeilen kopieren ({0})", g.SelectedItems.Count), "\uE8C8",
                () => Set(Header() + Environment.NewLine + string.Join(Environment.NewLine, g.SelectedItems.Cast<object>().Select(Line)))));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Lang.F("Ganze Tabelle kopieren ({0} Zeilen)", g.Items.Count), "\uE8A4",
            () => Set(Header() + Environment.NewLine + string.Join(Environment.NewLine, g.Items.Cast<object>().Where(i => i != CollectionView.NewItemPlaceholder).Select(Line)))));
        menu.PlacementTarget = g;
        menu.IsOpen = true;
        LastMenu = menu;
        e.Handled = true;
    }
}
