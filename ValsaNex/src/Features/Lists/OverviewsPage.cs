using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ValsaNex.Core;

namespace ValsaNex.Features.Lists;

/// <summary>
/// „Prüfberichte" – die Übersichten aller Prüfmodule über alle Systeme (Core "overviews"), links
/// nach den Bereichen des <see cref="OverviewCatalog"/> geordnet. Argument: der Titel eines
/// Berichts (öffnet ihn) oder <c>cat:&lt;Bereich&gt;</c> (nur die Berichte dieses Bereichs).
/// Über dem Bericht steht seine Kopf-Leiste, die ein Startup einträgt, und der Weg zu seiner Seite.
/// </summary>
[Page("overviews", "Prüfberichte", "\uE9F9", 400, Group = "Auswerten")]
public sealed class OverviewsPage : UserControl, IPage, ISmokePage
{
    /// <summary>Übersichtstitel → Bauplan der Kopf-Leiste; jede Seitenöffnung baut ihre eigene.</summary>
    public static readonly Dictionary<string, Func<FrameworkElement>> HeaderActions = new();

    private readonly TextBlock _sub;
    private readonly ContentControl _head = new() { Focusable = false };
    private readonly ContentControl _body = new() { Focusable = false };
    private readonly SectionsView _view;
    private List<UiTab> _tabs = [];
    /// <summary>Area key of the tabs in the view; "" = all, null = nothing set yet.</summary>
    private string? _area;
    /// <summary>Title whose header is shown, so a selection inside a table does not rebuild it.</summary>
    private string? _headFor;
    private bool _dirty = true;
    private int _token;

    public OverviewsPage()
    {
        // Always the list, since only the list groups the reports by area.
        _view = new SectionsView
        {
            ListThreshold = 0,
            GroupOf = t => OverviewCatalog.AreaOf(t).Title,
            GroupOrder = OverviewCatalog.Areas.Select(a => a.Title).ToArray()
        };
        // The view raises nothing of its own; the list's SelectionChanged bubbles up to here.
        _view.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => ShowHead()));
        var root = new DockPanel();
        var header = ListUi.Header(Lang.T("Prüfberichte"), out _sub,
            Lang.T("Ergebnisse aller Prüfmodule über alle Systeme, nach Bereichen geordnet."));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        DockPanel.SetDock(_head, Dock.Top);
        root.Children.Add(_head);
        root.Children.Add(_body);
        Content = root;
        _body.Content = _view;
    }

    public void Invalidate() => _dirty = true;

    /// <summary>Smoke: ein Bereich und ein Bericht mit eigener Kopf-Leiste.</summary>
    public IEnumerable<object> SmokeArgs()
    {
        yield return "cat:network";
        yield return "Webserver & PHP";
    }

    public async Task ShowAsync(object? arg)
    {
        if (_dirty)
        {
            int token = ++_token;
            _body.Content = ListUi.Empty(Lang.T("Prüfberichte werden berechnet … (beim ersten Mal kann das bei vielen Systemen etwa eine Minute dauern)"));
            var r = await AppState.TryCall("overviews");
            if (token != _token) return;
            // On failure the page stays dirty, so the next visit tries again.
            if (r == null) { _body.Content = ListUi.Empty(Lang.T("Prüfberichte konnten nicht geladen werden.")); return; }
            // AreaOf keeps its first answer per title, so classifying with the module here makes
            // the grouping below agree with the palette's "cat:" entries.
            foreach (var t in J.A(r, "tabs")) OverviewCatalog.AreaOf(J.S(t, "title"), J.S(t, "module"));
            _tabs = UiTab.ListFrom(r["tabs"]);
            _dirty = false;
            _area = null;
        }
        // A title opens its report among all; no argument keeps the area shown last.
        string a = arg as string ?? "";
        string area = a.StartsWith("cat:") ? a[4..] : a.Length > 0 ? "" : _area ?? "";
        if (area != _area)
        {
            _area = area;
            var tabs = area.Length == 0 ? _tabs : _tabs.Where(t => OverviewCatalog.AreaOf(t.Title).Key == area).ToList();
            _view.SetTabs(tabs);
            _body.Content = tabs.Count > 0 ? _view : ListUi.Empty(area.Length > 0
                ? Lang.T("In diesem Bereich gibt es in diesem Scan keine Prüfberichte (oder nur solche mit eigener Seite – Eintrag links öffnet sie).")
                : Lang.T("Keine Daten in diesem Scan"));
            _sub.Text = Lang.F("{0} Prüfbericht{1}{2}", tabs.Count, tabs.Count == 1 ? "" : "e",
                area.Length > 0 ? " · " + OverviewCatalog.Area(area).Title : "");
        }
        if (a.Length > 0 && !a.StartsWith("cat:")) _view.SelectTab(a);
        // Every opening builds its own header, as HeaderActions asks.
        _head.Content = null;
        _headFor = null;
        ShowHead();
    }

    /// <summary>Kopf-Leiste des gewählten Berichts und, wo er eine hat, der Knopf zu seiner Seite.</summary>
    private void ShowHead()
    {
        var title = _view.SelectedTabTitle;
        if (title == _headFor) return;
        _headFor = title;
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        if (title != null && HeaderActions.TryGetValue(title, out var build)) bar.Children.Add(build());
        if (title != null && (OverviewCatalog.OwnPage(title) ?? OverviewCatalog.SeePage(title)) is { } p)
            bar.Children.Add(ListUi.Button(Lang.F("Seite „{0}“ öffnen", p.Name), Icons.For(p.Name), () => Nav.Go(p.Nav),
                Lang.F("Die Seite „{0}“ im Menü zeigt dieses Thema mit Grafik und Details je Gerät.", p.Name)));
        _head.Content = bar.Children.Count > 0 ? bar : null;
    }
}
