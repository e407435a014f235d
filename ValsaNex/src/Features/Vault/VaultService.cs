using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ValsaNex.Core;

namespace ValsaNex.Features.Vault;

/// <summary>
/// Tresor für die Oberfläche: entsperren bzw. anlegen auf Nachfrage, Zugänge an die Engine
/// übergeben, speichern, Auto-Sperre und die Tresor-Schlüssel je System.
/// </summary>
public static class VaultService
{
    /// <summary>Auto-Sperre nach so vielen Minuten ohne Eingabe; 0 = nie.</summary>
    public static int AutoLockMinutes { get; set; } = 15;
    static DispatcherTimer? _timer;
    static DateTime _input = DateTime.Now;

    /// <summary>Entsperrt den Tresor (bzw. legt ihn an, falls es keinen gibt). false = abgebrochen.</summary>
    public static bool EnsureUnlocked(Window? owner)
    {
        if (CredentialVault.IsUnlocked) return true;
        Window w = CredentialVault.Exists ? new VaultUnlockWindow(false) : new VaultCreateWindow();
        w.Owner = owner;
        return w.ShowDialog() == true && CredentialVault.IsUnlocked;
    }

    /// <summary>Argumente für „vaultPut“ (key = anderer Schlüssel in der Engine, sonst der eigene).</summary>
    public static JsonObject PutArgs(VaultEntry e, string? key) =>
        new() { ["key"] = key ?? e.Key, ["user"] = e.User, ["password"] = e.Password ?? "" };

    /// <summary>Einen Zugang an die Engine übergeben (nur für diese Sitzung, dort im Speicher).</summary>
    public static async Task PushAsync(VaultEntry e) => await AppState.TryCall("vaultPut", PutArgs(e, null), false);

    /// <summary>Alle Zugänge mit Kennwort an die Engine; Rückgabe: Zahl der übergebenen.</summary>
    public static async Task<int> ApplyToEngineAsync()
    {
        int n = 0;
        foreach (var e in CredentialVault.Entries.Where(x => !string.IsNullOrEmpty(x.Password)))
            if (await AppState.TryCall("vaultPut", PutArgs(e, null), false) is not null) n++;
        return n;
    }

    /// <summary>
    /// Speichert einen Zugang (Tresor bei Bedarf entsperren/anlegen) und übergibt ihn der Engine.
    /// replaceKey: dieser Eintrag wird ersetzt. false = abgebrochen.
    /// </summary>
    public static async Task<bool> SaveAsync(Window? owner, VaultEntry e, string? replaceKey = null)
    {
        if (!EnsureUnlocked(owner)) return false;
        if (!string.IsNullOrEmpty(replaceKey) && CredentialVault.Get(replaceKey) is { } old)
        {
            // Same kind keeps the key, so settings that name it stay valid.
            if (CredentialVault.BaseKey(old.Key) == CredentialVault.BaseKey(e.Key)) { e.Key = old.Key; CredentialVault.Upsert(e, overwrite: true); }
            else { CredentialVault.Remove(old.Key); CredentialVault.Upsert(e); }
        }
        else CredentialVault.Upsert(e);
        await PushAsync(e);
        return true;
    }

    /// <summary>Sperrt den Tresor nach <see cref="AutoLockMinutes"/> ohne Eingabe.</summary>
    public static void StartAutoLock()
    {
        if (_timer is not null) return;
        InputManager.Current.PreProcessInput += (_, _) => _input = DateTime.Now;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += (_, _) =>
        {
            if (AutoLockMinutes > 0 && CredentialVault.IsUnlocked && DateTime.Now - _input > TimeSpan.FromMinutes(AutoLockMinutes))
                CredentialVault.Lock(Lang.F("{0} Minuten ohne Eingabe", AutoLockMinutes));
        };
        _timer.Start();
    }

    // ------------------------------------------------------ Schlüssel je System

    /// <summary>Adresse als https-URL ohne „/“ am Ende, mit Standard-Port, falls keiner angegeben ist.</summary>
    static string Url(string u, int port = 0)
    {
        u = (u ?? "").Trim().TrimEnd('/');
        if (u.Length == 0) return u;
        if (!u.Contains("://")) u = "https://" + u;
        return port > 0 && !Regex.IsMatch(u, @"^\w+://[^/]+:\d+") ? Regex.Replace(u, @"^(\w+://[^/]+)", "$1:" + port) : u;
    }

    public static string SccKey(string url) => "scc:" + Url(url);
    public static string SophosKey(string url) => "sophos:" + Url(url, 4444);
    public static string UniFiKey(string url) => "unifi:" + Url(url);
    public static string ProxmoxKey(string url) => "proxmox:" + Url(url, 8006);
    public static string VeeamKey(string url) => "veeam:" + Url(url, 9419);
    public static string DuoKey(string host) => "duo:" + (host ?? "").Trim();
    public static string PrintixKey(string tenant, bool workstations = false) => (workstations ? "printix-ws:" : "printix:") + (tenant ?? "").Trim();
    public static string PrintixSqlKey(string tenant) => "printix-sql:" + (tenant ?? "").Trim();

    /// <summary>Eintrag für den API-Schlüssel des UniFi Site Managers.</summary>
    public static VaultEntry UniFiCloudEntry(string apiKey) => new()
    {
        Key = "unifi-cloud", Area = "UniFi Cloud (Site Manager)", Target = "https://api.ui.com", User = "API-Key", Password = apiKey,
    };
}
