/*
 * Builds the modal unlock dialog for the credential vault, with a master password field and, when
 * CredentialVault.HelloEnabled is set, a Windows Hello button with an "or" caption. After the
 * window first renders, it checks Hello support and either starts a Hello unlock on its own or
 * hides the button and gives the unlock button the accent style. Both unlock paths run through
 * Busy, which shows the progress bar, disables both buttons and puts any exception text into the
 * error line. A successful unlock sets DialogResult to true, which closes the dialog, while cancel
 * sets it to false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using static ValsaNex.Core.Lang;
using static ValsaNex.Core.Theme;

namespace ValsaNex.Features.Vault;

/// <summary>
/// Entsperr-Dialog des Tresors: Master-Passwort oder, falls eingerichtet, Windows Hello.
/// Ist Windows Hello verfügbar, versucht der Dialog nach dem Anzeigen selbst zu entsperren.
/// </summary>
public sealed class VaultUnlockWindow : Window
{
    readonly RevealPasswordBox _pw = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly TextBlock _err = ScanUi.Error();
    readonly Button _hello = ScanUi.Button(T("Mit Windows Hello entsperren"), true, 230);
    readonly Button _unlock = ScanUi.Button(T("Entsperren"), false, 120);
    readonly ProgressBar _busy = new() { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 10) };
    /// <summary>
    /// Created only when Hello is enabled and stays null otherwise, which is why the render handler
    /// checks it before changing the text.
    /// </summary>
    TextBlock? _helloOr;

    /// <summary>
    /// The startup flag changes only the caption of the cancel button.
    /// </summary>
    public VaultUnlockWindow(bool startup)
    {
        {
            ScanUi.Theme(this);
            Title = T("Tresor entsperren – ALNOLIA System Health Checker");
            Width = 520; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        }

        var content = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        var head = Icons.WithText("\uE72E", T("Zugangsdaten-Tresor"), 22, Accent, 10, FontWeights.SemiBold);
        ((TextBlock)head.Children[1]).FontSize = 20;
        head.Margin = new Thickness(0, 0, 0, 6);
        content.Children.Add(head);
        content.Children.Add(ScanUi.Muted(T("Gespeicherte Zugänge (AD, Switches, VMware, UniFi) entsperren – danach laufen Anmeldung und Scans ohne erneute Kennworteingabe. Der Tresor sperrt sich nach Inaktivität automatisch wieder.")));

        var hello = CredentialVault.HelloEnabled;
        if (hello)
        {
            _hello.HorizontalAlignment = HorizontalAlignment.Left;
            _hello.Margin = new Thickness(0, 0, 0, 14);
            _hello.Padding = new Thickness(14, 8, 14, 8);
            _hello.Content = Icons.WithText("\uE8D7", T("Mit Windows Hello entsperren"), 16, Brushes.White);
            content.Children.Add(_hello);
            content.Children.Add(_helloOr = new TextBlock { Text = T("oder mit dem Master-Passwort:"), Opacity = .75,
                Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
        }

        content.Children.Add(ScanUi.Field(T("Master-Passwort"), _pw));
        content.Children.Add(_busy);
        content.Children.Add(_err);

        var actions = new DockPanel { LastChildFill = false };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        Button cancel = ScanUi.Button(startup ? T("Ohne Tresor weiter") : T("Abbrechen"), false, 140);
        right.Children.Add(_unlock);
        right.Children.Add(cancel);
        DockPanel.SetDock(right, Dock.Right);
        actions.Children.Add(right);
        content.Children.Add(actions);
        Content = content;

        // The unlock button gets the accent style here only when there is no Hello button, so just
        // one button is styled as the main action.
        if (!hello && Application.Current.TryFindResource("AccentButtonStyle") is Style accent)
            _unlock.Style = accent;

        // IsDefault lets Enter start a password unlock, and IsCancel lets Escape act like the
        // cancel button.
        _unlock.IsDefault = true;
        cancel.IsCancel = true;
        _unlock.Click += async (_, _) => await UnlockPw();
        _hello.Click += async (_, _) => await UnlockHello();
        cancel.Click += (_, _) => DialogResult = false;

        // ContentRendered runs after the first render, so focusing the password box first leaves
        // it ready if the Hello attempt fails or is declined.
        ContentRendered += async (_, _) =>
        {
            _pw.Focus();
            if (!hello) return;
            if (await CredentialVault.HelloSupportedAsync())
                await UnlockHello();
            else
            {
                // When Hello is enabled but not supported here, the dialog falls back to the
                // password only: the button is hidden, the caption explains why, and the unlock
                // button becomes the accent button.
                _hello.Visibility = Visibility.Collapsed;
                if (_helloOr is not null)
                    _helloOr.Text = T("Windows Hello ist auf diesem Gerät nicht verfügbar – bitte mit dem Master-Passwort entsperren:");
                if (Application.Current.TryFindResource("AccentButtonStyle") is Style style)
                    _unlock.Style = style;
            }
        };
    }

    async Task UnlockPw()
    {
        ScanUi.ShowError(_err);
        // An empty password is rejected here without calling the vault.
        if (_pw.Password.Length == 0) { ScanUi.ShowError(_err, T("Bitte das Master-Passwort eingeben.")); return; }
        await Busy(async () =>
        {
            // The password is cleared on both outcomes; after a failure focus returns to the box
            // so the user can type again at once.
            if (await CredentialVault.UnlockWithPasswordAsync(_pw.Password)) { _pw.Clear(); DialogResult = true; }
            else { _pw.Clear(); ScanUi.ShowError(_err, T("Master-Passwort falsch. Nach mehreren Fehlversuchen wird jede weitere Eingabe verzögert.")); _pw.Focus(); }
        });
    }

    async Task UnlockHello()
    {
        ScanUi.ShowError(_err);
        // A false result leaves the dialog open with no message, and only exceptions reach the
        // error line through Busy.
        await Busy(async () => { if (await CredentialVault.UnlockWithHelloAsync()) DialogResult = true; });
    }

    /// <summary>
    /// Disabling both buttons keeps a second attempt from starting while one runs; the finally
    /// block restores them and the cursor even after an exception.
    /// </summary>
    async Task Busy(Func<Task> a)
    {
        _busy.Visibility = Visibility.Visible;
        _unlock.IsEnabled = _hello.IsEnabled = false;
        Cursor = System.Windows.Input.Cursors.Wait;
        try { await a(); }
        catch (Exception ex) { ScanUi.ShowError(_err, ex is VaultException ? ex.Message : F("Fehler: {0}", ex.Message)); }
        finally { _busy.Visibility = Visibility.Collapsed; _unlock.IsEnabled = _hello.IsEnabled = true; Cursor = null; }
    }
}
