/*
 * Turns the text typed into the search box into a QNode tree in two passes. Lex splits it into
 * word, parenthesis, AND, OR and NOT tokens, and a recursive descent from ParseOr through ParseAnd
 * to ParseUnary builds the tree, with AND binding tighter than OR, so a b | c means (a AND b) OR
 * c. Word decides for each token whether it becomes a text term, a field comparison or a type
 * filter, using the SearchGroups tables and the replaceable KnownField check. Parse tolerates
 * stray or missing parentheses, falls back to one literal term when an exception is caught, and
 * then collects highlight terms and the filter flag from the finished tree.
 */
using System.Text.RegularExpressions;

namespace ValsaNex.Core.Search;

/// <summary>Suchanfrage-Sprache, Google-Stil (Datensatz-Filterung; Term-Modus unberührt).
/// Terme, "Name mit Leerzeichen", OR (|/ODER), UND (&amp;/LEERZEICHEN/UND), NOT
/// (-/!/NICHT), Gruppen ( ), Feld:wert mit : = &lt; &gt; &lt;= &gt;= ~ . "" = Phrase.
/// typ:-Werte = beide Sprachen + Synonyme (SearchGroups). Nur bekannte Felder
/// werden zu Filtern; Tippfehler wie "name:..." bleiben Textterme.</summary>
public static class SearchQuery
{
    public sealed class Result
    {
        public QNode Root;
        public bool HasFilter;
        public List<string> Terms = new(); // Freitext (normalisiert), für Rang-Suche
        public string Error = "";
    }

    enum T { Word, LParen, RParen, Or, And, Not }
    sealed record Tok(T Kind, string Text, bool Quoted, bool Neg);

    /// <summary>
    /// Two-character operators come first in the alternation, so vlan&gt;=120 splits as vlan,
    /// &gt;=, 120 and not as vlan, &gt;, =120; Singleline lets a quoted value span lines.
    /// </summary>
    static readonly Regex FieldRx = new(
        @"^([A-Za-zÄÖÜäöüß_][\wÄÖÜäöüß\-]*)(<=|>=|!=|:|<|>|=|~)(.*)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Checked against canonical field names while parsing; the default accepts every name, so only
    /// a stricter predicate makes unknown fields like name: stay text.
    /// </summary>
    public static Func<string, bool> KnownField = _ => true;

    public static Result Parse(string q)
    {
        var r = new Result();
        try
        {
            var t = Lex(q ?? "");
            int p = 0;
            r.Root = ParseOr(t, ref p) ?? new QAnd();
            // ParseOr stops at a ')' it did not open; the loop skips that token and ANDs whatever
            // follows, so a ) b still means a AND b.
            while (p < t.Count)
            {
                var x = ParseOr(t, ref p);
                if (x != null) r.Root = new QAnd { Xs = { r.Root, x } };
                else p++; // defensiv: nie endlos
            }
        }
        catch (Exception ex) { r.Error = ex.Message; r.Root = new QTerm(q ?? ""); }
        r.Root.Terms(r.Terms, false);
        r.HasFilter = r.Root.HasFieldFilter;
        return r;
    }

    static List<Tok> Lex(string s)
    {
        var t = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '(') { t.Add(new Tok(T.LParen, "(", false, false)); i++; continue; }
            if (c == ')') { t.Add(new Tok(T.RParen, ")", false, false)); i++; continue; }
            if (c == '|') { t.Add(new Tok(T.Or, "|", false, false)); i++; if (i < s.Length && s[i] == '|') i++; continue; }
            if (c == '&') { t.Add(new Tok(T.And, "&", false, false)); i++; if (i < s.Length && s[i] == '&') i++; continue; }
            // Minus/Ausrufezeichen am Wortanfang (nach Leerzeichen/(, direkt vor
            // Zeichen) = NOT. Direkt vor '(' wird daraus ein eigenes NOT-Token.
            bool neg = false;
            // A sign negates only at a word start: -alt and (!alt negate, a-b stays one word, and
            // '- x' keeps '-' as a word because whitespace follows.
            if ((c == '-' || c == '!') && i + 1 < s.Length && !char.IsWhiteSpace(s[i + 1])
                && (i == 0 || char.IsWhiteSpace(s[i - 1]) || s[i - 1] == '('))
                if (s[i + 1] == '(') { t.Add(new Tok(T.Not, "-", false, false)); i++; continue; }
                else { neg = true; i++; }
            var b = new System.Text.StringBuilder();
            bool quoted = false;
            while (i < s.Length && !char.IsWhiteSpace(s[i])
                   && s[i] != ')' && !(s[i] == '(' && b.Length == 0))
            {
                if (s[i] == '"')
                {
                    quoted = true; i++;
                    while (i < s.Length && s[i] != '"') b.Append(s[i++]);
                    if (i < s.Length) i++;
                    continue;
                }
                // Wertegruppe (..) direkt nach einem Operator : oder =
                if (s[i] == '(' && b.Length > 0 && (b[^1] == ':' || b[^1] == '='))
                {
                    // Copies through the matching ')' with spaces kept, so typ:(server | user)
                    // stays one word for Word to split; an unbalanced group runs to the end of the
                    // input.
                    int d = 0;
                    while (i < s.Length)
                    {
                        if (s[i] == '(') d++; if (s[i] == ')') d--;
                        b.Append(s[i++]);
                        if (d == 0) break;
                    }
                    continue;
                }
                b.Append(s[i++]);
            }
            var w = b.ToString();
            // Keywords count only in exact uppercase and unquoted, so or and "OR" are searched as
            // text.
            if (!quoted && !neg)
            {
                if (w.Equals("OR", StringComparison.Ordinal) || w.Equals("ODER", StringComparison.Ordinal))
                { t.Add(new Tok(T.Or, w, false, false)); continue; }
                if (w.Equals("AND", StringComparison.Ordinal) || w.Equals("UND", StringComparison.Ordinal))
                { t.Add(new Tok(T.And, w, false, false)); continue; }
                if (w.Equals("NOT", StringComparison.Ordinal) || w.Equals("NICHT", StringComparison.Ordinal))
                { t.Add(new Tok(T.Not, w, false, false)); continue; }
            }
            // An empty quoted pair still yields a word, which becomes an empty term matching
            // everything; an empty unquoted word, as from a sign right before ')', is dropped.
            if (w.Length > 0 | quoted) t.Add(new Tok(T.Word, w, quoted, neg));
        }
        return t;
    }

    static QNode ParseOr(List<Tok> t, ref int p)
    {
        var a = ParseAnd(t, ref p);
        if (a == null) return null;
        var o = new QOr { Xs = { a } };
        while (p < t.Count && t[p].Kind == T.Or)
        {
            p++;
            var b = ParseAnd(t, ref p);
            if (b != null) o.Xs.Add(b);
        }
        return o.Xs.Count == 1 ? a : o;
    }

    static QNode ParseAnd(List<Tok> t, ref int p)
    {
        var a = new QAnd();
        while (p < t.Count && t[p].Kind is not (T.Or or T.RParen))
        {
            if (t[p].Kind == T.And) { p++; continue; }
            var x = ParseUnary(t, ref p);
            if (x != null) a.Xs.Add(x);
        }
        if (a.Xs.Count == 0) return null;
        return a.Xs.Count == 1 ? a.Xs[0] : a;
    }

    static QNode ParseUnary(List<Tok> t, ref int p)
    {
        if (t[p].Kind == T.Not) { p++; if (p < t.Count) { var x = ParseUnary(t, ref p); if (x != null) return new QNot(x); } return null; }
        if (t[p].Kind == T.LParen)
        {
            p++;
            var x = ParseOr(t, ref p);
            if (p < t.Count && t[p].Kind == T.RParen) p++;
            return x;
        }
        var tok = t[p++];
        var term = Word(tok.Text, tok.Quoted);
        return tok.Neg ? new QNot(term) : term;
    }

    static QNode Word(string w, bool quoted)
    {
        // A quoted phrase stays text unless it holds ':' or a comparison character, so
        // status:="Neu", merged by the lexer, still becomes a field.
        if (quoted && !w.Contains(':') && !Regex.IsMatch(w, "[<>=~]"))
            return new QTerm(w);
        var m = FieldRx.Match(w);
        if (!m.Success) return new QTerm(w);
        var key = m.Groups[1].Value;
        var op = m.Groups[2].Value;
        var val = m.Groups[3].Value;
        var fld = SearchGroups.FieldAlias.TryGetValue(key, out var f) ? f : key.ToLowerInvariant();
        if (fld == "typ" && (op == ":" || op == "="))
        {   // typ:a,b,c bzw. typ:(a|b) (ODER)
            var kinds = new List<string>(); string bad = null;
            // Examples: typ:server,user and typ:(server | user) both give groups sys and user; a
            // part that is neither an alias nor a group key, like typ:linux, is matched as text
            // against the entry's typ field, and the last such part wins.
            foreach (var part in val.Trim('(', ')').Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part is "OR" or "ODER") continue;
                // The raw lookup is needed because Norm maps both uebersicht and übersicht to
                // ubersicht, which is not a key; plain group keys are compared case-sensitively.
                if (SearchGroups.TypeAlias.TryGetValue(SearchText.Norm(part), out var ks)
                    || SearchGroups.TypeAlias.TryGetValue(part, out ks)) kinds.AddRange(ks);
                else if (SearchGroups.All.Any(g => g.Key == part)) kinds.Add(part);
                else bad = part;
            }
            return new QType(kinds, bad, null);
        }
        // The raw key, not its alias, decides this branch, and only with ':'; server=x falls
        // through to an ordinary field.
        if (SearchGroups.TypeFields.Contains(key) && op == ":" && SearchGroups.TypeAlias.TryGetValue(key, out var kindList))
        {
            QNode sub = null;
            var v = val.Trim();
            if (v.Length > 0)
            {
                // Example: server:os:linux gives group sys with the field filter os:linux inside,
                // server:web01 gives sys with the term web01, and server: alone keeps the whole
                // group.
                var sm = FieldRx.Match(v);
                if (sm.Success && KnownField(SearchGroups.FieldAlias.TryGetValue(sm.Groups[1].Value, out var sf)
                    ? sf : sm.Groups[1].Value.ToLowerInvariant()))
                    sub = Word(v, false);
                else if (kindList.Contains("finding") || kindList.Contains("plan"))
                {   // Kurzform: Schweregrad oder Zustand ohne Feldnamen
                    var nv = SearchText.Norm(v);
                    if (nv is "kritisch" or "hoch" or "mittel" or "info") sub = new QField("schweregrad", ":", v);
                    else if (nv is "aktiv" or "behoben" or "neu" or "erledigt" or "offen") sub = new QField("zustand", ":", v);
                    else sub = new QTerm(v);
                }
                else sub = new QTerm(v);
            }
            return new QType(kindList, null, sub);
        }
        if (!KnownField(fld)) return new QTerm(w);
        return new QField(fld, op, val);
    }
}
