/*
 * Starts the WPF application by reading command-line switches. It either runs a headless
 * device-image job and exits with that job's return code, or applies the theme, installs global
 * error handlers, crash reporting and the license gate, and then shows the main window. The
 * device-image modes return before any handler or reporting is set up. The static argument fields
 * are filled here so later code can read them. On exit, shared resources are released.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ValsaNex.Core;
using ValsaNex.Features.Graph;

// Absturz-Meldung: relevante Programm-Fehler gehen automatisch an den Support (siehe
// ErrorReport).
namespace ValsaNex;

public partial class App : Application
{
    public static string? OpenArg;    // --open <ordner> – öffnet Auswertung
    public static string? SmokeDir;   // --smoke <ordner> – Smoke-Test
    public static string? ProfileArg; // --profile <Name> – Profil starten

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Lang.Init(e.Args);                  // Sprache zuerst – alle folgenden Meldungen
        TextQuality.Register();
        // IndexOf finds an exact match anywhere in the argument list and returns -1 when the
        // switch is absent.
        int di = Array.IndexOf(e.Args, "--device-images");
        int dt = Array.IndexOf(e.Args, "--device-images-test");
        int dr = Array.IndexOf(e.Args, "--device-images-recal");
        // Recalibration takes priority over the other device-image switches and needs a following
        // cache argument. Without that argument it falls through to the checks below.
        if (dr >= 0 && dr + 1 < e.Args.Length)
        {
            // --device-images-recal <Cache> [--only <wert>] [--diag <wert>]
            int rc;
            try
            {
                rc = DeviceImageFetch.Recalibrate(e.Args[dr + 1],
                    Arg("--diag"),
                    Arg("--only"));
            }
            catch (Exception ex)
            {
                Log.Write("Gerätebilder: " + ex);
                // Any exception maps to exit code 2.
                rc = 2;
            }
            Shutdown(rc);
            return;
        }
        if (di >= 0 || dt >= 0)
        {
            // RunDeviceImages is async void, so OnStartup returns at its first await while the job
            // continues, and the job itself ends the application.
            RunDeviceImages(e.Args, di, dt);
            return;
        }
        ThemeMode = ThemePref.ToMode(ThemePref.Load());   // aktueller Mode, bevor Fenster entstehen
        // A switch that takes a value consumes the next argument through ++i, so "--open --dark"
        // sets OpenArg to "--dark" and leaves the theme unchanged. A --light or --dark switch
        // overrides the saved theme preference.
        for (int i = 0; i < e.Args.Length; i++)
        {
            if (e.Args[i] == "--open" && i + 1 < e.Args.Length) OpenArg = e.Args[++i];
            else if (e.Args[i] == "--smoke" && i + 1 < e.Args.Length) SmokeDir = e.Args[++i];
            else if (e.Args[i] == "--profile" && i + 1 < e.Args.Length) ProfileArg = e.Args[++i];
            else if (e.Args[i] == "--light") ThemeMode = ThemeMode.Light;
            else if (e.Args[i] == "--dark") ThemeMode = ThemeMode.Dark;
        }
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            Log.Write("Unbehandelt: " + a.ExceptionObject);
            ErrorReport.Crash(a.ExceptionObject as Exception, "Programm");
        };
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Log.Write("Task: " + a.Exception);
            // Fast immer in einem UI-/IO-Task verpackt; das echte Fehlerbild ist innen.
            ErrorReport.Error(a.Exception?.InnerException ?? a.Exception, Lang.T("Hintergrund"));
            // Marking the exception observed stops the runtime from escalating it any further.
            a.SetObserved();
        };
        // Im Smoke-Test keine Absturzmeldung an den Support.
        if (SmokeDir == null)
            ErrorReport.Init("https://license.example/api/report.php", "alnolia-shc", ValsaNex.MainWindow.AppVersion,
                ValsaNex.Core.Profiles.DataDir, () => ErrorReportSetting.Enabled);
        // Returns the value after the first occurrence of switch n, or null when the switch is
        // missing or is the last argument.
        string? Arg(string n)
        {
            int i = Array.IndexOf(e.Args, n);
            return i >= 0 && i + 1 < e.Args.Length ? e.Args[i + 1] : null;
        }
        CopyText.Register();   // "Ausgabe kopieren" in jedem TextBoxBase
        Features.License.LicenseCore.Load();   // a saved activation spares the gate after a restart
        if (SmokeDir == null)
        {
            // Explicit shutdown keeps any window shown by the gate from ending the application
            // when it closes. The normal mode is restored once the gate has passed.
            base.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (!Features.License.LicenseWindow.Gate()) { Shutdown(0); return; }
            base.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        MainWindow w = new();
        base.MainWindow = w;
        w.Show();
    }

    // --device-images <Ordner> [--cache Ordner] [--max-age Tage] [--only <wert>] / --device-images-test <datei>
    private async void RunDeviceImages(string[] args, int di, int dt)
    {
        // No window exists in this mode, so the application stays alive until the Shutdown call
        // below.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        int rc;
        try
        {
            rc = dt >= 0
                ? await DeviceImageTests.RunAsync(args[dt + 1])
                : await DeviceImageFetch.BuildAsync(args[di + 1],
                    Arg("--cache") ?? Path.Combine(args[di + 1], "..", "DeviceImagesCache"), int.TryParse(Arg("--max-age"), out int m) ? m : 30, Arg("--only"));
        }
        catch (Exception ex)
        {
            Log.Write("Gerätebilder: " + ex);
            // The failure is also appended to build.log in the folder named after the active
            // switch, and any error while writing it is ignored.
            try { File.AppendAllText(Path.Combine(args[(di >= 0 ? di : dt) + 1], "build.log"), "FEHLER " + ex + Environment.NewLine); } catch { }
            rc = 2;
        }
        Shutdown(rc);

        string? Arg(string n)
        {
            int i = Array.IndexOf(args, n);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }

    // Oberflächenfehler protokollieren und melden; im Smoke-Test ohne Meldungsfenster.
    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Write("Fehler: " + e.Exception);
        ErrorReport.Crash(e.Exception, Lang.T("Oberfläche"));
        // Setting Handled keeps the application running after a UI error instead of terminating.
        e.Handled = true;
        if (SmokeDir == null)
            MessageBox.Show(e.Exception.Message, "ALNOLIA System Health Checker", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    // Beim Beenden alle Engines schließen – sie haben Kind-Prozesse.
    protected override void OnExit(ExitEventArgs e)
    {
        try { CopyText.Shutdown(); } catch { }   // Event-Handler vor der Engine
        // Each cleanup step is guarded so that one failure cannot skip the rest or base.OnExit.
        try { AppState.Engine?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
