/*
 * Registers one handler, both as the static Open hook and as the opener for "sophos" jobs; it
 * fetches the scan info, opens the scan window modally under the shell window, attaches a running
 * scan if there is one, and then shows the window's result message in the status bar.
 */
using System;
using System.Threading.Tasks;
using ValsaNex.Core;

namespace ValsaNex.Features.Sophos;

/// <summary>
/// Feature: Sophos-Scan-Fenster oeffnen, einen laufenden Scan anhaengen
/// und die Ergebnismeldung in der Statusleiste zeigen.
/// </summary>
public sealed class SophosStartup : IStartup
{
    /// <summary>
    /// Set by InitAsync; ShowAsync depends on it, so it must not run before InitAsync.
    /// </summary>
    private IShell _shell = null!;

    public static Func<Task>? Open;

    public int Order => 17;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        Open = ShowAsync;
        Jobs.RegisterOpener("sophos", ShowAsync);
        return Task.CompletedTask;
    }

    private async Task ShowAsync()
    {
        try
        {
            var info = await AppState.TryCall("sophosScanInfo");
            // No scan info means no window is shown.
            if (info is null) return;
            var w = new SophosScanWindow(info) { Owner = _shell.Window };
            if (J.B(info, "running"))
            {
                // The job list is refreshed before the window attaches to the running scan.
                await Jobs.RefreshAsync();
                w.AttachRunning();
            }
            // ShowDialog blocks until the window closes, so ResultMessage is read only after the
            // user is done.
            w.ShowDialog();
            if (!string.IsNullOrEmpty(w.ResultMessage)) _shell.SetStatus(w.ResultMessage);
        }
        catch (Exception ex) { Log.Write("Sophos-Scan: " + ex.Message); }
    }
}
