namespace ValsaNex.Core;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Hilfsfunktionen für Pakete, die mehrere Seiten tragen: eine gemeinsame Kopfzeile mit
/// Titel, Untertitel und Seitenschaltern. Ein Schalter öffnet die zugehörige Seite per Nav.Go.
/// </summary>
public static class PageFamily {
    /// <summary>Seiten der Suche: mit Filtern, Volltext, Objekte nach Typ.</summary>
    public static readonly View[] Search = [
        new("advsearch", Lang.T("Mit Filtern"), Icons.For(Lang.T("Suche")), Lang.T("Alles im Scan durchsuchen und filtern: Systeme, Adressen, Konten, Probleme, Zertifikate … – mit Bedingungen, speicherbar, Export nach Excel/CSV.")),
        new("search", Lang.T("Volltext in allen Tabellen"), Icons.For(Lang.T("Liste")), Lang.T("Durchsucht jede Tabelle jeder Detailansicht (Dienste, Konfigurationen, Ereignisse, Ports …). Mehrere Wörter = UND.")),
        new("explorer", Lang.T("Objekte nach Typ"), Icons.For(Lang.T("Ordner")), Lang.T("Alle erfassten Objekte nach Typ (Dienste, Software, Ports, Freigaben, SQL …) mit Anzahl und betroffenen Systemen."))];

    /// <summary>
    /// Pages of the dependency family, in tab order; the keys must match registered page keys so
    /// Nav.Go can open them.
    /// </summary>
    public static readonly View[] Deps = [
        new("deps", "Gesamtbild", Icons.For(Lang.T("Abhängigkeiten")), Lang.T("Alle Systeme in Schichten nach Rolle mit ihren Verbindungen (Netz, Konfiguration, Virtualisierung, Physik).")),
        new("chain", Lang.T("Kette eines Systems"), Icons.For(Lang.T("Kette")), Lang.T("Für ein Gerät oder System: wer es nutzt und was es braucht – Dienste, Server, Netz, Virtualisierung bis zum Switchport."))];

    /// <summary>Schlichter Seitentitel + Kategorie-Reiter + optionaler Untertitel.</summary>
    public static StackPanel Header(string title, string glyph, View[] views, string current, out TextBlock sub, string subText = "") {
        // The bottom margin is shared by every detail page that uses this header, so changing it
        // shifts all of them.
        var col = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) }; // Abstand unter Titel/Reiter in den Detailseiten (teilt alle)
        col.Children.Add(Icons.Titled(glyph, new() { Text = title, Style = (Style)System.Windows.Application.Current.FindResource("PageTitle") }));
        // Compact mode keeps the tab strip lower than a full section bar, so pages built here
        // match the height of the others.
        var sw = new SectionNav { Compact = true, Margin = new System.Windows.Thickness(0, 4, 0, 4) }; // kompakt: der Kategorie-Reiter braucht nicht die volle Sektionsleisten-Höhe (sonst sind die Ihr-System-Seiten ein paar px höher als die anderen)
        sw.Group(null);
        foreach (var v in views) sw.Add(v.Key, v.Title, v.Glyph, v.Description);
        // Selecting without notification marks the current tab without raising Selected, so
        // building the header does not navigate.
        sw.Select(current, false);
        // A click on the already open tab is ignored, so it never triggers a reload through
        // Nav.Go.
        sw.Selected += k => { if (k != current) Nav.Go(k); };
        col.Children.Add(sw);
        // Untertitel: bei leerem Text ganz weg.
        sub = new() { Text = subText, Style = (Style)System.Windows.Application.Current.FindResource("Muted"), TextWrapping = System.Windows.TextWrapping.Wrap };
        // Callers may set the subtitle text later through the out parameter, but then they must
        // also make it visible.
        if (string.IsNullOrEmpty(subText)) sub.Visibility = System.Windows.Visibility.Collapsed;
        col.Children.Add(sub);
        return col;
    }

    // Brotkrümel/Seitentitel in versaler Schrift, gedämpft.
    public static TextBlock Crumb(string pageTitle) => new() {
        Text = Lang.D(pageTitle).ToUpperInvariant(), FontSize = 10.5,
        FontWeight = System.Windows.FontWeights.SemiBold, Opacity = 0.55,
        Margin = new System.Windows.Thickness(2, 0, 0, 2),
    };

    /// <summary>
    /// Key is the navigation target passed to Nav.Go and must equal a page key.
    /// </summary>
    public sealed record View(string Key, string Title, string Glyph, string Description);
}
