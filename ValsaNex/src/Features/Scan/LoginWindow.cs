/*
 * Builds, in code, a WPF dialog for logging in to Active Directory, opening a saved scan or going
 * on without login; in Unlock mode it serves as the gate for an encrypted profile. The constructor
 * reads a JSON "hello" object for the default domain, domain membership, Windows user and last
 * scan, and lays out a fixed brand pane beside a form column. DoLogin checks the input and sends
 * typed or vault-picked credentials to the engine's "login" call. ProfileUnlock.AfterLoginAsync
 * must then accept the domain before the dialog closes. After ShowDialog the caller reads Result,
 * OpenPath, LoadLast and Display.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNex.Core;
using ValsaNex.Features.ProfileUi;
using ValsaNex.Features.Vault;
using Microsoft.Win32;
using static ValsaNex.Core.Lang;

namespace ValsaNex.Features.Scan;

/// <summary>Domain/credential dialog.
/// <para><b>Normal</b> (startup): log in, open a saved scan or go on without login; the last scan can be loaded afterwards.</para>
/// <para><b>Unlock</b> (profile gate): asked for when the active profile (or its
/// saved scan/settings) is encrypted — logging in to the profile's own domain unlocks it.</para></summary>
public sealed class LoginWindow : Window
{
    /// <summary>
    /// In Unlock mode the "open scan" button and the last-scan checkbox are left out, and skipping
    /// or Escape sets DialogResult to false instead of true.
    /// </summary>
    public enum Mode { Normal, Unlock }

    private readonly Mode _mode;

    private readonly TextBox _domain = new() { Padding = new Thickness(6, 5, 6, 5), Margin = new Thickness(0, 0, 0, 14) };
    private readonly CheckBox _sso = new() { Margin = new Thickness(0, 0, 0, 14) };
    private readonly TextBox _user = new() { Padding = new Thickness(6, 5, 6, 5), Margin = new Thickness(0, 0, 0, 4) };
    /// <summary>
    /// This box is not placed in the layout itself; it is handed to the VaultPicker, and the
    /// picker's SecretField is what gets added to the form.
    /// </summary>
    private readonly RevealPasswordBox _pass = new() { Padding = new Thickness(6, 5, 6, 5), Margin = new Thickness(0, 0, 0, 14) };
    /// <summary>
    /// Groups picker, user name and password so that the SSO checkbox can enable or disable all of
    /// them with one assignment.
    /// </summary>
    private readonly StackPanel _cred = new();
    private readonly VaultPicker _pick;
    private readonly CheckBox _chkLast = new() { Margin = new Thickness(0, 0, 0, 14) };
    private readonly TextBlock _err = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Border _errBox;
    private readonly Button _btnLogin;
    private readonly ProgressBar _busy;

    public enum Choice { None, Login, OpenFile, Skip }
    /// <summary>
    /// Stays None when the window is closed in some other way than the dialog's own buttons or the
    /// Escape key.
    /// </summary>
    public Choice Result { get; private set; } = Choice.None;
    public string? OpenPath { get; private set; }
    public string? LastScanPath { get; }
    /// <summary>
    /// True only when the checkbox is ticked and a last scan was found; a disabled, unchecked box
    /// gives false.
    /// </summary>
    public bool LoadLast => _chkLast.IsChecked == true && LastScanPath != null;
    /// <summary>
    /// Filled from the "display" field of the login response, and only once the login has also
    /// passed the profile check.
    /// </summary>
    public string Display { get; private set; } = "";

    /// <summary>
    /// Frozen white brush with the given alpha, e.g. 230 gives about 90 % opacity; freezing makes
    /// it immutable and cheaper to render.
    /// </summary>
    private static System.Windows.Media.Brush White(byte alpha)
    { var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 255, 255, 255)); b.Freeze(); return b; }

    /// <summary>
    /// why only shows up in Unlock mode, as the lead-in of the explanation text; when it is null a
    /// default sentence about the encrypted profile is used.
    /// </summary>
    public LoginWindow(System.Text.Json.Nodes.JsonObject hello, Mode mode = Mode.Normal, string? why = null)
    {
        _mode = mode;
        ScanUi.Theme(this);
        Title = mode == Mode.Unlock ? T("Profil entsperren – ALNOLIA System Health Checker") : T("Anmeldung – ALNOLIA System Health Checker");
        Width = 800; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(BrandPanel());

        var right = new StackPanel { Margin = new Thickness(32, 28, 32, 24) };
        Grid.SetColumn(right, 1);
        right.Children.Add(new TextBlock { Text = mode == Mode.Unlock ? T("Profil entsperren") : T("Anmelden"), FontSize = 24, FontWeight = FontWeights.SemiBold });
        right.Children.Add(new TextBlock
        {
            Text = mode == Mode.Unlock ? F("{0} Anmeldung mit einem Konto der Domäne des Profils entsperrt sie.", why ?? T("Die Daten dieses Profils sind verschlüsselt."))
                                       : T("Anmeldung am Active Directory. Für den Scan braucht das Konto lokale Administratorrechte auf den Servern (WinRM). Es wird nur gelesen, nichts verändert. Das Kennwort bleibt nur im Arbeitsspeicher."),
            Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 6, 0, 12), TextWrapping = TextWrapping.Wrap
        });
        // ---- active profile note
        var prof = Profiles.Active;
        // Locked means the gate is on and not yet opened; it drives the lock icon, the note text
        // and the tooltips further down.
        bool locked = ProfileGate.Enabled && !ProfileGate.IsUnlocked;
        // The profile note appears only when there is an active profile and the gate is enabled.
        if (prof != null && ProfileGate.Enabled)
        {
            var pn = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            var lockIcon = new TextBlock { Text = locked ? "\uE72E" : "\uE785", FontSize = 15,
                Margin = new Thickness(0, 1, 8, 0), Foreground = locked ? Theme.High : Theme.Accent, VerticalAlignment = VerticalAlignment.Top };
            lockIcon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            pn.Children.Add(lockIcon);
            // The note is built from the profile name, its domain (or a hint that the first login
            // will bind one) and the lock state. The vault hint is added only when a vault exists,
            // and unprotected profiles are told that their data will be encrypted from then on.
            pn.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = F("Profil „{0}“{1}{2}",
                prof.Name,
                string.IsNullOrEmpty(prof.Domain) ? T(" (noch keiner Domäne zugeordnet – die erste Anmeldung bindet es)") : F(" · Domäne {0}", prof.Domain),
                locked ? F(" · gesperrt: Scans und Einstellungen werden nach der Anmeldung an der Domäne des Profils lesbar{0}{1}",
                                CredentialVault.Exists ? T(" (oder mit dem Tresor)") : "",
                                ProfileGate.IsProtected ? "." : T(" und ab dann verschlüsselt gespeichert."))
                       : T(" · entsperrt")) });
            right.Children.Add(pn);
        }

        // A domain-bound profile prefills its own domain only while the gate is on; otherwise the
        // "defaultDomain" from hello is used, or empty text.
        _domain.Text = !string.IsNullOrEmpty(prof?.Domain) && ProfileGate.Enabled ? prof.Domain : J.S(hello, "defaultDomain", "");
        right.Children.Add(ScanUi.Label(T("Domäne")));
        right.Children.Add(_domain);

        // SSO can only be chosen when hello reports domain membership; ticking it disables the
        // whole credential panel.
        bool partOf = J.B(hello, "partOfDomain", false);
        _sso.Content = F("Aktuelle Windows-Anmeldung verwenden ({0})", J.S(hello, "windowsUser", ""));
        _sso.IsEnabled = partOf;
        if (!partOf) _sso.ToolTip = T("Dieser PC ist kein Mitglied einer Domäne – bitte Benutzer und Kennwort angeben.");
        _sso.Click += (_, _) => _cred.IsEnabled = _sso.IsChecked != true;
        right.Children.Add(_sso);

        // ---- credentials
        _pick = new VaultPicker("ad", _pass, _user, "Gespeicherte Zugangsdaten") { Target = () => _domain.Text.Trim() };
        // The domain field is replaced only if the user picked the entry or the field is empty,
        // the entry has a target, and the profile is not bound. For example, with the gate on and
        // the profile bound to "corp", picking an entry for "lab" leaves "corp" in place.
        _pick.Picked += (e, byUser) =>
        {
            if (e == null) return;
            // The entry's domain is taken over unless the active profile is bound to a domain.
            if (byUser || _domain.Text.Trim().Length == 0)
                if (!string.IsNullOrEmpty(e.Target) && (!ProfileGate.Enabled || string.IsNullOrEmpty(prof?.Domain)))
                    _domain.Text = e.Target;
        };
        _cred.Children.Add(_pick);
        _cred.Children.Add(ScanUi.Label(T("Benutzername")));
        _cred.Children.Add(_user);
        _cred.Children.Add(new TextBlock { Text = T("admin.muster, DOMÄNE\\admin.muster oder admin.muster@domäne – geprüft wird per Kerberos (auch für „Protected Users“)."),
                                           Style = (Style)FindResource("Muted"), FontSize = 11.5, Margin = new Thickness(0, 0, 0, 14) });
        _cred.Children.Add(ScanUi.Label(T("Kennwort")));
        _cred.Children.Add(_pick.SecretField);
        right.Children.Add(_cred);

        // The checkbox is ticked by default unless the active profile's StartLoad is "none"; with
        // no active profile, null differs from "none", so it is ticked too.
        var last = ScanPick.Startup(hello, ignoreSetting: true);
        if (last != null)
        {
            LastScanPath = J.S(last, "path");
            _chkLast.Content = new TextBlock { Text = F("Letzten Scan laden ({0}, {1})", J.S(last, "name"), J.S(last, "date")), TextWrapping = TextWrapping.Wrap };
            _chkLast.IsChecked = Profiles.Active?.StartLoad != "none";
        }
        else { _chkLast.Content = T("Letzten Scan laden (keiner dieser Domäne vorhanden)"); _chkLast.IsEnabled = false; }
        // The checkbox is configured in both modes but only shown in Normal mode.
        if (mode == Mode.Normal) right.Children.Add(_chkLast);

        // ---- status, buttons
        _busy = new ProgressBar { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 10) };
        right.Children.Add(_busy);
        var errPanel = new DockPanel();
        var errIcon = new TextBlock { Text = "\uE783", FontSize = 16, Foreground = Theme.Crit,
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        errIcon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        errPanel.Children.Add(errIcon);
        errPanel.Children.Add(_err);
        _errBox = new Border
        {
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 14),
            BorderThickness = new Thickness(1),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(31, 0xE5, 0x48, 0x4D)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(102, 0xE5, 0x48, 0x4D)),
            Child = errPanel, Visibility = Visibility.Collapsed
        };
        right.Children.Add(_errBox);

        // LastChildFill is off so the right-docked button group stays at the right edge and does
        // not stretch across the row.
        var buttons = new DockPanel { LastChildFill = false };
        // "Open scan…" stays usable while the profile is locked, so no lock gate here.
        var btnFile = new Button { Content = T("Scan öffnen …"), Padding = new Thickness(12, 6, 12, 6),
                                   ToolTip = locked ? T("Gespeicherten Scan öffnen – das Profil ist gesperrt, danach wird nach dem Tresor bzw. der Anmeldung gefragt") : T("Nur einen gespeicherten Scan öffnen (ohne Anmeldung)") };
        DockPanel.SetDock(btnFile, Dock.Left);
        // The button is created and wired in every mode, but only added to the layout in Normal
        // mode.
        if (mode == Mode.Normal) buttons.Children.Add(btnFile);

        var rightBtns = new StackPanel { Orientation = Orientation.Horizontal };
        _btnLogin = ScanUi.Button(T("Anmelden"), primary: true, width: 120);
        var btnSkip = ScanUi.Button(mode == Mode.Unlock ? T("Abbrechen") : T("Ohne Anmeldung weiter"), primary: false, width: 90);
        rightBtns.Children.Add(_btnLogin);
        rightBtns.Children.Add(btnSkip);
        if (locked && mode == Mode.Normal) _chkLast.ToolTip = T("Wird nach der Anmeldung geladen (Profil ist bis dahin gesperrt).");
        DockPanel.SetDock(rightBtns, Dock.Right);
        buttons.Children.Add(rightBtns);
        right.Children.Add(buttons);

        grid.Children.Add(right);
        Content = grid;

        // IsDefault makes Enter anywhere in the form start the login.
        _btnLogin.IsDefault = true;
        _btnLogin.Click += async (_, _) => await DoLogin();
        // In Normal mode, going on without login is a successful outcome, so DialogResult is true;
        // in Unlock mode the same button cancels and returns false.
        btnSkip.Click += (_, _) => { Result = Choice.Skip; DialogResult = mode == Mode.Normal; };
        btnFile.Click += (_, _) =>
        {
            // A scan folder that does not exist yields a null InitialDirectory, which leaves the
            // starting folder to the dialog.
            var dlg = new OpenFileDialog { Filter = "IT-SB-Health-Checker-Scan (*.jsonl)|*.jsonl", InitialDirectory = Directory.Exists(ScanUi.ScanDir()) ? ScanUi.ScanDir() : null };
            if (dlg.ShowDialog(this) == true) { OpenPath = dlg.FileName; Result = Choice.OpenFile; DialogResult = true; }
        };
        // A prefilled domain puts focus on the user name, otherwise on the domain, once the window
        // has rendered.
        ContentRendered += (_, _) => { if (_domain.Text.Length > 0) _user.Focus(); else _domain.Focus(); };
        // Handled at window level in the preview phase, so Escape behaves like the skip button
        // even while a text box has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Result = Choice.Skip; DialogResult = mode == Mode.Normal; } };
    }

    /// <summary>Left pane of the login/vault dialogs with a red gradient.
    /// Pass <paramref name="middle"/> to replace the left column (between title and version block).</summary>
    internal static Border BrandPanel(UIElement? middle = null)
    {
        // The gradient runs at 45 degrees from a brighter to a darker red behind the whole pane.
        var panel = new Border { Background = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromRgb(0xB5, 0x16, 0x1B),
            System.Windows.Media.Color.FromRgb(0x5E, 0x0B, 0x0E),
            45) };
        // The logo stack (vertically centred) and the version text (bottom-aligned) share the
        // single cell of this grid, so they overlay rather than stack.
        var brand = new Grid { Margin = new Thickness(28, 30, 28, 22) };
        var logo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 24) };
        var logoImg = new System.Windows.Controls.Image { Margin = new Thickness(12) };
        try { logoImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/alvarel_health.png")); }
        catch { /* picture missing: keep the white badge plate only */ }
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(logoImg, System.Windows.Media.BitmapScalingMode.HighQuality);
        logo.Children.Add(new Border { Width = 132, Height = 132, CornerRadius = new CornerRadius(28),
                                       Background = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                       // soft shadow so the white badge plate stays easy to pick out on the gradient
                                       Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.25 },
                                       Child = logoImg });
        logo.Children.Add(new TextBlock { Text = "ALNOLIA System Health Checker", Foreground = System.Windows.Media.Brushes.White, FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 22, 0, 4) });
        logo.Children.Add(new TextBlock { Text = T("Zustand und Zusammenhänge der IT-Umgebung auf einen Blick"), Foreground = White(230), FontSize = 14, TextWrapping = TextWrapping.Wrap });
        // A caller-supplied middle element replaces the default topic list; the title and subtitle
        // above it always stay.
        if (middle != null) logo.Children.Add(middle);
        else
        {
            var topics = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            foreach (var s in new[] { "Server, Rollen und Dienste", "Netzwerk, Switches und VMware", "Active Directory und Entra ID", "Massnahmen nach Dringlichkeit" })
                topics.Children.Add(new TextBlock { Text = "✓  " + s, Foreground = White(217), Margin = new Thickness(0, 3, 0, 3), TextWrapping = TextWrapping.Wrap });
            logo.Children.Add(topics);
        }
        brand.Children.Add(logo);
        brand.Children.Add(new TextBlock { Text = "Version " + MainWindow.AppVersion + "\n" + MainWindow.CopyrightLines(MainWindow.AppCopyright), Foreground = White(179), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap });
        panel.Child = brand;
        return panel;
    }

    private void ShowErr(string? text)
    {
        _err.Text = text ?? "";
        // Null or empty text hides the whole red box, not only the message.
        _errBox.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Runs from the login button; it either closes the dialog with Result Login or leaves it open
    /// and shows the reason in the error box.
    /// </summary>
    private async Task DoLogin()
    {
        ShowErr(null);
        string domain = _domain.Text.Trim();
        bool sso = _sso.IsChecked == true;
        if (domain.Length == 0) { ShowErr(T("Bitte eine Domäne angeben.")); return; }
        // A selected vault entry is used only when SSO is off and the password box is empty;
        // typing a password overrides the picked entry.
        var fromVault = !sso && _pass.Password.Length == 0 ? _pick.Selected : null;
        // Without SSO, either a vault entry or both user name and password are needed.
        if (!sso && fromVault is null && (_user.Text.Trim().Length == 0 || _pass.Password.Length == 0))
        { ShowErr(T("Bitte Benutzername und Kennwort eingeben oder einen gespeicherten Zugang wählen.")); return; }

        // These UI changes are undone in the outer finally, whatever path the method takes.
        _btnLogin.IsEnabled = false; _busy.Visibility = Visibility.Visible; Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // With SSO, empty strings are sent for user and password; otherwise a vault entry's
            // values take precedence over the text fields.
            var args = new System.Text.Json.Nodes.JsonObject { ["domain"] = domain, ["sso"] = sso,
                ["user"] = sso ? "" : (fromVault?.User ?? _user.Text.Trim()),
                ["password"] = sso ? "" : (fromVault?.Password ?? _pass.Password) };
            System.Text.Json.Nodes.JsonNode r;
            // A failed call marks the vault entry as failed and rethrows, so the outer catch shows
            // the message; the finally clears the password from the request object on both paths.
            try { r = await AppState.Engine.Call("login", args); }
            catch { if (fromVault != null) _pick.MarkResult(false); throw; }
            finally { args["password"] = null; }
            // The typed password is cleared only after a successful engine call, so a failed
            // attempt can be retried without retyping.
            _pass.Clear();
            if (fromVault != null) _pick.MarkResult(true);
            // A profile bound to a domain only accepts a login to its own domain; otherwise the login is discarded.
            if (!await ProfileUnlock.AfterLoginAsync(this, J.S(r, "domain").Length > 0 ? J.S(r, "domain") : domain))
            {
                ShowErr(F("Die Anmeldung an {0} gilt nicht für das Profil „{1}“ (andere Domäne) und wurde verworfen.", domain, Profiles.Active?.Name));
                return;
            }
            // Display and Result are set only here, after the profile check, and setting
            // DialogResult closes the dialog.
            Display = J.S(r, "display");
            Result = Choice.Login; DialogResult = true;
        }
        catch (Exception ex) { ShowErr(ex.Message); }
        finally { _btnLogin.IsEnabled = true; _busy.Visibility = Visibility.Collapsed; Cursor = null; }
    }
}
