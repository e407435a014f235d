using System.Text.Json.Nodes;
using System.Windows;
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Linux;

/// <summary>
/// «Linux-Schlüssel» im Tresor – verwaltete Schlüsselpaare für Linux-Server:
/// <list type="bullet">
/// <item>erzeugen Schlüsselpaar, den <b>privaten</b> Teil verschlüsselt im Tresor,
///   den öffentlichen Teil zum Eintragen auf dem Ziel;</item>
/// <item>im Linux-Scan auswählen («Gilt für») – einzeln oder als Vorgabe je Muster.</item>
/// </list>
/// </summary>
public static class LinuxKeys
{
    public const string Kind = "linuxkey";
    public const string Area = "Linux-Schlüssel";

    public static IReadOnlyList<VaultEntry> All => CredentialVault.OfKind(Kind);

    /// <summary>Kommentar für einen neuen Schlüssel – enthält das ausgewählte Profil.</summary>
    public static string Comment()
    {
        return SshKeyGen.SafeComment("alvarel-healthcheck@" + (Profiles.Active?.Name ?? "standard").ToLowerInvariant());
    }

    /// <summary>Neuen Schlüssel erzeugen und verschlüsselt im Tresor speichern.</summary>
    public static Task<VaultEntry> GenerateAsync(Window owner)
    {
        return GenerateAsync(owner, null);
    }

    public static async Task<VaultEntry> GenerateAsync(Window owner, string name)
    {
        if (!CredentialVault.Exists)
        {
            if (MessageBox.Show(owner, Lang.T("Der private Schlüssel wird ausschliesslich verschlüsselt im Tresor gespeichert. Es ist noch kein Tresor angelegt – jetzt anlegen?"),
                Lang.T(Area), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return null;
            var w = new VaultCreateWindow { Owner = owner };
            // The dialog can close without unlocking, so both conditions are checked before a key
            // is generated.
            if (w.ShowDialog() != true || !CredentialVault.IsUnlocked) return null;
        }
        else if (!VaultService.EnsureUnlocked(owner)) return null;

        var comment = Comment();
        // Key generation runs off the UI thread so the window stays responsive.
        var kp = await Task.Run(() => SshKeyGen.Generate(comment));
        var e = new VaultEntry
        {
            Key = Kind, Area = Area,
            Target = kp.Fingerprint,                 // kurzer Anzeigewert: der Fingerabdruck
            User = comment,                          // = Kommentar des öffentlichen Teils
            Password = kp.PrivateKey,                // geheim – verschlüsselt im Tresor
            PublicKey = kp.PublicKey,                // zum Eintragen auf dem Ziel
            Label = kp.Type,                         // Schlüsseltyp
            Deployed = "",                           // je Ziel vermerkt
            Scope = "",
            Name = (name ?? "").Trim(),              // frei benennbar
        };
        // The entry must be stored before pushing, and the result is reread with Get because
        // Upsert with generate may assign the final key.
        CredentialVault.Upsert(e, generate: true);
        await VaultService.PushAsync(e);             // jedes Tresor-Gerät hat den Schlüssel
        Log.Write($"Linux-Schlüssel erzeugt ({kp.Type}, {kp.Method}) und im Tresor gespeichert: {e.Key} {kp.Fingerprint}");
        return CredentialVault.Get(e.Key);
    }

    /// <summary>Schlüssel endgültig löschen (auch auf den übrigen Tresor-Geräten).</summary>
    public static async Task<bool> DeleteAsync(Window owner, VaultEntry e)
    {
        if (e == null) return false;
        var hint = string.IsNullOrEmpty(e.Deployed) ? ""
            : Lang.F("\n\nEingetragen bzw. verwendet für: {0}\nDort bitte zusätzlich den Befehl „Schlüssel entfernen“ ausführen.", e.Deployed);
        if (MessageBox.Show(owner, Lang.F("Linux-Schlüssel {0} ({1}) endgültig aus dem Tresor löschen? Der Linux-Scan kann sich danach mit diesem Schlüssel nicht mehr anmelden.{2}", e.Target, e.User, hint),
            Lang.T("Linux-Schlüssel löschen"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
        if (!VaultService.EnsureUnlocked(owner)) return false;
        CredentialVault.Remove(e.Key);
        await AppState.TryCall("wizForget", new { key = e.Key });            // ebenfalls auf allen eigenen Tresor-Geräten
        // When the entry's key is a derived key, or no keys remain, the base (default) key is
        // forgotten on the other vault devices too.
        if (CredentialVault.BaseKey(e.Key) != e.Key || All.Count == 0)        // letzter Schlüssel → auch den Vorgabe-Eintrag
            await AppState.TryCall("wizForget", new { key = CredentialVault.BaseKey(e.Key) });
        return true;
    }

    /// <summary>Vermerkt, wohin der öffentliche Schlüssel eingetragen wurde.</summary>
    public static void MarkDeployed(string key, string userAtHost)
    {
        if (!CredentialVault.IsUnlocked || string.IsNullOrWhiteSpace(userAtHost)) return;
        // An unknown base key falls back to the first stored key, matching how Resolve picks a
        // default; an unknown derived key is not recorded.
        var e = CredentialVault.Get(key) ?? (CredentialVault.BaseKey(key) == key ? All.FirstOrDefault() : null);
        if (e == null) return;
        var list = (e.Deployed ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Targets are compared case-insensitively, so rescanning the same host never adds a
        // duplicate.
        if (list.Contains(userAtHost, StringComparer.OrdinalIgnoreCase)) return;
        list.Add(userAtHost);
        // At most 200 targets are kept; further ones are dropped from the stored list, so repeated
        // calls keep re-adding and truncating.
        e.Deployed = string.Join(", ", list.Take(200));
        // A failed save only logs, so a scan result is never lost over a bookkeeping note.
        try { CredentialVault.Put(e); } catch (Exception ex) { Log.Write("Linux-Schlüssel: Vermerk nicht gespeichert: " + ex.Message); }
    }

    /// <summary>Nach dem Linux-Scan: eingetragene Schlüssel notieren.</summary>
    public static void OnLinuxDone(JsonObject o)
    {
        foreach (var j in J.A(o, "logins"))
            MarkDeployed(J.S(j, "key"), J.S(j, "user") + "@" + J.S(j, "host"));
    }

    /// <summary>Anzeige eines Schlüssels, z. B. für Listenfelder.</summary>
    public static string Label(VaultEntry e)
    {
        if (e == null) return "";
        var fp = (e.Target ?? "").Replace("SHA256:", "");
        // Example: "SHA256:abcdefghijkl" becomes "abcdefghij…".
        fp = fp.Length > 10 ? fp[..10] + "…" : fp;
        // der vergebene Name zählt; Schlüssel ohne Namen zeigen das Datum
        return (string.IsNullOrWhiteSpace(e.Name) ? Lang.F("Schlüssel vom {0:dd.MM.yyyy}", e.Saved) : e.Name.Trim()) + " (" + fp + ")";
    }

    /// <summary>Schlüssel auflösen: zugewiesen, sonst Schlüssel dessen Gilt-für-Muster passt, sonst Standard.</summary>
    public static (VaultEntry entry, string key, string source) Resolve(string assigned, string host, string defaultKey)
    {
        // An explicit assignment wins even when the vault is locked or the key is missing, so the
        // entry may be null.
        if (!string.IsNullOrEmpty(assigned)) return (CredentialVault.Get(assigned), assigned, "zugewiesen");
        if (CredentialVault.IsUnlocked && !string.IsNullOrWhiteSpace(host))
        {
            var names = new[] { host.Trim() };
            // Keys without a binding score 0 and drop out; the host name is passed as both name
            // lists to ScopeFit.
            var hit = All.Select(k => new { k, fit = CredentialVault.BindingOf(k) is { Length: > 0 } b ? CredentialVault.ScopeFit(b, names, names) : 0 })
                .Where(x => x.fit > 0).OrderByDescending(x => x.fit).ThenBy(x => x.k.Key, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            // A fit of 2 is shown as an exact match; any other positive fit is a range or pattern
            // match.
            if (hit != null) return (hit.k, hit.k.Key, hit.fit == 2 ? Lang.T("„Gilt für“ genau") : Lang.T("„Gilt für“ Bereich/Muster"));
        }
        // An empty default falls back to the base kind key.
        var std = string.IsNullOrEmpty(defaultKey) ? Kind : defaultKey;
        return (CredentialVault.Get(std) ?? (CredentialVault.BaseKey(std) == std ? All.FirstOrDefault() : null), std, "Standard");
    }

    /// <summary>Anzeige eines Schlüssels (für Listen): Typ, Fingerabdruck, Datum, ggf. „gilt für X“.</summary>
    public static string Describe(VaultEntry e)
    {
        var who = CredentialVault.BindingOf(e);
        // The Scope text is shown only when it begins with "erzeugt "; otherwise the saved date is
        // formatted instead.
        return (e.Label ?? "").Replace("ssh-", "").Replace("ecdsa-sha2-nistp256", "ecdsa-p256")
               + " · " + e.Target + " · " + (e.Scope?.StartsWith("erzeugt ") == true ? e.Scope : Lang.F("erzeugt {0:dd.MM.yyyy}", e.Saved))
               + (who is { Length: > 0 } ? Lang.F(" · nur {0}", who) : "");
    }
}
