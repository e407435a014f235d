using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Core.UI;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.UniFi;

/// <summary>UniFi: lokale Konsole (Network-Anwendung) oder Cloud (Site Manager) – Sites laden, wie gemerkt vorauswählen und scannen, nur lesend.</summary>
public sealed class UniFiScanWindow : ApiScanWindow
{
    readonly RadioButton _local = new() { Content = Lang.T("Lokale Konsole"), Margin = new Thickness(0, 0, 16, 8) }, _cloud = new() { Content = "Cloud (Site Manager)", Margin = new Thickness(0, 0, 0, 8) };
    readonly RevealPasswordBox _apiKey = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly CheckBox _proxy = Check(Lang.T("Über den Connector der Konsole lesen (Cloud)"));
    readonly StackPanel _localBox = new(), _cloudBox = new(), _sites = new() { Margin = new Thickness(0, 0, 0, 10) };

    public UniFiScanWindow(JsonNode info) : base(info, "unifi", "unifiScan", "unifiSites",
        Lang.T("UniFi (nur lesend)"), Lang.T("UniFi-Netzwerk lesen"),
        Lang.T("Liest Geräte, Access Points, Clients und Einstellungen der gewählten Sites – lokal über die Konsole oder über den Site Manager (Cloud), nur lesend."))
    {
        NeedTarget = Lang.T("Bitte die Adresse der UniFi-Konsole angeben.");
        Connecting = Lang.T("Verbindung …");
        Starting = Lang.T("Starte den UniFi-Scan …");
        Area = "UniFi";
        ((TextBlock)IgnoreCert.Content).Text = Lang.T("Zertifikat nicht prüfen (selbstsigniertes Gerätezertifikat – nur im eigenen Netz)");
        Pick = NewPicker("unifi", Secret, User);
        var cloudLoad = ScanUi.Button(Lang.T("Cloud-Sites laden"), false, 150);
        cloudLoad.HorizontalAlignment = HorizontalAlignment.Left; cloudLoad.Margin = new Thickness(0, 0, 0, 8);
        cloudLoad.Click += async (_, _) => await CloudSitesAsync();
        Inputs.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _local, _cloud } });
        _localBox.Children.Add(ScanUi.Field(Lang.T("Adresse der Konsole"), Url));
        _localBox.Children.Add(Pick);
        _localBox.Children.Add(ScanUi.Field(Lang.T("Benutzer (lokales Konto mit Leserechten)"), User));
        _localBox.Children.Add(ScanUi.Field(Lang.T("Kennwort"), Pick.SecretField));
        _localBox.Children.Add(IgnoreCert); _localBox.Children.Add(Save); _localBox.Children.Add(TestButton);
        _cloudBox.Children.Add(ScanUi.Field(Lang.T("API-Schlüssel (leer = aus dem Tresor)"), _apiKey));
        _cloudBox.Children.Add(_proxy); _cloudBox.Children.Add(cloudLoad);
        Inputs.Children.Add(_localBox); Inputs.Children.Add(_cloudBox); Inputs.Children.Add(_sites);
        TestButton.Content = Lang.T("Sites laden");
        _local.Checked += (_, _) => Mode(false); _cloud.Checked += (_, _) => Mode(true);
        FillTargets(J.A(info?["settings"], "consoles"));
        _proxy.IsChecked = J.B(info?["cloud"], "proxy");
        // Cloud first when only the cloud is remembered.
        bool cloud = J.A(info?["settings"], "consoles").Count == 0 && (J.Strings(info?["cloud"], "sites").Any() || J.S(info?["cloud"], "key").Length > 0);
        (cloud ? _cloud : _local).IsChecked = true;
    }

    void Mode(bool cloud)
    {
        _localBox.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        _cloudBox.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        _sites.Children.Clear(); Tested = null;
    }

    /// <summary>Öffnet mit der lokalen Konsole statt der Cloud.</summary>
    public void PreferLocal() => _local.IsChecked = true;

    /// <summary>Sites als Häkchen, gemerkte vorausgewählt (ohne gemerkte alle).</summary>
    void ShowSites(IEnumerable<(string Tag, string Text)> sites, HashSet<string> remembered)
    {
        _sites.Children.Clear();
        var list = sites.ToList();
        bool useRem = list.Any(s => remembered.Contains(s.Tag));
        foreach (var s in list)
            _sites.Children.Add(new CheckBox { Content = s.Text, Tag = s.Tag, IsChecked = !useRem || remembered.Contains(s.Tag), Margin = new Thickness(0, 2, 0, 2) });
    }

    async Task CloudSitesAsync()
    {
        ScanUi.ShowError(Err, null);
        try
        {
            var args = new JsonObject { ["proxy"] = _proxy.IsChecked == true };
            if (_apiKey.Password.Length > 0) args["apiKey"] = _apiKey.Password;
            JsonNode? r;
            try { r = await AppState.Engine.Call("unifiCloudSites", args); }
            finally { args["apiKey"] = null; }
            if (_apiKey.Password.Length > 0 && !TestMode) await VaultService.SaveAsync(this, VaultService.UniFiCloudEntry(_apiKey.Password));
            _apiKey.Clear();
            ShowSites(J.A(r, "consoles").SelectMany(c => J.A(c, "sites").Select(s => (J.S(c, "id") + "|" + J.S(s, "id"), J.S(c, "name") + " · " + J.S(s, "name")))), Remembered.UniFiCloud(Info));
            Status.Text = Lang.F("{0} Site(s)", _sites.Children.Count);
        }
        catch (Exception ex) { ScanUi.ShowError(Err, ScanUi.EngineError(ex)); }
    }

    JsonArray Chosen() => new(_sites.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (JsonNode?)(string?)c.Tag).ToArray());

    protected override JsonObject Args(string target) => new()
    {
        ["url"] = target, ["user"] = User.Text.Trim(), ["ignoreCert"] = IgnoreCert.IsChecked == true, ["sites"] = Chosen()
    };

    protected override string VaultKey(string target) => VaultService.UniFiKey(target);

    // The loaded sites are offered right away; the text is the short answer.
    protected override string Describe(JsonNode? r)
    {
        ShowSites(J.A(r, "sites").Select(s => (J.S(s, "name"), J.S(s, "desc").Length > 0 ? J.S(s, "desc") : J.S(s, "name"))), Remembered.UniFiLocal(Info, Url.Text.Trim()));
        return Lang.F("{0} Site(s)", _sites.Children.Count);
    }

    protected override async Task StartAsync()
    {
        if (_cloud.IsChecked != true) { await base.StartAsync(); return; }
        ScanUi.ShowError(Err, null);
        await RunAsync(new JsonObject { ["cloud"] = true, ["sites"] = Chosen(), ["proxy"] = _proxy.IsChecked == true }, "unifiCloudScan");
    }

    /// <summary>Selbsttest: Sites laden und zählen, wie viele davon vorausgewählt sind.</summary>
    internal async Task<(int Chosen, int Total)> TestRememberedAsync(bool cloud, string url = "")
    {
        (cloud ? _cloud : _local).IsChecked = true;
        if (cloud) await CloudSitesAsync();
        else { Url.Text = url; await TestAsync(); }
        var boxes = _sites.Children.OfType<CheckBox>().ToList();
        return (boxes.Count(b => b.IsChecked == true), boxes.Count);
    }
}
