/*
 * Builds and drives the setup wizard's sidebar and step switching. BuildNav lays out one row per
 * step: welcome, summary and steps whose NavCat falls outside NavCats stand alone, and runs of
 * adjacent steps with the same category share a foldable header. Go(i) shows a step, drops open
 * editors on pages being left, refreshes the header, page, buttons and sidebar through UpdateNav
 * and UpdateNavGroups, and may start an automatic test. RunTestAsync holds _busyFlag while a test
 * runs; every click handler and NextAsync check that flag, so only one test runs at a time. After
 * a test, LoadInfoAsync re-queries the engine and can complete the AD step.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ALNOLIA.HealthAgent.Protocol;
using ValsaNex.Core;

namespace ValsaNex.Features.Wizard;

public sealed partial class SetupWizardWindow : Window
{
    /// <summary>Builds the sidebar: welcome and summary stand alone, every other step sits in a collapsible
    /// category with a chevron and a ready/failed counter.</summary>
    void BuildNav()
    {
        // Holds the group currently being filled; it is reset at every standalone row, so a
        // category that resumes after one gets a new header.
        NavGroup? cur = null;
        foreach (Step s in _steps)
        {
            // The welcome and summary steps are forced to -1 and never join a category.
            int cat = s.Key is "welcome" or "summary" ? -1 : NavCat(s.Key);
            if (cat < 0 || cat >= NavCats.Length)
            {
                cur = null;
                _nav.Children.Add(NavRow(s));
                continue;
            }
            // A new header starts whenever this step's category differs from the previous step's,
            // so groups are built from adjacent steps only.
            if (cur == null || cur.Cat != cat)
            {
                cur = new NavGroup { Cat = cat };
                cur.Rows = new StackPanel { Margin = new Thickness(10, 0, 0, 2) };
                cur.Chevron = new TextBlock
                {
                    FontFamily = Icons.Font, FontSize = 10, Width = 22,
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White, Opacity = 0.75,
                };
                cur.Count = new TextBlock
                {
                    Foreground = Brushes.White, Opacity = 0.7, FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
                };
                var caption = new TextBlock
                {
                    Text = NavCats[cat].Item1, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Opacity = 0.9, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // With LastChildFill, the chevron docks left and the counter docks right. The
                // caption is added last, so it takes the remaining width and is trimmed with an
                // ellipsis.
                var dock = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(cur.Chevron, Dock.Left);
                dock.Children.Add(cur.Chevron);
                DockPanel.SetDock(cur.Count, Dock.Right);
                dock.Children.Add(cur.Count);
                dock.Children.Add(caption);
                cur.Head = new Border
                {
                    Child = dock, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 4, 0, 0),
                    CornerRadius = new CornerRadius(5), Cursor = Cursors.Hand, Background = Brushes.Transparent,
                };
                // The handler captures g because cur is reassigned on later loop passes.
                NavGroup g = cur;
                cur.Head.MouseLeftButtonUp += (_, _) =>
                {
                    // Clicks are ignored while a test runs.
                    if (_busyFlag) return;
                    // clicking the open category folds it; any other category jumps to its first step
                    if (NavCat(_steps[_i].Key) == g.Cat)
                    {
                        g.Rows.Visibility = g.Rows.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                        UpdateNavGroups();
                        return;
                    }
                    // Uses the first step of this category in _steps order. Go then expands the
                    // category, because UpdateNavGroups sees the open category change.
                    int first = _steps.FindIndex(x => NavCat(x.Key) == g.Cat);
                    if (first >= 0) Go(first);
                };
                _navGroups.Add(cur);
                _nav.Children.Add(cur.Head);
                _nav.Children.Add(cur.Rows);
            }
            cur.Rows.Children.Add(NavRow(s));
        }
    }

    /// <summary>Opens the category of the current step (only when the step changed category, so a manual fold
    /// stays), and refreshes chevrons and counters.</summary>
    void UpdateNavGroups()
    {
        // Gives -1 when _i is out of range or the current step is standalone, so every group
        // folds.
        int open = _i >= 0 && _i < _steps.Count ? NavCat(_steps[_i].Key) : -1;
        // Expanding and collapsing only happen when the current category differs from the last
        // call's. Repeated refreshes therefore keep a header the user folded or unfolded by hand.
        bool changed = open != _navOpenCat;
        _navOpenCat = open;
        foreach (NavGroup g in _navGroups)
        {
            List<Step> members = _steps.Where(x => NavCat(x.Key) == g.Cat).ToList();
            // Example: moving from a step in category 1 to one in category 2 expands 2 and
            // collapses every other group, including 1.
            if (changed) g.Rows.Visibility = g.Cat == open ? Visibility.Visible : Visibility.Collapsed;
            bool expanded = g.Rows.Visibility == Visibility.Visible;
            g.Chevron.Text = expanded ? "\uE70D" : "\uE76C";
            // Warn counts as ready; Open and Skipped count as neither. With 2 Ok, 1 Warn and 1
            // Fail among 4 members, the counter reads "3/4 · 1 Fehler".
            int ready = members.Count(x => x.State is St.Ok or St.Warn);
            int failed = members.Count(x => x.State == St.Fail);
            g.Count.Text = failed > 0 ? Lang.F("{0}/{1} · {2} Fehler", ready, members.Count, failed) : $"{ready}/{members.Count}";
            g.Count.ToolTip = Lang.F("{0} von {1} bereit{2}", ready, members.Count,
                failed > 0 ? Lang.F(", {0} fehlgeschlagen", failed) : "");
            // Highlights the header only when the current step's category is folded, so the
            // current position stays visible.
            g.Head.Background = !expanded && g.Cat == open ? Rgba(51, 255, 255, 255) : Brushes.Transparent;
        }
    }

    /// <summary>Sidebar cell of a step: state glyph + title; a click jumps there unless a test is running.</summary>
    FrameworkElement NavRow(Step s)
    {
        // The glyph and text are stored on the step so UpdateNav can restyle them later; the glyph
        // stays empty until UpdateNav runs.
        s.NavGlyph = new TextBlock
        {
            FontFamily = Icons.Font, FontSize = 14, Width = 22,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White,
        };
        s.NavText = new TextBlock
        {
            Text = s.Title, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = s.Title,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        row.Children.Add(s.NavGlyph);
        row.Children.Add(s.NavText);
        var cell = new Border { Child = row, Padding = new Thickness(8, 1, 8, 1), CornerRadius = new CornerRadius(5), Cursor = Cursors.Hand };
        // The index is fixed when the row is built, so _steps must not be reordered after
        // BuildNav.
        int idx = _steps.IndexOf(s);
        cell.MouseLeftButtonUp += (_, _) => { if (!_busyFlag) Go(idx); };
        return cell;
    }

    /// <summary>
    /// Any state not listed, such as Open, falls to the last arm, which uses a muted colour.
    /// </summary>
    static (string, Brush) StateGlyph(St st) => st switch
    {
        St.Ok      => ("\uE930", Theme.Ok),
        St.Warn    => ("\uE7BA", Theme.Med),
        St.Fail    => ("\uE783", Theme.Crit),
        St.Skipped => ("\uE8D9", Theme.ForeMuted),
        _          => ("\uEA3A", Theme.ForeMuted),
    };

    void UpdateNav()
    {
        for (int n = 0; n < _steps.Count; n++)
        {
            Step s = _steps[n];
            string glyph = StateGlyph(s.State).Item1;
            bool navOnly = s.Key is "welcome" or "summary";
            // Welcome and summary show no state; they show the folded-chevron glyph only while
            // current.
            s.NavGlyph!.Text = navOnly ? (n == _i ? "\uE76C" : "") : glyph;
            s.NavGlyph.Opacity = s.State == St.Open ? 0.6 : 1;
            s.NavText!.FontWeight = n == _i ? FontWeights.SemiBold : FontWeights.Normal;
            s.NavText.Opacity = n == _i ? 1 : 0.85;
            // Reaches the Border that NavRow wraps around the row through the glyph's parents, so
            // it depends on NavRow's nesting.
            if (s.NavGlyph.Parent is StackPanel row && row.Parent is Border cell)
                cell.Background = n == _i ? Rgba(51, 255, 255, 255) : Brushes.Transparent;
        }
        UpdateNavGroups();
    }

    /// <summary>Shows step i: leaving a group or the storage page drops its open editor, then header, page,
    /// buttons and sidebar are refreshed; an autotest step with input runs right away.</summary>
    void Go(int i)
    {
        // Indices out of range are ignored. When _single is set, the window is pinned to that one
        // step.
        if (i < 0 || i >= _steps.Count) return;
        if (_single >= 0 && i != _single) return;
        _i = i;
        Step s = _steps[i];
        // Every group other than the target step drops its open editor or picker and its cached
        // page, so the next visit rebuilds it in list mode.
        foreach (Group g in Groups)
        {
            if (s.Key == g.Key) continue;
            if (g.Edit != null || g.Picking)
            {
                g.Edit = null;
                g.Picking = false;
                StepOf(g.Key).View = null;
            }
        }
        // The storage page gets the same treatment: its editor state is cleared on leaving, and
        // its page is rebuilt on the next visit.
        if (s.Key != "storage" && (_stEdit != null || _stPicking))
        {
            _stEdit = null;
            _stEditUrl = null;
            _stPicking = false;
            StepOf("storage").View = null;
        }
        Group? grp = GroupOfStep(s.Key);
        bool navOnly = s.Key is "welcome" or "summary";
        // Welcome and summary are excluded from the numbering and from the total (Count - 2). With
        // [welcome, ad, switch, …, summary], "switch" is index 1 of the filtered list and shows as
        // step 2.
        _stepNo.Text = navOnly ? "" : Lang.F("Schritt {0} von {1}",
            _steps.Where(x => x.Key is not ("welcome" or "summary")).ToList().IndexOf(s) + 1, _steps.Count - 2);
        _stepNo.Visibility = _stepNo.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _title.Text = s.Title;
        _sub.Text = s.Sub;
        // The summary is rebuilt on every visit so it reflects current states. Other pages stay
        // cached in View until cleared.
        if (s.Key == "summary" || s.View == null) s.View = s.Build();
        _host.Content = s.View;
        ShowResult(s);
        bool last = i == _steps.Count - 1;
        // Hidden rather than Collapsed keeps the button's layout space on the first step.
        _back.Visibility = i == 0 ? Visibility.Hidden : Visibility.Visible;
        _skip.Visibility = s.Test != null && !last ? Visibility.Visible : Visibility.Collapsed;
        _test.Visibility = s.Test != null ? Visibility.Visible : Visibility.Collapsed;
        _test.IsEnabled = s.CanTest == null || s.CanTest();
        _test.ToolTip = _test.IsEnabled ? null : s.NeedsText;
        // Save is shown for these step keys, or for a group whose open editor is one of the listed
        // kinds.
        bool save = s.Key is "ad" or "unifi" or "veeamrest" or "duo" or "printix"
            || (grp != null && grp.Edit is "scc" or "sophos" or "vmware" or "proxmox");
        _save.Visibility = save || (s.Key == "storage" && _stEdit != null) ? Visibility.Visible : Visibility.Collapsed;
        if (grp != null)
        {
            // In a group, the test button checks the connection being edited, or all listed
            // entries in list mode. Its width follows the longer label, with a minimum of 110.
            _test.Content = grp.Edit != null ? Lang.T("Verbindung testen") : Lang.T("Alle testen");
            _test.Width = double.NaN;
            _test.MinWidth = 110;
        }
        else if (s.Key == "storage")
        {
            _test.Content = _stEdit != null ? Lang.T("Verbindung testen") : Lang.T("Alle testen");
            _test.Width = double.NaN;
            _test.MinWidth = 110;
        }
        else
        {
            _test.Content = Lang.T("Testen");
            _test.Width = 110;
        }
        // In list mode with nothing listed there is nothing to test, so the button is hidden.
        if (grp != null && grp.Edit == null && !Listed(grp).Any()) _test.Visibility = Visibility.Collapsed;
        if (s.Key == "storage" && _stEdit == null && !StSystems().Any()) _test.Visibility = Visibility.Collapsed;
        _next.Content = last ? "Fertig" : i == 0 ? Lang.T("Los geht's") : Lang.T("Weiter");
        _scanNow.Visibility = last && Ready.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The final step uses the default button style; the others use the accent style when the
        // resource exists.
        if (last) _next.Style = (Style)FindResource(typeof(Button));
        else if (Application.Current.TryFindResource("AccentButtonStyle") is Style accent) _next.Style = accent;
        if (_single >= 0)
        {
            // single step opened from the settings: no numbering, no back/skip – just finish or scan
            _stepNo.Visibility = Visibility.Collapsed;
            _back.Visibility = Visibility.Collapsed;
            _skip.Visibility = Visibility.Collapsed;
            _next.Content = "Fertig";
            if (Application.Current.TryFindResource("AccentButtonStyle") is Style singleAccent) _next.Style = singleAccent;
            _scanNow.Content = Lang.T("Jetzt scannen");
            _scanNow.Width = 130;
            // In single mode, scanning is offered once the step is Ok or Warn.
            _scanNow.Visibility = s.State is St.Ok or St.Warn ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateNav();
        // When the step lacks the input its test needs, the requirement is shown as a warning
        // instead of a result, and no automatic test starts.
        if (s.Test != null && s.CanTest != null && !s.CanTest())
        {
            ShowBox(St.Warn, s.NeedsText);
            return;
        }
        // Runs automatically only while the step is still Open, so each revisit does not retest.
        // The test is not awaited, and RunTestAsync catches its failures.
        if (s.AutoTest && s.State == St.Open && (s.CanTest == null || s.CanTest()))
            RunTestAsync(s);
    }

    /// <summary>Next/Finish: an untested step with input is tested first and a failure stays on the page; an
    /// untested step without input counts as skipped.</summary>
    async Task NextAsync()
    {
        if (_busyFlag) return;
        Step s = _steps[_i];
        // On the final step, Next closes the dialog without testing.
        if (_i == _steps.Count - 1)
        {
            DialogResult = true;
            return;
        }
        // An untested step with input is tested before leaving. Only Fail keeps the user on the
        // page; Warn and Ok continue.
        if (s.Test != null && s.State == St.Open && HasInput(s) && (s.CanTest == null || s.CanTest()))
        {
            await RunTestAsync(s);
            if (s.State == St.Fail) return;
        }
        // In single mode the dialog closes once the step passes, or at once when it had no test to
        // run.
        if (_single >= 0)
        {
            DialogResult = true;
            return;
        }
        // A step still Open here had no input or could not be tested, so it is marked skipped.
        // ShowResult never shows Skipped results.
        if (s.Test != null && s.State == St.Open)
        {
            s.State = St.Skipped;
            s.Result = Lang.T("übersprungen");
        }
        Go(_i + 1);
    }

    /// <summary>Whether a step has any input to report on; with none, an automatic check is skipped.</summary>
    bool HasInput(Step s)
    {
        // In list mode, a group has input when any listed entry is still untested. In editor mode,
        // "pfsense" always counts as input, and other kinds defer to the step of the edited kind.
        if (GroupOfStep(s.Key) is { } g)
        {
            if (g.Edit is null)
                return Listed(g).Any(v => v.State == St.Open);
            return g.Edit == "pfsense" || HasInput(StepOf(g.Edit));
        }
        return HasOwnInput(s);
    }

    /// <summary>
    /// Most steps need an address or host plus a typed secret, a secret picked from the vault, or
    /// testMode in their loaded info. Unknown keys give false, so NextAsync marks them skipped.
    /// </summary>
    bool HasOwnInput(Step s) => s.Key switch
    {
        "ad"        => _adSso.IsChecked == true || _adPw.Password.Length > 0 || _adPick.Selected != null,
        "switch"    => _swHost.Text.Trim().Length > 0 && _swCreds.ActiveCount > 0,
        "vmware"    => _vmServers.Text.Trim().Length > 0 && (_vmPw.Password.Length > 0 || _vmPick.Selected != null || J.S(_info?["vault"], "vm", "").Length > 0),
        "unifi"     => UniFiCloud
                           ? (_ufKey.Password.Length > 0 || _ufKeyPick.Selected != null || J.B(_ufInfo?["cloud"], "testMode") || J.S(_ufInfo?["cloud"], "key", "").Length > 0)
                           : _ufUrl.Text.Trim().Length > 0 && (_ufPw.Password.Length > 0 || _ufPick.Selected != null || J.B(_ufInfo, "testMode")),
        "scc"       => _scUrl.Text.Trim().Length > 0 && (_scToken.Password.Length > 0 || _scPick.Selected != null || J.B(_scInfo, "testMode")),
        "sophos"    => _soUrl.Text.Trim().Length > 0 && (_soPw.Password.Length > 0 || _soPick.Selected != null || J.B(_soInfo, "testMode")),
        "linux"     => _lxTargets.HasAny && (_lxPick.Selected != null || J.B(_lxInfo, "testMode")),
        "veeamrest" => _vrUrl.Text.Trim().Length > 0 && (_vrPw.Password.Length > 0 || _vrPick.Selected != null || J.B(_vrInfo, "testMode")),
        "duo"       => _duHost.Text.Trim().Length > 0 && (_duSkey.Password.Length > 0 || _duPick.Selected != null || J.B(_duInfo, "testMode")),
        "printix"   => _ptClient.Text.Trim().Length > 0 && (_ptSecret.Password.Length > 0 || _ptPick.Selected != null || J.B(_ptInfo, "testMode")),
        "bmc"       => _bmc.HasInput,
        "proxmox"   => _pxUrl.Text.Trim().Length > 0 && (_pxSecret.Password.Length > 0 || _pxPick.Selected != null || J.B(_pxInfo, "testMode")),
        "hyperv"    => _hvHosts.Text.Trim().Length > 0 || J.Strings(_hvInfo, "targets").Any(),
        "storage"   => StorageHasInput(),
        _ => false,
    };

    void ShowResult(Step s)
    {
        // Open and Skipped steps, and empty result text, hide the box.
        if (s.State == St.Open || s.State == St.Skipped || s.Result.Length == 0)
        {
            _resBox.Visibility = Visibility.Collapsed;
            return;
        }
        ShowBox(s.State, s.Result);
    }

    /// <summary>Shows a status box; the icon is a Segoe Fluent glyph, tinted with the state colour. Shared by
    /// test results and by the notice about what a step still needs before it can be tested.</summary>
    void ShowBox(St st, string text)
    {
        var (glyph, brush) = StateGlyph(st);
        _resIcon.Text = glyph;
        _resIcon.FontFamily = Icons.Font;
        _resIcon.Foreground = brush;
        _resText.Text = text;
        // Non-solid brushes fall back to gray. Alpha 31 is about 12% of 255 for the fill and 102
        // is 40% for the border, so the box is a faint tint of the state colour.
        Color c = (brush as SolidColorBrush)?.Color ?? Colors.Gray;
        _resBox.Background = Rgba(31, c.R, c.G, c.B);
        _resBox.BorderBrush = Rgba(102, c.R, c.G, c.B);
        _resBox.Visibility = Visibility.Visible;
    }

    /// <summary>Runs a step's connection test in the background, storing the outcome without rebuilding its
    /// page, so entries and the focus stay untouched. While it runs, the page and the buttons are locked.</summary>
    async Task RunTestAsync(Step s)
    {
        // Returns early while another test holds the flag. The flag is set before the first await,
        // so a second call cannot pass this check.
        if (_busyFlag || s.Test is null) return;
        _busyWhat = s.Title;
        _busyFlag = true;
        SetBusy(true);
        _resBox.Visibility = Visibility.Collapsed;
        try
        {
            (St st, string txt) = await s.Test();
            s.State = st;
            s.Result = txt;
        }
        catch (Exception ex)
        {
            s.State = St.Fail;
            s.Result = ex is EngineException ? ex.Message : ex.Message;
        }
        finally { _busyFlag = false; SetBusy(false); }
        // The result box is shown only if the tested step is still the current one.
        if (_steps[_i] == s) ShowResult(s);
        UpdateNav();
        // Passing false refreshes the shared info without rebuilding the page, so typed entries
        // are kept.
        await LoadInfoAsync(false);
    }

    void ShowBusyText()
    {
        // Elapsed time runs from SetBusy(true); 75 seconds shows as 1:15, with seconds padded to
        // two digits.
        TimeSpan ts = DateTime.Now - _busyStart;
        _busyText.Text = Lang.F("⏳ Test „{0}“ läuft seit {1}:{2:00} – bitte warten. Schliessen und Weiter sind gesperrt, bis der Test fertig ist (jeder Verbindungstest hat je Ziel ein Zeitlimit und bricht dann selbst ab). Danach erscheint hier das Ergebnis.", _busyWhat, (int)ts.TotalMinutes, ts.Seconds);
    }

    void SetBusy(bool on)
    {
        _busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _busyText.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The start time is recorded before the first text, so the display starts at 0:00.
        if (on) { _busyStart = DateTime.Now; ShowBusyText(); _busyTimer.Start(); }
        else _busyTimer.Stop();
        _back.IsEnabled = _skip.IsEnabled = _next.IsEnabled = !on;
        // On release, the test button follows CanTest rather than simply being re-enabled.
        _test.IsEnabled = !on && (_steps[_i].CanTest is null || _steps[_i].CanTest!());
        // Disabling the hosted page disables every input inside it.
        if (_host.Content is UIElement page) page.IsEnabled = !on;          // lock the page, too
        Cursor = on ? Cursors.AppStarting : null;
    }

    /// <summary>Re-queries the shared state (is someone logged on? which servers turned up?) and updates the AD
    /// step – and, when asked to, rebuilds the current page so freshly loaded data is picked up. The sidebar is
    /// refreshed regardless.</summary>
    async Task LoadInfoAsync(bool rebuild = true)
    {
        // If the call throws, the error is logged and _info keeps its previous value. A reply that
        // is not a JsonObject sets it to null.
        try { _info = await AppState.Engine.Call("wizardInfo") as JsonObject; }
        catch (Exception ex) { Log.Write("Assistent: " + ex.Message); }
        // Clearing View forces Go to rebuild the current page from the new info.
        if (rebuild && _steps[_i].Key != "welcome") { _steps[_i].View = null; Go(_i); }        // not on the welcome page, which doesn't change – and it hosts no form anyway
        // First throws if no "ad" step exists, so _steps must always contain one.
        Step ad = _steps.First(x => x.Key == "ad");
        // A logged-on session completes the AD step only while it is Open, so an existing test
        // result is never overwritten.
        if (ad.State == St.Open && J.B(_info, "loggedIn"))
        {
            ad.State = St.Ok;
            ad.Result = Lang.F("angemeldet als {0}{1}", J.S(_info, "user"),
                J.B(_info, "adLoaded") ? Lang.F(", AD gelesen ({0} Windows-Server)", J.I(_info, "servers")) : "");
        }
        UpdateNav();
        // Re-evaluated because CanTest may depend on the info just loaded.
        if (_steps[_i].Test != null) _test.IsEnabled = !_busyFlag && (_steps[_i].CanTest is null || _steps[_i].CanTest!());
        // BMC info is loaded only once and is not awaited; _bmcLoading prevents overlapping loads.
        if (_bmcInfo == null && !_bmcLoading) LoadBmcInfoAsync();
    }
}
