/*
 * Drives the storage tab of the setup wizard. LoadStorageInfoAsync fetches the storage scan info
 * from the engine into _stInfo and then asks for the storage page to be rebuilt. StSystems and
 * StHasCred both read that cached object to list configured systems and decide whether a
 * vendor/URL pair already has a credential. StPick lazily builds one vault picker per vendor,
 * together with its password box, and keeps both for reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Wizard;

public sealed partial class SetupWizardWindow : Window
{
    // Speichersysteme (Speicher-Tab)
    JsonObject? _stInfo;
    private string? _stEdit, _stEditUrl;
    bool _stPicking;
    readonly ComboBox _stUrl;
    readonly TextBox _stUser;
    readonly CheckBox _stIgnore;
    /// <summary>
    /// Filled together with _stPicks inside StPick, so a vendor's password box and its picker are
    /// created as a pair.
    /// </summary>
    readonly Dictionary<string, Core.RevealPasswordBox> _stPws = new();
    readonly Dictionary<string, Vault.VaultPicker> _stPicks = new();
    readonly Dictionary<string, (St st, string msg)> _stResults = new();

    readonly List<Step> _steps;
    readonly Group _fw;
    readonly Group _vg;
    int _i;
    JsonObject? _info;
    readonly StackPanel _nav;
    readonly TextBlock _stepNo;
    readonly TextBlock _title;
    readonly TextBlock _sub;
    readonly ContentControl _host;
    readonly Border _resBox;
    readonly TextBlock _resIcon;
    readonly TextBlock _resText;
    readonly ProgressBar _busy;
    readonly TextBlock _busyText;
    readonly DispatcherTimer _busyTimer;
    DateTime _busyStart;
    string? _busyWhat;
    readonly Button _back;
    readonly Button _skip;
    readonly Button _test;
    readonly Button _next;
    readonly Button _scanNow;
    bool _busyFlag;
    readonly CheckBox _save;

    readonly ComboBox _ufUrl;
    readonly TextBox _ufUser;
    readonly TextBox _ufToken;
    readonly Core.RevealPasswordBox _ufPw;
    readonly CheckBox _ufIgnore;
    readonly StackPanel _ufSites;
    JsonObject? _ufInfo;
    readonly RadioButton _ufModeLocal;
    readonly RadioButton _ufModeCloud;
    readonly Core.RevealPasswordBox _ufKey;
    readonly CheckBox _ufProxy;
    bool _ufModeSet;
    (int, int) _ufRemembered;

    readonly ComboBox _scUrl;
    readonly Core.RevealPasswordBox _scToken;
    readonly StackPanel _scDoms;
    JsonObject? _scInfo;
    string? _scTested;

    readonly ComboBox _soUrl;
    readonly TextBox _soUser;
    readonly Core.RevealPasswordBox _soPw;
    readonly CheckBox _soIgnore;
    readonly TextBlock _soNote;
    JsonObject? _soInfo;
    JsonObject? _pfInfo;
    string? _soTested;
    VaultPicker? _soPick;

    readonly ComboBox _vrUrl;
    readonly TextBox _vrUser;
    readonly Core.RevealPasswordBox _vrPw;
    readonly CheckBox _vrIgnore;
    readonly TextBlock _vrNote;
    JsonObject? _vrInfo;
    string? _vrTested;
    VaultPicker? _vrPick;

    readonly ComboBox _duHost;
    readonly TextBox _duIkey;
    readonly Core.RevealPasswordBox _duSkey;
    readonly TextBlock _duNote;
    JsonObject? _duInfo;
    string? _duTested;
    VaultPicker? _duPick;

    readonly ComboBox _ptTenant;
    readonly TextBox _ptClient;
    readonly Core.RevealPasswordBox _ptSecret;
    readonly TextBlock _ptNote;
    JsonObject? _ptInfo;
    string? _ptTested;
    VaultPicker? _ptPick;

    readonly Bmc.BmcSetupPanel _bmc;
    JsonObject? _bmcInfo;
    bool _bmcLoading;

    readonly Linux.LinuxTargetList _lxTargets;
    readonly TextBox _lxUser;
    readonly TextBlock _lxKeyState;
    JsonObject? _lxInfo;
    VaultPicker? _lxPick;

    readonly TextBox _adDomain;
    readonly TextBox _adUser;
    readonly Core.RevealPasswordBox _adPw;
    readonly CheckBox _adSso;
    readonly CheckBox _adLoad;

    readonly TextBox _swHost;
    readonly SshCredList _swCreds;
    readonly TextBox _swRanges;
    readonly TextBlock _swMod;
    readonly Button _swInstall;

    readonly TextBox _vmServers;
    readonly TextBox _vmUser;
    readonly Core.RevealPasswordBox _vmPw;
    readonly CheckBox _vmIgnore;
    readonly TextBlock _vmMod;
    readonly Button _vmInstall;

    readonly TextBox _enTenant;
    readonly CheckBox _enDevice;
    readonly TextBlock _enApp;
    readonly Button _enSetup;
    readonly Button _enDelete;
    JsonObject? _enAppInfo;

    VaultPicker? _adPick;
    VaultPicker? _vmPick;
    VaultPicker? _ufPick;
    VaultPicker? _ufKeyPick;
    VaultPicker? _scPick;
    readonly bool _overview;
    FrameworkElement? _brand;
    Grid? _root;
    int _single;
    readonly CheckBox _swDiag;

    readonly ComboBox _pxUrl;
    readonly TextBox _pxToken;
    readonly Core.RevealPasswordBox _pxSecret;
    readonly CheckBox _pxIgnore;
    readonly TextBlock _pxNote;
    JsonObject? _pxInfo;
    string? _pxTested;
    VaultPicker? _pxPick;

    readonly TextBox _hvHosts;
    JsonObject? _hvInfo;
    readonly TextBlock _swNote;
    readonly TextBlock _vmNote;
    readonly TextBlock _ufNote;
    readonly TextBlock _scNote;
    readonly List<NavGroup> _navGroups;
    int _navOpenCat;
    bool _swCredsConfigured;

    /// <summary>
    /// Returns the cached picker for the vendor when there is one. Otherwise it creates a password
    /// box, stores it in _stPws, and builds the picker around that same box and the shared user
    /// field before caching it.
    /// </summary>
    VaultPicker StPick(string vendor)
    {
        if (_stPicks.TryGetValue(vendor, out var p)) return p;
        var pw = _stPws[vendor] = Pw();
        p = new VaultPicker(vendor, pw, _stUser, Core.Lang.T("Gespeicherter Zugang"))
        {
            Target = () => _stUrl.Text.Trim(),
        };
        p.Picked += (e, byUser) =>
        {
            // A null entry is ignored. A pick not made by the user only applies when the URL field
            // is empty, so a typed URL survives. For example, with "nas1" entered, an automatic
            // pick changes nothing, but a user pick replaces it.
            if (e == null || (!byUser && _stUrl.Text.Trim().Length > 0)) return;
            // The URL and the certificate checkbox are only overwritten when the entry carries a
            // target. An entry with an empty target leaves both fields as they are.
            if (!string.IsNullOrEmpty(e.Target)) { _stUrl.Text = e.Target; _stIgnore.IsChecked = e.IgnoreCert; }
        };
        return _stPicks[vendor] = p;
    }

    /// <summary>
    /// Reads settings.systems from the cached info and drops entries whose url is missing or empty,
    /// because S falls back to "" for them.
    /// </summary>
    IEnumerable<JsonNode> StSystems() => ((IEnumerable<JsonNode>)Core.J.A(_stInfo?["settings"], "systems"))
        .Where(s => Core.J.S(s, "url", "").Length > 0);

    // ---------------- Speicher ----------------
    async Task LoadStorageInfoAsync()
    {
        // The result is cast with "as", so a result that is not a JSON object leaves _stInfo null.
        // On an exception the error is logged and the method returns before the rebuild, keeping
        // the previous _stInfo.
        try { _stInfo = await Core.AppState.Engine.Call("storageScanInfo") as JsonObject; }
        catch (Exception ex) { Core.Log.Write("Storage-Einstellungen: " + ex.Message); return; }
        RebuildIf("storage");
    }

    bool StHasCred(string vendor, string url)
    {
        // Credentials are looked up under one key built from both vendor and URL, so the same
        // vendor at two URLs needs two entries.
        string key = Features.Storage.StorageVendors.Key(vendor, url);
        // In test mode every vendor/URL is reported as having a credential, and the key lists are
        // not consulted.
        if (Core.J.B(_stInfo, "testMode", false)) return true;
        var have = Core.J.Strings(_stInfo, "vaultKeys").Concat(Core.J.Strings(_stInfo, "sessionKeys"));
        // The key is first matched case-insensitively against the vault and session keys reported
        // by the engine. The local credential vault is only queried when it is unlocked.
        return have.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
            || (Core.CredentialVault.IsUnlocked && Core.CredentialVault.Get(key) != null);
    }
}
