namespace ValsaNex.Core.Search;

/// <summary>Ein Suchtreffer, fertig formuliert. Die Gruppe macht die UI — der Kern kennt keine Ansichten.</summary>
public sealed class SearchEntry
{
    /// <summary>
    /// Shared default so entries without fields allocate nothing; it is case-sensitive, unlike
    /// dictionaries from ParseFields, and must never be written to.
    /// </summary>
    static readonly Dictionary<string, string> Empty = new();

    public string Group = "";
    public string Title = "";
    public string Sub = "";
    public string Nav = "";
    public Dictionary<string, string> Fields = Empty;
    public int Rank = 9;
    public string? Glyph;       // z.B. ein OS-Glyph; null → die Icons der Gruppe

    /// <summary>Aktion zum Navigieren.</summary>
    public Action? Run;

    internal string NTitle = "";
    internal string NAll = "";

    public string Field(string key) => Fields.TryGetValue(key, out var v) ? v : "";

    /// <summary>Trefferfelder einmalig vorbereiten. Pro Tipp wird dann nur noch verglichen.</summary>
    public SearchEntry Prepare()
    {
        // Must run after Title, Sub and Fields are final; QTerm and QField "text" read only
        // NTitle/NAll, so later edits stay unsearchable until Prepare runs again.
        NTitle = SearchText.Norm(Title);
        var sb = new System.Text.StringBuilder(NTitle.Length + 64);
        sb.Append(NTitle).Append(' ').Append(SearchText.Norm(Sub));
        // Values are joined with spaces, so a term spanning two fields, e.g. "a b" across "a" and
        // "b", still matches NAll.
        foreach (var v in Fields.Values) sb.Append(' ').Append(SearchText.Norm(v));
        NAll = sb.ToString();
        return this;
    }

    public static Dictionary<string, string> ParseFields(string? f)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(f)) return d;
        // Fields are separated by the unit separator U+001F and split at the first '=', so values
        // may contain '='; "=x" (empty key) and parts without '=' are dropped, and a repeated key
        // keeps its last value.
        foreach (var part in f.Split('\u001F'))
        {
            int q = part.IndexOf('=');
            if (q > 0) d[part[..q]] = part[(q + 1)..];
        }
        return d;
    }
}
