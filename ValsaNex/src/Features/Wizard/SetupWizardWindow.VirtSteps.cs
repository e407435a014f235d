/*
 * Builds the wizard's virtualization pages: a summary row per group, the Proxmox VE and Hyper-V
 * input panels, the background loading of their engine settings, and their connection tests. Each
 * loader asks the engine for scan info, fills only the input fields that are still empty, then
 * calls RebuildIf for its step so the page is built again with the data. The Proxmox test keeps
 * the confirmed address in _pxTested, and ProxmoxScanArgs reads it from there. HyperVScanArgs
 * depends on "hyperv" being in Ready, and GroupSummaryRow adds it there. The shared state is
 * _pxInfo, _hvInfo, Ready and the input controls.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;
using static ValsaNex.Core.Theme;

namespace ValsaNex.Features.Wizard;

public sealed partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Builds a four-column row with the state glyph, the group title, one status line per listed
    /// step and an edit button. As a side effect it adds every usable step key to Ready, which
    /// HyperVScanArgs reads.
    /// </summary>
    private FrameworkElement GroupSummaryRow(Group g, int idx)
    {
        var head = StepOf(g.Key);
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var editBtn = new Button
        {
            Content = Lang.T("Bearbeiten"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(10, -2, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Clicks are ignored while busy. Otherwise the group's edit and picking state and the head
        // step's cached View are cleared so that Go(idx) shows a freshly built page.
        editBtn.Click += (_, _) => { if (_busyFlag) return; g.Edit = null; g.Picking = false; head.View = null; Go(idx); };
        Grid.SetColumn(editBtn, 3);
        grid.Children.Add(editBtn);

        // Unterzeile je Step der Gruppe
        var detail = new StackPanel();
        var anyReady = false;
        var any = false;
        foreach (var s in Listed(g))
        {
            any = true;
            var (configured, backup) = ConfigInfo(s.Key);
            // Ok, Warn and Fail show the first line of the test result. Skipped and untested steps
            // show the backup text from ConfigInfo when it is non-empty.
            var pState = s.State switch
            {
                St.Ok => Lang.F("bereit – {0}", FirstLine(s.Result)),
                St.Warn => Lang.F("eingeschränkt – {0}", FirstLine(s.Result)),
                St.Fail => Lang.F("nicht verfügbar – {0}", FirstLine(s.Result)),
                St.Skipped => backup.Length > 0 ? Lang.F("übersprungen – gespeichert: {0}", backup) : Lang.T("übersprungen"),
                _ => backup.Length > 0 ? Lang.F("eingerichtet – {0}", backup) : Lang.T("nicht eingerichtet"),
            };
            var vault = VaultUse(s.Key);
            // Vault usage is appended only when the state text does not already mention the vault.
            // English text is searched case-insensitively for "vault", German text for "im
            // Tresor", so the same fact is not printed twice.
            if (vault.Length > 0 && !(Lang.IsEn ? pState.Contains("vault", StringComparison.OrdinalIgnoreCase) : pState.Contains("im Tresor")))
                pState += " · " + vault;                             // Tresor-Nutzung sichtbar machen
            var info = g.Info.ByStep(s.Key);
            var dp = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            FrameworkElement fico = FirewallVendors.Icon(info, 15);
            fico.Margin = new Thickness(0, 1, 6, 0);
            fico.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(fico, Dock.Left);
            dp.Children.Add(fico);
            dp.Children.Add(new TextBlock { Text = info.Short + ": " + pState, TextWrapping = TextWrapping.Wrap, Opacity = .85 });
            detail.Children.Add(dp);
            // A step counts as ready when it is Ok, or when it is Open, Warn or Skipped and
            // ConfigInfo reports it as configured. Fail never counts. For example, Warn plus
            // configured adds the key to Ready.
            if (s.State == St.Ok || ((s.State is St.Open or St.Warn or St.Skipped) && configured)) { Ready.Add(s.Key); anyReady = true; }
        }
        // This fallback applies when Listed yields no steps. In English the group noun is
        // translated and lower-cased before it is placed in the text.
        if (!any)
            detail.Children.Add(new TextBlock
            {
                // wenn gar keine Unterzeilen kommen
                Text = (head.State == St.Skipped ? Lang.T("übersprungen") : Lang.F("keine {0} eingetragen", Lang.IsEn ? Lang.D(g.Info.Noun).ToLowerInvariant() : g.Info.Noun)),
                Opacity = .85,
            });

        // An Open head step that has at least one ready sub-step is drawn with the Ok glyph. In
        // every other case the head step's own state decides the glyph.
        var (glyph, brush) = StateGlyph(anyReady && head.State == St.Open ? St.Ok : head.State);
        FrameworkElement gico = Icons.Glyph(glyph, 16, brush);
        gico.VerticalAlignment = VerticalAlignment.Top;
        gico.Margin = new Thickness(0, 1, 0, 0);
        grid.Children.Add(gico);
        var title = new TextBlock { Text = head.Title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        Grid.SetColumn(detail, 2);
        grid.Children.Add(detail);
        return grid;
    }

    /// <summary>
    /// If the engine call throws, the error is logged and the method returns without a rebuild, so
    /// _pfInfo keeps its previous value.
    /// </summary>
    private async Task LoadPfSenseInfoAsync()
    {
        try { _pfInfo = (await AppState.Engine.Call("pfsenseScanInfo")) as JsonObject; }
        catch (Exception ex) { Log.Write($"pfSense-Einstellungen: {ex.Message}"); return; }
        RebuildIf("pfsense");
    }

    // ----- Proxmox VE -----------------------------------------------------------------------------------------

    /// <summary>Proxmox-Teil der <c>start_scan</c>-Argumente: nach einem erfolgreichen Test wird er jetzt
    /// verwendet – das Token liegt dann der Engine schon vor (Geheimnis bleibt 15 Minuten im Speicher);
    /// ohne Test überlässt der Aufrufer den vorhandenen Einstellungen.</summary>
    public JsonObject? ProxmoxScanArgs =>
        string.IsNullOrEmpty(_pxTested) ? null : new JsonObject
        {
            ["url"] = _pxTested,
            ["tokenId"] = _pxToken.Text.Trim(),
            ["ignoreCert"] = _pxIgnore.IsChecked == true,
            ["capture"] = false,   // Eingabe gehört in die Einstellungen, nicht in die HealthAgent-Erfassung
        };

    /// <summary>Hyper-V-Teil der <c>start_scan</c>-Argumente: nur wenn der Hyper-V-Schritt bereit ist und Zielhosts
    /// bekannt sind.</summary>
    public JsonObject? HyperVScanArgs =>
        Ready.Contains("hyperv") && _hvInfo != null && J.Strings(_hvInfo, "targets").Any()
            ? new JsonObject { ["names"] = new JsonArray(J.Strings(_hvInfo, "targets").Select(x => (JsonNode?)x).ToArray()) }
            : null;

    /// <summary>
    /// Target is a delegate, so the picker reads the URL field at the moment of each lookup rather
    /// than when the picker is created.
    /// </summary>
    private void CreateVirtPickers()
    {
        _pxPick = new VaultPicker("proxmox", _pxSecret, _pxToken, Lang.T("Gespeichertes Token"))
        {
            Target = () => _pxUrl.Text.Trim(),
        };
        _pxPick.Picked += (e, byUser) =>
        {
            // Null picks are ignored, and automatic picks never overwrite an address that is
            // already typed. User picks replace the address, and the certificate flag, only when
            // the entry has a target.
            if (e == null || (!byUser && _pxUrl.Text.Trim().Length != 0)) return;
            if (string.IsNullOrEmpty(e.Target)) return;              // Eintrag ohne Adresse
            _pxUrl.Text = e.Target;
            _pxIgnore.IsChecked = e.IgnoreCert;
        };
    }

    /// <summary>
    /// The first build starts the load without awaiting it. The loader then calls RebuildIf, which
    /// runs this builder again with _pxInfo filled.
    /// </summary>
    private FrameworkElement BuildProxmox()
    {
        var st = new StackPanel();
        if (_pxInfo == null) _ = LoadProxmoxInfoAsync();
        st.Children.Add(Field(Lang.T("Proxmox-Knoten (Weboberfläche, Port 8006 – z. B. pve01.firma.local oder 192.0.2.20; bei einem Cluster genügt ein Knoten)"), _pxUrl));
        st.Children.Add(Free(_pxPick));
        st.Children.Add(Pair(Lang.T("Token-ID (benutzer@realm!tokenname, z. B. healthcheck@pve!scan)"), _pxToken,
            Lang.T("Token-Geheimnis (Secret)"), _pxPick.SecretField));
        // The address counts as saved when some "proxmox:" plus vaultUrls value equals
        // VaultService.ProxmoxKey of the current URL, compared case-insensitively.
        var saved = _pxInfo != null && J.Strings(_pxInfo, "vaultUrls")
            .Any(v => string.Equals("proxmox:" + v, VaultService.ProxmoxKey(_pxUrl.Text), StringComparison.OrdinalIgnoreCase));
        // When no token is known from the vault, an empty note text is passed.
        st.Children.Add(SessionNote(_pxNote, _pxPick, saved ? Lang.T("✓  Token für diese Adresse ist aus dem Tresor für diese Sitzung bekannt – zum erneuten Testen Feld leer lassen.") : ""));
        st.Children.Add(Free(_pxIgnore));
        var help = ScanUi.HelpButton("Proxmox-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (Benutzer, Rolle PVEAuditor, Token, Befehle zum Kopieren)"));
        help.HorizontalAlignment = HorizontalAlignment.Left;
        help.Margin = new Thickness(0, 12, 0, 0);
        st.Children.Add(help);
        st.Children.Add(new TextBlock
        {
            Text = Lang.T("Benötigt: ein API-Token mit der Rolle PVEAuditor auf „/“ (nur lesend; bei Privilegientrennung die Rolle auch direkt dem Token geben) und HTTPS zum Port 8006. Das Tool sendet nur GET-Anfragen und meldet sich nie mit Kennwort an. Gelesen werden Knoten, Gäste, Storage, Sicherungsjobs, HA, Replikation, Ceph, Updates und Zertifikate; Subscription-Schlüssel und Notizen nie."),
            Opacity = .75, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap,
        });
        return st;
    }

    /// <summary>
    /// The dropdown is cleared first so that repeated loads do not list the same servers twice.
    /// </summary>
    private async Task LoadProxmoxInfoAsync()
    {
        try { _pxInfo = (await AppState.Engine.Call("proxmoxScanInfo")) as JsonObject; }
        catch (Exception ex) { Log.Write($"Proxmox-Einstellungen: {ex.Message}"); return; }
        _pxUrl.Items.Clear();
        foreach (var s in J.A(_pxInfo?["settings"], "servers"))
            _pxUrl.Items.Add(J.S(s, "url"));
        // beim ersten Einstellen den ersten gespeicherten Server gleich vorgeben
        var entry = J.A(_pxInfo?["settings"], "servers").FirstOrDefault();
        // Prefilling happens only while the URL box is empty, so typed input is never replaced.
        // The token ID and the certificate flag come from the same first server entry.
        if (_pxUrl.Text.Length == 0 && entry != null)
        {
            _pxUrl.Text = J.S(entry, "url");
            _pxToken.Text = J.S(entry, "tokenId");
            _pxIgnore.IsChecked = J.B(entry, "ignoreCert");
        }
        // Testfassung: ohne gespeicherten Server die Testzugänge vorgeben
        if (_pxUrl.Text.Length == 0 && J.B(_pxInfo, "testMode"))
        {
            // Test mode applies only when no saved server filled the URL. A token ID that is
            // already typed is kept.
            _pxUrl.Text = J.Strings(_pxInfo, "testHosts").FirstOrDefault() ?? "";
            if (_pxToken.Text.Length == 0) _pxToken.Text = "healthcheck@pve!scan";
        }
        RebuildIf("proxmox");
    }

    /// <summary>
    /// Returns the state and the result text, or throws when the engine call fails.
    /// </summary>
    private async Task<(St, string)> TestProxmoxAsync()
    {
        var url = _pxUrl.Text.Trim();
        if (url.Length == 0) return (St.Fail, "Bitte die Adresse eines Proxmox-Knotens angeben.");
        var sec = _pxSecret.Password;
        var tok = _pxToken.Text.Trim();
        // Thanks to short-circuiting, the vault is consulted only when the secret box is empty.
        // fromVault is therefore never true while a typed secret exists.
        var fromVault = sec.Length == 0 && await _pxPick.PrepareAsync();   // ohne Eingabe das Geheimnis aus dem Tresor
        // The vault entry's user is taken as the token ID only when the field is empty.
        if (fromVault && tok.Length == 0) tok = _pxPick.Selected?.User ?? "";    // Token-ID gehört zum Eintrag
        var args = new JsonObject { ["url"] = url, ["tokenId"] = tok, ["ignoreCert"] = _pxIgnore.IsChecked == true };
        // The arguments carry a secret only when one was typed.
        if (sec.Length > 0) args["secret"] = sec;                   // bleibt für 15 Minuten in der Sitzung der Engine
        JsonNode? res;
        // On failure a vault-sourced entry is marked as failed and the exception is rethrown. The
        // finally block nulls the secret in args on both the success and the failure path.
        try { res = await AppState.Engine.Call("proxmoxTest", args); }   // Fehlschlag durchreichen – der Assistent setzt den Status
        catch { if (fromVault) _pxPick.MarkResult(false); throw; }
        finally { args["secret"] = null; }                          // Klartext nicht länger als nötig im Speicher
        // The password box is cleared only after a successful test, so a failed test leaves the
        // typed secret in place for a retry.
        _pxSecret.Clear();
        // The engine's returned URL, not the typed text, becomes _pxTested. This is what enables
        // ProxmoxScanArgs.
        _pxTested = J.S(res, "url");
        if (fromVault) _pxPick.MarkResult(true);
        // The secret is saved to the vault only when all three hold: it is not test mode, the
        // secret was not taken from the vault, and one was typed. In every other case backup is an
        // empty string. The vault key is derived from the tested URL, and the user falls back to
        // tok when the response has no tokenId.
        var backup = J.B(_pxInfo, "testMode") || fromVault || sec.Length == 0 ? "" : await SaveToVaultAsync(new VaultEntry
        {
            Key = VaultService.ProxmoxKey(_pxTested), Area = "Proxmox VE", Target = _pxTested,
            User = J.S(res, "tokenId", tok), Password = sec, IgnoreCert = _pxIgnore.IsChecked == true,
        }, _pxPick.ReplaceKey);
        // Each area with ok false becomes the text "area (reason)". If the list is non-empty, it
        // is added to the summary and downgrades the result.
        var noRead = J.A(res, "areas").Where(a => !J.B(a, "ok")).Select(a => J.S(a, "area") + " (" + J.S(a, "reason") + ")").ToList();
        var nodes = J.A(res, "nodes").ToList();
        // For example, a cluster "lab" with three nodes, two of them online, gives "Proxmox VE …,
        // Cluster lab: 3 Knoten (2 online), …". Without a cluster name the text shows
        // Einzelknoten. The certificate line appears only when the engine reports newPin.
        var summary = Lang.F("Proxmox VE {0}{1}: {2} Knoten ({3} online), {4} VM(s), {5} Container",
            J.S(res, "version"), J.S(res, "cluster").Length > 0 ? ", Cluster " + J.S(res, "cluster") : Lang.T(", Einzelknoten"),
            nodes.Count, nodes.Count(n => J.B(n, "online")), J.I(res, "vms"), J.I(res, "containers"))
            + (noRead.Count > 0 ? Lang.F("\nMit diesem Token nicht lesbar: {0}", string.Join(", ", noRead)) : "")
            + (J.B(res, "newPin") ? Lang.F("\nZertifikat gemerkt (SHA-256 {0}) – bitte mit der Weboberfläche (Knoten → System → Zertifikate) vergleichen.", J.S(res, "fingerprint")) : "");
        var result = Lang.F("{0}\nGeheimnis bleibt 15 Minuten in der Sitzung – „Verfügbares jetzt scannen“ braucht keine neue Eingabe.{1}",
            summary, backup);
        return (noRead.Count > 0 ? St.Warn : St.Ok, result);             // Einzelbereiche ohne Leserecht ⇒ eingeschränkt
    }

    // ----- Hyper-V (Zielhosts für den Windows-Scan) -------------------------------------------------------------

    private FrameworkElement BuildHyperV()
    {
        var st = new StackPanel();
        // This is the same lazy pattern as BuildProxmox: the first build starts the load, and
        // RebuildIf rebuilds the page once _hvInfo has arrived.
        if (_hvInfo == null) _ = LoadHyperVInfoAsync();
        var detected = J.A(_hvInfo, "detected").ToList();
        st.Children.Add(Field(Lang.T("Hyper-V-Hosts bzw. Clusterknoten (je Zeile ein Name oder FQDN; leer = automatisch die im Windows-Scan erkannten Hosts)"), _hvHosts));
        // Each detected host is formatted like "hv01 (Cluster c1) · 4 VMs". The cluster part is
        // left out when it is empty, and the VM part when the "vms" key is missing.
        if (detected.Count > 0)
            st.Children.Add(Note(Lang.F("Im geladenen Scan erkannt: {0}", string.Join(", ", detected.Select(d =>
                J.S(d, "name") + (J.S(d, "cluster").Length > 0 ? " (Cluster " + J.S(d, "cluster") + ")" : "") +
                (d?["vms"] != null ? $" · {J.I(d, "vms")} VMs" : ""))))));
        // Hosts listed by the engine as "unknown" are shown only when there is at least one.
        var unknown = J.Strings(_hvInfo, "unknown").ToList();
        if (unknown.Count > 0)
            st.Children.Add(new TextBlock { Text = Lang.F("Noch nicht im Server-Bestand (werden beim Testen als Windows-Server hinzugefügt): {0}", string.Join(", ", unknown)), Opacity = .75, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        st.Children.Add(new TextBlock
        {
            Text = Lang.T("Hyper-V wird über den normalen Windows-Scan gelesen (WinRM, Kerberos mit dem AD-Konto bzw. der eigenen Anmeldung des Servers aus dem Server-Bestand) – nur Get-Befehle: Get-VMHost, Get-VM, Integrationsdienste, Prüfpunkte, Firmware, Datenträger, vSwitches, Failovercluster. „Testen“ meldet sich am ersten Host an und übernimmt bei einem Cluster alle Knoten. Das Konto braucht lokale Administratorrechte bzw. „Hyper-V-Administratoren“ und „Remoteverwaltungsbenutzer“."),
            Opacity = .75, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap,
        });
        return st;
    }

    /// <summary>
    /// Saved hosts fill the box one per line, but only when the user has typed nothing yet.
    /// </summary>
    private async Task LoadHyperVInfoAsync()
    {
        try { _hvInfo = (await AppState.Engine.Call("hypervScanInfo")) as JsonObject; }
        catch (Exception ex) { Log.Write($"Hyper-V-Einstellungen: {ex.Message}"); return; }
        if (_hvHosts.Text.Length == 0)
            _hvHosts.Text = string.Join(Environment.NewLine, J.Strings(_hvInfo?["settings"], "hosts"));
        RebuildIf("hyperv");
    }

    private async Task<(St, string)> TestHyperVAsync()
    {
        // Splits on line breaks, commas, semicolons and spaces, then removes case-insensitive
        // duplicates. For example, "hv01, HV01;hv02" becomes hv01 and hv02.
        var hosts = _hvHosts.Text.Split(new[] { '\r', '\n', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (hosts.Count > 0)
        {   // eigene Hosts gemerkt + in den Server-Bestand übernommen, dann prüfen
            // There is no try block, so engine failures propagate to the caller. The save response
            // replaces _hvInfo.
            var save = await AppState.Engine.Call("hypervSaveSettings",
                new JsonObject { ["hosts"] = new JsonArray(hosts.Select(h => (JsonNode?)h).ToArray()) });
            _hvInfo = save as JsonObject;
        }
        else
        {   // nichts eingetragen: erkannte Hosts aus dem letzten Windows-Scan übernehmen, wenn vorhanden
            // With no typed hosts, the current scan info supplies the targets instead.
            _hvInfo = (await AppState.Engine.Call("hypervScanInfo")) as JsonObject;
        }
        var targets = J.Strings(_hvInfo, "targets").ToList();
        // The probe is the first typed host, or failing that the first target known to the engine.
        // When neither exists, a Warn result is returned and no test call is made.
        var probe = hosts.FirstOrDefault() ?? targets.FirstOrDefault();
        if (probe == null)
            return (St.Warn, "Noch kein Hyper-V-Host bekannt – Namen eintragen oder zuerst den Windows-Scan ausführen (Hyper-V-Hosts werden dabei erkannt).");
        var res = await AppState.Engine.Call("hypervTest", new JsonObject { ["host"] = probe });
        // Scan info is read again after the test, so the target count comes from the engine's
        // post-test view.
        var fullView = await AppState.Engine.Call("hypervScanInfo");
        _hvInfo = fullView as JsonObject;
        // The host box is replaced by the reported hosts when it is empty or when the test
        // reported more hosts than were typed. For example, one typed host whose cluster has three
        // nodes fills the box with all three.
        if (_hvHosts.Text.Trim().Length == 0 || J.Strings(res, "hosts").Count() > hosts.Count)
            _hvHosts.Text = string.Join(Environment.NewLine, J.Strings(res, "hosts"));
        var nTargets = J.Strings(_hvInfo, "targets").Count();
        // Once the test call returns, the result is always Ok. The cluster line is added only when
        // the cluster name is non-empty.
        return (St.Ok, Lang.F("{0}: {1} · Hyper-V-Version {2} · {3} VM(s), {4} laufen{5}\n{6} Hyper-V-Host(s) für den Scan gemerkt – gelesen werden sie vom Windows-Scan (Scan-Center → Virtualisierung → Hyper-V).",
            J.S(res, "host"), J.S(res, "os"), J.S(res, "version"), J.I(res, "vms"), J.I(res, "running"),
            J.S(res, "cluster").Length > 0 ? "\nCluster " + J.S(res, "cluster") + ": " + string.Join(", ", J.Strings(res, "nodes")) : "", nTargets));
    }
}
