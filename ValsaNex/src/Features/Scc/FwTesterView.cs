/*
 * Collects a test flow (source, destination, protocol, port and optional zones), sends it as one
 * "fwTest" call through AppState.TryCall, and renders the returned verdict, path strip and result
 * sections. The constructor builds the form and seeds the protocol and zone boxes. Prefill can set
 * the fields before RunAsync runs. Each run rebuilds the output from scratch, fills the zone lists
 * from the first successful response, and wires the hit grid to the shared rule popup. After each
 * successful run, a one-line summary is stored in the static LastSmoke.
 */
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Analysis;
using static ValsaNex.Core.Lang;

namespace ValsaNex.Features.Scc;

/// <summary>Offline policy smoke test for a firewall: source / destination / protocol / port plus source &
/// destination zone are checked read-only against the parsed rules (prefilter, then access policy, in
/// order) and the deciding rule is highlighted. Zones are derived from the firewall's interface networks,
/// routes, VPN pools and site-to-site networks – or prefilled. Drilling down reuses the same inline rule
/// popup as the firewall tabs (<see cref="FwRuleDetail"/>), so you never have to leave the tester.</summary>
internal sealed class FwTesterView : ScrollViewer
{
    /// <summary>
    /// Firewall identifier, sent with every test call and with every rule-detail lookup.
    /// </summary>
    private readonly string _fw;
    private readonly TextBox _src, _dst, _port;
    private readonly ComboBox _proto, _sz, _dz;
    /// <summary>
    /// Result area; RunAsync empties it at the start of a run and again once the response arrives.
    /// </summary>
    private readonly StackPanel _out = new StackPanel();
    /// <summary>
    /// One popup instance, placed below the results and reused by every hit-grid selection across
    /// runs.
    /// </summary>
    private readonly FwRuleDetail _detail;

    public FwTesterView(string fw, System.Action<string> openObject, System.Action<string> openRule)
    {
        _fw = fw;
        _detail = new FwRuleDetail(openObject, openRule);
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var content = new StackPanel { Margin = new Thickness(0, 0, 8, 8) };
        content.Children.Add(FwUi.Muted(T("Prüft offline gegen die gelesenen Regeln (Prefilter, dann Zugriffsrichtlinie in Reihenfolge). Zonen werden aus den Schnittstellennetzen, Routen, VPN-Pools und Site-to-Site-Netzen der Firewall abgeleitet – oder hier vorgegeben.")));
        var fields = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
        fields.Children.Add(LabeledField(T("Quelle (IP)"), _src = new TextBox { Width = 150, Padding = new Thickness(6, 4, 6, 4) }));
        fields.Children.Add(LabeledField(T("Ziel (IP)"), _dst = new TextBox { Width = 150, Padding = new Thickness(6, 4, 6, 4) }));
        fields.Children.Add(LabeledField(T("Protokoll"), _proto = new ComboBox { Width = 96 }));
        fields.Children.Add(LabeledField(T("Port / ICMP-Typ"), _port = new TextBox { Width = 70, Padding = new Thickness(6, 4, 6, 4) }));
        fields.Children.Add(LabeledField(T("Quellzone"), _sz = new ComboBox { Width = 150 }));
        fields.Children.Add(LabeledField(T("Zielzone"), _dz = new ComboBox { Width = 150 }));
        var test = new Button { Content = Icons.WithText("\uE9D5", T("Prüfen")), Padding = new Thickness(14, 5, 14, 5), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6), IsDefault = true };
        // IsDefault lets Enter in any field start a run, the same as clicking the button.
        test.Click += async (_, _) => await RunAsync();
        fields.Children.Add(test);
        content.Children.Add(fields);
        content.Children.Add(_out);
        content.Children.Add(_detail);
        Content = content;

        // Index 0 makes TCP the default; "beliebig" is sent to the core as "ANY".
        foreach (var p in new[] { "TCP", "UDP", "ICMP", "beliebig" }) _proto.Items.Add(p);
        _proto.SelectedIndex = 0;
        // Index 0 stands for automatic derivation. RunAsync sends an empty zone for it, and the
        // zone-list fill check relies on this being the only entry until zones arrive.
        _sz.Items.Add("(automatisch)");
        _dz.Items.Add("(automatisch)");
        _sz.SelectedIndex = 0;
        _dz.SelectedIndex = 0;
    }

    /// <summary>Prefills a counterpart-detail's test panel: its known endpoint as source/destination plus the
    /// selected peer/NAT connection's protocol/ports (port range "443-445" or a single "443").</summary>
    public void Prefill(string src, string dst, string proto, string port)
    {
        // Null inputs become empty strings, so RunAsync can trim the fields without checks.
        _src.Text = src ?? "";
        _dst.Text = dst ?? "";
        _port.Text = port ?? "";
        if (!string.IsNullOrEmpty(proto))
        {
            // The match ignores case, so "tcp" selects TCP, while an unknown value such as "GRE"
            // falls back to "beliebig". The port text is not validated here.
            var p = proto.ToUpperInvariant();
            _proto.SelectedItem = p is "TCP" or "UDP" or "ICMP" ? p : "beliebig";
        }
    }

    public async Task RunAsync()
    {
        // Placeholder shown while the call is pending; it is cleared again when the response
        // arrives.
        _out.Children.Clear();
        _out.Children.Add(FwUi.Muted(T("Prüfe …")));
        var p = _proto.SelectedItem as string ?? "TCP";
        if (p == "beliebig") p = "ANY";
        // An empty zone asks the core to derive the zone itself.
        var sz = _sz.SelectedIndex > 0 ? _sz.SelectedItem as string : "";
        var dz = _dz.SelectedIndex > 0 ? _dz.SelectedItem as string : "";
        var r = await AppState.TryCall("fwTest", new { fw = _fw, src = _src.Text.Trim(), dst = _dst.Text.Trim(), proto = p, port = _port.Text.Trim(), sz, dz }, false);
        _out.Children.Clear();
        // A null response ends the run early, which leaves LastSmoke at its previous value.
        if (r is null) { _out.Children.Add(FwUi.Muted(T("Prüfung fehlgeschlagen."))); return; }

        // fill zone lists from the core derivation (once)
        if (_sz.Items.Count <= 1)
            foreach (var z in J.Strings(r, "zones")) { _sz.Items.Add(z); _dz.Items.Add(z); }

        bool allowed = J.B(r, "allowed");
        int cond = J.I(r, "conditional");
        // Green means allowed and red means blocked. Grey means no decision, but the headline text
        // still follows "allowed".
        var col = J.B(r, "decided") ? (allowed ? "#2E7D32" : "#C62828") : "#78909C";
        var verdict = new Border
        {
            Background = Theme.Brush(col), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 4, 0, 8)
        };
        var lines = new StackPanel();
        lines.Children.Add(new TextBlock { Text = (allowed ? T("✓ Erlaubt – ") : T("✗ Blockiert – ")) + J.S(r, "verdict"), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap });
        // "via" is split on "; ", so "A; B" gives two hit lines, and an empty value gives none.
        foreach (var via in J.S(r, "via").Split("; ", System.StringSplitOptions.RemoveEmptyEntries))
            lines.Children.Add(new TextBlock { Text = Lang.F("Treffer: {0}", via), Foreground = Brushes.White, Opacity = 0.95, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        // Counts earlier rules whose match depends on open conditions; the line appears only when
        // there is at least one.
        if (cond > 0)
            lines.Children.Add(new TextBlock { Text = Lang.F("{0} Regel(n) davor greifen eventuell – abhängig von offenen Bedingungen (siehe Tabelle).", cond), Foreground = Brushes.White, Opacity = 0.9, TextWrapping = TextWrapping.Wrap });
        verdict.Child = lines;
        _out.Children.Add(verdict);
        _out.Children.Add(PathStrip.Build(r["path"], false));
        // The sections appear in a fixed order. Only an empty "after" section is dropped; "steps"
        // and "hits" are shown even when empty.
        foreach (var name in new[] { "steps", "hits", "after" })
        {
            var s = UiSection.From(r[name]);
            if (s.Rows.Count == 0 && name == "after") continue;
            if (name == "hits") // the hit list gets click-to-open rule detail, and the deciding rule is
            {                   // selected (as on the firewall tabs)
                _out.Children.Add(FwUi.Head(s.Title, 13.5));
                if (!string.IsNullOrEmpty(s.Note)) _out.Children.Add(FwUi.Muted(s.Note));
                var dgHits = Grids.Create(s, 260, false);
                // Selecting a row with a non-empty _Key opens that rule's detail. The programmatic
                // selection below also fires this handler, so the deciding rule opens
                // automatically.
                dgHits.SelectionChanged += async (_, _) =>
                {
                    if (dgHits.SelectedItem is DataRowView rv) { var key = FwUi.Cell(s, rv, "_Key"); if (key.Length > 0) await _detail.ShowAsync(_fw, key); }
                };
                _out.Children.Add(dgHits);
                if (s.Rows.Count > 0)
                {
                    // The response "key" is matched against each row's _Key, and only the first
                    // matching row is selected.
                    var decisive = J.S(r, "key");
                    foreach (var o in dgHits.Items)
                        if (o is DataRowView rv && FwUi.Cell(s, rv, "_Key") == decisive) { dgHits.SelectedItem = rv; break; }
                }
            }
            else _out.Children.Add(SectionsView.BuildSection(s, 220));
        }
        _out.Children.Add(FwUi.Muted(J.S(r, "note")));
        // Example result: "erlaubt: X (bedingt 2, Treffer 5) – A; B". The hit count is read again
        // from the "hits" section.
        LastSmoke = Lang.F("{0}: {1} (bedingt {2}, Treffer {3}){4}", allowed ? "erlaubt" : "blockiert",
            J.S(r, "verdict"), cond, UiSection.From(r["hits"]).Rows.Count,
            J.S(r, "via").Length > 0 ? " – " + J.S(r, "via") : "");
    }
    /// <summary>
    /// Static field, so it is shared by all instances and overwritten by each completed run.
    /// </summary>
    public static string LastSmoke = "";

    /// <summary>
    /// Wraps a control with a small dimmed caption above it, inside a panel with right and bottom
    /// spacing.
    /// </summary>
    internal static FrameworkElement LabeledField(string label, FrameworkElement c)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Opacity = 0.75, Margin = new Thickness(0, 0, 0, 2) });
        panel.Children.Add(c);
        return panel;
    }
}
