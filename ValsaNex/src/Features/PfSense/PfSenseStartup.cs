/*
 * Provides the entry point for reading pfSense/Netgate data. InitAsync keeps the shell, publishes
 * ShowAsync through the static Open delegate, registers it as the "pfsense" job opener and adds a
 * command-palette entry. ShowAsync first hands vault credentials to the engine if the vault is
 * unlocked, then fetches "pfsenseScanInfo", shows the scan window modally and puts its result
 * message into the status bar.
 */
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.PfSense;

/// <summary>
/// pfSense / Netgate wird ausschliesslich lesend ausgewertet.
///
/// Zwei Wege: config.xml (auch verschlüsselt) bzw. live per SSH-Schlüssel.
/// </summary>
public sealed class PfSenseStartup : IStartup
{
    public int Order => 19;
    private IShell? _shell;

    /// <summary>Öffnet den Einlese-Dialog.</summary>
    public static Func<Task>? Open;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        Open = ShowAsync;
        Jobs.RegisterOpener("pfsense", ShowAsync);
        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = "\uE896",
            Title = Lang.T("pfSense / Netgate einlesen …"),
            Sub = Lang.T("Befehl · config.xml (auch verschlüsselt) bzw. live per SSH-Schlüssel, nur lesend"),
            Group = "Befehle",
            Run = () => ShowAsync()
        });
        return Task.CompletedTask;
    }

    private async Task ShowAsync()
    {
        try
        {
            // Credentials are passed on only while the vault is unlocked.
            if (CredentialVault.IsUnlocked) await VaultService.ApplyToEngineAsync();

            var info = await AppState.TryCall("pfsenseScanInfo");
            // If the info call fails, no window is shown.
            if (info == null) return;

            var win = new PfSenseScanWindow(info) { Owner = _shell!.Window };
            // When a scan is already running, the job list is refreshed and the window is attached
            // to it before it is shown.
            if (J.B(info, "running"))
            {
                await Jobs.RefreshAsync();
                win.AttachRunning();
            }
            win.ShowDialog();
            // The status bar is changed only when the window left a non-empty message.
            if (!string.IsNullOrEmpty(win.ResultMessage))
                _shell.SetStatus(win.ResultMessage!);
        }
        catch (Exception ex) { Log.Write($"pfSense: {ex.Message}"); }
    }
}
