/*
 * Evaluates a parsed query tree against one prepared search entry at a time. Leaf nodes test the
 * entry's normalized full text (NAll), a named field, its group or its title, and QAnd, QOr and
 * QNot combine child results with short-circuiting. Terms walks the same tree to gather plain,
 * non-negated words for highlighting. NAll stays empty until SearchEntry.Prepare has run, so term
 * and text: matching depend on it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValsaNex.Core.Search;

// Die Abfrage: was der Nutzer in den Kasten geschrieben hat.

/// <summary>Ausdrucksbaum. Wurzel ist immer ein QAnd der Oberbegriffe.</summary>
public abstract class QNode
{
    public abstract bool Eval(SearchEntry e);
    /// <summary>Begriffe für die Hervorhebung sammeln; negierte bleiben aussen vor.</summary>
    public virtual void Terms(List<string> into, bool neg) { }
    /// <summary>Enthält der Ausdruck einen Feld-, Typ-, Negations- oder Oder-Filter?</summary>
    public virtual bool HasFieldFilter => false;
}

sealed class QTerm(string raw) : QNode
{
    public readonly string Raw = raw, N = SearchText.Norm(raw);
    readonly Regex? _glob = raw.IndexOfAny(['*', '?']) >= 0 ? new(QField.GlobToRegex(SearchText.Norm(raw), false), RegexOptions.CultureInvariant) : null;
    public override bool Eval(SearchEntry e)
        => N.Length == 0 || (_glob is null ? e.NAll.Contains(N, StringComparison.Ordinal) : _glob.IsMatch(e.NAll));
    public override void Terms(List<string> into, bool neg) { if (!neg && _glob is null && Raw.Length > 0) into.Add(Raw); }
}
sealed class QNot(QNode x) : QNode
{
    public readonly QNode X = x;
    public override bool Eval(SearchEntry e) => !X.Eval(e);
    /// <summary>
    /// Flipping the flag keeps negated words out of the highlights; under two negations, as in NOT
    /// -x, a word is collected again.
    /// </summary>
    public override void Terms(List<string> into, bool neg) => X.Terms(into, !neg);
    public override bool HasFieldFilter => true;
}
sealed class QAnd : QNode
{
    public readonly List<QNode> Xs = [];
    public override bool Eval(SearchEntry e) { foreach (var x in Xs) if (!x.Eval(e)) return false; return true; }
    public override void Terms(List<string> into, bool neg) { foreach (var x in Xs) x.Terms(into, neg); }
    public override bool HasFieldFilter => Xs.Any(x => x.HasFieldFilter);
}
sealed class QOr : QNode
{
    public readonly List<QNode> Xs = [];
    public override bool Eval(SearchEntry e) { foreach (var x in Xs) if (x.Eval(e)) return true; return false; }
    public override void Terms(List<string> into, bool neg) { foreach (var x in Xs) x.Terms(into, neg); }
    public override bool HasFieldFilter => true;
}
/// <summary>Typfilter: Gruppe oder Typfeld, optional mit innerem Ausdruck.</summary>
sealed class QType(IEnumerable<string> groups, string? typText, QNode? inner) : QNode
{
    public readonly HashSet<string> Groups = [..groups];
    readonly string? _typText = typText is null ? null : SearchText.Norm(typText);
    public readonly QNode? Inner = inner;
    /// <summary>
    /// Example: typ:linux names no group, so an entry passes when its normalized typ field contains
    /// linux; server:web01 needs group sys and the inner term web01. With no groups and no text,
    /// nothing matches.
    /// </summary>
    public override bool Eval(SearchEntry e) => (Groups.Contains(e.Group)
        || (_typText is { Length: > 0 } t && SearchText.Norm(e.Field("typ")).Contains(t, StringComparison.Ordinal)))
        && (Inner is null || Inner.Eval(e));
    public override void Terms(List<string> into, bool neg) => Inner?.Terms(into, neg);
    public override bool HasFieldFilter => true;
}

/// <summary>zustand:unsicher, ip:10.1.*, vlan>=120 oder status:="Neu" — ein einzelner Trefferwert gegen Vergleich/Text/Regex/CIDR.</summary>
public sealed class QField : QNode
{
    public readonly string Name, Op, Value;
    // Glob: '*' = beliebige Zeichen, '?' = genau eines, z.B. ip:10.*.0.?
    readonly string _nv;
    readonly double? _num;
    readonly Regex? _rx;
    readonly (uint Net, uint Mask)? _cidr;
    readonly bool _bool;

    /// <summary>
    /// Every reading of the value is prepared once, so Match only chooses by operator and field.
    /// Example: ip:10.1.* is neither a number nor a CIDR, and because it holds * under :, it
    /// becomes the anchored glob ^10\.1\..*$ over normalized text.
    /// </summary>
    public QField(string name, string op, string value)
    {
        Name = name; Op = op; Value = value ?? "";
        _nv = SearchText.Norm(Value);
        if (double.TryParse(Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) _num = n;
        if (Op == "~") _rx = SafeRegex(Value);
        else if (Op == ":" && Value.Length > 2 && Value.StartsWith('/') && Value.EndsWith('/')) _rx = SafeRegex(Value[1..^1]);
        else if ((Op == ":" || Op == "=") && _nv.IndexOfAny(['*', '?']) >= 0) _rx = new(GlobToRegex(_nv, true), RegexOptions.CultureInvariant);
        if (TryCidr(Value, out var c)) _cidr = c;
        _bool = _nv is "ja" or "nein" or "true" or "false" or "yes" or "no";
    }

    /// <summary>
    /// Case-insensitive with a 50 ms match timeout; a pattern the Regex constructor rejects, such
    /// as an unbalanced '(', is searched as literal text instead.
    /// </summary>
    static Regex SafeRegex(string p)
    { try { return new(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)); }
      catch { return new(Regex.Escape(p), RegexOptions.IgnoreCase); } }

    // Geteilt mit QTerm, damit beide dieselben Globs meinen.
    internal static string GlobToRegex(string g, bool anchored)
    {
        var body = Regex.Escape(g).Replace("\\*", ".*").Replace("\\?", ".");
        return anchored ? $"^{body}$" : body;
    }

    public override bool HasFieldFilter => true;

    public override bool Eval(SearchEntry e)
    {
        // text: is tested against the whole entry text, whatever the operator. A missing field
        // matches only for !=, since the entry cannot equal the value; name: reads the title
        // instead.
        if (Name == "text") return MatchText(e.NAll);
        if (!e.Fields.TryGetValue(Name, out var raw))
        {
            if (Name == "name") raw = e.Title;       // name: fällt auf den Titel zurück
            else return Op == "!=";
        }
        return Match(raw);
    }

    bool MatchText(string nall) => _rx is null ? nall.Contains(_nv, StringComparison.Ordinal) : _rx.IsMatch(nall);
    bool Match(string? raw)
    {
        string a = SearchText.Norm(raw);
        switch (Op)
        {
            case "<" or "<=" or ">" or ">=":
                // Needs a numeric query and a number in the cell: vlan>=120 against 'VLAN 130'
                // compares 130 >= 120; a cell without digits never matches.
                if (_num is null || !LeadNumber(raw, out double v)) return false;
                return Op switch { "<" => v < _num, "<=" => v <= _num, ">" => v > _num, _ => v >= _num! };
            case "~":
                return _rx != null && _rx.IsMatch(raw);
            case "=":
                if (_rx != null) return Parts(a).Any(p => _rx.IsMatch(p)) || _rx.IsMatch(a);
                // Exact match: the whole normalized cell, one of its parts split at comma,
                // semicolon, space or pipe, or the cell's leading number must equal the value, so
                // vlan=12 does not match 120.
                return a == _nv || Parts(a).Contains(_nv) || (_num != null && LeadNumber(raw, out double x) && x == _num);
            case "!=":
                return a != _nv && !Parts(a).Contains(_nv);
            default:
                // Branch order is the priority: regex, CIDR, yes/no word, exact part for
                // count-like fields, exact severity word, then substring. A /.../ regex sees the
                // raw cell, a glob each normalized part and the whole.
                if (_rx is not null) return Value.StartsWith('/') ? _rx.IsMatch(raw) : (Parts(a).Any(p => _rx.IsMatch(p)) || _rx.IsMatch(a));
                if (_cidr is { } c) return InCidr(raw, c);
                if (_bool) return a == _nv || (_nv is "ja" or "true" or "yes" ? a is "ja" or "true" : a is "nein" or "false");
                // A substring test would let vlan:12 hit 120, so for these fields one part must
                // equal the value.
                if (_num != null && Name is "vlan" or "krit" or "hoch" or "mittel" or "port" or "nr" or "mitglieder") return Parts(a).Any(p => p == _nv) || a == _nv;
                if (Name == "schweregrad" && SevWords.Contains(_nv)) return a == _nv;
                return a.Contains(_nv, StringComparison.Ordinal);
        }
    }
    static readonly string[] SevWords = ["kritisch", "hoch", "mittel", "info"];
    static IEnumerable<string> Parts(string n) => n.Split(Seps, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    static readonly char[] Seps = [',', ';', ' ', '|'];
    /// <summary>Die erste Zahl im Wert, z.B. 50 in "Port 50".</summary>
    static bool LeadNumber(string? s, out double v)
    {
        v = 0;
        var m = Regex.Match(s ?? "", @"-?\d+([.,]\d+)?");
        return m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
    static bool TryIp(string s, out uint v)
    {
        v = 0;
        var p = s.Split('.');
        if (p.Length != 4) return false;
        foreach (var b in p) { if (!byte.TryParse(b, out var x)) return false; v = (v << 8) | x; }
        return true;
    }
    internal static bool TryCidr(string? s, out (uint Net, uint Mask) c)
    {
        c = default;
        var m = Regex.Match(s ?? "", @"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s*/\s*(\d{1,2})\s*$");
        if (!m.Success || !TryIp(m.Groups[1].Value, out uint ip)) return false;
        int bits = int.Parse(m.Groups[2].Value);
        if (bits > 32) return false;
        uint mask = bits == 0 ? 0 : uint.MaxValue << (32 - bits);
        c = (ip & mask, mask);
        return true;
    }
    /// <summary>Liegt eine IP oder ein Subnetz aus dem Wert im gesuchten Netz?</summary>
    static bool InCidr(string? raw, (uint Net, uint Mask) c)
    {
        // Eine Zelle kann mehrere IPs tragen — eine davon im Subnetz reicht.
        foreach (Match m in Regex.Matches(raw ?? "", @"\d{1,3}(?:\.\d{1,3}){3}(?:/\d{1,2})?"))
        {
            string t = m.Value;
            if (t.Contains('/'))  // "10.0.0.0/24" in der Zelle ist ein Subnetz, kein Host in .0
            { if (TryCidr(t, out var n) && (n.Net & c.Mask) == c.Net && n.Mask >= c.Mask) return true; }
            else if (TryIp(t, out uint ip) && (ip & c.Mask) == c.Net) return true;
        }
        return false;
    }
}
