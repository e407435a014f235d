using System.Text.Json.Nodes;

namespace ValsaNex.Core;

/// <summary>
/// Welche gespeicherte Beschreibung beim Start geöffnet wird, passend zur Domäne des aktiven Profils.
/// </summary>
public static class ScanPick
{
    /// <summary>
    /// Die beim Start zu öffnende Beschreibung: ohne gemischte; bei gebundener Domäne die passende,
    /// sonst eine ohne Domäne. Null, wenn das Profil beim Start nichts laden soll.</summary>
    public static JsonNode Startup(JsonNode hello, bool ignoreSetting = false)
    {
        ProfileInfo p = Profiles.Active;
        // ignoreSetting allows opening a scan even for profiles set to load nothing at start.
        if (!ignoreSetting && p != null && p.StartLoad == "none") return null;
        string dom = p?.Domain ?? "";
        // Scans tagged "gemischt" are never chosen at start.
        List<JsonNode> shown = J.A(hello, "scans").Where(s => J.S(s, "tag", "") != "gemischt").ToList();
        // With no domain bound, the first scan is taken whatever its domain.
        if (dom.Length == 0) return shown.FirstOrDefault();
        // Prefers a matching domain and falls back to a scan with no domain; returns null if only
        // foreign scans exist.
        return shown.FirstOrDefault(s => Profiles.DomainMatches(dom, J.S(s, "domain", "")))
            ?? shown.FirstOrDefault(s => J.S(s, "domain", "").Length == 0);
    }

    public static string StartupPath(JsonNode hello, bool ignoreSetting = false) => J.S(Startup(hello, ignoreSetting), "path");

    /// <summary>Beschreibungen fremder Domänen, nach Domäne gruppiert.</summary>
    public static Dictionary<string, List<JsonNode>> ForeignByDomain(JsonNode hello)
    {
        Dictionary<string, List<JsonNode>> m = new(StringComparer.OrdinalIgnoreCase);
        string dom = Profiles.Active?.Domain ?? "";
        // An unbound profile has no foreign domains, so the result is empty.
        if (dom.Length == 0) return m;
        foreach (JsonNode s in J.A(hello, "scans"))
        {
            string sd = J.S(s, "domain", "");
            // Scans without a domain or with a matching one are skipped; keys ignore case, so "AD"
            // and "ad" share one group.
            if (sd.Length == 0 || Profiles.DomainMatches(dom, sd)) continue;
            if (!m.TryGetValue(sd, out List<JsonNode> l)) m[sd] = l = new List<JsonNode>();
            l.Add(s);
        }
        return m;
    }
}
