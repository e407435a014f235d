using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>
/// Farben der Oberfläche: Flächen und Text aus dem Fluent-Design (hell oder dunkel, wie
/// <see cref="ThemePref"/> es über Application.ThemeMode wählt), Ampelfarben für Schweregrade.
/// </summary>
public static class Theme
{
    private static readonly ConcurrentDictionary<string, Brush?> _brushes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Dunkles Design aktiv; ohne laufende Anwendung gilt hell.</summary>
    public static bool IsDark => Application.Current?.TryFindResource("ApplicationBackgroundBrush") is SolidColorBrush b
        && b.Color.R + b.Color.G + b.Color.B < 384;

    // Fluent resources switch with the theme; the fallbacks serve windows without the Fluent dictionaries.
    private static Brush Res(string key, string light, string dark)
        => Application.Current?.TryFindResource(key) as Brush ?? Brush(IsDark ? dark : light)!;

    public static Brush Back => Res("ApplicationBackgroundBrush", "#F3F3F3", "#202020");
    public static Brush Card => Res("CardBackgroundFillColorDefaultBrush", "#B3FFFFFF", "#0DFFFFFF");
    public static Brush Fore => Res("TextFillColorPrimaryBrush", "#E4000000", "#FFFFFF");
    public static Brush ForeMuted => Res("TextFillColorSecondaryBrush", "#9E000000", "#C5FFFFFF");
    public static Brush Line => Res("DividerStrokeColorDefaultBrush", "#14000000", "#18FFFFFF");
    // Accent and severity fills carry white text, so they stay saturated in both themes.
    public static Brush Accent => Brush("#0F6CBD")!;
    public static Brush Grey => Brush("#8A8A8A")!;
    public static Brush Crit => Brush("#D32F2F")!;
    public static Brush High => Brush("#EF6C00")!;
    public static Brush Med => Brush("#F9A825")!;
    /// <summary>„Mittel“ als Schrift: Gelb ist auf heller Fläche kaum lesbar.</summary>
    public static Brush MedText => Brush(IsDark ? "#FFC83D" : "#9A6700")!;
    public static Brush Info => Brush("#1976D2")!;
    public static Brush Ok => Brush("#2E7D32")!;

    /// <summary>Eingefrorener Pinsel aus #RGB/#ARGB/#RRGGBB/#AARRGGBB oder Farbnamen.</summary>
    public static Brush Freeze(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>Wie <see cref="Freeze"/>, aber zwischengespeichert; leerer oder ungültiger Text ergibt null.</summary>
    public static Brush? Brush(string? hex) => string.IsNullOrWhiteSpace(hex) ? null
        : _brushes.GetOrAdd(hex.Trim(), h => { try { return Freeze(h); } catch (FormatException) { return null; } });

    /// <summary>Rangfolge eines Schweregrads (Kritisch 0 … Info 4, Unbekanntes 5), zum Sortieren.</summary>
    public static int SevRank(string? sev) => (sev ?? "").Trim().ToLowerInvariant() switch
    {
        "kritisch" or "critical" => 0,
        "hoch" or "high" => 1,
        "mittel" or "medium" => 2,
        "niedrig" or "low" => 3,
        "info" => 4,
        _ => 5,
    };

    /// <summary>Fläche für ein Schweregrad-Abzeichen.</summary>
    public static Brush Sev(string? sev) => SevRank(sev) switch { 0 => Crit, 1 => High, 2 => Med, 3 or 4 => Info, _ => Grey };

    /// <summary>Schriftfarbe für einen Schweregrad.</summary>
    public static Brush SevText(string? sev) => SevRank(sev) switch { 0 => Crit, 1 => High, 2 => MedText, 3 or 4 => Info, _ => ForeMuted };
}
