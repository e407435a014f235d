using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ALNOLIA.HealthAgent.Protocol;

namespace ALNOLIA.HealthAgent;

/// <summary>Freigabe eines Auftrags: kanonische Nutzlast, ihr Hash, Signatur mit dem Freigabeschlüssel und deren Prüfung.</summary>
public static class Approval
{
    /// <summary>Die kanonische Nutzlast: genau diese Zeichenkette wird gezeigt, gehasht, signiert und vom Agenten gelesen.</summary>
    public static string Snapshot(Job job) => JsonSerializer.Serialize(job, Wire.Json);

    /// <summary>SHA-256 der UTF-8-Bytes, 64 Hex-Zeichen (Großbuchstaben).</summary>
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static SignedJob Sign(string payload, RSA key, SealedSecret? secret) =>
        new(payload, Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)), secret);

    /// <summary>Prüft die Signatur und liefert den Auftrag aus genau den signierten Bytes.</summary>
    public static Job Verify(SignedJob envelope, RSA key)
    {
        if (string.IsNullOrEmpty(envelope?.Payload)) throw new InvalidDataException("Leerer Auftrag.");
        if (string.IsNullOrEmpty(envelope.Signature)) throw new InvalidDataException("Signatur fehlt");
        if (!key.VerifyData(Encoding.UTF8.GetBytes(envelope.Payload), Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("Signatur ungültig");
        return JsonSerializer.Deserialize<Job>(envelope.Payload, Wire.Json) ?? throw new InvalidDataException("Leerer Auftrag.");
    }
}
