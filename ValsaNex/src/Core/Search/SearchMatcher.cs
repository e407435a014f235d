/*
 * Scores search entries against a query and builds either grouped suggestion lists or one flat
 * ranked list. Suggest and All both parse the query, normalize the terms and join them with spaces
 * into nq. Both skip entries a filter rejects, then call Score, and a score of zero or less drops
 * the entry. Suggest adds group weight and a recent-use bonus and keeps each group's items sorted
 * through Insert. All keeps every hit and sorts them once at the end.
 */
namespace ValsaNex.Core.Search;

public sealed class SuggestGroup
{
    public SearchGroups.Info Info;
    public int Total;                                   // mehr als gezeigt -> "+x weitere"
    public int Best;                                    // höchster Treffer (Gruppenordnung)
    public List<(SearchEntry E, int Score)> Items = new();
}

/// <summary>Such-Bewertung für die Vorschlagliste.</summary>
public static class SearchMatcher
{
    /// <summary>0 = kein Treffer. requireAll (Suche ohne Filter): alle Terme Pflicht (UND).
    /// Mit Filter entscheidet der Filter; Terme heben nur die Bewertung.</summary>
    public static int Score(SearchEntry e, string nq, string[] words, bool oneChar, bool requireAll = true)
    {
        if (requireAll)
        {
            // Without a filter every term must occur in NAll; with no terms the loop passes and
            // the next check handles it.
            foreach (var w in words) if (!e.NAll.Contains(w, StringComparison.Ordinal)) return 0;
        }
        else if (!words.Any(w => e.NAll.Contains(w, StringComparison.Ordinal)))
            return 100 - Math.Min(60, e.NTitle.Length / 3);
        // This case and the no-term-matched case under a filter both score 100 minus a third of
        // the title length, capped at 60. For example, a 30-character title gives 90.
        if (words.Length == 0)                              // nur Filter (z.B. nur Status:)
            return 100 - Math.Min(60, e.NTitle.Length / 3);

        var t = e.NTitle;
        int sc;
        // Tiers are tried in order: exact title, prefix, word start, substring, then all words in
        // the title (380 if each begins a word, else 300), some word (220), or a match only
        // outside the title (150).
        if (t == nq) sc = 1000;
        else if (t.StartsWith(nq, StringComparison.Ordinal)) sc = 800;
        else if (SearchText.WordStart(t, nq) >= 0) sc = 600;
        else if (t.Contains(nq, StringComparison.Ordinal)) sc = 420;
        else if (words.All(w => t.Contains(w, StringComparison.Ordinal)))
            sc = words.All(w => SearchText.WordStart(t, w) >= 0) ? 380 : 300;
        else if (words.Any(w => t.Contains(w, StringComparison.Ordinal))) sc = 220;
        else sc = 150;                                      // nur Meta/Body: hinter Titeltreffern
        // This is checked before the length penalty, so a one-letter query keeps only scores of
        // 600 and up.
        if (oneChar && sc < 600) return 0;                  // 1 Buchstabe: nichts bis Titel "beginnt mit"
        sc -= Math.Min(60, t.Length / 3);                   // kürzerer Titel -> präziser
        // Example: a 24-character title starting with the query scores 800 - 8 = 792. Max(1) keeps
        // a real hit above the 0 that means no match.
        return Math.Max(1, sc);
    }

    /// <summary>Vorschlagliste gruppiert, höchstens perGroup je Gruppe, Gruppen nach bestem
    /// Treffer und Gewicht geordnet. Zuletzt genutzte Einträge +1000; bei gleicher Bewertung
    /// entscheiden Rang, dann Titel.</summary>
    public static List<SuggestGroup> Suggest(IReadOnlyList<SearchEntry> entries, string query,
        ISet<string> recent, int perGroup, CancellationToken ct = default)
    {
        var q = SearchQuery.Parse(query);
        var words = q.Terms.Select(SearchText.Norm).Where(w => w.Length > 0).Distinct().ToArray();
        var nq = string.Join(' ', words);
        // nq holds the joined normalized terms, so a single letter means exactly one one-character
        // term.
        bool oneChar = !q.HasFilter && nq.Length == 1;      // Ein-Buchstaben-Eingabe: sonst findet praktisch jede Seite "e" im Text
        var groups = new Dictionary<string, SuggestGroup>();
        for (int i = 0; i < entries.Count; i++)
        {
            // Checks for cancellation every 4096 entries, starting with the first one.
            if ((i & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            var e = entries[i];
            if (q.HasFilter && !q.Root.Eval(e)) continue;   // Datensatz-Modus: Filter entscheiden
            int sc = Score(e, nq, words, oneChar, requireAll: !q.HasFilter);
            if (sc <= 0) continue;
            var g = SearchGroups.Get(e.Group);
            // The bonuses are added after Score, so Insert and the group order see them; a null
            // recent skips the 1000.
            sc += g.Weight + (recent != null && e.Nav != null && recent.Contains(e.Nav) ? 1000 : 0);
            if (!groups.TryGetValue(e.Group, out var sg)) groups[e.Group] = sg = new SuggestGroup { Info = g };
            // Total counts every hit, including the ones Insert leaves out.
            sg.Total++;
            Insert(sg, e, sc, perGroup);
        }
        // Insert keeps Items sorted by descending score, so the first item is the best one.
        foreach (var g in groups.Values) g.Best = g.Items.Count > 0 ? g.Items[0].Score : 0;
        return groups.Values.OrderByDescending(g => g.Best).ThenByDescending(g => g.Info.Weight).ToList();
    }

    /// <summary>
    /// Keeps at most max items, ordered by score, then lower Rank, then ordinal Title. An item with
    /// the same Title and Group is replaced only by a higher score.
    /// </summary>
    static void Insert(SuggestGroup g, SearchEntry e, int sc, int max)
    {
        var l = g.Items;
        for (int i = 0; i < l.Count; i++)
            if (l[i].E.Title == e.Title && l[i].E.Group == e.Group)
            {
                if (sc > l[i].Score) l.RemoveAt(i);
                else return;
                break;
            }
        // When the list is full, a score that only ties the last item is not inserted.
        if (l.Count >= max && sc <= l[^1].Score) return;
        int p = l.FindIndex(x => x.Score < sc || (x.Score == sc && (x.E.Rank > e.Rank
            || (x.E.Rank == e.Rank && string.CompareOrdinal(x.E.Title, e.Title) > 0))));
        if (p < 0) p = l.Count;
        l.Insert(p, (e, sc));
        if (l.Count > max) l.RemoveAt(l.Count - 1);
    }

    /// <summary>Alle Treffer, nach Bewertung, Rang und Titel sortiert.</summary>
    public static List<SearchEntry> All(IReadOnlyList<SearchEntry> entries, string query, int max,
        out int total, CancellationToken ct = default)
    {
        var q = SearchQuery.Parse(query);
        var words = q.Terms.Select(SearchText.Norm).Where(w => w.Length > 0).Distinct().ToArray();
        var nq = string.Join(' ', words);
        var hits = new List<(SearchEntry E, int Score)>();
        total = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            if ((i & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            var e = entries[i];
            if (q.HasFilter && !q.Root.Eval(e)) continue;
            // Passes oneChar as false, so single-letter queries keep all tiers here.
            int sc = Score(e, nq, words, false, requireAll: !q.HasFilter);
            if (sc <= 0) continue;
            total++;
            hits.Add((e, sc));
        }
        // The title tie-break here uses the current culture ignoring case, unlike the ordinal
        // order in Insert.
        return hits.OrderByDescending(h => h.Score).ThenBy(h => h.E.Rank)
            .ThenBy(h => h.E.Title, StringComparer.CurrentCultureIgnoreCase).Take(max).Select(h => h.E).ToList();
    }
}
