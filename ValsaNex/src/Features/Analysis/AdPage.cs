using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Lists;

namespace ValsaNex.Features.Analysis;

/// <summary>
/// AD-Browser: links der Baum der Domäne (OUs, Benutzer, Gruppen, Computer, GPOs), rechts die
/// Abschnitte zum gewählten Objekt. Sprungziele „user:…“, „group:…“, „gpo:…“ oder ein Name
/// wählen den Knoten im Baum.
/// </summary>
[Page("ad", "Active Directory", Symbols.User, 110, Group = "Inventar")]
public sealed class AdPage : UserControl, IPage, ISmokePage
{
    private readonly TreeView _tree = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly ContentControl _treeHost = new() { Focusable = false };
    private readonly TextBlock _sum = new() { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBlock _dTitle = new() { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _dSub = new() { Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
    private readonly ContentControl _detail = new() { Focusable = false };
    private List<AdNodeVm> _roots = [];
    private bool _dirty = true;
    private int _tok, _dTok;
    private string? _shown;

    /// <summary>Symbol eines Knotens nach Objektart, sonst nach Art; ohne Treffer ein Ordner (OU, Container).</summary>
    public static string GlyphFor(AdNodeVm n) => Icons.TryFor(n.Type) ?? Icons.TryFor(n.Kind) ?? "\uE8B7";

    public AdPage()
    {
        var head = new StackPanel();
        head.Children.Add(Icons.Titled(Symbols.User, new TextBlock { Text = "Active Directory", Style = (Style)Application.Current.FindResource("PageTitle") }));
        head.Children.Add(_sum);

        var split = ListUi.TreeDetail(_treeHost, _dTitle, _dSub, _detail);

        var root = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(split);
        Content = root;

        ListUi.NodeTree(_tree, new Binding(nameof(AdNodeVm.Glyph)));
        // A domain holds thousands of objects, so only the visible rows get containers.
        VirtualizingPanel.SetIsVirtualizing(_tree, true);
        _tree.SelectedItemChanged += async (_, e) => { if (e.NewValue is AdNodeVm n) await ShowDetail(n); };

        _dTitle.Text = Lang.T("Kein Objekt gewählt");
        _dSub.Text = Lang.T("Links einen Eintrag auswählen.");
    }

    public void Invalidate() => _dirty = true;

    public IEnumerable<object> SmokeArgs() { yield return "user:administrator"; }

    public async Task ShowAsync(object? arg)
    {
        if (_dirty)
        {
            // A newer load started while this one awaited wins; this one stops before touching the tree.
            int tok = ++_tok;
            _treeHost.Content = ListUi.Empty(Lang.T("Lade AD-Daten …"));
            var r = await AppState.TryCall("adTree");
            if (tok != _tok) return;
            // On failure the page stays dirty, so the next visit tries again.
            if (r is null) { _treeHost.Content = ListUi.Empty(Lang.T("AD-Daten konnten nicht geladen werden (Details im Protokoll).")); return; }
            _dirty = false;
            _shown = null;
            _sum.Text = J.S(r, "summary");
            _roots = J.A(r, "nodes").Select(n => Node(n, null)).ToList();
            _tree.ItemsSource = _roots;
            _treeHost.Content = _roots.Count > 0 ? _tree : ListUi.Empty(J.S(r, "info"));
        }
        if (arg is not string a || a.Length == 0) return;
        // "user:", "group:" and "gpo:" name the kind (Nav.GoTarget); any other argument is looked up in every kind.
        int i = a.IndexOf(':');
        string? kind = i > 0 && a[..i] is "user" or "group" or "gpo" ? a[..i] : null;
        string name = kind == null ? a : a[(i + 1)..];
        var hit = Find(_roots, n => (kind == null || n.Kind == kind)
            && (string.Equals(n.Id, name, StringComparison.OrdinalIgnoreCase) || string.Equals(n.Text, name, StringComparison.OrdinalIgnoreCase)));
        if (hit is null)
        {
            _dTitle.Text = Lang.F("AD-Knoten nicht gefunden: {0}", name);
            _dSub.Text = "";
            _detail.Content = null;
            return;
        }
        for (var p = hit.Parent; p != null; p = p.Parent) p.IsExpanded = true;
        hit.IsSelected = true;
        // The selection event comes only once the node has a container, so the detail is loaded here as well.
        await ShowDetail(hit);
    }

    private static AdNodeVm Node(JsonNode? n, AdNodeVm? parent)
    {
        var vm = new AdNodeVm
        {
            Id = J.S(n, "id"), Text = J.S(n, "text"), Suffix = J.S(n, "suffix"),
            Kind = J.S(n, "kind"), Type = J.S(n, "type"),
            Color = Theme.Brush(J.S(n, "color")) ?? Theme.Fore,
            Weight = parent == null ? FontWeights.SemiBold : FontWeights.Normal,
            Parent = parent,
        };
        foreach (var k in J.A(n, "kids")) vm.Children.Add(Node(k, vm));
        return vm;
    }

    private static AdNodeVm? Find(IEnumerable<AdNodeVm> nodes, Func<AdNodeVm, bool> match)
    {
        foreach (var n in nodes)
        {
            if (match(n)) return n;
            if (Find(n.Children, match) is { } hit) return hit;
        }
        return null;
    }

    private async Task ShowDetail(AdNodeVm n)
    {
        if (n.Id == _shown) return;
        // Set before the await, so the selection event for the same node does not load it twice.
        _shown = n.Id;
        int tok = ++_dTok;
        _dTitle.Text = n.Text;
        _dSub.Text = Lang.T("Lade Details …");
        // Users and groups have their own engine commands (the assistant asks them too); every other object goes through adObject.
        var d = await AppState.TryCall(n.Kind switch { "user" => "adUser", "group" => "adGroup", _ => "adObject" }, new { id = n.Id });
        if (tok != _dTok) return;
        // Clearing the shown id lets the same node be retried after a failed load.
        if (d is null) { _dSub.Text = Lang.T("Details konnten nicht geladen werden."); _detail.Content = null; _shown = null; return; }
        _dTitle.Text = J.S(d, "title", n.Text);
        _dSub.Text = J.S(d, "sub");
        _detail.Content = SectionsView.BuildScroll(UiSection.ListFrom(d["sections"]), 360);
    }
}
