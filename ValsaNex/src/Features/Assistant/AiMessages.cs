using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValsaNex.Features.Assistant;

/// <summary>Ein Inhaltsteil einer Nachricht. Anbieterneutral; <c>Signature</c> ist ausschliesslich für
/// die Anthropic API gedacht (zurücksenden), andere Anbieter ignorieren das Feld.</summary>
public sealed class AiPart
{
    /// <summary>
    /// Kind values used by AiAgent are "text", "thinking", "tool_use" and "tool_result". A
    /// tool_result is matched to its call only by ToolId.
    /// </summary>
    public string Kind { get; set; } = "text";   // text, thinking, tool_use, tool_result
    public string? Text { get; set; }
    public string? ToolId { get; set; }
    public string? ToolName { get; set; }
    public JsonObject? Input { get; set; }
    public bool IsError { get; set; }
    /// <summary>
    /// Signature is kept exactly as received so it can be sent back along with its thinking part.
    /// </summary>
    public string? Signature { get; set; }
}

/// <summary>Eine Nachricht mit Inhaltsteilen.</summary>
public sealed class AiMessage
{
    public string Role { get; set; } = "user";
    public List<AiPart> Parts { get; set; } = [];

    public static AiMessage User(string text) =>
        new() { Role = "user", Parts = { new AiPart { Kind = "text", Text = text } } };
}

/// <summary>Ergebnis einer Anbieterantwort samt Verbrauch (je Aufruf).</summary>
public sealed class AiTurn
{
    public List<AiPart> Parts { get; } = [];
    /// <summary>
    /// Only text parts are joined here. Thinking and tool parts are not included in Text.
    /// </summary>
    public string Text => string.Join("\n\n", Parts.Where(p => p.Kind == "text").Select(p => p.Text));
    public string StopReason { get; set; } = "";
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheReadTokens { get; set; }
    /// <summary>
    /// Cache token counts are separate from InputTokens. AiAgent adds all three together for the
    /// input total.
    /// </summary>
    public long CacheWriteTokens { get; set; }
    public string Model { get; set; } = "";
}

/// <summary>Fehlgeschlagener Anbieteraufruf – die Meldung ist für die Oberfläche bestimmt.</summary>
public sealed class AiProviderException(string m, Exception? inner = null) : Exception(m, inner);
