using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Lists;

/// <summary>
/// „Probleme" – alle Befunde des Scans als Tabelle (Core "findings"). Das Argument der Seite
/// filtert: ein Schweregrad („Kritisch", „Hoch" …) oder ein Problem, bzw. <c>spalte:wert</c>
/// wie <c>kategorie:Zeit</c> oder <c>zustand:neu</c>; <c>zustand:behoben</c> zeigt die behobenen.
/// Doppelklick öffnet das betroffene System.
/// </summary>
[Page("findings", "Probleme", "\uE7BA", 20, Group = "Start")]
public sealed class FindingsPage : UserControl, IPage, ISmokePage
{
    private readonly TextBlock _sub;
    private readonly TextBlock _filter;
    private readonly Button _reset;
    private readonly ContentControl _listHost;
    private JsonNode? _data;
    private string? _arg;
    private bool _dirty = true;
    private int _token;

    public FindingsPage()
    {
        _filter = new TextBlock { Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        _reset = ListUi.Button(Lang.T("Alle Filter zurücksetzen"), "\uE711", () => _ = ShowAsync(""));
        _listHost = new ContentControl();
        var root = new DockPanel();
        var header = ListUi.Header(Lang.T("Probleme"), out _sub, Lang.T("Aktive und behobene Probleme"));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        bar.Children.Add(_filter);
        bar.Children.Add(_reset);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_listHost);
        Content = root;
    }

    public void Invalidate() => _dirty = true;

    /// <summary>Smoke: je ein Filter nach Schweregrad, Kategorie und Zustand.</summary>
    public IEnumerable<object> SmokeArgs()
    {
        yield return "Hoch";
        yield return "kategorie:Zeit";
        yield return "zustand:behoben";
    }

    public async Task ShowAsync(object? arg)
    {
        // No argument keeps the current filter (Back, side bar); an empty one clears it.
        if (arg is string a) _arg = a.Trim();
        if (_dirty)
        {
            int token = ++_token;
            _listHost.Content = ListUi.Empty(Lang.T("Lade Probleme …"));
            var d = await AppState.TryCall("findings");
            if (token != _token) return;
            // On failure the page stays dirty, so the next visit tries again.
            if (d == null) { _listHost.Content = ListUi.Empty(Lang.T("Die Probleme konnten nicht geladen werden.")); return; }
            _data = d;
            _dirty = false;
        }
        Show();
    }

    private void Show()
    {
        string arg = _arg ?? "";
        bool resolved = string.Equals(arg, "zustand:behoben", StringComparison.OrdinalIgnoreCase);
        var all = UiSection.From(_data?[resolved ? "resolved" : "table"]);
        var rows = resolved ? all.Rows : Match(all, arg);
        // A search hit may name a resolved finding: a title no active finding has is looked up there.
        if (rows.Count == 0 && !resolved && arg.Length > 0)
        {
            var res = UiSection.From(_data?["resolved"]);
            int prob = res.IndexOf("Problem");
            var hit = prob < 0 ? rows : res.Rows.Where(r => string.Equals(UiSection.CellText(r[prob]), arg, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hit.Count > 0) (all, rows) = (res, hit);
        }
        var shown = new UiSection { Title = all.Title, Note = all.Note, Columns = all.Columns, Rows = rows };
        _filter.Text = Lang.F("{0} Probleme", shown.Rows.Count) + (arg.Length > 0 ? " · " + arg : "");
        _reset.Visibility = arg.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _listHost.Content = shown.Rows.Count > 0 ? Grids.Create(shown)
            : ListUi.Empty(resolved ? Lang.T("Keine behobenen Probleme – behoben ist ein Problem, wenn danach ein OK-Zustand belegt ist, es länger nicht mehr auftrat oder ein späterer Scan es nicht mehr feststellt.")
                : arg.Length > 0 ? Lang.T("Keine Probleme für diese Filter.")
                : Lang.T("Keine Probleme – entweder ist alles in Ordnung oder es wurde noch nicht gescannt."));
    }

    /// <summary>
    /// Zeilen zum Argument: <c>spalte:wert</c> → Zellen der Spalte, die mit dem Wert beginnen
    /// (eine unbekannte Spalte filtert nicht); sonst Schweregrad oder Problem gleich dem Argument.
    /// </summary>
    private static List<object?[]> Match(UiSection s, string arg)
    {
        if (arg.Length == 0) return s.Rows;
        int i = arg.IndexOf(':');
        if (i > 0)
        {
            int c = s.IndexOf(arg[..i]);
            string v = arg[(i + 1)..];
            // Prefix, so "kategorie:Zeit" also takes "Zeitsynchronisation" and "zustand:wieder"
            // takes "wieder aufgetreten".
            return c < 0 ? s.Rows
                : s.Rows.Where(r => UiSection.CellText(r[c]).StartsWith(v, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        int sev = s.IndexOf("Schweregrad"), prob = s.IndexOf("Problem");
        return s.Rows.Where(r => (sev >= 0 && string.Equals(UiSection.CellText(r[sev]), arg, StringComparison.OrdinalIgnoreCase))
                              || (prob >= 0 && string.Equals(UiSection.CellText(r[prob]), arg, StringComparison.OrdinalIgnoreCase))).ToList();
    }
}
