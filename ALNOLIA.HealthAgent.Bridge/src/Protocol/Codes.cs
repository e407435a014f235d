using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ALNOLIA.HealthAgent.Protocol;

/// <summary>Fingerabdrücke und Schlüssel, wie sie beim Koppeln ausgetauscht und in den Einstellungen festgehalten werden.</summary>
public static class Codes
{
    /// <summary>SHA-256 des Zertifikats (DER), 64 Hex-Zeichen.</summary>
    public static string Sha256(X509Certificate2 certificate) => certificate.GetCertHashString(HashAlgorithmName.SHA256);

    public static void ValidateSha256(string value, string label)
    {
        if (value is not { Length: 64 } || !value.All(char.IsAsciiHexDigit)) throw new InvalidDataException($"{label}: 64 Hex-Zeichen erwartet.");
    }

    public static void ValidatePublicKey(string pem, string label)
    {
        using var rsa = RSA.Create();
        // A PEM that does not parse is refused with the same message as a short key.
        var bits = 0;
        try { rsa.ImportFromPem(pem); bits = rsa.KeySize; }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException) { }
        if (bits < 3072) throw new InvalidDataException($"{label}: mindestens RSA 3072 Bit erforderlich.");
    }
}
