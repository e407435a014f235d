/*
 * Dialog that collects server addresses, credentials and a certificate option, then asks the
 * engine to start a virtualization scan. The constructor pre-fills fields from the last run's
 * `settings` in `info` and shows whether the required module is installed. `Install` installs the
 * module and re-reads its state. `Start` sends the arguments to the engine and, once accepted,
 * hands progress display to `_run`. The self-test methods fill placeholder inputs and drive
 * `Start` and the cancel button directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using L = ValsaNex.Core.Lang;

namespace ValsaNex.Features.Scan;

public sealed class VmScanWindow : Window
{
    readonly TextBox _servers = new() { Height = 48, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Padding = new(6, 4, 6, 4) };
    readonly TextBox _user = new() { Padding = new(6, 5, 6, 5) };
    readonly RevealPasswordBox _pw = new() { Padding = new(6, 5, 6, 5) };
    readonly CheckBox _ignore = new() { Content = L.T("Selbstsignierte Zertifikate akzeptieren (nur für diese Sitzung)"), Margin = new(0, 0, 0, 12) };
    readonly TextBlock _modText = new();
    readonly TextBlock _vaultHint = ScanUi.VaultHint();
    readonly Button _btnInstall = new() { Content = L.T("PowerCLI installieren …"), Padding = new(10, 4, 10, 4), Margin = new(10, 0, 0, 0) };
    readonly TextBlock _err = ScanUi.Error();
    readonly Button _start, _close, _cancelScan;
    readonly RunStatePanel _run = new() { DoneNote = L.T("vCenter, Hosts und VMs stehen unter „Systeme“ (Filter VMware) und auf der Seite „VMware“.") };
    readonly StackPanel _inputs = new();
    readonly ValsaNex.Features.Vault.VaultPicker _pick;
    /// <summary>
    /// Set to true only by `Start` after the engine accepted the call, or by `AttachRunning`.
    /// </summary>
    public bool Started { get; private set; }

    public VmScanWindow(JsonNode info)
    {
        ScanUi.Theme(this);
        Title = "VMware-Scan (vCenter / ESXi)"; Width = 600; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        _start = ScanUi.Button(L.T("Scan starten"), true, 110); _close = ScanUi.Button(L.T("Abbrechen"), false, 110);
        _cancelScan = ScanUi.Button(L.T("Scan abbrechen"), false, 130);

        var panel = new StackPanel { Margin = new(24, 20, 24, 20) };
        panel.Children.Add(ScanUi.Title(L.T("vCenter bzw. ESXi-Hosts lesen")));
        panel.Children.Add(ScanUi.Muted(L.T("Hosts, Cluster (HA/DRS), Datastores, VMs (Snapshots, Tools), vSwitches/Portgruppen/VLANs, pNIC → Switchport (CDP/LLDP), Alarme, Lizenzen, Zertifikate. Nur lesend (PowerCLI Get-*). Das Kennwort wird nicht gespeichert.")));
        // `panel` temporarily points at `_inputs` so the fields below land in that stack. It is
        // then restored and `_inputs` added as one block, which lets `BindRun` swap the whole
        // input area against the run panel.
        var body = panel;
        panel = _inputs;
        panel.Children.Add(ScanUi.Field(L.T("vCenter- oder ESXi-Adressen (Komma/Zeile; bei vCenter reicht das vCenter)"), _servers, 12));
        var vrow = new Grid { Margin = new(0, 0, 0, 10) };
        vrow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        vrow.ColumnDefinitions.Add(new() { Width = new(12) });
        vrow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        _pick = new ValsaNex.Features.Vault.VaultPicker("vm", _pw, _user, "Gespeicherte Zugangsdaten")
        {
            Target = () => ScanUi.SplitList(_servers.Text).FirstOrDefault() ?? ""
        };
        _pick.Picked += (e, byUser) =>
        {
            // A saved target overwrites the server field only when the user picked the entry or
            // the field is blank, and the certificate option is copied with it. Any non-null pick
            // hides the vault hint.
            if (e != null && (byUser || _servers.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target)) { _servers.Text = e.Target; _ignore.IsChecked = e.IgnoreCert; }
            if (e != null) _vaultHint.Visibility = Visibility.Collapsed;
        };
        panel.Children.Add(_pick);
        // The password cell shows the picker's `SecretField`. Column 1 is a fixed 12-px gap, so
        // the password sits in column 2.
        var uEl = ScanUi.Field(L.T("Benutzer"), _user, 0); var pEl = ScanUi.Field(L.T("Kennwort"), _pick.SecretField, 0); Grid.SetColumn(pEl, 2);
        vrow.Children.Add(uEl); vrow.Children.Add(pEl);
        vrow.Margin = new(0, 0, 0, 4); panel.Children.Add(vrow);
        panel.Children.Add(new TextBlock { Text = L.T("z. B. administrator@vsphere.local oder besser ein eigenes Nur-Lesen-Konto (Rolle „Read-only“ auf vCenter-Ebene)."), Opacity = .7, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) });
        panel.Children.Add(_vaultHint);
        panel.Children.Add(_ignore);
        panel.Children.Add(ScanUi.InfoBox(_modText, _btnInstall));
        panel = body;
        panel.Children.Add(_inputs);
        panel.Children.Add(_run);
        panel.Children.Add(_err);
        panel.Children.Add(NetScanWindow.RunButtons(_start, _cancelScan, _close));
        Content = panel;
        NetScanWindow.BindRun(_run, _inputs, _start, _close, _cancelScan);

        // Vorbelegen: der letzte Lauf, nicht ein Gerät aus den Systemen
        var s = info?["settings"];
        var srv = s?["servers"];
        // Saved servers may be an array or a single string. An array such as ["a","b"] becomes "a,
        // b".
        _servers.Text = srv is JsonArray ? string.Join(", ", J.Strings(s, "servers")) : J.S(s, "servers", "");
        _user.Text = J.S(s, "user", "");
        // The certificate option defaults to checked when the settings lack it.
        _ignore.IsChecked = J.B(s, "ignoreCert", true);
        SetModule(J.B(info, "powerCli", false), J.S(info, "powerCliVersion", ""));
        string vault = J.S(info, "vaultUser", "");
        ScanUi.BindVaultHint(_vaultHint, _user, vault);
        _btnInstall.Click += async (_, _) => await Install();
        _start.Click += async (_, _) => await Start();
        // If a user is pre-filled and differs from the vault user, the password box gets focus. If
        // no user is set, the server box gets focus. Otherwise focus is left alone.
        ContentRendered += (_, _) => { if (_user.Text.Length > 0 && vault != _user.Text.Trim()) _pw.Focus(); else if (_user.Text.Length == 0) _servers.Focus(); };
    }

    void SetModule(bool ok, string ver)
    {
        _modText.Text = ok ? L.F("VMware PowerCLI ist installiert ({0}).", ver) : L.T("VMware PowerCLI fehlt – wird für den VMware-Scan benötigt.");
        _btnInstall.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
    }

    async Task Install()
    {
        if (MessageBox.Show(this, L.T("VMware PowerCLI aus der PowerShell Gallery für den aktuellen Benutzer installieren?\n\nInstall-Module VMware.PowerCLI -Scope CurrentUser (ca. 100–200 MB, Internetzugang nötig; Fallback: VCF.PowerCLI)."), L.T("Modul installieren"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _btnInstall.IsEnabled = false; Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var r = await AppState.Engine.Call("installModule", new { name = "PowerCLI" });
            // A failed install shows the engine's message, but the module state is re-queried
            // either way so the label and button match what is actually installed.
            if (!J.B(r, "installed", false)) MessageBox.Show(this, J.S(r, "message", ""), "Installation", MessageBoxButton.OK, MessageBoxImage.Warning);
            var info = await AppState.Engine.Call("vmScanInfo");
            SetModule(J.B(info, "powerCli", false), J.S(info, "powerCliVersion", ""));
        }
        catch (Exception ex) { ScanUi.ShowError(_err, ex.Message); }
        finally { _btnInstall.IsEnabled = true; Cursor = null; }
    }

    async Task Start()
    {
        ScanUi.ShowError(_err, null);
        // The arguments, including the typed password, are captured before the vault step runs.
        // `SplitList` entries become separate array elements.
        var args = new JsonObject
        {
            ["servers"] = new JsonArray(ScanUi.SplitList(_servers.Text).Select(x => (JsonNode)x).ToArray()),
            ["user"] = _user.Text.Trim(),
            ["password"] = _pw.Password,
            ["ignoreCert"] = _ignore.IsChecked == true
        };
        _start.IsEnabled = false;
        try
        {
            _run.ShowStarting("vm", L.T("Starte den VMware-Scan …"));
            // `PrepareAsync` runs only when no password was typed, and `fromVault` is true only if
            // it succeeds.
            bool fromVault = _pw.Password.Length == 0 && await _pick.PrepareAsync();
            await AppState.Engine.Call("vmScan", args);
            // The password is cleared only after the engine accepted the call. On an exception the
            // run panel is reset, the error is shown and the input is kept.
            _pw.Clear();
            if (fromVault) _pick.MarkResult(true);
            Started = true; _run.Track("vm", true);
        }
        catch (Exception ex) { _run.Reset(); ScanUi.ShowError(_err, ex.Message); }
        finally { _start.IsEnabled = true; }
    }

    /// <summary>
    /// Takes over a scan already running, passing false to `Track` where `Start` passes true.
    /// </summary>
    public void AttachRunning() { Started = true; _run.Track("vm", false); }

    internal Task<string> SelfTestRunAsync(string dir)
    {
        _servers.Text = "vcenter.example.invalid"; _user.Text = "selbsttest@vsphere.local"; _pw.Password = "Selbsttest"; return ScanSelfTest.RunAndSnap(this, _run, Start, dir, "dlg_vmscan_run");
    }

    internal async Task<string> SelfTestCancelAsync(string dir, Func<string> others)
    {
        _servers.Text = "vcenter.example.invalid"; _user.Text = "selbsttest@vsphere.local"; _pw.Password = "Selbsttest";
        var run = Start();
        // Waits up to 150 × 100 ms = 15 s for the running state, then 1.2 s more, then clicks the
        // cancel button by raising its Click event.
        for (int i = 0; i < 150 && _run.Current != RunStatePanel.State.Running; i++) await Task.Delay(100);
        await Task.Delay(1200);
        _cancelScan.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Waits up to 30 s for the panel to stop being busy, then awaits the `Start` task so its
        // exception handling has finished before the screenshot.
        for (int i = 0; i < 300 && _run.Busy; i++) await Task.Delay(100);
        await run;
        await Task.Delay(300);
        await ScanSelfTest.Snap(this, Path.Combine(dir, "dlg_vmscan_cancel.png"));
        return L.F("{0} · andere Scans danach: {1}", _run.Describe(), others());
    }
}
