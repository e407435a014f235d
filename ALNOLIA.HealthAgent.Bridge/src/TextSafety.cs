using System.Globalization;
using System.Text;

namespace ALNOLIA.HealthAgent;

public static class TextSafety
{
    /// <summary>Macht unsichtbare Zeichen sichtbar (Steuer- und Formatzeichen wie Bidi-Umschaltungen oder Nullbreite),
    /// damit ein Skript so geprüft wird, wie es ausgeführt würde. <paramref name="hidden"/> zählt die ersetzten Zeichen.</summary>
    public static string Reveal(string text, out int hidden)
    {
        var sb = new StringBuilder(text.Length);
        hidden = 0;
        foreach (var c in text)
        {
            // Tab and line breaks are visible as layout; everything else that draws nothing is shown as its code point.
            if (c is '\t' or '\r' or '\n' || CharUnicodeInfo.GetUnicodeCategory(c) is not (UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)) { sb.Append(c); continue; }
            sb.Append($"⟦U+{(int)c:X4}⟧");
            hidden++;
        }
        return sb.ToString();
    }
}
