/*
 * Wires a job opener keyed "unifi" and the static Open delegate to one routine, which fetches scan
 * info, shows a modal scan window owned by the shell window and passes its result message to the
 * shell status.
 */
using ValsaNex.Core;
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;

namespace ValsaNex.Features.UniFi;

/// <summary>
/// Öffnet den UniFi-AP-Scan-Dialog. Läuft bereits ein Scan, wird der Dialog an
/// diesen angehängt.
/// </summary>
public sealed class UniFiStartup : IStartup
{
    private IShell _shell = null!;

    /// <summary>Öffnet den UniFi-AP-Scan-Dialog.</summary>
    public static Func<bool, Task>? Open;

    /// <inheritdoc />
    public int Order => 15;

    /// <inheritdoc />
    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        // The job opener always passes false, so only callers of Open can ask for PreferLocal.
        Jobs.RegisterOpener("unifi", () => ShowAsync(false));
        Open = ShowAsync;
        return Task.CompletedTask;
    }

    private async Task ShowAsync(bool local)
    {
        try
        {
            var info = await AppState.TryCall("unifiScanInfo");
            // A null reply ends silently without showing a window.
            if (info == null) return;
            var w = new UniFiScanWindow(info) { Owner = _shell.Window };
            var running = J.B(info, "running");
            // A running scan takes precedence over the local flag.
            if (running)
            {
                await Jobs.RefreshAsync();
                w.AttachRunning();
            }
            else if (local) w.PreferLocal();
            w.ShowDialog();
            if (!string.IsNullOrEmpty(w.ResultMessage)) _shell.SetStatus(w.ResultMessage!);
        }
        catch (Exception ex) { Log.Write("UniFi-Scan: " + ex.Message); }
    }
}
