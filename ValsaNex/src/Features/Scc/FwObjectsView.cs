using System.Data;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Scc;

/// <summary>Objekte einer Firewall (Netze, Dienste, Gruppen) mit Filter; ein Klick zeigt Aufbau bis zu den Adressen und wo das Objekt verwendet wird.</summary>
internal sealed class FwObjectsView : Grid
{
    /// <summary>Selbsttest: Kopf und Aufbau des zuletzt gezeigten Objekts.</summary>
    public static string LastSmoke = "";

    readonly string? _fw;
    readonly TextBox _filter = new() { Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 6), ToolTip = Lang.T("Objekte filtern (Name, Typ, Wert, „unbenutzt“, „doppelt“ …)") };
    readonly StackPanel _list = new(), _detail = new();
    readonly List<(UiSection S, DataGrid G)> _tables = new();
    bool _loaded;
    int _tok;

    public FwObjectsView(string? fw)
    {
        _fw = fw;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new DockPanel();
        DockPanel.SetDock(_filter, Dock.Top);
        left.Children.Add(_filter);
        left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Children.Add(left);
        var right = new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(12, 0, 0, 0) };
        SetColumn(right, 1); Children.Add(right);
        _detail.Children.Add(FwUi.Muted(Lang.T("Objekt in der Tabelle anklicken: Aufbau bis zu den Adressen und wo es verwendet wird.")));
    }

    /// <summary>Objektliste einmal laden.</summary>
    public async Task LoadAsync()
    {
        if (_loaded) return;
        _loaded = true;
        var r = await AppState.TryCall("fwObjects", new { fw = _fw });
        if (r == null) { _list.Children.Add(FwUi.Muted(Lang.T("Objekte konnten nicht geladen werden."))); _loaded = false; return; }
        foreach (var s in UiSection.ListFrom(r["sections"]))
        {
            if (s.Title.Length > 0) _list.Children.Add(FwUi.Head(Lang.F("{0} Objekte", s.Title), 13.5));
            var g = FwUi.Table(s, _filter);
            var sec = s;
            g.SelectionChanged += async (_, _) => { if (g.SelectedItem is DataRowView v) await ShowAsync(FwUi.Cell(sec, v, "_Id")); };
            _tables.Add((s, g));
            _list.Children.Add(g);
        }
    }

    /// <summary>Objekt wählen (Sprungziel); „smoke“ wählt das erste.</summary>
    public async Task SelectAsync(string sub)
    {
        await LoadAsync();
        if (sub == "smoke")
        {
            var first = _tables.FirstOrDefault(x => x.G.Items.Count > 0);
            if (first.G != null) first.G.SelectedIndex = 0;
            return;
        }
        // An id not in the tables is still shown, e.g. an object only nested in groups.
        if (!_tables.Any(x => FwUi.SelectRow(x.G, x.S, "_Id", sub))) await ShowAsync(sub);
    }

    async Task ShowAsync(string id)
    {
        int tk = ++_tok;
        var r = await AppState.TryCall("fwObject", new { fw = _fw, id });
        if (tk != _tok) return;
        _detail.Children.Clear();
        if (r == null) { _detail.Children.Add(FwUi.Muted(Lang.T("Objekt konnte nicht geladen werden."))); return; }
        _detail.Children.Add(FwUi.Head(J.S(r, "title")));
        _detail.Children.Add(FwUi.Head(Lang.T("Aufbau"), 13.5));
        _detail.Children.Add(FwUi.Trees(r["trees"], x => _ = SelectAsync(x)));
        var used = J.A(r, "used");
        _detail.Children.Add(FwUi.Head(Lang.T("Enthalten in: ").TrimEnd(' ', ':'), 13.5));
        _detail.Children.Add(used.Count == 0 ? FwUi.Muted(Lang.T("In dieser Firewall in keiner Regel, NAT-Regel, VPN-Topologie oder Route verwendet.")) : FwUi.Trees(used, x => _ = SelectAsync(x), 1));
        LastSmoke = J.S(r, "title") + ": " + string.Join(" / ", FwUi.TreeLines(r["trees"]).Take(14).Select(l => l.Trim()));
    }
}
