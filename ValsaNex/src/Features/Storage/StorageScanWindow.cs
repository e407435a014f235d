using System.Text.Json.Nodes;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Core.UI;
using ValsaNex.Features.Vault;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.Storage;

/// <summary>Storage-Systeme (Synology DSM, HPE Alletra …): Hersteller, Adresse, Konto aus dem Tresor, Test und Scan – nur lesend.</summary>
public sealed class StorageScanWindow : ApiScanWindow
{
    readonly ComboBox _vendor = new() { Padding = new System.Windows.Thickness(6, 4, 6, 4), Margin = new System.Windows.Thickness(0, 0, 0, 10) };
    readonly ContentControl _pickHost = new(), _secretHost = new();
    readonly TextBlock _about = ScanUi.Muted("");
    readonly StackPanel _urlField, _userField;
    // One picker per vendor: the vault kind is the vendor key.
    readonly Dictionary<string, (VaultPicker P, RevealPasswordBox S)> _picks = new();
    StorageVendor _v = StorageVendors.All[0];

    public StorageScanWindow(JsonNode info, string? vendor) : base(info, "storage", "storageScan", "storageTest",
        Lang.T("Storage (Synology, HPE Alletra) einrichten / scannen …"), Lang.T("Storage (Synology, HPE Alletra) einrichten / scannen …"),
        Lang.T("NAS bzw. Array – nur lesend (DSM Web API, NimbleOS-REST-API, WSAPI)"))
    {
        NeedTarget = Lang.T("Bitte die Adresse des Storage-Systems angeben (z. B. nas01.firma.local oder https://192.0.2.20:5001).");
        Connecting = Lang.T("Verbindung …");
        Starting = Lang.T("Starte den Storage-Scan …");
        ((TextBlock)IgnoreCert.Content).Text = Lang.T("Zertifikat nicht prüfen (selbstsigniertes Gerätezertifikat) – der Fingerabdruck wird beim ersten Test gemerkt und danach erzwungen");
        ((TextBlock)Capture.Content).Text = Lang.T("Rohantworten mitschreiben (Testmodus) – maskierte JSON-Antworten je Bereich, landen im Log-Paket");
        foreach (var v in StorageVendors.All) _vendor.Items.Add(new ComboBoxItem { Content = v.Title, Tag = v });
        // A preset vendor fixes the dialog to that system; otherwise the vendor is chosen here.
        if (StorageVendors.Get(vendor ?? "") is { } fixedV) _v = fixedV;
        else Inputs.Children.Add(_vendor);
        Inputs.Children.Add(_about);
        Inputs.Children.Add(_urlField = ScanUi.Field("", Url));
        Inputs.Children.Add(_pickHost);
        Inputs.Children.Add(_userField = ScanUi.Field("", User));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Kennwort"), _secretHost));
        Inputs.Children.Add(IgnoreCert); Inputs.Children.Add(Capture); Inputs.Children.Add(Save); Inputs.Children.Add(TestButton);
        _vendor.SelectionChanged += (_, _) => { if (_vendor.SelectedItem is ComboBoxItem { Tag: StorageVendor v }) Use(v); };
        // Selecting raises SelectionChanged, which fills the fields for the vendor.
        _vendor.SelectedIndex = StorageVendors.All.ToList().IndexOf(_v);
    }

    /// <summary>Hersteller wählen: Texte, Tresor-Auswahl und gemerkte Systeme dieses Herstellers.</summary>
    void Use(StorageVendor v)
    {
        _v = v;
        if (!_picks.TryGetValue(v.Key, out var p))
        {
            var s = new RevealPasswordBox { Padding = new System.Windows.Thickness(6, 5, 6, 5) };
            _picks[v.Key] = p = (NewPicker(v.Key, s, User), s);
        }
        Pick = p.P; Secret = p.S;
        _pickHost.Content = Pick; _secretHost.Content = Pick.SecretField;
        _about.Text = v.Access + "\n" + v.Description;
        ((TextBlock)_urlField.Children[0]).Text = v.AddressHint;
        ((TextBlock)_userField.Children[0]).Text = v.UserHint;
        Area = "Storage (" + v.Short + ")";
        Url.Items.Clear(); Tested = null;
        FillTargets(J.A(Info?["settings"], "systems").Where(x => string.Equals(J.S(x, "vendor"), v.Key, StringComparison.OrdinalIgnoreCase)));
    }

    protected override JsonObject Args(string target) => new()
    {
        ["vendor"] = _v.Key, ["url"] = target, ["user"] = User.Text.Trim(), ["ignoreCert"] = IgnoreCert.IsChecked == true, ["capture"] = Capture.IsChecked == true
    };

    protected override string VaultKey(string target) => StorageVendors.Key(_v.Key, target);

    protected override string Describe(JsonNode? r) =>
        $"{(J.S(r, "name").Length > 0 ? J.S(r, "name") : J.S(r, "host"))}: {J.S(r, "product")} {J.S(r, "version")}".Trim();
}
