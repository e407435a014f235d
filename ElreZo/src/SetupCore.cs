/*
 * Installs, updates and removes the application for the current user from a zip package embedded
 * in the running executable, and records each install in an installed.json file inside the install
 * folder. Install waits for running copies to end and unpacks into a sibling ".new" folder, which
 * also receives installed.json. It then swaps that folder in through a ".old" backup, so a failed
 * swap leaves the previous files in place. Afterwards it prepares the data folder, optionally
 * copies old scans, creates or refreshes shortcuts and the per-user uninstall registry key, and
 * may install a PowerShell module. Uninstall reads the same installed.json to find the data
 * folder, removes only shortcuts that point into the install folder, and deletes program files
 * before data. Running instances are found by process name plus path prefix, and through WMI by
 * command lines that mention Engine.ps1 in the install folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Reflection;
using Microsoft.Win32;

namespace ElreZo {
    /// <summary>Installations- und Deinstallationslogik.</summary>
    public static class SetupCore {
        public const string Product = "ALNOLIA System Health Checker";
        public const string Publisher = "Contoso Informatik";
        public const string Author = "Max Muster";
        public const string Contact = "max.muster@contoso.example";
        public const string Url = "https://www.contoso.example";
        /// <summary>Allgemeine Geschäftsbedingungen des Herausgebers.</summary>
        public const string TermsUrl = "https://www.contoso.example/agb.html";
        /// <summary>Englische Fassung der AGB (Angabe frei lassen, falls keine existiert).</summary>
        public const string TermsUrlEn = "https://www.contoso.example/en/agb.html";
        /// <summary>Link zu den AGB in der angezeigten Sprache der Oberfläche: eine englische Fassung wird
        /// verwendet, falls die Oberfläche auf Englisch steht und eine englische Fassung vorhanden ist.</summary>
        public static string TermsLink { get { return ValsaNex.Core.Lang.Code == "en" ? (TermsUrlEn.Length > 0 ? TermsUrlEn : TermsUrl) : TermsUrl; } }

        /// <summary>
        /// Per-user uninstall key: WriteRegistry creates it under HKEY_CURRENT_USER, and Uninstall
        /// deletes the whole tree when the registry option is set.
        /// </summary>
        public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ALNOLIASystemHealthChecker";
        /// <summary>
        /// Path of the application executable relative to the install folder; shortcuts and
        /// LaunchApp combine it with Options.Dir.
        /// </summary>
        public const string AppExeRel = @"app\ALNOLIASystemHealthChecker.exe";

        const string AppName = Product;
        const string AppRemove = Product + " deinstallieren";
        /// <summary>
        /// Start menu subfolder; Uninstall removes it only once it is empty, so other entries in
        /// the same group survive.
        /// </summary>
        const string GroupName = "ALNOLIA";
        /// <summary>
        /// Process name without extension; a process with this name counts as ours only when its
        /// executable lies inside the install folder.
        /// </summary>
        const string ProcessName = "ALNOLIASystemHealthChecker";
        const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Callback type for EnumWindows; returning true continues the enumeration over all
        /// top-level windows.
        /// </summary>
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static string Copyright {
            get {
                var a = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute));
                return (a != null && a.Copyright.Length > 0) ? a.Copyright : "© " + DateTime.Now.Year
                     + " Contoso Informatik, Max Muster · max.muster@contoso.example · https://www.contoso.example";
            }
        }
        /// <summary>Bricht den Copyright-Text für die Anzeige in Zeilen um (nach dem ersten Komma und an jedem " · ").</summary>
        public static string CopyrightLines(string c) {
            // Only the first ", " becomes a line break, but every " · " does; e.g. "A, B, C · D"
            // becomes "A", "B, C" and "D" on three lines. Because the test is i > 0, a comma at
            // position 0 leaves the text unsplit.
            int i = c.IndexOf(", ", StringComparison.Ordinal);
            return (i > 0 ? c.Substring(0, i) + "\n" + c.Substring(i + 2) : c).Replace(" · ", "\n");
        }

        public static string Version {
            get {
                var asm = Assembly.GetExecutingAssembly();
                string v = ((AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyInformationalVersionAttribute)))?.InformationalVersion
                           ?? asm.GetName().Version.ToString(3);
                // Build metadata after '+' is dropped, so "2.3.1+build7" is shown and stored as
                // "2.3.1".
                int plus = v.IndexOf('+');
                return plus > 0 ? v.Substring(0, plus) : v;
            }
        }

        public static bool HasPayload {
            // The package is an embedded resource named payload.zip; Install refuses to run
            // without it.
            get { return Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") != null; }
        }

        // ---------- Bestandsdaten ----------

        public static Dictionary<string, object> ReadInstalled(string dir) {
            // Returns null when installed.json is absent, but an empty dictionary when it exists
            // and cannot be parsed, so Uninstall still treats a folder with an unreadable file as
            // an installation.
            string file = Path.Combine(dir, "installed.json");
            if (!File.Exists(file)) return null;
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); }
            catch { return new Dictionary<string, object>(); }
        }

        static string Get(Dictionary<string, object> d, string k) {
            object v;
            // A null dictionary, a missing key and a null value all give "", so callers only need
            // to test Length.
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        public static string EffectiveDataDir(Options o) {
            // An explicit data folder in the options wins over the stored one; the stored value
            // has environment variables expanded, and without either the default is used.
            if (o.DataDir.Length > 0) return o.DataDir;
            string stored = Get(ReadInstalled(o.Dir), "DataDir");
            return stored.Length > 0 ? Environment.ExpandEnvironmentVariables(stored) : Options.DefaultData;
        }

        // ---------- Laufende Instanzen ----------

        public static List<string> RunningInstances(string dir) {
            // Entries begin with "Programm" or "Engine"; CloseRunning relies on the "Programm"
            // prefix to tell them apart.
            var list = new List<string>();
            // Appending a backslash keeps a folder such as C:\App from matching an executable
            // under C:\App2.
            string prefix = dir.TrimEnd('\\') + "\\";
            foreach (var p in Process.GetProcessesByName(ProcessName)) {
                try {
                    // Reading MainModule can throw for processes the setup may not inspect; those
                    // are skipped by the empty catch instead of aborting the scan.
                    if (p.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        list.Add("Programm (PID " + p.Id + ")");
                } catch { }
            }
            try {
                string engine = Path.Combine(dir, "Engine.ps1");
                // The engine runs as powershell.exe, so it is recognised by its command line
                // containing the full Engine.ps1 path; a failing WMI query only means no engine
                // entries are added.
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='powershell.exe'")) {
                    foreach (ManagementObject mo in searcher.Get()) {
                        string cmd = mo["CommandLine"] as string;
                        if (cmd != null && cmd.IndexOf(engine, StringComparison.OrdinalIgnoreCase) >= 0)
                            list.Add("Engine (PID " + mo["ProcessId"] + ")");
                    }
                }
            } catch { }
            return list;
        }

        /// <summary>
        /// Either asks the program to close or, with force, kills it, then waits up to seconds for
        /// exit. Once no program process remains it kills any leftover engine, and it returns
        /// whatever RunningInstances still reports.
        /// </summary>
        public static List<string> CloseRunning(string dir, int seconds, bool force, Action<string> status) {
            string prefix = dir.TrimEnd('\\') + "\\";
            var procs = new List<Process>();
            foreach (var p in Process.GetProcessesByName(ProcessName)) {
                try {
                    // Processes outside the install folder are disposed at once; only the matching
                    // ones are kept for closing and waiting.
                    if (p.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) procs.Add(p);
                    else p.Dispose();
                } catch { p.Dispose(); }
            }
            foreach (var p in procs) {
                try {
                    if (force) {
                        Log.Write("Programm beenden erzwungen (PID " + p.Id + ")");
                        p.Kill();
                        continue;
                    }
                    Log.Write("Programm schliessen (PID " + p.Id + ")");
                    // Other visible windows of the process, such as dialogs, get WM_CLOSE first.
                    // The loop below then polls up to 20 times at 250 ms, so about 5 seconds at
                    // most, before the main window is asked to close.
                    IntPtr main = p.MainWindowHandle;
                    foreach (IntPtr h in VisibleWindows(p.Id).Where(h => h != main))
                        PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    for (int i = 0; i < 20 && VisibleWindows(p.Id).Any(h => h != main); i++) Thread.Sleep(250);
                    p.CloseMainWindow();
                } catch (Exception ex) { Log.Write("Schliessen PID " + p.Id + ": " + ex.Message); }
            }
            var sw = Stopwatch.StartNew();
            // A process whose HasExited throws counts as exited, so the wait cannot hang on it;
            // with seconds = 0 the loop body never runs.
            while (sw.Elapsed.TotalSeconds < seconds && procs.Any(p => { try { return !p.HasExited; } catch { return false; } })) {
                status?.Invoke(ValsaNex.Core.Lang.F("Warte, bis der {0} geschlossen ist …", Product));
                Thread.Sleep(500);
            }
            foreach (var p in procs) p.Dispose();

            // Programm beendet, Engine läuft noch: verwaiste Engine beenden
            if (!RunningInstances(dir).Any(r => r.StartsWith("Programm"))) {
                string engine = Path.Combine(dir, "Engine.ps1");
                try {
                    using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='powershell.exe'")) {
                        foreach (ManagementObject mo in searcher.Get()) {
                            string cmd = mo["CommandLine"] as string;
                            if (cmd == null || cmd.IndexOf(engine, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            try {
                                using (var ep = Process.GetProcessById(Convert.ToInt32(mo["ProcessId"]))) {
                                    ep.Kill();
                                    // The 5000 ms limit bounds the wait for each engine process.
                                    ep.WaitForExit(5000);
                                }
                                Log.Write("Verwaiste Engine beendet (PID " + mo["ProcessId"] + ")");
                            } catch (Exception ex) { Log.Write("Engine beenden: " + ex.Message); }
                        }
                    }
                } catch { }
            }
            return RunningInstances(dir);
        }

        /// <summary>
        /// Enumerates all top-level windows and keeps the visible ones owned by pid; the list is
        /// filled by the callback during the synchronous EnumWindows call.
        /// </summary>
        static List<IntPtr> VisibleWindows(int pid) {
            var list = new List<IntPtr>();
            EnumWindows((h, l) => {
                uint owner;
                GetWindowThreadProcessId(h, out owner);
                if (owner == pid && IsWindowVisible(h)) list.Add(h);
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>
        /// Polls RunningInstances once a second. With seconds = 0 a single check decides, returning
        /// true only when nothing runs; on timeout the remaining instances are logged.
        /// </summary>
        public static bool WaitForExit(string dir, int seconds, Action<string> status) {
            var sw = Stopwatch.StartNew();
            while (true) {
                var running = RunningInstances(dir);
                if (running.Count == 0) return true;
                if (sw.Elapsed.TotalSeconds >= seconds) {
                    Log.Write("Noch aktiv: " + string.Join(", ", running));
                    return false;
                }
                status?.Invoke(ValsaNex.Core.Lang.F("Warte, bis das Programm beendet ist: {0}", string.Join(", ", running)));
                Thread.Sleep(1000);
            }
        }

        // ---------- Installation ----------

        public static void Install(Options o, Action<double, string> progress) {
            Log.Write($"Installation {Version} nach {o.Dir} (Update={o.Update}, Daten={o.DataDir})");
            // The package check happens before any file is touched, so a setup without a package
            // leaves the target unchanged.
            if (!HasPayload) throw new InvalidOperationException(ValsaNex.Core.Lang.T("Dieses Setup enthält kein Programmpaket (payload.zip fehlt beim Bauen)."));

            // The previous record is read before the folder is replaced, so its version and update
            // source can be carried into the new installed.json.
            var previous = ReadInstalled(o.Dir);
            string dataDir = EffectiveDataDir(o);
            // An update source given in the options replaces the stored one; otherwise the stored
            // value is kept.
            string updateSource = o.Source.Length > 0 ? o.Source : Get(previous, "UpdateSource");

            // 1. solange das Programm läuft, nichts ersetzen
            if (!WaitForExit(o.Dir, o.Update ? o.WaitSeconds : 0, t => progress(0, t)))
                throw new InvalidOperationException(ValsaNex.Core.Lang.T("Das Programm läuft noch. Bitte schliessen und Setup erneut starten."));

            // 2. in ein Nebenverzeichnis entpacken
            string staging = o.Dir + ".new";
            // A staging folder left from an earlier run is removed first, so no stale files end up
            // in the new install.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            using (var ms = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read)) {
                // n counts every entry, directories included, and drives progress from 0.05 to
                // 0.80, reported every 25 entries and at the last; e.g. entry 50 of 200 gives 0.05
                // + 0.75 × 50 / 200 = 0.2375.
                int n = 0, total = zip.Entries.Count;
                // The root ends in a backslash so that a sibling folder whose name merely starts
                // with the staging name fails the prefix test.
                string root = Path.GetFullPath(staging).TrimEnd('\\') + "\\";
                foreach (var e in zip.Entries) {
                    n++;
                    string target = Path.GetFullPath(Path.Combine(staging, e.FullName));
                    // Every entry is resolved to a full path and must stay inside the staging
                    // root; an entry using ".." to leave it aborts the install before the swap, so
                    // the old folder stays untouched.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(ValsaNex.Core.Lang.F("Ungültiger Pfad im Paket: {0}", e.FullName));
                    // Entries with an empty Name are directory entries and only create the folder.
                    if (string.IsNullOrEmpty(e.Name)) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // File.Create overwrites, so when two entries share a name the later one wins.
                    using (var src = e.Open()) using (var dst = File.Create(target)) src.CopyTo(dst);
                    if (n % 25 == 0 || n == total)
                        progress(0.05 + 0.75 * n / total, ValsaNex.Core.Lang.F("Entpacke {0} von {1} Dateien …", n, total));
                }
            }
            // Deinstallationsprogramm ins Installationsverzeichnis
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, Path.Combine(staging, "uninstall.exe"), true);

            // 3. Bestandsdaten
            var info = new Dictionary<string, object> {
                ["Product"] = Product,
                ["Version"] = Version,
                ["InstalledAt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["InstallDir"] = o.Dir,
                ["UpdateSource"] = updateSource,
                ["DataDir"] = string.Equals(dataDir, Options.DefaultData, StringComparison.OrdinalIgnoreCase) ? "" : dataDir,
                ["PreviousVersion"] = Get(previous, "Version"),
            };
            // The record is written into the staging folder so it arrives together with the files.
            // DataDir is stored as "" when it equals the default, so EffectiveDataDir later falls
            // back to whatever the default is then. The file is UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(staging, "installed.json"),
                new JavaScriptSerializer().Serialize(info), new UTF8Encoding(false));

            // 4. umbenennen: alt → .old, neu → Zielname.
            progress(0.85, ValsaNex.Core.Lang.T("Übernehme neue Programmdateien …"));
            // The backup sits next to the install folder; the parent of the target is created
            // because Directory.Move needs it to exist.
            string backup = o.Dir + ".old";
            Directory.CreateDirectory(Path.GetDirectoryName(o.Dir));
            if (Directory.Exists(backup))
                try { Directory.Delete(backup, true); }
                catch (Exception ex) { Log.Write("Alter Sicherungsordner nicht löschbar: " + ex.Message);
                                       // If an old backup cannot be deleted, a name with a
                                       // timestamp is used instead so the swap can still go ahead.
                                       backup = o.Dir + ".old" + DateTime.Now.ToString("yyyyMMddHHmmss"); }

            // Once swapped is true the old folder sits in the backup, and from then on failures
            // are rolled back instead of retried.
            bool swapped = false;
            // On a first install there is no old folder, so only the staging folder is moved.
            for (int attempt = 1; ; attempt++) {
                try {
                    if (Directory.Exists(o.Dir)) { Directory.Move(o.Dir, backup); swapped = true; }
                    Directory.Move(staging, o.Dir);
                    break;
                } catch (Exception ex) when (attempt < 10 && !swapped) {
                    Log.Write($"Tausch, Versuch {attempt}: {ex.Message}");
                    Thread.Sleep(500);
                    continue;
                } catch (Exception ex) {
                    Log.Write("Tausch fehlgeschlagen: " + ex.Message);
                    // The old folder is moved back only if nothing occupies the target path; the
                    // staging folder is left in place and the caller gets an exception.
                    if (swapped && !Directory.Exists(o.Dir)) { try { Directory.Move(backup, o.Dir); } catch (Exception e2) { Log.Write("Rücksicherung fehlgeschlagen: " + e2.Message); } }
                    throw new InvalidOperationException(ValsaNex.Core.Lang.F("Die Programmdateien konnten nicht ersetzt werden (Datei in Benutzung?). Der bisherige Stand bleibt erhalten.\n\n{0}", ex.Message));
                }
            }
            // After a successful swap the backup is deleted; if that fails it is only logged and
            // the backup stays.
            if (swapped) { try { Directory.Delete(backup, true); } catch (Exception ex) { Log.Write("Alter Stand bleibt liegen: " + backup + " – " + ex.Message); } }

            // 5. Datenordner (Scans, Protokolle, Einstellungen übernehmen!)
            Directory.CreateDirectory(Path.Combine(dataDir, "Scans"));
            // Migration runs after the Scans folder exists because Migrate copies into it.
            if (o.MigrateFrom.Length > 0) Migrate(o.MigrateFrom, dataDir, progress);

            // 6. Verknüpfungen / Eintrag
            progress(0.93, o.Update ? ValsaNex.Core.Lang.T("Aktualisiere Verknüpfungen …") : ValsaNex.Core.Lang.T("Lege Verknüpfungen an …"));
            // On an update only shortcuts that already exist and belong to this install are
            // rewritten; a fresh install creates them.
            CreateShortcuts(o, existingOnly: o.Update);
            if (o.Registry) WriteRegistry(o);
            // Runs after shortcuts and the registry entry are written, so Explorer reloads the
            // newly named icon file.
            RefreshShellIcons();

            // 7. VMware PowerCLI als CurrentUser aus der PowerShell Gallery; schlägt die Installation fehl,
            // läuft das Setup trotzdem durch.
            if (o.InstallPowerCli && !PowerCliInstalled()) {
                progress(0.95, ValsaNex.Core.Lang.T("Installiere VMware PowerCLI aus der PowerShell Gallery (einige Minuten) …"));
                InstallPowerCli();
            }

            progress(1.0, ValsaNex.Core.Lang.T("Fertig."));
            Log.Write($"Installation abgeschlossen: {o.Dir}");
        }

        /// <summary>PowerCLI installiert, wenn unter einem der PowerShell-Module-Pfade der Ordner VMware.VimAutomation.Core liegt.</summary>
        public static bool PowerCliInstalled()
            => new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"WindowsPowerShell\Modules"),
                       Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"WindowsPowerShell\Modules"),
                       Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"PowerShell\Modules") }
               .Any(r => Directory.Exists(Path.Combine(r, "VMware.VimAutomation.Core")));

        /// <summary>Installiert/aktualisiert PowerCLI im CurrentUser-Bereich (PSGallery, NuGet-Provider bei Bedarf; TLS 1.2
        /// erzwungen, da Windows PowerShell 5.1 sonst veraltetes TLS nutzt; VMware.PowerCLI, Fallback auf VCF.PowerCLI).</summary>
        private static void InstallPowerCli() {
            try {
                // Windows PowerShell is started by its full path in the system folder, independent
                // of PATH.
                string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
                string cmd = "$ErrorActionPreference='Stop'; [Net.ServicePointManager]::SecurityProtocol=[Net.ServicePointManager]::SecurityProtocol -bor 3072; " +
                    "if (-not (Get-PackageProvider -ListAvailable -Name NuGet -ErrorAction SilentlyContinue | Where-Object { $_.Version -ge [version]'2.8.5.201' })) { Install-PackageProvider -Name NuGet -MinimumVersion 2.8.5.201 -Scope CurrentUser -Force | Out-Null }; " +
                    "try { Install-Module -Name VMware.PowerCLI -Scope CurrentUser -Force -AllowClobber -Repository PSGallery } " +
                    "catch { Install-Module -Name VCF.PowerCLI -Scope CurrentUser -Force -AllowClobber -Repository PSGallery }; " +
                    "Set-PowerCLIConfiguration -Scope User -ParticipateInCEIP $false -Confirm:$false -ErrorAction SilentlyContinue | Out-Null; 'OK'";
                // Double quotes inside the script are escaped with backslashes, so the whole
                // script stays one -Command argument.
                var psi = new ProcessStartInfo(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + cmd.Replace("\"", "\\\"") + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) {
                    // stdout and stderr are both read asynchronously, so a full pipe on either
                    // stream cannot block the child process.
                    var err = p.StandardError.ReadToEndAsync();
                    var output = p.StandardOutput.ReadToEndAsync();
                    // After 20 minutes the process is killed and only a timeout is logged; nothing
                    // is thrown to the caller.
                    if (!p.WaitForExit(20 * 60 * 1000)) { try { p.Kill(); } catch { } Log.Write("PowerCLI: Zeitüberschreitung."); return; }
                    // Result blocks until both reads finish, which happens once the exited process
                    // has closed its streams.
                    Log.Write("PowerCLI: Exitcode " + p.ExitCode + " " + output.Result.Trim() + " " + err.Result.Trim());
                }
            } catch (Exception ex) { Log.Write("PowerCLI-Installation fehlgeschlagen: " + ex.Message); }
        }

        // ---------- Migration der bisherigen Scans ----------

        static void Migrate(string from, string dataDir, Action<double, string> progress) {
            // All errors are only logged, so a failing migration never aborts the install; a
            // missing source folder just reports 0 copied files.
            try {
                string scans = Path.Combine(dataDir, "Scans");
                int copied = 0;
                if (Directory.Exists(from)) {
                    // Only *.jsonl and Protokoll_*.log files directly in the source folder are
                    // copied, not those in subfolders.
                    foreach (string f in Directory.GetFiles(from, "*.jsonl").Concat(Directory.GetFiles(from, "Protokoll_*.log"))) {
                        string target = Path.Combine(scans, Path.GetFileName(f));
                        // Existing files in the target are never overwritten, so repeating the
                        // migration copies nothing twice.
                        if (File.Exists(target)) continue;
                        File.Copy(f, target); copied++;
                    }
                    // Einstellungen: nur übernehmen, wenn noch keine vorhanden sind
                    string oldSettings = Path.Combine(Path.GetDirectoryName(from.TrimEnd('\\')) ?? from, "Settings.json");
                    // Settings come from the parent of the source folder: for C:\Old\Scans that is
                    // C:\Old\Settings.json.
                    string newSettings = Path.Combine(dataDir, "Settings.json");
                    if (File.Exists(oldSettings) && !File.Exists(newSettings)) File.Copy(oldSettings, newSettings);
                }
                Log.Write($"Scans übernommen: {copied} Datei(en) aus {from}");
                progress(0.9, ValsaNex.Core.Lang.F("{0} Scan-Datei(en) übernommen.", copied));
            } catch (Exception ex) { Log.Write("Übernahme der Scans fehlgeschlagen: " + ex.Message); }
        }

        // ---------- Verknüpfungen ----------

        static string DesktopDir(Options o)
            => o.ShortcutDir.Length > 0 ? Path.Combine(o.ShortcutDir, "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        /// <summary>
        /// With a custom shortcut root, its Desktop and Startmenu subfolders stand in for the
        /// user's desktop and Programs folders.
        /// </summary>
        static string StartMenuDir(Options o)
            => o.ShortcutDir.Length > 0 ? Path.Combine(o.ShortcutDir, "Startmenu", GroupName)
                                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), GroupName);

        /// <summary>
        /// Returns the versioned icon if it exists or can be copied from dkg.ico, otherwise the
        /// neutral path even if that file is missing; Shortcut sets an icon only when the file
        /// exists.
        /// </summary>
        static string IconFile(Options o) {
            // Versionsname: nach einem Update sieht Windows eine Datei mit neuem Namen und zeichnet das Symbol neu
            // (das Vorgängersymbol bleibt im Symbol-Cache von Windows Explorer).
            string neutral = Path.Combine(o.Dir, "dkg.ico"), ic = Path.Combine(o.Dir, "dkg_" + Version + ".ico");
            try { if (!File.Exists(ic) && File.Exists(neutral)) File.Copy(neutral, ic); } catch (Exception ex) { Log.Write("Symbol kopieren fehlgeschlagen: " + ex.Message); }
            return File.Exists(ic) ? ic : neutral;
        }

        /// <summary>
        /// onlyExisting is the install folder on updates and null otherwise; Shortcut uses it to
        /// skip links that are missing or belong elsewhere.
        /// </summary>
        static void CreateShortcuts(Options o, bool existingOnly = false) {
            string target = Path.Combine(o.Dir, AppExeRel);
            string icon = IconFile(o);
            string onlyExisting = existingOnly ? o.Dir : null;
            if (o.Desktop) {
                Shortcut(Path.Combine(DesktopDir(o), AppName + ".lnk"), target, Path.GetDirectoryName(target), icon, Desc, onlyExisting);
            }
            if (o.StartMenu) {
                Shortcut(Path.Combine(StartMenuDir(o), AppName + ".lnk"), target, Path.GetDirectoryName(target), icon, Desc, onlyExisting);
                // The uninstall link targets the uninstall.exe that Install copied from the
                // running setup executable.
                Shortcut(Path.Combine(StartMenuDir(o), AppRemove + ".lnk"),
                    Path.Combine(o.Dir, "uninstall.exe"), o.Dir, icon,
                    ValsaNex.Core.Lang.T("Programm entfernen (Scans bleiben erhalten)"), onlyExisting);
            }
        }

        /// <summary>
        /// Reads a link target through the WScript.Shell COM object; any failure yields "", which
        /// ShortcutBelongs treats as not ours.
        /// </summary>
        static string ShortcutTarget(string lnk) {
            try {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.CreateShortcut(lnk);
                string t = (string)link.TargetPath;
                Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
                return t ?? "";
            } catch (Exception ex) { Log.Write("Verknüpfung nicht lesbar (" + lnk + "): " + ex.Message); return ""; }
        }

        /// <summary>Update/Deinstallation dürfen nur eigene Verknüpfungen anfassen.</summary>
        static bool ShortcutBelongs(string lnk, string dir, bool repairBroken) {
            // A link belongs here if its target lies inside dir. With repairBroken, a link whose
            // target file no longer exists is taken over as well, so updates can repair it.
            // Uninstall passes false and so deletes only links into its own folder.
            string t = ShortcutTarget(lnk);
            if (t.Length == 0) return false;
            bool ok = t.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                   || (repairBroken && !File.Exists(t));
            if (!ok) Log.Write("Verknüpfung gehört zu einer anderen Installation, bleibt unverändert: " + lnk + " -> " + t);
            return ok;
        }

        // Lässt Windows Explorer die Symbole neu laden (SHCNE_ASSOCCHANGED, SHCNF_FLUSH).
        static void RefreshShellIcons() {
            try { SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero); }
            catch (Exception ex) { Log.Write("Symbole auffrischen fehlgeschlagen: " + ex.Message); }
        }

        static void Shortcut(string lnk, string target, string workDir, string icon, string desc,
                             string onlyExistingFor = null) {
            // In update mode a missing link is not created and a link belonging to another install
            // is left alone.
            if (onlyExistingFor != null) {
                if (!File.Exists(lnk) || !ShortcutBelongs(lnk, onlyExistingFor, repairBroken: true)) return;
            }
            try {
                // Creates the link folder, such as the start menu group, if needed; CreateShortcut
                // opens an existing link or a new one, so Save overwrites it.
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.CreateShortcut(lnk);
                link.TargetPath = target;
                link.WorkingDirectory = workDir;
                link.Description = desc;
                // ",0" selects the first icon in the file.
                if (File.Exists(icon)) link.IconLocation = icon + ",0";
                link.Save();
                Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
                Log.Write("Verknüpfung: " + lnk);
            } catch (Exception ex) { Log.Write("Verknüpfung fehlgeschlagen (" + lnk + "): " + ex.Message); }
        }

        static void WriteRegistry(Options o) {
            try {
                // CreateSubKey also opens an existing key, so a repeated install overwrites the
                // values.
                using (var k = Registry.CurrentUser.CreateSubKey(RegKey)) {
                    k.SetValue("DisplayName", Product);
                    k.SetValue("DisplayVersion", Version);
                    k.SetValue("Publisher", Publisher);
                    k.SetValue("DisplayIcon", IconFile(o));
                    k.SetValue("InstallLocation", o.Dir);
                    k.SetValue("UninstallString", $"\"{Path.Combine(o.Dir, "uninstall.exe")}\" /uninstall");
                    k.SetValue("QuietUninstallString", $"\"{Path.Combine(o.Dir, "uninstall.exe")}\" /uninstall /silent");
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    // EstimatedSize is in kilobytes: 52,428,800 bytes give 51200. DirSize returns
                    // 0 if enumeration fails.
                    k.SetValue("EstimatedSize", (int)(DirSize(o.Dir) / 1024), RegistryValueKind.DWord);
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    k.SetValue("Comments", "Zustand und Zusammenhänge der IT-Umgebung auf einen Blick. " + Copyright);
                    k.SetValue("Contact", Contact);
                    k.SetValue("HelpLink", Url);
                    k.SetValue("URLInfoAbout", Url);
                }
            } catch (Exception ex) { Log.Write("Registry-Eintrag fehlgeschlagen: " + ex.Message); }
        }

        static long DirSize(string d) {
            // Sums the lengths of all files below d; any enumeration error makes the whole result
            // 0.
            try { return new DirectoryInfo(d).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
            catch { return 0; }
        }

        // ---------- Deinstallation ----------

        public static void Uninstall(Options o, Action<double, string> progress) {
            Log.Write($"Deinstallation {o.Dir} (Daten behalten={o.KeepData})");
            if (ReadInstalled(o.Dir) == null)
                throw new InvalidOperationException(ValsaNex.Core.Lang.F("Im Ordner {0} ist keine Installation (installed.json fehlt).", o.Dir));

            // The data folder is resolved before program files are deleted, because
            // EffectiveDataDir reads installed.json from the install folder.
            string dataDir = EffectiveDataDir(o);

            // A silent uninstall waits up to WaitSeconds; an interactive one checks once and fails
            // if anything is still running.
            if (!WaitForExit(o.Dir, o.Silent ? o.WaitSeconds : 0, t => progress(0, t)))
                throw new InvalidOperationException(ValsaNex.Core.Lang.T("Das Programm läuft noch. Bitte schliessen und erneut versuchen."));

            progress(0.2, ValsaNex.Core.Lang.T("Entferne Verknüpfungen …"));
            foreach (string lnk in new[] {
                Path.Combine(DesktopDir(o), AppName + ".lnk"),
                Path.Combine(StartMenuDir(o), AppName + ".lnk"),
                Path.Combine(StartMenuDir(o), AppRemove + ".lnk") }) {
                // Failures are ignored per link, so one locked shortcut does not stop the others.
                try { if (File.Exists(lnk) && ShortcutBelongs(lnk, o.Dir, repairBroken: false)) File.Delete(lnk); }
                catch { }
            }
            try { if (Directory.Exists(StartMenuDir(o)) && !Directory.EnumerateFileSystemEntries(StartMenuDir(o)).Any())
                      Directory.Delete(StartMenuDir(o)); } catch { }
            if (o.Registry) { try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); } catch { } }

            progress(0.5, ValsaNex.Core.Lang.T("Entferne Programmdateien …"));
            // A running executable cannot be deleted, so when the uninstaller lives inside the
            // install folder it is skipped here and removed later.
            string self = Process.GetCurrentProcess().MainModule.FileName;
            bool selfInDir = self.StartsWith(o.Dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            foreach (string f in Directory.GetFiles(o.Dir, "*", SearchOption.AllDirectories)) {
                if (selfInDir && string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) continue;
                // Clearing the attributes first lets read-only files be deleted.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch (Exception ex) { Log.Write("Nicht löschbar: " + f + " – " + ex.Message); }
            }
            // Longer paths first means children come before their parents; the non-recursive
            // Delete fails on folders that still hold files, and those stay.
            foreach (string d in Directory.GetDirectories(o.Dir, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) {
                try { Directory.Delete(d, false); } catch { }
            }
            if (selfInDir) {
                // cmd waits through three pings, about two seconds, so this process can exit
                // before rmdir removes the folder along with the executable.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    $"/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{o.Dir}\"") {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            } else {
                try { Directory.Delete(o.Dir, true); } catch { }
            }

            // Data is deleted only when KeepData is false and SafeDataDir accepts the path.
            if (!o.KeepData && SafeDataDir(dataDir, o.Dir)) {
                progress(0.8, ValsaNex.Core.Lang.T("Entferne Scans und Einstellungen …"));
                try { Directory.Delete(dataDir, true); }
                catch (Exception ex) { Log.Write("Datenordner nicht löschbar: " + ex.Message); }
            }
            progress(1.0, ValsaNex.Core.Lang.T("Fertig."));
            Log.Write("Deinstallation abgeschlossen.");
        }

        /// <summary>
        /// Refuses empty paths, paths shorter than eight characters, drive roots, the user profile,
        /// application data, desktop and documents folders, and the install folder itself; any
        /// other path may be deleted recursively.
        /// </summary>
        static bool SafeDataDir(string d, string installDir) {
            if (string.IsNullOrWhiteSpace(d)) return false;
            string full = Path.GetFullPath(d).TrimEnd('\\');
            // E.g. "C:\Data" has only 7 characters after trimming and is rejected by the length
            // rule.
            if (full.Length < 8 || Path.GetPathRoot(full).TrimEnd('\\') == full) return false;
            foreach (var sp in new[] {Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.LocalApplicationData,
                                      Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.Desktop,
                                      Environment.SpecialFolder.Personal})
                if (string.Equals(full, Environment.GetFolderPath(sp).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
            return !string.Equals(full, installDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        // ---------- Starten ----------

        public static void LaunchApp(Options o) {
            // Does nothing when the executable is missing.
            string exe = Path.Combine(o.Dir, AppExeRel);
            if (!File.Exists(exe)) return;
            // Shell execute starts the program as an independent process; a null RestartArgs
            // passes no arguments.
            Process.Start(new ProcessStartInfo(exe, o.RestartArgs ?? "") {
                UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            Log.Write("Gestartet: " + exe + " " + o.RestartArgs);
        }

        /// <summary>Findet bereits vorhandene Scans (z. B. im selben Ordner wie das Setup).</summary>
        public static string SuggestMigration(Options o) {
            // Returns "" when the data folder already holds scans, so no migration is proposed on
            // top of existing data.
            if (Directory.Exists(Path.Combine(EffectiveDataDir(o), "Scans"))
                && Directory.EnumerateFiles(Path.Combine(EffectiveDataDir(o), "Scans"), "*.jsonl").Any()) return "";
            string home = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // Checks a Scans folder next to the setup executable, then one next to its parent
            // folder; the first that contains *.jsonl files wins, and a candidate that cannot be
            // read is skipped.
            foreach (string c in new[] { Path.Combine(home, "Scans"), Path.Combine(Path.GetDirectoryName(home) ?? home, "Scans") }) {
                try { if (Directory.Exists(c) && Directory.EnumerateFiles(c, "*.jsonl").Any()) return c; } catch { }
            }
            return "";
        }
        /// <summary>
        /// Description of the program shortcuts; the uninstall link gets its own translated text.
        /// </summary>
        const string Desc = "Server, Netzwerk, Active Directory und Entra ID im Überblick";
    }
}
