/*
 * Runs the real vault and profile-key classes against a temporary data folder. Each test gets a
 * new vault created with a fixed master password, and Dispose deletes the vault and the folder.
 * The tests cover encrypted storage and unlock, a wrong master password, scope matching and
 * validation, the keys Upsert assigns to repeated logins, per-profile entries, and unlocking
 * encrypted profile files with a profile key held in the vault.
 */
using System.Text;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Crypto;
using Xunit;

namespace Program.Tests.Vault;

/// <summary>Tresor und Profilschlüssel über die echten Klassen; Datenordner und Tresor-Datei im Temp-Ordner.</summary>
[Collection("core")] // sets VALSANEX_DATADIR and VALSANEX_VAULT_FILE like the other core tests
public sealed class CredentialVaultTests : IDisposable
{
    const string Master = "Test-Master-123!";
    readonly string _dir = Directory.CreateTempSubdirectory("vault").FullName;

    /// <summary>
    /// The variables must be set before Create so that the vault file lands in the temp folder.
    /// xUnit builds one instance per test, so every test starts from a new vault.
    /// </summary>
    public CredentialVaultTests()
    {
        Environment.SetEnvironmentVariable("VALSANEX_DATADIR", _dir);
        Environment.SetEnvironmentVariable("VALSANEX_VAULT_FILE", Path.Combine(_dir, "vault.dat"));
        CredentialVault.Create(Master);
    }

    public void Dispose()
    {
        CredentialVault.DeleteAsync().Wait();
        Directory.Delete(_dir, true);
    }

    static VaultEntry E(string key, string user, string pw, string target = "", string scope = "") =>
        new() { Key = key, Area = key, User = user, Password = pw, Target = target, Scope = scope };

    [Fact]
    public async Task StoresSeveralKindsEncryptedAndReadsThemBackAfterUnlock()
    {
        CredentialVault.Upsert(E("ssh", "manager", "geheim-ssh-1", "10.0.0.1"));
        CredentialVault.Upsert(E("vm", "ro@vsphere.local", "geheim-vm-2", "vcenter.test"));
        CredentialVault.Upsert(E("unifi:https://10.0.10.1", "api", "geheim-uf-3"));
        // Locking drops the decrypted entries from memory, so Entries is empty and Get returns
        // null until the next unlock.
        CredentialVault.Lock("Test");
        Assert.Empty(CredentialVault.Entries);
        Assert.Null(CredentialVault.Get("vm"));

        Assert.True(await CredentialVault.UnlockWithPasswordAsync(Master));
        Assert.Equal(3, CredentialVault.Entries.Count);
        Assert.Equal("geheim-vm-2", CredentialVault.Get("vm")!.Password);
        string file = Encoding.UTF8.GetString(File.ReadAllBytes(CredentialVault.FilePath));
        Assert.DoesNotContain("geheim", file);
        Assert.DoesNotContain("manager", file);
    }

    [Fact]
    public async Task WrongMasterLeavesLockedAndDeleteRemovesVault()
    {
        CredentialVault.Lock("Test");
        Assert.False(await CredentialVault.UnlockWithPasswordAsync("falsch-falsch-1A"));
        Assert.False(CredentialVault.IsUnlocked);
        Assert.Throws<VaultException>(() => CredentialVault.Put(E("vm", "u", "p")));

        await CredentialVault.DeleteAsync();
        Assert.False(CredentialVault.Exists);
        Assert.False(File.Exists(CredentialVault.FilePath));
    }

    /// <summary>
    /// An exact name or IP fits with 2, and a CIDR range, a last-octet dash range or a
    /// case-insensitive wildcard fits with 1. No match gives 0. In the first row srv1 matches the
    /// first label of the qualified name even though the range misses.
    /// </summary>
    [Theory]
    [InlineData("srv1, 10.9.0.0/16", "srv1.firma.local", "10.1.1.1", 2)]
    [InlineData("10.1.1.1", "x", "10.1.1.1", 2)]
    [InlineData("10.1.0.0/24", "x", "10.1.0.77", 1)]
    [InlineData("10.1.0.10-20", "x", "10.1.0.15", 1)]
    [InlineData("dmz-*", "DMZ-web01", "10.2.0.1", 1)]
    [InlineData("10.1.0.0/24, dmz-*", "srv2", "10.1.1.5", 0)]
    public void ScopeFitRanksExactOverRangeAndPattern(string scope, string name, string ip, int fit) =>
        Assert.Equal(fit, CredentialVault.ScopeFit(scope, [name], [ip]));

    /// <summary>
    /// Parts may be separated by commas or semicolons. A prefix length above 32 is rejected with or
    /// without trailing characters.
    /// </summary>
    [Theory]
    [InlineData("srv-wg01, 10.5.0.0/24; 10.1.0.10-20, sw-core-*", true)]
    [InlineData("10.5.0.0/33x", false)]
    [InlineData("10.5.0.0/33", false)]
    public void ValidateScopeRejectsMalformedParts(string scope, bool ok) =>
        Assert.Equal(ok, CredentialVault.ValidateScope(scope) is null);

    [Fact]
    public void LookupRulesGroupByKindAndReplaceTheSameLogin()
    {
        // Upsert returns the key it used. A second ssh login with another password gets a key of
        // the form ssh~suffix, while the same user and password with a target reuses the first
        // key.
        var k1 = CredentialVault.Upsert(E("ssh", "admin", "pw-1"));
        var k2 = CredentialVault.Upsert(E("ssh", "admin", "pw-2"));          // other password: own entry
        var k3 = CredentialVault.Upsert(E("ssh", "admin", "pw-1", "10.9.9.9")); // same user, scope, password
        Assert.Equal(("ssh", k1), (CredentialVault.BaseKey(k2), k3));
        Assert.StartsWith("ssh~", k2);
        // For vm, the same key, area and target replaces the password and a different target adds
        // an entry, so OfKind returns neu and x.
        CredentialVault.Upsert(E("vm", "ro", "alt", "vc1"));
        CredentialVault.Upsert(E("vm", "ro", "neu", "vc1"));                 // same key, area, target: replaced
        CredentialVault.Upsert(E("vm", "ro", "x", "vc2"));                   // other target: own entry
        Assert.Equal(2, CredentialVault.OfKind("ssh").Count);
        Assert.Equal(new[] { "neu", "x" }, CredentialVault.OfKind("vm").Select(e => e.Password).Order());
        // KindOf keeps the part before the first colon or tilde.
        Assert.Equal(new[] { "ssh", "unifi", "linuxkey", "printix-ws" },
            new[] { k2, "unifi:https://u", "linuxkey~beef01", "printix-ws:t1" }.Select(CredentialVault.KindOf));

        // A profile's entry is found for that profile only and stays out of the list.
        CredentialVault.PutFor(E("profilekey", "k", "AAAA"), "kunde");
        Assert.NotNull(CredentialVault.GetFor("profilekey", "kunde"));
        Assert.Null(CredentialVault.GetFor("profilekey", Profiles.StandardId));
        Assert.DoesNotContain(CredentialVault.Entries, e => e.Key == "profilekey");
    }

    [Fact]
    public async Task ProfileKeyFromTheVaultUnlocksAndEncryptsTheProfileFiles()
    {
        var p = Profiles.Create("Kunde " + Guid.NewGuid().ToString("N")[..6]);
        Profiles.Activate(p);
        // profile.key as ProfileGate writes it, without the DPAPI part (DPAPI is Windows only).
        byte[] dek = ValsaNexEnc.NewKey();
        // The key file holds only a check value for the data key. The key itself is stored in the
        // vault as profilekey, bound to this profile's id.
        File.WriteAllText(ProfileGate.KeyFileOf(p), new JsonObject { ["v"] = 1, ["profile"] = p.Id, ["check"] = ValsaNexEnc.KeyCheck(dek) }.ToJsonString());
        CredentialVault.PutFor(new VaultEntry { Key = "profilekey", Target = p.Name, Password = Convert.ToBase64String(dek) }, p.Id);
        CredentialVault.Lock("Test");
        // Wipe drops the in-memory profile key, so the next unlock has to come from the vault.
        ProfileGate.Wipe();

        Assert.False(await CredentialVault.UnlockWithPasswordAsync("falsch-falsch-1A"));
        // While the vault is locked, UnlockFromVault returns a non-null result and the profile
        // stays locked. Once the vault is open, it returns null.
        Assert.NotNull(ProfileGate.UnlockFromVault());
        Assert.False(ProfileGate.IsUnlocked);

        Assert.True(await CredentialVault.UnlockWithPasswordAsync(Master));
        Assert.Null(ProfileGate.UnlockFromVault());
        string f = Path.Combine(ProfileGate.ProfileDir, "Settings.json");
        // WriteOwn encrypts with the profile key and ReadOwn decrypts, so the plain text appears
        // only in what ReadOwn returns.
        ProfileGate.WriteOwn(f, Encoding.UTF8.GetBytes("{\"geheim\":1}"));
        Assert.True(ValsaNexEnc.IsEncrypted(f));
        Assert.DoesNotContain("geheim", File.ReadAllText(f));
        Assert.Equal("{\"geheim\":1}", Encoding.UTF8.GetString(ProfileGate.ReadOwn(f)));
        // Clears the profile key and the active profile so that later tests start without either.
        ProfileGate.Wipe();
        Profiles.Activate(null);
    }
}
