/*
 * Plugs the storage extension into the application at startup. InitAsync stores the shell, then
 * exposes ShowAsync through the static Open delegate, the job opener and a palette command, and
 * registers one vault kind per entry in StorageVendors.All. ShowAsync asks the engine for scan
 * info and shows a modal StorageScanWindow, passing its result message to the status bar.
 * StorageVendors describes the two vendors and builds vault keys from the lowercased vendor key
 * plus a normalized URL; OfKey reads the vendor back from such a key. InitAsync has to run before
 * Open is called, because ShowAsync reads the shell that InitAsync stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Storage;

/// <summary>
/// Startanbieter des Storage-Erweiterungspakets: registriert die Speichersysteme
/// (Synology DSM, HPE Alletra/Nimble/Primera/3PAR) als Einrichtungsziele der
/// Zentrale (“Zentrale einrichten …”), öffnet deren gemeinsames Fenster für den
/// manuellen Scan („Storage scannen …“) und führt die Kennwörter über den
/// zentralen Kennwort-Tresor.
/// </summary>
public sealed class StorageStartup : IStartup
{
    public int Order => 20;

    private IShell _shell;

    public Task InitAsync(IShell shell)
    {
        // Must be set before Open is assigned, because ShowAsync uses the shell both as the dialog
        // owner and for status output.
        _shell = shell;
        // Das ScanCenter kann das Speichermodul ohne Umweg öffnen.
        Open = ShowAsync;
        // The job opener passes null, so the window opens with no preset vendor, the same as the
        // palette command.
        Jobs.RegisterOpener("storage", () => ShowAsync(null));
        // Befehlspalette: eigenständiger Befehl
        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = Icons.For("storage"),
            Title = Lang.T("Storage (Synology, HPE Alletra) einrichten / scannen …"),
            Sub = Lang.T("Befehl · NAS bzw. Array – nur lesend (DSM Web API, NimbleOS-REST-API, WSAPI)"),
            Group = "Befehle",
            Run = () => _ = ShowAsync(null),
        });
        RegisterVaultKinds();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Öffnet das gemeinsame Fenster – mit festem Hersteller, wenn eines vorgegeben ist.
    /// </summary>
    private async Task ShowAsync(string vendor)
    {
        try
        {
            // The vault step is skipped while the vault is locked; the scan info query still runs
            // either way.
            if (CredentialVault.IsUnlocked) await VaultService.ApplyToEngineAsync();
            var info = await AppState.TryCall("storageScanInfo", null);
            // A null answer ends the method quietly. No window is shown and no status is set.
            if (info == null) return;
            var dlg = new StorageScanWindow(info, vendor) { Owner = _shell.Window };
            // When the engine reports a scan already running, the jobs are refreshed first and the
            // window then attaches to that scan instead of starting fresh.
            if (J.B(info, "running"))
            {
                await Jobs.RefreshAsync();
                dlg.AttachRunning();
            }
            dlg.ShowDialog();
            // An empty result message leaves the status bar unchanged, but ScanCenter is still
            // notified after every dialog that was shown.
            if (!string.IsNullOrEmpty(dlg.ResultMessage)) _shell.SetStatus(dlg.ResultMessage);
            ScanCenter.NotifyChanged();
        }
        catch (Exception ex) { Log.Write("Storage-Scan: " + ex.Message); }
    }

    /// <summary>Die Speichersysteme werden als vollwertige Einrichtungsziele registriert.</summary>
    private static void RegisterVaultKinds()
    {
        // Order values follow the list order, one per vendor: Synology gets 70 and HPE Alletra
        // gets 71.
        int order = 70;
        foreach (var v in StorageVendors.All)
        {
            var vk = v;    // Kopie für die Lambdas
            VaultKinds.Register(new VaultKind
            {
                Id = vk.Key,                     // je Hersteller ein eigener Einstiegspunkt
                Name = "Storage: " + vk.Short,
                Glyph = Icons.For("storage"),
                Order = order++,
                Area = "Storage (" + vk.Short + ")",
                TargetLabel = Lang.T("Adresse (URL)"),
                TargetEditable = false,
                TargetHint = Lang.F("Die Adresse ist Teil des Tresor-Schlüssels (Standardport {0}).", vk.DefaultPort),
                HasCert = true,
                KeyFor = url => StorageVendors.Key(vk.Key, url),
                Test = async e =>
                {
                    // An empty password fails the test before any engine call is made.
                    if (string.IsNullOrEmpty(e.Password))
                        throw new VaultException(Lang.T("Für diesen Zugang ist kein Kennwort gespeichert."));
                    // The storageTest payload carries no password, so the credential is handed to
                    // the engine beforehand with vaultPut under this entry's key.
                    await AppState.Engine.Call("vaultPut", new JsonObject { ["key"] = e.Key, ["user"] = e.User, ["password"] = e.Password });
                    var r = await AppState.Engine.Call("storageTest", new JsonObject
                    {
                        ["vendor"] = vk.Key, ["url"] = e.Target, ["user"] = e.User, ["ignoreCert"] = e.IgnoreCert
                    });
                    // Counts the returned areas whose ok flag is not true. For example, three
                    // areas with one unreadable gives denied = 1, which adds the "not readable"
                    // note to the message.
                    int denied = J.A(r, "areas").Count(a => !J.B(a, "ok"));
                    // Success is always reported as true here; failures only surface as exceptions
                    // from the engine calls. The display name falls back to the host when name is
                    // empty, and Trim is applied only to the interpolated part, before the suffix
                    // is added.
                    return new VaultTestResult(
                        true,
                        $"{(J.S(r, "name").Length > 0 ? J.S(r, "name") : J.S(r, "host"))}: Anmeldung erfolgreich, {J.S(r, "product")} {J.S(r, "version")}".Trim()
                        + (denied > 0 ? Lang.F(" ({0} Testbereich(e) mit diesem Konto nicht lesbar).", denied) : "."));
                },
            });
        }
    }

    /// <summary>Öffnet das Storage-Fenster, optional mit vorgegebenem Hersteller.</summary>
    public static Func<string, Task> Open;
}

/// <summary>Beschreibung eines unterstützten Speichersystems.</summary>
internal sealed class StorageVendor
{
    /// <summary>
    /// Key is the vendor identifier used as the vault kind Id, the storageTest vendor and the
    /// prefix of vault keys.
    /// </summary>
    public string Key, Title, Short, Brand, Access, Description, Help, AddressHint, UserHint;
    /// <summary>
    /// Used by NormUrl when the address has no explicit port, and shown in the vault target hint.
    /// </summary>
    public int DefaultPort;
}

internal static class StorageVendors
{
    /// <summary>
    /// Exactly two vendors. Their order here sets the vault kind Order values.
    /// </summary>
    public static readonly IReadOnlyList<StorageVendor> All = new List<StorageVendor>
    {
        new()
        {
            Key = "synology",
            Title = "Synology DSM (DiskStation, RackStation)",
            Short = "Synology",
            Brand = "Synology",
            Access = Lang.T("DSM Web API (HTTPS 5001), eigenes Konto in der Gruppe administrators – nur lesende Abfragen"),
            Description = Lang.T("Pools, Volumes, Datenträger/SMART, freigegebene Ordner mit Snapshots, Hyper Backup, Snapshot Replication, Dienste (SMB1, Telnet, FTP, SNMP, QuickConnect), Benutzer, 2FA, Zertifikate und DSM-Updates."),
            DefaultPort = 5001,
            Help = "Synology-Einrichtung.html",
            AddressHint = Lang.T("NAS-Adresse (HTTPS-Port, Standard 5001 – z. B. nas01.firma.local oder 192.0.2.20:5001)"),
            UserHint = Lang.T("Benutzer (eigenes Scan-Konto, Gruppe administrators)"),
        },
        new()
        {
            Key = "alletra",
            Title = "HPE Alletra (5000/6000, 9000/MP) · Nimble · Primera · 3PAR",
            Short = "HPE Alletra",
            Brand = "hpe",
            Access = Lang.T("REST-API mit Leserolle: Alletra 5000/6000 Port 5392 (Rolle „guest“), Alletra 9000/MP Port 443 (Rolle „browse“) – nur GET"),
            Description = Lang.T("Controller, Gehäuse, Datenträger, Pools/CPGs, Volumes mit Snapshot-Plänen und Replikation, Hosts/Initiatorgruppen, Alarme, Benutzer und Firmware. Die Schnittstelle wird erkannt (ohne Port: 5392, dann 443)."),
            DefaultPort = 5392,
            Help = "Alletra-Einrichtung.html",
            AddressHint = Lang.T("Array- bzw. Gruppen-Adresse (ohne Port: Erkennung 5392 → 443 → 8080; z. B. alletra01.firma.local oder 192.0.2.30:5392)"),
            UserHint = Lang.T("Benutzer (lokales Array-Konto mit Leserolle)"),
        },
    };

    /// <summary>
    /// Compares keys case-sensitively, unlike Get, which ignores case.
    /// </summary>
    public static bool IsStorage(string key) => All.Any(v => v.Key == key);

    /// <summary>
    /// Returns null for an unknown or null key. Callers such as NormUrl and OfKey allow for that.
    /// </summary>
    public static StorageVendor Get(string key) =>
        All.FirstOrDefault(v => string.Equals(v.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Markenlogo im Zielkatalog (Synology bzw. HPE); sonst das Storage-Symbol.</summary>
    public static FrameworkElement Icon(StorageVendor v, double size = 18) =>
        BrandIcons.ElementFor(v?.Brand ?? "", size, Icons.For("storage"));

    /// <summary>Adresse normalisieren: Schema, Host und Port (ohne Angabe der Standardport des Herstellers), klein geschrieben.</summary>
    public static string NormUrl(string vendor, string url)
    {
        // A null or blank address gives an empty string. A trailing slash is removed before the
        // scheme check.
        string u = (url ?? "").Trim().TrimEnd('/');
        if (u.Length == 0) return "";
        // An address without a scheme is assumed to be HTTPS.
        if (!u.Contains("://")) u = "https://" + u;
        u = System.Text.RegularExpressions.Regex.Replace(u, @"(?i)/(webapi|webman|api|v1)(/.*)?$", "");  // Endpoint-Pfad abtrennen
        // If no absolute URI can be formed, the prefixed, path-stripped text is returned
        // lowercased, without a port.
        if (!Uri.TryCreate(u, UriKind.Absolute, out var x)) return u.ToLowerInvariant();
        int port = System.Text.RegularExpressions.Regex.IsMatch(u, @"^[a-z]+://[^/]+:\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            ? x.Port
            : Get(vendor)?.DefaultPort ?? 443;
        return (x.Scheme + "://" + x.Host + ":" + port).ToLowerInvariant();
    }

    /// <summary>Tresor-Schlüssel: Hersteller + normalisierte Adresse.</summary>
    public static string Key(string vendor, string url) =>
        (vendor ?? "").ToLowerInvariant() + ":" + NormUrl(vendor, url);

    /// <summary>Hersteller aus einem Tresor-Schlüssel (“alletra:https://192.0.2.30:5392”).</summary>
    public static StorageVendor OfKey(string key)
    {
        int i = (key ?? "").IndexOf(':');
        // Only the text before the first colon is looked up. A key that starts with a colon or has
        // no colon gives null.
        return i > 0 ? Get(key[..i]) : null;
    }
}
