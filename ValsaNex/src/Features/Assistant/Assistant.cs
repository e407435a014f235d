/*
 * Contract for AI chat backends: name, model, three-part price, and a cancellable send of system
 * prompt, messages and tool definitions. Also a three-way consent choice.
 */
using ValsaNex.Ai;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace ValsaNex.Features.Assistant;

public interface IAiProvider
{
    string Name { get; }
    string Model { get; }
    (double In, double Out, double CacheRead) Price { get; }
    Task<AiTurn> SendAsync(string system, IReadOnlyList<AiMessage> messages,
        IReadOnlyList<ValsaNex.Ai.AiToolDef> tools, bool allowTools, CancellationToken ct);
}

public enum AiConsent { Send, SendRest, Cancel }
