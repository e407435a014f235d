using System.Text.Json.Nodes;
using System.Windows;

namespace ValsaNex.Core;

/// <summary>
/// Gemeinsamer Stand der Oberfläche: die eine Engine, ihre Hallo-Antwort, die geladene
/// Zusammenfassung und die Systemliste. Die Ereignisse laufen auf dem UI-Thread.
/// </summary>
public static class AppState
{
    public static EngineClient Engine { get; } = new();

    /// <summary>Antwort der Engine auf „hello“ (Daten- und Scan-Ordner, Scans, Voreinstellungen).</summary>
    public static JsonObject? Hello { get; set; }

    /// <summary>Zusammenfassung des geladenen Stands; null = noch nichts geladen.</summary>
    public static JsonObject? Summary { get; private set; }

    /// <summary>Datenstand; steigt mit jeder neuen Zusammenfassung bzw. jedem Datenwechsel.</summary>
    public static int Generation { get; private set; }

    /// <summary>Zeilen der Systemliste (Engine „servers“).</summary>
    public static List<JsonNode> ServerRows { get; private set; } = new();

    /// <summary>Systemname → Art (Windows, Firewall, UniFi …).</summary>
    public static Dictionary<string, string> Systems { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    private static bool _loading;
    /// <summary>Ein gespeicherter Scan wird gerade geladen.</summary>
    public static bool ScanLoading
    {
        get => _loading;
        set { _loading = value; LoadingChanged?.Invoke(); }
    }

    public static event Action? SummaryChanged;
    public static event Action? DataChanged;
    public static event Action? LoadingChanged;
    /// <summary>Eine Systemzeile hat sich während eines Scans geändert.</summary>
    public static event Action<JsonObject>? RowChanged;

    static AppState() => Engine.EventReceived += OnEvent;

    private static void OnEvent(string name, JsonObject o)
    {
        switch (name)
        {
            case "summary": SetSummary(o["data"] as JsonObject); break;
            case "loading": ScanLoading = J.B(o, "loading"); break;
            case "dataChanged":
                Generation = J.I(o, "generation", Generation + 1);
                DataChanged?.Invoke();
                break;
            case "row" when o["row"] is JsonObject row:
                string n = J.S(row, "name");
                int i = ServerRows.FindIndex(r => J.S(r, "name") == n);
                if (i >= 0) ServerRows[i] = row; else ServerRows.Add(row);
                Systems[n] = J.S(row, "kind", "Windows");
                RowChanged?.Invoke(row);
                break;
        }
    }

    /// <summary>Neue Zusammenfassung übernehmen; die Systemliste wird danach neu geholt.</summary>
    public static void SetSummary(JsonObject? s)
    {
        Summary = s;
        Generation = J.I(s, "generation", Generation + 1);
        SummaryChanged?.Invoke();
        _ = LoadServersAsync();
    }

    /// <summary>Systemliste von der Engine holen (leer, wenn sie nicht antwortet).</summary>
    public static async Task<List<JsonNode>> LoadServersAsync()
    {
        var rows = J.A(await TryCall("servers", null, false), "rows").OfType<JsonNode>().ToList();
        ServerRows = rows;
        var sys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows) sys[J.S(r, "name")] = J.S(r, "kind", "Windows");
        Systems = sys;
        return rows;
    }

    /// <summary>
    /// Engine-Befehl ohne Ausnahme: bei einem Fehler null, der Grund steht im Protokoll und in
    /// der Statuszeile. withProgress zeigt solange die Fortschrittsanzeige.
    /// </summary>
    public static async Task<JsonNode?> TryCall(string cmd, object? args = null, bool withProgress = true)
    {
        // The shell is only reachable from the UI thread; elsewhere the call runs without it.
        var shell = Application.Current is { } app && app.Dispatcher.CheckAccess() ? app.MainWindow as IShell : null;
        if (withProgress) shell?.SetProgress(-1, Lang.T("Engine arbeitet …"));
        try { return await Engine.Call(cmd, args); }
        catch (Exception ex)
        {
            Log.Write($"Engine {cmd}: {ex.Message}");
            shell?.SetStatus(ex.Message);
            return null;
        }
        finally { if (withProgress) shell?.SetProgress(null); }
    }
}
