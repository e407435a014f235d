/*
 * Builds a WPF element tree for one or more network paths given as a JSON array. Each path becomes
 * a title row with an optional MAC, then a wrapping row of hop cards with arrow glyphs between
 * them, then an optional note. Hop takes each card's icon, accent colour and kind label from Look,
 * lightens the accent with LegibleOnDark in dark theme, and sets border strength from the hop's
 * confidence. Hops with a navigation target become clickable and hand that target to Nav.GoTarget.
 * The compact flag drops the subtitle, footer and note and shrinks sizes, so a path fits into one
 * list row.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Analysis;

/// <summary>
/// Der Netzwerkpfad als Reise in der Ansichts-Sprache: Endgerät ● Anschlusskabel ● Switchport ●
/// Switch ⇄ Core ⇄ … ⇄ Firewall ⇄ … ⇄ Internet – lückenlos verkettet (gleicher Anschluss, gleiche
/// Verbindung, gleicher MAC), nur die letzte Grenze ist EINE schlanke Logik: Tor + Breitband.
/// Klare Bilder für schnelle Orientierung, tiefe Diagnose für Netzwerkfachleute; jeder Knoten
/// springt in seine Ansicht, die Quelle gibt die Spurensuche.
/// </summary>
public static class PathStrip
{
    /// <param name="compact">
    /// Schlanke Variante für eine ZEILE in einer Liste (Clients-Seite): nur Bild + Kurzform,
    /// kein Stapel aus Untertiteln/MAC-Zeilen je Knoten – sonst wächst die Zeile auf dutzende
    /// Pixel und der Verlauf wird optisch die Klassifizierung überdecken. Die Detailansichten
    /// (Ampel, Ergebnis-Talk) bleiben bei der reichen Fassung.
    /// </param>
    public static FrameworkElement Build(JsonNode? paths, bool compact = false)
    {
        // Null or any non-array input counts as an empty list, so the caller always gets a
        // StackPanel back, and it is empty when there are no paths.
        var arr = paths as JsonArray ?? new JsonArray();
        var host = new StackPanel();
        if (arr.Count == 0) return host;
        foreach (var p in arr)
        {
            // Titelzeile: was dieser Pfad IST (Switch-Pfad / mit VM-Sprung / Direktanschluss …).
            var title = new WrapPanel { Margin = new Thickness(0, compact ? 2 : 6, 0, 3) };
            var name = J.S(p, "title");
            // The comparison is ordinal and case-sensitive, and a title with this prefix is drawn
            // at 0.7 opacity instead of full strength.
            var unknownMac = name.StartsWith("Anschluss unbekannt", StringComparison.Ordinal);
            title.Children.Add(new TextBlock
            {
                Text = name,
                FontWeight = FontWeights.SemiBold,
                Opacity = unknownMac ? 0.7 : 1,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var mac = J.S(p, "mac");
            // Unlike the note below, the MAC is also shown in compact mode, but only when the
            // value is non-empty.
            if (mac.Length > 0)
            {
                title.Children.Add(new TextBlock
                {
                    Text = "   MAC " + mac,
                    Opacity = 0.6,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            host.Children.Add(title);

            // Verlauf: zuerst der Ort (Herkunft), dann die Reise (→ …) → Ziel(e).
            var wrap = new WrapPanel();
            var hops = J.A(p, "hops");
            for (var i = 0; i < hops.Count; i++)
            {
                // Arrows go only between hops, so n hops give n−1 arrows; for example, three hops
                // give hop, arrow, hop, arrow, hop.
                if (i > 0)
                {
                    var arrow = Icons.Glyph("\uE72A", compact ? 11 : 13, null, null, 0);
                    arrow.Opacity = 0.45;
                    arrow.Margin = new Thickness(3, 0, 3, 0);
                    arrow.VerticalAlignment = VerticalAlignment.Center;
                    wrap.Children.Add(arrow);
                }
                wrap.Children.Add(Hop(hops[i], compact));
            }
            host.Children.Add(wrap);
            var note = J.S(p, "note");
            // Compact rows leave the note out entirely, even when it is present.
            if (note.Length > 0 && !compact)
            {
                host.Children.Add(new TextBlock
                {
                    Text = note,
                    Opacity = 0.65,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2),
                });
            }
        }
        return host;
    }

    /// <summary>Bild je Knotenart: (Symbol, Akzentfarbe, Anzeigename).</summary>
    private static (string Glyph, string Accent, string Label) Look(string kind) => kind switch
    {
        "device" => ("\uE7F8", "#546E7A", "Gerät"),
        "vm" => ("\uE7F4", "#1565C0", "VM"),
        "host" => ("\uE964", "#EF6C00", "Host"),
        "ap" => ("\uE701", "#6A1B9A", "WLAN-AP"),
        "port" => ("\uE839", "#00897B", "Switchport"),
        "switch" => ("\uE8CE", "#00796B", "Switch"),
        "core" => ("\uE8CE", "#004D40", "Core"),
        "gateway" => ("\uE968", "#3949AB", "Gateway"),
        "firewall" => ("\uE83D", "#C62828", "Firewall"),
        "zone" => ("\uE80A", "#3F51B5", "Zone"),
        "iface" => ("\uE8CE", "#546E7A", "Schnittstelle"),
        "tunnel" => ("\uE72E", "#00838F", "VPN-Tunnel"),
        "internet" => ("\uE774", "#455A64", "Internet"),
        _ => ("\uE9CE", "#90A4AE", "unbekannt"),
    };

    /// <summary>Hellere Variante der Akzentfarbe, damit sie auf dunklem Grund lesbar bleibt.</summary>
    private static string LegibleOnDark(string accent) => accent switch
    {
        "#004D40" => "#4DB6AC",
        "#00796B" => "#26A69A",
        "#00897B" => "#4DB6AC",
        "#3949AB" => "#7986CB",
        "#6A1B9A" => "#BA68C8",
        "#546E7A" => "#90A4AE",
        "#1565C0" => "#64B5F6",
        "#C62828" => "#EF5350",
        "#3F51B5" => "#7986CB",
        "#00838F" => "#4DD0E1",
        _ => accent,
    };

    /// <summary>
    /// Turns one hop object into a bordered card with an icon on the left and a stack of text lines
    /// on the right, plus a tooltip and, when a nav target exists, a click handler.
    /// </summary>
    private static FrameworkElement Hop(JsonNode? h, bool compact)
    {
        var kind = J.S(h, "kind");
        var conf = J.S(h, "conf"); // sicher | wahrscheinlich | vermutet
        var nav = J.S(h, "nav");
        var (glyph, accent, kindLabel) = Look(kind);
        // Only the accents listed in LegibleOnDark change; the others, such as the host's #EF6C00
        // and the internet's #455A64, pass through unchanged because of the fallback arm.
        if (Theme.IsDark) accent = LegibleOnDark(accent);
        var brush = Theme.Brush(accent);

        // A "vermutet" hop gets the neutral theme line brush instead of the accent, and only a
        // "sicher" hop gets the thicker 1.5 border. Compact cards are capped at 230 wide and have
        // no minimum width.
        var card = new Border
        {
            BorderBrush = conf == "vermutet" ? Theme.Line : brush,
            BorderThickness = new Thickness(conf == "sicher" ? 1.5 : 1),
            Background = Theme.Card,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, compact ? 3 : 5, 10, compact ? 3 : 5),
            Margin = new Thickness(0, 2, 0, 2),
            MaxWidth = compact ? 230 : 280,
            MinWidth = compact ? 0 : 120,
        };
        var dock = new DockPanel();
        var icon = Icons.Glyph(glyph, compact ? 15 : 18, brush);
        icon.Margin = new Thickness(0, 1, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);
        var stack = new StackPanel();
        var label = J.S(h, "label");
        var sub = J.S(h, "sub");
        var source = J.S(h, "source");
        var time = J.S(h, "time");
        // Einordnung + Herkunftsart = WIE sicher die Kette ist. Sichere Knoten tragen keine Endung.
        stack.Children.Add(new TextBlock
        {
            Text = kindLabel + (conf == "wahrscheinlich" ? Lang.T(" · wahrscheinlich") : conf == "vermutet" ? Lang.T(" · vermutet") : ""),
            FontSize = 10.5,
            Opacity = 0.65,
        });
        stack.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // The subtitle appears only in the rich variant; compact cards still expose it through the
        // tooltip.
        if (!compact && sub.Length > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 11.5,
                Opacity = 0.8,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // Empty parts are filtered out before joining, so source "A" and time "B" give "A · B",
        // only "A" gives "A", and both empty give "", which suppresses the footer.
        var foot = string.Join(" · ", new[] { source, time }.Where(x => x.Length > 0));
        if (!compact && foot.Length > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = foot,
                FontSize = 10.5,
                Opacity = 0.55,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0),
            });
        }
        dock.Children.Add(stack);
        card.Child = dock;
        // The tooltip is built in both modes and skips empty entries, so no blank lines appear,
        // and compact cards keep the detail that they hide in the layout.
        card.ToolTip = string.Join("\n", new[]
        {
            kindLabel + ": " + label,
            sub,
            foot.Length > 0 ? "Quelle: " + foot : "",
            nav.Length > 0 ? "Klick öffnet " + NavText(nav) : "",
        }.Where(x => x.Length > 0));
        if (nav.Length > 0)
        {
            card.Cursor = System.Windows.Input.Cursors.Hand;
            card.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the event handled stops the click from also reaching enclosing elements
                // that handle the same event.
                e.Handled = true;
                Nav.GoTarget(nav);
            };
        }
        return card;
    }

    /// <summary>
    /// Only the part before the first colon picks the phrase, so "port:x" maps to the switchport
    /// text, and a nav without a colon is matched as a whole.
    /// </summary>
    private static string NavText(string nav) => nav.Split(':')[0] switch
    {
        "port" => Lang.T("den Switchport in der Frontansicht"),
        "switch" => Lang.T("den Switch"),
        "server" => Lang.T("das System"),
        "trace" => Lang.T("die Spurensuche dazu"),
        _ => "die Details",
    };
}
