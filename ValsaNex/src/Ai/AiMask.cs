using System.Text.RegularExpressions;

namespace ValsaNex.Ai;

/// <summary>Verbirgt Geheimnisse (API-Schlüssel, Kennwörter, Token, private Schlüssel) in Texten, die an
/// einen KI-Anbieter gehen oder angezeigt werden.</summary>
public static class AiMask
{
    public const string Masked = "«maskiert»";

    // The name must end in the secret word, so "passwordLastSet" or "prompt_tokens" stay readable.
    // Key/value pairs keep their name and quoting, so the JSON around a masked value stays valid.
    static readonly Regex Pair = new(
        @"(?<k>""?[\w-]*(?:password|passwort|kennwort|passwd|pwd|secret|token|api[_-]?key|community|psk)""?\s*[:=]\s*)(?<v>""(?:[^""\\]|\\.)*""|[^\s,;&""}]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    static readonly Regex Bare = new(
        @"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----" +   // PEM
        @"|\bsk-[A-Za-z0-9_\-]{16,}" +                                                  // Anthropic/OpenAI keys
        @"|\beyJ[\w-]{8,}\.[\w-]{8,}\.[\w-]*" +                                         // JWT
        @"|(?<=\bBearer\s+)[\w\-.~+/]{8,}=*" +                                          // Bearer token
        @"|(?<=\b(?:Basic)\s+)[A-Za-z0-9+/]{8,}=*",
        RegexOptions.CultureInvariant);

    public static string Text(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        s = Bare.Replace(s, Masked);
        // A quoted value stays quoted; a value already masked is left as it is.
        return Pair.Replace(s, m => m.Groups["v"].Value.Contains(Masked) ? m.Value
            : m.Groups["k"].Value + (m.Groups["v"].Value.StartsWith('"') ? "\"" + Masked + "\"" : Masked));
    }
}
