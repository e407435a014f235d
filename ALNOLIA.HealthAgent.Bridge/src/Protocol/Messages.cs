using System.Text.Json;

namespace ALNOLIA.HealthAgent.Protocol;

/// <summary>Ein Auftrag an genau einen Health Agent; signiert wird seine kanonische JSON-Form (<see cref="Approval.Snapshot"/>).</summary>
public sealed record Job(Guid JobId, string AgentId, DateTimeOffset ExpiresAt, string Interpreter, int TimeoutSeconds,
    string Script, string[] Arguments, CredentialReference? Credential, bool ReturnOutput);

/// <summary>Verweis auf einen Zugang im Tresor der App; das Geheimnis selbst reist nur versiegelt (<see cref="SealedSecret"/>).</summary>
public sealed record CredentialReference(string Reference, string LoginTarget, string Kind);

/// <summary>Der aufgelöste Zugang, wie er versiegelt an den Agenten geht.</summary>
public sealed record SecretValue(string? User, string? Password, string? PrivateKey);

/// <summary>Zugang, verschlüsselt für den Verschlüsselungsschlüssel des Agenten und an den Auftrag gebunden (Base64).</summary>
public sealed record SealedSecret(string Key, string Nonce, string Ciphertext, string Tag);

/// <summary>Der freigegebene Auftrag: Nutzlast, RSA-PSS-Signatur (Base64) und gegebenenfalls der versiegelte Zugang.</summary>
public sealed record SignedJob(string Payload, string Signature, SealedSecret? Secret);

/// <summary>Ergebnis eines Auftrags, vom Agenten gemeldet; <see cref="ApprovalSha256"/> ist der Hash der signierten Nutzlast.</summary>
public sealed record JobResult(Guid JobId, string AgentId, string ApprovalSha256, string Status, int? ExitCode,
    string Stdout, string Stderr, bool OutputTruncated, string? Error);

public static class Wire
{
    /// <summary>Die eine JSON-Einstellung der Leitung: camelCase, so wie App und Agent die Felder lesen.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static readonly string[] ResultStatus = ["succeeded", "failed", "timed_out", "rejected"];
}
