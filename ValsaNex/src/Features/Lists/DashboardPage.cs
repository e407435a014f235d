/*
 * Builds the start page in three layers: summary tiles and the "since last scan" row come from
 * AppState.Summary, and the chart cards come from a "dashboard" call made through
 * AppState.TryCall. ShowAsync rebuilds the tiles on every visit but fetches the cards only while
 * _dirty is set and the summary reports servers. A successful fetch clears _dirty, so later visits
 * keep the same cards until Invalidate is called. Each fetch takes a new _token, and the dashboard
 * and certificate responses are dropped when a newer fetch has started. Every click on a tile, row
 * or bar leads on through Nav.Go or Nav.OpenSystem.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Lists;

/// <summary>
/// Erste Seite: Übersicht über den letzten Scan. Kacheln oben führen in die
/// jeweilige Liste; darunter die Änderungen seit dem vorigen Scan und Karten
/// mit Diagrammen (Heute zu tun, Massnahmen, Probleme, Zertifikate, Volumes,
/// Betriebssysteme, Rollen). Die Diagrammdaten werden beim Öffnen abgerufen.
/// Die Kacheln dagegen werden aus dem vollen Scan gerechnet
/// (AppState.SummaryChanged).
/// </summary>
[Core.Page("dashboard", "Startseite", "\uE80F", 10, Group = "Start")]
public sealed class DashboardPage : System.Windows.Controls.UserControl, Core.IPage
{
    /// <summary>
    /// Outer stack, top to bottom: header, tiles, delta row, status text, cards. The status text
    /// sits above the cards so that its messages appear where the cards will be.
    /// </summary>
    readonly StackPanel _root;
    readonly TextBlock _sub;
    readonly WrapPanel _tiles, _delta, _cards;
    readonly TextBlock _state;
    /// <summary>
    /// True means the cards must be fetched again on the next ShowAsync. It is cleared just before
    /// the fetch and set again when there is no data or the fetch fails.
    /// </summary>
    bool _dirty;
    /// <summary>
    /// Fetch generation counter. Each card fetch increments it, and async callbacks compare the
    /// value they captured against it to detect that they are stale.
    /// </summary>
    int _token;

    public DashboardPage()
    {
        _root = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
        _tiles = new WrapPanel();
        _delta = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        _cards = new WrapPanel();
        _state = new TextBlock { Opacity = 0.7, Margin = new Thickness(0, 6, 0, 6), TextWrapping = TextWrapping.Wrap };
        // Starts dirty so that the first ShowAsync loads the charts.
        _dirty = true;
        // Besides returning the header, ListUi.Header hands back its subtitle TextBlock, which
        // BuildTiles fills with domain, scan date and login state.
        _root.Children.Add(ListUi.Header("Startseite", out _sub));
        _root.Children.Add(_tiles);
        _root.Children.Add(_delta);
        _root.Children.Add(_state);
        _root.Children.Add(_cards);
        // With horizontal scrolling disabled, the WrapPanels are measured to the visible width and
        // wrap their tiles and cards instead of growing sideways.
        Content = new ScrollViewer
        {
            Content = _root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Eine neue Scan-Grundlage (Anmeldung, „Scan öffnen", Profilwechsel)
        // aktualisiert die Kacheln, sofern die Seite sichtbar ist.
        AppState.SummaryChanged += () => { if (IsVisible) BuildTiles(); };
    }

    /// <summary>
    /// Only marks the cards as outdated. Nothing is rebuilt until the next ShowAsync.
    /// </summary>
    public void Invalidate() => _dirty = true;

    public async System.Threading.Tasks.Task ShowAsync(object? arg)
    {
        // Tiles are rebuilt on every visit, even when the cached cards are kept.
        BuildTiles();
        if (!_dirty) return;
        var s = AppState.Summary;
        // A summary with zero servers is treated like no summary at all. _dirty stays true, so the
        // first visit after a scan is loaded will fetch.
        if (s == null || J.I(s, "servers", 0) == 0)
        {
            // Ohne Daten kein Abruf: der Hinweis erklärt, wie es weitergeht.
            _cards.Children.Clear();
            _state.Text = Lang.T("Noch keine Daten. Oben „Anmelden“, dann „Scan-Center“ – oder mit „Scan öffnen“ einen gespeicherten Scan laden.");
            _state.Visibility = Visibility.Visible;
            return;
        }
        // Clearing _dirty before the await makes a second ShowAsync during the fetch return at the
        // check above instead of starting a duplicate request.
        _dirty = false;
        // This token is also the one TodayCard later hands to LoadCertsAsync through _token.
        var token = ++_token;
        _state.Text = Lang.T("Lade Diagramme …");
        _state.Visibility = Visibility.Visible;
        var d = await AppState.TryCall("dashboard");
        // If another fetch started while this one was awaiting, its result is discarded so that
        // older data never overwrites newer cards.
        if (token != _token) return;
        // On failure _dirty is set again so the next visit retries, and the error message stays
        // visible in place of the cards.
        if (d == null) { _state.Text = Lang.T("Diagramme konnten nicht geladen werden."); _dirty = true; return; }
        _state.Visibility = Visibility.Collapsed;
        BuildCards(d);
    }

    // Kacheln werden immer aus AppState.Summary gerechnet, nicht aus den
    // kompakten Zahlen des Dashboard-Pakets.
    void BuildTiles()
    {
        // Reads the summary at call time, which lets both ShowAsync and the SummaryChanged handler
        // share it.
        var s = AppState.Summary;
        _tiles.Children.Clear();
        if (s == null) { _sub.Text = Lang.T("Noch kein Scan geladen."); return; }
        var dom = J.S(s, "domain"); var dt = J.S(s, "scanDate");
        // Only the non-null parts are joined. For example, with an empty domain and loggedIn
        // false, the subtitle becomes "Stand … · Offline-Ansicht" with the domain part left out.
        _sub.Text = string.Join("  ·  ", new[]
        {
            dom.Length > 0 ? "Domäne " + dom : null,
            dt.Length > 0 ? "Stand " + dt : null,
            J.B(s, "loggedIn") ? "angemeldet als " + J.S(s, "user") : "Offline-Ansicht"
        }.Where(x => x != null));
        var kinds = s["kinds"];
        var fail = J.I(s, "fail", 0);
        var crit = J.I(s, "crit", 0);
        var high = J.I(s, "high", 0);
        var med = J.I(s, "med", 0);
        _tiles.Children.Add(ListUi.Tile(J.I(s, "servers", 0).ToString(), Lang.T("Systeme gesamt"), Theme.Accent, () => Nav.Go("systems"), null, "\uE7F4"));
        _tiles.Children.Add(ListUi.Tile(J.I(s, "ok", 0).ToString(), Lang.T("erfolgreich gescannt"), Theme.Ok, () => Nav.Go("systems"), null, "\uE930"));
        // The failure tile turns grey when something failed and uses the OK colour at zero. The
        // severity tiles below use their severity colour only for counts above zero.
        _tiles.Children.Add(ListUi.Tile(fail.ToString(), Lang.T("nicht erreichbar / Fehler"), fail > 0 ? Theme.Grey : Theme.Ok, () => Nav.Go("systems"), null, "\uE968"));
        // The German severity label passed to Nav.Go lets the findings page open already filtered
        // to that severity.
        _tiles.Children.Add(ListUi.Tile(crit.ToString(), Lang.T("kritische Probleme"), crit > 0 ? Theme.Crit : Theme.Ok, () => Nav.Go("findings", "Kritisch"), null, "\uE783"));
        _tiles.Children.Add(ListUi.Tile(high.ToString(), Lang.T("hohe Probleme"), high > 0 ? Theme.High : Theme.Ok, () => Nav.Go("findings", "Hoch"), null, "\uE7BA"));
        _tiles.Children.Add(ListUi.Tile(med.ToString(), Lang.T("mittlere Probleme"), med > 0 ? Theme.Med : Theme.Ok, () => Nav.Go("findings", "Mittel"), null, "\uE7BA"));
        // Switch, VMware and cluster counts come from the nested "kinds" object rather than from
        // the summary's top level.
        _tiles.Children.Add(ListUi.Tile(J.I(kinds, "switch", 0).ToString(), "Switches", Theme.Info, () => Nav.Go("switches"), null, "\uE8CE"));
        _tiles.Children.Add(ListUi.Tile(J.I(kinds, "vmware", 0).ToString(), "vCenter / ESXi", Theme.Info, () => Nav.Go("vmware"), null, "\uE964"));
        _tiles.Children.Add(ListUi.Tile(J.I(kinds, "cluster", 0).ToString(), Lang.T("Clusternamen"), Theme.Info, () => Nav.Go("systems"), null, "\uE7C4"));
        // The delta row comes from the same summary, so it is refreshed together with the tiles.
        BuildDelta(s);
    }

    /// <summary>Eine Zeile unter den Kacheln: was sich gegenüber dem vorigen Scan
    /// verändert hat. Ohne Delta im Scan wird nichts ausgewiesen.</summary>
    void BuildDelta(System.Text.Json.Nodes.JsonNode? s)
    {
        // Without a "delta" node the whole row is hidden rather than showing zeros.
        _delta.Children.Clear();
        var d = s?["delta"];
        if (d == null) { _delta.Visibility = Visibility.Collapsed; return; }
        _delta.Visibility = Visibility.Visible;

        // The leading label is always added before any of the three variants below.
        var label = Icons.WithText("\uE81C", Lang.T("Seit letztem Scan:"), 13, null, 6,
            System.Windows.FontWeights.SemiBold, 0.85);
        label.Margin = new Thickness(0, 0, 10, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        _delta.Children.Add(label);

        // Checked before "baseline", so a read-only scan shows only this note even if it is also a
        // baseline.
        if (J.B(d, "readOnly"))
        {
            // Gespeicherter alter Scan geöffnet: es wird kein Verlauf fortgeschrieben,
            // der letzte Stand bleibt bestehen.
            _delta.Children.Add(new TextBlock
            {
                Text = Lang.F("älterer Scan geöffnet – der Verlauf bleibt unverändert (letzte Auswertung {0}).", J.S(d, "lastEval")),
                Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        // A baseline has no earlier scan to compare with, so it gets an explanatory note and no
        // counts.
        if (J.B(d, "baseline"))
        {
            _delta.Children.Add(new TextBlock
            {
                Text = Lang.T("erste Auswertung in diesem Profil – ab dem nächsten Scan werden neue, behobene und wieder aufgetretene Probleme ausgewiesen."),
                Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // Adds one count to the row. For example, n = 3 with "neu" shows "3 neu" in the given
        // colour. A zero count is drawn grey and is not clickable.
        void Part(int n, string text, System.Windows.Media.Brush color, string arg, string tip)
        {
            var t = new TextBlock { Text = $"{n} {text}", Foreground = n > 0 ? color : Theme.Grey };
            t.FontWeight = System.Windows.FontWeights.SemiBold;
            t.Margin = new Thickness(0, 0, 14, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
            t.ToolTip = tip;
            if (n > 0)
            {
                // Ein Klick führt zu den betroffenen Problemen.
                t.Cursor = Cursors.Hand;
                // arg is a findings filter such as "zustand:neu", so the list opens showing only
                // the problems in that state.
                t.MouseLeftButtonUp += (_, _) => Nav.Go("findings", arg);
            }
            _delta.Children.Add(t);
        }
        Part(J.I(d, "neu", 0), "neu", Theme.High, "zustand:neu",
            Lang.T("Probleme, die beim vorigen Scan noch nicht bestanden"));
        Part(J.I(d, "behoben", 0), "behoben", Theme.Ok, "zustand:behoben",
            Lang.T("Probleme des vorigen Scans, die jetzt nicht mehr bestehen"));
        Part(J.I(d, "wieder", 0), "wieder aufgetreten", Theme.Crit, "zustand:wieder",
            Lang.T("Probleme, die schon behoben waren und wieder bestehen"));
        // The previous scan's label is appended only when the delta names one.
        var prev = J.S(d, "prev");
        if (prev.Length > 0) _delta.Children.Add(new TextBlock
        {
            Text = "(voriger Scan " + prev + ")", Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center
        });
    }

    /// <summary>Karte „Heute zu tun": Systeme mit kritischen Problemen, nicht
    /// erreichbare Systeme und (nachgeladen) ablaufende Zertifikate.</summary>
    Border TodayCard()
    {
        var body = new StackPanel();
        // Works on all server rows in AppState, not on the dashboard response. Entries that are
        // not JSON objects are skipped.
        var rows = AppState.ServerRows.OfType<JsonObject>().ToList();

        // Sorted by critical count, then high count. For example, A (2 crit, 0 high) and B (2
        // crit, 5 high) come out as B before A.
        var critical = rows.Where(r => J.I(r, "crit", 0) > 0)
            .OrderByDescending(r => J.I(r, "crit", 0))
            .ThenByDescending(r => J.I(r, "high", 0))
            .ToList();
        // The heading is clickable only when there is something to show.
        body.Children.Add(SubHead("\uE783", Theme.Crit,
            critical.Count > 0 ? Lang.F("{0} System(e) mit kritischen Problemen", critical.Count) : Lang.T("Keine kritischen Probleme"),
            critical.Count > 0 ? () => Nav.Go("findings", "Kritisch") : null));
        // Only the first five are listed. With 7 systems, the More link below reads "… 2 weitere".
        foreach (var r in critical.Take(5))
            body.Children.Add(Line(Icons.Kind(J.S(r, "kind"), J.S(r, "roles")), J.S(r, "name"),
                Lang.F("{0} kritisch · {1} hoch", J.I(r, "crit", 0), J.I(r, "high", 0)), Theme.Crit,
                () => Nav.OpenSystem(J.S(r, "name"))));
        if (critical.Count > 5)
            body.Children.Add(More(Lang.F("… {0} weitere", critical.Count - 5), () => Nav.Go("findings", "Kritisch")));

        // The regex is anchored only at the start, so any status beginning with one of these
        // prefixes counts as reachable. A status matching none of them, including an empty one,
        // counts as failed.
        var failed = rows.Where(r => !Regex.IsMatch(J.S(r, "status"), "^(OK|Nicht gescannt|Clustername|Verbinde|Sammle|Wartet)"))
            .OrderBy(r => J.S(r, "name"))
            .ToList();
        body.Children.Add(SubHead("\uE968", failed.Count > 0 ? Theme.High : Theme.Ok,
            failed.Count > 0 ? Lang.F("{0} System(e) nicht erreichbar / Scan-Fehler", failed.Count) : Lang.T("Alle gescannten Systeme erreichbar"),
            failed.Count > 0 ? () => Nav.Go("systems") : null));
        foreach (var r in failed.Take(5))
            body.Children.Add(Line(Icons.Kind(J.S(r, "kind"), J.S(r, "roles")), J.S(r, "name"),
                J.S(r, "status"), Theme.High, () => Nav.OpenSystem(J.S(r, "name"))));
        if (failed.Count > 5)
            body.Children.Add(More(Lang.F("… {0} weitere", failed.Count - 5), () => Nav.Go("systems")));

        // The certificate section is added empty now so that it keeps its place below the two
        // lists, and it is filled later.
        var certs = new StackPanel();
        body.Children.Add(certs);
        // Not awaited: the card is returned immediately, and LoadCertsAsync fills the panel once
        // "certs" answers. The current _token lets a newer dashboard load suppress this result.
        _ = LoadCertsAsync(certs, _token);

        return ListUi.Card(Lang.T("Heute zu tun"),
            Lang.T("Systeme mit kritischen Problemen, nicht erreichbare Systeme und ablaufende Zertifikate – Klick öffnet direkt."),
            body, 470, "\uE9D5");
    }

    /// <summary>
    /// Returns without touching host when the call fails or a newer fetch has started, leaving the
    /// certificate section empty.
    /// </summary>
    async System.Threading.Tasks.Task LoadCertsAsync(StackPanel host, int token)
    {
        var c = await AppState.TryCall("certs");
        if (token != _token || c == null) return;
        var tiles = c["tiles"];
        var expired = J.I(tiles, "expired", 0);
        var soon = J.I(tiles, "d30", 0);
        var notBound = J.I(tiles, "notBound", 0);
        // The navigation badge counts expired plus soon-expiring certificates. It is critical if
        // any have expired, otherwise high. For example, 0 expired and 4 soon gives a badge of 4
        // at "Hoch".
        Nav.SetBadge("certs", expired + soon, expired > 0 ? "Kritisch" : "Hoch");
        // The colour goes from critical (any expired) to high (any due within 30 days) to OK. The
        // heading has no click action of its own.
        host.Children.Add(SubHead("\uEB95", expired > 0 ? Theme.Crit : soon > 0 ? Theme.High : Theme.Ok,
            expired + soon > 0 ? Lang.T("Zertifikate") : Lang.T("Keine Zertifikate abgelaufen oder bald fällig"), null));
        // Each of the three lines appears only for a non-zero count. The filter strings preselect
        // the matching view on the certificate page.
        if (expired > 0)
            host.Children.Add(Line("\uE783", $"{expired} abgelaufen", "anzeigen", Theme.Crit,
                () => Nav.Go("certs", "filter:Abgelaufen")));
        if (soon > 0)
            host.Children.Add(Line("\uE7BA", $"{soon} laufen in 30 Tagen ab", "anzeigen", Theme.High,
                () => Nav.Go("certs", "filter:< 30 Tage")));
        if (notBound > 0)
            host.Children.Add(Line("\uE946", $"{notBound} erneuert, aber nicht gebunden", "anzeigen", Theme.Info,
                () => Nav.Go("certs")));
    }

    /// <summary>
    /// When clickable, the transparent background makes WPF hit-test the whole area, gaps between
    /// glyph and text included. A null background would let clicks fall through there.
    /// </summary>
    static FrameworkElement SubHead(string glyph, Brush color, string text, System.Action? click)
    {
        var head = Icons.WithText(glyph, text, 14, color, 8, FontWeights.SemiBold, 1);
        head.Margin = new Thickness(0, 6, 0, 2);
        if (click != null)
        {
            head.Cursor = Cursors.Hand;
            head.Background = Brushes.Transparent;
            head.MouseLeftButtonUp += (_, _) => click();
        }
        return head;
    }

    /// <summary>
    /// One indented, clickable entry under a SubHead. The tooltip repeats name and info in full,
    /// since the name may be trimmed.
    /// </summary>
    static FrameworkElement Line(string glyph, string name, string info, Brush infoBrush, System.Action click)
    {
        var row = new DockPanel
        {
            Margin = new Thickness(22, 1, 0, 1),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            ToolTip = name + " – " + info
        };
        var icon = Icons.Glyph(glyph, 12, null, null, 0);
        icon.Opacity = 0.6;
        icon.Margin = new Thickness(0, 0, 8, 0);
        // Dock order matters: icon left, info right, and the name added last fills what remains
        // and is trimmed with an ellipsis. A long name therefore shrinks instead of pushing the
        // info text out.
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var right = new TextBlock
        {
            Text = info, Foreground = infoBrush, FontSize = 12,
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        row.Children.Add(new TextBlock
        {
            Text = name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        });
        row.MouseLeftButtonUp += (_, _) => click();
        return row;
    }

    /// <summary>
    /// Same 22-pixel indent as the Line rows, so the "… weitere" link lines up under them.
    /// </summary>
    static FrameworkElement More(string text, System.Action click)
    {
        var t = new TextBlock
        {
            Text = text, Foreground = Theme.Accent, Cursor = Cursors.Hand,
            Margin = new Thickness(22, 1, 0, 2), FontSize = 12
        };
        t.MouseLeftButtonUp += (_, _) => click();
        return t;
    }

    /// <summary>
    /// The "empty" flag replaces all cards with a message. _state was collapsed by ShowAsync and is
    /// made visible again here.
    /// </summary>
    void BuildCards(JsonNode d)
    {
        _cards.Children.Clear();
        if (J.B(d, "empty"))
        {
            _state.Text = Lang.T("Keine Systeme im Scan.");
            _state.Visibility = Visibility.Visible;
            return;
        }

        // The "Heute zu tun" card always comes first and draws on AppState's server rows, not on
        // d.
        _cards.Children.Add(TodayCard());

        // Dringendste Massnahmen
        var plan = new StackPanel();
        foreach (var p in J.A(d, "topPlan"))
        {
            var row = new DockPanel
            {
                Margin = new Thickness(0, 2, 0, 2),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };
            // The fixed badge width of 64 keeps the topics aligned across rows. Only "Mittel" gets
            // black text, all other severities white.
            var sev = J.S(p, "sev");
            var badge = new Border
            {
                Background = Theme.Sev(sev),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 0, 6, 1),
                Margin = new Thickness(0, 0, 8, 0),
                Width = 64,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = sev,
                    Foreground = sev == "Mittel" ? Brushes.Black : Brushes.White,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            var affected = new TextBlock
            {
                Text = $"{J.I(p, "affected", 0)}×",
                Opacity = 0.6,
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 11.5
            };
            // In a DockPanel the first right-docked child sits at the far right, so a state mark
            // added later appears just left of this count.
            DockPanel.SetDock(affected, Dock.Right);
            row.Children.Add(affected);
            var state = J.S(p, "state");
            // Only the states "neu" and "wieder aufgetreten" get a mark. Every other state shows
            // none.
            if (state == "wieder aufgetreten" || state == "neu")
            {
                var mark = new Border
                {
                    Background = state == "neu" ? Theme.Info : Theme.Crit,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(5, 0, 5, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    ToolTip = state == "neu" ? Lang.T("seit dem letzten Scan neu") : Lang.T("war behoben und ist wieder aufgetreten"),
                    Child = new TextBlock
                    {
                        Text = state == "neu" ? "neu" : "wieder",
                        Foreground = Brushes.White,
                        FontSize = 10.5
                    }
                };
                DockPanel.SetDock(mark, Dock.Right);
                row.Children.Add(mark);
            }
            row.Children.Add(new TextBlock
            {
                Text = $"{J.I(p, "nr", 0)}. {J.S(p, "topic")}",
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = $"{J.S(p, "topic")}\n{J.S(p, "category")} · {J.S(p, "when")}"
            });
            // The number is captured in a local so that each row's handler opens the plan at its
            // own entry.
            var nr = J.I(p, "nr", 0);
            row.MouseLeftButtonUp += (_, _) => Nav.Go("plan", nr);
            plan.Children.Add(row);
        }
        // The "all measures" link is added even when topPlan is empty. Its count comes from
        // planCount, not from the number of rows shown.
        var all = new TextBlock
        {
            Text = Lang.F("Alle {0} Massnahmen anzeigen →", J.I(d, "planCount", 0)),
            Foreground = Theme.Accent,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 6, 0, 0)
        };
        all.MouseLeftButtonUp += (_, _) => Nav.Go("plan");
        plan.Children.Add(all);
        // The link to completed measures appears only when at least one is done.
        var done = J.I(d, "planDone", 0);
        if (done > 0)
        {
            var doneLink = new TextBlock
            {
                Text = Lang.F("{0} Massnahme(n) erledigt – anzeigen →", done),
                Foreground = Theme.Ok,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 12,
                ToolTip = Lang.T("Massnahmen, deren Befunde alle behoben sind")
            };
            doneLink.MouseLeftButtonUp += (_, _) => Nav.Go("plan", "erledigt");
            plan.Children.Add(doneLink);
        }
        _cards.Children.Add(ListUi.Card(Lang.T("Dringendste Massnahmen"),
            Lang.T("Zusammengefasste Probleme, sortiert nach Schweregrad und Anzahl betroffener Systeme."),
            plan, 470, "\uE9D5"));

        // Systeme mit den meisten Problemen
        var top = new HBarChart
        {
            LabelWidth = 160, TextWidth = 90,
            Items = J.A(d, "topSystems").Select(t => new BarItem
            {
                Label = J.S(t, "name"),
                Text = $"{J.I(t, "crit", 0)} K · {J.I(t, "high", 0)} H · {J.I(t, "med", 0)} M",
                Tag = J.S(t, "name"),
                Parts = new List<(double, string, string)>
                {
                    (J.I(t, "crit", 0), "#C62828", Lang.F("{0} kritisch", J.I(t, "crit", 0))),
                    (J.I(t, "high", 0), "#EF6C00", Lang.F("{0} hoch", J.I(t, "high", 0))),
                    (J.I(t, "med", 0), "#F9A825", Lang.F("{0} mittel", J.I(t, "med", 0)))
                }
            }).ToList()
        };
        // Each bar stacks critical, high and medium counts in red, orange and yellow. Tag holds
        // the system name, so a click opens the systems list for that system.
        top.ItemClicked += it => Nav.Go("systems", it.Tag as string);
        // With no top systems, a placeholder replaces the chart that was just built.
        UIElement topBody = J.A(d, "topSystems").Count > 0 ? top : ListUi.Empty(Lang.T("– keine Probleme –"));
        _cards.Children.Add(ListUi.Card(Lang.T("Systeme mit den meisten Problemen"),
            Lang.T("Klick öffnet das System."), topBody, 470, null));

        // Probleme je Kategorie
        var categories = new HBarChart { LabelWidth = 150, TextWidth = 100, Items = BarItem.FromBars(d["categories"]) };
        // Clicking a category filters the findings with "kategorie:" followed by the bar's label.
        categories.ItemClicked += it => Nav.Go("findings", "kategorie:" + it.Label);
        _cards.Children.Add(ListUi.Card(Lang.T("Probleme je Kategorie"),
            Lang.T("Gestapelt nach Schweregrad (rot kritisch, orange hoch, gelb mittel, grau Info). Klick filtert die Probleme."),
            categories, 470, null));

        // Systeme je Schicht und Zustand
        var layers = new HBarChart { LabelWidth = 150, TextWidth = 90, Items = BarItem.FromBars(d["layers"]) };
        // The layer chart gets no click handler, so its bars only show tooltips.
        _cards.Children.Add(ListUi.Card(Lang.T("Systeme je Schicht und Zustand"),
            Lang.T("Farbe = dringendstes Problem des Systems; grau = nicht erreichbar, hellgrau = nicht gescannt."),
            layers, 470, null));

        // Scan-Ergebnis
        var scanStatus = new HBarChart { LabelWidth = 170, TextWidth = 50, Items = BarItem.FromCols(d["scanStatus"]) };
        // Every scan-status bar leads to the unfiltered systems list.
        scanStatus.ItemClicked += it => Nav.Go("systems");
        _cards.Children.Add(ListUi.Card(Lang.T("Scan-Ergebnis"),
            Lang.T("Tooltip zeigt die betroffenen Systeme."), scanStatus, 470, null));

        // Zertifikatsabläufe je Monat
        var certMonths = new ColumnChart { ChartHeight = 90, Items = BarItem.FromCols(d["certMonths"]) };
        // Any month column opens the certificate page without a filter.
        certMonths.ItemClicked += it => Nav.Go("certs");
        _cards.Children.Add(ListUi.Card(Lang.T("Zertifikatsabläufe je Monat"),
            Lang.T("Zertifikate mit privatem Schlüssel sowie Stamm-/Zwischenzertifikate; rot = abgelaufen bzw. dieser Monat."),
            certMonths, 470, null));

        // Volumes mit dem wenigsten freien Platz
        var volumes = new HBarChart { LabelWidth = 190, TextWidth = 80, Scale = 100, Items = BarItem.FromBars(d["volumes"]) };
        // Navigates only when the bar's Tag is a JSON node with a non-empty server. Other bars
        // ignore the click.
        volumes.ItemClicked += it =>
        {
            if (it.Tag is JsonNode v && J.S(v, "server").Length > 0)
                Nav.Go("systems", J.S(v, "server"));
        };
        // Same placeholder pattern as the top systems card when there are no volumes.
        UIElement volumesBody = J.A(d, "volumes").Count > 0 ? volumes : ListUi.Empty(Lang.T("– keine Daten –"));
        _cards.Children.Add(ListUi.Card(Lang.T("Volumes mit dem wenigsten freien Platz"),
            Lang.T("Balken = belegt; rot < 10 % frei, orange < 20 % frei."), volumesBody, 470, null));

        // Betriebssysteme
        var os = new HBarChart { LabelWidth = 200, TextWidth = 40, Items = BarItem.FromCols(d["os"]) };
        // The operating system and role charts both lead to the unfiltered systems list.
        os.ItemClicked += it => Nav.Go("systems");
        _cards.Children.Add(ListUi.Card(Lang.T("Betriebssysteme"),
            Lang.T("Rot = ohne Support, orange = Support endet bald."), os, 470, null));

        // Erkannte Rollen
        var roles = new HBarChart { LabelWidth = 150, TextWidth = 40, Items = BarItem.FromCols(d["roles"]) };
        // The roles card is given an empty description string.
        roles.ItemClicked += it => Nav.Go("systems");
        _cards.Children.Add(ListUi.Card(Lang.T("Erkannte Rollen"), "", roles, 470, null));
    }
}
