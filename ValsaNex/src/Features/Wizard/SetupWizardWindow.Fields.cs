/*
 * Links the setup wizard's credential-vault pickers to the input fields of each setup step, and
 * provides small helpers for building controls. CreatePickers gives each step a VaultPicker tied
 * to its password and user boxes. A Target callback reads the step's host or URL field, and a
 * Picked handler writes the chosen entry's target back into the form. PickerOf maps a step key to
 * its picker, and VaultUse turns that picker's selected or suggested entry into a status line.
 * Field and Free put existing controls into labelled stacks, moving them out of any earlier
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Linux;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;
using Lang = ValsaNex.Core.Lang;

namespace ValsaNex.Features.Wizard;

public sealed partial class SetupWizardWindow : Window
{
    /// <summary>Argumente für den Sophos-Scan – nur nach erfolgreicher Prüfung.</summary>
    public JsonObject? SophosScanArgs =>
        !string.IsNullOrEmpty(_soTested)
            ? new JsonObject
            {
                ["url"] = _soTested, ["user"] = _soUser.Text.Trim(),
                ["ignoreCert"] = _soIgnore.IsChecked == true, ["capture"] = false,
            }
            : null;

    /// <summary>
    /// Uses the same 6,5,6,5 padding as Pw, so text and password inputs line up.
    /// </summary>
    private static TextBox Box()
        => new TextBox { Padding = new Thickness(6, 5, 6, 5) };

    private void CreatePickers()
    {
        _adPick = new VaultPicker("ad", _adPw, _adUser)
        {
            Target = () => _adDomain.Text.Trim()
        };
        // The domain is overwritten only when the user chose the entry or the field is still
        // empty, and only if the entry has a target. An automatic pick therefore never replaces a
        // domain that was already typed.
        _adPick.Picked += (e, byUser)
            => { if (e != null && (byUser || _adDomain.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target)) _adDomain.Text = e.Target; };

        _swCreds.TargetHint = () => ScanUi.SplitList(_swHost.Text).FirstOrDefault() ?? "";
        // Re-evaluates the Test button only while the switch step is current and nothing is busy.
        // The Count check keeps _steps[_i] in range, and a null CanTest means testing is allowed.
        _swCreds.Changed += () =>
        {
            if (_steps.Count > _i && _steps[_i].Key == "switch" && !_busyFlag)
                _test.IsEnabled = _steps[_i].CanTest == null || _steps[_i].CanTest!();
        };
        _vmPick = new VaultPicker("vm", _vmPw, _vmUser)
        {
            Target = () => ScanUi.SplitList(_vmServers.Text).FirstOrDefault() ?? ""
        };
        // Same rule as the AD picker, but the entry's IgnoreCert flag is also copied into the
        // certificate checkbox.
        _vmPick.Picked += (e, byUser) =>
        {
            if (e != null && (byUser || _vmServers.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target))
            { _vmServers.Text = e.Target; _vmIgnore.IsChecked = e.IgnoreCert; }
        };

        _ufPick = new VaultPicker("unifi", _ufPw, _ufUser)
        {
            Target = () => _ufUrl.Text.Trim()
        };
        _ufPick.Picked += (e, byUser)
            => { if (e != null && (byUser || _ufUrl.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target)) { _ufUrl.Text = e.Target; _ufIgnore.IsChecked = e.IgnoreCert; } };

        // The cloud key picker has no user box and no Target, and it gets no Picked handler, so
        // picking it fills only the key box.
        _ufKeyPick = new VaultPicker("unifi-cloud", _ufKey, null, Lang.T("Gespeicherter API-Schlüssel"));
        _scPick = new VaultPicker("scc", _scToken, null, Lang.T("Gespeichertes Token"))
        {
            Target = () => _scUrl.Text.Trim()
        };
        _scPick.Picked += (e, byUser)
            => { if (e != null && (byUser || _scUrl.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target)) _scUrl.Text = e.Target; };

        _soPick = new VaultPicker("sophos", _soPw, _soUser)
        {
            Target = () => _soUrl.Text.Trim()
        };
        _soPick.Picked += (e, byUser) =>
        {
            if (e != null && (byUser || _soUrl.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target))
            { _soUrl.Text = e.Target; _soIgnore.IsChecked = e.IgnoreCert; }
        };

        _vrPick = new VaultPicker("veeam", _vrPw, _vrUser)
        {
            Target = () => _vrUrl.Text.Trim()
        };
        _vrPick.Picked += (e, byUser) =>
        {
            if (e != null && (byUser || _vrUrl.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target))
            { _vrUrl.Text = e.Target; _vrIgnore.IsChecked = e.IgnoreCert; }
        };

        _duPick = new VaultPicker("duo", _duSkey, _duIkey, Lang.T("Gespeicherter Zugang"))
        {
            Target = () => _duHost.Text.Trim()
        };
        _duPick.Picked += (e, byUser)
            => { if (e != null && (byUser || _duHost.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target)) _duHost.Text = e.Target; };

        _ptPick = new VaultPicker("printix", _ptSecret, _ptClient, Lang.T("Gespeicherter Zugang"))
        {
            Target = () => _ptTenant.Text.Trim()
        };
        _ptPick.Picked += (e, byUser)
            => { if (e != null && (byUser || _ptTenant.Text.Trim().Length == 0) && !string.IsNullOrEmpty(e.Target)) _ptTenant.Text = e.Target; };

        // For the BMC step, any credential change enables Test without a further check, as long as
        // the step is current and nothing is busy.
        _bmc.Creds.Changed += () =>
        {
            if (_steps.Count > _i && _steps[_i].Key == "bmc" && !_busyFlag) _test.IsEnabled = true;
        };
        // The Linux key picker has no password or user box. Its selection is shown only through
        // _lxKeyState, which UpdateLinuxKey refreshes after each pick.
        _lxPick = new VaultPicker("linuxkey", null, null, Lang.T("Standard-Schlüssel")) { NewText = Lang.T("– kein Schlüssel gewählt –") };
        _lxPick.Picked += (_, _) => UpdateLinuxKey();
        _lxUser.TextChanged += (_, _) => _lxTargets.UpdateInfo();

        CreateVirtPickers();
    }

    private void UpdateLinuxKey()
    {
        // The null-conditional covers a call made before _lxPick exists; that case shows the "no
        // key chosen" text.
        var e = _lxPick?.Selected;
        _lxKeyState.Text = e != null
            ? Lang.F("✓ Schlüssel im Tresor gespeichert · {0}", LinuxKeys.Describe(e))
            : Lang.T("Noch kein Schlüssel gewählt – „Linux-Zugang einrichten …“ erzeugt einen (sofort im Tresor) und zeigt die Befehle für PuTTY.");
        _lxKeyState.Foreground = e != null ? Theme.Ok : Theme.ForeMuted;
        _lxTargets.UpdateInfo();
    }

    internal LinuxTargetList TestLinuxTargets => _lxTargets;

    /// <summary>Liefert für den Einrichtungsschritt den zugeordneten Tresor-Auswahldialog.</summary>
    private VaultPicker? PickerOf(string step) => step switch
    {
        "ad" => _adPick,
        "vmware" => _vmPick,
        "unifi" => UniFiCloud ? _ufKeyPick : _ufPick,
        "scc" => _scPick,
        "sophos" => _soPick,
        "linux" => _lxPick,
        "veeamrest" => _vrPick,
        "proxmox" => _pxPick,
        "duo" => _duPick,
        "printix" => _ptPick,
        _ => null,
    };

    private string VaultUse(string step)
    {
        // Switch and BMC use their own credential controls (_swCreds, _bmc.Creds), so they never
        // show a vault line.
        if (step is "switch" or "bmc") return "";
        var p = PickerOf(step);
        if (p == null || !CredentialVault.IsUnlocked) return "";
        // An explicit selection wins over the picker's suggestion; the suggestion is marked as
        // such in the text.
        var e = p.Selected ?? p.Suggested;
        if (e == null) return "";
        // Token-style entries show their area instead of the placeholder user. An entry with user
        // "admin" and target "fw1", only suggested, yields "admin @ fw1" plus the suggestion
        // marker.
        var what = string.IsNullOrEmpty(e.User) || e.User is "API-Token" or "API-Key" ? e.Area : e.User;
        return Lang.F("Tresor: {0}{1}{2}", what, string.IsNullOrEmpty(e.Target) ? "" : " @ " + e.Target,
            p.Selected == null ? " (Vorschlag)" : "");
    }

    // --- generische Helfer -------------------------------------------------

    /// <summary>Feld: Beschriftung über Eingabe.</summary>
    private static StackPanel Field(string label, FrameworkElement input, double bottom = 12)
    {
        var s = new StackPanel { Margin = new Thickness(0, 0, 0, bottom) };
        s.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4), Opacity = 0.9, TextWrapping = TextWrapping.Wrap });
        // The input is detached first, because WPF refuses to add an element that still has
        // another logical parent.
        s.Children.Add(Free(input));
        return s;
    }

    private static RevealPasswordBox Pw()
        => new RevealPasswordBox { Padding = new Thickness(6, 5, 6, 5) };

    /// <summary>Entfernt ein UI-Element aus seinem ggf. fremden Elternelement, damit es sich einsortieren lässt.</summary>
    private static T Free<T>(T e) where T : FrameworkElement
    {
        // Only Panel, ContentControl and Decorator parents are handled; an element under any other
        // parent stays attached.
        switch (e.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case ContentControl c: c.Content = null; break;
            case Decorator d: d.Child = null; break;
        }
        return e;
    }

    private static System.Windows.Media.Brush Rgba(byte a, byte r, byte g, byte b)
    {
        var br = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        // Freezing makes the brush immutable, so it can be shared between controls and threads.
        br.Freeze();
        return br;
    }
}
