using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace ValsaNex.Core;

/// <summary>
/// Minimal localisation layer. Sources carry German strings with {0} placeholders;
/// when the UI language is English every string is routed through a source→English
/// dictionary. Missing entries fall back to the original German, so the application
/// never shows broken text.
/// </summary>
public static partial class Lang
{
    private static volatile string _code = "de";
    private static readonly object _sync = new();
    /// <summary>
    /// Placeholder-shape / source collisions detected while loading the dictionary.
    /// </summary>
    public static readonly List<string> Conflicts = new();
    private static readonly object _cacheSync = new();

    /// <summary>
    /// \G anchors the match at the start index passed to Match, not at the string start.
    /// </summary>
    private static readonly Regex _enum = new(@"\G\d{1,3}[.)]\s+", RegexOptions.CultureInvariant);
    private static readonly char[] _trimEnd = { ' ', '\t', '.', ':', '…', '!', '?', ';', ',' };
    private static readonly string[] _fragStarts = { " (", " · ", " – ", ", ", "; ", " | ", ": " };
    private static readonly string[] _seps = { "  |  ", " | ", " · ", ": ", "; ", " – ", " — ", " → ", " -> ", ", ", " / " };
    /// <summary>
    /// Also matches alignment and format forms such as {0,-5} and {0:F0}; group 1 is the index.
    /// </summary>
    private static readonly Regex _ph = new(@"\{(\d+)(?:,-?\d+)?(?::[^{}]*)?\}", RegexOptions.CultureInvariant);

    // ───── whole-string templates ─────
    // Dynamic strings (built here in WPF from per-item data) are mostly hand-built
    // interpolations whose shape is fixed but whose inner data is not. The dictionary
    // keeps plain whole-key lookup for fixed strings; shaped ones also carry a template
    // key with {0}/{1}.../{N} placeholders. On a literal miss the template index is
    // asked: parse the key into literal segments (regex-escaped, never trusted as a
    // pattern), match anchored, translate each capture on its own — which makes MIXED
    // strings work too ("8 Urheber" → "8 authors" happens because the captured part is
    // translated, not because we special-case numbers).

    /// <summary>
    /// Unknown German source strings recorded by <see cref="NoteMissing"/> together with
    /// the text they were shown as, while tracking is switched on.
    /// </summary>
    public static readonly Dictionary<string, string> Missing = new(StringComparer.Ordinal);

    private static string Translate(string s, int depth)
    {
        if (Dict.TryGetValue(s, out var exact)) return exact;
        // Leading decoration and enumeration prefixes such as "1. " or "2) " are set
        // aside, so list items reuse the same standalone translations.
        int lead = 0, tail = s.Length;
        while (lead < tail && IsDecoration(s[lead])) lead++;
        var numbered = _enum.Match(s, lead);
        // \G ties the match to position lead, so "1. " only counts when it directly follows the
        // stripped decoration.
        if (numbered.Success && numbered.Index == lead && numbered.Length < s.Length) lead += numbered.Length;
        // Strip punctuation/suffixes but keep the result: list labels carry a trailing
        // ": " which otherwise breaks dictionary lookup and leaves German in the UI.
        while (tail > lead && Array.IndexOf(_trimEnd, s[tail - 1]) >= 0) tail--;
        if (lead > 0 || tail < s.Length)
        {
            var core = s[lead..tail];
            // A core without letters (only digits or symbols) is not looked up here.
            if (core.Length > 0 && Regex.IsMatch(core, @"[\p{L}]"))
            {
                var wrap = s[lead..];
                // The form with its trailing punctuation is tried first, so a key stored with its
                // colon wins over the bare word. Example: "• Status:" tries "Status:" before
                // "Status".
                if (lead > 0 && Dict.TryGetValue(wrap, out var v0)) return s[..lead] + v0;
                if (Dict.TryGetValue(core, out var v)) return s[..lead] + v + s[tail..];
            }
        }
        // Templates before fragments: a whole-string template claims the string first;
        // only what no template covers decomposes, which is what keeps compound strings
        // ("Name (Hersteller)") working.
        var t0 = MatchTemplate(s, depth);
        if (t0 != null) return t0;
        if (lead > 0 || tail < s.Length)
        {
            var core = s[lead..tail];
            if (core.Length > 0)
            {
                var tc = MatchTemplate(core, depth);
                if (tc != null) return s[..lead] + tc + s[tail..];
            }
        }
        // Recursion limit. Deeper calls get exact and template lookups only, never line, fragment
        // or separator splitting.
        if (depth >= 4) return s;
        // A multi-line block is a sequence of self-contained sentences — translate per
        // line instead of letting the fragment splitter below take one arbitrary first
        // line apart. Applied only when more sentences have a dictionary translation than
        // resist it, so a block that is mostly German stays verbatim rather than half-done.
        if (s.IndexOf('\n') >= 0)
        {
            var lines = s.Split('\n');
            var hits = 0;
            var left = 0;
            for (var i = 0; i < lines.Length; i++)
            {
                var raw = lines[i];
                // A CRLF line keeps its '\r' outside the lookup and gets it back after
                // translation.
                var cr = raw.EndsWith('\r') ? "\r" : "";
                if (cr.Length > 0) raw = raw[..^1];
                var tr = raw.Length > 0 && Regex.IsMatch(raw, @"[\p{L}]") ? Translate(raw, depth + 1) : raw;
                if (tr != raw) hits++;
                else if (LooksGerman(raw)) left++;
                lines[i] = tr + cr;
            }
            // A tie counts as success. One translated line beside one stubborn German line still
            // returns the mixed result.
            if (hits > 0 && hits >= left) return string.Join("\n", lines);
            return s;
        }
        // Compound strings are assembled from translated fragments in WPF. A fragment
        // that has its own dictionary entry or template must terminate the prefix,
        // otherwise a key such as "Kerberos-Namenstabelle geladen, Loopback-Check …"
        // survives untranslated.
        foreach (var marker in _fragStarts)
        {
            if (s.Length > 400) break; // no real compound is this long; costs a scan on bad input only
            // The search starts at 1 so a marker at the very start never yields an empty head.
            var i = s.IndexOf(marker, 1, StringComparison.Ordinal);
            while (i > 0)
            {
                var rest = s[i..];
                var head = s[..i];
                var hit = Dict.TryGetValue(rest, out var found) ? found : MatchTemplate(rest, depth);
                if (hit != null)
                {
                    var th = HasLetter(head) ? Translate(head, depth + 1) : head;
                    // The head is accepted if it translated or does not look German, e.g. a name
                    // or product string before a translated fragment.
                    if (th != head || !LooksGerman(head)) return th + hit;
                }
                i = s.IndexOf(marker, i + 1, StringComparison.Ordinal);
            }
        }
        // Parenthesised remainder: "… (Druckerserver)".
        if (s.Length > 2 && s[0] == '(' && s[^1] == ')' && s.IndexOf('(', 1) < 0)
        {
            var inner = s[1..^1];
            var ti = Translate(inner, depth + 1);
            if (ti != inner) return "(" + ti + ")";
        }
        // Compound "Name (Hersteller)" (device rows in Bericht/Prüfung): translate the
        // head and the bracketed descriptor independently. One that has no dictionary
        // entry (a manufacturer name keeps its original spelling everywhere) stays as-is.
        if (s.EndsWith(')'))
        {
            // The last " (" is used, so "A (B) (C)" splits as head "A (B)" and descriptor "C".
            // open > 0 demands a non-empty head.
            var open = s.LastIndexOf(" (", StringComparison.Ordinal);
            if (open > 0)
            {
                var head = s[..open];
                var inner = s[(open + 2)..^1];
                var th = Translate(head, depth + 1);
                var ti = HasLetter(inner) ? Translate(inner, depth + 1) : inner;
                // A translation only counts when it is one — a manufacturer name or an
                // unmapped product word stays as-is ("(secunet)" in the topology, "Asus
                // P05A", "Network 6"), and both sides bare is no compound at all: dropping
                // the parentheses there would mint a new split marker for nothing.
                var headOk = th != head || !LooksGerman(head);
                var innerOk = ti != inner || !LooksGerman(inner);
                if ((th != head || ti != inner) && headOk && innerOk) return th + " (" + ti + ")";
            }
        }
        foreach (var sep in _seps)
        {
            if (s.IndexOf(sep, StringComparison.Ordinal) < 0) continue;
            // ": " appears inside compound strings ("Bericht: S-Inventory | CMMC-Level")
            // where a translated head would be re-split. Cap it at one split so the
            // remainder stays untouched. Costs nothing for the other separators.
            var parts = sep == ": " ? s.Split(new[] { sep }, 2, StringSplitOptions.None) : s.Split(sep);
            var changed = 0;
            var unknownGerman = 0;
            for (var i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                // Letterless parts (numbers, symbols) count neither as changed nor as unknown
                // German.
                if (p.Length == 0 || !Regex.IsMatch(p, @"[\p{L}]")) continue;
                // Keep the spaces around each part exactly as they were.
                var left = ""; var right = "";
                var a = 0;
                var b = p.Length;
                while (a < b && p[a] == ' ') a++;
                while (b > a && p[b - 1] == ' ') b--;
                left = p[..a];
                right = p[b..];
                var core = p[a..b];
                var tr = Translate(core, depth + 1);
                if (tr != core)
                {
                    changed++;
                    parts[i] = left + tr + right;
                }
                else if (LooksGerman(core))
                {
                    // A sub-part the dictionary did NOT translate. Splitting is only
                    // worthwhile when the translated parts outnumber these, otherwise a
                    // string that is mostly German would come back half translated.
                    unknownGerman++;
                }
            }
            // Separators are tried in array order and the first acceptable split wins. That is why
            // "  |  " is listed before " | ".
            if (changed > 0 && changed >= unknownGerman) return string.Join(sep, parts);
        }
        return s;
    }

    /// <summary>
    /// Characters that carry no meaning when leading a string: anything that is neither
    /// letter nor digit, except opening brackets, quote marks, '$', '\\', '%', '&lt;' and
    /// '#', which are content.
    /// </summary>
    private static bool IsDecoration(char c) =>
        !char.IsLetterOrDigit(c) && c is not ('(' or '"' or '\'' or '„' or '«' or '[' or '$' or '\\' or '%' or '<' or '#');

    public static bool HasLetter(string s)
    {
        foreach (var ch in s)
            if (char.IsLetter(ch)) return true;
        return false;
    }

    private static void BuildTemplates()
    {
        // Double-checked build. _byHead is assigned last because it is the flag read outside the
        // lock; _middle and _byTail must already be set when it becomes non-null.
        if (_byHead != null) return;
        lock (_sync)
        {
            if (_byHead != null) return;
            var byHead = new Dictionary<string, List<Tpl>>(StringComparer.Ordinal);
            var byTail = new Dictionary<string, List<Tpl>>(StringComparer.Ordinal);
            var middle = new List<Tpl>();
            foreach (var kv in Dict)
            {
                var tpl = Parse(kv.Key);
                if (tpl == null) continue;
                // Each template goes into exactly one bucket: keyed by the head's first two
                // characters, else by the tail's last two. Only templates with neither are in
                // _middle, which every lookup scans in full.
                if (tpl.Head.Length >= 2) Add(byHead, tpl.Head[..2], tpl);
                else if (tpl.Tail.Length >= 2) Add(byTail, tpl.Tail[^2..], tpl);
                else middle.Add(tpl);
            }
            // Longest literal text first, so a more specific key is tried before a looser one that
            // matches the same string.
            Comparison<Tpl> bySpecific = (a, b) => b.LitLen.CompareTo(a.LitLen);
            foreach (var l in byHead.Values) l.Sort(bySpecific);
            foreach (var l in byTail.Values) l.Sort(bySpecific);
            middle.Sort(bySpecific);
            _middle = middle;
            _byTail = byTail;
            _byHead = byHead;
        }
    }

    private static void Add(Dictionary<string, List<Tpl>> d, string k, Tpl t)
    {
        if (!d.TryGetValue(k, out var l)) d[k] = l = new List<Tpl>();
        l.Add(t);
    }

    /// <summary>"{N}"/"{N:F0}" placeholders → Regex escape-and-capture, or null when the
    /// key is not a usable template.</summary>
    private static Tpl? Parse(string key)
    {
        if (key.IndexOf('{') < 0) return null;
        var lits = new List<string>();
        var idx = new List<int>();
        var lit = new StringBuilder();
        int i = 0, letters = 0;
        while (i < key.Length)
        {
            var c = key[i];
            // A doubled brace is a literal brace, not a placeholder, and it counts toward the
            // literal text.
            if (c == '{' && i + 1 < key.Length && key[i + 1] == '{') { lit.Append('{'); i += 2; continue; }
            if (c == '}' && i + 1 < key.Length && key[i + 1] == '}') { lit.Append('}'); i += 2; continue; }
            if (c == '{')
            {
                var m = _ph.Match(key, i);
                if (!m.Success || m.Index != i) return null; // stray brace: not a safe template
                lits.Add(lit.ToString()); lit.Clear();
                idx.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                i += m.Length; continue;
            }
            lit.Append(c); i++;
        }
        lits.Add(lit.ToString());
        if (idx.Count == 0) return null;
        // Two placeholders with no literal between them cannot be told apart.
        for (int j = 0; j < lits.Count; j++)
        {
            // An empty first or last literal is allowed: the placeholder then runs to the string's
            // edge, where the ^ and $ anchors still fix it.
            if (j > 0 && j < lits.Count - 1 && lits[j].Length == 0) return null;
            foreach (var ch in lits[j].AsSpan())
                if (char.IsLetter(ch)) letters++;
        }
        // A key matching from almost any string is worse than a miss (it would rewrite
        // unrelated UI text) — demand at least four literal letters.
        if (letters < 4) return null;
        // Example: "{0} Urheber" gives literals "" and " Urheber", the pattern ^(.*?)\ Urheber$
        // and LitLen 8. With an empty head it is filed under its tail's last two characters, "er".
        var rx = new StringBuilder("^");
        int litLen = 0;
        for (int j = 0; j < lits.Count; j++)
        {
            rx.Append(Regex.Escape(lits[j]));
            litLen += lits[j].Length;
            if (j < idx.Count) rx.Append("(.*?)");
        }
        rx.Append('$');
        return new Tpl
        {
            Key = key, Head = lits[0], Tail = lits[^1], LitLen = litLen,
            Idx = idx.ToArray(), Lits = lits.ToArray(),
            // Lazy captures, anchored at both ends of the string.
            Rx = new Regex(rx.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant)
        };
    }

    /// <summary>
    /// Whole-string template lookup. Only keys anchored by their first two or last two
    /// characters — or without such an anchor at all — are candidates. Every captured
    /// part is itself translated first, so a match means "the same sentence as the key,
    /// with these pieces of data in it".
    /// </summary>
    private static string? MatchTemplate(string s, int depth)
    {
        BuildTemplates();
        var hits = new List<Tpl>();
        if (s.Length >= 2 && _byHead!.TryGetValue(s[..2], out var ha)) Collect(ha, s, hits);
        if (s.Length >= 2 && _byTail!.TryGetValue(s[^2..], out var ta)) Collect(ta, s, hits);
        Collect(_middle!, s, hits);
        if (hits.Count == 0) return null;
        // Specificity order: the literally-longest key whose captures all translate wins.
        hits.Sort((a, b) => b.LitLen.CompareTo(a.LitLen));
        int tried = 0;
        foreach (var t in hits)
        {
            // At most 40 candidates get a full regex match per string.
            if (++tried > 40) break; // bounded; pathological inputs fall through (below)
            var m = t.Rx.Match(s);
            // Candidates come from Dict's keys, but the English value is looked up again here and
            // the key is skipped if it is absent.
            if (!m.Success || !Dict.TryGetValue(t.Key, out var en)) continue;
            // Each capture is translated on its own. Verbatim stays verbatim.
            var args = new string[t.Idx.Length == 0 ? 0 : MaxIdx(t.Idx) + 1];
            bool ok = true;
            for (int i = 0; i < t.Idx.Length && ok; i++)
            {
                var cap = m.Groups[i + 1].Value;
                var tr = cap.Length > 0 && Regex.IsMatch(cap, @"[\p{L}]") ? Translate(cap, depth + 1) : cap;
                // An untranslated German phrase in a capture means the template does not fit.
                if (tr == cap && cap.IndexOf(' ') > 0 && LooksGerman(cap)) ok = false;
                // When a key repeats an index, the later capture overwrites the earlier one.
                args[t.Idx[i]] = tr;
            }
            if (ok) return Fill(en, args);
        }
        return null;
    }

    private static int MaxIdx(int[] a) { int m = 0; foreach (var v in a) if (v > m) m = v; return m; }

    private static void Collect(List<Tpl> list, string s, List<Tpl> into)
    {
        foreach (var t in list)
        {
            if (s.Length < t.LitLen) continue;
            // Short keys only apply to strings of comparable length.
            if (t.LitLen < 15 && t.LitLen * 4 < s.Length) continue; // cheap literal pre-filter
            if (!s.StartsWith(t.Head, StringComparison.Ordinal) || !s.EndsWith(t.Tail, StringComparison.Ordinal))
                continue;
            // A middle placeholder needs its own literal anchors too, otherwise the head
            // and tail alone decide and every capture group runs to swallow the string.
            var after = t.Head.Length;
            bool anchored = true;
            for (int j = 1; j < t.Lits.Length - 1 && anchored; j++)
            {
                // Inner literals are searched in key order, each after the previous one. A key
                // whose middle pieces appear out of order never reaches the regex.
                var at = s.IndexOf(t.Lits[j], after, StringComparison.Ordinal);
                if (at < 0) anchored = false; else after = at + t.Lits[j].Length;
            }
            // Deduplicates by reference, so the same template is never tried twice.
            if (anchored && !into.Contains(t)) into.Add(t);
        }
    }

    /// <summary>Substitutes {0},{1},… in a translated template. Literal braces are kept,
    /// and a German join suffix ("e", "n", "en", "er") filled in right after a letter
    /// becomes the English plural "s" — or nothing when the word already ends in "s".</summary>
    private static string Fill(string en, string[] args)
    {
        var sb = new StringBuilder(en.Length + 32);
        int i = 0;
        while (i < en.Length)
        {
            var c = en[i];
            if (c == '{' && i + 1 < en.Length && en[i + 1] == '{') { sb.Append('{'); i += 2; continue; }
            if (c == '}' && i + 1 < en.Length && en[i + 1] == '}') { sb.Append('}'); i += 2; continue; }
            if (c == '{')
            {
                var m = _ph.Match(en, i);
                if (m.Success && m.Index == i)
                {
                    var n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    // A placeholder index beyond the arguments is filled with nothing rather than
                    // throwing.
                    var filled = n < args.Length ? args[n] : "";
                    // Example: an English template "device{0}" filled with "e" gives "devices".
                    // Filled with "en" after "address", it gives "address".
                    if (filled is "e" or "n" or "en" or "er" && sb.Length > 0 && char.IsLetter(sb[^1]))
                        filled = sb[^1] == 's' ? "" : "s";
                    sb.Append(filled);
                    i += m.Length; continue;
                }
            }
            sb.Append(c); i++;
        }
        return sb.ToString();
    }

    /// <summary>The distinct placeholder indices a string uses, comma separated in
    /// ascending order.</summary>
    public static string Placeholders(string? s)
    {
        var seen = new List<int>();
        // A null string gives an empty result.
        foreach (Match m in _ph.Matches(s ?? ""))
        {
            var v = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            if (!seen.Contains(v)) seen.Add(v);
        }
        seen.Sort();
        var parts = new string[seen.Count];
        for (int k = 0; k < seen.Count; k++) parts[k] = seen[k].ToString(CultureInfo.InvariantCulture);
        return string.Join(",", parts);
    }

    private static void NoteMissing(string key, string shown)
    {
        if (!TrackMissing) return;
        // Only the first shown text per key is kept. Recording stops after 20000 entries.
        lock (Missing) if (!Missing.ContainsKey(key) && Missing.Count < 20000) Missing[key] = shown;
    }

    // ───── German detection ─────

    /// <summary>
    /// True when the text carries an umlaut or contains one of the common German words
    /// (compared case-insensitively, word by word).
    /// </summary>
    public static bool LooksGerman(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var ch in s)
            if (ch is 'ä' or 'ö' or 'ü' or 'Ä' or 'Ö' or 'Ü') return true;
        // Built lazily without a lock. Racing threads may each build a set from the same word
        // list; whichever is stored is complete.
        var words = _deWords;
        if (words == null)
        {
            words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in GermanWords.Split(' '))
                if (w.Length > 0) words.Add(w);
            _deWords = words;
        }
        var i = 0;
        while (i < s.Length)
        {
            while (i < s.Length && !char.IsLetter(s[i])) i++;
            var start = i;
            while (i < s.Length && char.IsLetter(s[i])) i++;
            // Whole words only, so a listed word inside a longer word does not match.
            if (i > start && words.Contains(s[start..i])) return true;
        }
        return false;
    }

    // Created on first use, not in the type initializer, so T/F/D also run without WPF loaded.
    private static DependencyProperty? _watched, _applied, _unloadHooked;
    private static DependencyPropertyDescriptor? _text, _content, _header, _tip;
    private static DependencyProperty WatchedProperty => _watched ??=
        DependencyProperty.RegisterAttached("LangWatched", typeof(bool), typeof(Lang), new PropertyMetadata(false));
    private static DependencyPropertyDescriptor _dText => _text ??= DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    private static DependencyPropertyDescriptor _dContent => _content ??= DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));
    private static DependencyPropertyDescriptor _dHeader => _header ??= DependencyPropertyDescriptor.FromProperty(HeaderedContentControl.HeaderProperty, typeof(HeaderedContentControl));
    private static DependencyPropertyDescriptor _dTip => _tip ??= DependencyPropertyDescriptor.FromProperty(FrameworkElement.ToolTipProperty, typeof(FrameworkElement));


    private static DependencyProperty AppliedProperty => _applied ??=
        DependencyProperty.RegisterAttached("LangApplied", typeof(bool), typeof(Lang), new PropertyMetadata(false));
    private static DependencyProperty UnloadHookedProperty => _unloadHooked ??=
        DependencyProperty.RegisterAttached("LangUnloadHooked", typeof(bool), typeof(Lang), new PropertyMetadata(false));
}

// Outside Lang, so Lang's nested tables can be listed without loading WPF.
/// <summary>Binding converter that routes string values through <c>D</c>; other
/// values pass through unchanged. Converting back does nothing.</summary>
public sealed class DisplayConverter : IValueConverter
{
    public static readonly DisplayConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s ? Lang.D(s) : value;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
