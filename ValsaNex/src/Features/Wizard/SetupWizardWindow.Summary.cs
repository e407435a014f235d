/*
 * Builds the wizard's summary page and decides which steps count as ready to scan, along with
 * small layout helpers shared by the step pages. BuildSummary walks every step except welcome and
 * summary. It hands grouped steps and the storage step to their own row builders and lays out the
 * rest itself. For each remaining step it asks ConfigInfo whether the stored configuration alone
 * allows a scan and what text describes it, and collects qualifying keys in Ready. ScanList reads
 * Ready to name the scans in the closing hint, so Ready must be filled first. ConfigInfo may load
 * the switch and BMC credential lists as a side effect.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using ValsaNex.Core;
using ValsaNex.Features.Linux;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Wizard;

/// <summary>Einrichtungsassistent für die Zugänge der Scans: Zusammenfassung der Schritte und gemeinsame Bausteine der Schrittseiten.</summary>
public sealed partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Rebuilds the whole summary panel on each call. The result depends on each step's state,
    /// ConfigInfo and the vault-use text, and Ready is refilled from scratch as a side effect.
    /// </summary>
    private FrameworkElement BuildSummary()
    {
        StackPanel sp = new StackPanel();
        // Clearing first means Ready holds only keys found in this pass, so a step whose
        // configuration has gone since an earlier call drops out.
        Ready.Clear();
        // Welcome and summary have no configuration of their own, so they get no row.
        foreach (Step step in _steps.Where(x => x.Key != "welcome" && x.Key != "summary"))
        {
            int idx;
            Group g = GroupOfStep(step.Key);
            // Grouped steps and storage get their own row builders and skip the rest of this loop
            // body, including the Ready check at its end.
            if (g != null) { sp.Children.Add(GroupSummaryRow(g, _steps.IndexOf(step))); continue; }
            if (step.Key == "storage") { sp.Children.Add(StorageSummaryRow(_steps.IndexOf(step))); continue; }
            // Four columns: 28 px for the state glyph, 230 px for the title, the remaining width
            // for the wrapping status text, and an auto-sized column for the edit button.
            Grid row = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(28)
            });
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(230)
            });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            // idx is declared inside the loop, so each button's click handler captures its own
            // step index rather than the last one.
            idx = _steps.IndexOf(step);
            // Einrichtung, Test, Zugriffsrechte ändern – ohne erneut „Zurück“ klicken zu müssen.
            Button edit = new Button
            {
                Content = ValsaNex.Core.Lang.T("Bearbeiten"),
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(10, -2, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            // Clicks are ignored while _busyFlag is set.
            edit.Click += delegate { if (!_busyFlag) Go(idx); };
            Grid.SetColumn(edit, 3);
            row.Children.Add(edit);
            // flagged says whether the stored configuration alone is enough to scan; info is the
            // text describing it, empty when nothing is configured.
            var (flagged, info) = ConfigInfo(step.Key);
            var (glyph, gbrush) = StateGlyph(step.State);
            // The glyph sets no column, so it lands in column 0.
            row.Children.Add(Icons.Glyph(glyph, 16, gbrush));
            TextBlock title = new TextBlock
            {
                Text = step.Title,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(title, 1);
            row.Children.Add(title);
            string txt = step.State switch
            {
                St.Ok => ValsaNex.Core.Lang.F("bereit – {0}", step.Result),
                St.Warn => ValsaNex.Core.Lang.F("eingeschränkt – {0}", step.Result),
                St.Fail => ValsaNex.Core.Lang.F("nicht verfügbar – {0}", step.Result),
                St.Skipped => ((info.Length > 0) ? ValsaNex.Core.Lang.F("übersprungen – gespeichert: {0}", info) : ValsaNex.Core.Lang.T("übersprungen")),
                _ => ((info.Length > 0) ? ValsaNex.Core.Lang.F("eingerichtet – {0}", info) : ValsaNex.Core.Lang.T("nicht eingerichtet")),
            };
            string use = VaultUse(step.Key);
            // The vault-use line is appended only when info does not already mention the vault
            // ("vault" in English, "im Tresor" in German), so the same fact is not shown twice.
            if (use.Length > 0 && !(ValsaNex.Core.Lang.IsEn
                ? info.Contains("vault", StringComparison.OrdinalIgnoreCase) : info.Contains("im Tresor")))
                txt += "\n" + use;
            TextBlock state = new TextBlock
            {
                Text = txt,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.85
            };
            Grid.SetColumn(state, 2);
            row.Children.Add(state);
            sp.Children.Add(row);
            // Ok and Warn always count as ready and Fail never does. The default state and Skipped
            // count only when ConfigInfo flagged the stored configuration as enough, e.g. a
            // skipped VMware step with a vm password in the vault node.
            if (step.State == St.Ok || step.State == St.Warn
                || ((step.State == default(St) || step.State == St.Skipped) && flagged))
                Ready.Add(step.Key);
        }
        // This runs after the loop, so "ad" is added whenever loggedIn holds, whatever the ad
        // step's state.
        if (J.B(_info, "loggedIn"))
            Ready.Add("ad");   // Konto war schon am Start angemeldet – der Assistent hat dafür keinen Schritt
        {
            TextBlock hint = new TextBlock();
            hint.Margin = new Thickness(0, 14, 0, 0);
            hint.Opacity = 0.75;
            hint.TextWrapping = TextWrapping.Wrap;
            // With an empty Ready the hint points back to the wizard; otherwise it lists the scan
            // names that ScanList derives from Ready.
            hint.Text = ((Ready.Count == 0) ? ValsaNex.Core.Lang.T("Noch nichts bereit – Schritte über „Zurück“ nachholen oder später im Scan-Center über „Einrichtungsassistent …“ erneut starten.") : ValsaNex.Core.Lang.F("„Verfügbares jetzt scannen“ startet: {0}. Die Scans laufen im Hintergrund; Entra ID öffnet den Anmeldedialog.",
                                                                    string.Join(", ", ScanList())));
            sp.Children.Add(hint);
            return sp;
        }
    }

    /// <summary>
    /// Returns (false, "") for keys not listed below and whenever nothing is stored for a step. The
    /// winrm, unifi, scc, sophos, veeamrest, proxmox, printix and duo cases never set Flagged, so
    /// those steps count as ready only through their own state.
    /// </summary>
    private (bool Flagged, string Info) ConfigInfo(string key)
    {
        JsonNode vs = _info?["vault"];
        switch (key)
        {
            case "ad":
                // A signed-in account is the only ad case that flags the step; a vault entry alone
                // only describes it.
                if (J.B(_info, "loggedIn"))
                    return (true, "angemeldet als " + J.S(_info, "user") + (J.B(_info, "adLoaded") ? $", AD gelesen ({J.I(_info, "servers")} Windows-Server)" : ""));
                VaultEntry adEntry = CredentialVault.Get("ad");
                if (adEntry != null)
                    return (false, ValsaNex.Core.Lang.F("Zugang {0} ({1}) im Tresor", adEntry.User,
                                 adEntry.Target));
                return (false, "");
            case "winrm":
                // winrm is never flagged; it only mentions reuse of the AD account when signed in.
                return (false, J.B(_info, "loggedIn") ? ValsaNex.Core.Lang.T("wird mit dem AD-Konto genutzt") : "");
            case "switch":
                {
                    JsonNode seedsNet = _info?["net"];
                    string seeds = string.Join(", ", J.Strings(seedsNet, "seeds"));
                    // The switch credential list is configured from the net node at most once, and
                    // only while it has no active accounts; the flag stops later summary builds
                    // from configuring it again.
                    if (_swCreds.ActiveCount == 0 && !_swCredsConfigured)
                    {
                        _swCreds.Configure(J.Strings(seedsNet, "credOrder"), J.Strings(seedsNet, "credOff"));
                        _swCredsConfigured = true;
                    }
                    if (seeds.Length == 0)
                        seeds = string.Join(", ", _swCreds.Active
                            .Where(r => r.Entry != null && !string.IsNullOrEmpty(r.Entry.Target))
                            .Select(r => ScanUi.SplitList(r.Entry.Target).FirstOrDefault())
                            .Where(x => !string.IsNullOrEmpty(x)).Distinct().Take(3));
                    int switchAccounts = _swCreds.ActiveCount;
                    if ((seeds.Length == 0) && (switchAccounts == 0))
                        return (false, "");
                    // Flagged needs both seeds and at least one account. With accounts but no
                    // seeds the text reads "Startpunkte – · " followed by the account summary.
                    return (seeds.Length > 0 && switchAccounts > 0, "Startpunkte " + ((seeds.Length > 0) ? seeds : "–") + " · "
                                            + (switchAccounts > 0 ? _swCreds.Summary : ValsaNex.Core.Lang.T("kein SSH-Zugang")));
                }
            case "vmware":
                {
                    JsonNode vm = _info?["vm"];
                    string srv = string.Join(", ", J.Strings(vm, "servers"));
                    string vmPass = J.S(vs, "vm");
                    string vmUser = J.S(vm, "user");
                    // The picker's explicit selection wins over its suggestion; both are null when
                    // no picker exists.
                    VaultEntry selected = _vmPick?.Selected ?? _vmPick?.Suggested;
                    // Target and user come from the picker entry only when the settings list no
                    // servers.
                    if (srv.Length == 0 && selected != null)
                    {
                        srv = selected.Target;
                        vmUser = selected.User;
                    }
                    bool vmKnown = vmPass.Length > 0 || selected != null;
                    // Only a vm password in the vault node flags the step. A picker entry alone
                    // yields "Kennwort im Tresor" but leaves Flagged false.
                    return (srv.Length > 0)
                        ? (vmPass.Length > 0, ValsaNex.Core.Lang.F("{0} an {1}{2}", vmUser, srv,
                                               vmKnown ? ValsaNex.Core.Lang.F(", Kennwort {0}", vmPass.Length > 0 ? "bereit" : ValsaNex.Core.Lang.T("im Tresor")) : ValsaNex.Core.Lang.T(", Kennwort fehlt")))
                        : (false, "");
                }
            case "unifi":
                {
                    // Takes the first vault entry whose key starts with "unifi:", ignoring case;
                    // scc, sophos, veeamrest, proxmox, printix and duo use the same prefix lookup.
                    VaultEntry unifiEntry = CredentialVault.Entries.FirstOrDefault(x => x.Key.StartsWith("unifi:", StringComparison.OrdinalIgnoreCase));
                    return unifiEntry == null ? (false, "")
                                              : (false, ValsaNex.Core.Lang.F("{0} an {1} (Kennwort im Tresor – Sites über „Testen“ wählen)", unifiEntry.User, unifiEntry.Target));
                }
            case "scc":
                {
                    VaultEntry scEntry = CredentialVault.Entries.FirstOrDefault(x => x.Key.StartsWith("scc:", StringComparison.OrdinalIgnoreCase));
                    return scEntry == null ? (false, "")
                                           : (false, ValsaNex.Core.Lang.F("Token für {0} im Tresor – Domänen über „Testen“ wählen", scEntry.Target));
                }
            case "sophos":
                {
                    VaultEntry soEntry = CredentialVault.Entries.FirstOrDefault(x => x.Key.StartsWith("sophos:", StringComparison.OrdinalIgnoreCase));
                    return soEntry == null ? (false, "")
                                           : (false, ValsaNex.Core.Lang.F("{0} an {1} (Kennwort im Tresor – über „Testen“ prüfen)", soEntry.User, soEntry.Target));
                }
            case "pfsense":
                {
                    // Only config files marked as existing are counted.
                    List<JsonNode> pfFiles = J.A(_pfInfo?["settings"], "files").Where(f => J.B(f, "exists")).ToList();
                    int pfTargets = J.A(_pfInfo?["settings"], "targets").Count;
                    if ((pfFiles.Count == 0) && (pfTargets == 0))
                        return (false, "");
                    // Any unencrypted file or any SSH target flags the step, so two encrypted
                    // files and no targets give (false, "2 config.xml"). Empty parts are dropped
                    // before joining so no stray separator appears.
                    return (pfFiles.Any(f => !J.B(f, "encrypted")) || pfTargets > 0,
                            string.Join(" · ", new string[]
                            {
                              (pfFiles.Count > 0) ? (pfFiles.Count + " config.xml") : "",
                              (pfTargets > 0) ? (pfTargets + " pfSense per SSH"
                                               ) : ""
                            }.Where(x => x.Length > 0)));
                }
            case "linux":
                {
                    int linuxTargets = J.A(_lxInfo?["settings"], "targets").Count;
                    // Der Schlüssel ist der im Schritt gewählte Eintrag und sonst der erste im Tresor.
                    VaultEntry lxEntry = _lxPick?.Selected ?? (CredentialVault.IsUnlocked ? LinuxKeys.All.FirstOrDefault() : null);
                    // Without targets the step reads as unconfigured, even when a key is
                    // available.
                    if (linuxTargets <= 0)
                        return (false, "");
                    // A key or test mode flags the step; the text says "fehlt" when no key was
                    // found.
                    return (lxEntry != null || J.B(_lxInfo, "testMode"),
                            ValsaNex.Core.Lang.F("{0} Linux-Server · Schlüssel {1}", linuxTargets, lxEntry != null
                                                                                  ? ValsaNex.Core.Lang.F("im Tresor ✓ {0}", lxEntry.Target)
                                                                                  : "fehlt"));
                }
            case "veeamrest":
                {
                    VaultEntry vrEntry = CredentialVault.Entries.FirstOrDefault(x => x.Key.StartsWith("veeam:", StringComparison.OrdinalIgnoreCase));
                    return vrEntry == null ? (false, "")
                                           : (false, ValsaNex.Core.Lang.F("{0} an {1} (Kennwort im Tresor – über „Testen“ prüfen)",
                                                           vrEntry.User, vrEntry.Target));
                }
            case "proxmox":
                {
                    // Ein Tresor-Eintrag (proxmox:) hat Vorrang vor den Einstellungen.
                    VaultEntry pxv = CredentialVault.Entries.FirstOrDefault(x => x.Key.StartsWith("proxmox:", StringComparison.OrdinalIgnoreCase));
                    if (pxv != null)
                        return (false, ValsaNex.Core.Lang.F("Token {0} für {1} (Geheimnis im Tresor – über „Testen“ prüfen)",
                                pxv.User, pxv.Target));
                    // Only the first configured server is described.
                    JsonNode pxs = J.A(_pxInfo?["settings"], "servers").FirstOrDefault();
                    if (pxs == null)
                        return (false, "");
                    // Settings without a vault entry never flag the step, because the secret is
                    // not in the vault.
                    return (false, ValsaNex.Core.Lang.F("{0} · Token {1} (Geheimnis nicht im Tresor)",
                            J.S(pxs, "url"), J.S(pxs, "tokenId")));
                }
            case "hyperv":
                {
                    int hvTargets = J.Strings(_hvInfo, "targets").Count();
                    bool hvLogged = J.B(_info, "loggedIn");
                    // Targets without a sign-in still describe the step but leave it unflagged and
                    // ask for an AD sign-in first.
                    if (hvTargets <= 0)
                        return (false, "");
                    return (hvLogged, $"{hvTargets} Hyper-V-Host(s) · Windows-Scan per WinRM"
                                      + (hvLogged ? "" : ValsaNex.Core.Lang.T(" – zuerst am AD anmelden")));
                }
            case "printix":
                {
                    VaultEntry ptEntry = CredentialVault.Entries.FirstOrDefault(x => x.Key.StartsWith("printix:", StringComparison.OrdinalIgnoreCase));
                    return ptEntry == null ? (false, "")
                                           : (false, ValsaNex.Core.Lang.F("Tenant {0} (Client Secret im Tresor – über „Testen“ prüfen)", ptEntry.Target));
                }
            case "duo":
                {
                    VaultEntry duoEntry = CredentialVault.Entries.FirstOrDefault(x => x.Key.StartsWith("duo:", StringComparison.OrdinalIgnoreCase));
                    return duoEntry == null ? (false, "")
                                            : (false, ValsaNex.Core.Lang.F("Admin API {0} (geheimer Schlüssel im Tresor – über „Testen“ prüfen)", duoEntry.Target));
                }
            case "bmc":
                {
                    JsonNode bmcSettings = _bmcInfo?["settings"];
                    // BMC credentials are loaded lazily, only when settings exist and no account
                    // is active yet.
                    if (bmcSettings != null && _bmc.Creds.ActiveCount == 0) _bmc.Load(_bmcInfo);
                    int bmcTargets = J.Strings(bmcSettings, "targets").Count();
                    int bmcAccounts = _bmc.Creds.ActiveCount;
                    if (bmcTargets == 0 && bmcAccounts == 0) return (false, "");
                    // Ready needs both addresses and accounts. " + Suche" is added only when
                    // discovery is on and at least one range is listed.
                    bool bmcReady = bmcTargets > 0 && bmcAccounts > 0;
                    return (bmcReady, $"{bmcTargets} BMC-Adresse(n)"
                           + (J.B(bmcSettings, "discovery") && J.Strings(bmcSettings, "ranges").Any() ? ValsaNex.Core.Lang.T(" + Suche") : "")
                           + $" · {(bmcAccounts > 0 ? _bmc.Creds.Summary : ValsaNex.Core.Lang.T("kein BMC-Zugang"))}");
                }
            case "storage":
                return StorageConfigInfo();
            case "entra":
                // Flagged only when the app info reports that the app exists.
                return (_enAppInfo == null || !J.B(_enAppInfo, "exists"))
                    ? (false, "")
                    : (true, ValsaNex.Core.Lang.F("eigene App „{0}“ (Anmeldung beim Scan)", J.S(_enAppInfo, "displayName")));
        }
        // Keys without a case, such as "win", end here.
        return (false, "");
    }

    /// <summary>Die Scans, so weit der Assistent sie vorbereitet hat.</summary>
    private IEnumerable<string> ScanList()
    {
        // Names come out in this fixed order. Only these fourteen keys produce a name, so other
        // keys in Ready, such as linux, bmc or storage, add nothing to the hint.
        if (Ready.Contains("switch")) yield return ValsaNex.Core.Lang.T("Switch-Scan");
        if (Ready.Contains("vmware")) yield return ValsaNex.Core.Lang.T("VMware-Scan");
        if (Ready.Contains("sophos")) yield return ValsaNex.Core.Lang.T("Sophos-Scan");
        if (Ready.Contains("hyperv")) yield return ValsaNex.Core.Lang.T("Hyper-V-Scan");
        if (Ready.Contains("win")) yield return ValsaNex.Core.Lang.T("Windows-Scan");
        if (Ready.Contains("ad")) yield return ValsaNex.Core.Lang.T("AD-Anbindung");
        if (Ready.Contains("pfsense")) yield return ValsaNex.Core.Lang.T("pfSense-Scan");
        if (Ready.Contains("unifi")) yield return ValsaNex.Core.Lang.T("UniFi-Scan");
        if (Ready.Contains("scc")) yield return ValsaNex.Core.Lang.T("Sophos-Central-Scan");
        if (Ready.Contains("printix")) yield return ValsaNex.Core.Lang.T("Printix-Scan");
        if (Ready.Contains("veeamrest")) yield return ValsaNex.Core.Lang.T("Veeam-Scan");
        if (Ready.Contains("proxmox")) yield return ValsaNex.Core.Lang.T("Proxmox-Scan");
        if (Ready.Contains("duo")) yield return ValsaNex.Core.Lang.T("Duo-Scan");
        if (Ready.Contains("entra")) yield return ValsaNex.Core.Lang.T("Entra-ID-Anbindung");
    }

    /// <summary>A label and a control stacked so two of them sit side by side without the labels drifting.</summary>
    private static FrameworkElement Pair(string labelA, FrameworkElement a, string labelB, FrameworkElement b, string hint = null)
    {
        // Three columns with a 12 px gap in the middle, and three auto rows for labels, controls
        // and the optional hint.
        Grid g = new Grid() { Margin = new Thickness(0, 0, 0, 10) };
        void Put(UIElement e, int row, int col) { Grid.SetRow(e, row); Grid.SetColumn(e, col); g.Children.Add(e); }
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TextBlock la = new TextBlock() { Text = labelA, Margin = new Thickness(0, 0, 0, 4) };
        la.Opacity = .9;
        // Labels are aligned to the bottom, so a label that wraps to two lines still sits directly
        // above its control.
        la.VerticalAlignment = VerticalAlignment.Bottom;
        Put(la, 0, 0);
        TextBlock lb = new TextBlock() { Text = labelB, Margin = new Thickness(0, 0, 0, 4) };
        lb.Opacity = .9;
        lb.VerticalAlignment = VerticalAlignment.Bottom;
        Put(lb, 0, 2);
        Put(Free(a), 1, 0);
        Put(Free(b), 1, 2);
        if (!string.IsNullOrEmpty(hint))
        {
            TextBlock h = new TextBlock() { Text = hint };
            h.Opacity = .7;
            h.FontSize = 11.5;
            h.Margin = new Thickness(0, 4, 0, 0);
            h.TextWrapping = TextWrapping.Wrap;
            // The hint spans all three columns under both controls.
            Grid.SetColumnSpan(h, 3);
            Put(h, 2, 0);
        }
        return g;
    }

    /// <summary>
    /// vaultUser must not be null, since its Length is read. An empty name gives an empty string.
    /// </summary>
    private static string KnownText(string vaultUser)
        => vaultUser.Length > 0
            ? ValsaNex.Core.Lang.F("✓  Kennwort für „{0}“ ist für diese Sitzung bereits bekannt – zum erneuten Testen Feld leer lassen.", vaultUser) : "";

    /// <summary>Hinweis unter dem Zugangsnamen; er folgt der Auswahl im VaultPicker.</summary>
    private TextBlock SessionNote(TextBlock note, VaultPicker p, string text)
    {
        // Tag holds a one-element array used as a mutable cell. The Picked handler, attached only
        // once, then reads the text from the latest call instead of the text captured when it was
        // bound.
        if (note.Tag == null) note.Tag = new[] { "" };
        ((string[])note.Tag)[0] = text ?? "";
        void Apply()
        {
            VaultEntry e = p.Selected;
            // The note shows only when the picked entry's key equals the stored
            // "scan.adLogin.vault" preference, and only if there is text to show.
            bool inSession = e != null && Ui.Pref("scan.adLogin.vault") == e.Key;
            string t = ((string[])note.Tag)[0];
            note.Text = inSession ? t : "";
            note.Visibility = inSession && t.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Uid "bound" marks the handler as attached, so calling this again with the same TextBlock
        // does not stack handlers.
        if (note.Uid != "bound")
        {
            note.Uid = "bound";
            p.Picked += (_, _) => Apply();
        }
        // Applied at once so the note matches the current selection before any pick.
        Apply();
        return Free(note);
    }

    /// <summary>Hinweis unter einem Kennwortfeld, wenn das Kennwort für diese Sitzung schon bekannt ist.</summary>
    private static TextBlock VaultNote(string vaultUser) => new TextBlock
    {
        Text = vaultUser.Length > 0
            ? ValsaNex.Core.Lang.F("✓  Kennwort für „{0}“ ist für diese Sitzung bereits bekannt – zum erneuten Testen Feld leer lassen.", vaultUser) : "",
        Visibility = vaultUser.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
        Opacity = .75,
        FontSize = 11.5,
        Margin = new Thickness(0, -4, 0, 10),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>Hinweiskasten mit Rahmen im Kartenstil.</summary>
    private static Border Note(string text) => new Border
    {
        Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        Margin = new Thickness(0, 12, 0, 0),
        Padding = new Thickness(10, 8, 10, 8),
        CornerRadius = new CornerRadius(6),
        Background = Theme.Card,
        BorderBrush = Theme.Line,
        BorderThickness = new Thickness(1)
    };

    /// <summary>
    /// The install button is shown only in the missing case and collapsed once the module is
    /// reported as present.
    /// </summary>
    private static void SetModText(TextBlock t, Button install, bool ok, string okText, string missingText)
    {
        t.Text = ok ? okText : missingText;
        install.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Kategorieindex eines Schritts – ein Schritt ohne Kategorie landet hinten.</summary>
    private static int NavCat(string key)
    {
        // The first category whose Keys contain the key wins. An unknown key returns
        // NavCats.Length, e.g. 3 with three categories, which sorts it after all of them.
        for (int i = 0; i < NavCats.Length; i++)
            if (Array.IndexOf(NavCats[i].Keys, key) >= 0) return i;
        return NavCats.Length;
    }
}
