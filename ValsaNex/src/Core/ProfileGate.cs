using ValsaNex.Crypto;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace ValsaNex.Core;

/// <summary>
/// Profil-Verschlüsselung der Oberfläche.
/// Der DEK kommt bei der Domänen-Anmeldung aus <c>profile.key</c> (DPAPI), sonst aus
/// dem Tresor; im Speicher liegt er nur gepinnt und wird beim Sperren überschrieben.
/// Alle Texte deutsch.
/// </summary>
public static class ProfileGate
    {
    /// <summary>Profil-System aktiv (DEV_MODE nicht gesetzt)? Sonst ist das gesamte Profil-System unsichtbar.</summary>
    public static bool Enabled => !Profiles.DevMode;

    public static bool IsUnlocked => _key is not null;

    /// <summary>
    /// Erneute Anmeldung erforderlich. Wird beim Entsperren und von
    /// <see cref="Reauthed"/> zurückgesetzt.
    /// </summary>
    public static bool ReauthRequired { get; set; }

    /// <summary>Feuert beim Entsperren, beim Sperren und nach <see cref="Reauthed"/>.</summary>
    public static event Action? Changed;

    private static byte[]? _key;
    public static string UnlockedBy { get; private set; } = "";

    // ------------------------------------------------------------ Profil-Verzeichnis

    private static ProfileInfo Profile => Profiles.Active ?? Profiles.Get("standard");

    /// <summary>Profil-Verzeichnis des aktiven Profils (Settings/Scans/Cache darunter).</summary>
    public static string ProfileDir => Profiles.DirOf(Profile);

    public static string KeyFileOf(ProfileInfo p) => Path.Combine(Profiles.DirOf(p), "profile.key");

    /// <summary>Ist das aktive Profil verschlüsselt (profile.key vorhanden)?</summary>
    public static bool IsProtected => Enabled && File.Exists(KeyFileOf(Profile));

    /// <summary>Hinweiszeile für die sichtbaren Export-Dialoge.</summary>
    public static string ExportHint => Enabled
        ? Lang.T("  –  Export ist unverschlüsselt")
        : "";

    // -------------------------------------------------------------- DEK-Speicherung

    private static byte[] Entropy(string profileId) =>
        System.Text.Encoding.UTF8.GetBytes("ALNOLIAHealthChecker.ProfileKey/" + profileId);

    /// <summary>Schreibt den DEK als DPAPI-Datei (CurrentUser) mit Prüfwert.</summary>
    private static void WriteKeyFile(ProfileInfo p, byte[] dek)
    {
        var doc = new JsonObject
        {
            ["v"] = 1,
            ["profile"] = p.Id,
            ["created"] = DateTime.UtcNow.ToString("o"),
            ["check"] = ValsaNexEnc.KeyCheck(dek),
            ["dpapi"] = Convert.ToBase64String(ProtectedData.Protect(
                dek, Entropy(p.Id), DataProtectionScope.CurrentUser)),
        };
        string f = KeyFileOf(p);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        string tmp = f + ".tmp";
        File.WriteAllText(tmp, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The key file is written to a ".tmp" file first and then moved over the old one, so the
        // previous profile.key is replaced only by a fully written file.
        File.Move(tmp, f, overwrite: true);
    }

    /// <summary>DPAPI-Datei lesen; null bei fehlender/defekter Datei.</summary>
    private static JsonObject? ReadKeyFile(ProfileInfo p)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(KeyFileOf(p))) as JsonObject;
        }
        catch { return null; }
    }

    /// <summary>Prüfwert gesetzt UND abweichend -> false (falscher DEK).</summary>
    private static bool CheckMatches(JsonObject? kf, byte[] dek)
    {
        // A missing or unreadable key file, or an empty "check" value, counts as a match; only a
        // check value that is present and differs rejects the key.
        if (kf is null) return true;
        string chk = J.S(kf, "check");
        return chk.Length == 0 || chk == ValsaNexEnc.KeyCheck(dek);
    }

    private static void SetKey(byte[] dek, string by)
    {
        // Any previously held key is zeroed before the new pinned buffer is allocated; silent, so
        // Changed fires only once, at the end.
        Wipe(silent: true);
        // Pinned so the GC cannot move the array and leave unzeroed copies of the key elsewhere in
        // memory. Only the first 32 bytes of dek are copied, so callers check the length first.
        _key = GC.AllocateArray<byte>(32, pinned: true);
        Buffer.BlockCopy(dek, 0, _key, 0, 32);
        // The caller's buffer is zeroed here, so after SetKey the array passed in no longer holds
        // the key.
        CryptographicOperations.ZeroMemory(dek);
        UnlockedBy = by;
        ReauthRequired = false;
        Log.Write($"Profil „{Profile.Name}“ entsperrt ({by}).");
        Changed?.Invoke();
    }

    // ------------------------------------------------------- Anlegen / Entsperren

    /// <summary>
    /// Neues Profil: legt den DEK-Schlüssel in profile.key an (die Daten verschlüsselt erst Migrate).
    /// Schon vorhandener profile.key bleibt unberührt.
    /// </summary>
    public static void CreateFor(ProfileInfo p)
    {
        if (!Enabled || p is null || File.Exists(KeyFileOf(p))) return;
        byte[] dek = ValsaNexEnc.NewKey();
        try
        {
            WriteKeyFile(p, dek);
            if (CredentialVault.IsUnlocked)
                CredentialVault.PutFor(VaultEntryFor(p, dek), p.Id);   // erst profile.key, dann Tresor
            Log.Write($"Profil „{p.Name}“: Schlüssel für die Verschlüsselung angelegt.");
        }
        finally { CryptographicOperations.ZeroMemory(dek); }
    }

    private static VaultEntry VaultEntryFor(ProfileInfo p, byte[] dek) => new()
    {
        Key = "profilekey",
        Area = "Profilschlüssel",
        Target = p.Name,
        User = "Schlüssel der Profildaten",
        Password = Convert.ToBase64String(dek),
    };

    /// <summary>
    /// Entsperren bei der Domänen-Anmeldung. null = OK.
    /// Kein profile.key: ein neuer Schlüssel wird angelegt.
    /// </summary>
    public static string? UnlockFromLogin()
    {
        if (!Enabled) return null;
        var p = Profile;
        string keyFile = KeyFileOf(p);

        if (!File.Exists(keyFile))
        {
            byte[] dek = ValsaNexEnc.NewKey();
            WriteKeyFile(p, dek);
            SetKey(dek, Lang.T("Domänen-Anmeldung, Schlüssel neu angelegt"));
            EnsureVaultEntry();
            return null;
        }

        var kf = ReadKeyFile(p);
        byte[] key;
        // A missing or non-Base64 "dpapi" value fails as FormatException. A file protected for
        // another Windows user or machine fails as CryptographicException. Both lead to the hint
        // to unlock through the vault.
        try { key = ProtectedData.Unprotect(Convert.FromBase64String(J.S(kf, "dpapi")), Entropy(p.Id), DataProtectionScope.CurrentUser); }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return Lang.T("Der Profilschlüssel gehört zu einem anderen Windows-Konto bzw. PC – bitte mit dem Tresor (Master-Passwort/Windows Hello) entsperren.");
        }
        // A key of the wrong length, or one whose check value differs, is zeroed before returning
        // so it does not stay in memory.
        if (key.Length != 32 || !CheckMatches(kf, key))
        {
            CryptographicOperations.ZeroMemory(key);
            return Lang.T("profile.key ist beschädigt (Prüfwert stimmt nicht).");
        }
        SetKey(key, Lang.T("Domänen-Anmeldung"));
        // Also copies a key that so far lived only in the DPAPI file into the vault, so a later
        // vault unlock works without a domain login.
        EnsureVaultEntry();   // holt einen schon vorhandenen Schlüssel aus der DPAPI-Datei in den Tresor
        return null;
    }

    /// <summary>
    /// Entsperren mit dem Tresor (Master-Passwort oder Windows Hello). null = OK.
    /// Liegt ein Schlüssel im Tresor, wird er gegen eine vorhandene profile.key geprüft;
    /// fehlt die Datei, wird sie für das aktuelle Windows-Konto neu geschrieben.
    /// Gibt es weder Tresor-Eintrag noch profile.key, wird ein neuer Schlüssel angelegt.
    /// </summary>
    public static string? UnlockFromVault()
    {
        if (!Enabled) return null;
        if (!CredentialVault.IsUnlocked)
            return Lang.T("Der Tresor ist gesperrt.");
        var p = Profile;
        var entry = CredentialVault.GetFor("profilekey", p.Id);
        bool haveFile = File.Exists(KeyFileOf(p));

        if (entry is not null)
        {
            byte[] key;
            try { key = Convert.FromBase64String(entry.Password ?? ""); }
            catch (FormatException) { return Lang.T("Der Profilschlüssel im Tresor ist beschädigt."); }
            if (key.Length != 32) return Lang.T("Der Profilschlüssel im Tresor ist beschädigt.");
            // A vault key is accepted only if it matches an existing profile.key. If profile.key
            // was replaced, the stale vault entry must not unlock the profile.
            if (haveFile && !CheckMatches(ReadKeyFile(p), key))
            {
                CryptographicOperations.ZeroMemory(key);
                return Lang.T("Der Profilschlüssel im Tresor passt nicht zu diesem Profil (profile.key wurde ersetzt) – bitte mit einem Domänenkonto anmelden.");
            }
            if (!haveFile)
                WriteKeyFile(p, key);   // an das aktuelle Windows-Konto gebunden
            SetKey(key, Lang.T("Tresor"));
            return null;
        }

        if (!haveFile)
        {
            // Noch kein Schlüssel vorhanden – neu anlegen und im Tresor ablegen.
            byte[] dek = ValsaNexEnc.NewKey();
            WriteKeyFile(p, dek);
            SetKey(dek, Lang.T("Tresor, Schlüssel neu angelegt"));
            EnsureVaultEntry();
            return null;
        }

        // If profile.key exists but the vault has no entry, the key can only come from the DPAPI
        // file, so the user has to log in once with the domain account.
        string dom = string.IsNullOrEmpty(p.Domain) ? Lang.T("des Profils") : p.Domain;
        return Lang.F("Für das Profil „{0}“ liegt noch kein Schlüssel im Tresor. Bitte einmal mit einem Konto der Domäne {1} anmelden – danach genügt der Tresor (auch ohne Domänenverbindung).", new object[] { p.Name, dom });
    }

    /// <summary>Legt den aktuellen Profilschlüssel im Tresor ab, falls er dort fehlt oder abweicht.</summary>
    public static void EnsureVaultEntry()
    {
        if (_key is null || !CredentialVault.IsUnlocked) return;
        var p = Profile;
        var entry = CredentialVault.GetFor("profilekey", p.Id);
        string b64 = Convert.ToBase64String(_key);
        // Skips the write if the vault already holds the same Base64 key. A failed write is logged
        // only, so unlocking still succeeds.
        if (entry is not null && entry.Password == b64) return;   // schon aktuell
        try { CredentialVault.PutFor(VaultEntryFor(p, _key), p.Id); }
        catch (Exception ex) { Log.Write("Profilschlüssel → Tresor: " + ex.Message); }
    }

    /// <summary>
    /// Erneute Anmeldung abgeschlossen: Hinweis entfernen, neuen Schlüsselträger setzen.
    /// </summary>
    public static void Reauthed(string by)
    {
        ReauthRequired = false;
        UnlockedBy = by;
        Changed?.Invoke();
    }

    /// <summary>Übergibt den DEK als Base64 an die Engine (profileKey).</summary>
    public static async Task SendToEngineAsync()
    {
        if (_key is null || AppState.Engine is null) return;
        var res = await AppState.Engine.Call("profileKey", new JsonObject
        {
            ["key"] = Convert.ToBase64String(_key),
        });
        foreach (string e in J.Strings(res, "errors"))
            Log.Write("Profil: " + e);
    }

    /// <summary>Schlüssel im Speicher überschreiben und verwerfen.</summary>
    public static void Wipe(bool silent = false)
    {
        if (_key is null) return;
        CryptographicOperations.ZeroMemory(_key);
        _key = null;
        if (!silent) Changed?.Invoke();
    }

    // ----------------------------------------------------- Entscheidung der GUI

    /// <summary>Liegt der Pfad im aktiven Profil-Ordner?</summary>
    public static bool IsInProfile(string path)
    {
        try
        {
            // The trailing backslash stops a sibling folder with the same prefix (such as "Scans2"
            // next to "Scans") from counting as inside.
            string dir = Path.GetFullPath(ProfileDir).TrimEnd('\\') + "\\";
            string f = Path.GetFullPath(path);
            if (!f.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return false;
            // Das Standard-Profil liegt im Datenordner selbst -> Dateien unter „Profile“
            // gehören zu anderen Profilen.
            return !f.StartsWith(Path.Combine(Profiles.DataDir, "Profile") + "\\",
                StringComparison.OrdinalIgnoreCase) || Profile.Id != "standard";
        }
        catch { return false; }
    }

    /// <summary>Ist die Datei verschlüsselt?</summary>
    private static bool Encrypted(string path)
    {
        try { return ValsaNexEnc.IsEncrypted(path); } catch { return false; }
    }

    /// <summary>
    /// Darf der Pfad ohne Rückfrage geöffnet/vorgeladen werden? False = erst Domänen-Anmeldung.
    /// </summary>
    public static bool CanOpenSilently(string path)
    {
        if (!Enabled) return true;
        // While the profile is locked or a new login is pending, only files that are neither
        // encrypted nor inside the profile folder open without asking.
        if (IsUnlocked && !ReauthRequired) return true;
        return !Encrypted(path) && !IsInProfile(path);
    }

    /// <summary>
    /// Klartext-Dateien im Profil-Ordner („Migration" in den Optionen bzw. beim Anlegen).
    /// Scans: Protokoll_/Detail_*.log ohne die heutigen sowie alle *.jsonl
    /// (flach und in Jahresordnern).
    /// </summary>
    public static List<string> PlaintextFiles()
    {
        var res = new List<string>();
        if (!Enabled) return res;

        string pdir = ProfileDir;
        string scans = J.S(AppState.Hello, "scanDir");
        // A scan folder configured outside the profile is ignored. Only files inside the profile
        // are migrated.
        if (string.IsNullOrEmpty(scans) || !IsInProfile(scans))
            scans = Path.Combine(pdir, "Scans");

        static void Add(string f, List<string> l)
        {
            // Files that are missing or empty, and files already encrypted, are skipped, so
            // running the migration again adds nothing twice.
            if (File.Exists(f) && new FileInfo(f).Length > 0 && !Encrypted(f)) l.Add(f);
        }

        // Einstellungsdateien
        foreach (string n in new[] { "Settings.json", "UniFiSettings.json",
                 "SccSettings.json", "wizard.json", "entra-app.json" })
            Add(Path.Combine(pdir, n), res);

        if (Directory.Exists(scans))
        {
            // Today's logs are left out because they are still being appended to. The date stamp
            // looks like "20240131".
            string heute = DateTime.Now.ToString("yyyyMMdd");   // heutige Protokolle sind noch in Benutzung
            foreach (string f in Directory.EnumerateFiles(scans, "*.log"))
            {
                string nm = Path.GetFileName(f);
                if (System.Text.RegularExpressions.Regex.IsMatch(nm, @"^(Protokoll|Detail)_\d{8}\.log$")
                    && !nm.Contains(heute)) Add(f, res);
            }
            foreach (string f in Directory.EnumerateFiles(scans, "*.jsonl"))
                Add(f, res);                                    // Flachmodus
            foreach (string y in Directory.EnumerateDirectories(scans))
                if (Regex.IsMatch(Path.GetFileName(y), @"^\d{4}$"))
                    foreach (string f in Directory.EnumerateFiles(y, "*.jsonl"))
                        Add(f, res);                            // Archiv-Jahre
        }
        return res;
    }

    /// <summary>
    /// Die übergebenen Klartext-Dateien an Ort und Stelle verschlüsseln. (count, Fehler-Strings).
    /// </summary>
    public static (int Count, List<string> Errors) Migrate(IList<string> files, Action<int, int, string>? progress = null)
    {
        var errors = new List<string>();
        if (_key is null) { errors.Add(Lang.T("Profil ist gesperrt.")); return (0, errors); }
        int n = 0;
        for (int i = 0; i < files.Count; i++)
        {
            string f = files[i];
            progress?.Invoke(i, files.Count, Path.GetFileName(f));
            // Only files for which EncryptFileInPlace returns true are counted. One failing file
            // adds an error but does not stop the rest.
            try { if (ValsaNexEnc.EncryptFileInPlace(_key, f, f.EndsWith(".log", StringComparison.OrdinalIgnoreCase))) n++; }
            catch (Exception ex) { errors.Add(Path.GetFileName(f) + ": " + ex.Message); }
        }
        Log.Write($"Profil „{Profile.Name}“: {n} Datei(en) verschlüsselt" + (errors.Count > 0 ? Lang.F(", {0} Fehler", new object[] { errors.Count }) : "") + ".");
        return (n, errors);
    }

    /// <summary>
    /// Schlüssel eines Profils für die Übertragung von Dateien. Fehlt profile.key, wird ein
    /// neuer Schlüssel angelegt; ist die DPAPI-Datei hier nicht lesbar, hilft der Tresor.
    /// </summary>
    public static byte[]? KeyForTransfer(ProfileInfo p)
    {
        if (!Enabled) return null;

        if (!File.Exists(KeyFileOf(p)))
        {
            byte[] dek = ValsaNexEnc.NewKey();
            WriteKeyFile(p, dek);
            if (CredentialVault.IsUnlocked)
            {
                try { CredentialVault.PutFor(VaultEntryFor(p, dek), p.Id); }
                catch (Exception ex) { Log.Write("Profilschlüssel → Tresor: " + ex.Message); }
            }
            Log.Write($"Profil „{p.Name}“: Schlüssel für die Verschlüsselung angelegt (Übertragung).");
            // Returns the new key without zeroing it; the caller owns the array and has to wipe
            // it.
            return dek;
        }

        var kf = ReadKeyFile(p);
        byte[] key;
        try { key = ProtectedData.Unprotect(Convert.FromBase64String(J.S(kf, "dpapi")), Entropy(p.Id), DataProtectionScope.CurrentUser); }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            var entry = CredentialVault.IsUnlocked ? CredentialVault.GetFor("profilekey", p.Id) : null;
            if (entry is null)
                throw new InvalidOperationException(Lang.F("Der Schlüssel des Profils „{0}“ ist hier nicht verfügbar (anderes Windows-Konto, Tresor gesperrt).", new object[] { p.Name }));
            // The vault key replaces the one from the unreadable DPAPI file. It is still checked
            // against the file's check value below.
            key = Convert.FromBase64String(entry.Password ?? "");
        }
        // A wrong key, whether from the file or the vault, is zeroed and then reported as an
        // exception rather than returned.
        if (key.Length != 32 || !CheckMatches(kf, key))
        {
            CryptographicOperations.ZeroMemory(key);
            throw new InvalidOperationException(Lang.F("profile.key des Profils „{0}“ ist beschädigt.", new object[] { p.Name }));
        }
        return key;
    }

    /// <summary>
    /// Verschiebt eine Datei des aktiven Profils mit dem Zielschlüssel in ein anderes Profil,
    /// prüft das Ergebnis per SHA-256 und löscht die Quelle erst danach.
    /// Vorhandene Zieldateien werden nicht überschrieben.
    /// </summary>
    public static string MoveTo(string src, string destDir, string relPath, byte[] targetKey)
    {
        // ReadOwn decrypts with the active profile's key, so src has to belong to the active
        // profile.
        byte[] data = ReadOwn(src);
        try
        {
            string dst = Path.Combine(destDir, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // Existing targets are never overwritten: "a.jsonl" becomes "a_2.jsonl", or
            // "a_3.jsonl" if that exists too, counting up to the first free name.
            if (File.Exists(dst))                       // nicht überschreiben – umbenennen
            {
                string b = Path.Combine(Path.GetDirectoryName(dst)!, Path.GetFileNameWithoutExtension(dst)),
                       e = Path.GetExtension(dst);
                int i = 2;
                while (File.Exists($"{b}_{i}{e}")) i++;
                dst = $"{b}_{i}{e}";
            }
            ValsaNexEnc.WriteAllBytes(targetKey, dst, data);
            // Verifizieren bevor die Quelle weggeht.
            byte[] check = ValsaNexEnc.ReadAllBytes(targetKey, dst);
            bool same = SHA256.HashData(check).SequenceEqual(SHA256.HashData(data));
            CryptographicOperations.ZeroMemory(check);
            if (!same) { try { File.Delete(dst); } catch { } throw new IOException(Lang.T("Kontrolle nach dem Schreiben fehlgeschlagen – Quelle unverändert.")); }
            File.Delete(src);
            return dst;
        }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    // ---------------------------------------------------------------- Test-Helfer

    /// <summary>Test-Zugang: DEK direkt setzen (ohne DPAPI).</summary>
    internal static void TestSetKey(byte[] dek, string by) => SetKey((byte[])dek.Clone(), by);

    /// <summary>Test-Zugang: Prüfwert des aktuellen Schlüssels.</summary>
    internal static string TestKeyCheck => _key is not null ? ValsaNexEnc.KeyCheck(_key) : "";

    /// <summary>Datei des aktiven Profils lesen (entschlüsselt, falls nötig).</summary>
    public static byte[] ReadOwn(string path) => ValsaNexEnc.ReadAllBytes(_key, path);

    /// <summary>Datei des aktiven Profils schreiben – verschlüsselt, wenn das Profil geschützt ist.</summary>
    public static void WriteOwn(string path, byte[] data)
    {
        // A protected profile that is locked throws instead of writing plaintext into it.
        if (IsProtected)
        {
            if (_key is null) throw new ValsaNexLockedException(path);
            ValsaNexEnc.WriteAllBytes(_key, path, data);
        }
        else ValsaNexEnc.WriteAllBytes(null, path, data);
    }
}

public sealed class ProfileInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Domain { get; set; } = "";
    public DateTime Created { get; set; }
    public string StartLoad { get; set; } = "last";   // last | standard | ask
    /// <summary>Wurde die Filterung für dieses Profil schon einmal abgefragt? Verhindert die Wiederholung bei App-Start.</summary>
    public bool SplitAsked { get; set; } = false;
    public override string ToString() => string.IsNullOrEmpty(Domain) ? Name : $"{Name}  ({Domain})";
}
