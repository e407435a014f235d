/*
 * Builds a WPF install-or-update wizard entirely in code and copies the user's choices into the
 * shared Options object `_o` before handing them to SetupCore. The constructor asks
 * SetupCore.ReadInstalled for an installed version. A found version switches titles, button text
 * and banner wording to update mode. OnOk first closes running instances of the program through
 * CloseAppAsync. It then runs SetupCore.Install on a worker thread, and progress callbacks are
 * marshalled back through Dispatcher.BeginInvoke. After success the `_done` flag turns the OK
 * button into a start-or-finish action. A two-second DispatcherTimer keeps a banner about running
 * instances current, and Render draws the window off screen into a PNG file.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using ValsaNex.Core;

namespace ElreZo
{
    /// <summary>Setup-Assistent: Installieren und Aktualisieren.</summary>
    public sealed class SetupWindow : Window
    {
        /// <summary>
        /// Frozen brushes are immutable, so one instance can be shared by many elements; the static
        /// Accent and Muted brushes below are built this way.
        /// </summary>
        static Brush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        /// <summary>
        /// Any failure loading the packed logo yields null, so the white chip simply shows no image
        /// instead of breaking window construction.
        /// </summary>
        static BitmapImage Logo() { try { return new BitmapImage(new Uri("pack://application:,,,/alvarel_health.png")); } catch { return null; } }

        /// <summary>
        /// Options are read to prefill the controls and written back by OnOk, so Install and
        /// LaunchApp see exactly what the user confirmed.
        /// </summary>
        readonly Options _o;
        readonly TextBox _dir = new TextBox { Padding = new Thickness(6, 5, 6, 5), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        readonly CheckBox _desktop = new CheckBox { Content = Lang.T("Symbol auf dem Desktop"), IsChecked = true, Margin = new Thickness(0,5,0,5) };
        readonly CheckBox _start = new CheckBox { Content = Lang.T("Eintrag im Startmenü (Ordner „ALNOLIA“)"), IsChecked = true, Margin = new Thickness(0,5,0,5) };
        readonly CheckBox _migrate = new CheckBox { Content = Lang.T("Vorhandene Scans übernehmen aus:"), Margin = new Thickness(0,5,0,3) };
        readonly TextBox _migrateDir = new TextBox { Padding = new Thickness(6, 5, 6, 5), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        readonly CheckBox _launch = new CheckBox { Content = Lang.T("Nach der Installation starten"), IsChecked = true, Margin = new Thickness(0,5,0,5) };
        /// <summary>
        /// The label is a TextBlock rather than a string so the long text can wrap inside the
        /// checkbox.
        /// </summary>
        readonly CheckBox _powerCli = new CheckBox { Content = new TextBlock { Text = Lang.T("VMware PowerCLI installieren (nur für den VMware-Scan; aus der PowerShell Gallery, Internet nötig, ca. 200 MB) – Posh-SSH für Switches ist bereits enthalten"), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0,5,0,5) };

        /// <summary>
        /// Both buttons are readonly, so they are created in the constructor, where their text
        /// depends on the installed version.
        /// </summary>
        readonly Button _ok, _cancel;
        readonly StackPanel _options;
        /// <summary>
        /// Maximum is 1, so Install's progress value is expected as a fraction; 0.5 fills half the
        /// bar.
        /// </summary>
        readonly ProgressBar _bar = new ProgressBar { Height = 6, Maximum = 1, Margin = new Thickness(0, 16, 0, 6), Visibility = Visibility.Collapsed, Foreground = Accent, BorderThickness = new Thickness(0) };
        readonly TextBlock _status = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
        readonly Border _runBanner = new Border { Background = Freeze(Color.FromRgb(255, 244, 229)), BorderBrush = Freeze(Color.FromRgb(240, 160, 48)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 14), Visibility = Visibility.Collapsed };
        readonly TextBlock _runText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        /// <summary>
        /// Polls every two seconds so the running-instance banner appears or disappears while the
        /// window is open.
        /// </summary>
        readonly DispatcherTimer _runTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Although declared after `_bar` and `_status`, these static brushes are initialized
        /// before any instance field initializer runs, so those initializers can use them.
        /// </summary>
        static readonly Brush Accent = Freeze(Color.FromRgb(0x34, 0x56, 0x6B));
        static readonly Brush Muted = Freeze(Color.FromRgb(0x5A, 0x65, 0x72));

        /// <summary>
        /// `_isUpdate` picks the banner wording, `_done` marks a finished install, and `_busy` is
        /// set while closing or installing so the window cannot be closed and the banner stays
        /// hidden.
        /// </summary>
        bool _isUpdate, _done, _busy;

        public SetupWindow(Options o)
        {
            _o = o;
            Title = "ALNOLIA System Health Checker – Setup";
            Width = 800;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Loaded += delegate {
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                // Example: at 125 % display scaling DpiScaleX is 1.25, so Ideal text formatting is
                // used; at 100 % it is 1.0, so pixel-snapped Display formatting is used.
                TextOptions.SetTextFormattingMode(this, dpi.DpiScaleX >= 1.24 ? TextFormattingMode.Ideal : TextFormattingMode.Display);
                RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
            };
            Background = Brushes.White;
            UseLayoutRounding = true;

            // A missing icon resource is ignored; the window falls back to the default icon.
            try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/alvarel_health.png")); } catch { }

            var installed = SetupCore.ReadInstalled(o.Dir);
            // An empty string means no install record or no Version entry, which the rest of the
            // constructor treats as a fresh install.
            var installedVer = installed != null && installed.TryGetValue("Version", out var iv) ? Convert.ToString(iv) : "";
            _isUpdate = installedVer.Length > 0;

            // ---- Left: Brand-Panel ----
            var band = new Grid();
            // The brand column is fixed at 270 pixels; the star column gets the rest of the
            // 800-pixel width.
            band.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
            band.ColumnDefinitions.Add(new ColumnDefinition());
            var left = new Border {
                Background = new LinearGradientBrush(Color.FromRgb(181, 22, 27), Color.FromRgb(94, 11, 14), 45),
                Padding = new Thickness(26, 28, 26, 22)
            };
            // Brand block and version text share one grid cell; the block is centered and the
            // version text bottom-aligned, so they overlay without extra rows.
            var leftGrid = new Grid();
            var brand = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 24) };
            var chip = new Border {
                Width = 120, Height = 120, CornerRadius = new CornerRadius(26), Background = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.25 }
            };
            var chipIcon = new System.Windows.Controls.Image { Margin = new Thickness(10), Source = Logo() };
            RenderOptions.SetBitmapScalingMode(chipIcon, BitmapScalingMode.HighQuality);
            chip.Child = chipIcon;
            brand.Children.Add(chip);
            brand.Children.Add(new TextBlock { Text = "ALNOLIA System Health Checker", Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 20, 0, 4) });
            brand.Children.Add(new TextBlock { Text = Lang.T("Zustand und Zusammenhänge der IT-Umgebung auf einen Blick"), Foreground = Freeze(Color.FromArgb(230, 255, 255, 255)), TextWrapping = TextWrapping.Wrap });
            leftGrid.Children.Add(brand);
            leftGrid.Children.Add(new TextBlock { Text = "Version " + SetupCore.Version + "\n" + SetupCore.CopyrightLines(SetupCore.Copyright), Foreground = Freeze(Color.FromArgb(179, 255, 255, 255)), FontSize = 11.5, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap });
            left.Child = leftGrid;
            band.Children.Add(left);

            var right = new StackPanel { Margin = new Thickness(30, 26, 30, 22) };
            Grid.SetColumn(right, 1);
            right.Children.Add(new TextBlock { Text = installedVer.Length > 0 ? Lang.T("Aktualisieren") : Lang.T("Installieren"), FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            right.Children.Add(new TextBlock { Text = Lang.T("Server, Netzwerk, Active Directory und Entra ID im Überblick – Probleme finden, Zusammenhänge verstehen. Es wird nur gelesen, nichts verändert."), TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 0, 0, 16) });
            if (installedVer.Length > 0)
            {
                // cmp compares setup version b with installed version a. If either string fails
                // Version.TryParse, cmp is 1 and is treated as an upgrade. Example: installed
                // 1.2.0 and setup 1.3.0 gives 1 (upgrade text), equal versions give 0 (reinstall),
                // and installed 2.0 with setup 1.9 gives -1 (downgrade warning).
                var cmp = Version.TryParse(installedVer, out var a) && Version.TryParse(SetupCore.Version, out var b) ? b.CompareTo(a) : 1;
                right.Children.Add(Note(cmp == 0
                    ? Lang.F("Version {0} ist bereits installiert – wird neu installiert (Scans und Einstellungen bleiben erhalten).", installedVer)
                    : cmp > 0
                        ? Lang.F("Installiert ist Version {0} – wird auf {1} aktualisiert (Scans und Einstellungen bleiben erhalten).", installedVer, SetupCore.Version)
                        : Lang.F("Installiert ist die neuere Version {0} – sie wird durch die ältere Version {1} ersetzt (Scans und Einstellungen bleiben erhalten).", installedVer, SetupCore.Version)));
            }

            _options = new StackPanel();
            _options.Children.Add(new TextBlock { Text = Lang.T("Installationsordner"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 5) });
            // The folder box starts with the Options value; OnOk later normalizes and writes it
            // back.
            _dir.Text = o.Dir;
            _options.Children.Add(PathRow(_dir, Lang.T("Ordner für das Programm wählen")));
            // The data folder is computed once here, so editing the install folder afterwards does
            // not change this hint text.
            _options.Children.Add(new TextBlock { Text = Lang.F("Nur für Ihr Benutzerkonto, keine Administratorrechte nötig. Scans und Einstellungen liegen getrennt in {0} und bleiben bei Updates und Deinstallation erhalten.", SetupCore.EffectiveDataDir(o)), Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12), FontSize = 12 });
            // These Options values override the IsChecked defaults set in the field initializers.
            _desktop.IsChecked = o.Desktop; _start.IsChecked = o.StartMenu; _launch.IsChecked = o.Launch;
            _options.Children.Add(_desktop);
            _options.Children.Add(_start);
            // An explicitly supplied migration folder wins over the suggestion; an empty result
            // leaves the migrate box unchecked.
            var suggested = o.MigrateFrom.Length > 0 ? o.MigrateFrom : SetupCore.SuggestMigration(o);
            _migrateDir.Text = suggested;
            _migrate.IsChecked = suggested.Length > 0;
            _options.Children.Add(_migrate);
            var migRow = PathRow(_migrateDir, Lang.T("Ordner mit vorhandenen Scans (*.jsonl) wählen"));
            migRow.Margin = new Thickness(24, 0, 0, 6);
            _options.Children.Add(migRow);
            _options.Children.Add(_powerCli);
            // If PowerCLI is already installed, the box is unchecked and disabled, so OnOk always
            // writes InstallPowerCli as false.
            if (SetupCore.PowerCliInstalled())
            {
                _powerCli.IsChecked = false;
                _powerCli.IsEnabled = false;
                _powerCli.Content = new TextBlock { Text = Lang.T("VMware PowerCLI ist bereits installiert – Posh-SSH für Switches ist enthalten"), TextWrapping = TextWrapping.Wrap };
            }
            else
            {
                _powerCli.IsChecked = o.InstallPowerCli;
            }
            _options.Children.Add(_launch);

            // The close button is docked right and the banner text is added last, so it fills the
            // remaining width.
            var runRow = new DockPanel();
            var stopBtn = MakeButton(Lang.T("Programm schliessen"), false);
            stopBtn.MinWidth = 0;
            stopBtn.Padding = new Thickness(12, 5, 12, 5);
            stopBtn.Margin = new Thickness(10, 0, 0, 0);
            stopBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // Uses the folder currently typed into the box, not the folder last stored in `_o`, so
            // the banner acts on what the user sees.
            stopBtn.Click += async (s, e) => await CloseAppAsync(CurrentDir());
            DockPanel.SetDock(stopBtn, Dock.Right);
            runRow.Children.Add(stopBtn);
            runRow.Children.Add(_runText);
            _runBanner.Child = runRow;
            right.Children.Add(_runBanner);

            right.Children.Add(_options);
            right.Children.Add(_bar);
            right.Children.Add(_status);

            // The terms line appears only when a link is configured; the button row's top margin
            // shrinks from 18 to 10 to compensate.
            if (SetupCore.TermsLink.Length > 0)
                right.Children.Add(TermsLine(SetupCore.TermsLink, "IT Services Telvodex", Muted, Accent));

            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, SetupCore.TermsLink.Length > 0 ? 10 : 18, 0, 0) };
            _ok = MakeButton(installedVer.Length > 0 ? Lang.T("Aktualisieren") : Lang.T("Installieren"), true);
            _cancel = MakeButton(Lang.T("Abbrechen"), false);
            _ok.IsDefault = true;
            // OnOk is awaited inside an async handler, so exceptions not caught in OnOk surface on
            // the UI thread.
            _ok.Click += async (s, e) => await OnOk();
            _cancel.Click += delegate { Close(); };
            btns.Children.Add(_ok); btns.Children.Add(_cancel);
            right.Children.Add(btns);

            band.Children.Add(right);
            Content = band;

            // Without a payload there is nothing to install, so the status explains this and OK
            // starts disabled.
            if (!SetupCore.HasPayload) { _status.Text = Lang.T("Dieses Setup enthält kein Programmpaket."); _ok.IsEnabled = false; }

            // Cancelling Closing while busy keeps the window from closing in the middle of a close
            // or install operation, since the title-bar close button stays active.
            Closing += (s, e) => { if (_busy) e.Cancel = true; };
            _runTimer.Tick += (s, e) => UpdateRunBanner();
            // The banner is checked once on load so it is correct immediately, then every two
            // seconds until Closed stops the timer.
            Loaded += (s, e) => { UpdateRunBanner(); _runTimer.Start(); };
            Closed += (s, e) => _runTimer.Stop();
        }

        // ----- App läuft? --------------------------------------------------
        string CurrentDir()
        {
            // Expands environment variables, makes the path absolute and drops a trailing
            // separator; for example "%LOCALAPPDATA%\Tool\" becomes the full path without the
            // final backslash. Text that Path rejects falls back to `_o.Dir`.
            try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(_dir.Text.Trim())).TrimEnd(Path.DirectorySeparatorChar); }
            catch { return _o.Dir; }
        }

        void UpdateRunBanner()
        {
            // While busy or finished, the banner is hidden, and RunningInstances is not queried.
            if (_busy || _done) { _runBanner.Visibility = Visibility.Collapsed; return; }
            var running = SetupCore.RunningInstances(CurrentDir());
            // An entry starting with "Programm" is treated as an open program window; any other
            // entries produce the engine-only message instead.
            bool ui = running.Any(r => r.StartsWith("Programm"));
            _runBanner.Visibility = running.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _runText.Text = ui
                ? Lang.F("Der {0} ist geöffnet. {1} muss er geschlossen werden – Scans und Einstellungen bleiben erhalten.", "ALNOLIA System Health Checker", _isUpdate ? Lang.T("Zum Aktualisieren") : Lang.T("Für die Installation"))
                : Lang.F("Die Engine des {0} läuft noch (ohne Programmfenster). Sie wird für das Aktualisieren beendet.", "ALNOLIA System Health Checker");
        }

        /// <summary>
        /// Returns true only when no instance is left. A first pass passes false to CloseRunning.
        /// If anything survives and the user agrees to force termination, a second pass passes
        /// true.
        /// </summary>
        async Task<bool> CloseAppAsync(string dir)
        {
            // Buttons and banner are locked for the duration; the finally block restores them and
            // refreshes the banner even when CloseRunning throws.
            _busy = true; _ok.IsEnabled = false; _cancel.IsEnabled = false; _runBanner.IsEnabled = false;
            try
            {
                _status.Foreground = Muted;
                _status.Text = Lang.T("Programm wird geschlossen …");
                // CloseRunning runs on the thread pool so the window stays responsive; its status
                // texts are posted back to the UI thread through BeginInvoke.
                var left = await Task.Run(() => SetupCore.CloseRunning(dir, 20, false,
                    t => Dispatcher.BeginInvoke(new Action(() => _status.Text = t))));
                if (left.Count > 0)
                {
                    // The default answer is No, so pressing Enter does not force termination.
                    if (MessageBox.Show(this,
                            Lang.F("Der {0} hat sich nicht geschlossen – vermutlich ist dort noch ein Dialog offen oder ein Vorgang läuft.\n\nBeenden erzwingen? Nicht gespeicherte Eingaben gehen dabei verloren; gespeicherte Scans und Einstellungen bleiben erhalten.", "ALNOLIA System Health Checker"),
                            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    {
                        _status.Text = Lang.T("Bitte das Programm schliessen und dann erneut versuchen.");
                        return false;
                    }
                    left = await Task.Run(() => SetupCore.CloseRunning(dir, 10, true,
                        t => Dispatcher.BeginInvoke(new Action(() => _status.Text = t))));
                }
                // Any remaining instance names are listed comma-separated so the user sees what is
                // still running.
                _status.Text = left.Count == 0 ? Lang.T("Programm geschlossen.") : Lang.F("Noch aktiv: {0}", String.Join(", ", left));
                return left.Count == 0;
            }
            finally { _busy = false; _ok.IsEnabled = true; _cancel.IsEnabled = true; _runBanner.IsEnabled = true; UpdateRunBanner(); }
        }

        // ----- UI-Helfer ----------------------------------------------------
        static Border Note(string text)
        {
            // A light green informational box, used for the installed-version notice.
            return new Border
            {
                Background = Freeze(Color.FromRgb(0xE7, 0xF4, 0xEA)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 14),
                Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
            };
        }

        /// <summary>
        /// Builds a text box with a browse button docked to its right; the text box is added last
        /// so it takes the remaining width.
        /// </summary>
        DockPanel PathRow(TextBox tb, string title)
        {
            var row = new DockPanel();
            var browse = MakeButton("…", false);
            browse.MinWidth = 38; browse.Margin = new Thickness(6, 0, 0, 0); browse.Padding = new Thickness(8, 4, 8, 4);
            browse.Click += delegate
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = title })
                {
                    // The dialog opens at the typed folder only if it exists; otherwise it starts
                    // with no preselection.
                    dlg.SelectedPath = Directory.Exists(tb.Text) ? tb.Text : "";
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        tb.Text = dlg.SelectedPath;
                        // Picking a migration folder ticks the migrate checkbox, so the chosen
                        // folder is actually used by OnOk.
                        if (tb == _migrateDir) _migrate.IsChecked = true;
                    }
                }
            };
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(browse);
            row.Children.Add(tb);
            return row;
        }

        internal static System.Windows.Controls.TextBlock TermsLine(string url, string company, Brush fore, Brush link)
        {
            var line = new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = fore,
                FontSize = 12,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            const string M = "\u0001";
            var parts = Lang.F("Mit der Installation akzeptieren Sie die {0} von {1}.", M, company).Split(new[] { M }, StringSplitOptions.None);
            var hl = new Hyperlink(new Run(Lang.T("AGB"))) { NavigateUri = new Uri(url), ToolTip = url, Foreground = link };
            hl.RequestNavigate += (s, e) =>
            {
                // The link is opened through the shell because a plain Window does not navigate
                // hyperlinks itself; a failure is only logged, and Handled stops further routing.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception ex) { Log.Write("AGB öffnen: " + ex.Message); }
                e.Handled = true;
            };
            line.Inlines.Add(new Run(parts[0]));
            line.Inlines.Add(hl);
            if (parts.Length > 1) line.Inlines.Add(new Run(parts[1]));
            return line;
        }

        /// <summary>
        /// Each call parses a fresh ControlTemplate from XAML with the colors inlined. The border
        /// takes the button's Padding, hover swaps the background, and a disabled button is drawn
        /// at half opacity.
        /// </summary>
        static Button MakeButton(string text, bool primary)
        {
            var bg = primary ? "#34566B" : "#FFFFFF";
            var fg = primary ? "#FFFFFF" : "#1F2A37";
            var border = primary ? "#34566B" : "#C9D1DA";
            var hover = primary ? "#284556" : "#F1F4F7";
            var tplXaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>\r\n" +
                "  <Border x:Name='b' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='" + bg + "' BorderBrush='" + border +
                "' BorderThickness='1' CornerRadius='6' Padding='{TemplateBinding Padding}'>\r\n" +
                "    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' TextElement.Foreground='" + fg + "'/>\r\n" +
                "  </Border>\r\n" +
                "  <ControlTemplate.Triggers>\r\n" +
                "    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='" + hover + "'/></Trigger>\r\n" +
                "    <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.5'/></Trigger>\r\n" +
                "  </ControlTemplate.Triggers>\r\n" +
                "</ControlTemplate>";
            return new Button
            {
                Content = text,
                MinWidth = 120,
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(tplXaml),
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal
            };
        }

        // ----- Aktion -------------------------------------------------------
        async Task OnOk()
        {
            // After a successful install, OK no longer installs: it launches the program if
            // requested and closes the window.
            if (_done) // Abschluss-Zustand: Starten oder Schliessen
            {
                if (_launch.IsChecked == true) SetupCore.LaunchApp(_o);
                Close();
                return;
            }

            // The folder is normalized like CurrentDir, but only a trailing backslash is trimmed.
            // An invalid path shows its exception message and stops before any option is changed.
            try { _o.Dir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(_dir.Text.Trim())).TrimEnd('\\'); }
            catch (Exception ex) { _status.Text = Lang.F("Ungültiger Ordner: {0}", ex.Message); return; }
            _o.Desktop = _desktop.IsChecked == true;
            _o.StartMenu = _start.IsChecked == true;
            // An unchecked migrate box always clears MigrateFrom, even if the path box still holds
            // text.
            _o.MigrateFrom = _migrate.IsChecked == true ? _migrateDir.Text.Trim() : "";
            _o.InstallPowerCli = _powerCli.IsChecked == true;

            // Eine laufende Anwendung schliesst das Setup nach Rueckfrage;
            // Beenden erzwingen nur mit zweiter Bestaetigung.
            if (SetupCore.RunningInstances(_o.Dir).Count > 0)
            {
                // Yes is the default here, unlike the force dialog in CloseAppAsync; declining
                // leaves everything untouched and asks the user to retry.
                if (MessageBox.Show(this,
                        Lang.F("Der {0} ist geöffnet und muss für die Installation geschlossen werden.\n\nJetzt schliessen? Ein laufender Scan wird dabei abgebrochen; gespeicherte Scans und Einstellungen bleiben erhalten.", "ALNOLIA System Health Checker"),
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
                {
                    _status.Text = Lang.F("Bitte das Programm schliessen und dann erneut auf „{0}“ klicken.", _ok.Content);
                    return;
                }
                // Stops if the user declines forcing or instances remain, so Install never runs
                // while the program is still open.
                if (!await CloseAppAsync(_o.Dir))
                    return;
            }

            // Options are disabled for the whole install so the values already copied into `_o`
            // cannot drift from the UI.
            _busy = true; _ok.IsEnabled = false; _cancel.IsEnabled = false; _options.IsEnabled = false;
            _bar.Visibility = Visibility.Visible;
            try
            {
                // Install runs on the thread pool. Its progress callback passes a fraction and a
                // text, which are posted to the UI thread to update the bar and status.
                await Task.Run(() => SetupCore.Install(_o, (p, t) => Dispatcher.BeginInvoke(new Action(() => { _bar.Value = p; _status.Text = t; }))));
                // Set only after Install returns without throwing; OnOk's next call then takes the
                // finish branch.
                _done = true;
                _status.Foreground = Accent;
                _status.Text = Lang.F("✓  Installation abgeschlossen.{0}", _o.Desktop ? Lang.T(" Das Symbol liegt auf dem Desktop.") : "");
                // The label reflects the launch checkbox at this moment; the branch at the top
                // checks it again, so changing the box afterwards still takes effect.
                _ok.Content = _launch.IsChecked == true ? Lang.T("Starten") : Lang.T("Fertig");
                _cancel.Content = Lang.T("Schliessen");
            }
            catch (Exception ex)
            {
                Log.Write("FEHLER: " + ex);
                _status.Text = Lang.F("Fehler: {0}  (Protokoll: {1})", ex.Message, Log.FilePath);
                _status.Foreground = Freeze(Color.FromRgb(0xB0, 0x00, 0x20));
                // On failure `_done` stays false and the options are re-enabled, so the user can
                // adjust the settings and retry.
                _options.IsEnabled = true;
            }
            finally { _busy = false; _ok.IsEnabled = true; _cancel.IsEnabled = true; }
        }

        /// <summary>
        /// Shows the window far off screen without activating it, waits for layout, renders its
        /// content into a PNG at the given path, closes the window and returns 0.
        /// </summary>
        internal static int Render(SetupWindow w, string path)
        {
            w.ShowActivated = false;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = -30000; w.Top = 0;
            w.Show();
            // An empty Invoke at ApplicationIdle priority returns only after pending layout and
            // render work has run, so ActualWidth and ActualHeight are final.
            w.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var fe = (System.Windows.FrameworkElement)w.Content;
            // At 96 DPI one device-independent unit equals one pixel, so the bitmap size matches
            // the laid-out content size.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)fe.ActualWidth, (int)fe.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(fe);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using (var fs = System.IO.File.Create(path)) enc.Save(fs);
            w.Close();
            return 0;
        }
    }
}
