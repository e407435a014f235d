/*
 * Holds the bridge configuration and the records that carry a job through approval and storage.
 * BridgeSettings bundles the port, journal folder, retention period and agent targets. Validate
 * throws InvalidDataException on the first out-of-range value or malformed or duplicate target.
 */
using ALNOLIA.HealthAgent.Protocol;

namespace ALNOLIA.HealthAgent.Bridge;

public sealed record AgentTarget(
    string Id,
    string Name,
    string ClientCertificateSha256,
    string EncryptionPublicKeyPem,
    string[] Interpreters,
    string[] CredentialReferences,
    string[] LoginTargets)
{
}

public sealed record BridgeSettings
{
    public int Port { get; init; } = 7443;
    public required string StateDirectory { get; init; }
    public required AgentTarget[] Targets { get; init; }
    public int RetentionDays { get; init; } = 180;
    public bool LoopbackOnly { get; init; } = true;
    public string[] VettedScriptHashes { get; init; } = Array.Empty<string>();

    public void Validate()
    {
        // Accepted ranges are port 1024–65535 and retention 1–3650 days, and a relative
        // StateDirectory such as "state" fails.
        if (Port is < 1024 or > 65535 || !Path.IsPathFullyQualified(StateDirectory) || RetentionDays is < 1 or > 3650)
        {
            throw new InvalidDataException("Ungültige Bridge-Einstellungen (Port, Journalordner oder Aufbewahrung).");
        }
        // Compares the count of distinct values with the array length, ignoring case: two Ids that
        // differ only in letter case give 1 distinct value out of 2 and are rejected.
        if (Targets.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Targets.Length ||
            Targets.Select(x => x.ClientCertificateSha256).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Targets.Length)
        {
            throw new InvalidDataException("Agent-IDs und Zertifikats-Fingerabdrücke müssen eindeutig sein.");
        }

        foreach (var target in Targets)
        {
            // Id must be a hyphenated GUID. The interpreter match is case-sensitive, so "Bash"
            // fails. Empty credential and login lists are allowed, but null ones are not.
            if (!Guid.TryParseExact(target.Id, "D", out _)
                || string.IsNullOrWhiteSpace(target.Name)
                || target.Interpreters is not { Length: > 0 }
                || target.Interpreters.Any(i => i is not ("powershell" or "bash"))
                || target.CredentialReferences is null
                || target.LoginTargets is null)
            {
                throw new InvalidDataException("Ungültiger Agent-Eintrag: " + target.Name);
            }
            Codes.ValidateSha256(target.ClientCertificateSha256, "Gerätezertifikat " + target.Name);
            Codes.ValidatePublicKey(target.EncryptionPublicKeyPem, "Verschlüsselungsschlüssel " + target.Name);
        }
    }
}

public sealed record ApprovalPreview(string Payload, Job Job, string Sha256, string AgentName, string CertificateSha256, string EncryptionKeySha256);
public sealed record StoredJob(SignedJob Envelope, string Conversation, string ApprovedBy, DateTimeOffset ApprovedAt);
