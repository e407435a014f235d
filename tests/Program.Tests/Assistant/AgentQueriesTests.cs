using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ALNOLIA.HealthAgent;
using ALNOLIA.HealthAgent.Bridge;
using ALNOLIA.HealthAgent.Protocol;
using ValsaNex.Features.Assistant;
using Xunit;

namespace Program.Tests.Assistant;

public sealed class AgentQueriesTests
{
    const string Agent = "3f2a1b4c-5d6e-4f70-8a9b-0c1d2e3f4a5b";
    static readonly RSA ApprovalKey = RSA.Create(3072), AgentKey = RSA.Create(3072);

    static X509Certificate2 Cert()
    {
        using var rsa = RSA.Create(2048);
        return new CertificateRequest("CN=t", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    [Theory]
    [InlineData("propose_agent_query", """{"query":"ad_user_logons","name":"mmuster","loginTarget":"dc01.firma.local","credentialReference":"ad-svc","hours":24}""", true)]
    [InlineData("propose_agent_job", """{"interpreter":"powershell","script":"Get-Service","credentialReference":"ad-svc","loginTarget":"dc01.firma.local"}""", false)]
    public async Task Proposed_job_is_accepted_signed_and_sealed_by_the_bridge(string tool, string input, bool output)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = new BridgeSettings { StateDirectory = dir, VettedScriptHashes = AgentQueries.Hashes(),
            Targets = [new(Agent, "PC1", Codes.Sha256(Cert()), AgentKey.ExportSubjectPublicKeyInfoPem(), ["powershell"], ["ad-svc"], ["dc01.firma.local"])] };
        await using var bridge = new AgentBridge(settings, RSA.Create(ApprovalKey.ExportParameters(true)), Cert());

        var job = AgentExecution.BuildJob(tool, JsonNode.Parse(input)!.AsObject(), Agent, null);
        var stored = await bridge.ProposeAsync(job, "c1", "op", _ => Task.FromResult(true), _ => new SecretValue("svc", "pw", null), default);

        var signed = Approval.Verify(stored!.Envelope, ApprovalKey);
        Assert.Equal((job.JobId, output), (signed.JobId, signed.ReturnOutput));
        Assert.NotNull(stored.Envelope.Secret);
        if (output) Assert.Equal(["dc01.firma.local", "mmuster", "24"], signed.Arguments);
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("ad_user", """{"name":"a"}""", "dc01")]                          // name too short
    [InlineData("ad_user", """{"name":"mmuster"}""", "dc01;rm")]                 // bad server
    [InlineData("ad_user_logons", """{"name":"mmuster","hours":721}""", "dc01")] // out of range
    [InlineData("entra_user", """{"name":"mmuster"}""", "")]                     // no tenant
    public void Bad_input_is_refused(string key, string input, string server) =>
        Assert.Throws<InvalidOperationException>(() => AgentQueries.Arguments(AgentQueries.Find(key)!, JsonNode.Parse(input)!.AsObject(), server));
}
