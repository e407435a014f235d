/*
 * Lets the user enter a console address and an API token, either typed or taken from the vault
 * through the picker, then tests the connection with the engine's "sccTest" call and lists the
 * returned domains as check boxes. The box settings follow the remembered selection for that
 * console. StartAsync sends the tested address and the uuids of the checked domains to "sccScan"
 * and hands progress to the run panel. _tested links the two steps: StartAsync runs the test
 * itself while it is empty, and stops if the test fails.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Scan;

/// <summary>Cisco Security Cloud Control (cdFMC): Konsole testen, Domänen wählen (wie gemerkt), Scan starten.</summary>
public sealed class SccScanWindow : Window
{
    readonly TextBox _url = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly RevealPasswordBox _token = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly VaultPicker _pick;
    readonly StackPanel _doms = new() { Margin = new Thickness(0, 0, 0, 10) };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    readonly TextBlock _err = ScanUi.Error();
    readonly Button _test = ScanUi.Button(Lang.T("Verbindung testen"), false, 150), _start = ScanUi.Button(Lang.T("Scan starten"), true, 120),
        _close = ScanUi.Button(Lang.T("Abbrechen"), false, 110), _cancelScan = ScanUi.Button(Lang.T("Scan abbrechen"), false, 130);
    readonly RunStatePanel _run = new() { DoneNote = Lang.T("Die Firewalls stehen unter „Systeme“ und auf der Seite „Firewalls“.") };
    readonly StackPanel _inputs = new();
    readonly JsonNode? _info;
    /// <summary>
    /// Address confirmed by the last successful test; empty means no test has succeeded yet.
    /// </summary>
    string _tested = "";
    public bool Started { get; private set; }

    public SccScanWindow(JsonNode? info)
    {
        _info = info;
        ScanUi.Theme(this);
        Title = "Cisco Security Cloud Control"; Width = 600; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(Lang.T("Firewalls über Security Cloud Control lesen")));
        root.Children.Add(ScanUi.Muted(Lang.T("Liest Geräte, Richtlinien, Objekte und NAT der gewählten Domänen über die API – nur lesend. Das API-Token kommt aus dem Tresor.")));
        _inputs.Children.Add(ScanUi.Field(Lang.T("Adresse (SCC-API der Region oder cdFMC-Hostname)"), _url));
        _pick = new VaultPicker("scc", _token, null, Lang.T("Gespeichertes Token")) { Target = () => _url.Text.Trim() };
        // Only a choice the user makes, from an entry with a target, replaces the typed address.
        _pick.Picked += (e, byUser) => { if (e != null && byUser && !string.IsNullOrEmpty(e.Target)) _url.Text = e.Target; };
        _inputs.Children.Add(_pick);
        _inputs.Children.Add(ScanUi.Field(Lang.T("API-Token"), _pick.SecretField));
        _inputs.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 0, 0, 8), Children = { _test } });
        _inputs.Children.Add(_status);
        _inputs.Children.Add(_doms);
        root.Children.Add(_inputs);
        root.Children.Add(_run);
        root.Children.Add(_err);
        root.Children.Add(NetScanWindow.RunButtons(_start, _cancelScan, _close));
        Content = root;
        NetScanWindow.BindRun(_run, _inputs, _start, _close, _cancelScan);
        // Prefilled from the url of the first stored console; with no console the field stays
        // empty.
        _url.Text = J.S(J.A(info?["settings"], "consoles").FirstOrDefault(), "url");
        _test.Click += async (_, _) => await TestAsync();
        _start.Click += async (_, _) => await StartAsync();
    }

    /// <summary>Verbindung testen und die Domänen anbieten – wie gemerkt, sonst alle.</summary>
    async Task TestAsync()
    {
        ScanUi.ShowError(_err, null);
        var url = _url.Text.Trim();
        if (url.Length == 0) { ScanUi.ShowError(_err, Lang.T("Bitte die Adresse angeben (SCC-API der Region oder cdFMC-Hostname).")); return; }
        _test.IsEnabled = false;
        try
        {
            var token = _token.Password;
            // A typed token takes precedence. The vault entry is prepared only when the field is
            // empty, and fromVault records whether the picker is told the outcome.
            bool fromVault = token.Length == 0 && await _pick.PrepareAsync();
            JsonNode? r;
            try { r = await AppState.Engine.Call("sccTest", new JsonObject { ["url"] = url, ["token"] = token }); }
            catch { if (fromVault) _pick.MarkResult(false); throw; }
            _token.Clear();
            if (fromVault) _pick.MarkResult(true);
            // The console url returned by the engine replaces the typed address and is what the
            // scan later uses; the typed value is kept only when no url is returned.
            _tested = J.S(r?["console"], "url", url);
            var domains = J.A(r, "domains").ToList();
            var rem = Remembered.SccDomains(_info, _tested);
            // Remembered domains count only while one of them is still offered.
            bool useRem = domains.Any(d => rem.Contains(J.S(d, "uuid")));
            _doms.Children.Clear();
            foreach (var d in domains)
                _doms.Children.Add(new CheckBox { Content = J.S(d, "name"), Tag = J.S(d, "uuid"), IsChecked = !useRem || rem.Contains(J.S(d, "uuid")), Margin = new Thickness(0, 2, 0, 2) });
            _status.Text = Lang.F("✓ {0}: {1} Domäne(n)", _tested, domains.Count);
        }
        catch (Exception ex) { _status.Text = ""; ScanUi.ShowError(_err, ScanUi.EngineError(ex)); }
        finally { _test.IsEnabled = true; }
    }

    async Task StartAsync()
    {
        ScanUi.ShowError(_err, null);
        // A failed test leaves _tested empty, so the second check ends the start without a scan.
        if (_tested.Length == 0) await TestAsync();
        if (_tested.Length == 0) return;
        // Each box's Tag holds the domain uuid. With nothing checked, an empty array is sent.
        var doms = _doms.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (JsonNode?)(string?)c.Tag).ToArray();
        _run.ShowStarting("scc", Lang.T("Starte den Cisco-Scan …"));
        try
        {
            // The scan uses the tested address, not the current text, so an edit after the test
            // has no effect until the user tests again.
            await AppState.Engine.Call("sccScan", new JsonObject { ["url"] = _tested, ["domains"] = new JsonArray(doms) });
            Started = true;
            // Started is set only after the engine accepted the call. On an error the panel is
            // reset instead.
            _run.Track("scc", true);
        }
        catch (Exception ex) { _run.Reset(); ScanUi.ShowError(_err, ScanUi.EngineError(ex)); }
    }

    /// <summary>Zeigt einen bereits laufenden Scan an.</summary>
    public void AttachRunning() { Started = true; _run.Track("scc", false); }

    /// <summary>Selbsttest: Konsole testen und zählen, wie viele der angebotenen Domänen vorausgewählt sind.</summary>
    internal async Task<(int Chosen, int Total)> TestRememberedAsync(string url)
    {
        _url.Text = url;
        await TestAsync();
        var boxes = _doms.Children.OfType<CheckBox>().ToList();
        // Returns (checked, offered), e.g. (2, 5) when two of five domains are preselected.
        return (boxes.Count(b => b.IsChecked == true), boxes.Count);
    }
}
