using System.Text.Json;

namespace ALNOLIA.HealthAgent.Protocol;

public static class DurableFile
{
    /// <summary>Schreibt JSON über eine Nachbardatei, die erst nach dem Sichern auf den Datenträger umbenannt wird –
    /// ein Absturz hinterlässt die alte oder die neue Datei, nie eine halbe.</summary>
    public static void WriteJson<T>(string path, T value)
    {
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, Wire.Json);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }
}
