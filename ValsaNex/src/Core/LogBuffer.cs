using System.Collections.ObjectModel;
using System.Windows;

namespace ValsaNex.Core;

/// <summary>Eine Zeile der Protokollseite.</summary>
public sealed class LogEntry
{
    public string Time { get; init; } = "";
    public string Source { get; init; } = "";
    public string Text { get; init; } = "";
    public bool IsError { get; init; }
}

/// <summary>
/// Puffer der Protokollseite: jede Zeile aus <see cref="Log"/> (Quelle „App“) plus die von der
/// Seite nachgeladenen Engine-Zeilen. Neueste oben, höchstens 5000 Einträge.
/// </summary>
public static class LogBuffer
{
    public static ObservableCollection<LogEntry> Entries { get; } = new();
    private static bool _init;

    public static LogEntry Make(string time, string source, string text) => new()
    {
        Time = time, Source = source, Text = text,
        IsError = text.Contains("Fehler", StringComparison.OrdinalIgnoreCase) || text.Contains("error", StringComparison.OrdinalIgnoreCase)
                  || text.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase),
    };

    /// <summary>Hängt sich einmal an das App-Protokoll; die Liste ändert sich nur auf dem UI-Thread.</summary>
    public static void Init()
    {
        if (_init) return;
        _init = true;
        var d = Application.Current.Dispatcher;
        // Log lines look like "yyyy-MM-dd HH:mm:ss  text".
        Log.Written += line => d.BeginInvoke(() =>
        {
            Entries.Insert(0, Make(line[..19], "App", line[21..]));
            if (Entries.Count > 5000) Entries.RemoveAt(Entries.Count - 1);
        });
    }
}
