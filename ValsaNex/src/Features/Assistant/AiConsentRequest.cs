/*
 * Holds a fixed snapshot of one outgoing AI request's settings and size; only the token estimate
 * is computed, everything else is set at creation.
 */
namespace ValsaNex.Features.Assistant;

using ValsaNex.Core;

/// <summary>Was einer KI-Anfrage vorgelegt wird, bevor sie rausgeht – DSGVO und Kostenkontrolle.</summary>
public sealed class AiConsentRequest
{
    public string Provider { get; init; }
    public string Model { get; init; }
    public string? Endpoint { get; init; }
    public int Round { get; init; }
    public string SystemPrompt { get; init; }
    public long TotalChars { get; init; }
    /// <summary>
    /// Assumes about three characters per token, rounded down plus one; for example, 900 characters
    /// gives 301.
    /// </summary>
    public long EstTokens => TotalChars / 3 + 1;
    public double EstCostUsd { get; init; }
    public int ToolCount { get; init; }
    public bool AgentTools { get; init; }
    public List<(string Key, string Value)> NewItems { get; init; } = new();
}
