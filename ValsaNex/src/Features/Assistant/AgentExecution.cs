using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using ALNOLIA.HealthAgent.Bridge;
using ALNOLIA.HealthAgent.Protocol;
using ValsaNex.Ai;
using ValsaNex.Core;
using ValsaNex.Features.Entra;

namespace ValsaNex.Features.Assistant;

/// <summary>Die Health-Agent-Werkzeuge des Assistenten und ihr Weg über die Bridge: ein Vorschlag wird erst
/// nach der Einzelfreigabe des Bedieners signiert und vom Gerät abgeholt.</summary>
public static class AgentExecution
{
    /// <summary>Name des Freigabeschlüssels im Schlüsselspeicher des Windows-Benutzers.</summary>
    public const string KeyName = "ALNOLIA Health Agent Freigabe";

    public static AgentBridge? Bridge { get; private set; }
    /// <summary>Ausführung steht nur bei laufender Bridge mit mindestens einem gekoppelten Gerät zur Verfügung.</summary>
    public static bool Enabled => Bridge is { Running: true, Targets.Length: > 0 };

    static string Dir => Path.Combine(ProfileGate.ProfileDir, "HealthAgent");
    static string SettingsFile => Path.Combine(Dir, "bridge.json");
    static string CertFile => Path.Combine(Dir, "bridge.pfx");

    public static BridgeSettings LoadSettings() => File.Exists(SettingsFile)
        ? JsonSerializer.Deserialize<BridgeSettings>(ProfileGate.ReadOwn(SettingsFile), Wire.Json)!
        : new BridgeSettings { StateDirectory = Path.Combine(Dir, "Auftraege"), Targets = [] };

    public static void SaveSettings(BridgeSettings s)
    {
        s.Validate();
        ProfileGate.WriteOwn(SettingsFile, JsonSerializer.SerializeToUtf8Bytes(s, Wire.Json));
    }

    /// <summary>Das Serverzertifikat der Bridge; einmal erzeugt, damit der Fingerabdruck, den die Geräte
    /// festhalten, gleich bleibt.</summary>
    public static X509Certificate2 ServerCertificate()
    {
        if (!File.Exists(CertFile))
        {
            using var rsa = RSA.Create(3072);
            var req = new CertificateRequest("CN=ALNOLIA Health Agent Bridge", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            ProfileGate.WriteOwn(CertFile, cert.Export(X509ContentType.Pfx));
        }
        // Loaded from the PFX bytes so that SChannel can use the private key for TLS.
        return X509CertificateLoader.LoadPkcs12(ProfileGate.ReadOwn(CertFile), null);
    }

    public static async Task StartAsync(nint owner)
    {
        if (Bridge != null) return;
        // The app's vetted queries are the only credential jobs that may return output.
        var bridge = new AgentBridge(LoadSettings() with { VettedScriptHashes = AgentQueries.Hashes() },
            ApprovalKeyStore.Open(KeyName, owner), ServerCertificate(), m => Log.Write(m));
        try { await bridge.StartAsync(); }
        catch { await bridge.DisposeAsync(); throw; }
        Bridge = bridge;
    }

    public static async Task StopAsync()
    {
        // Bridge stays set until the old one has stopped, so no second start races its bridge.lock.
        if (Bridge is { } b) await b.DisposeAsync();
        Bridge = null;
    }

    public static readonly IReadOnlyList<AiToolDef> Tools =
    [
        new() { Name = "list_agents", Title = Lang.T("Health Agents lesen"),
            Description = Lang.T("Gekoppelte Geräte mit ALNOLIA Health Agent: ID, Name, Interpreter, freigegebene Zugänge (Tresor-Referenzen) und Anmeldeziele, zuletzt gesehen, Betriebssystem."),
            Schema = AiTools.Obj() },
        new() { Name = "propose_agent_job", Title = Lang.T("Auftrag vorschlagen"),
            Description = Lang.T("Schlägt ein Skript zur Ausführung auf einem Health Agent vor. Es läuft nur nach der Einzelfreigabe durch den Menschen; mit Zugang kommt keine Ausgabe zurück, nur der Status."),
            Schema = AiTools.Obj(("agentId", "string", "ID aus list_agents", true), ("interpreter", "string", "powershell | bash", true),
                         ("script", "string", "vollständiges Skript, ohne Geheimnisse", true), ("timeoutSeconds", "integer", "1–900 (Standard 300)", false),
                         ("credentialReference", "string", "optional: freigegebene Tresor-Referenz", false), ("credentialKind", "string", "password (Standard) | sshKey", false),
                         ("loginTarget", "string", "Anmeldeziel des Zugangs", false)) },
        new() { Name = "propose_agent_query", Title = Lang.T("Geprüfte Abfrage vorschlagen"),
            Description = Lang.T("Schlägt eine geprüfte, nur lesende Abfrage der App zur Freigabe vor; nur diese liefern auch mit Zugang ein Ergebnis. Abfragen: ") +
                string.Join(" ", AgentQueries.All.Select(q => $"{q.Key} – {q.Description}")),
            Schema = AiTools.Obj(("agentId", "string", "ID aus list_agents", true), ("query", "string", string.Join(" | ", AgentQueries.All.Select(q => q.Key)), true),
                         ("name", "string", "Benutzer bzw. Gerät", true), ("loginTarget", "string", "AD: DC bzw. Domänenname", false),
                         ("credentialReference", "string", "AD: optional freigegebene Tresor-Referenz (leer = Konto des Dienstes)", false),
                         ("hours", "integer", "ad_user_logons: 1–720 (Standard 72)", false), ("days", "integer", "entra_*: 1–30 (Standard 14)", false)) },
        new() { Name = "get_agent_result", Title = Lang.T("Ergebnis lesen"),
            Description = Lang.T("Status bzw. Ergebnis eines freigegebenen Auftrags; wartet bis waitSeconds auf das Ergebnis."),
            Schema = AiTools.Obj(("jobId", "string", "Auftrags-ID", true), ("waitSeconds", "integer", "0–120 (Standard 30)", false)) },
    ];

    public static bool IsAgentTool(string? name) => Tools.Any(t => t.Name == name);

    /// <summary>Anzeigename eines Geräts; unbekannte IDs bleiben stehen.</summary>
    public static string NameOf(string? agentId) =>
        Bridge?.Targets.FirstOrDefault(t => t.Id.Equals(agentId, StringComparison.OrdinalIgnoreCase))?.Name ?? agentId ?? "";

    /// <summary>Baut den Auftrag eines Vorschlags (Skript bzw. geprüfte Abfrage) für ein Gerät.</summary>
    public static Job BuildJob(string tool, JsonObject a, string agentId, string? tenant)
    {
        string S(string k) => a[k]?.ToString().Trim() ?? "";
        // The bridge accepts at most one hour until expiry; half an hour leaves time for the approval.
        var expires = DateTimeOffset.UtcNow.AddMinutes(30);
        if (tool == "propose_agent_query")
        {
            var q = AgentQueries.Find(S("query")) ?? throw new InvalidDataException(Lang.F("Unbekannte Abfrage „{0}“.", S("query")));
            bool ad = q.Kind == "ad";
            var login = ad ? S("loginTarget") : AgentQueries.GraphTarget;
            var reference = ad ? S("credentialReference") : AgentQueries.EntraReference;
            return new Job(Guid.NewGuid(), agentId, expires, "powershell", q.TimeoutSeconds, q.Script, AgentQueries.Arguments(q, a, login, tenant),
                reference.Length > 0 ? new CredentialReference(reference, login, "password") : null, ReturnOutput: true);
        }
        var cred = S("credentialReference");
        return new Job(Guid.NewGuid(), agentId, expires, S("interpreter"), a["timeoutSeconds"] is JsonValue v && v.TryGetValue<int>(out var t) ? t : 300,
            S("script"), [], cred.Length > 0 ? new CredentialReference(cred, S("loginTarget"), S("credentialKind") == "sshKey" ? "sshKey" : "password") : null,
            // Jobs with a credential return no output (the bridge allows it only for vetted queries).
            ReturnOutput: cred.Length == 0);
    }

    /// <summary>Führt ein Health-Agent-Werkzeug aus und liefert das Ergebnis als JSON für den Anbieter.</summary>
    public static async Task<string> RunAsync(string name, JsonObject? a, string conversation, CancellationToken ct)
    {
        a ??= new JsonObject();
        var b = Bridge;
        try
        {
            if (b is not { Running: true }) throw new InvalidOperationException(Lang.T("Die Health-Agent-Bridge läuft nicht (KI-Assistent → „Health Agent …“)."));
            if (name == "list_agents")
                return Json(new JsonObject { ["agents"] = new JsonArray(b.Targets.Select(t => (JsonNode)new JsonObject
                {
                    ["id"] = t.Id, ["name"] = t.Name, ["interpreters"] = new JsonArray(t.Interpreters.Select(x => (JsonNode)x).ToArray()),
                    ["credentialReferences"] = new JsonArray(t.CredentialReferences.Select(x => (JsonNode)x).ToArray()),
                    ["loginTargets"] = new JsonArray(t.LoginTargets.Select(x => (JsonNode)x).ToArray()),
                    ["lastSeen"] = b.LastSeen(t.Id)?.ToString("o"), ["os"] = b.LastOs(t.Id),
                }).ToArray()) });
            if (name == "get_agent_result")
                return Json(JsonSerializer.SerializeToNode(await b.WaitAsync(Guid.Parse(a["jobId"]?.ToString() ?? ""), conversation,
                    TimeSpan.FromSeconds(Math.Clamp(a["waitSeconds"]?.GetValue<int>() ?? 30, 0, 120)), ct), Wire.Json));
            var target = b.Targets.FirstOrDefault(t => t.Id.Equals(a["agentId"]?.ToString(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException(Lang.T("Unbekannter Health Agent."));
            // Graph queries run only against the tenant of this profile's Entra app, with a token of that app.
            var app = name == "propose_agent_query" ? await AppState.TryCall("entraAppGet") : null;
            var job = BuildJob(name, a, target.Id, J.S(app, "tenantId"));
            var token = job.Credential?.Reference == AgentQueries.EntraReference
                ? (await EntraAuth.SignInAsync(IntPtr.Zero, J.S(app, "tenantId"), J.S(app, "appId"), EntraAuth.DefaultScope, false, null, null, ct)).Token : null;
            var stored = await b.ProposeAsync(job, conversation, Environment.UserName, p => Task.FromResult(HealthAgentWindow.Approve(p)),
                r => token != null ? new SecretValue(null, token, null) : Resolve(r), ct);
            if (stored == null) return Json(new JsonObject { ["status"] = "denied", ["jobId"] = job.JobId.ToString() });
            // A short wait catches quick jobs; longer ones are read later with get_agent_result.
            return Json(JsonSerializer.SerializeToNode(await b.WaitAsync(job.JobId, conversation, TimeSpan.FromSeconds(20), ct), Wire.Json));
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or UnauthorizedAccessException or CryptographicException)
        {
            return Json(new JsonObject { ["error"] = ex.Message });
        }
    }

    /// <summary>Zugang aus dem Tresor; geht nur versiegelt für das Gerät hinaus.</summary>
    static SecretValue Resolve(CredentialReference r)
    {
        var e = CredentialVault.Get(r.Reference) ?? throw new InvalidDataException(Lang.F("Zugang „{0}“ fehlt im Tresor.", r.Reference));
        return r.Kind == "sshKey" ? new SecretValue(e.User, null, e.Password) : new SecretValue(e.User, e.Password, null);
    }

    static string Json(JsonNode? n) => AiTools.Finish(n!);
}
