/*
 * Runs setup from the command line. The arguments become one Options object, which is then
 * adjusted before anything reads it, and the run branches to uninstall, silent install, rendering
 * the window to a file, or an interactive window. Log adds timestamped lines to a file in the temp
 * folder and ignores its own failures, so every error path can call it. Main returns 1 for a bad
 * command line or a failure. RunUninstall returns 0 when done, 2 when the user cancels and 3 when
 * the program is still open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using ValsaNex.Core;

namespace ElreZo
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Lang.Code = Lang.Detect(args);                        // vor der eigentlichen Arbeit – alle Bezeichnungen folgen
            // Options.Parse passes paths through GetFullPath, so a relative path such as /dir=App
            // is resolved against the temp folder set here.
            try { Directory.SetCurrentDirectory(Path.GetTempPath()); } catch { }   // nie aus einem Programmordner heraus starten
            Options o; List<string> unknown;
            try { o = Options.Parse(args, out unknown); }
            catch (Exception ex)
            {
                Log.Write("FEHLER Optionen: " + string.Join(" ", args) + " – " + ex.Message);
                // Parsing failed, so o does not exist yet and the quiet switches are matched
                // against the raw arguments. Only exact matches count, so "/silent=1" still shows
                // the message box.
                if (!args.Any(a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase) || a.Equals("/update", StringComparison.OrdinalIgnoreCase) || a.Equals("/s", StringComparison.OrdinalIgnoreCase) || a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)))
                    MessageBox.Show(Lang.F("Ungültige Befehlszeile: {0}\n\n{1}", ex.Message, string.Join(" ", args)), "ALNOLIA System Health Checker – Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }

            // Deinstallation: Aufruf ueber uninstall.exe – oder manuell "setup.exe /uninstall"
            {
                string me = Process.GetCurrentProcess().MainModule.FileName;
                // Any executable named uninstall.exe always uninstalls, even without /uninstall.
                // Its own folder becomes the target only when no /dir= argument was given.
                if (string.Equals(Path.GetFileName(me), "uninstall.exe", StringComparison.OrdinalIgnoreCase))
                {
                    o.Uninstall = true;
                    if (!args.Any(a => a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)))
                        o.Dir = Path.GetDirectoryName(me); // Uninstaller steht im Installationsordner
                }
            }

            Log.Write("Start " + Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName) + " " + SetupCore.Version + " " + string.Join(" ", args));
            if (unknown.Count > 0) Log.Write("Unbekannte Optionen: " + string.Join(" ", unknown));  // unbekannte Schalter merkt man sich – zerreissen soll das Programm wegen ihnen aber nicht

            try
            {
                // Uninstall is checked before Silent, so "/uninstall /silent" removes the program
                // without any dialogs.
                if (o.Uninstall) return RunUninstall(o);

                if (o.Silent)
                {
                    // Progress reports are discarded here. Launch defaults to true, so a silent
                    // install starts the program unless /nolaunch or /norestart was given.
                    SetupCore.Install(o, (p, t) => { });
                    if (o.Launch) SetupCore.LaunchApp(o);
                    return 0;
                }

                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                // Substring(8) removes the eight characters of "/render=", so /render="C:\out.png"
                // gives C:\out.png. Parse does not know this switch, so it also appears in the
                // unknown-options log line.
                string renderPath = args.FirstOrDefault(a => a.StartsWith("/render=", StringComparison.OrdinalIgnoreCase))?.Substring(8).Trim('"');
                if (renderPath != null) return SetupWindow.Render(new SetupWindow(o), renderPath);
                return app.Run(new SetupWindow(o));
            }
            catch (Exception ex)
            {
                Log.Write("FEHLER: " + ex);
                // Parsing succeeded on this path, so o is set and its Silent flag decides whether
                // a message box may appear.
                if (!o.Silent) MessageBox.Show(ex.Message, "ALNOLIA System Health Checker – Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>Deinstallation – ueber die Uninstall-Tabelle gestartet (eigener Dialog, Daten behalten als Vorgabe)</summary>
        static int RunUninstall(Options o)
        {
            // In silent mode no questions are asked, and KeepData keeps its parsed value: true by
            // default, false after /purge.
            if (!o.Silent)
            {
                if (MessageBox.Show(Lang.F("{0} von diesem Computer entfernen?\n\n{1}", "ALNOLIA System Health Checker", o.Dir), "ALNOLIA System Health Checker", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return 2;
                var keep = MessageBox.Show(Lang.F("Scans und Einstellungen behalten?\n\nJa = behalten (empfohlen; bei einer späteren Installation wieder verfügbar)\nNein = ebenfalls löschen\n\nOrdner: {0}", SetupCore.EffectiveDataDir(o)), "ALNOLIA System Health Checker", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (keep == MessageBoxResult.Cancel) return 2;
                // Yes keeps scans and settings, No deletes them as well. Cancel was already
                // handled as a return of 2.
                o.KeepData = keep == MessageBoxResult.Yes;
                if (SetupCore.RunningInstances(o.Dir).Count > 0)
                {
                    if (MessageBox.Show(Lang.F("{0} ist geöffnet und muss für die Deinstallation geschlossen werden.\n\nJetzt schliessen?", "ALNOLIA System Health Checker"), "ALNOLIA System Health Checker", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return 3;
                    // The first attempt passes false. The second call passes true only after the
                    // user agrees to force the program to end, and whatever is still listed
                    // afterwards stops the uninstall with 3.
                    var left = SetupCore.CloseRunning(o.Dir, 20, false, null);
                    if (left.Count > 0)
                    {
                        if (MessageBox.Show(Lang.T("Das Programm hat sich nicht geschlossen (offener Dialog oder laufender Vorgang).\n\nBeenden erzwingen? Nicht gespeicherte Eingaben gehen verloren."), "ALNOLIA System Health Checker", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                            return 3;
                        left = SetupCore.CloseRunning(o.Dir, 10, true, null);
                    }
                    if (left.Count > 0) { MessageBox.Show(Lang.F("Noch aktiv:\n{0}", string.Join("\n", left)), "ALNOLIA System Health Checker", MessageBoxButton.OK, MessageBoxImage.Information); return 3; }
                }
            }
            SetupCore.Uninstall(o, (p, t) => { });
            if (!o.Silent) MessageBox.Show(Lang.F("{0} wurde entfernt.{1}", "ALNOLIA System Health Checker", o.KeepData ? Lang.T("\nScans und Einstellungen sind erhalten geblieben.") : ""), "ALNOLIA System Health Checker", MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }
    }

    /// <summary>
    /// Holds the defaults, and each switch overrides one field. When a switch repeats, the last one
    /// wins.
    /// </summary>
    public sealed class Options
    {
        public static readonly string DefaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ALNOLIA System Health Checker");
        public static readonly string DefaultData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALNOLIAHealthChecker");
        public string Dir = DefaultDir;
        public string DataDir = "";          // leer = %LOCALAPPDATA%\ALNOLIAHealthChecker
        public bool Silent, Update, Uninstall;
        public bool Desktop = true, StartMenu = true;
        public string ShortcutDir = "";      // leer = Startmenü
        public bool Registry = true;
        public bool KeepData = true;
        public string Source = "";
        public string MigrateFrom = "";
        public bool Launch = true;
        public string RestartArgs = "";
        /// <summary>
        /// Default for /wait=. This value stays unless /wait= is given.
        /// </summary>
        public int WaitSeconds = 60;
        public bool InstallPowerCli;

        public static Options Parse(string[] args, out List<string> unknown)
        {
            var o = new Options();
            unknown = new List<string>();
            foreach (var raw in args)
            {
                var a = raw.Trim();
                string key = a, val = "";
                int eq = a.IndexOf('=');
                // The key is everything before the first '='. A leading '=' makes eq 0, so the
                // whole argument is kept as the key and lands in unknown. Quotes are trimmed only
                // from the value, and "/s=x" still counts as /s.
                if (eq > 0) { key = a.Substring(0, eq); val = a.Substring(eq + 1).Trim('"'); }
                switch (key.ToLowerInvariant())
                {
                    case "/silent": case "/quiet": case "/s": o.Silent = true; break;
                    // Update always implies Silent, so an update never opens a window.
                    case "/update": o.Update = true; o.Silent = true; break;
                    case "/uninstall": o.Uninstall = true; break;
                    case "/dir": o.Dir = val; break;
                    case "/data": o.DataDir = val; break;
                    case "/nodesktop": o.Desktop = false; break;
                    case "/nostartmenu": o.StartMenu = false; break;
                    case "/shortcutdir": o.ShortcutDir = val; break;
                    case "/noregistry": o.Registry = false; break;
                    case "/source": o.Source = val; break;
                    case "/migrate": o.MigrateFrom = val; break;
                    case "/norestart": case "/nolaunch": o.Launch = false; break;
                    case "/restartargs": o.RestartArgs = val; break;
                    case "/purge": o.KeepData = false; break;
                    // When the text is not a number, TryParse sets WaitSeconds to 0. So
                    // "/wait=abc" gives 0, not the default of 60.
                    case "/wait": int.TryParse(val, out o.WaitSeconds); break;
                    case "/powercli": o.InstallPowerCli = true; break;
                    default: unknown.Add(a); break;          // unbekannte Schalter nie ignorieren
                }
            }
            // Relative paths and variables such as %LOCALAPPDATA% become absolute, and a trailing
            // backslash is removed. An empty "/dir=" makes GetFullPath throw, and Main then
            // returns 1.
            o.Dir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(o.Dir)).TrimEnd('\\');
            // An empty DataDir is left empty because it means the default data folder.
            if (o.DataDir.Length > 0) o.DataDir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(o.DataDir)).TrimEnd('\\');
            return o;
        }
    }

    public static class Log
    {
        /// <summary>
        /// The log file sits in the temp folder, so it lives outside the install and data folders.
        /// </summary>
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "ElreZo.log");
        public static void Write(string t)
        {
            // Any write failure, such as a locked file, is swallowed so that logging can never
            // stop setup or uninstall.
            try { File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + t + Environment.NewLine, Encoding.UTF8); } catch { }
        }
    }
}
