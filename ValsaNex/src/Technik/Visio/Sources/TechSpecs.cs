using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValsaNex.Technik.Visio.Sources;

/// <summary>techspecs.ui.com: UniFi-Produktseiten mit Bildergalerie (Next.js-Daten der Seite).</summary>
public static class TechSpecs
{
    /// <summary>Seitenwurzel; im Testmodus ein lokaler Server.</summary>
    public static string Base => Environment.GetEnvironmentVariable("VALSANEX_DEVIMG_TECHSPECS_BASE") ?? "https://techspecs.ui.com/unifi/";

    /// <summary>Produktseite zum Slug, die Rubrik folgt dem Präfix.</summary>
    public static string PageUrl(string slug) => Base + (Regex.IsMatch(slug, "^(udm|udr|ucg|uxg|efg|ux)") ? "cloud-gateways"
        : Regex.IsMatch(slug, "^(u6|u7|uap)") ? "wifi" : "switching") + "/" + slug;

    /// <summary>Bild-URLs der Galerie in Seitenreihenfolge (absolut aufgelöst).</summary>
    public static List<string> Gallery(string html, string pageUrl)
    {
        var m = Regex.Match(html, @"<script id=""__NEXT_DATA__""[^>]*>(.*?)</script>", RegexOptions.Singleline);
        if (!m.Success) return [];
        var items = JsonNode.Parse(m.Groups[1].Value)?["props"]?["pageProps"]?["product"]?["gallery"]?["items"] as JsonArray;
        return (items ?? []).Select(i => i?["data"]?["url"]?.GetValue<string>()).OfType<string>()
            .Select(u => new Uri(new Uri(pageUrl), u).ToString()).ToList();
    }
}
