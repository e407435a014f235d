/*
 * Shows the details of one firewall rule in a bordered panel beneath its row: badges, header
 * facts, shadowing notes, the path through the firewall and the objects resolved per side.
 * ShowAsync fetches the rule with a "fwRule" call and rebuilds the single StackPanel from the
 * reply. A token counter drops replies that arrive after a newer request has started. Rule and
 * object links hand their keys to the two callbacks given to the constructor. The object grid
 * falls back to one column below 820 wide. Each load stores a one-line text summary in the static
 * LastSmoke.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Analysis;
namespace ValsaNex.Features.Scc;
/// <summary>Detailansicht einer Linie-0-Regel unter der Zeile: Was steht drin / Kopf, Weg, verdeckte Regeln.</summary>
internal sealed class FwRuleDetail : Border
{
    /// <summary>
    /// Receives the object keys from the links inside the resolved trees of each side.
    /// </summary>
    private readonly Action<string> _openObject;
    /// <summary>
    /// Receives the rule keys from the shadowing link and from the covered-rule links.
    /// </summary>
    private readonly Action<string> _openRule;
    private readonly StackPanel _sp = new();
    /// <summary>
    /// Incremented on each ShowAsync call. If A is clicked (token 1) and then B (token 2), A's late
    /// reply sees 1 != 2 and is discarded, so only the latest click is drawn.
    /// </summary>
    private int _tok;
    /// <summary>
    /// Kept so that the next load can unsubscribe the previous handler, which refers to an older
    /// grid.
    /// </summary>
    private SizeChangedEventHandler _resize;

    /// <summary>
    /// Static, so it is shared by all instances and holds the summary of whichever load finished
    /// last. It stays empty until a load succeeds.
    /// </summary>
    public static string LastSmoke = "";

    public FwRuleDetail(Action<string> openObject, Action<string> openRule)
    {
        _openObject = openObject; _openRule = openRule;
        Padding = new Thickness(12, 8, 12, 10); CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1); Margin = new Thickness(0, 6, 0, 0);
        Child = _sp;
        // Colors are set on every Loaded event, so they use the Theme values current when the
        // control enters the tree.
        Loaded += (_, _) => { Background = Theme.Card; BorderBrush = Theme.Line; };
        Clear(Lang.T("Regel in der Liste anklicken: Objekte bis zu den Adressen aufgelöst, Weg durch die Firewall und verdeckte Regeln."));
    }

    public void Clear(string text) { _sp.Children.Clear(); _sp.Children.Add(FwUi.Muted(text)); }

    public async Task ShowAsync(string fw, string key)
    {
        // The loading text appears at once, replacing the previous rule while the call is pending.
        int tk = ++_tok; Clear(Lang.T("Lade Regel …"));
        var s = await AppState.TryCall("fwRule", new { fw, key });
        if (tk != _tok) return; // andere Regel geklickt
        if (s == null) { Clear(Lang.T("Regel konnte nicht geladen werden.")); return; }
        _sp.Children.Clear();

        // Badges + Titel
        var head = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        head.Children.Add(FwUi.Badge(J.S(s, "action"), FwUi.ActionBrush(J.S(s, "action"))));
        // The default is true, so a reply without "enabled" shows no disabled badge.
        if (!J.B(s, "enabled", true)) head.Children.Add(FwUi.Badge("deaktiviert", Theme.Brush("#9E9E9E")));
        var sev0 = J.S(s, "sev");
        // The badge appears only when a severity is present; the same value picks the hint color
        // below.
        if (sev0.Length > 0) head.Children.Add(FwUi.Badge(sev0, Theme.Sev(sev0)));
        head.Children.Add(new TextBlock { Text = J.S(s, "title"), FontWeight = FontWeights.SemiBold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        _sp.Children.Add(head);
        if (J.S(s, "hint").Length > 0)
            _sp.Children.Add(new TextBlock { Text = J.S(s, "hint"), Foreground = sev0.Length > 0 ? Theme.SevText(sev0) : Theme.ForeMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });

        // Kopfdaten
        var facts = J.A(s, "facts");
        if (facts.Count > 0)
        {
            var wp = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            foreach (var f in facts)
                wp.Children.Add(new TextBlock { Text = J.S(f, "k") + ": " + J.S(f, "v"), Opacity = 0.8, FontSize = 12.5, Margin = new Thickness(0, 0, 18, 2), TextWrapping = TextWrapping.Wrap, MaxWidth = 520 });
            _sp.Children.Add(wp);
        }

        // Verdeckt / wirkt nie
        var shadow = s["shadow"];
        if (shadow != null)
        {
            // When "same" is true, the note reads redundant in the medium color; when false or
            // missing, it reads never takes effect in the high color.
            var txt = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4), Foreground = J.B(shadow, "same", false) ? Theme.MedText : Theme.High };
            txt.Inlines.Add(new Run((J.B(shadow, "same", false) ? Lang.T("Überflüssig: ") : Lang.T("Wirkt nie: ")) + J.S(shadow, "text") + " "));
            var l = new Hyperlink(new Run(Lang.T("→ Regel zeigen")));
            var sk = J.S(shadow, "key");
            // The key is captured per reply, so the link keeps pointing at this rule's shadowing
            // entry.
            l.Click += (_, _) => _openRule?.Invoke(sk);
            txt.Inlines.Add(l);
            _sp.Children.Add(txt);
        }
        var covers = J.A(s, "covers");
        if (covers.Count > 0)
        {
            _sp.Children.Add(new TextBlock { Text = Lang.F("Diese Regel verdeckt {0} spätere Regel(n):", covers.Count), Opacity = 0.8, Margin = new Thickness(0, 2, 0, 2) });
            foreach (var c in covers)
            {
                var ck = J.S(c, "key");
                var tb = new TextBlock { Margin = new Thickness(12, 0, 0, 1), TextWrapping = TextWrapping.Wrap };
                var l = new Hyperlink(new Run(J.S(c, "text")));
                l.Click += (_, _) => _openRule?.Invoke(ck);
                tb.Inlines.Add(l);
                _sp.Children.Add(tb);
            }
        }

        // Weg durch die Firewall
        var path = s["path"] as JsonArray;
        // A missing path or one that is not an array gives null, which is not > 0, so the section
        // is skipped.
        if (path?.Count > 0)
        {
            _sp.Children.Add(FwUi.Head(Lang.T("Weg durch die Firewall"), 13.5));
            _sp.Children.Add(PathStrip.Build(s["path"], false));
        }

        // Aufgelöste Objekte bis zu den Adressen
        var sides = J.A(s, "sides");
        // The side count is clamped to 1..3 columns: 0 sides gives 1, 2 gives 2, and 5 gives 3
        // with the extra sides wrapping.
        var grid = new UniformGrid { Columns = Math.Max(1, Math.Min(sides.Count, 3)), Margin = new Thickness(0, 6, 0, 0) };
        foreach (var sd in sides)
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 14, 6) };
            col.Children.Add(FwUi.Head(J.S(sd, "title"), 13.5));
            if (J.S(sd, "zones").Length > 0) col.Children.Add(FwUi.Muted(J.S(sd, "zones")));
            col.Children.Add(FwUi.Trees(sd["trees"], _openObject, 2));
            grid.Children.Add(col);
        }
        if (_resize != null) SizeChanged -= _resize;
        // Reacts only to width changes. Below 820 the grid uses one column; otherwise it returns
        // to the clamped count.
        _resize = (_, e) => { if (e.WidthChanged) grid.Columns = e.NewSize.Width < 820 ? 1 : Math.Max(1, Math.Min(sides.Count, 3)); };
        SizeChanged += _resize;
        // Applies the narrow layout now, because SizeChanged does not fire when the width is
        // unchanged. A width of 0 (not laid out yet) keeps the clamped count.
        if (ActualWidth > 0 && ActualWidth < 820) grid.Columns = 1;
        _sp.Children.Add(grid);
        if (J.S(s, "note").Length > 0) _sp.Children.Add(FwUi.Muted(J.S(s, "note")));

        // Smoke: Kopf der Detailansicht
        LastSmoke = J.S(s, "title") + ": " + string.Join(" | ", sides.Select(sd => J.S(sd, "title") + ": " + string.Join(" / ", FwUi.TreeLines(sd["trees"], 0).Take(14).Select(l => new string('›', (l.Length - l.TrimStart().Length) / 2) + l.Trim()))));
    }
}
