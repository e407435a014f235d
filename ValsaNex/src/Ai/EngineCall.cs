/*
 * Asynchronous call signature: a command string and JSON object arguments produce a JSON node.
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ValsaNex.Ai;

public delegate Task<JsonNode> EngineCall(string cmd, JsonObject args);
