using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNex.Core;

namespace ValsaNex.Features.Scan;

/// <summary>Selbsttest der Scan-Dialoge (VALSANEX_DIALOGSHOTS): Dialoge öffnen, Läufe anstoßen, Bilder ablegen.</summary>
internal static class ScanSelfTest
{
    /// <summary>Nimmt ein Fenster bzw. Element als PNG auf, sobald es gezeichnet ist.</summary>
    public static async Task Snap(FrameworkElement el, string file)
    {
        // Let pending layout and rendering finish before the picture is taken.
        await Task.Delay(300);
        el.UpdateLayout();
        var target = el is Window { Content: FrameworkElement c } ? c : el;
        var rt = new RenderTargetBitmap(Math.Max(1, (int)target.ActualWidth), Math.Max(1, (int)target.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        // Drawn through a brush so the element's offset inside the window does not shift the picture.
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var r = new Rect(0, 0, rt.Width, rt.Height);
            dc.DrawRectangle(Theme.Back, null, r);
            dc.DrawRectangle(new VisualBrush(target), null, r);
        }
        rt.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rt));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var fs = File.Create(file);
        enc.Save(fs);
    }

    /// <summary>Aufnehmen und das Fenster schliessen.</summary>
    public static async Task Capture(Window w, string file)
    {
        await Snap(w, file);
        w.Close();
    }

    /// <summary>Startet den Lauf eines Dialogs, wartet bis zu <paramref name="seconds"/> auf sein Ende, nimmt auf und gibt den Stand zurück.</summary>
    public static async Task<string> RunAndSnap(Window w, RunStatePanel run, Func<Task> start, string dir, string name, int seconds = 120)
    {
        await start();
        for (int i = 0; i < seconds * 10 && run.Busy; i++) await Task.Delay(100);
        await Snap(w, Path.Combine(dir, name + ".png"));
        return run.Describe();
    }

    /// <summary>Alle Dialoge des Scan-Bereichs nacheinander; das Ergebnis steht in dialogs_scan.txt.</summary>
    public static async Task RunAsync(string dir)
    {
        var owner = Application.Current.MainWindow;
        var rep = new List<string>();
        async Task Step(string name, Func<Task<string>> act)
        {
            try { rep.Add($"{name}: {await act()}"); }
            catch (Exception ex) { rep.Add($"{name}: FEHLER {ex.Message}"); }
        }
        await Step("Anmeldung", async () =>
        {
            await Capture(new LoginWindow(AppState.Hello) { Owner = owner }.ShowAnd(), Path.Combine(dir, "dlg_login.png"));
            return "ok";
        });
        await Step("Scan-Optionen", async () =>
        {
            await Capture(new ScanOptionsWindow(Lang.F("{0} Windows-Server scannen", 12), null, 12, 9, 90, true) { Owner = owner }.ShowAnd(), Path.Combine(dir, "dlg_scanoptions.png"));
            return "ok";
        });
        await Step("Alles neu scannen", async () =>
        {
            await Capture(new ScanAllWindow(await ScanCenter.LoadAsync()) { Owner = owner }.ShowAnd(), Path.Combine(dir, "dlg_scanall.png"));
            return "ok";
        });
        await Step("Netzwerk-Scan", async () =>
        {
            var w = new NetScanWindow(await AppState.TryCall("netScanInfo")) { Owner = owner }.ShowAnd();
            await Snap(w, Path.Combine(dir, "dlg_netscan.png"));
            try { return await w.SelfTestRunAsync(dir); } finally { w.Close(); }
        });
        await Step("VMware-Scan", async () =>
        {
            var info = await AppState.TryCall("vmScanInfo") ?? new System.Text.Json.Nodes.JsonObject();
            var w = new VmScanWindow(info) { Owner = owner }.ShowAnd();
            await Snap(w, Path.Combine(dir, "dlg_vmscan.png"));
            string r;
            try { r = await w.SelfTestRunAsync(dir); } finally { w.Close(); }
            var w2 = new VmScanWindow(info) { Owner = owner }.ShowAnd();
            try { return r + " · " + await w2.SelfTestCancelAsync(dir, () => string.Join(", ", ScanCenter.Keys.Where(ScanCenter.IsRunning))); }
            finally { w2.Close(); }
        });
        File.WriteAllLines(Path.Combine(dir, "dialogs_scan.txt"), rep);
        foreach (var l in rep) Log.Write("Selbsttest " + l);
    }

    static T ShowAnd<T>(this T w) where T : Window { w.Show(); return w; }
}
