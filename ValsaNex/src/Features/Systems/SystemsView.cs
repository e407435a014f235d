/*
 * Holds WPF value converters for the grouped system list and the saved view settings of the
 * systems page. SystemGroupSummary totals the ServerRowVm items in a group into header text or a
 * colour. DimConverter turns the row's Dimmed flag into an opacity. SystemGroupExpanded checks a
 * shared set of collapsed group keys for the current view. SystemsViewSettings loads and saves the
 * chosen view as JSON, and does neither while App.SmokeDir is set.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Systems;

/// <summary>Gruppenkopf der Systemliste: Anzahl der Systeme und Problemzahlen bzw. Farbe.</summary>
public sealed class SystemGroupSummary : IValueConverter
{
    /// <summary>
    /// There are two preset instances of one converter, and _brush picks whether it returns text or
    /// a brush.
    /// </summary>
    public static readonly SystemGroupSummary Text = new() { _brush = false };
    public static readonly SystemGroupSummary Color = new() { _brush = true };
    private bool _brush;

    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Input that is not a group yields a grey brush or empty text.
        if (value is not CollectionViewGroup g)
            return _brush ? Theme.Grey : (object)"";
        var rows = g.Items.OfType<ServerRowVm>().ToList();
        int crit = rows.Sum(r => r.Crit), high = rows.Sum(r => r.High);
        // nCrit and nHigh count rows that have such problems, not the problems themselves.
        int nCrit = rows.Count(r => r.Crit > 0), nHigh = rows.Count(r => r.High > 0), down = rows.Count(r => r.StatusClass == "problem");
        if (_brush)
            return crit > 0 ? Theme.Crit : high > 0 ? Theme.High : down > 0 ? Theme.Grey : Theme.Ok;
        // With 3 rows, one with high problems and one unreachable, this gives "3 Systeme · 1 mit
        // hohen Problemen · 1 nicht erreichbar".
        var parts = new List<string> { $"{rows.Count} {(rows.Count == 1 ? "System" : Lang.T("Systeme"))}" };
        if (nCrit > 0)
            parts.Add(Lang.F("{0} mit kritischen", nCrit));
        if (nHigh > 0)
            parts.Add(Lang.F("{0} mit hohen Problemen", nHigh));
        if (down > 0)
            parts.Add(Lang.F("{0} nicht erreichbar", down));
        return string.Join("  ·  ", parts);
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Ausgegraut, wenn das System nicht aktiv scannt (noch kein Scan / Kommunikationsproblem).</summary>
public sealed class DimConverter : IValueConverter
{
    public static readonly DimConverter Instance = new();
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? 0.62 : 1.0;
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Ist eine Gruppe ausgeklappt? Nur eingeklappte Gruppen werden gemerkt.</summary>
public sealed class SystemGroupExpanded : IValueConverter
{
    public static readonly SystemGroupExpanded Instance = new();
    /// <summary>
    /// Keys are "view|group", for example "Art|VMware", compared ignoring case. A group counts as
    /// expanded when its key is not in the set.
    /// </summary>
    public static readonly HashSet<string> Collapsed = new(StringComparer.OrdinalIgnoreCase);    // текущий вид – у каждого вида свой CurrentGroup
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is not string s || !Collapsed.Contains(SystemsPage.CurrentGroup + "|" + s);
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Zuletzt gewählte Ansicht und Sortierung der Systemseite.</summary>
internal sealed class SystemsViewSettings
{
    public string Group { get; set; } = "Art";
    public bool Detailed { get; set; } = true;
    public string SortBy { get; set; } = "Name";
    /// <summary>Zuletzt gewählter Bereich je Ansicht.</summary>
    public Dictionary<string, string> LastSection { get; set; } = new Dictionary<string, string>();
    public bool SortDesc { get; set; }

    private static string FilePath => System.IO.Path.Combine(Profiles.DataDir, "systems-view.json");
    public static SystemsViewSettings Load()
    {
        try
        {
            // In smoke mode the saved file is ignored. A file that deserializes to null yields
            // defaults.
            if (App.SmokeDir == null && System.IO.File.Exists(FilePath))
                return System.Text.Json.JsonSerializer.Deserialize<SystemsViewSettings>(System.IO.File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        // Read or parse failures are swallowed, and defaults are returned.
        return new();
    }
    public void Save()
    {
        // Smoke runs never write the file.
        if (App.SmokeDir != null)
            return;
        // A write failure is logged and not rethrown.
        try { System.IO.File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this)); }
        catch (System.Exception ex) { Log.Write("Systemansicht speichern: " + ex.Message); }
    }
}
