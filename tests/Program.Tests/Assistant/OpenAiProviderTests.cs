using System.Text.Json.Nodes;
using ValsaNex.Ai;
using ValsaNex.Features.Assistant;
using Xunit;

namespace Program.Tests.Assistant;

public sealed class OpenAiProviderTests
{
    static readonly AiToolDef Tool = new() { Name = "search", Description = "Volltext", Schema = new JsonObject { ["type"] = "object" } };

    static List<AiMessage> History() =>
    [
        AiMessage.User("Welche Server?"),
        new() { Role = "assistant", Parts = { new() { Kind = "text", Text = "Ich suche." }, new() { Kind = "tool_use", ToolId = "c1", ToolName = "search", Input = new JsonObject { ["text"] = "dc" } } } },
        new() { Role = "user", Parts = { new() { Kind = "tool_result", ToolId = "c1", Text = "{\"rows\":[]}" } } },
    ];

    [Fact]
    public async Task Chat_turn_sends_system_history_and_tools_and_reads_text_calls_and_usage()
    {
        using var srv = new Loopback(200, """
            {"model":"gpt-5-x","choices":[{"finish_reason":"tool_calls","message":{"content":"Zwei DCs.",
             "tool_calls":[{"id":"c2","function":{"name":"get_system","arguments":"{\"name\":\"DC01\"}"}}]}}],
             "usage":{"prompt_tokens":120,"completion_tokens":30}}
            """);
        var p = new OpenAiProvider("sk-test", null, srv.Url + "v1/");

        var turn = await p.SendAsync("System-Text", History(), [Tool], allowTools: true, default);

        var (path, text, headers) = Assert.Single(srv.Requests);
        var body = JsonNode.Parse(text);
        Assert.Equal("/v1/chat/completions", path);
        Assert.Equal("Bearer sk-test", headers["Authorization"]);
        var msgs = body!["messages"]!.AsArray();
        Assert.Equal(["system", "user", "assistant", "tool"], msgs.Select(m => m!["role"]!.ToString()));
        Assert.Equal("System-Text", msgs[0]!["content"]!.ToString());
        Assert.Equal("c1", msgs[2]!["tool_calls"]![0]!["id"]!.ToString());
        Assert.Equal("c1", msgs[3]!["tool_call_id"]!.ToString());
        Assert.Equal("auto", body["tool_choice"]!.ToString());
        Assert.Equal("search", body["tools"]![0]!["function"]!["name"]!.ToString());

        Assert.Equal("Zwei DCs.", turn.Text);
        var call = Assert.Single(turn.Parts, x => x.Kind == "tool_use");
        Assert.Equal(("c2", "get_system", "DC01"), (call.ToolId, call.ToolName, call.Input!["name"]!.ToString()));
        Assert.Equal(("tool_use", "gpt-5-x", 120L, 30L), (turn.StopReason, turn.Model, turn.InputTokens, turn.OutputTokens));
    }

    [Fact]
    public async Task Without_tools_allowed_asks_for_no_tool_turn()
    {
        using var srv = new Loopback(200, """{"choices":[{"finish_reason":"stop","message":{"content":"ok"}}]}""");
        await new OpenAiProvider("k", "m", srv.Url).SendAsync("s", History(), [Tool], allowTools: false, default);
        Assert.Equal("none", JsonNode.Parse(srv.Requests[0].Body)!["tool_choice"]!.ToString());
    }

    [Fact]
    public async Task Http_error_becomes_provider_exception_with_key_masked()
    {
        using var srv = new Loopback(401, """{"error":{"message":"Incorrect API key provided: sk-proj-ABCDEFGHIJKLMNOPQRSTUV"}}""");
        var ex = await Assert.ThrowsAsync<AiProviderException>(() =>
            new OpenAiProvider("sk-proj-ABCDEFGHIJKLMNOPQRSTUV", null, srv.Url).SendAsync("s", History(), [Tool], true, default));
        Assert.Contains("HTTP 401", ex.Message);
        Assert.Contains(AiMask.Masked, ex.Message);
        Assert.DoesNotContain("ABCDEFGHIJ", ex.Message);
    }
}
