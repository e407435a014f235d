/*
 * Shows a permissions page with a left section navigator and a content host that switches between
 * an overview panel and four list/detail views. Choosing a section, either through the navigator
 * or through Show, puts the matching view into _host and triggers its loading. The overview is
 * fetched once from "permHome" and fetched again only after a failure or Invalidate. ShowAsync
 * routes string keys by prefix to the matching list and passes the key on to it.
 */
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Lists;

namespace ValsaNex.Features.Analysis;

/// <summary>
/// «Berechtigungen» – wer hat worauf Zugriff, beantwortbar aus beiden Richtungen vom
/// <c>permission_index.py</c>-Katalog: je Person und je Gruppe alle Rechte (auch verschachtelt auf
/// beiden Seiten, breite Container und Entra-Rückweg markiert), dazu die Gegenseite – je
/// Konto/System/Dienst die berechtigten Konten UND Personen (auch über Gruppen). Keine
/// Berechtigungsänderung. Datensätze springen in ihre Stammdatenseite.
/// </summary>
[Page("permissions", "Berechtigungen", "\uE72E", 120, Group = "Inventar")]
public sealed class PermissionsPage : UserControl, IPage, ISmokePage
{
    /// <summary>
    /// These keys serve both as navigator keys and as keys into _views, so the two must stay in
    /// sync.
    /// </summary>
    private const string KHome = "home", KUsers = "users", KGroups = "groups", KRes = "res", KAcc = "acc";
    private readonly SectionNav _nav = new();
    private readonly ContentControl _host = new() { Focusable = false };
    private readonly ContentControl _home = new() { Focusable = false };
    private readonly TextBlock _sub;
    private readonly AdListDetailView _users, _groups, _res, _acc;
    private readonly Dictionary<string, FrameworkElement> _views = new();
    /// <summary>
    /// Stops the overview from being requested again on every visit; it is reset after a failed
    /// call and by Invalidate.
    /// </summary>
    private bool _homeBuilt;
    /// <summary>
    /// Increases with each BuildHome, so a response that arrives after a newer build has started is
    /// dropped.
    /// </summary>
    private int _tok;

    public PermissionsPage()
    {
        _sub = new TextBlock { Style = (Style)Application.Current.FindResource("Muted"), TextWrapping = TextWrapping.Wrap };
        _users = new AdListDetailView("permUsers", "permDetail", Lang.T("Benutzer"), Lang.T("Benutzer, Name, UPN, OU … (Suche über alle AD-Benutzer)"), withGraph: true, serverText: true, emptyDetail: Lang.T("Kein Benutzer gewählt"));
        _groups = new AdListDetailView("permGroups", "permDetail", Lang.T("Gruppe"), Lang.T("Gruppe, Art, Ressource …"), withGraph: false, serverText: false, emptyDetail: Lang.T("Keine Gruppe gewählt"));
        _res = new AdListDetailView("permResources", "permDetail", Lang.T("Ressource"), Lang.T("System, Freigabe, Rolle, Konto …"), withGraph: false, serverText: false, emptyDetail: Lang.T("Kein System bzw. Dienst gewählt"));
        _acc = new AdListDetailView("permAccounts", "permDetail", Lang.T("Konto"), Lang.T("Konto, App, System …"), withGraph: false, serverText: false, emptyDetail: Lang.T("Kein Konto gewählt"));

        var dock = new DockPanel();
        var side = new StackPanel();
        side.Children.Add(Icons.Titled(Symbols.Share, new TextBlock { Text = Lang.T("Berechtigungen"), Style = (Style)Application.Current.FindResource("PageTitle") }));
        _sub.Text = Lang.T("Wer hat worauf Zugriff – je Benutzer, Gruppe, System und Dienst, direkt oder über (verschachtelte) Gruppen, mit Weg. Doppelklick auf eine Zeile springt weiter.");
        side.Children.Add(_sub);
        _nav.Group("Start");
        _nav.Add(KHome, Lang.T("Überblick"), Symbols.Dashboard, Lang.T("Kennzahlen, Risiken und die Konten mit den meisten Admin-Rechten."));
        _nav.Group("Wer");
        _nav.Add(KUsers, Lang.T("Benutzer"), Symbols.User, Lang.T("Je AD-Benutzer alle Rechte über alle Wege: direkt, über Gruppen (auch verschachtelt), breite Gruppen und als Entra-Konto."));
        _nav.Add(KGroups, Lang.T("Gruppen"), Symbols.Groups, Lang.T("Gruppen mit eigenen Rechten – mit wirksamen Mitgliedern und Gruppen, in denen sie Mitglied sind."));
        _nav.Add(KAcc, Lang.T("Weitere Konten"), Symbols.Contact, Lang.T("Entra-Benutzer und -Gäste, Enterprise-Apps, lokale Konten, Konten in Systemen (vCenter, Storage, BMC …) und breite Gruppen."));
        _nav.Group(Lang.T("Worauf"));
        _nav.Add(KRes, Lang.T("Systeme und Dienste"), Symbols.Server, Lang.T("Je Server, Freigabe, SQL-Instanz, vCenter, AD-Objekt, Entra-Rolle, API … alle berechtigten Konten und die Benutzer dahinter."));
        // Show calls Select only when the key differs from the current one, so a selection that
        // already matches is not selected again.
        _nav.Selected += k => Show(k);
        side.Children.Add(_nav);
        DockPanel.SetDock(side, Dock.Left);
        dock.Children.Add(side);

        _views[KHome] = _home;
        _views[KUsers] = _users;
        _views[KGroups] = _groups;
        _views[KRes] = _res;
        _views[KAcc] = _acc;
        dock.Children.Add(_host);
        Content = dock;
    }

    private string Current => _nav.Current;

    private void Show(string key)
    {
        if (_nav.Current != key) _nav.Select(key);
        if (_views.TryGetValue(key, out var v)) _host.Content = v;
        switch (key)
        {
            // The overview loads only on its first visit, while the list views get ShowAsync(null)
            // on every visit. All these tasks are started without being awaited.
            case KHome: if (!_homeBuilt) { _homeBuilt = true; _ = BuildHome(); } break;
            case KUsers: _ = _users.ShowAsync(null); break;
            case KGroups: _ = _groups.ShowAsync(null); break;
            case KRes: _ = _res.ShowAsync(null); break;
            case KAcc: _ = _acc.ShowAsync(null); break;
        }
    }

    private async Task BuildHome()
    {
        var tok = ++_tok;
        _home.Content = ListUi.Empty(Lang.T("Werte Berechtigungen aus …"));
        var doc = await AppState.TryCall("permHome");
        // A newer BuildHome has started in the meantime, so this result is stale and must not
        // overwrite the panel.
        if (tok != _tok) return;
        if (doc is null)
        {
            _home.Content = ListUi.Empty(Lang.T("Berechtigungen konnten nicht ausgewertet werden (Details im Protokoll)."));
            // Resetting the flag lets the next visit to the overview try again instead of keeping
            // the error message.
            _homeBuilt = false;
            return;
        }
        // When "has" is false, the info text is shown and the flag stays set, so there is no retry
        // until Invalidate.
        if (!J.B(doc, "has"))
        {
            _home.Content = ListUi.Empty(J.S(doc, "info", ""));
            return;
        }
        _home.Content = SectionsView.BuildScroll(UiSection.ListFrom(doc["sections"]), 520);
    }

    /// <summary>Bei jedem Inventar-Lauf: Überblick + alle vier Listen neu.</summary>
    public void Invalidate()
    {
        // Invalidate does not rebuild the overview right away; it is fetched again on the next
        // visit to the home section.
        _homeBuilt = false;
        _users.Invalidate();
        _groups.Invalidate();
        _res.Invalidate();
        _acc.Invalidate();
    }

    /// <summary>Smoke-Referenzen: eine Benutzerzeile, ein Systemdatensatz und der Direktsprung in
    /// einen Benutzer – jede über ihre eigene Liste (so wächst die Laufzeit nicht).</summary>
    public IEnumerable<object?> SmokeArgs()
    {
        // Each value is routed by ShowAsync: the two smoke keys open their sections, and the
        // "ad:u:" key opens a user directly.
        yield return "smoke:users";
        yield return "smoke:res";
        yield return "ad:u:administrator";
    }

    public async Task ShowAsync(object? arg)
    {
        // A null, empty or non-string argument shows the current section, or the overview when
        // none is selected yet.
        if (arg is not string key || key.Length == 0) { Show(Current ?? KHome); return; }
        if (key == "smoke:users") { Show(KUsers); return; }
        if (key == "smoke:res") { Show(KRes); return; }
        // The prefix check ignores case. For example, "ad:u:administrator" goes to users and
        // "entra:g:x" goes to groups, while any unmatched key, including one with an unknown
        // prefix, goes to the accounts list.
        var section = key.StartsWith("res:", StringComparison.OrdinalIgnoreCase) ? KRes
            : key.StartsWith("ad:u:", StringComparison.OrdinalIgnoreCase) ? KUsers
            : key.StartsWith("ad:g:", StringComparison.OrdinalIgnoreCase) || key.StartsWith("entra:g:", StringComparison.OrdinalIgnoreCase) ? KGroups
            : KAcc;
        if (_nav.Current != section) _nav.Select(section);
        // Sets the content directly instead of calling Show, so the list gets the key itself
        // rather than ShowAsync(null).
        _host.Content = _views[section];
        AdListDetailView list = section switch { KRes => _res, KUsers => _users, KGroups => _groups, _ => _acc };
        // Unlike in Show, this call is awaited, so the caller finishes only after the list has
        // handled the key.
        await list.ShowAsync(key);
    }
}
