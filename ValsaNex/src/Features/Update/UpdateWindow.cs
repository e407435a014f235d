/*
 * Builds an info and update dialog entirely in code. It shows the version, install paths and
 * license state, and offers a language picker, an editable update source and an optional
 * error-report opt-in. "Nach Updates suchen" saves the source and runs CheckAsync off the UI
 * thread. The result decides whether the install button appears, or whether a maintenance notice
 * with an action link replaces it. The dialog only records the choice in InstallNow and closes.
 * Changes in the license dialog and the language picker are reflected in this window as soon as
 * they are made.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValsaNex.Core;
using StackPanel = System.Windows.Controls.StackPanel;

namespace ValsaNex.Features.Update;

/// <summary>Info-Fenster mit Aktualisierung aus einer einstellbaren Quelle.</summary>
public sealed class UpdateWindow : Window
{
    /// <summary>
    /// Holds the last result of CheckAsync; it stays null until a check returns an offer.
    /// </summary>
    public UpdateOffer? Offer { get; private set; }

    /// <summary>Gesetzt, wenn der Betreiber „Jetzt aktualisieren" bestätigt – der
    /// Aufrufer führt das Update durch und beendet das Programm.</summary>
    public bool InstallNow { get; private set; }

    /// <summary>
    /// Exposes the maintenance text block so internal code can read what FillMaintenance wrote into
    /// it.
    /// </summary>
    internal TextBlock SelfTestMaintenance { get; private set; }
    internal TextBlock SelfTestResult => _result;
    internal Button SelfTestInstall => _install;
    /// <summary>
    /// Runs the same check as the button but with save false, so the typed source is not written
    /// back.
    /// </summary>
    internal Task SelfTestCheckAsync() => CheckAsync(save: false);

    readonly TextBox _source = new() { Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Assigned in the constructor rather than inline because its click handler calls Close and
    /// sets InstallNow on this instance.
    /// </summary>
    readonly Button _install;

    public UpdateWindow()
    {
        Title = "Info & Update – ALNOLIA System Health Checker";
        Width = 560; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A derived Window does not pick up the implicit Window style by itself, so the style is
        // bound by resource key explicitly.
        SetResourceReference(StyleProperty, typeof(Window));

        var p = new StackPanel { Margin = new Thickness(20) };
        p.Children.Add(new TextBlock { Text = "ALNOLIA System Health Checker", FontSize = 20, FontWeight = FontWeights.SemiBold });
        p.Children.Add(new TextBlock { Text = "Version " + MainWindow.AppVersion + "\n" + MainWindow.CopyrightLines(MainWindow.AppCopyright),
            Opacity = 0.75, Margin = new Thickness(0, 2, 0, 12) });

        var inst = UpdateCore.Installed();
        // The T separator in an ISO-style timestamp is replaced with a space for display.
        AddKv(p, "Installation", UpdateCore.IsInstalled
            ? Lang.F("{0}  (installiert {1})", UpdateCore.InstallRoot, J.S(inst, "InstalledAt", "").Replace('T', ' '))
            : Lang.F("{0}  (Entwicklungsstand, nicht installiert)", UpdateCore.InstallRoot));
        AddKv(p, Lang.T("Daten (Scans, Einstellungen)"), J.S(AppState.Hello, "dataDir", UpdateCore.DataDir));
        AddKv(p, Lang.T("Protokoll der App"), Log.FilePath);

        var licRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var licBtn = new Button { Content = Lang.T("Lizenz …"), Padding = new Thickness(12, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center };
        var licText = new TextBlock { Text = Lang.F("Lizenz: {0}", License.LicenseCore.Current.Text), TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var licMaint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        License.LicenseWindow.FillMaintenance(licMaint, License.LicenseCore.Current);
        // ShowDialog blocks until the license dialog closes, so the label and maintenance text
        // refresh with whatever license is current afterwards.
        licBtn.Click += (_, _) =>
        {
            new License.LicenseWindow(gate: false) { Owner = this }.ShowDialog();
            licText.Text = Lang.F("Lizenz: {0}", License.LicenseCore.Current.Text);
            License.LicenseWindow.FillMaintenance(licMaint, License.LicenseCore.Current);
        };
        DockPanel.SetDock(licBtn, Dock.Right);
        licRow.Children.Add(licBtn); licRow.Children.Add(licText);
        p.Children.Add(licRow);
        p.Children.Add(licMaint);
        SelfTestMaintenance = licMaint;

        AddLanguage(p);

        p.Children.Add(new TextBlock { Text = Lang.T("Update-Quelle (Ordner/Freigabe oder HTTPS-Adresse mit version.json)"),
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
        _source.Text = UpdateCore.Source;
        Grids.SetPlaceholder(_source, Lang.T("z. B. \\\\server\\freigabe\\ALNOLIAHealthChecker"));
        p.Children.Add(_source);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var check = new Button { Content = Lang.T("Nach Updates suchen"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0),
            ToolTip = Lang.T("Update-Quelle speichern und sofort nach einer neuen Version fragen") };
        // Hidden at start; only CheckAsync makes it visible, once a newer version is found on an
        // installed copy.
        _install = new Button { Content = Lang.T("Jetzt aktualisieren"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
        // IsCancel also lets the Escape key close the window.
        var close = new Button { Content = Lang.T("Schliessen"), Padding = new Thickness(12, 5, 12, 5), IsCancel = true };
        check.Click += async (_, _) => await CheckAsync(save: true);
        // InstallNow is set before Close, so it is already true once the window has closed.
        _install.Click += (_, _) => { InstallNow = true; Close(); };
        close.Click += (_, _) => Close();
        buttons.Children.Add(check); buttons.Children.Add(_install); buttons.Children.Add(close);
        p.Children.Add(buttons);
        p.Children.Add(_result);
        // An uninstalled copy shows this hint up front; a check can still run, but the install
        // button stays hidden.
        if (!UpdateCore.IsInstalled)
            _result.Text = Lang.T("Updates gibt es für die installierte Fassung (Setup). Der Entwicklungsstand wird über App\\Build.ps1 aktualisiert.");

        // The opt-in is built only when ErrorReport.Available is true; otherwise the section is
        // left out.
        if (ErrorReport.Available)
        {
            var er = new CheckBox
            {
                Content = Lang.F("Fehlerberichte anonym an {0} senden", "Beispiel-Softwarehaus"),
                IsChecked = ErrorReportSetting.Enabled, Margin = new Thickness(0, 14, 0, 0),
                ToolTip = Lang.T("Bei einem Programmfehler gehen Fehlertyp, Meldung und Programmstelle an den Hersteller – ohne Namen, Server, Pfade, Adressen und Gerätekennung.")
            };
            // Reacts to user clicks only, and treats an indeterminate state as false.
            er.Click += (_, _) => ErrorReportSetting.Enabled = er.IsChecked == true;
            p.Children.Add(er);
            p.Children.Add(new TextBlock { Text = Lang.T("Hilft, Fehler schnell zu finden und zu beheben. Keine Namen, Server, Pfade oder Adressen."),
                Opacity = 0.68, FontSize = 12, Margin = new Thickness(28, 0, 0, 0), TextWrapping = TextWrapping.Wrap });
        }
        Content = p;
    }

    void AddLanguage(Panel p)
    {
        // Anzeigesprache. „Automatisch" folgt der Windows-Sprache; der Wechsel gilt
        // nach einem Neustart des Programms.
        p.Children.Add(new TextBlock { Text = Lang.T("Sprache"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var box = new ComboBox { Width = 240, Padding = new Thickness(6, 4, 6, 4) };
        // Each item shows a label and carries the language code in its Tag, which the selection
        // handler reads back.
        foreach (var (code, label) in new[] { ("auto", "Automatisch (Windows-Sprache)"), ("de", "Deutsch"), ("en", "English") })
            box.Items.Add(new ComboBoxItem { Content = label, Tag = code });
        var cur = Lang.Setting;                                        // gespeicherte Wahl
        // An unknown or unset stored value falls back to the first item, "auto". The selection is
        // set before the handler is attached, so opening the window does not save the setting or
        // change the note.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == cur) ?? box.Items[0];
        var restart = new Button { Content = Lang.T("Jetzt neu starten"), Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        var note = new TextBlock { Text = Lang.T("Gilt nach einem Neustart des Programms."),
            Opacity = 0.68, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        box.SelectionChanged += (_, _) =>
        {
            // Ignores selections that are not a tagged item.
            if (box.SelectedItem is not ComboBoxItem i || i.Tag is not string code) return;
            Lang.Setting = code;
            // When the choice resolves to the language already active, differs is false, so the
            // note only confirms saving and the restart button stays hidden.
            var differs = Lang.Resolve(code) != Lang.Code;
            note.Text = differs ? Lang.T("Gespeichert – die Sprache wechselt nach einem Neustart des Programms.")
                                : Lang.T("Sprache gespeichert.");
            restart.Visibility = differs ? Visibility.Visible : Visibility.Collapsed;
        };
        // Does nothing while App.SmokeDir is set. Otherwise the window closes before the restart
        // begins.
        restart.Click += (_, _) => { if (App.SmokeDir == null) { Close(); Lang.Restart(); } };
        row.Children.Add(box); row.Children.Add(restart);
        p.Children.Add(row);
        p.Children.Add(note);
    }

    /// <summary>
    /// Uses a borderless, transparent, read-only TextBox so the value looks like a label but can
    /// still be selected and copied.
    /// </summary>
    static void AddKv(Panel p, string k, string v)
    {
        p.Children.Add(new TextBlock { Text = k, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
        p.Children.Add(new TextBox { Text = v, IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Saving happens before the empty-source test, so clearing the box and checking stores an
    /// empty source and stops the search.
    /// </summary>
    async Task CheckAsync(bool save)
    {
        var src = _source.Text.Trim();
        try
        {
            if (save) UpdateCore.SaveSource(src);
            if (src.Length == 0) { _result.Text = Lang.T("Keine Update-Quelle gesetzt – es wird nicht nach Updates gesucht."); return; }
            _result.Text = Lang.T("Prüfe …");
            // Task.Run keeps the check off the dispatcher thread, and the await resumes on it
            // before _result and _install are touched.
            Offer = await Task.Run(() => UpdateCore.CheckAsync(src));
            if (Offer == null) { _result.Text = Lang.T("Keine Angaben gefunden."); return; }
            var newer = UpdateCore.IsNewer(Offer.Version, MainWindow.AppVersion);
            // The install button is hidden, and the plain "Prüfe …" text is replaced by colored
            // inlines.
            if (newer && !UpdateCore.CoveredByMaintenance(Offer))                 // Wartung abgelaufen → kein Installieren
            {
                _install.Visibility = Visibility.Collapsed;
                _result.Inlines.Clear();
                _result.Inlines.Add(new Run(License.LicenseCore.NotCoveredText(Offer.Version)) { Foreground = Theme.High });
                // The link is added only when an action URL exists. A malformed URL makes new Uri
                // throw, which the catch below reports.
                if (License.LicenseCore.ActionUrl.Length > 0)
                {
                    _result.Inlines.Add(new LineBreak());
                    var link = new Hyperlink(new Run(License.LicenseCore.ActionText))
                    { NavigateUri = new Uri(License.LicenseCore.ActionUrl), ToolTip = License.LicenseCore.ActionUrl };
                    // Navigation is handled here and marked handled; the hyperlink does not
                    // navigate by itself.
                    link.RequestNavigate += (_, e) => { License.LicenseCore.OpenActionPage(); e.Handled = true; };
                    _result.Inlines.Add(link);
                }
                return;
            }
            // With version 2.1, an empty Date and empty Notes, this reads "Neue Version 2.1
            // verfügbar." A non-empty Date adds " (Date)" before the period, and Notes follow on a
            // new line. Any exception from saving, checking or building the link ends in the
            // catch, which shows its message.
            _result.Text = newer
                ? Lang.F("Neue Version {0} verfügbar{1}.{2}", Offer.Version, Offer.Date.Length > 0 ? " (" + Offer.Date + ")" : "", Offer.Notes.Length > 0 ? "\n" + Offer.Notes : "")
                : Lang.F("Aktuell – in der Update-Quelle liegt Version {0}.", Offer.Version);
            // „Jetzt aktualisieren" nur bei einem Update und einer Installation;
            // der Aufrufer erledigt es und beendet das Programm.
            _install.Visibility = newer && UpdateCore.IsInstalled ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { _result.Text = Lang.F("Update-Quelle nicht lesbar: {0}", ex.Message); }
    }
}
