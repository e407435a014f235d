using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ALNOLIA.HealthAgent;
using ALNOLIA.HealthAgent.Bridge;
using ALNOLIA.HealthAgent.Protocol;
using Xunit;

namespace Program.Tests.Bridge;

/// <summary>A real bridge on a loopback port; the agents are HttpClients presenting certificates made here.</summary>
public sealed class AgentBridgeTests : IAsyncLifetime
{
    const string A = "0b6f1c2e-8f4a-4a7e-9d1b-2f3c4d5e6f70", B = "9a8b7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d", Vetted = "echo vetted";
    static readonly RSAParameters ApprovalKey = RSA.Create(3072).ExportParameters(true);
    static readonly RSA AgentKey = RSA.Create(3072);
    static readonly X509Certificate2 CertA = Cert(), CertB = Cert();
    readonly string dir = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid());
    AgentBridge bridge = null!;

    static X509Certificate2 Cert()
    {
        using var rsa = RSA.Create(2048);
        return new CertificateRequest("CN=test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }
    static AgentTarget Target(string id, X509Certificate2 cert) => new(id, "Agent " + id[..4], Codes.Sha256(cert), AgentKey.ExportSubjectPublicKeyInfoPem(), ["bash"], ["vault:ad"], ["dc1.corp"]);
    BridgeSettings Settings() => new() { Port = FreePort(), StateDirectory = dir, Targets = [Target(A, CertA), Target(B, CertB)], VettedScriptHashes = [Approval.Hash(Vetted)] };
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    async Task Start() { bridge = new AgentBridge(Settings(), RSA.Create(ApprovalKey), Cert()); await bridge.StartAsync(); }
    public Task InitializeAsync() => Start();
    public async Task DisposeAsync() { await bridge.DisposeAsync(); Directory.Delete(dir, true); }

    HttpClient Agent(X509Certificate2 cert) => new(new SocketsHttpHandler { SslOptions = {
        LocalCertificateSelectionCallback = (_, _, _, _, _) => cert,
        RemoteCertificateValidationCallback = (_, c, _, _) => c is X509Certificate2 x && Codes.Sha256(x) == bridge.CertificateSha256 } })
        { BaseAddress = new($"https://127.0.0.1:{bridge.Port}/v1/agents/") };
    static async Task<int> Send(HttpClient client, HttpMethod method, string path, object? body = null)
    {
        try { return (int)(await client.SendAsync(new(method, path) { Content = body is null ? null : JsonContent.Create(body, options: Wire.Json) })).StatusCode; }
        catch (HttpRequestException) { return 401; } // the TLS session was refused
    }

    static Job NewJob(string script = "echo one", CredentialReference? credential = null, bool output = true) =>
        new(Guid.NewGuid(), A, DateTimeOffset.UtcNow.AddMinutes(10), "bash", 60, script, [], credential, output);
    Task<StoredJob?> Propose(Job job, bool confirm = true) =>
        bridge.ProposeAsync(job, "c1", "tester", _ => Task.FromResult(confirm), _ => new SecretValue("admin", "Geheim-123", null), default);
    static Guid IdOf(StoredJob stored) => Approval.Verify(stored.Envelope, RSA.Create(ApprovalKey)).JobId;
    static JobResult ResultOf(StoredJob stored, string stdout = "ok") =>
        new(IdOf(stored), A, Approval.Hash(stored.Envelope.Payload), "succeeded", 0, stdout, "", false, null);

    [Fact]
    public async Task Pinned_agent_reports_heartbeat_and_diagnostics_others_are_refused()
    {
        using var a = Agent(CertA);
        Assert.Equal(204, await Send(a, HttpMethod.Post, $"{A}/heartbeat", new { os = "Ubuntu" }));
        Assert.Equal(204, await Send(a, HttpMethod.Post, $"{A}/diagnostics", new { disk = 91 }));
        Assert.NotNull(bridge.LastSeen(A));
        Assert.Equal("Ubuntu", bridge.LastOs(A));
        Assert.Equal("{\"disk\":91}", bridge.Diagnostics(A)!.Value.Json);
        Assert.Equal(401, await Send(a, HttpMethod.Post, $"{B}/heartbeat"));
        using var stranger = Agent(Cert());
        Assert.Equal(401, await Send(stranger, HttpMethod.Post, $"{A}/heartbeat"));
        Assert.Null(bridge.LastSeen(B));
    }

    [Fact]
    public async Task Confirmed_job_is_signed_journaled_and_handed_out_with_the_credential_sealed()
    {
        var stored = await Propose(NewJob(Vetted, new("vault:ad", "dc1.corp", "password")));
        Assert.True(File.Exists(Path.Combine(dir, $"{IdOf(stored!)}.job.json")));
        using var a = Agent(CertA);
        var response = await a.PostAsync($"{A}/jobs/next", null);
        var text = await response.Content.ReadAsStringAsync();
        Assert.DoesNotContain("Geheim-123", text);
        var envelope = System.Text.Json.JsonSerializer.Deserialize<SignedJob>(text, Wire.Json)!;
        Assert.Equal(Vetted, Approval.Verify(envelope, RSA.Create(ApprovalKey)).Script);
        // Only the agent's key opens the secret, and only together with this payload.
        var s = envelope.Secret!;
        var plain = new byte[Convert.FromBase64String(s.Ciphertext).Length];
        new AesGcm(AgentKey.Decrypt(Convert.FromBase64String(s.Key), RSAEncryptionPadding.OaepSHA256), 16)
            .Decrypt(Convert.FromBase64String(s.Nonce), Convert.FromBase64String(s.Ciphertext), Convert.FromBase64String(s.Tag), plain, Encoding.UTF8.GetBytes(envelope.Payload));
        Assert.Contains("Geheim-123", Encoding.UTF8.GetString(plain));
        Assert.Null(await Propose(NewJob(), confirm: false));
        Assert.Single(bridge.Jobs("c1"));
        var job = NewJob();
        await Propose(job);
        await Assert.ThrowsAsync<InvalidDataException>(() => Propose(job));
    }

    [Theory]
    [InlineData("unknown agent"), InlineData("expired"), InlineData("interpreter"), InlineData("credential"), InlineData("output")]
    public async Task Job_breaking_a_rule_is_refused_before_confirmation(string rule)
    {
        var job = NewJob();
        job = rule switch
        {
            "unknown agent" => job with { AgentId = Guid.NewGuid().ToString() },
            "expired" => job with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) },
            "interpreter" => job with { Interpreter = "powershell" },
            "credential" => job with { Credential = new("vault:other", "dc1.corp", "password") },
            _ => job with { Credential = new("vault:ad", "dc1.corp", "password") }, // output of an unvetted script
        };
        await Assert.ThrowsAsync<InvalidDataException>(() => bridge.ProposeAsync(job, "c1", null, _ => throw new Exception("asked"), _ => null!, default));
    }

    [Fact]
    public async Task Result_is_stored_once_checked_and_reported_to_its_conversation()
    {
        var stored = (await Propose(NewJob()))!;
        var result = ResultOf(stored);
        using var a = Agent(CertA);
        using var b = Agent(CertB);
        var path = $"{A}/jobs/{result.JobId}/result";
        Assert.Equal(400, await Send(a, HttpMethod.Put, path, result with { ApprovalSha256 = Approval.Hash("x") }));
        Assert.Equal(400, await Send(a, HttpMethod.Put, path, result with { JobId = Guid.NewGuid() }));
        Assert.Equal(400, await Send(b, HttpMethod.Put, $"{B}/jobs/{result.JobId}/result", result with { AgentId = B }));
        Assert.Equal(204, await Send(a, HttpMethod.Put, path, result));
        Assert.Equal(204, await Send(a, HttpMethod.Put, path, result));
        Assert.Equal(409, await Send(a, HttpMethod.Put, path, result with { Stdout = "changed" }));
        Assert.Equal(result, bridge.Status(result.JobId, "c1"));
        Assert.Equal(result, await bridge.WaitAsync(result.JobId, "c1", TimeSpan.Zero, default));
        Assert.Contains("succeeded", bridge.Jobs("c1")[0].ToString());
        Assert.Throws<UnauthorizedAccessException>(() => bridge.Status(result.JobId, "c2"));

        var withCredential = (await Propose(NewJob("echo secret", new("vault:ad", "dc1.corp", "password"), output: false)))!;
        var blanked = ResultOf(withCredential, "secret output");
        Assert.Equal(204, await Send(a, HttpMethod.Put, $"{A}/jobs/{blanked.JobId}/result", blanked));
        Assert.Equal(blanked with { Stdout = "", OutputTruncated = true }, bridge.Status(blanked.JobId, "c1"));
    }

    [Fact]
    public async Task New_bridge_reloads_the_journal_and_quarantines_a_changed_or_unsigned_job_file()
    {
        var kept = (await Propose(NewJob()))!;
        var changed = (await Propose(NewJob("echo two")))!;
        var unsigned = (await Propose(NewJob("echo three")))!;
        var (keptId, changedId) = (IdOf(kept), IdOf(changed));
        await bridge.DisposeAsync();
        var file = Path.Combine(dir, $"{changedId:D}.job.json");
        File.WriteAllText(file, File.ReadAllText(file).Replace("echo two", "echo 666"));
        var unsignedFile = Path.Combine(dir, $"{IdOf(unsigned):D}.job.json");
        var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(unsignedFile))!;
        node["envelope"]!.AsObject().Remove("signature");
        File.WriteAllText(unsignedFile, node.ToJsonString());
        await Start();
        Assert.Contains(keptId.ToString(), bridge.Jobs("c1").Single().ToString());
        Assert.Throws<InvalidDataException>(() => bridge.Status(changedId, "c1"));
        Assert.True(File.Exists(Path.Combine(dir, "quarantaene", Path.GetFileName(file))));
        Assert.True(File.Exists(Path.Combine(dir, "quarantaene", Path.GetFileName(unsignedFile))));
    }

    [Theory]
    [InlineData("port"), InlineData("relative"), InlineData("duplicate id"), InlineData("duplicate fingerprint"),
     InlineData("id"), InlineData("interpreter"), InlineData("fingerprint"), InlineData("key")]
    public void Validate_refuses_bad_settings(string fault)
    {
        var s = Settings();
        var t = s.Targets[1];
        s = fault switch
        {
            "port" => s with { Port = 443 },
            "relative" => s with { StateDirectory = "state" },
            "duplicate id" => s with { Targets = [s.Targets[0], t with { Id = A.ToUpperInvariant() }] },
            "duplicate fingerprint" => s with { Targets = [s.Targets[0], t with { ClientCertificateSha256 = Codes.Sha256(CertA).ToLowerInvariant() }] },
            "id" => s with { Targets = [t with { Id = "agent-b" }] },
            "interpreter" => s with { Targets = [t with { Interpreters = ["cmd"] }] },
            "fingerprint" => s with { Targets = [t with { ClientCertificateSha256 = t.ClientCertificateSha256[1..] }] },
            _ => s with { Targets = [t with { EncryptionPublicKeyPem = RSA.Create(2048).ExportSubjectPublicKeyInfoPem() }] },
        };
        Assert.Throws<InvalidDataException>(s.Validate);
    }
}
