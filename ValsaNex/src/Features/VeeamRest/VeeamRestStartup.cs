// VeeamRestStartup.cs – Startup-Komponente (Order 19; nach Vault ≥5).
// Befehl 'veeamRestScanInfo': öffnet das Veeam-Backup-REST-API-Modal mit Scan-Ziel + Einrichtung.

using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Core.UI;

namespace ValsaNex.Features.VeeamRest;

/// <summary>
/// Shows the Veeam REST scan dialog, reachable through a static hook, a job opener and a palette
/// command. InitAsync stores the shell, which ShowAsync later uses as dialog owner and status
/// target, so it must run before any of these triggers fires. ShowAsync applies vault credentials
/// when unlocked, fetches scan info, opens the modal (attaching to a running scan if reported),
/// then posts the result and notifies the scan center.
/// </summary>
public sealed class VeeamRestStartup : IStartup
{
    public int Order => 19;

    /// <summary>Einstiegspunkt für den Scan-Hub (Spalte 'Veeam' → REST-API).</summary>
    public static Func<Task>? Open;

    private IShell? _shell;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        // Static, so a later InitAsync call on another instance replaces this hook.
        Open = ShowAsync;
        Jobs.RegisterOpener("veeamrest", ShowAsync);
        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = Icons.For("backup"),
            Title = Lang.T("Veeam Backup (REST-API) einrichten / scannen …"),
            Sub = Lang.T("Befehl · Backup-Server bzw. Veeam Software Appliance v13 – nur lesend (GET), Port 9419"),
            Group = "Befehle",
            Run = () => { _ = ShowAsync(); }
        });
        return Task.CompletedTask;
    }

    private async Task ShowAsync()
    {
        try
        {
            if (CredentialVault.IsUnlocked)
                await Vault.VaultService.ApplyToEngineAsync();
            // Kontextprobe = Scan-Ziel (Backup-Server-Port 9419)
            var info = await AppState.TryCall("veeamRestScanInfo", null, false);
            // A null reply ends here without opening any window.
            if (info is null) return;
            var w = new VeeamRestScanWindow(info) { Owner = _shell!.Window };
            // A missing "running" value counts as false.
            if (J.B(info, "running", false))   // laufenden Scan übernehmen, Ergebnis abwarten
            {
                await Jobs.RefreshAsync();
                w.AttachRunning();
            }
            w.ShowDialog();
            // The status line changes only when the window left a non-empty message.
            if (!string.IsNullOrEmpty(w.ResultMessage)) _shell!.SetStatus(w.ResultMessage);
            // Runs after every closed dialog, whether or not a message was set.
            Scan.ScanCenter.NotifyChanged();
        }
        catch (Exception ex) { Log.Write("Veeam-Scan: " + ex.Message); }
    }
}
