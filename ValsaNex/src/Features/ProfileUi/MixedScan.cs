using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.ProfileUi;

/// <summary>Gemischte Scans (Systeme mehrerer Domänen/Umgebungen) erkennen und bereinigen.</summary>
public static class MixedScan
{
    /// <summary>Herkunft des geladenen Scans, wie die Engine sie zuletzt meldete (scanOrigins).</summary>
    public static JsonNode? LastOrigins { get; set; }

    /// <summary>Liste der gespeicherten Scans (AppState.Hello „scans“) neu von der Engine holen.</summary>
    public static async Task RefreshScanListAsync()
    {
        if (await AppState.TryCall("hello", null, false) is JsonObject h && AppState.Hello is JsonObject cur)
            cur["scans"] = h["scans"]?.DeepClone();
    }

    /// <summary>„Scan bereinigen …“: Herkunft holen und den Bereinigen-Dialog zeigen.</summary>
    public static async Task OpenAsync(Window owner)
    {
        LastOrigins = await AppState.TryCall("scanOrigins", null, false);
        if (!J.B(LastOrigins, "mixed"))
        {
            new AskWindow(Lang.T("Scan bereinigen"), Lang.T("Der geladene Scan enthält nur Systeme einer Umgebung – nichts zu bereinigen."), "OK") { Owner = owner }.ShowDialog();
            return;
        }
        new ScanCleanWindow(LastOrigins!) { Owner = owner }.ShowDialog();
    }
}

/// <summary>Bereinigen eines gemischten Scans: die Herkünfte wählen, die bleiben; die Engine schreibt den bereinigten Scan.</summary>
public sealed class ScanCleanWindow : Window
{
    readonly List<(CheckBox Box, string Domain)> _keep = [];
    readonly CheckBox _deep = new() { Content = Lang.T("Auch Einträge entfernen, die nur auf entfernte Systeme verweisen (gründlich)"), IsChecked = true, Margin = new Thickness(0, 8, 0, 8) };
    readonly TextBlock _out = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };

    public ScanCleanWindow(JsonNode origins)
    {
        ScanUi.Theme(this);
        Title = Lang.T("Scan bereinigen");
        Width = 560; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var content = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        content.Children.Add(ScanUi.Title(Lang.T("Scan bereinigen")));
        content.Children.Add(ScanUi.Muted(Lang.T("Der geladene Scan enthält Systeme mehrerer Umgebungen. Nur die markierten bleiben; der bereinigte Scan wird als neue Datei gespeichert, die bisherige bleibt erhalten.")));
        foreach (var o in J.A(origins, "origins"))
        {
            string dom = J.S(o, "domain", "");
            var cb = new CheckBox { IsChecked = J.B(o, "primary", false), Margin = new Thickness(0, 4, 0, 0),
                Content = Lang.F("{0}: {1} System(e)", dom.Length > 0 ? dom : Lang.T("ohne Domäne"), J.I(o, "count", 0)) };
            _keep.Add((cb, dom));
            content.Children.Add(cb);
        }
        content.Children.Add(_deep);
        content.Children.Add(_out);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var run = ScanUi.Button(Lang.T("Bereinigen"), true, 140);
        var close = ScanUi.Button(Lang.T("Schließen"), false, 120);
        close.IsCancel = true;
        run.Click += async (_, _) =>
        {
            run.IsEnabled = false;
            try { _out.Text = await Run(_deep.IsChecked == true); }
            catch (Exception ex) { _out.Text = ex.Message; run.IsEnabled = true; }
        };
        close.Click += (_, _) => Close();
        right.Children.Add(run); right.Children.Add(close);
        content.Children.Add(right);
        Content = content;
    }

    /// <summary>Bereinigt mit der aktuellen Auswahl und lädt den bereinigten Scan; Rückgabe: Zusammenfassung.</summary>
    public async Task<string> Run(bool deep)
    {
        var keep = new JsonArray(_keep.Where(k => k.Box.IsChecked == true).Select(k => (JsonNode?)k.Domain).ToArray());
        var r = await AppState.Engine.Call("scanClean", new JsonObject { ["keep"] = keep, ["deep"] = deep });
        if (r?["summary"] is JsonObject s) AppState.SetSummary((JsonObject)s.DeepClone());
        await MixedScan.RefreshScanListAsync();
        MixedScan.LastOrigins = null;
        var text = Lang.F("{0} System(e) entfernt, bereinigter Scan: {1}", J.I(r, "removed", 0), Path.GetFileName(J.S(r, "scanFile", "")));
        Log.Write("Scan bereinigt: " + text);
        return text;
    }
}
