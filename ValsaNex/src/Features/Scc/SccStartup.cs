using ValsaNex.Core;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.Scc;

/// <summary>
/// Cisco Security Cloud Control: öffnet den Scan-Dialog (aus dem Scan-Center, der Jobliste und der
/// Firewall-Seite); ein bereits laufender Scan wird angehängt.
/// </summary>
public sealed class SccStartup : IStartup
{
    private IShell _shell = null!;

    /// <summary>Öffnet den Cisco-Scan-Dialog; null, bis InitAsync gelaufen ist.</summary>
    public static Func<Task>? Open;

    public int Order => 17;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        Open = ShowAsync;
        Jobs.RegisterOpener("scc", ShowAsync);
        return Task.CompletedTask;
    }

    private async Task ShowAsync()
    {
        try
        {
            // The API token comes from the vault, so the engine gets it before the scan info.
            if (CredentialVault.IsUnlocked) await Vault.VaultService.ApplyToEngineAsync();
            var info = await AppState.TryCall("sccScanInfo");
            if (info is null) return;
            var w = new SccScanWindow(info) { Owner = _shell.Window };
            if (J.B(info, "running"))
            {
                await Jobs.RefreshAsync();
                w.AttachRunning();
            }
            w.ShowDialog();
            if (w.Started) ScanCenter.NotifyChanged();
        }
        catch (Exception ex) { Log.Write("Cisco-Scan: " + ex.Message); }
    }
}
