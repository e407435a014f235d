/*
 * Sets up the Linux SSH scan entry points at startup. Static delegates, the "linux" job opener and
 * two command palette items all lead to ShowAsync or SetupAsync. ShowAsync copies vault
 * credentials to the engine when the vault is unlocked, fetches linuxScanInfo and shows the scan
 * dialog, attaching it to a run already in progress. SetupAsync shows the setup dialog and saves
 * any chosen key and login as defaults. The engine's "linuxDone" event is passed to LinuxKeys on
 * the UI dispatcher.
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using ValsaNex.Core;

using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Linux;

/// <summary>Erkennung von Linux-/Unix-Computern per SSH, **abseits der Windows-Inventur** (eigener Startknopf in der Hülle).
/// Der Engine-Auftrag liegt bei <see cref="LinuxScanJob"/>; Zugangsdaten in <see cref="LinuxScanWindow"/>.</summary>
public sealed class LinuxStartup : IStartup
{
    /// <summary>
    /// Assigned in InitAsync. Both dialog methods dereference it, so they must not run before
    /// InitAsync.
    /// </summary>
    private IShell? _shell;
    public int Order => 18;

    /// <summary>
    /// These static hooks let other code open the dialogs without an instance. They stay null until
    /// InitAsync runs.
    /// </summary>
    public static System.Func<System.Threading.Tasks.Task>? Open;
    public static System.Func<System.Threading.Tasks.Task>? OpenSetup;

    public System.Threading.Tasks.Task InitAsync(IShell shell)
    {
        _shell = shell;
        Open = ShowAsync;
        OpenSetup = SetupAsync;
        Jobs.RegisterOpener("linux", ShowAsync);
        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = "", Title = Lang.T("Linux-Zugang einrichten (SSH-Schlüssel, Befehle für PuTTY) …"),
            Sub = Lang.T("Befehl · Schlüssel im Tresor erzeugen, Befehle zum Kopieren"), Group = "Befehle",
            Run = () => _ = SetupAsync(),
        });
        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = "", Title = Lang.T("Linux-Server scannen …"),
            Sub = Lang.T("Befehl · Dialog mit Server-Liste, Schlüssel und Hostschlüsseln"), Group = "Befehle",
            Run = () => _ = ShowAsync(),
        });
        // BeginInvoke queues the handling on the window's dispatcher. Every other event name is
        // ignored.
        AppState.Engine.EventReceived += (name, o) =>
        {
            if (name == "linuxDone") _shell.Window.Dispatcher.BeginInvoke(() => LinuxKeys.OnLinuxDone(o));
        };
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private async System.Threading.Tasks.Task ShowAsync()
    {
        try
        {
            // Zugangsdaten liegen im Tresor — in den Krypto-Speicher der Engine spielen, bevor der Scan
            // sie holt (sonst: „Zugangsdaten fehlen").
            if (CredentialVault.IsUnlocked) await VaultService.ApplyToEngineAsync();
            var info = await AppState.TryCall("linuxScanInfo");
            // A null reply ends silently, with no dialog shown.
            if (info is null) return;
            var w = new LinuxScanWindow(info) { Owner = _shell!.Window };
            if (J.B(info, "running"))                                 // ein Lauf steht an: an den laufenden Auftrag anhängen
            {
                await Jobs.RefreshAsync();
                w.AttachRunning();
            }
            w.ShowDialog();
            if (!string.IsNullOrEmpty(w.ResultMessage)) _shell.SetStatus(w.ResultMessage);
            // The scan center is notified however the dialog closed.
            ScanCenter.NotifyChanged();
        }
        catch (System.Exception ex) { Log.Write("Linux-Scan: " + ex.Message); }
    }
    private async System.Threading.Tasks.Task SetupAsync()
    {
        try
        {
            // Unlike ShowAsync, setup still opens with an empty object when there is no reply.
            var info = await AppState.TryCall("linuxScanInfo") ?? new JsonObject();
            var w = new LinuxSetupWindow(info) { Owner = _shell!.Window };
            w.ShowDialog();
            // A null KeyKey means no key was stored, and settings stay unchanged.
            if (w.KeyKey is not null)                                 // Key hinterlegt: den Default-Schlüssel vormerken
                await AppState.TryCall("linuxSaveSettings",
                    new JsonObject { ["keyKey"] = w.KeyKey, ["defaultUser"] = w.LoginName });
            ScanCenter.NotifyChanged();
        }
        catch (System.Exception ex) { Log.Write("Linux-Zugang: " + ex.Message); }
    }
}
