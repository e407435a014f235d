using System.Text.Json.Nodes;
using ValsaNex.Ai;
using ValsaNex.Features.Assistant;
using Xunit;

namespace Program.Tests.Assistant;

public sealed class AiAgentTests
{
    /// <summary>Plays the provider: hands out the given turns in order and keeps what it was sent.</summary>
    sealed class Provider(params AiTurn[] turns) : IAiProvider
    {
        readonly Queue<AiTurn> next = new(turns);
        public readonly List<(List<AiMessage> History, bool AllowTools)> Sent = [];
        public string Name => "Test";
        public string Model => "m";
        public (double In, double Out, double CacheRead) Price => (3, 15, 0.3);
        public Task<AiTurn> SendAsync(string system, IReadOnlyList<AiMessage> messages, IReadOnlyList<AiToolDef> tools, bool allowTools, CancellationToken ct)
        {
            Sent.Add(([.. messages], allowTools));
            return Task.FromResult(next.Dequeue());
        }
    }

    static AiTurn Call(string stop = "tool_use") => new() { StopReason = stop, Parts = { new() { Kind = "tool_use", ToolId = "t1", ToolName = "trace", Input = new JsonObject { ["text"] = "10.0.0.5" } } } };
    static AiTurn Answer() => new() { StopReason = "end_turn", InputTokens = 1000, OutputTokens = 100, Parts = { new() { Kind = "text", Text = "DC01." } } };

    readonly List<string> log = [];
    Task<JsonNode> Engine(string cmd, JsonObject args) { log.Add("engine " + cmd + " " + args?["text"]); return Task.FromResult<JsonNode>(new JsonObject { ["title"] = "Spur", ["summary"] = "DC01 password=Geheim1" }); }
    Func<AiConsentRequest, Task<AiConsent>> Consent(AiConsent answer) => r => { log.Add("consent " + r.Round); return Task.FromResult(answer); };

    [Fact]
    public async Task Tool_call_runs_on_the_engine_after_consent_and_its_result_goes_back()
    {
        var p = new Provider(Call(), Answer());
        var history = new List<AiMessage>();
        var turn = await new AiAgent(p, Engine, Consent(AiConsent.Send)).AskAsync("sys", history, "Wo ist 10.0.0.5?", "lokal", default);

        Assert.Equal(["consent 1", "engine trace 10.0.0.5", "consent 2"], log);
        Assert.Equal("DC01.", turn.Text);
        var result = Assert.Single(p.Sent[1].History[^1].Parts);
        Assert.Equal(("tool_result", "t1", false), (result.Kind, result.ToolId, result.IsError));
        Assert.StartsWith("[Daten aus dem Scan, Werkzeug trace", result.Text);
        Assert.Contains("\"title\":\"Spur\"", result.Text);
        Assert.DoesNotContain("Geheim1", result.Text);
        Assert.Equal(["user", "assistant", "user", "assistant"], history.Select(m => m.Role));
    }

    [Fact]
    public async Task Refused_consent_sends_nothing_and_keeps_history()
    {
        var p = new Provider(Call());
        var history = new List<AiMessage>();
        await Assert.ThrowsAsync<OperationCanceledException>(() => new AiAgent(p, Engine, Consent(AiConsent.Cancel)).AskAsync("sys", history, "Frage", "lokal", default));
        Assert.Empty(p.Sent);
        Assert.Empty(history);
        Assert.Equal(["consent 1"], log);
    }

    [Theory]
    [InlineData("max_tokens", "trace")]              // cut-off call is not run
    [InlineData("tool_use", "propose_agent_job")]    // agent tools are off in this conversation
    public async Task Calls_that_must_not_run_are_answered_with_an_error(string stop, string tool)
    {
        var call = Call(stop);
        call.Parts[0].ToolName = tool;
        var p = new Provider(call, Answer());
        await new AiAgent(p, Engine, Consent(AiConsent.SendRest)).AskAsync("sys", [], "Frage", "lokal", default);
        Assert.DoesNotContain(log, l => l.StartsWith("engine"));
        Assert.True(p.Sent[1].History[^1].Parts[0].IsError);
    }

    [Fact]
    public async Task Last_round_offers_no_tools()
    {
        var p = new Provider(Call(), Call());
        await new AiAgent(p, Engine, Consent(AiConsent.SendRest), maxRounds: 1).AskAsync("sys", [], "Frage", "lokal", default);
        Assert.Equal([true, false], p.Sent.Select(s => s.AllowTools));
    }
}
