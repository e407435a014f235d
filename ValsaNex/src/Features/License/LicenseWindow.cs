/*
 * Builds and drives the license dialog: a brand column on the left and, on the right, the license
 * status, the maintenance note, terms acceptance, key activation, trial start and device
 * management. Every license action runs through Run, which locks the window, awaits a LicenseCore
 * call, shows any exception text and then calls Refresh. Refresh rereads LicenseCore.Current and
 * decides which panels and buttons are visible, so the layout always follows the current state.
 * Gate shows the dialog modally at startup only when no valid license exists and returns the
 * Proceed flag set by the footer buttons.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.License;

/// <summary>
/// Lizenzdialog im Anmeldestil: Schlüssel eingeben oder Gerät
/// freigeben/prüfen.
/// </summary>
public sealed class LicenseWindow : Window
{
    /// <summary>True = das Programm darf weiterlaufen.</summary>
    public bool Proceed { get; private set; }

    /// <summary>
    /// True when the dialog guards program start. It changes where the window opens, the footer
    /// labels, what the exit button returns and whether the view-only button can appear.
    /// </summary>
    private readonly bool _gate;
    /// <summary>
    /// _maint holds the maintenance paragraph that FillMaintenance rebuilds. _err starts collapsed
    /// and appears only while SetErr holds non-empty text.
    /// </summary>
    private readonly TextBlock _state, _details, _maint, _err;
    private readonly TextBox _key, _mail;
    /// <summary>
    /// These three panels are shown and hidden by Refresh according to the license kind and
    /// validity.
    /// </summary>
    private readonly StackPanel _activate, _manage, _trial;
    private readonly Button _btnActivate, _btnTrial;
    private readonly Button _btnRefresh, _btnRelease, _btnContinue, _btnView, _btnExit;
    /// <summary>AGB-Akzeptanz (null, wenn keine AGB nötig sind).</summary>
    private readonly CheckBox? _terms;
    /// <summary>
    /// Wraps the terms checkbox and its hint so Refresh can hide both together. It stays empty and
    /// collapsed when no terms are required.
    /// </summary>
    private readonly StackPanel _termsBox;

    /// <summary>Selbsttest: der AGB-Link wird nicht im Browser geöffnet,
    /// sondern nur ins Protokoll geschrieben.</summary>
    internal static bool SelfTestNoBrowser { get; set; }

    public LicenseWindow(bool gate)
    {
        _gate = gate;
        _state = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        _details = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8,
            Margin = new Thickness(0, 0, 0, 12) };
        _maint = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, -4, 0, 12), Visibility = Visibility.Collapsed };
        _key = new TextBox { FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 15, Padding = new Thickness(8, 6, 8, 6), MaxLength = 40,
            CharacterCasing = CharacterCasing.Upper };
        _mail = new TextBox { Padding = new Thickness(8, 5, 8, 5) };
        _err = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.IndianRed,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _activate = new StackPanel();
        _manage = new StackPanel();
        _trial = new StackPanel();
        _termsBox = new StackPanel { Margin = new Thickness(0, 0, 0, 16),
            Visibility = Visibility.Collapsed };

        Title = Lang.F("Lizenz – {0}", "Muster System Health Checker");
        Width = 900;
        Height = 600;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = gate ? WindowStartupLocation.CenterScreen
                                     : WindowStartupLocation.CenterOwner;
        // A Window subclass does not pick up the implicit style keyed to typeof(Window) on its
        // own, so the style is attached here by resource reference.
        SetResourceReference(StyleProperty, typeof(Window));
        // If the icon resource cannot be loaded, the exception is swallowed and the window opens
        // without an icon.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/Assets/dkg.ico")); } catch { }

        var root = new Grid();
        // The fixed 340-pixel first column takes the brand panel, which has no column set and so
        // lands in column 0. The star column gets the content.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(LoginWindow.BrandPanel(null));

        // Content docks to the top and the footer to the bottom. The ScrollViewer is added last,
        // so it fills the space left between them.
        var right = new DockPanel { Margin = new Thickness(30, 28, 30, 22) };
        Grid.SetColumn(right, 1);
        root.Children.Add(right);

        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = Lang.T("Lizenz"), FontSize = 24,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        content.Children.Add(_state);
        content.Children.Add(_details);
        content.Children.Add(_maint);
        DockPanel.SetDock(content, Dock.Top);
        right.Children.Add(content);

        var footer = new StackPanel();
        footer.Children.Add(new TextBlock
        {
            Text = Lang.F("Lizenz kaufen bzw. Fragen: {0}", "kontakt@muster-informatik.example · www.muster-informatik.example"),
            Opacity = 0.7, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10), FontSize = 12
        });
        var bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        _btnView = Btn(Lang.T("Nur ansehen (ohne Scannen)"), false, () =>
        {
            // Lets the program continue without a valid license. The tooltip states that only
            // saved scans can be opened this way.
            Proceed = true; DialogResult = true;
        });
        _btnView.ToolTip = Lang.T("Gespeicherte Scans öffnen und auswerten – neue Scans sind ohne gültige Lizenz gesperrt.");
        _btnExit = Btn(gate ? Lang.T("Beenden") : Lang.T("Schliessen"), false, () =>
        {
            // In gate mode this ends the dialog with Proceed false, so Gate returns false. Opened
            // from inside the program, it returns true because closing must not stop the app.
            Proceed = !_gate; DialogResult = !_gate;
        });
        _btnContinue = Btn(gate ? Lang.T("Weiter") : Lang.T("Schliessen"), true, () =>
        {
            Proceed = true; DialogResult = true;
        });
        bar.Children.Add(_btnView);
        bar.Children.Add(_btnExit);
        bar.Children.Add(_btnContinue);
        footer.Children.Add(bar);
        DockPanel.SetDock(footer, Dock.Bottom);
        right.Children.Add(footer);

        var scroll = new StackPanel();
        if (LicenseCore.TermsRequired)
        {
            _terms = new CheckBox
            {
                IsChecked = LicenseCore.TermsAccepted,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Satz mit anklickbarem „AGB“-Link
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            // The control character stands in for {0}, so the translated sentence can be split
            // around it. The hyperlink then goes at the spot where {0} sits in any language.
            var marker = "\u0001";
            var parts = Lang.F("Ich akzeptiere die {0} von {1}", marker,
                                "Muster Informatik").Split(marker);
            var link = new Hyperlink(new Run(Lang.T("AGB"))) { NavigateUri = new Uri(LicenseCore.TermsUrl) };
            link.ToolTip = LicenseCore.TermsUrl;
            link.RequestNavigate += (_, e) =>
            {
                OpenTerms();
                e.Handled = true;
            };
            tb.Inlines.Add(new Run(parts[0]));
            tb.Inlines.Add(link);
            // If the translation has no {0}, Split yields one part and the link is appended after
            // the whole sentence.
            if (parts.Length > 1) tb.Inlines.Add(new Run(parts[1]));
            _terms.Content = tb;
            // Checking or unchecking the box rechecks whether the activate and trial buttons may
            // be used.
            _terms.Checked += (_, _) => UpdateTerms();
            _terms.Unchecked += (_, _) => UpdateTerms();
            _termsBox.Children.Add(_terms);
            _termsBox.Children.Add(new TextBlock
            {
                Text = Lang.T("Für die Testversion und die Aktivierung nötig. Die AGB öffnen sich mit einem Klick auf den Link im Browser."),
                Opacity = 0.65,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            scroll.Children.Add(_termsBox);
        }
        _activate.Children.Add(new TextBlock { Text = Lang.T("Lizenzschlüssel"),
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        var row = new DockPanel();
        // The async lambda runs from a click handler as fire-and-forget. Errors still reach the UI
        // because ActivateAsync goes through Run, which catches them.
        _btnActivate = Btn(Lang.T("Aktivieren"), true, async () => await ActivateAsync());
        _btnActivate.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(_btnActivate, Dock.Right);
        row.Children.Add(_btnActivate);
        row.Children.Add(_key);
        _activate.Children.Add(row);
        // CharacterCasing.Upper turns typed letters into capitals, matching the upper-case mask of
        // five groups shown here.
        Grids.SetPlaceholder(_key, "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX");
        _activate.Children.Add(new TextBlock
        {
            Text = Lang.T("Die Aktivierung braucht einmal eine Internetverbindung; danach läuft das Programm ohne Verbindung. Übertragen werden nur der Schlüssel, eine anonyme Gerätekennung und der Gerätename."),
            Opacity = 0.65, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 16)
        });
        scroll.Children.Add(_activate);

        _trial.Children.Add(new TextBlock { Text = Lang.T("Noch keine Lizenz? 30 Tage kostenlos testen"),
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        var row2 = new DockPanel();
        _btnTrial = Btn(Lang.T("30 Tage testen"), false, async () => await TrialAsync());
        _btnTrial.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(_btnTrial, Dock.Right);
        row2.Children.Add(_btnTrial);
        row2.Children.Add(_mail);
        _trial.Children.Add(row2);
        Grids.SetPlaceholder(_mail, Lang.T("Ihre E-Mail-Adresse"));
        _trial.Children.Add(new TextBlock
        {
            Text = Lang.T("Einmal je Gerät und je E-Mail-Adresse, voller Funktionsumfang. Danach Lizenzschlüssel eingeben – die Daten bleiben erhalten."),
            Opacity = 0.65, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        });
        scroll.Children.Add(_trial);

        var manage = new WrapPanel();
        // Run ignores the State that RefreshAsync returns, because Refresh afterwards reads
        // LicenseCore.Current anyway.
        _btnRefresh = Btn(Lang.T("Online prüfen"), false, async () => await Run(async () => await LicenseCore.RefreshAsync()));
        _btnRefresh.ToolTip = Lang.T("Aktivierung neu vom Lizenzserver holen – z. B. nach einer Verlängerung.");
        _btnRelease = Btn(Lang.T("Gerät freigeben …"), false, async () =>
        {
            // Any answer other than OK leaves the license untouched.
            if (MessageBox.Show(this, Lang.T("Die Lizenz auf diesem Gerät freigeben? Danach kann sie auf einem anderen Gerät aktiviert werden; hier sind Scans bis zur erneuten Aktivierung gesperrt."),
                    Lang.T("Gerät freigeben"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }
            await Run(async () =>
            {
                await LicenseCore.ReleaseAsync();
                // ReleaseAsync hands back no state, so the lambda returns Current to fit Run's
                // Func<Task<State>> parameter.
                return LicenseCore.Current;
            });
        });
        _btnRelease.ToolTip = Lang.T("Platz für ein anderes Gerät freimachen (z. B. bei einem neuen PC).");
        manage.Children.Add(_btnRefresh);
        manage.Children.Add(_btnRelease);
        _manage.Children.Add(manage);
        scroll.Children.Add(_manage);

        scroll.Children.Add(_err);
        right.Children.Add(new ScrollViewer { Content = scroll,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        _key.KeyDown += async (_, e) =>
        {
            // Enter bypasses the disabled activate button, so terms acceptance is checked here as
            // well as inside ActivateAsync.
            if (e.Key == System.Windows.Input.Key.Enter && TermsOk) await ActivateAsync();
        };
        if (_terms != null)
        {
            // The terms tooltip can only be seen on a disabled button because ShowOnDisabled is
            // set. UpdateTerms switches it off once the terms are accepted.
            foreach (var b in new[] { _btnActivate, _btnTrial })
            {
                b.ToolTip = Lang.T("Bitte zuerst die AGB akzeptieren.");
                ToolTipService.SetShowOnDisabled(b, true);
            }
        }
        // Sets the first enabled state from the checkbox, which may already be checked from an
        // earlier acceptance.
        UpdateTerms();
        Loaded += (_, _) =>
        {
            // Refresh must run before the focus check, because it is Refresh that decides whether
            // the key panel is visible.
            Refresh();
            if (_activate.Visibility == Visibility.Visible) _key.Focus();
        };
    }

    /// <summary>
    /// True when no terms are required or the box is checked. An indeterminate checkbox counts as
    /// not accepted.
    /// </summary>
    private bool TermsOk => _terms == null || _terms.IsChecked == true;

    private void UpdateTerms()
    {
        _btnActivate.IsEnabled = TermsOk;
        _btnTrial.IsEnabled = TermsOk;
        if (_terms != null)
        {
            foreach (var b in new[] { _btnActivate, _btnTrial })
            {
                ToolTipService.SetIsEnabled(b, !TermsOk);
            }
        }
    }

    private void OpenTerms()
    {
        // In self-test mode the URL is only logged, so no browser opens.
        if (SelfTestNoBrowser) { Log.Write("Selbsttest: AGB-Link " + LicenseCore.TermsUrl); return; }
        try
        {
            Process.Start(new ProcessStartInfo(LicenseCore.TermsUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure to start the browser is logged and otherwise ignored. The dialog keeps
            // working.
            Log.Write("AGB öffnen: " + ex.Message);
        }
    }

    // -------------------------------------------------------- Aktionen

    private async Task ActivateAsync()
    {
        if (!TermsOk) return;
        // The acceptance is stored before the server call, so it stays recorded even if the
        // activation then fails.
        if (_terms != null) LicenseCore.AcceptTerms(true);
        // The key text goes to LicenseCore unchanged. The second argument tells it whether a terms
        // checkbox was part of this dialog.
        await Run(async () => await LicenseCore.ActivateAsync(_key.Text, _terms != null));
    }

    private async Task TrialAsync()
    {
        if (!TermsOk) return;
        if (_terms != null) LicenseCore.AcceptTerms(true);
        await Run(async () => await LicenseCore.StartTrialAsync(_mail.Text, _terms != null));
    }

    private Button Btn(string text, bool primary, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 6), MinWidth = 90 };
        // Only primary buttons get the accent style, by resource reference, so a theme change
        // updates them.
        if (primary) b.SetResourceReference(StyleProperty, "AccentButtonStyle");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Callers don't need their own try/catch here. Every exception from f becomes the red error
    /// line and a log entry, and the finally block always re-enables the window and rereads the
    /// state, even after a failure.
    /// </summary>
    private async Task Run(Func<Task<LicenseCore.State>> f)
    {
        SetErr(null);
        // Disabling the whole window blocks double clicks and other actions while the server call
        // is running.
        IsEnabled = false;
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            await f();
        }
        catch (Exception ex)
        {
            SetErr(ex.Message);
            Log.Write("Lizenz: " + ex.Message);
        }
        finally
        {
            IsEnabled = true;
            Cursor = null;
            Refresh();
        }
    }

    private void SetErr(string? t)
    {
        _err.Text = t ?? "";
        // Passing null or an empty string both clear and hide the error line.
        _err.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Refresh()
    {
        var s = LicenseCore.Current;
        _state.Text = s.Text;
        // Green marks any valid state. The neutral color is used when there is no license at all,
        // and the warning color for an invalid license or trial.
        _state.Foreground = s.Valid ? Theme.Ok : s.Kind == LicenseCore.Kind.None ? Theme.Fore : Theme.High;
        var lines = new List<string>();
        if (s.Kind == LicenseCore.Kind.License && s.Customer.Length > 0)
            lines.Add("Kunde: " + s.Customer + (s.Email.Length > 0 ? " (" + s.Email + ")" : ""));
        if (s.KeyHint.Length > 0) lines.Add("Schlüssel: " + s.KeyHint);
        if (s.MaxDevices > 0 && s.Kind == LicenseCore.Kind.License) lines.Add($"Geräte: bis {s.MaxDevices}");
        lines.Add("Dieses Gerät: " + LicenseCore.DeviceName);
        // This line appears for any state that is not valid, including an expired trial.
        if (!s.Valid) lines.Add("Ohne gültige Lizenz sind Scans gesperrt; gespeicherte Scans lassen sich weiter öffnen und auswerten.");
        _details.Text = string.Join("\n", lines);

        FillMaintenance(_maint, s);

        // True only for a valid full license, which is the one case that hides key entry. An
        // expired trial, for example, still shows the key field.
        bool showActivate = s.Kind == LicenseCore.Kind.License && s.Valid;
        _activate.Visibility = showActivate ? Visibility.Collapsed : Visibility.Visible;
        // The trial offer appears only when no license or trial exists yet.
        _trial.Visibility = s.Kind == LicenseCore.Kind.None ? Visibility.Visible : Visibility.Collapsed;
        // The terms box is shown only while there is something to accept it for, meaning
        // activation or trial.
        _termsBox.Visibility = _terms != null &&
            (_activate.Visibility == Visibility.Visible || _trial.Visibility == Visibility.Visible)
            ? Visibility.Visible : Visibility.Collapsed;
        _manage.Visibility = s.Kind == LicenseCore.Kind.None ? Visibility.Collapsed : Visibility.Visible;
        _btnRelease.Visibility = s.Kind == LicenseCore.Kind.License ? Visibility.Visible : Visibility.Collapsed;
        _btnContinue.Visibility = s.Valid ? Visibility.Visible : Visibility.Collapsed;
        // The view-only exit is offered only at startup and only without a valid license. In an
        // open program, Close already returns true.
        _btnView.Visibility = !s.Valid && _gate ? Visibility.Visible : Visibility.Collapsed;
        // Exit stays visible in gate mode even with a valid license, next to Continue. It is
        // hidden only for a valid state outside gate mode.
        _btnExit.Visibility = s.Valid && !_gate ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Wartung als Absatz mit optionalem klickbarem Link (Bestell-/Info-Seite).</summary>
    internal static void FillMaintenance(TextBlock tb, LicenseCore.State s)
    {
        // The same TextBlock is rebuilt on every Refresh, so old inlines must be cleared or text
        // would pile up.
        tb.Inlines.Clear();
        // Maintenance is shown only for a full license that has an UpdatesUntil value. Trials and
        // states without a date hide the paragraph.
        if (s.UpdatesUntil == null || s.Kind != LicenseCore.Kind.License)
        {
            tb.Visibility = Visibility.Collapsed;
            return;
        }
        tb.Visibility = Visibility.Visible;
        tb.Inlines.Add(new Run(s.MaintenanceText)
            { FontWeight = s.MaintenanceExpiring || s.MaintenanceExpired
                ? FontWeights.SemiBold : FontWeights.Normal });
        bool note = s.MaintenanceExpiring || s.MaintenanceExpired;
        if (note)
        {
            // Expired maintenance gets the warning color and a note that renewal is no longer
            // possible. Maintenance that is about to expire gets the medium color and renewal
            // terms.
            tb.Foreground = s.MaintenanceExpired ? Theme.High : Theme.MedText;
            tb.Inlines.Add(new LineBreak());
            tb.Inlines.Add(new Run(s.MaintenanceExpired
                ? Lang.T("Die Wartung lässt sich nur vor Ablauf verlängern – für neue Versionen bitte eine neue Lizenz kaufen.")
                : Lang.T("Wartung verlängern (20 % des Kaufpreises pro Jahr, nur vor Ablauf möglich) – danach braucht es eine neue Lizenz. Nach dem Kauf „Online prüfen“.")));
        }
        else
        {
            // Clears any color set by an earlier call, so the inherited or styled foreground
            // applies again when maintenance is back to normal.
            tb.ClearValue(TextBlock.ForegroundProperty);
        }
        // Without an action URL no link is added, which also avoids building a Uri from an empty
        // string.
        if (LicenseCore.ActionUrl.Length > 0)
        {
            // After the note text, which ends mid-paragraph, a single space leads into the link.
            // After the plain maintenance text, a dot separator is used instead.
            tb.Inlines.Add(new Run(note ? " " : "  ·  "));
            var link = new Hyperlink(new Run(LicenseCore.ActionText))
                { NavigateUri = new Uri(LicenseCore.ActionUrl) };
            link.ToolTip = LicenseCore.ActionUrl;
            link.RequestNavigate += (_, e) =>
            {
                LicenseCore.OpenActionPage();
                e.Handled = true;
            };
            tb.Inlines.Add(link);
        }
    }

    /// <summary>Zeigt ohne gültige Lizenz den Lizenzdialog.
    /// True = weiter geht es.</summary>
    public static bool Gate()
    {
        // With a valid license the dialog is skipped completely.
        if (LicenseCore.Current.Valid) return true;
        var w = new LicenseWindow(true);
        w.ShowDialog();
        // If the window is closed through its title bar, Proceed keeps its default of false and
        // the program does not continue.
        return w.Proceed;
    }

    // Selbsttest-Schnittstellen: Wartung, AGB und Buttons.
    internal TextBlock SelfTestMaintenance => _maint;
    /// <summary>
    /// Gives self-tests direct access to the controls for the terms, maintenance and buttons. It is
    /// null when no terms are required.
    /// </summary>
    internal CheckBox? SelfTestTerms => _terms;
    internal Button SelfTestActivate => _btnActivate;
    internal Button SelfTestTrial => _btnTrial;
    internal TextBox SelfTestMail => _mail;
}
