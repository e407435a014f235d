/*
 * Registers the virtualisation features at startup: job openers, two command-palette entries and a
 * vault kind for Proxmox API tokens, and opens the Proxmox scan window when asked. InitAsync
 * stores the shell, so it must run before ShowProxmoxAsync, which uses the shell as dialog owner
 * and status bar. The Hyper-V, BMC and Duo openers forward to the scan wizard only when
 * ScanStartup.Instance exists; otherwise they do nothing.
 */
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Virt;

/// <summary>
/// Virtualisierungs-Hosts: Befehle für Proxmox VE und Hyper-V, Tresor-Art für Proxmox-API-Token
/// und das Proxmox-Scan-Fenster.
/// </summary>
public sealed class VirtStartup : IStartup
{
    private IShell _shell;

    /// <summary>
    /// Stays null until InitAsync assigns it.
    /// </summary>
    public static Func<Task> OpenProxmox;

    public int Order => 19;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        OpenProxmox = ShowProxmoxAsync;
        Jobs.RegisterOpener("proxmox", ShowProxmoxAsync);
        Jobs.RegisterOpener("hyperv", async () => { if (ScanStartup.Instance is { } s) await s.ShowWizardAsync("hyperv"); });
        // Server hardware (BMC) and Cisco Duo have no window either; their wizard steps hold the settings and the connection test.
        Jobs.RegisterOpener("bmc", async () => { if (ScanStartup.Instance is { } s) await s.ShowWizardAsync("bmc"); });
        Jobs.RegisterOpener("duo", async () => { if (ScanStartup.Instance is { } s) await s.ShowWizardAsync("duo"); });

        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = "\uE964", Title = Lang.T("Proxmox VE einrichten / scannen …"),
            Sub = Lang.T("Befehl · REST-API mit API-Token (Rolle PVEAuditor) – nur lesend (GET), Port 8006"),
            Group = "Befehle", Run = () => { _ = ShowProxmoxAsync(); },
        });
        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = "\uE964", Title = Lang.T("Hyper-V-Hosts einrichten …"),
            Sub = Lang.T("Befehl · Einrichtungsassistent, Virtualisierung → Hyper-V (Windows-Scan per WinRM, nur lesend)"),
            Group = "Befehle", Run = () => { if (ScanStartup.Instance is { } s) _ = s.ShowWizardAsync("hyperv"); },
        });
        VaultKinds.Register(new VaultKind
        {
            Id = "proxmox", Name = "Proxmox VE (API-Token)", Glyph = "\uE964", Order = 32, Area = "Proxmox VE",
            TargetLabel = Lang.T("Proxmox-Knoten (URL)"), TargetEditable = false,
            TargetHint = Lang.T("Die Adresse ist Teil des Tresor-Schlüssels – für einen anderen Cluster einen neuen Zugang anlegen."),
            UserLabel = Lang.T("Token-ID (benutzer@realm!token)"), SecretLabel = Lang.T("Token-Geheimnis"),
            HasCert = true, KeyFor = VaultService.ProxmoxKey,
            Test = async e =>
            {
                // The test request below carries only URL, token ID and certificate flag, so the
                // entry must reach the engine through PushAsync first.
                await VaultService.PushAsync(e);
                var r = await AppState.Engine.Call("proxmoxTest",
                    new JsonObject { ["url"] = e.Target, ["tokenId"] = e.User, ["ignoreCert"] = e.IgnoreCert });
                // A false result is never returned here; a failing call can only surface as an
                // exception. Example: version "8.1", empty cluster and 3 nodes give "Proxmox VE
                // 8.1: 3 Knoten, Token gültig."
                return new VaultTestResult(true,
                    Lang.F("Proxmox VE {0}{1}: {2} Knoten, Token gültig.",
                        J.S(r, "version", ""), J.S(r, "cluster", "").Length > 0 ? ", Cluster " + J.S(r, "cluster", "") : "",
                        J.A(r, "nodes").Count));
            },
        });
        return Task.CompletedTask;
    }

    /// <summary>Das Proxmox-Scan-Fenster.</summary>
    private async Task ShowProxmoxAsync()
    {
        // Errors are logged and not rethrown, because the palette command discards the returned
        // task.
        try
        {
            // Vault credentials reach the engine only while the vault is unlocked; a locked vault
            // skips this step.
            if (CredentialVault.IsUnlocked) await VaultService.ApplyToEngineAsync();
            var info = await AppState.TryCall("proxmoxScanInfo");
            // A null result ends the method without opening a window.
            if (info is null) return;
            var w = new ProxmoxScanWindow(info) { Owner = _shell.Window };
            // For a scan already in progress, jobs are refreshed before the window attaches to it.
            if (J.B(info, "running"))
            {
                await Jobs.RefreshAsync();
                w.AttachRunning();
            }
            w.ShowDialog();
            if (!string.IsNullOrEmpty(w.ResultMessage)) _shell.SetStatus(w.ResultMessage);
            // Runs after every close, whether or not a result message was set.
            ScanCenter.NotifyChanged();
        }
        catch (Exception ex) { Log.Write("Proxmox-Scan: " + ex.Message); }
    }
}
