/*
 * Runs the engine script in Windows PowerShell with its standard streams redirected, and exchanges
 * one JSON object per line with it. Call gives each request a rising id, stores a pending
 * TaskCompletionSource with a start timestamp, and writes the request to stdin under a lock.
 * ReadLoop runs on a background thread and reads stdout. It treats objects carrying "event" as
 * events, which are posted to the WPF dispatcher, and a "ready" event completes Ready. Any other
 * object is matched to a pending call by "id". When stdout ends, every call still pending fails
 * and Exited is raised. Start must run before Call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ValsaNex.Features.License;

namespace ValsaNex.Core;

/// <summary>Fehler aus der PowerShell-Engine (kommt als JSON-Zeile {ok:false,error,where}).</summary>
public sealed class EngineException : Exception
{
    /// <summary>
    /// Taken from the response's "where" field, and null for failures raised on the client side
    /// (engine not running, licence block, engine ended).
    /// </summary>
    public string? Where { get; }
    public string Command { get; }
    /// <summary>
    /// True only when the response's "loading" value is the JSON literal true, so a missing value
    /// or any other value leaves it false.
    /// </summary>
    public bool Loading { get; init; }
    public EngineException(string cmd, string message, string? where) : base(message)
    {
        Command = cmd;
        Where = where;
    }
}

/// <summary>
/// Hält eine persistente PowerShell-Instanz mit Engine.ps1 und übersetzt C#-Async-Aufrufe in Engine-Kommandos.
/// Framing: JSON-Lines, Kommandos auf stdin, Antworten und Ereignisse auf stdout mit vorangestelltem RS-Zeichen (0x1E); andere Zeilen werden protokolliert.
/// Stderr wird protokolliert und in einer Ringliste (max. 40 Zeilen) gehalten.
/// </summary>
public sealed class EngineClient : IDisposable
{
    private const char RS = '\x1E';
    private Process? _p;
    private StreamWriter? _in;
    private readonly object _writeLock = new();
    private int _id;
    /// <summary>
    /// Keyed by request id. Start is a Stopwatch timestamp. TryRemove makes sure that either the
    /// response or the shutdown sweep completes an entry, never both.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string Cmd, TaskCompletionSource<JsonNode?> Tcs, long Start)> _pending = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Ready does not continue on the stdout
    /// reader thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds the last 40 stderr lines and is locked on itself by both the stderr thread and
    /// ErrorTail.
    /// </summary>
    private readonly Queue<string> _errLines = new();
    private long _callMs;
    /// <summary>Summe der Ende-zu-Ende-Zeiten (ms) aller bisher beantworteten Befehle – für das Timing-Protokoll.</summary>
    public long TotalCallMs => Interlocked.Read(ref _callMs);

    public event Action<string, JsonObject>? EventReceived;
    public event Action<int>? BusyChanged;
    public event Action<string>? Exited;

    public string? ErrorTail
    {
        // Joins the first twelve non-blank lines still buffered, oldest first.
        get { lock (_errLines) return string.Join(Environment.NewLine, _errLines.Where(x => !string.IsNullOrWhiteSpace(x)).Take(12)); }
    }

    public string? EnginePath { get; private set; }
    public Task Ready => _ready.Task;
    public int PendingCount => _pending.Count;
    /// <summary>
    /// The lowest id is the oldest request still outstanding.
    /// </summary>
    public string? CurrentCommand => _pending.Count == 0 ? null : _pending.OrderBy(k => k.Key).First().Value.Cmd;
    public bool IsRunning => _p is { HasExited: false };

    /// <summary>Sucht Engine.ps1 neben der EXE und aufwärts (Dev-Modus: im Projektordner).</summary>
    public static string? FindEngine()
    {
        // The environment variable takes priority, but only if it names a file that exists.
        string? env = Environment.GetEnvironmentVariable("VALSANEX_ENGINE");
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;
        DirectoryInfo? d = new(AppContext.BaseDirectory);
        // Checks the base directory and up to seven parents, eight directories in total, and stops
        // early at the root.
        for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
        {
            string cand = Path.Combine(d.FullName, "Engine.ps1");
            if (File.Exists(cand)) return cand;
        }
        return null;
    }

    public void Start()
    {
        // Throws before any process is started.
        EnginePath = FindEngine() ?? throw new FileNotFoundException(Lang.T("Engine.ps1 wurde nicht gefunden (wird im Ordner des Programms oder darüber gesucht)."));
        var psi = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            Arguments = "-NoProfile -NoLogo -ExecutionPolicy Bypass -File \"" + EnginePath + "\"",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(EnginePath)!,
        };
        // Meldungssprache der Engine = App-Sprache (beim Neustart in der gewählten Sprache)
        psi.Environment["VALSANEX_LANG"] = Lang.Code;
        _p = Process.Start(psi)!;
        // Flushed explicitly once per request, and "\n" matches the engine's line framing.
        _in = new StreamWriter(_p.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = false, NewLine = "\n" };
        // Started before any Call can be made, so no response line goes unread.
        new Thread(ReadLoop) { IsBackground = true, Name = "Engine-stdout" }.Start();
        new Thread(() =>
        {
            try
            {
                string? e;
                // Reads stderr on its own thread, independently of the stdout loop, until the
                // stream ends.
                while ((e = _p!.StandardError.ReadLine()) != null)
                {
                    Log.Write("Engine stderr: " + e);
                    lock (_errLines) { _errLines.Enqueue(e); while (_errLines.Count > 40) _errLines.Dequeue(); }
                }
            }
            catch { }
        }) { IsBackground = true, Name = "Engine-stderr" }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            string? line;
            var sr = _p!.StandardOutput;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                // Only lines prefixed with RS are protocol messages; any other output is logged
                // and skipped.
                if (line[0] != RS) { Log.Write("Engine: " + line); continue; }
                JsonNode? doc;
                try { doc = JsonNode.Parse(line[1..]); }
                catch (Exception ex) { Log.Write("Engine-JSON unlesbar: " + ex.Message); continue; }
                // Valid JSON that is not an object is ignored.
                if (doc is not JsonObject o) continue;
                var ev = o["event"]?.GetValue<string>();
                if (ev != null)
                {
                    if (ev == "ready") _ready.TrySetResult(true);
                    Ui(() => EventReceived?.Invoke(ev, o));
                }
                else
                {
                    // A missing id becomes -1, which is never issued because ids start at 1, so
                    // the line is dropped.
                    int id = o["id"]?.GetValue<int>() ?? -1;
                    if (_pending.TryRemove(id, out var p))
                    {
                        // Converts ticks to ms, for example 25,000,000 ticks at 10,000,000 Hz
                        // gives 2500 ms.
                        Interlocked.Add(ref _callMs, (Stopwatch.GetTimestamp() - p.Start) * 1000 / Stopwatch.Frequency);
                        int ms = o["ms"]?.GetValue<int>() ?? 0;        // reine Runspace-Zeit laut Engine
                        // Only engine times of 300 ms or more are logged. The size uses integer
                        // division, so a 2047-character line logs as 1 KB.
                        if (ms >= 300) Log.Write($"Engine {p.Cmd}: {ms} ms ({line.Length / 1024} KB)");  // auch im Release-Build
                        // A missing "ok" counts as failure.
                        bool okFlag = o["ok"]?.GetValue<bool>() ?? false;
                        if (okFlag) p.Tcs.TrySetResult(o["data"]);
                        else p.Tcs.TrySetException(new EngineException(p.Cmd, Lang.D((string?)o["error"]) ?? Lang.T("Unbekannter Fehler"), (string?)o["where"]) { Loading = o["loading"] is { } l && l.GetValueKind() == JsonValueKind.True });
                        Ui(() => BusyChanged?.Invoke(_pending.Count));
                    }
                }
            }
        }
        catch (Exception ex) { Log.Write("Engine-Lesefehler: " + ex.Message); }
        // Reached when stdout ends or reading throws, and fails each call still pending.
        foreach (int id in _pending.Keys.ToList())
            if (_pending.TryRemove(id, out var p)) p.Tcs.TrySetException(new EngineException(p.Cmd, Lang.T("Die Engine wurde beendet."), null));
        // Has no effect if "ready" already arrived.
        _ready.TrySetException(new Exception(Lang.T("Die Engine wurde beendet, bevor sie bereit war.")));
        Ui(() => { BusyChanged?.Invoke(0); Exited?.Invoke(Lang.T("Die Engine wurde beendet.")); });
    }

    /// <summary>
    /// Without a WPF application the action is silently dropped.
    /// </summary>
    private static void Ui(Action a) { var d = Application.Current?.Dispatcher; if (d == null) return; d.BeginInvoke(a); }

    /// <summary>Schickt ein Kommando an die Engine. args wird, wenn es kein JsonNode ist, serialisiert.</summary>
    public Task<JsonNode?> Call(string cmd, object? args = null)
    {
        // Fails without writing anything to the engine.
        if (!IsRunning) return Task.FromException<JsonNode?>(new EngineException(cmd, Lang.T("Die Engine läuft nicht."), null));
        if (LicenseCore.Restricted && LicenseCore.ScanCommands.Contains(cmd))
            return Task.FromException<JsonNode?>(new EngineException(cmd, Lang.T("Scannen ist ohne gültige Lizenz gesperrt – unter „Info“ → „Lizenz …“ aktivieren oder die Testversion starten. Gespeicherte Scans lassen sich weiter öffnen."), null));
        // The first id is 1.
        int id = Interlocked.Increment(ref _id);
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The call is registered before the write, so a fast response always finds its entry.
        _pending[id] = (cmd, tcs, Stopwatch.GetTimestamp());
        var req = new JsonObject { ["id"] = id, ["cmd"] = cmd };
        // A JsonNode is sent as is, and any other object is serialized with System.Text.Json.
        if (args != null) req["args"] = args is JsonNode n ? n : JsonSerializer.SerializeToNode(args);
        string txt = req.ToJsonString();
        // The lock keeps concurrent requests from interleaving within a line.
        lock (_writeLock) { _in!.Write(txt); _in.Write('\n'); _in.Flush(); }
        // Unlike the reader's notifications, this is raised on the caller's thread.
        BusyChanged?.Invoke(_pending.Count);
        return tcs.Task;
    }

    public void Dispose()
    {
        // Closing stdin ends the engine's input.
        try { lock (_writeLock) _in?.Close(); } catch { }
        // Waits three seconds, then kills the whole process tree.
        try { if (_p != null && !_p.WaitForExit(3000)) _p.Kill(true); } catch { }
    }
}
