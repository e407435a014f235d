using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Bmc;

/// <summary>Einrichtung der Server-Hardware (iLO/iDRAC/IMC): Adressen, Suchbereiche und Zugänge;
/// liefert die Scan-Argumente und testet die Zugänge per Redfish.</summary>
public sealed class BmcSetupPanel : StackPanel
{
    readonly TextBox _targets = Lines(), _ranges = Lines();
    readonly CheckBox _discovery = new() { Content = Lang.T("In den Bereichen nach BMCs suchen"), Margin = new Thickness(0, 0, 0, 10) };

    /// <summary>BMC-Zugänge – je BMC der Reihe nach versucht.</summary>
    public SshCredList Creds { get; } = new(Lang.T("BMC-Zugänge"), "bmc", "Server-Hardware (BMC)", "BMC");

    public BmcSetupPanel()
    {
        Children.Add(Label(Lang.T("BMC-Adressen (IP oder Name, Komma oder eine Zeile je BMC)")));
        Children.Add(_targets);
        Children.Add(Label(Lang.T("Bereiche des Verwaltungsnetzes (optional, eine Zeile je Bereich: 10.1.0.0/24, 10.1.0.10-20)")));
        Children.Add(_ranges);
        Children.Add(_discovery);
        Children.Add(Creds);
    }

    static TextBox Lines() => new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, Padding = new Thickness(6, 5, 6, 5), Margin = new Thickness(0, 0, 0, 10) };
    static TextBlock Label(string t) => new() { Text = t, Opacity = 0.9, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
    static JsonArray Arr(IEnumerable<string> x) => new(x.Select(s => (JsonNode)s).ToArray());

    /// <summary>Übernimmt die gespeicherten Einstellungen aus <c>bmcScanInfo</c>.</summary>
    public void Load(JsonObject? info)
    {
        var s = info?["settings"];
        _targets.Text = string.Join(Environment.NewLine, J.Strings(s, "targets"));
        _ranges.Text = string.Join(Environment.NewLine, J.Strings(s, "ranges"));
        _discovery.IsChecked = J.B(s, "discovery");
        Creds.Configure(J.Strings(s, "credOrder"), J.Strings(s, "credOff"));
    }

    /// <summary>Scan-Argumente wie im Scan-Center; null, solange weder Adressen noch (bei Suche) Bereiche eingetragen sind.</summary>
    public JsonObject? ScanArgs()
    {
        var t = ScanUi.SplitList(_targets.Text);
        var r = ScanUi.SplitList(_ranges.Text);
        bool disc = _discovery.IsChecked == true;
        if (t.Length == 0 && !(disc && r.Length > 0)) return null;
        return new JsonObject { ["targets"] = Arr(t), ["ranges"] = Arr(r), ["discovery"] = disc, ["credOff"] = Creds.OffKeys };
    }

    /// <summary>Adressen bzw. Suchbereiche und mindestens ein Zugang.</summary>
    public bool HasInput => ScanArgs() != null && Creds.ActiveCount > 0;

    /// <summary>Meldet sich mit den Zugängen an den BMCs an: ok = mindestens einer erreichbar, partial = nicht alle.</summary>
    public async Task<(bool Ok, bool Partial, string Why)> TestAsync()
    {
        var args = ScanArgs();
        if (args == null) return (false, false, Lang.T("Bitte BMC-Adressen oder einen Suchbereich angeben."));
        if (Creds.ActiveCount == 0) return (false, false, Lang.T("Bitte mindestens einen BMC-Zugang auswählen bzw. hinzufügen."));
        args["creds"] = await Creds.PrepareAsync();
        var results = J.A(await AppState.Engine.Call("bmcTest", args), "results").ToList();
        // Only the credentials that worked are marked, so the scan tries them first.
        Creds.MarkUsed(results.Where(x => J.B(x, "ok")).Select(x => J.S(x, "key")));
        int ok = results.Count(x => J.B(x, "ok"));
        return (ok > 0, ok < results.Count,
            string.Join("\n", results.Select(x => $"{(J.B(x, "ok") ? "✓" : "✗")} {J.S(x, "host")}: {J.S(x, "detail")}")));
    }
}
