/*
 * Sends one conversation turn to an OpenAI-style chat completions endpoint and turns the reply
 * back into the app's part-based messages. SendAsync flattens the system prompt and each message
 * into role-tagged JSON, attaches the tool definitions, and posts it with the key through one
 * shared HttpClient. Transport errors become AiProviderException while cancellation passes through
 * unchanged. Error responses are reported with a trimmed message run through AiMask.Text. On
 * success, the first choice becomes text and tool_use parts, along with token counts and a stop
 * reason.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using ValsaNex.Ai;

namespace ValsaNex.Features.Assistant;

/// <summary>OpenAI Chat Completions (and any OpenAI-compatible endpoint — Azure OpenAI, Together, Groq,
/// LM Studio, vLLM, OpenRouter, …) with tool calling. Request/response are translated to/from the app's
/// Anthropic-shaped tool contract, so AssistantService/AssistantWindow stay provider-agnostic.
/// Pricing in <see cref="Price"/> is a fixed default (USD/1M).</summary>
public sealed class OpenAiProvider : IAiProvider
{
    /// <summary>
    /// Shared by every instance. A request that runs past the eight-minute timeout throws a
    /// cancellation exception, so the catch below rethrows it unwrapped.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(8) };
    private readonly string _key, _base;
    public string Name => "OpenAI";
    public string Model { get; }
    // ~USD per 1M tokens (input, output, cache-read). gpt-5 class default.
    public (double In, double Out, double CacheRead) Price => (2.50, 10.00, 2.50);

    public OpenAiProvider(string apiKey, string? model, string? baseUrl)
    {
        _key = apiKey;
        Model = string.IsNullOrWhiteSpace(model) ? "gpt-5" : model.Trim();
        _base = (string.IsNullOrWhiteSpace(baseUrl) ? "https://api.openai.com/v1" : baseUrl.Trim()).TrimEnd('/');
    }

    public async Task<AiTurn> SendAsync(string system, IReadOnlyList<AiMessage> messages, IReadOnlyList<AiToolDef> tools, bool allowTools, CancellationToken ct)
    {
        var oaMsgs = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = system } };
        foreach (var m in messages)
        {
            if (m.Role == "assistant")
            {
                // Text parts are joined with blank lines. Each tool_use part becomes a function
                // call whose arguments are serialized to a JSON string, "{}" when Input is null.
                var o = new JsonObject { ["role"] = "assistant", ["content"] = string.Join("\n\n", m.Parts.Where(p => p.Kind == "text").Select(p => p.Text ?? "")) };
                var calls = m.Parts.Where(p => p.Kind == "tool_use").Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.ToolId,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = p.ToolName, ["arguments"] = (p.Input ?? new JsonObject()).ToJsonString() },
                }).ToArray();
                // The tool_calls key is omitted entirely when the message made no calls.
                if (calls.Length > 0) o["tool_calls"] = new JsonArray(calls);
                oaMsgs.Add(o);
            }
            else // user: tool results (one role:tool message each) + optional text (some endpoints reject multimodal arrays)
            {
                // Any role other than assistant is handled here. Each tool_result becomes its own
                // tool message tied to the call by ToolId and is added before the user text. A
                // message with neither results nor text adds nothing.
                foreach (var p in m.Parts.Where(p => p.Kind == "tool_result"))
                    oaMsgs.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = p.ToolId, ["content"] = p.Text ?? "" });
                var text = string.Join("\n\n", m.Parts.Where(p => p.Kind == "text").Select(p => p.Text ?? ""));
                if (text.Length > 0) oaMsgs.Add(new JsonObject { ["role"] = "user", ["content"] = text });
            }
        }

        // The tools array is sent even when empty. Schemas are deep-cloned because a JsonNode can
        // belong to only one parent.
        var payload = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = oaMsgs,
            ["tool_choice"] = allowTools ? "auto" : "none",   // cost guard: no tool turns when tools are not allowed
            ["tools"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = t.Schema.DeepClone() },
            }).ToArray()),
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, _base + "/chat/completions")
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _key);
        // Azure hosts get the key in both headers.
        if (_base.Contains(".azure.com", StringComparison.OrdinalIgnoreCase)) req.Headers.Add("api-key", _key);   // Azure OpenAI also accepts this
        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw new AiProviderException("OpenAI: " + ex.Message, ex); }

        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // Uses error.message when the body is JSON with that field, otherwise the raw body.
            var msg = json; try { msg = JsonNode.Parse(json)?["error"]?["message"]?.ToString() ?? json; } catch { }
            // The message is cut to 400 characters before masking.
            throw new AiProviderException($"OpenAI: HTTP {(int)resp.StatusCode} – {AiMask.Text(msg.Length > 400 ? msg[..400] : msg)}", null);
        }

        var obj = JsonNode.Parse(json);
        // Only the first choice is read. A body without choices yields a turn with no parts and an
        // empty stop reason.
        var choice = obj?["choices"]?[0];
        // Token counts are read as doubles and truncated. Missing usage gives 0.
        var result = new AiTurn
        {
            StopReason = choice?["finish_reason"]?.ToString() ?? "",
            Model = obj?["model"]?.ToString() ?? Model,
            InputTokens = (long)(obj?["usage"]?["prompt_tokens"]?.GetValue<double>() ?? 0),
            OutputTokens = (long)(obj?["usage"]?["completion_tokens"]?.GetValue<double>() ?? 0),
        };
        var answer = choice?["message"]?["content"]?.ToString();
        if (!string.IsNullOrEmpty(answer)) result.Parts.Add(new AiPart { Kind = "text", Text = answer });
        foreach (var call in (choice?["message"]?["tool_calls"] as JsonArray) ?? new JsonArray())
        {
            JsonObject args;
            // Malformed or non-object arguments become an empty object instead of failing the
            // turn.
            try { args = JsonNode.Parse(call?["function"]?["arguments"]?.ToString() ?? "{}") as JsonObject ?? new JsonObject(); }
            catch { args = new JsonObject(); }
            result.Parts.Add(new AiPart { Kind = "tool_use", ToolId = call?["id"]?.ToString(), ToolName = call?["function"]?["name"]?.ToString(), Input = args });
        }
        // Other finish reasons such as "stop" pass through unchanged.
        if (result.StopReason == "tool_calls") result.StopReason = "tool_use";   // normalise across providers
        return result;
    }
}
