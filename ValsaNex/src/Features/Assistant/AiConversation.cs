/*
 * Stores each AI conversation as its own JSON file, named by Id, in the profile folder, and reads
 * them back. Save stamps Updated and writes the file through ProfileGate, LoadAll deserializes the
 * folder's JSON files and returns them newest first, and Delete removes the file. Each of these
 * logs failures instead of throwing. The AiActivity entries are saved inside their conversation's
 * JSON.
 */
namespace ValsaNex.Features.Assistant;

using System.IO;
using System.Text.Json;
using ValsaNex.Core;

/// <summary>Ein KI-Gespräch – persistiert im Profilordner.</summary>
public sealed class AiConversation
{
    /// <summary>
    /// Consists of a local timestamp, an underscore and the first six hex digits of a GUID. The Id
    /// also names the file, so changing it after a save leaves the old file behind.
    /// </summary>
    public string Id { get; set; } = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6];
    public string Title { get; set; } = Lang.T("Neues Gespräch");
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public List<AiMessage> Messages { get; set; } = new();
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public double CostUsd { get; set; }
    public string? SystemPrompt { get; set; }
    public bool AgentTools { get; set; }
    public string? LastEnvironment { get; set; }
    public List<AiActivity> Activities { get; set; } = new();

    static string Dir => Path.Combine(ProfileGate.ProfileDir, "Assistent", "Gespraeche");
    string FilePath => Path.Combine(Dir, Id + ".json");

    public void Save()
    {
        // Stamped before serializing, so the stored value matches and LoadAll sorts by the last
        // save.
        Updated = DateTime.Now;
        try { ProfileGate.WriteOwn(FilePath, JsonSerializer.SerializeToUtf8Bytes(this)); }
        catch (Exception ex) { Log.Write("Gespräch speichern: " + ex.Message); }
    }

    public void Delete()
    {
        // Removes only the file; the object in memory stays intact and could be saved again.
        try { File.Delete(FilePath); }
        catch (Exception ex) { Log.Write("Gespräch löschen: " + ex.Message); }
    }

    public static List<AiConversation> LoadAll()
    {
        var list = new List<AiConversation>();
        try
        {
            // A missing folder means there are no conversations yet, so the result is an empty
            // list rather than an error.
            if (!Directory.Exists(Dir)) return list;
            foreach (var f in Directory.EnumerateFiles(Dir, "*.json"))
                try
                {
                    // The per-file try means a corrupt or unreadable file is logged and skipped,
                    // and the others still load.
                    var c = JsonSerializer.Deserialize<AiConversation>(ProfileGate.ReadOwn(f));
                    if (c != null) list.Add(c);
                }
                catch (Exception ex) { Log.Write("Gespräch " + Path.GetFileName(f) + ": " + ex.Message); }
        }
        catch (Exception ex) { Log.Write("Gespräche laden: " + ex.Message); }
        // Newest first, by the last save time.
        return list.OrderByDescending(c => c.Updated).ToList();
    }
}

/// <summary>Aktionsprotokoll eines Gesprächs.</summary>
public sealed class AiActivity
{
    /// <summary>Index der Nachricht, die diese Aktion ausgelöst hat.</summary>
    public int Message { get; set; }
    /// <summary>tool | navigate | insert | report | log | error</summary>
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime At { get; set; } = DateTime.Now;
}
