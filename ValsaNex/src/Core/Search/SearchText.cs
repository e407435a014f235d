using System.Globalization;
using System.Text;

namespace ValsaNex.Core.Search;

/// <summary>
/// Normalisieren und Vergleichen. Das AD zeigt "Buero" — der Admin tippt "Büro". Ohne Normalisieren
/// findet "buero" den Benutzer nicht.
/// Zwei Spuren: Norm (Kleinschreibung + Diakritika weg + ae/oe/ue → a/o/u) für den Vergleich,
/// die de-CH-CompareInfo (IgnoreCase|IgnoreNonSpace) für die Hervorhebung im Originaltext.
/// </summary>
public static class SearchText
{
    /// <summary>
    /// de-CH culture is used only for highlighting in the original text; matching relies on Norm.
    /// </summary>
    static readonly CompareInfo Ci = CultureInfo.GetCultureInfo("de-CH").CompareInfo; // "ss≡ß", "ä≡a"

    /// <summary>ä→a ö→o ü→u ß→ss, Tabs/Zeilen → Leerzeichen, Bindestrich bleibt.</summary>
    public static string Norm(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 4);
        foreach (char raw in s)
        {
            // Lowercasing first lets the switch cover only lowercase forms; 'À' becomes 'à' and
            // then 'a'.
            char c = char.ToLowerInvariant(raw);
            switch (c)
            {
                case 'à': case 'á': case 'â': case 'ã': case 'ä': case 'å': sb.Append('a'); break;
                case 'ò': case 'ó': case 'ô': case 'õ': case 'ö': case 'ø': sb.Append('o'); break;
                case 'ù': case 'ú': case 'û': case 'ü': sb.Append('u'); break;
                case 'è': case 'é': case 'ê': case 'ë': sb.Append('e'); break;
                case 'ì': case 'í': case 'î': case 'ï': sb.Append('i'); break;
                case 'ç': sb.Append('c'); break;
                case 'ñ': sb.Append('n'); break;
                case 'ß': sb.Append("ss"); break;
                case '\t': case '\r': case '\n': sb.Append(' '); break;
                default: sb.Append(c); break;
            }
        }
        // ae/oe/ue → a/o/u, damit "Buero" und "Büro" gleich normalisieren.
        return sb.Replace("ae", "a").Replace("oe", "o").Replace("ue", "u").ToString();
    }

    /// <summary>Hervorhebungs-Spannen [Start,Laenge) ueber den Originaltext.</summary>
    public static List<(int S, int L)> Highlights(string? text, IEnumerable<string> terms)
    {
        var list = new List<(int S, int L)>();
        if (string.IsNullOrEmpty(text)) return list;
        foreach (var t in terms)
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            // Undoes Norm's digraph folding so "buero" can also highlight "Büro"; a plain "ss" is
            // also tried as "ß".
            var cand = new[] { t, t.Replace("ae", "ä").Replace("oe", "ö").Replace("ue", "ü").Replace("ss", "ß") };
            foreach (var pat in cand.Distinct())
            {
                int len;
                int s = Ci.IndexOf(text.AsSpan(), pat.AsSpan(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace, out len);
                // Only the first hit of each term is highlighted; the first candidate that matches
                // wins.
                if (s >= 0 && len > 0) { list.Add((s, len)); break; }
            }
        }
        list.Sort((a, b) => a.S.CompareTo(b.S));
        var merged = new List<(int S, int L)>();
        foreach (var h in list)
            if (merged.Count > 0 && h.S <= merged[^1].S + merged[^1].L)
            { var p = merged[^1]; merged[^1] = (p.S, Math.Max(p.L, h.S + h.L - p.S)); }
            else merged.Add(h);
        return merged;
    }

    public static bool IsWordChar(char c) => char.IsLetterOrDigit(c);

    /// <summary>Start des ersten Vorkommens, das vorn an einem Wortanfang sitzt (fuer das Snippet-Fenster).</summary>
    public static int WordStart(string s, string t)
    {
        // Returns -1 if no occurrence starts at a word boundary; start 0 always counts as a
        // boundary.
        int i = s.IndexOf(t, StringComparison.Ordinal);
        while (i > 0 && IsWordChar(s[i - 1])) i = s.IndexOf(t, i + 1, StringComparison.Ordinal);
        return i;
    }
}
