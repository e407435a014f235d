using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Inventory;

/// <summary>Server hinzufügen: ein Windows-/Linux-Server, den das AD nicht kennt (Palette
/// ⇄ „Server hinzufügen …"). Manche Server stehen nicht im Active Directory – Workgroup-/DMZ-Server auf
/// jeder Windows-Familie, Linux nur über SSH sichtbar.</summary>
public sealed class InventoryStartup : IStartup
{
    /// <summary>
    /// These statics stay null until InitAsync runs, so calling OpenAdd, OpenAddWith, OpenEdit or
    /// OpenDiscovery earlier throws a NullReferenceException.
    /// </summary>
    static IShell _shell = null!;

    /// <summary>Öffnet die „Server hinzufügen"-Maske.</summary>
    public static Func<Task> OpenAdd = null!;
    /// <summary>Wie <see cref="OpenAdd"/>, mit mitgegebener Vorgabe (Art + Text).</summary>
    public static Func<string, string, Task> OpenAddWith = null!;
    /// <summary>Öffnet die „Server hinzufügen"-Maske im Bearbeiten-Modus für den übergebenen Server.</summary>
    public static Func<string, Task> OpenEdit = null!;
    /// <summary>Öffnet den Netzwerk-Suchlauf.</summary>
    public static Func<Task> OpenDiscovery = null!;

    public int Order => 19;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        OpenAdd = () => AddAsync();
        OpenAddWith = (k, t) => AddAsync(k, t);
        OpenEdit = n => AddAsync(null, null, n);
        OpenDiscovery = DiscoveryAsync;
        // The job list can reopen the scan under the key "discovery", through the same method as
        // the palette.
        Jobs.RegisterOpener("discovery", DiscoveryAsync);

        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = "", Title = Lang.T("Server hinzufügen …"), Sub = Lang.T("Befehl · Windows/Linux-Server zusätzlich zum AD (Workgroup, DMZ, Linux), mit eigener Anmeldung"),
            Group = "Befehle", Run = () => { _ = AddAsync(); }
        });
        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = "", Title = Lang.T("Netzwerk nach Servern durchsuchen …"), Sub = Lang.T("Befehl · zurückhaltende TCP-Prüfung (SSH, RDP, WinRM, SMB), Übernahme in den Server-Bestand"),
            Group = "Befehle", Run = () => { _ = DiscoveryAsync(); }
        });
        return Task.CompletedTask;
    }

    /// <summary>Öffnet die „Server hinzufügen"-Maske. Optional mit Art und Text als Vorgabe
    /// oder mit einem Server zum Bearbeiten.</summary>
    static async Task AddAsync(string? kind = null, string? text = null, string? edit = null)
    {
        try
        {
            // Vault credentials are passed to the engine only while the vault is unlocked; a
            // locked vault leaves the engine unchanged.
            if (CredentialVault.IsUnlocked) await VaultService.ApplyToEngineAsync();
            var win = new AddServerWindow(kind, text, edit) { Owner = _shell.Window };
            win.ShowDialog();
            // The added count takes priority; "saved" is shown only when nothing was added but
            // something changed.
            if (win.Added > 0)
                _shell.SetStatus(Lang.F("{0} Server hinzugefügt – Scannen über das Scan-Center.", win.Added));
            else if (win.Changed) _shell.SetStatus(Lang.T("Server-Bestand gespeichert."));
            // The inventory is reloaded only when the dialog reports a change.
            if (win.Changed) await AppState.LoadServersAsync();
            // The scan overview is notified even when the dialog was cancelled.
            ScanCenter.NotifyChanged();
        }
        catch (Exception ex) { Log.Write("Server hinzufügen: " + ex.Message); }
    }

    /// <summary>Öffnet den Netzwerk-Suchlauf.</summary>
    static async Task DiscoveryAsync()
    {
        try
        {
            var r = await AppState.TryCall("discoveryInfo", null, false);
            // Without discovery info no dialog opens and the overview is not notified.
            if (r == null) return;
            var win = new DiscoveryWindow(r) { Owner = _shell.Window };
            win.ShowDialog();
            if (win.Taken > 0)
                _shell.SetStatus(Lang.F("{0} Server aus der Netzwerksuche übernommen.", win.Taken));
            ScanCenter.NotifyChanged();
        }
        catch (Exception ex) { Log.Write("Netzwerksuche: " + ex.Message); }
    }
}
