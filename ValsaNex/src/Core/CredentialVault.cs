using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;

namespace ValsaNex.Core;

/// <summary>
/// Zugangsdaten-Tresor: die Einträge liegen AES-256-GCM-verschlüsselt in einer Datei im
/// Datenordner (VALSANEX_VAULT_FILE ersetzt den Pfad, z. B. für Tests). Der Datenschlüssel ist
/// darin zweifach verpackt: mit dem per PBKDF2 aus dem Master-Passwort abgeleiteten Schlüssel
/// und – falls eingerichtet – mit Windows Hello. Unter Windows bindet DPAPI die Datei zusätzlich
/// an das Windows-Konto. Einträge gehören dem Profil, unter dem sie gespeichert wurden.
/// </summary>
public static class CredentialVault
{
    const int Iter = 600_000;
    const string HelloName = "ALNOLIAHealthChecker.Vault";
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ALNOLIAHealthChecker.Vault");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    static byte[]? _key;
    static List<VaultEntry> _all = [];
    static int _fails;

    /// <summary>Feuert nach jeder Änderung, beim Entsperren und beim Sperren.</summary>
    public static event Action? Changed;

    /// <summary>Tresor-Datei im gemeinsamen Datenordner (nie profilbezogen).</summary>
    public static string FilePath => Environment.GetEnvironmentVariable("VALSANEX_VAULT_FILE") is { Length: > 0 } f
        ? f : Path.Combine(Profiles.DataDir, "vault.dat");

    public static bool Exists => File.Exists(FilePath);
    public static bool IsUnlocked => _key is not null;
    public static string UnlockedBy { get; private set; } = "";
    public static DateTime UnlockedAt { get; private set; }

    /// <summary>Ist Windows Hello für diesen Tresor eingerichtet?</summary>
    public static bool HelloEnabled { get { try { return Exists && Read()["hello"] is not null; } catch { return false; } } }

    static string Pid => Profiles.Active?.Id ?? Profiles.StandardId;
    static bool Eq(string? a, string? b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    static bool Mine(VaultEntry e) => Eq(e.Profile ?? Profiles.StandardId, Pid);

    // ------------------------------------------------------------------ Datei

    static byte[] Seal(byte[] key, byte[] plain)
    {
        // Layout: 12 bytes nonce, 16 bytes tag, then the ciphertext.
        var o = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(o.AsSpan(0, 12));
        using var g = new AesGcm(key, 16);
        g.Encrypt(o.AsSpan(0, 12), plain, o.AsSpan(28), o.AsSpan(12, 16));
        return o;
    }

    /// <summary>Wirft CryptographicException, wenn der Schlüssel nicht passt.</summary>
    static byte[] Open(byte[] key, byte[] blob)
    {
        var p = new byte[blob.Length - 28];
        using var g = new AesGcm(key, 16);
        g.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), p);
        return p;
    }

    static byte[] B(JsonObject o, string n) => Convert.FromBase64String(J.S(o, n));

    // Own method: DPAPI lives in the Windows desktop runtime and is loaded only where it is called.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static byte[] Dpapi(byte[] raw, bool protect) => protect
        ? ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser);

    static JsonObject Read()
    {
        byte[] raw = File.ReadAllBytes(FilePath);
        if (OperatingSystem.IsWindows()) raw = Dpapi(raw, false);
        return JsonNode.Parse(raw) as JsonObject ?? throw new VaultException(Lang.T("Die Tresor-Datei ist beschädigt."));
    }

    static void Write(JsonObject o)
    {
        byte[] raw = Encoding.UTF8.GetBytes(o.ToJsonString(Json));
        // Bound to this Windows account: a copied file cannot be opened elsewhere.
        if (OperatingSystem.IsWindows()) raw = Dpapi(raw, true);
        string f = FilePath, tmp = f + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(f))!);
        File.WriteAllBytes(tmp, raw);
        File.Move(tmp, f, overwrite: true);
    }

    /// <summary>Schreibt alle Einträge verschlüsselt zurück.</summary>
    static void Save()
    {
        var o = Read();
        o["data"] = Convert.ToBase64String(Seal(_key!, JsonSerializer.SerializeToUtf8Bytes(_all)));
        Write(o);
    }

    // ------------------------------------------------------- Anlegen / Entsperren

    /// <summary>Legt einen leeren Tresor mit dem Master-Passwort an; danach ist er entsperrt.</summary>
    public static void Create(string master)
    {
        if (Exists) throw new VaultException(Lang.T("Es gibt schon einen Tresor."));
        byte[] dek = RandomNumberGenerator.GetBytes(32), salt = RandomNumberGenerator.GetBytes(16);
        byte[] kek = Rfc2898DeriveBytes.Pbkdf2(master, salt, Iter, HashAlgorithmName.SHA256, 32);
        Write(new JsonObject
        {
            ["v"] = 1, ["kdf"] = "PBKDF2-SHA256", ["iter"] = Iter, ["salt"] = Convert.ToBase64String(salt),
            ["pw"] = Convert.ToBase64String(Seal(kek, dek)),
            ["data"] = Convert.ToBase64String(Seal(dek, JsonSerializer.SerializeToUtf8Bytes(new List<VaultEntry>()))),
        });
        CryptographicOperations.ZeroMemory(kek);
        SetKey(dek, [], Lang.T("neu angelegt"));
        Log.Write("Tresor angelegt: " + FilePath);
    }

    /// <summary>Entsperren mit dem Master-Passwort; false bei falschem Passwort.</summary>
    public static async Task<bool> UnlockWithPasswordAsync(string master)
    {
        // After three failures every further attempt waits longer (up to 10 s).
        if (_fails >= 3) await Task.Delay(Math.Min(10, _fails - 2) * 1000);
        var o = Read();
        byte[] kek = await Task.Run(() => Rfc2898DeriveBytes.Pbkdf2(master, B(o, "salt"), J.I(o, "iter"), HashAlgorithmName.SHA256, 32));
        byte[] dek;
        try { dek = Open(kek, B(o, "pw")); }
        catch (CryptographicException) { _fails++; Log.Write("Tresor: Master-Passwort falsch."); return false; }
        finally { CryptographicOperations.ZeroMemory(kek); }
        _fails = 0;
        Load(o, dek, Lang.T("Master-Passwort"));
        return true;
    }

    static void Load(JsonObject o, byte[] dek, string by)
    {
        var list = JsonSerializer.Deserialize<List<VaultEntry>>(Open(dek, B(o, "data"))) ?? [];
        SetKey(dek, list, by);
    }

    static void SetKey(byte[] dek, List<VaultEntry> list, string by)
    {
        // A confirmation while unlocked unlocks again; the previous key copy is wiped.
        if (_key is not null) CryptographicOperations.ZeroMemory(_key);
        _key = dek; _all = list;
        UnlockedBy = by; UnlockedAt = DateTime.Now;
        Log.Write($"Tresor entsperrt ({by}).");
        Changed?.Invoke();
    }

    /// <summary>Sperrt den Tresor: Schlüssel überschreiben, Einträge verwerfen.</summary>
    public static void Lock(string why)
    {
        if (_key is null) return;
        CryptographicOperations.ZeroMemory(_key);
        _key = null; _all = [];
        Log.Write($"Tresor gesperrt ({why}).");
        Changed?.Invoke();
    }

    /// <summary>Tresor endgültig löschen (Datei und Windows-Hello-Schlüssel).</summary>
    public static async Task DeleteAsync()
    {
        bool hello = HelloEnabled;
        Lock(Lang.T("gelöscht"));
        if (File.Exists(FilePath)) File.Delete(FilePath);
        if (hello) await ForgetHelloAsync();
        Log.Write("Tresor gelöscht: " + FilePath);
        Changed?.Invoke();
    }

    // ------------------------------------------------------------- Windows Hello

    public static async Task<bool> HelloSupportedAsync()
    {
        try { return await KeyCredentialManager.IsSupportedAsync(); } catch { return false; }
    }

    /// <summary>Schlüssel aus der Hello-Signatur über die feste Herausforderung (RSA-PKCS#1 signiert deterministisch).</summary>
    static async Task<byte[]?> HelloKeyAsync(KeyCredential c, byte[] challenge)
    {
        var s = await c.RequestSignAsync(CryptographicBuffer.CreateFromByteArray(challenge));
        if (s.Status != KeyCredentialStatus.Success) return null;
        CryptographicBuffer.CopyToByteArray(s.Result, out byte[] sig);
        return SHA256.HashData(sig);
    }

    /// <summary>Windows Hello zusätzlich zum Master-Passwort einrichten (Tresor entsperrt).</summary>
    public static async Task EnableHelloAsync()
    {
        if (_key is null) throw new VaultException(Lang.T("Der Tresor ist gesperrt."));
        var r = await KeyCredentialManager.RequestCreateAsync(HelloName, KeyCredentialCreationOption.ReplaceExisting);
        if (r.Status != KeyCredentialStatus.Success) throw new VaultException(Lang.F("Windows Hello: {0}", r.Status));
        byte[] challenge = RandomNumberGenerator.GetBytes(32);
        byte[] k = await HelloKeyAsync(r.Credential, challenge) ?? throw new VaultException(Lang.T("Windows Hello wurde nicht bestätigt."));
        var o = Read();
        o["helloChallenge"] = Convert.ToBase64String(challenge);
        o["hello"] = Convert.ToBase64String(Seal(k, _key));
        Write(o);
        Log.Write("Tresor: Windows Hello eingerichtet.");
        Changed?.Invoke();
    }

    /// <summary>Windows Hello entfernen; danach entsperrt nur das Master-Passwort.</summary>
    public static async Task DisableHelloAsync()
    {
        var o = Read();
        o.Remove("hello"); o.Remove("helloChallenge");
        Write(o);
        await ForgetHelloAsync();
        Log.Write("Tresor: Windows Hello entfernt.");
        Changed?.Invoke();
    }

    // Own method, so the WinRT projection loads only where Hello was set up.
    static async Task ForgetHelloAsync()
    {
        try { await KeyCredentialManager.DeleteAsync(HelloName); } catch { }
    }

    /// <summary>Entsperren mit Windows Hello; false bei Abbruch.</summary>
    public static async Task<bool> UnlockWithHelloAsync()
    {
        var o = Read();
        if (o["hello"] is null) return false;
        var r = await KeyCredentialManager.OpenAsync(HelloName);
        if (r.Status != KeyCredentialStatus.Success) return false;
        byte[]? k = await HelloKeyAsync(r.Credential, B(o, "helloChallenge"));
        if (k is null) return false;
        byte[] dek;
        try { dek = Open(k, B(o, "hello")); }
        catch (CryptographicException) { throw new VaultException(Lang.T("Windows Hello passt nicht zu diesem Tresor – bitte das Master-Passwort verwenden.")); }
        Load(o, dek, "Windows Hello");
        return true;
    }

    // ------------------------------------------------------------------ Einträge

    /// <summary>Einträge des aktiven Profils (ohne Profilschlüssel); leer, solange gesperrt.</summary>
    public static IReadOnlyList<VaultEntry> Entries =>
        _key is null ? [] : _all.Where(e => Mine(e) && KindOf(e.Key) != "profilekey").ToList();

    public static VaultEntry? Get(string key) =>
        _key is null ? null : _all.FirstOrDefault(e => Mine(e) && Eq(e.Key, key));

    /// <summary>Eintrag eines bestimmten Profils (z. B. dessen Profilschlüssel).</summary>
    public static VaultEntry? GetFor(string key, string profileId) =>
        _key is null ? null : _all.FirstOrDefault(e => Eq(e.Key, key) && Eq(e.Profile ?? Profiles.StandardId, profileId));

    public static List<VaultEntry> OfKind(string kind) => Entries.Where(e => KindOf(e.Key) == kind).ToList();

    /// <summary>Art eines Schlüssels: „unifi:https://…“ → unifi, „ssh~3fa91c“ → ssh.</summary>
    public static string KindOf(string? key) =>
        (key ?? "").Split(':', '~')[0].Trim().ToLowerInvariant();

    /// <summary>Schlüssel ohne Zusatz „~…“ weiterer Einträge derselben Art.</summary>
    public static string BaseKey(string key) => key.Split('~')[0];

    /// <summary>Arten, deren „Gilt für“ einen Zugang an Systeme bindet.</summary>
    public static bool CanBind(string kind) => kind is "ssh" or "bmc" or "win" or "linuxkey";

    /// <summary>„Gilt für“ eines bindbaren Eintrags; "" = nicht gebunden.</summary>
    public static string BindingOf(VaultEntry e) =>
        CanBind(KindOf(e.Key)) && !(e.Scope ?? "").StartsWith("erzeugt ") ? (e.Scope ?? "").Trim() : "";

    static void Need() { if (_key is null) throw new VaultException(Lang.T("Der Tresor ist gesperrt.")); }

    /// <summary>Speichert den Eintrag unter seinem Schlüssel im aktiven Profil.</summary>
    public static void Put(VaultEntry e) => PutFor(e, Pid);

    public static void PutFor(VaultEntry e, string profileId, bool silent = false)
    {
        Need();
        e.Profile = profileId;
        if (e.Saved == default) e.Saved = DateTime.Now;
        _all.RemoveAll(x => Eq(x.Key, e.Key) && Eq(x.Profile ?? Profiles.StandardId, profileId));
        _all.Add(e);
        Save();
        if (!silent) Changed?.Invoke();
    }

    /// <summary>
    /// Speichert einen Zugang und gibt den Schlüssel zurück, unter dem er liegt. Derselbe Zugang
    /// wird ersetzt: bei bindbaren Arten gleicher Benutzer, „Gilt für“ und Kennwort, sonst gleicher
    /// Benutzer, Bereich und Ziel. Ein anderer Zugang unter einem belegten Schlüssel bekommt
    /// „Art~xxxxxx“. overwrite=true ersetzt genau den Schlüssel, false nie; generate vergibt immer
    /// einen neuen Schlüssel.
    /// </summary>
    public static string Upsert(VaultEntry e, bool? overwrite = null, bool silent = false, bool generate = false)
    {
        Need();
        string bk = BaseKey(e.Key);
        var same = generate || overwrite == false ? null
            : overwrite == true ? Get(e.Key)
            : Entries.FirstOrDefault(x => Eq(BaseKey(x.Key), bk) && Eq(x.User, e.User) && (CanBind(KindOf(bk))
                ? Eq(x.Scope, e.Scope) && x.Password == e.Password
                : Eq(x.Area, e.Area) && Eq(x.Target, e.Target)));
        string key = same?.Key ?? e.Key;
        while ((same is null && Get(key) is not null) || (generate && key == e.Key))
            key = bk + "~" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
        e.Key = key;
        e.Saved = DateTime.Now;
        PutFor(e, Pid, silent);
        if (!silent) Log.Write($"Tresor: Zugang „{e.Title}“ gespeichert ({key}).");
        return key;
    }

    /// <summary>Eintrag ändern und speichern.</summary>
    public static void Update(string key, Action<VaultEntry> change)
    {
        var e = Get(key) ?? throw new VaultException(Lang.T("Zugang nicht gefunden."));
        change(e);
        PutFor(e, Pid);
    }

    public static void Remove(string key)
    {
        Need();
        if (_all.RemoveAll(e => Mine(e) && Eq(e.Key, key)) == 0) return;
        Save();
        Log.Write($"Tresor: Zugang {key} gelöscht.");
        Changed?.Invoke();
    }

    /// <summary>Verwendung vermerken: true = ok, false = fehler, null = ohne Ergebnis.</summary>
    public static void MarkUsed(string key, bool? ok)
    {
        var e = Get(key);
        if (e is null) return;
        e.LastUsed = DateTime.Now;
        e.LastResult = ok switch { true => "ok", false => "fehler", _ => null };
        PutFor(e, Pid);
    }

    // ------------------------------------------------------------------ Gilt für

    static readonly Regex Cidr = new(@"^(\d{1,3}(?:\.\d{1,3}){3})/(\d{1,2})$"),
        Range = new(@"^(\d{1,3}(?:\.\d{1,3}){3})-(\d{1,3}(?:\.\d{1,3}){3}|\d{1,3})$"),
        Name = new(@"^[\w*?][\w.*?\-]*$");

    static string[] Tokens(string scope) =>
        (scope ?? "").Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    static uint? V4(string s) =>
        IPAddress.TryParse(s, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            ? (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(a.GetAddressBytes())) : null;

    /// <summary>null = gültig, sonst die Fehlermeldung zum ersten ungültigen Teil.</summary>
    public static string? ValidateScope(string scope)
    {
        foreach (var t in Tokens(scope))
        {
            var c = Cidr.Match(t); var r = Range.Match(t);
            bool ok = c.Success ? V4(c.Groups[1].Value) is not null && int.Parse(c.Groups[2].Value) <= 32
                : r.Success ? V4(r.Groups[1].Value) is not null && (r.Groups[2].Value.Contains('.') ? V4(r.Groups[2].Value) is not null : int.Parse(r.Groups[2].Value) <= 255)
                : Name.IsMatch(t);
            if (!ok) return Lang.F("„{0}“ ist weder Adresse noch Name, Bereich (10.1.0.0/24, 10.1.0.10-20) oder Muster (sw-*).", t);
        }
        return null;
    }

    /// <summary>
    /// Wie gut passt „Gilt für“ zu einem System: 2 = Name oder Adresse genau, 1 = Bereich bzw.
    /// Muster, 0 = gar nicht.
    /// </summary>
    public static int ScopeFit(string scope, IEnumerable<string> names, IEnumerable<string> addresses)
    {
        var ns = names.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        var ips = addresses.Select(V4).Where(a => a is not null).Select(a => a!.Value).ToList();
        int fit = 0;
        foreach (var t in Tokens(scope))
        {
            // Short and full names count as the same system ("srv1" = "srv1.firma.local").
            if (ns.Any(n => Eq(n, t) || Eq(n.Split('.')[0], t) || Eq(t.Split('.')[0], n)) || (V4(t) is uint ip && ips.Contains(ip))) return 2;
            var c = Cidr.Match(t); var r = Range.Match(t);
            if (c.Success && V4(c.Groups[1].Value) is uint net)
            {
                int bits = int.Parse(c.Groups[2].Value);
                uint mask = bits == 0 ? 0 : uint.MaxValue << (32 - bits);
                if (ips.Any(a => (a & mask) == (net & mask))) fit = 1;
            }
            else if (r.Success && V4(r.Groups[1].Value) is uint lo)
            {
                uint hi = r.Groups[2].Value.Contains('.') ? V4(r.Groups[2].Value) ?? 0 : (lo & 0xFFFFFF00) | uint.Parse(r.Groups[2].Value);
                if (ips.Any(a => a >= lo && a <= hi)) fit = 1;
            }
            else if (t.IndexOfAny(['*', '?']) >= 0)
            {
                var rx = new Regex("^" + Regex.Escape(t).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                if (ns.Any(rx.IsMatch)) fit = 1;
            }
        }
        return fit;
    }
}
