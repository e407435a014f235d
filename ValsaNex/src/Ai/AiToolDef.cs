using System.Text.Json.Nodes;

namespace ValsaNex.Ai;

/// <summary>Ein Werkzeug, das dem KI-Anbieter angeboten wird: Name, Anzeigetitel, Beschreibung und
/// JSON-Schema der Eingabe.</summary>
public sealed class AiToolDef
{
    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public JsonObject Schema { get; init; } = new();
}
