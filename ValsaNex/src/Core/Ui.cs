/*
 * Turns loosely typed JSON from helper output into display data. J reads strings, numbers,
 * booleans and arrays with defaults and tolerant conversion. UiTab and UiSection build from that
 * data, and ToDataTable converts a section's rows into a cached DataTable whose column types are
 * inferred from the values. Ui reads single string settings from ui.json and offers chainable
 * panel building. WheelScroll hands the mouse wheel to an outer ScrollViewer once the inner
 * scrollable area under the pointer has reached its edge.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json.Nodes;

namespace ValsaNex.Core;

/// <summary>JSON-Abkürzungen für locker typisierte Helferdaten.</summary>
public static class J
{
    /// <summary>
    /// A missing key or a JSON null yields def; booleans become "ja"/"nein", and numbers, objects
    /// and arrays become their JSON text, so 3 gives "3".
    /// </summary>
    public static string S(this JsonNode? n, string key, string def = "") => n?[key] is { } v
        ? v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            System.Text.Json.JsonValueKind.Null => def,
            System.Text.Json.JsonValueKind.True => "ja",
            System.Text.Json.JsonValueKind.False => "nein",
            _ => v.ToJsonString(),
        }
        : def;

    /// <summary>Zahl unabhängig davon, in welchem Zahlentyp der Knoten sie hält.</summary>
    private static double Num(JsonNode v)
    {
        // Tries each numeric type in turn and widens the first one that succeeds to double; if
        // none does, GetValue<double> decides the result.
        if (v is JsonValue jv)
        {
            if (jv.TryGetValue<double>(out var d)) return d;
            if (jv.TryGetValue<int>(out var i)) return i;
            if (jv.TryGetValue<long>(out var l)) return l;
            if (jv.TryGetValue<decimal>(out var m)) return (double)m;
            if (jv.TryGetValue<float>(out var f)) return f;
            if (jv.TryGetValue<short>(out var h)) return h;
            if (jv.TryGetValue<byte>(out var b)) return b;
            if (jv.TryGetValue<uint>(out var u)) return u;
            if (jv.TryGetValue<ulong>(out var ul)) return ul;
        }
        return v.GetValue<double>();
    }

    /// <summary>
    /// Numeric strings are parsed with int.TryParse, so "42" gives 42 and "abc" gives def; numbers
    /// are cast and truncate toward zero, so 3.9 gives 3.
    /// </summary>
    public static int I(this JsonNode? n, string key, int def = 0) => n?[key] is { } v
        ? v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? int.TryParse(v.GetValue<string>(), out var i) ? i : def
            : v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? (int)Num(v) : def
        : def;

    /// <summary>
    /// Unlike its neighbours this is not an extension method; strings are parsed with the invariant
    /// culture, so "1.5" gives 1.5 in any locale.
    /// </summary>
    public static double D(JsonNode? n, string key, double def = 0) => n?[key] is { } v
        ? v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? double.TryParse(v.GetValue<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : def
            : v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? Num(v) : def
        : def;

    /// <summary>
    /// Any non-zero number counts as true, while strings and other kinds fall back to def.
    /// </summary>
    public static bool B(this JsonNode? n, string key, bool def = false) => n?[key] is { } v
        ? v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Number => Num(v) != 0,
            _ => def,
        }
        : def;

    /// <summary>
    /// A missing key or a non-array value yields a new empty array, so callers can iterate without
    /// null checks.
    /// </summary>
    public static JsonArray A(this JsonNode? n, string key) => n?[key] as JsonArray ?? [];

    /// <summary>
    /// Null elements become "" and non-string elements become their JSON text.
    /// </summary>
    public static IEnumerable<string> Strings(JsonNode? n, string key) => A(n, key).Select(x => x == null ? "" : x.GetValueKind() == System.Text.Json.JsonValueKind.String ? x.GetValue<string>() : x.ToJsonString());

    /// <summary>
    /// Objects and arrays are returned as the node itself; numbers go through WholeOrDouble.
    /// </summary>
    public static object? Value(JsonNode? v)
    {
        if (v == null) return null;
        return v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            System.Text.Json.JsonValueKind.Number => WholeOrDouble(Num(v)),
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Null => null,
            _ => v,
        };
    }

    /// <summary>
    /// 3.0 becomes long 3 and 2.5 stays double; the 9e15 bound keeps the cast below 2^53, where
    /// doubles still hold every integer exactly, so 1e16 stays double.
    /// </summary>
    private static object WholeOrDouble(double d) => d == Math.Floor(d) && Math.Abs(d) < 9e15 ? (object)(long)d : d;
}

/// <summary>Oberflächen-Helfer: gespeicherte Einstellungen aus ui.json und verkettetes Füllen von Panels.</summary>
public static class Ui
{
    /// <summary>Wert einer Einstellung aus ui.json im Datenverzeichnis, sonst null.</summary>
    public static string? Pref(string key)
    {
        // The file is read again on every call; a missing file, missing key or non-string value
        // gives null, and errors are logged and also give null.
        try
        {
            var f = System.IO.Path.Combine(Profiles.DataDir, "ui.json");
            return File.Exists(f) && JsonNode.Parse(File.ReadAllText(f))?[key] is JsonValue v
                && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
        }
        catch (Exception ex) { Log.Write("Einstellung lesen: " + ex.Message); return null; }
    }

    /// <summary>Hängt <paramref name="c"/> an und gibt das Panel zum Weiterverketten zurück.</summary>
    public static TPanel Child<TPanel>(this TPanel p, UIElement c, Action<UIElement>? set = null) where TPanel : Panel
    {
        // The optional callback runs before the element is added, for example to set attached
        // properties.
        set?.Invoke(c);
        p.Children.Add(c);
        return p;
    }

    /// <summary>Hängt <paramref name="c"/> in Spalte <paramref name="col"/> an.</summary>
    public static Grid Child(this Grid g, UIElement c, int col)
    {
        Grid.SetColumn(c, col);
        g.Children.Add(c);
        return g;
    }

    /// <summary>
    /// Returns the grid so column definitions and children can be chained.
    /// </summary>
    public static Grid Col(this Grid g, ColumnDefinition d)
    {
        g.ColumnDefinitions.Add(d);
        return g;
    }
}

/// <summary>
/// Abschnitt aus der Helferausgabe: Tabelle oder Schlüssel-/Wert-Liste, für die Anzeige als DataTable bereitgestellt.
/// Spalten mit führendem Unterstrich sind versteckte Hilfsspalten.
/// </summary>
public sealed class UiSection
{
    public string Title = "", Note = "", Kind = "table";
    public string[] Columns = [];
    public List<object?[]> Rows = [];
    public int Sev = -1;   // Ampelstufe, -1 wenn nicht angegeben

    /// <summary>Spalte nach Überschrift finden, ohne Unterscheidung von Groß-/Kleinschreibung.</summary>
    public int IndexOf(string col) => Array.FindIndex(Columns, c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));

    public bool IsKv => Kind == "kv";
    /// <summary>
    /// Filled by the first ToDataTable call; later changes to Rows or Columns are not reflected in
    /// it.
    /// </summary>
    private DataTable? _table;

    /// <summary>
    /// Missing keys keep the defaults. Each row array is sized to the column count, so extra cells
    /// are dropped, missing cells stay null and a row that is not an array is entirely null.
    /// </summary>
    public static UiSection From(JsonNode? n)
    {
        var s = new UiSection();
        if (n == null) return s;
        s.Title = J.S(n, "title");
        s.Note = J.S(n, "note");
        s.Kind = J.S(n, "kind", "table");
        s.Columns = J.Strings(n, "columns").ToArray();
        s.Sev = J.I(n, "sev", -1);
        foreach (var r in J.A(n, "rows"))
        {
            var row = new object?[s.Columns.Length];
            if (r is JsonArray a)
                for (int i = 0; i < row.Length && i < a.Count; i++) row[i] = J.Value(a[i]);
            s.Rows.Add(row);
        }
        return s;
    }

    public static List<UiSection> ListFrom(JsonNode? arr) => (arr as JsonArray ?? []).Select(From).ToList();

    public DataTable ToDataTable()
    {
        // Returns the cached table, so every caller shares the same DataTable instance.
        if (_table != null) return _table;
        using var _ = Prof.Step($"ToDataTable {Title} ({Rows.Count}×{Columns.Length})");
        var dt = new DataTable();
        // BeginLoadData: ohne diese Klammer löst jede einzelne Zeile Änderungs- und Indexereignisse aus.
        dt.BeginLoadData();
        var types = new Type[Columns.Length];
        for (int c = 0; c < Columns.Length; c++)
        {
            Type t;
            if (Columns[c].StartsWith('_')) t = typeof(object);   // versteckte Hilfsspalten
            else
            {
                // Als Zahl nur, wenn alle Werte Zahlen sind: nur ganze Zahlen ergeben long, sonst double.
                bool allNum = true, allInt = true, any = false;
                // Null cells are ignored; a long keeps the column integral, a double makes it
                // fractional, and any other value makes it text and stops the scan. So [1, 2.5,
                // null] gives double, [1, "x"] gives string, and an all-null column gives string
                // because any stays false.
                foreach (var row in Rows)
                {
                    var v = row[c];
                    if (v == null) continue;
                    any = true;
                    if (v is long) continue;
                    if (v is double) { allInt = false; continue; }
                    allNum = false; break;
                }
                t = any && allNum ? (allInt ? typeof(long) : typeof(double)) : typeof(string);
            }
            types[c] = t;
            // Internal names c0, c1 and so on avoid clashes between duplicate or empty headings;
            // the heading itself goes into Caption.
            dt.Columns.Add(new DataColumn("c" + c, t) { Caption = Columns[c] });
        }
        foreach (var r in Rows)
        {
            var row = new object?[Columns.Length];
            for (int c = 0; c < Columns.Length; c++)
            {
                var v = r[c];
                // Null becomes DBNull, which DataTable requires for an empty cell.
                if (v == null) row[c] = DBNull.Value;
                // Textspalten: Wahrheitswerte als ja/nein, Kommazahlen formatiert, Texte übersetzt.
                else if (types[c] == typeof(string)) row[c] = v is bool b ? (b ? Lang.T("ja") : Lang.T("nein")) : v is double d ? d.ToString("0.##", CultureInfo.CurrentCulture) : v is string s ? Lang.D(s) : Convert.ToString(v, CultureInfo.CurrentCulture);
                else if (types[c] == typeof(double)) row[c] = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                else row[c] = v;
            }
            dt.Rows.Add(row);
        }
        // Closes the BeginLoadData bracket before the table is cached.
        dt.EndLoadData();
        _table = dt;
        return dt;
    }

    /// <summary>Zellinhalt als Text, Kommazahlen mit höchstens zwei Nachkommastellen.</summary>
    public static string CellText(object? v) => v is null or DBNull ? ""
        : v is bool b ? (b ? "ja" : "nein")
        : v is double d ? d.ToString("0.##", CultureInfo.CurrentCulture)
        : v is JsonNode n ? n.ToJsonString()
        : Convert.ToString(v, CultureInfo.CurrentCulture) ?? "";
}

/// <summary>
/// A tab with a title and its sections; a missing "sections" key gives an empty list.
/// </summary>
public sealed class UiTab
{
    public string Title = "";
    public List<UiSection> Sections = [];

    public static UiTab From(JsonNode? n) => new() { Title = J.S(n, "title"), Sections = UiSection.ListFrom(n?["sections"]) };
    public static List<UiTab> ListFrom(JsonNode? arr) => (arr as JsonArray ?? []).Select(From).ToList();
}

/// <summary>
/// Mausrad über innere Bereiche: scrollt der innere Bereich gerade nicht weiter, geht das Rad an die äußere Ansicht.
/// </summary>
public static class WheelScroll
{
    public static T Attach<T>(T outer) where T : ScrollViewer
    {
        // PreviewMouseWheel tunnels from the outer viewer down, so the outer viewer sees the wheel
        // before any inner control handles it.
        outer.PreviewMouseWheel += OnWheel;
        return outer;
    }

    private static void OnWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Kann ein innerer, scrollbarer Bereich in Drehrichtung noch weiter, bleibt das Rad dort;
        // erst am Rand geht es an die äußere Ansicht.
        var outer = (ScrollViewer)sender;
        // An already handled event, or an outer view with nothing to scroll, is left to normal
        // handling.
        if (e.Handled || outer.ScrollableHeight <= 0) return;
        // Walks from the element under the pointer up to the outer viewer. Scrolling up needs an
        // inner offset above 0; scrolling down needs the offset more than half a unit below the
        // maximum, which allows for fractional offsets. Returning leaves the event unhandled so
        // the inner area scrolls.
        for (var d = e.OriginalSource as DependencyObject; d != null && d != outer; d = Parent(d))
            if (d is ScrollViewer sv && sv.VerticalScrollBarVisibility != System.Windows.Controls.ScrollBarVisibility.Disabled
                && sv.ScrollableHeight > 0 && (e.Delta > 0 ? sv.VerticalOffset > 0 : sv.VerticalOffset < sv.ScrollableHeight - 0.5))
                return;
        e.Handled = true;
        // Delta is positive for scrolling up, so a downward notch of -120 raises the offset by
        // 120.
        outer.ScrollToVerticalOffset(outer.VerticalOffset - e.Delta);
    }

    /// <summary>
    /// Text elements inside documents are not Visuals, so their parent comes from the logical tree;
    /// for Visuals the logical parent is used only when there is no visual parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d) =>
        d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(d) ?? System.Windows.LogicalTreeHelper.GetParent(d)
            : System.Windows.LogicalTreeHelper.GetParent(d);
}
