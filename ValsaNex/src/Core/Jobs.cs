using System.Text.Json.Nodes;

namespace ValsaNex.Core;

/// <summary>
/// Laufende Scans der Engine je Art („scan“, „net“, „linux“ …) und die Dialoge, die eine Art
/// öffnen. Die Engine meldet Fortschritt und Ende als Ereignis „job“.
/// </summary>
public static class Jobs
{
    /// <summary>Stand eines Scans; Data hält die ganze Engine-Meldung.</summary>
    public sealed class Info
    {
        public string Kind = "", Message = "";
        public bool Active, Ok, Cancelled;
        public DateTime Started;
        public DateTime? Finished;
        public JsonObject Data = new();

        internal static Info From(JsonObject o) => new()
        {
            Kind = J.S(o, "kind"),
            Message = J.S(o, "message"),
            Active = J.B(o, "active"),
            Ok = J.B(o, "ok"),
            Cancelled = J.B(o, "cancelled"),
            Started = DateTime.TryParse(J.S(o, "started"), out var s) ? s : DateTime.MinValue,
            Finished = DateTime.TryParse(J.S(o, "finished"), out var f) ? f : null,
            Data = o,
        };
    }

    private static readonly Dictionary<string, Func<Task>> _openers = new();
    private static readonly Dictionary<string, Info> _jobs = new();

    /// <summary>Ein Scan hat begonnen, Fortschritt gemeldet oder ist fertig.</summary>
    public static event Action<Info>? Changed;

    static Jobs() => AppState.Engine.EventReceived += (name, o) => { if (name == "job") Set(Info.From(o)); };

    private static void Set(Info i)
    {
        lock (_jobs) _jobs[i.Kind] = i;
        Changed?.Invoke(i);
    }

    /// <summary>Dialog, der einen Scan dieser Art zeigt bzw. einrichtet.</summary>
    public static void RegisterOpener(string kind, Func<Task> open) => _openers[kind] = open;

    public static bool HasOpener(string kind) => _openers.ContainsKey(kind);

    /// <summary>Öffnet den Dialog der Art; false (nur protokolliert), wenn keiner angemeldet ist.</summary>
    public static async Task<bool> OpenAsync(string kind)
    {
        if (!_openers.TryGetValue(kind, out var open))
        {
            Log.Write($"Scan „{kind}“: kein Dialog angemeldet.");
            return false;
        }
        await open();
        return true;
    }

    /// <summary>Holt den Stand aller Scans von der Engine.</summary>
    public static async Task RefreshAsync()
    {
        foreach (var o in J.A(await AppState.TryCall("jobs", null, false), "jobs").OfType<JsonObject>())
            Set(Info.From(o));
    }

    public static Info? Get(string kind) { lock (_jobs) return _jobs.GetValueOrDefault(kind); }

    public static bool IsRunning(string kind) => Get(kind)?.Active == true;

    public static async Task CancelAsync(string kind)
    {
        await AppState.TryCall("jobCancel", new { kind }, false);
        await RefreshAsync();
    }
}
