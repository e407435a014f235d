using System.Security.Cryptography;
using System.Text;

namespace ValsaNex.Crypto;

/// <summary>
/// Dateiverschlüsselung der Profildaten: AES-256-GCM unter dem Datenschlüssel (DEK) des Profils.
/// Aufbau: Kennung „VNXENC1“, Nonce (12), Tag (16), Chiffrat. Dateien ohne Kennung sind Klartext.
/// </summary>
public static class ValsaNexEnc
{
    private static readonly byte[] Magic = "VNXENC1"u8.ToArray();
    private const int NonceLen = 12, TagLen = 16;

    /// <summary>Neuer zufälliger 256-Bit-Schlüssel.</summary>
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>Prüfwert eines Schlüssels (verrät den Schlüssel nicht).</summary>
    public static string KeyCheck(byte[] key) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, "ValsaNex.KeyCheck"u8)[..12]);

    /// <summary>Beginnt die Datei mit der Kennung?</summary>
    public static bool IsEncrypted(string path)
    {
        using var fs = File.OpenRead(path);
        var head = new byte[Magic.Length];
        return fs.ReadAtLeast(head, head.Length, false) == head.Length && head.AsSpan().SequenceEqual(Magic);
    }

    private static byte[] Encrypt(byte[] key, byte[] plain)
    {
        var res = new byte[Magic.Length + NonceLen + TagLen + plain.Length];
        Magic.CopyTo(res, 0);
        var nonce = res.AsSpan(Magic.Length, NonceLen);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, TagLen);
        // The marker is bound in as associated data, so it cannot be changed unnoticed either.
        gcm.Encrypt(nonce, plain, res.AsSpan(Magic.Length + NonceLen + TagLen), res.AsSpan(Magic.Length + NonceLen, TagLen), Magic);
        return res;
    }

    /// <summary>Falscher Schlüssel oder veränderte Datei: CryptographicException.</summary>
    private static byte[] Decrypt(byte[] key, byte[] data)
    {
        int body = Magic.Length + NonceLen + TagLen;
        if (data.Length < body) throw new CryptographicException(ValsaNex.Core.Lang.T("Die verschlüsselte Datei ist unvollständig."));
        var plain = new byte[data.Length - body];
        using var gcm = new AesGcm(key, TagLen);
        gcm.Decrypt(data.AsSpan(Magic.Length, NonceLen), data.AsSpan(body), data.AsSpan(Magic.Length + NonceLen, TagLen), plain, Magic);
        return plain;
    }

    /// <summary>Liest eine Datei: Klartext unverändert, verschlüsselt mit dem Schlüssel (null = gesperrt).</summary>
    public static byte[] ReadAllBytes(byte[]? key, string path)
    {
        byte[] data = File.ReadAllBytes(path);
        if (!data.AsSpan().StartsWith(Magic)) return data;
        if (key is null) throw new ValsaNexLockedException(path);
        return Decrypt(key, data);
    }

    public static string[] ReadAllLines(byte[]? key, string path) =>
        Encoding.UTF8.GetString(ReadAllBytes(key, path)).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd('\r')).ToArray();

    /// <summary>Schreibt verschlüsselt (Schlüssel gesetzt) oder als Klartext (null).</summary>
    public static void WriteAllBytes(byte[]? key, string path, byte[] data) =>
        File.WriteAllBytes(path, key is null ? data : Encrypt(key, data));

    /// <summary>
    /// Verschlüsselt eine Klartext-Datei an Ort und Stelle (über eine .tmp-Datei). False = schon
    /// verschlüsselt. keepTime: Änderungszeit behalten (Protokolle werden nach Alter aufgeräumt).
    /// </summary>
    public static bool EncryptFileInPlace(byte[] key, string path, bool keepTime)
    {
        if (IsEncrypted(path)) return false;
        var time = File.GetLastWriteTimeUtc(path);
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, Encrypt(key, File.ReadAllBytes(path)));
        File.Move(tmp, path, overwrite: true);
        if (keepTime) File.SetLastWriteTimeUtc(path, time);
        return true;
    }
}

/// <summary>Verschlüsselte Datei, aber das Profil ist gesperrt.</summary>
public sealed class ValsaNexLockedException(string path)
    : IOException(ValsaNex.Core.Lang.F("Das Profil ist gesperrt – „{0}“ ist verschlüsselt.", Path.GetFileName(path)));
