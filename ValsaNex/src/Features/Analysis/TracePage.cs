using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Lists;

namespace ValsaNex.Features.Analysis;

/// <summary>
/// „Spurensuche" – alles zu einer IP, MAC, einem Gerätenamen, Konto oder Port (Core "trace"):
/// Hinweise, Anschlussweg und die Ergebnistabellen. Das Argument ist der Suchbegriff.
/// </summary>
[Page("trace", "Spurensuche", "\uE721", 420, Group = "Auswerten")]
public sealed class TracePage : UserControl, IPage, ISmokePage
{
    private readonly QueryBox _query = new("chainPick", Lang.T("IP, MAC, Gerätename, Konto (DOMÄNE\\name) oder „port 1433“")) { Width = 420, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock _title = new() { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _sum = new() { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) };
    private readonly StackPanel _hints = new() { Margin = new Thickness(0, 0, 0, 6) };
    private readonly ContentControl _path = new() { Focusable = false };
    private readonly ContentControl _result = new() { Focusable = false };
    private string? _last;
    private bool _dirty = true;
    private int _token;

    public TracePage()
    {
        var head = new StackPanel();
        head.Children.Add(Icons.Titled("\uE721", new TextBlock { Text = Lang.T("Spurensuche"), Style = (Style)Application.Current.FindResource("PageTitle") }));
        head.Children.Add(new TextBlock { Text = Lang.T("Wo hängt ein Gerät, wer nutzt es, was ist passiert? IP, MAC, Name, Konto oder Port eingeben – die Art wird erkannt, Vorschläge erscheinen beim Tippen."),
            Style = (Style)Application.Current.FindResource("Muted"), TextWrapping = TextWrapping.Wrap });
        var bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        bar.Children.Add(_query);
        bar.Children.Add(ListUi.Button(Lang.T("Spurensuche"), "\uE721", () => _ = Run(_query.Text)));
        head.Children.Add(bar);
        head.Children.Add(_title);
        head.Children.Add(_sum);
        head.Children.Add(_hints);
        head.Children.Add(_path);
        var root = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(_result);
        Content = root;
        _query.Submitted += q => _ = Run(q);
    }

    public void Invalidate() { _dirty = true; QueryBox.Invalidate(); }

    /// <summary>Smoke: der Name des ersten Systems der Liste.</summary>
    public IEnumerable<object> SmokeArgs()
    {
        if (AppState.ServerRows.FirstOrDefault() is { } r) yield return J.S(r, "name");
    }

    public async Task ShowAsync(object? arg)
    {
        if (arg is string q && q.Trim().Length > 0) { _query.Text = q.Trim(); await Run(q); return; }
        // Without a term the last search runs again once a new scan has come in.
        if (_dirty && _last != null) await Run(_last);
        _query.FocusInput();
    }

    private async Task Run(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        _dirty = false;
        _last = text;
        // A reply is shown only if no later search began meanwhile.
        int token = ++_token;
        _title.Text = text;
        _sum.Text = Lang.F("Suche nach „{0}“ in allen Systemen …", text);
        _hints.Children.Clear();
        _path.Content = null;
        _result.Content = null;
        var r = await AppState.TryCall("trace", new JsonObject { ["text"] = text });
        if (token != _token) return;
        // After a failure the page stays dirty, so the next visit without a term tries again.
        if (r == null) { _sum.Text = Lang.F("Die Spurensuche nach „{0}“ ist fehlgeschlagen (Details im Protokoll).", text); _dirty = true; return; }
        _title.Text = J.S(r, "title", text);
        _sum.Text = string.Join("  ·  ", new[] { J.S(r, "sub"), J.S(r, "summary") }.Where(x => x.Length > 0));
        var hints = J.A(r, "hints");
        _hints.Children.Add(new TextBlock { Text = hints.Count > 0 ? Lang.F("{0} Hinweis(e), wichtigste zuerst", hints.Count) : Lang.T("keine automatischen Hinweise – Details unten"),
            FontWeight = FontWeights.SemiBold, Opacity = 0.8 });
        foreach (var h in hints)
            _hints.Children.Add(new TextBlock { Text = "• " + J.S(h, "text") + (J.S(h, "where").Length > 0 ? " – " + J.S(h, "where") : ""), TextWrapping = TextWrapping.Wrap });
        _path.Content = PathStrip.Build(r["paths"]);
        var sections = UiSection.ListFrom(r["sections"]);
        if (r["table"]?["columns"] != null) sections.Add(UiSection.From(r["table"]));
        _result.Content = SectionsView.BuildScroll(sections, 420);
    }
}
