using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Lists;

namespace ValsaNex.Features.Graph;

/// <summary>
/// Virtualisierung: links der Baum aus vCenter/ESXi, Proxmox-Knoten und Hyper-V-Hosts mit
/// Clustern, VMs und Datastores, rechts die Abschnitte zum gewählten Knoten. Sprungziele: ein
/// Name (vCenter, ESXi, VM), „px:“ + Proxmox-Knoten, „hv:“ + Hyper-V-Host.
/// </summary>
[Page("vmware", "Virtualisierung", "\uE964", 300, Group = "Server & Speicher")]
public sealed class VmwarePage : UserControl, IPage, ISmokePage
{
    private readonly TreeView _tree = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly ContentControl _treeHost = new() { Focusable = false };
    private readonly TextBlock _sum = new() { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBlock _dTitle = new() { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _dSub = new() { Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
    private readonly ContentControl _detail = new() { Focusable = false };
    private List<VmNode> _roots = [];
    private bool _dirty = true;
    private int _tok, _dTok;
    private string? _shown;

    public VmwarePage()
    {
        var head = new StackPanel();
        head.Children.Add(Icons.Titled("\uE964", new TextBlock { Text = Lang.T("Virtualisierung"), Style = (Style)Application.Current.FindResource("PageTitle") }));
        head.Children.Add(_sum);

        var split = ListUi.TreeDetail(_treeHost, _dTitle, _dSub, _detail);

        var root = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(split);
        Content = root;

        ListUi.NodeTree(_tree, new Binding(nameof(VmNode.Kind)) { Converter = IconConverter.Instance });
        _tree.SelectedItemChanged += async (_, e) => { if (e.NewValue is VmNode n) await ShowDetail(n); };

        _dTitle.Text = Lang.T("Kein Objekt gewählt");
        _dSub.Text = Lang.T("Links einen Eintrag auswählen.");
    }

    public void Invalidate() => _dirty = true;

    public IEnumerable<object> SmokeArgs()
    {
        if (AppState.Systems.FirstOrDefault(s => s.Value is "ESXi" or "vCenter").Key is { } host) yield return host;
    }

    public async Task ShowAsync(object? arg)
    {
        if (_dirty)
        {
            // A newer load started while this one awaited wins; this one stops before touching the tree.
            int tok = ++_tok;
            _treeHost.Content = ListUi.Empty(Lang.T("Lade …"));
            var r = await AppState.TryCall("vmTree");
            if (tok != _tok) return;
            // On failure the page stays dirty, so the next visit tries again.
            if (r is null) { _treeHost.Content = ListUi.Empty(Lang.T("Daten konnten nicht geladen werden (Details im Protokoll).")); return; }
            _dirty = false;
            _shown = null;
            _sum.Text = J.S(r, "summary");
            _roots = J.A(r, "nodes").Select(n => Node(n, 0)).ToList();
            _tree.ItemsSource = _roots;
            _treeHost.Content = _roots.Count > 0 ? _tree : ListUi.Empty(J.S(r, "info"));
        }
        if (arg is not string a || a.Length == 0) return;
        // "px:" (Proxmox node) and "hv:" (Hyper-V host) come from the system details; a bare name
        // (vCenter, ESXi, or a VM from "vm:") is looked up on every platform.
        string? platform = a.StartsWith("px:") ? "proxmox" : a.StartsWith("hv:") ? "hyperv" : null;
        string name = platform == null ? a : a[3..];
        var path = PathTo(_roots, n => (platform == null || n.Platform == platform)
            && (string.Equals(n.Id, name, StringComparison.OrdinalIgnoreCase) || string.Equals(n.Text, name, StringComparison.OrdinalIgnoreCase)));
        if (path is null)
        {
            _dTitle.Text = platform switch
            {
                "proxmox" => Lang.F("Proxmox-Knoten {0} nicht gefunden.", name),
                "hyperv" => Lang.F("Hyper-V-Host {0} nicht gefunden.", name),
                _ => Lang.F("Host {0} nicht gefunden.", name),
            };
            _dSub.Text = "";
            _detail.Content = null;
            return;
        }
        // VmNode raises no change events, so the flags are set first and the tree is bound anew to show them.
        if (_tree.SelectedItem is VmNode old) old.IsSelected = false;
        foreach (var p in path) p.IsExpanded = true;
        path[^1].IsSelected = true;
        _tree.ItemsSource = null;
        _tree.ItemsSource = _roots;
        await ShowDetail(path[^1]);
    }

    private static VmNode Node(JsonNode? n, int level)
    {
        var vm = new VmNode
        {
            Id = J.S(n, "id"), Text = J.S(n, "text"), Suffix = J.S(n, "suffix"),
            Kind = J.S(n, "kind"), Platform = J.S(n, "platform"),
            Color = Theme.Brush(J.S(n, "color")) ?? Theme.Fore,
            Weight = level == 0 ? FontWeights.SemiBold : FontWeights.Normal,
        };
        foreach (var k in J.A(n, "kids")) vm.Children.Add(Node(k, level + 1));
        return vm;
    }

    /// <summary>Weg von der Wurzel bis zum ersten passenden Knoten, sonst null.</summary>
    private static List<VmNode>? PathTo(IEnumerable<VmNode> nodes, Func<VmNode, bool> match)
    {
        foreach (var n in nodes)
        {
            if (match(n)) return [n];
            if (PathTo(n.Children, match) is { } p) { p.Insert(0, n); return p; }
        }
        return null;
    }

    private async Task ShowDetail(VmNode n)
    {
        if (n.Id == _shown) return;
        // Set before the await, so the selection event for the same node does not load it twice.
        _shown = n.Id;
        int tok = ++_dTok;
        _dTitle.Text = n.Text;
        _dSub.Text = Lang.T("Lade Details …");
        var d = await AppState.TryCall("vmDetail", new { id = n.Id });
        if (tok != _dTok) return;
        // Clearing the shown id lets the same node be retried after a failed load.
        if (d is null) { _dSub.Text = Lang.T("Details konnten nicht geladen werden."); _detail.Content = null; _shown = null; return; }
        _dTitle.Text = J.S(d, "title", n.Text);
        _dSub.Text = J.S(d, "sub");
        _detail.Content = SectionsView.BuildScroll(UiSection.ListFrom(d["sections"]), 360);
    }
}
