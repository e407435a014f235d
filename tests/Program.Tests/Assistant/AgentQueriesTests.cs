using System.Text.Json.Nodes;
using ALNOLIA.HealthAgent;
using ValsaNex.Features.Assistant;
using Xunit;

namespace Program.Tests.Assistant;

public sealed class AgentQueriesTests
{
    // The bridge hands back output of a job with a credential only for vetted scripts (AgentBridgeTests):
    // a vetted query is one of those, a free job with a credential asks for no output.
    [Theory]
    [InlineData("propose_agent_query", """{"query":"ad_user_logons","name":"mmuster","loginTarget":"dc01.firma.local","credentialReference":"ad-svc","hours":24}""", true)]
    [InlineData("propose_agent_job", """{"interpreter":"powershell","script":"Get-Service","credentialReference":"ad-svc","loginTarget":"dc01.firma.local"}""", false)]
    public void Job_with_a_credential_returns_output_only_as_a_vetted_query(string tool, string input, bool output)
    {
        var job = AgentExecution.BuildJob(tool, JsonNode.Parse(input)!.AsObject(), "3f2a1b4c-5d6e-4f70-8a9b-0c1d2e3f4a5b", null);
        Assert.NotNull(job.Credential);
        Assert.Equal((output, output), (job.ReturnOutput, AgentQueries.Hashes().Contains(Approval.Hash(job.Script))));
        if (output) Assert.Equal(["dc01.firma.local", "mmuster", "24"], job.Arguments);
    }

    [Theory]
    [InlineData("ad_user", """{"name":"a"}""", "dc01")]                          // name too short
    [InlineData("ad_user", """{"name":"mmuster"}""", "dc01;rm")]                 // bad server
    [InlineData("ad_user_logons", """{"name":"mmuster","hours":721}""", "dc01")] // out of range
    [InlineData("entra_user", """{"name":"mmuster"}""", "")]                     // no tenant
    public void Bad_input_is_refused(string key, string input, string server) =>
        Assert.Throws<InvalidOperationException>(() => AgentQueries.Arguments(AgentQueries.Find(key)!, JsonNode.Parse(input)!.AsObject(), server));
}
