using System;
using System.IO;

namespace ValsaNex.Core;

/// <summary>Minimales Protokoll in %TEMP%\ALNOLIAHealthChecker_App.log (auch im Release-Build aktiv) + optionaler Ereignis-Strom.</summary>
public static class Log
{
    public static readonly string FilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ALNOLIAHealthChecker_App.log");
    private static readonly object _l = new();
    /// <summary>Ereignis-Strom: jede protokollierte Zeile (mit Zeitstempel) wird auch hier gemeldet.</summary>
    public static event Action<string>? Written;

    public static void Write(string text)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}";
        // The lock serialises appends across threads; write failures are swallowed so logging
        // never breaks the caller.
        lock (_l) { try { File.AppendAllText(FilePath, line + Environment.NewLine); } catch { } }
        // Subscriber exceptions are swallowed as well.
        try { Written?.Invoke(line); } catch { }
    }
}
