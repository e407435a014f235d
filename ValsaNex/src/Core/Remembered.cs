using System.Text.Json.Nodes;
using System.Windows;

namespace ValsaNex.Core;

/// <summary>
/// Im Assistenten gemerkte Auswahl je Konsole, zum Vorbesetzen beim nächsten Mal.
/// </summary>
public static class Remembered
{
    private static string Norm(string url)
    {
        string n = (url ?? "").Trim().TrimEnd('/').ToLowerInvariant();
        if (n.Length > 0 && !n.Contains("://")) n = "https://" + n;
        return n;
    }

    /// <summary>Der gespeicherte Eintrag zu einer Konsole, sonst null.</summary>
    private static JsonNode ConsoleOf(JsonNode info, string url)
    {
        string uWort = Norm(url);
        // Returns the first matching console when several stored URLs normalise the same.
        return J.A(info?["settings"], "consoles").FirstOrDefault(c => Norm(J.S(c, "url")) == uWort);
    }

    /// <summary>Die im Assistenten gemerkten Standorte einer Konsole.</summary>
    public static HashSet<string> UniFiLocal(JsonNode info, string url)
        => new(J.Strings(ConsoleOf(info, url), "sites"), StringComparer.OrdinalIgnoreCase);

    /// <summary>Die im Assistenten gemerkten Cloud-Standorte.</summary>
    public static HashSet<string> UniFiCloud(JsonNode info)
        => new(J.Strings(info?["cloud"], "sites"), StringComparer.OrdinalIgnoreCase);

    /// <summary>Die im Assistenten gemerkten SCC-Domänen einer Konsole.</summary>
    public static HashSet<string> SccDomains(JsonNode info, string url)
        => new(J.Strings(ConsoleOf(info, url), "domains"), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Appends the "still present" hint only when some remembered entries are gone; returns empty
    /// when nothing was remembered.
    /// </summary>
    public static string Note(int remembered, int matched)
        => remembered <= 0 ? ""
            : matched != remembered
                ? Lang.F(" · zuletzt gewählt: {0} (von {1} gemerkten noch vorhanden)", matched, remembered)
                : Lang.F(" · zuletzt gewählt: {0}", matched);
}
