using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Analysis;

/// <summary>
/// «VLANs (Ende zu Ende)» – links alle VLANs, rechts die Prüfkette des gewählten VLANs:
/// Geräte → Ports → Netz/Gateway → DHCP → DNS. Ziel „vlan:…“ wählt das VLAN per Nummer oder Name.
/// </summary>
[Page("vlans", "VLANs", "\uE839", 240, Group = "Netzwerk")]
public sealed class VlansPage : UserControl, IPage
{
    // The list/detail view is the one the permissions page uses: list call, detail call by _Id,
    // selection by _Id or the "VLAN" column.
    private readonly AdListDetailView _view = new("vlans", "vlan", "VLAN", Lang.T("Filtern …"),
        withGraph: true, serverText: false, emptyDetail: Lang.T("Kein VLAN gewählt"));

    public VlansPage()
    {
        var head = new StackPanel();
        head.Children.Add(Icons.Titled("\uE839", new TextBlock { Text = Lang.T("VLANs"), Style = (Style)Application.Current.FindResource("PageTitle") }));
        head.Children.Add(new TextBlock { Text = Lang.T("Ende-zu-Ende-Prüfung je VLAN: Switches, Ports, Uplinks, Netz/Gateway, DHCP, DNS."),
            Style = (Style)Application.Current.FindResource("Muted"), TextWrapping = TextWrapping.Wrap });
        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);
        dock.Children.Add(_view);
        Content = dock;
    }

    public void Invalidate() => _view.Invalidate();

    public Task ShowAsync(object? arg) => _view.ShowAsync(arg as string);
}
