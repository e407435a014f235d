/*
 * Provides a full-text search page. The Enter key or the Suchen button passes the box text to Run,
 * which calls the core "search" command and replaces the list host with a result grid or an
 * empty-result notice. _last and _dirty let ShowAsync repeat the previous search after Invalidate.
 * _token discards replies from searches that a newer one has overtaken.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ValsaNex.Core;

namespace ValsaNex.Features.Lists;

/// <summary>
/// Volltextsuche über alle Systeme (Core "search").
/// Treffer als Grid; Doppelklick öffnet das betroffene System.
/// </summary>
[Page("search", "Suche: Volltext in allen Tabellen", "\uE721", 431, Group = "Auswerten", Parent = "advsearch")]
public sealed class SearchPage : UserControl, IPage, ISmokePage
{
    private readonly TextBlock _sub;
    private readonly TextBox _text;
    private readonly TextBlock _info;
    private readonly ContentControl _listHost;
    /// <summary>
    /// Each accepted Run increments this value. A reply is used only if its captured value still
    /// matches, so when two searches overlap, only the later one updates the page.
    /// </summary>
    private int _token;
    private string _last;
    /// <summary>
    /// Starts true but has no effect until a first search sets _last. A failed search sets it back,
    /// so the next ShowAsync retries that search.
    /// </summary>
    private bool _dirty = true;

    public SearchPage()
    {
        _text = new TextBox { Width = 420, Margin = new Thickness(0, 0, 6, 0) };
        _info = new TextBlock { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
        _listHost = new ContentControl();
        var root = new DockPanel();
        var header = PageFamily.Header(Lang.T("Suche"), "\uE721", PageFamily.Search, "search", out _sub,
            Lang.T("Freitext über Benutzer, Gruppen, Dienste, Software, Dateien, Protokolle usw. – findet z. B. alle Systeme, auf denen ein bestimmtes Konto vorkommt."));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        Grids.SetPlaceholder(_text, Lang.T("Suchbegriff, z. B. svc_backup oder 10.0.0 …"));
        bar.Children.Add(_text);
        bar.Children.Add(ListUi.Button(Lang.T("Suchen"), "\uE721", async () => await Run(_text.Text)));
        bar.Children.Add(_info);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_listHost);
        Content = root;
        _text.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Run(_text.Text); };
        _listHost.Content = ListUi.Empty(Lang.T("Suchbegriff eingeben und Enter drücken. Beim ersten Suchen wird der Index über alle Systeme aufgebaut."));
    }

    public void Invalidate() => _dirty = true;

    /// <summary>Smoke-Test: Name eines Domänencontrollers plus „dns" als Suchbegriff.</summary>
    public System.Collections.Generic.IEnumerable<object> SmokeArgs()
    {
        // Yields nothing when no server row has "DC" in its roles, so the smoke test then gets no
        // argument. Otherwise it yields one term: the DC name followed by " dns".
        var dc = AppState.ServerRows.FirstOrDefault(r => J.S(r, "roles", "").Contains("DC"));
        if (dc != null) yield return J.S(dc, "name", "") + " dns";
    }

    public async Task ShowAsync(object arg)
    {
        // A non-blank string argument runs that term at once and returns without focusing the box.
        // Otherwise an earlier search that has gone stale is repeated.
        if (arg is string term && term.Trim().Length > 0)
        {
            _text.Text = term;
            await Run(term);
            return;
        }
        else if (_dirty && !string.IsNullOrEmpty(_last))
        {
            await Run(_last);
        }
        _text.Focus();
    }

    private async Task Run(string text)
    {
        text = (text ?? "").Trim();
        // After trimming, empty or one-character input only shows a hint and leaves the results,
        // _last and _dirty untouched.
        if (text.Length < 2)
        {
            _info.Text = Lang.T("Bitte mindestens 2 Zeichen eingeben.");
            return;
        }
        _dirty = false;
        _last = text;
        int token = ++_token;
        _info.Text = Lang.T("Suche … (der Index wird beim ersten Mal aufgebaut, das kann dauern)");
        var sw = Stopwatch.StartNew();
        var res = await AppState.TryCall("search", new { text }, false);
        // A newer Run started during the await, so this reply is dropped and the newer run owns
        // the info text.
        if (token != _token) return;
        if (res == null)
        {
            _info.Text = Lang.T("Suche fehlgeschlagen.");
            _dirty = true;
            return;
        }
        var ui = UiSection.From(res["table"]);
        _listHost.Content = ui.Rows.Count > 0 ? Grids.Create(ui, double.NaN, false)
            : ListUi.Empty(Lang.F("Keine Treffer für „{0}“.", text));
        // The stopwatch spans the whole core call, so the seconds shown include index building on
        // the first search. The "truncated" flag adds a marker when the core cut the hit list.
        _info.Text = Lang.F("{0} Treffer{1} in {2} Tabellenzeilen · {3:0.0} s · Doppelklick öffnet das System",
            J.I(res, "total", 0), J.B(res, "truncated", false) ? Lang.T(" (gekürzt)") : "",
            J.I(res, "indexed", 0), sw.Elapsed.TotalSeconds);
    }
}
