using System;
using System.Threading.Tasks;
using ValsaNex.Core;

namespace ValsaNex.Features.Entra;

/// <summary>
/// Feature: Entra-ID-Scan. Registriert den Oeffner "entra" und zeigt das Scan-Fenster modal an.
/// Laeuft bereits ein Scan, wird das Fenster an diesen angehaengt; die Ergebnismeldung des
/// Fensters landet in der Statuszeile.
/// </summary>
public sealed class EntraStartup : IStartup
{
    private IShell _shell = null!;

    public int Order => 20;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        Jobs.RegisterOpener("entra", () => ShowAsync());
        return Task.CompletedTask;
    }

    private async Task ShowAsync()
    {
        try
        {
            // Owner is set before ShowDialog so the dialog stays modal to the main window; any
            // failure here or later is only logged.
            var st = await AppState.TryCall("entraState")!; EntraScanWindow w = new(await EntraScanWindow.RememberedTenantAsync()) { Owner = _shell.Window };
            // Jobs are refreshed before attaching, so the window joins a scan that is already
            // running.
            if (J.B(st, "running")) { await Jobs.RefreshAsync(); w.AttachRunning(); }
            w.ShowDialog();
            // The status bar is updated only after the dialog closes, and not for a null or empty
            // message.
            if (!string.IsNullOrEmpty(w.ResultMessage)) _shell.SetStatus(w.ResultMessage);
        }
        catch (Exception ex) { Log.Write("Entra-ID-Scan: " + ex.Message); }
    }
}
