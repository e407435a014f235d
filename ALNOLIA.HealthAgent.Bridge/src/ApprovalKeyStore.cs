/*
 * Manages named RSA signing keys in the Windows software key storage provider, looked up by a
 * caller-chosen name. Create makes a non-exportable 3072-bit key once per name and returns only
 * the public half as PEM. Open later returns an RSA object over the stored key for signing,
 * optionally tied to a window so any password prompt has an owner. PublicPem and
 * IsPasswordProtected reopen the key by name, so the key must already exist, while Delete does
 * nothing when it is missing.
 */
using System.Security.Cryptography;

namespace ALNOLIA.HealthAgent.Bridge;

/// <summary>Nach dem Windows-Benutzer gemeinsam verwendeter Schlüssel für alle Freigaben. Software-Key-Storage reicht:
/// der Schutz beschränkt sich ohnehin auf den Windows-Benutzer, durch den auch die Schaltfläche gedrückt wird.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ApprovalKeyStore
{
    private static readonly CngProvider Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    public static bool Exists(string name)
    {
        return CngKey.Exists(name, Provider);
    }

    /// <summary>Erzeugt den Schlüssel und liefert den öffentlichen Schlüssel im PEM-Format.</summary>
    public static string Create(string name, bool passwordProtected, nint ownerWindow)
    {
        // Names are unique per provider, so an existing key is never overwritten and replacing one
        // needs Delete first.
        if (Exists(name)) throw new InvalidOperationException("Ein Freigabeschlüssel mit diesem Namen besteht bereits.");
        var parameters = new CngKeyCreationParameters
        {
            Provider = Provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = CngKeyCreationOptions.None,
            ParentWindowHandle = ownerWindow
        };
        // Key size in bits, handed to CNG as the raw bytes of the int.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
        if (passwordProtected)
        {
            // ForceHighProtection makes CNG ask for a password whenever the key is used, and
            // IsPasswordProtected reads back exactly this flag.
            parameters.UIPolicy = new CngUIPolicy(
                CngUIProtectionLevels.ProtectKey | CngUIProtectionLevels.ForceHighProtection,
                "ALNOLIA Health Agent – Freigabeschlüssel",
                "Wird bei jeder Freigabe eines Health-Agent-Auftrags verwendet.",
                "Health-Agent-Auftrag freigeben",
                "Kennwort für Freigaben festlegen");
        }

        using var key = CngKey.Create(CngAlgorithm.Rsa, name, parameters);
        using var rsa = new RSACng(key);
        return rsa.ExportSubjectPublicKeyInfoPem();
    }

    public static RSA Open(string name, nint ownerWindow)
    {
        var key = CngKey.Open(name, Provider);
        if (ownerWindow != IntPtr.Zero)
        {
            // Sets the parent window for CNG prompts as a pointer-sized value: 8 bytes in a 64-bit
            // process, 4 otherwise.
            key.SetProperty(new CngProperty("HWND Handle",
                IntPtr.Size == 8 ? BitConverter.GetBytes(ownerWindow.ToInt64()) : BitConverter.GetBytes(ownerWindow.ToInt32()),
                CngPropertyOptions.None));
        }
        return new RSACng(key);
    }

    public static string PublicPem(string name)
    {
        using var key = CngKey.Open(name, Provider);
        using var rsa = new RSACng(key);
        return rsa.ExportSubjectPublicKeyInfoPem();
    }

    public static bool IsPasswordProtected(string name)
    {
        using var key = CngKey.Open(name, Provider);
        return (key.UIPolicy.ProtectionLevel & CngUIProtectionLevels.ForceHighProtection) != 0;
    }

    public static void Delete(string name)
    {
        if (!Exists(name)) return;
        using var key = CngKey.Open(name, Provider);
        key.Delete();
    }
}
