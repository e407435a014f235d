/*
 * Builds a dialog that collects settings for an SSH switch scan, prefills them from the info
 * object passed in, and starts the netScan engine call. The constructor creates and lays out all
 * controls, copies saved settings and module status into them, then wires the install and start
 * buttons. Start reads and clamps the numeric fields, builds a JSON argument object, prepares SSH
 * credentials and hands progress display to the RunStatePanel. Through BindRun, the panel's state
 * changes disable the inputs and swap the start button while a run is busy. The static RunButtons
 * and BindRun helpers receive their controls as parameters and keep no window state themselves.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Scan;

/// <summary>Netzwerk-Scan: Switches per SSH lesen (HP ProCurve / Aruba, HPE Comware).</summary>
public sealed class NetScanWindow : Window
{
    /// <summary>
    /// Input controls are created once in the constructor, and Start reads them back when building
    /// the netScan arguments.
    /// </summary>
    private readonly TextBox _ranges, _seeds;
    private readonly CheckBox _gw, _sn, _lldp, _disc, _diag;
    private readonly TextBox _max, _maxAtt;
    private readonly TextBlock _modText;
    private readonly TextBlock _vaultHint;
    private readonly Button _btnInstall;
    private readonly TextBlock _err;
    private readonly Button _start, _close, _cancelScan;
    private readonly RunStatePanel _run;
    /// <summary>
    /// Holds every editable input, so BindRun can disable all of them in one step while a scan is
    /// busy.
    /// </summary>
    private readonly StackPanel _inputs;
    private readonly Vault.SshCredList _creds;

    /// <summary>
    /// Becomes true only after the netScan call returns without throwing, or when AttachRunning
    /// shows a scan already in progress.
    /// </summary>
    public bool Started { get; private set; }

    public NetScanWindow(JsonNode? info)
    {
        _ranges = new TextBox { Height = 70, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                Padding = new Thickness(6, 4, 6, 4) };
        _seeds = new TextBox { Height = 44, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                               Padding = new Thickness(6, 4, 6, 4) };
        _gw = new CheckBox { Margin = new Thickness(0, 0, 16, 6) };
        _sn = new CheckBox { Margin = new Thickness(0, 0, 16, 6) };
        _lldp = new CheckBox { Content = Lang.T("LLDP-Nachbarn folgen"), Margin = new Thickness(0, 0, 16, 6) };
        _disc = new CheckBox { Content = Lang.T("Discovery (alle Geräte per Portscan)"), Margin = new Thickness(0, 0, 16, 6) };
        _diag = new CheckBox { Content = Lang.T("Vollständige Diagnose je Switch (show tech all / show tech basic / display diagnostic-information)"),
                               Margin = new Thickness(0, 4, 0, 2) };
        _max = new TextBox { Padding = new Thickness(6, 5, 6, 5), Text = "200" };
        _maxAtt = new TextBox { Padding = new Thickness(6, 5, 6, 5), Text = "5" };
        _modText = new TextBlock();
        _vaultHint = ScanUi.VaultHint();
        _btnInstall = new Button { Content = Lang.T("Posh-SSH installieren …"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(10, 0, 0, 0) };
        _err = ScanUi.Error();
        _start = ScanUi.Button(Lang.T("Scan starten"), true, 110);
        _close = ScanUi.Button(Lang.T("Abbrechen"), false, 110);
        _cancelScan = ScanUi.Button(Lang.T("Scan abbrechen"), false, 130);
        // The run panel shows progress and the final note, and BindRun keys button visibility off
        // its Busy state.
        _run = new RunStatePanel { DoneNote = Lang.T("Die Switches stehen unter „Systeme“ (Filter Switches) und auf der Seite „Switches“; Hinweise zu nicht lesbaren Geräten im Protokoll.") };
        _inputs = new StackPanel();
        _creds = new Vault.SshCredList("SSH-Zugänge (werden je Switch der Reihe nach versucht)");

        ScanUi.Theme(this);
        Title = Lang.T("Netzwerk-Scan (Switches)"); Width = 660; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(Lang.T("Switches per SSH lesen")));
        root.Children.Add(ScanUi.Muted(
            Lang.T("HP ProCurve / Aruba (AOS-S, AOS-CX) und HPE Comware / FlexFabric. Es werden nur show- bzw. display-Befehle " +
                   "gesendet (Comware: Rolle network-operator genügt; Konfiguration, VLANs, Ports, LLDP, MAC-Tabelle, 802.1X/RADIUS, Spanning Tree, Logs, " +
                   "PoE, Hardware). Kennwörter in der Konfiguration werden maskiert; SSH-Kennwörter werden nur auf Wunsch verschlüsselt im Tresor gespeichert.")));
        _inputs.Children.Add(ScanUi.Field(Lang.T("IP-Bereiche für die Suche (eine Zeile je Bereich: 10.0.0.0/24, 10.0.1.1-50, 10.0.2.10)"), _ranges, 8));
        _inputs.Children.Add(ScanUi.Field(Lang.T("Bekannte Switch-Adressen (Startpunkte, durch Komma/Zeile getrennt)"), _seeds, 8));
        _inputs.Children.Add(new WrapPanel { Margin = new Thickness(0, 2, 0, 8), Children = { _gw, _sn, _lldp, _disc } });
        _inputs.Children.Add(_diag);
        _inputs.Children.Add(ScanUi.Muted(Lang.T("Sehr umfangreich, belastet den Switch und kann je Switch mehrere Minuten dauern – nur bei Bedarf (z. B. für den " +
            "Herstellersupport). Die Ausgabe wird nur angezeigt, nie auf dem Switch gespeichert; Kennwörter werden maskiert. " +
            "Transceiver-/DOM-Daten werden immer gelesen.")));
        var opt = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        opt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        opt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        opt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Evaluated lazily, so the credential list always sees the current first seed, or an empty
        // string when no seeds are entered.
        _creds.TargetHint = () => ScanUi.SplitList(_seeds.Text).FirstOrDefault() ?? "";
        _inputs.Children.Add(_creds);
        var c1 = ScanUi.Field("max. Switches", _max);
        var c2 = ScanUi.Field(Lang.T("max. Anmeldeversuche je Switch (1–10)"), _maxAtt); Grid.SetColumn(c2, 2);
        opt.Children.Add(c1); opt.Children.Add(c2);
        _inputs.Children.Add(opt);
        _inputs.Children.Add(_vaultHint);
        _inputs.Children.Add(ScanUi.InfoBox(_modText, _btnInstall));

        root.Children.Add(_inputs);
        root.Children.Add(_run);
        root.Children.Add(_err);
        root.Children.Add(RunButtons(_start, _cancelScan, _close));
        Content = root;

        BindRun(_run, _inputs, _start, _close, _cancelScan);

        // A null info or a missing settings node leaves s null, so every J call below falls back
        // to its stated default.
        var s = info?["settings"];
        _ranges.Text = string.Join(Environment.NewLine, J.Strings(s, "ranges"));
        _seeds.Text = string.Join(", ", J.Strings(s, "seeds"));
        _gw.IsChecked = J.B(s, "useGateways", true);
        _sn.IsChecked = J.B(s, "useSubnets", false);
        _lldp.IsChecked = J.B(s, "followLldp", true);
        _disc.IsChecked = J.B(s, "discovery", true);
        { var av = J.I(s, "maxAttempts", 5); _maxAtt.Text = (av > 0 ? av : 5).ToString(); }
        _creds.Configure(J.Strings(s, "credOrder"), J.Strings(s, "credOff"));
        { var mx = J.I(s, "maxSwitches", 200); _max.Text = (mx > 0 ? mx : 200).ToString(); }
        var gws = J.Strings(info, "gateways").ToList();
        var gstr = gws.Count == 0 ? Lang.T("keine bekannt") : string.Join(", ", gws);
        // Keeps the checkbox label short; for example, a 75-character gateway list is cut to its
        // first 60 characters plus an ellipsis.
        if (gstr.Length > 60) gstr = gstr[..60] + " …";
        _gw.Content = Lang.F("Gateways der Server als Startpunkte ({0})", gstr);
        _sn.Content = Lang.F("Server-Subnetze durchsuchen ({0} × /24)", J.A(info, "subnets").Count);
        SetModule(J.B(info, "poshSsh", false), J.S(info, "poshVersion", ""));
        _vaultHint.Visibility = Visibility.Collapsed;

        // These handlers are async lambdas, so each handler catches its own exceptions and shows
        // them in _err.
        _btnInstall.Click += async (_, _) => await Install();
        _start.Click += async (_, _) => await Start();
    }

    /// <summary>
    /// Shows the installed version when ok is true; otherwise the install button is shown so the
    /// module can be added.
    /// </summary>
    private void SetModule(bool ok, string ver)
    {
        _modText.Text = ok ? Lang.F("Posh-SSH {0} ist installiert.", ver) :
            Lang.T("Posh-SSH fehlt – ohne das Modul ist nur die Discovery (Portscan) möglich, Switches können nicht gelesen werden.");
        _btnInstall.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task Install()
    {
        if (MessageBox.Show(this,
                Lang.T("Posh-SSH aus der PowerShell Gallery für den aktuellen Benutzer installieren?\n\nEs wird ggf. der NuGet-Paketanbieter nachinstalliert und danach\nInstall-Module Posh-SSH -Scope CurrentUser ausgeführt (Internetzugang nötig)."),
                Lang.T("Modul installieren"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The button is disabled and a wait cursor is shown until the finally block, which blocks
        // a second install during the call.
        _btnInstall.IsEnabled = false; Cursor = Cursors.Wait;
        try
        {
            var r = await AppState.Engine.Call("installModule", new { name = "Posh-SSH" });
            if (!J.B(r, "installed", false))
                MessageBox.Show(this, J.S(r, "message", ""), "Installation", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Module status is queried again whatever the install result, so the hint reflects the
            // engine's actual state.
            var inf = await AppState.Engine.Call("netScanInfo", null);
            SetModule(J.B(inf, "poshSsh", false), J.S(inf, "poshVersion", ""));
        }
        catch (Exception e) { ScanUi.ShowError(_err, e.Message); }
        finally { _btnInstall.IsEnabled = true; Cursor = null; }
    }

    private async Task Start()
    {
        ScanUi.ShowError(_err, null);
        // Invalid or non-positive input falls back to a default; for example, "abc" or "0" becomes
        // 200.
        if (!int.TryParse(_max.Text.Trim(), out var mx) || mx < 1) mx = 200;
        if (!int.TryParse(_maxAtt.Text.Trim(), out var ma) || ma < 1) ma = 5;
        // Attempts are clamped to 1–10; for example, "15" parses, passes the lower check and
        // becomes 10, while "0" becomes 5.
        ma = Math.Min(ma, 10);
        var args = new JsonObject
        {
            ["ranges"] = new JsonArray(ScanUi.SplitList(_ranges.Text).Select(x => (JsonNode)x).ToArray()),
            ["seeds"] = new JsonArray(ScanUi.SplitList(_seeds.Text).Select(x => (JsonNode)x).ToArray()),
            ["useGateways"] = _gw.IsChecked == true,
            ["useSubnets"] = _sn.IsChecked == true,
            ["followLldp"] = _lldp.IsChecked == true,
            ["discovery"] = _disc.IsChecked == true,
            ["maxSwitches"] = mx,
            ["maxAttempts"] = ma,
            ["credOff"] = _creds.OffKeys,
            ["diagnose"] = _diag.IsChecked == true,
        };
        // Start is disabled for the duration of this call, so a double click cannot send netScan
        // twice.
        _start.IsEnabled = false;
        try
        {
            _run.ShowStarting("net", Lang.T("Starte den Netzwerk-Scan …"));
            // Credentials are prepared only after the run panel shows the starting state and are
            // added to args separately. Disabled entries travel as credOff keys.
            args["creds"] = await _creds.PrepareAsync();
            await AppState.Engine.Call("netScan", args);
            // Reached only after netScan succeeds, so credentials are marked as used only for a
            // scan that actually started.
            _creds.MarkUsed(null, true);
            Started = true;
            _run.Track("net", true);
        }
        catch (Exception e) { _run.Reset(); ScanUi.ShowError(_err, e.Message); }
        finally { _start.IsEnabled = true; }
    }

    /// <summary>Zeigt einen bereits laufenden Scan an.</summary>
    public void AttachRunning() { Started = true; _run.Track("net", false); }

    internal Task<string> SelfTestRunAsync(string dir)
    {
        // Nur die Discovery auf der Testnetz-Adresse laufen lassen.
        _ranges.Text = "";
        _seeds.Text = "192.0.2.10";
        // Turns off every active credential, so this self-test run sends no SSH logins and relies
        // on discovery alone.
        foreach (var c in _creds.Active.ToList()) c.Use = false;
        _creds.Refresh();
        _gw.IsChecked = false; _sn.IsChecked = false; _disc.IsChecked = true;
        return ScanSelfTest.RunAndSnap(this, _run, Start, dir, "dlg_netscan_run", 240);
    }

    internal Task<string> SelfTestCredsRunAsync(string dir, string seeds)
    {
        // Nur SSH gegen die angegebenen Switches anstoßen.
        _ranges.Text = "";
        _seeds.Text = seeds;
        // All other address sources are switched off, so only the given seeds are contacted with
        // the credentials as currently configured.
        _gw.IsChecked = false; _sn.IsChecked = false; _disc.IsChecked = false; _lldp.IsChecked = false;
        return ScanSelfTest.RunAndSnap(this, _run, Start, dir, "dlg_netscan_creds_run", 240);
    }

    internal Vault.SshCredList TestCreds => _creds;

    internal static StackPanel RunButtons(Button start, Button cancelScan, Button close)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault lets Enter trigger start, and IsCancel lets Escape trigger close.
        start.IsDefault = true; close.IsCancel = true;
        p.Children.Add(start); p.Children.Add(cancelScan); p.Children.Add(close);
        return p;
    }

    internal static void BindRun(RunStatePanel run, UIElement inputs, Button start, Button close, Button cancelScan)
    {
        // Close looks up whichever window contains the button, so the helper needs no window
        // reference of its own.
        close.Click += (_, _) => Window.GetWindow(close)?.Close();
        run.BindButtons(close, cancelScan);
        run.StateChanged += s =>
        {
            inputs.IsEnabled = !run.Busy;
            start.Visibility = run.Busy ? Visibility.Collapsed : Visibility.Visible;
            // After any finished run, whether done, failed or canceled, the start button is
            // relabelled for a repeat scan.
            start.Content = s is RunStatePanel.State.Done or RunStatePanel.State.Failed or RunStatePanel.State.Canceled ? Lang.T("Erneut scannen") : Lang.T("Scan starten");
        };
    }
}
