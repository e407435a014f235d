using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ALNOLIA.HealthAgent.Protocol;

/// <summary>Versiegelt einen Zugang: AES-256-GCM mit frischem Schlüssel, dieser RSA-OAEP-SHA-256-verschlüsselt für den Agenten.</summary>
public static class SecretBox
{
    public static SealedSecret Encrypt(SecretValue secret, RSA recipient, string payload)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = JsonSerializer.SerializeToUtf8Bytes(secret, Wire.Json);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        // The payload is the associated data, so the sealed secret opens only together with this job.
        using (var aes = new AesGcm(key, tag.Length)) aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(payload));
        CryptographicOperations.ZeroMemory(plain);
        var wrapped = recipient.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        CryptographicOperations.ZeroMemory(key);
        return new SealedSecret(Convert.ToBase64String(wrapped), Convert.ToBase64String(nonce), Convert.ToBase64String(cipher), Convert.ToBase64String(tag));
    }
}
