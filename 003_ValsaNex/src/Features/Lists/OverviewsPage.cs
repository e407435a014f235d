using System.Windows;

namespace ValsaNex.Features.Lists;

/// <summary>Übersichtsseiten: hier nur die Kopf-Leisten, die Startups je Übersicht eintragen.</summary>
public static class OverviewsPage
{
    /// <summary>Übersichtstitel → Bauplan der Kopf-Leiste; jede Seitenöffnung baut ihre eigene.</summary>
    public static readonly Dictionary<string, Func<FrameworkElement>> HeaderActions = new();
}
