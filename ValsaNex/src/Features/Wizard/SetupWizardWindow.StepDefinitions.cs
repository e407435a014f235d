/*
 * Defines the wizard's ordered steps and builds the input panels for the welcome, Active
 * Directory, switch and VMware steps. DefineSteps appends Step entries to _steps in display order.
 * Virtualization and firewall sub-steps go into _vg.Steps and _fw.Steps instead, and each of those
 * groups appears as one top-level step whose Build and Test hand off to BuildGroup and
 * TestGroupAsync. The builders create a new StackPanel on every call but place long-lived field
 * controls in it. They prefill a field from _info only while it is empty, so values the user typed
 * survive moving back and forth between steps.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Wizard
{
    /// <summary>Geführt durch die Zugänge: fragt nach und testet je Schritt.</summary>
    public sealed partial class SetupWizardWindow : Window
    {
        /// <summary>
        /// The order of the Add calls is the order of the wizard pages, with the summary last.
        /// Sub-steps added to _vg or _fw get no page of their own. They appear only through their
        /// group step.
        /// </summary>
        private void DefineSteps()
        {
            // The welcome step sets only Build and no Test, so it offers nothing to test and is
            // purely informational.
            _steps.Add(new Step
            {
                Key = "welcome", Title = "Willkommen",
                Sub = Lang.T("Der Assistent fragt alle Zugänge einmal ab und testet sie kurz – danach muss niemand mehr Anmeldedaten zusammensuchen."),
                Build = () =>
                {
                    var v = new StackPanel();
                    // Each tuple pairs an icon glyph with a caption. Some glyphs are literal
                    // icon-font code points and others are looked up through Icons.For. Every pair
                    // becomes one row through Line.
                    foreach (var (glyph, text) in new[]
                    {
                        ("\uEC1B", "Active Directory – Anmeldung (auch „Protected Users“) und AD lesen"),
                        ("\uE7F4", "Server-Zugriff per WinRM – Test an Domänencontrollern"),
                        ("\uE8CE", "Switches per SSH (HP ProCurve / Aruba, HPE Comware / FlexFabric) – optional"),
                        ("\uE964", "Virtualisierung: VMware vCenter / ESXi, Proxmox VE, Hyper-V – optional"),
                        (Icons.For("unifi"), "UniFi-Konsolen (Netzwerk/WLAN) – optional"),
                        ("\uE83D", "Firewalls (Cisco Security Cloud / cdFMC, Sophos, pfSense / Netgate) – optional"),
                        (Icons.For("entra"), "Entra ID / Microsoft 365 / Intune – optional"),
                        (Icons.For("Duo"), "Cisco Duo (MFA-Cloud) per Admin API – optional"),
                        (Icons.For(Lang.T("Druck")), "Printix (Cloud-Druck) per Cloud Print API – optional"),
                        (Icons.For("hardware"), "Server-Hardware über iLO / iDRAC / IMC (Redfish) – optional"),
                        (Icons.For("storage"), "Storage (Synology DSM, HPE Alletra 5000/6000/9000) – optional"),
                    })
                        v.Children.Add(Line(glyph, text));
                    // The top margin of 16 separates this closing note from the list rows above,
                    // which use only 4 units of vertical spacing.
                    v.Children.Add(new TextBlock { Margin = new Thickness(0, 16, 0, 0), Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
                        Text = Lang.T("Jeder Schritt kann übersprungen werden. Alle Tests lesen nur (keine Änderungen an Servern, Switches oder Tenants). Kennwörter bleiben nur für diese Sitzung im Arbeitsspeicher und werden nie gespeichert; gemerkt werden nur Adressen und Benutzernamen. Der Assistent lässt sich jederzeit im Scan-Center („Einrichtungsassistent …“) erneut starten.") });
                    return v;
                },
            });

            // Build and Test are method groups, so each visit to this step calls BuildAd again,
            // and testing calls TestAdAsync.
            _steps.Add(new Step
            {
                Key = "ad", Title = "Active Directory",
                Sub = Lang.T("Anmeldung an der Domäne. Für den Server-Scan braucht das Konto lokale Administratorrechte auf den Servern."),
                Build = BuildAd, Test = TestAdAsync,
            });
            // CanTest reads the "loggedIn" flag from _info, so this test depends on the Active
            // Directory step having signed in first. NeedsText holds the hint that sends the user
            // back there. Among the steps defined here, only this one sets AutoTest.
            _steps.Add(new Step
            {
                Key = "winrm", Title = Lang.T("Server-Zugriff (WinRM)"),
                Sub = Lang.T("Kurzer Verbindungstest per WinRM (Kerberos) mit dem AD-Konto – an bis zu drei Domänencontrollern."),
                Build = () => new TextBlock { Opacity = 0.8, TextWrapping = TextWrapping.Wrap,
                    Text = Lang.T("Getestet wird: Verbindung aufbauen, PowerShell-Version abfragen, Verbindung schliessen. Schlägt der Test fehl, zeigt das Ergebnis den Grund (Netzwerkprofil/Firewall, WinRM aus, fehlende Rechte …).") },
                Test = TestWinRmAsync,
                CanTest = () => J.B(_info, "loggedIn"),
                NeedsText = Lang.T("Erst im Schritt „Active Directory“ anmelden."),
                AutoTest = true,
            });
            _steps.Add(new Step
            {
                Key = "switch", Title = "Switches (SSH)",
                Sub = Lang.T("HP ProCurve / Aruba- und HPE Comware/FlexFabric-Switches werden per SSH nur mit show- bzw. display-Befehlen gelesen. Für den Test reicht die Adresse eines Switches."),
                Build = BuildSwitch, Test = TestSwitchAsync,
            });
            // This is added to _vg.Steps rather than _steps, so VMware is reachable only inside
            // the virtualization group step defined further down.
            _vg.Steps.Add(new Step
            {
                Key = "vmware", Title = "VMware (vCenter / ESXi)",
                Sub = Lang.T("Liest Hosts, Cluster, Datastores, VMs, Netzwerk und Alarme per PowerCLI – nur lesend."),
                Build = BuildVm, Test = TestVmAsync,
            });
            _vg.Steps.Add(new Step
            {
                Key = "proxmox", Title = "Proxmox VE",
                Sub = Lang.T("Proxmox VE 7.x–9.x (Einzelknoten und Cluster) über die REST-API – API-Token mit Rolle PVEAuditor, nur GET-Anfragen. Neu und noch ungetestet an echten Systemen."),
                Build = BuildProxmox, Test = TestProxmoxAsync,
            });
            _vg.Steps.Add(new Step
            {
                Key = "hyperv", Title = "Hyper-V",
                Sub = Lang.T("Hyper-V-Hosts und Failovercluster – gelesen vom Windows-Scan per WinRM (nur Get-Befehle) mit dem AD-Konto."),
                Build = BuildHyperV, Test = TestHyperVAsync,
            });
            // Preload starts the Proxmox and Hyper-V info loads without awaiting them and discards
            // the tasks. The null checks mean a load starts only while its cached info is still
            // missing. VMware has no loader here because BuildVm reads its defaults straight from
            // _info["vm"].
            _vg.Preload = () =>
            {
                if (_pxInfo == null) _ = LoadProxmoxInfoAsync();
                if (_hvInfo == null) _ = LoadHyperVInfoAsync();
            };
            // The lambdas read _vg when they run, not when the step is defined, so the group
            // includes every sub-step added to _vg.Steps before it is first built.
            _steps.Add(new Step
            {
                Key = "virt", Title = "Virtualisierung",
                Sub = Lang.T("Alle Virtualisierungsplattformen an einer Stelle: VMware vSphere, Proxmox VE und Hyper-V – „+ Plattform hinzufügen“, Plattform wählen, Zugang eintragen und testen. Alles nur lesend; überspringen, wenn keine Virtualisierung gelesen werden soll."),
                Build = () => BuildGroup(_vg), Test = () => TestGroupAsync(_vg),
            });

            _steps.Add(new Step
            {
                Key = "unifi", Title = "UniFi",
                Sub = Lang.T("UniFi-Konsole (UDM, Cloud Key, UniFi OS Server, Network Application) per lokaler API oder – wenn die Konsole nicht erreichbar ist – über die UniFi-Cloud (Site Manager); nur lesend, mehrere Sites wählbar."),
                Build = BuildUniFi, Test = TestUniFiAsync,
            });

            // The Cisco, Sophos and pfSense steps belong to the firewall group _fw and are shown
            // only through the "firewalls" step below.
            _fw.Steps.Add(new Step
            {
                Key = "scc", Title = "Cisco Security Cloud",
                Sub = Lang.T("Cisco Secure Firewall (FTD) über das cloud-delivered FMC in Security Cloud Control – API-Token eines API-Benutzers mit Rolle „Read Only“, nur GET-Abfragen."),
                Build = BuildScc, Test = TestSccAsync,
            });
            _fw.Steps.Add(new Step
            {
                Key = "sophos", Title = "Sophos Firewall",
                Sub = Lang.T("Sophos Firewall (SFOS v19–v21) über die XML-API – Administrator mit Profil „Read-only“, nur <Get>-Abfragen. Neu und noch ungetestet an echten Geräten."),
                Build = BuildSophos, Test = TestSophosAsync,
            });
            _fw.Steps.Add(new Step
            {
                Key = "pfsense", Title = "pfSense / Netgate",
                Sub = Lang.T("pfSense CE bzw. Netgate pfSense Plus – config.xml einlesen (auch verschlüsselte Sicherung) oder live per SSH-Schlüssel, nur lesend. Neu und noch ungetestet an echten Geräten."),
                Build = BuildPfSense, Test = TestPfSenseAsync,
            });
            _steps.Add(new Step
            {
                Key = "firewalls", Title = "Firewalls",
                Sub = Lang.T("Alle Firewalls an einer Stelle: Cisco (Security Cloud Control / cdFMC), Sophos und pfSense / Netgate – „+ Firewall hinzufügen“, Hersteller wählen, Zugang eintragen und testen. Alles nur lesend; überspringen, wenn keine Firewall gelesen werden soll."),
                Build = () => BuildGroup(_fw), Test = () => TestGroupAsync(_fw),
            });
            // This follows the same pattern as the virtualization preload. Each of the three
            // firewall info loads starts without being awaited, and only if its cached info is
            // still null.
            _fw.Preload = () =>
            {
                if (_scInfo == null) _ = LoadSccInfoAsync();
                if (_soInfo == null) _ = LoadSophosInfoAsync();
                if (_pfInfo == null) _ = LoadPfSenseInfoAsync();
            };

            _steps.Add(new Step
            {
                Key = "linux", Title = "Linux-Server",
                Sub = Lang.T("Linux-Server per SSH-Schlüssel – das Tool erzeugt das Schlüsselpaar (privater Schlüssel nur im Tresor) und zeigt den Befehl für PuTTY; gelesen wird nur über eine feste Liste lesender Befehle."),
                Build = BuildLinux, Test = TestLinuxAsync,
            });
            _steps.Add(new Step
            {
                Key = "veeamrest", Title = "Veeam Backup (REST-API)",
                Sub = Lang.T("Veeam Backup & Replication v12/v13 – auch die Linux-basierte Veeam Software Appliance – über die REST-API (Port 9419): Jobs, Sitzungen, Repositories, Wiederherstellungspunkte, Konfigurationssicherung, Lizenz, Sicherheit. Nur GET-Anfragen. Neu und noch ungetestet an echten Servern."),
                Build = BuildVeeam, Test = TestVeeamAsync,
            });
            // Storage is a single top-level step with its own builder and test method rather than
            // a group object like _vg or _fw.
            _steps.Add(new Step
            {
                Key = "storage", Title = "Storage",
                Sub = Lang.T("Alle Storage-Systeme an einer Stelle: Synology DSM (DiskStation/RackStation) und HPE Alletra (5000/6000 über NimbleOS, 9000/MP über WSAPI) – „+ Storage hinzufügen“, Hersteller wählen, Zugang eintragen und testen. Nur lesend; überspringen, wenn kein Storage gelesen werden soll. Neu und noch ungetestet an echten Geräten."),
                Build = BuildStorage, Test = TestStorageStepAsync,
            });
            _steps.Add(new Step
            {
                Key = "bmc", Title = "Server-Hardware (iLO/iDRAC/IMC)",
                Sub = Lang.T("Hardware-Zustand, Laufwerke, Firmware und Sicherheit der Server über den BMC (HPE iLO, Dell iDRAC, Cisco IMC) per Redfish – Konto mit Rolle „ReadOnly“, nur GET-Anfragen. Neu und noch ungetestet an echten BMCs."),
                Build = BuildBmc, Test = TestBmcAsync,
            });
            _steps.Add(new Step
            {
                Key = "entra", Title = "Entra ID / Microsoft 365",
                Sub = Lang.T("Microsoft Graph, nur Leserechte. Empfohlen ist eine eigene, nur lesende App (einmalig durch einen Administrator per Device Code)."),
                Build = BuildEntra, Test = TestEntraAsync,
            });
            _steps.Add(new Step
            {
                Key = "duo", Title = "Cisco Duo",
                Sub = Lang.T("Cisco Duo (MFA-Cloud) über die Admin API – eigene Admin-API-Anwendung nur mit Leserechten, nur signierte GET-Anfragen. Neu und noch ungetestet an einem echten Duo-Konto."),
                Build = BuildDuo, Test = TestDuoAsync,
            });
            _steps.Add(new Step
            {
                Key = "printix", Title = "Printix",
                Sub = Lang.T("Printix (Cloud-Druck) über die Cloud Print API – eigene API-Anwendung, Anmeldung per Client Credentials, danach nur GET. Neu und noch ungetestet an einem echten Printix-Tenant."),
                Build = BuildPrintix, Test = TestPrintixAsync,
            });
            // The summary has no Test and is added last, so it is always the final page.
            _steps.Add(new Step
            {
                Key = "summary", Title = Lang.T("Zusammenfassung"),
                Sub = Lang.T("Was jetzt gescannt werden kann. Übersprungene oder fehlgeschlagene Bereiche lassen sich jederzeit nachholen."),
                Build = BuildSummary,
            });
        }

        /// <summary>
        /// Builds one icon-plus-text row for the welcome list through Icons.WithText using fixed
        /// size, spacing and opacity values. It then adds 4 units of margin above and below so the
        /// rows are evenly spaced.
        /// </summary>
        private static FrameworkElement Line(string glyph, string text)
        {
            var p = Icons.WithText(glyph, text, 16, null, 10, null, 0.85);
            p.Margin = new Thickness(0, 4, 0, 4);
            return p;
        }

        /// <summary>
        /// Builds the sign-in panel from the persistent AD controls. Nothing is tested here;
        /// testing is left to TestAdAsync.
        /// </summary>
        private FrameworkElement BuildAd()
        {
            var v = new StackPanel();
            // The domain uses a fallback chain: any text already in the field wins, then _info
            // "domain", then _info "defaultDomain". For example, with an empty field, domain ""
            // and defaultDomain "corp.local", the field becomes "corp.local".
            _adDomain.Text = _adDomain.Text.Length > 0
                ? _adDomain.Text : J.S(_info, "domain").Length > 0 ? J.S(_info, "domain") : J.S(_info, "defaultDomain");
            v.Children.Add(Field(Lang.T("Domäne"), _adDomain));
            // The "use current Windows sign-in" option is enabled only when _info reports the PC
            // as part of a domain. Otherwise it is disabled, and a tooltip asks for an explicit
            // user name and password.
            bool joined = J.B(_info, "partOfDomain");
            _adSso.Content = new TextBlock
            {
                Text = Lang.F("Aktuelle Windows-Anmeldung verwenden ({0})", J.S(_info, "windowsUser")),
                TextWrapping = TextWrapping.Wrap,
            };
            _adSso.IsEnabled = joined;
            if (!joined) _adSso.ToolTip = Lang.T("Dieser PC ist kein Mitglied einer Domäne – bitte Benutzer und Kennwort angeben.");
            v.Children.Add(_adSso);
            // The null-forgiving operator assumes _adPick exists before this builder runs. Its
            // SecretField serves as the password box in the field below.
            v.Children.Add(Free(_adPick!));
            v.Children.Add(Field(Lang.T("Benutzername (admin.muster, DOMÄNE\\admin.muster oder admin.muster@domäne – geprüft wird per Kerberos)"), _adUser));
            v.Children.Add(Field(Lang.T("Kennwort"), _adPick!.SecretField, 4));
            v.Children.Add(_adLoad);
            // The note appears only when a sign-in already exists. It explains that Test signs in
            // again with the entered values, while Next keeps the current session.
            if (J.B(_info, "loggedIn"))
                v.Children.Add(Note(Lang.F("Bereits angemeldet als {0}. „Testen“ meldet mit den Angaben oben neu an – „Weiter“ behält die Anmeldung.", J.S(_info, "user"))));
            return v;
        }

        /// <summary>
        /// Builds the switch panel. It prefills from the "net" node of _info and shows whether
        /// Posh-SSH is present.
        /// </summary>
        private FrameworkElement BuildSwitch()
        {
            var v = new StackPanel();
            var net = _info?["net"];
            // Takes at most the first three seeds. For example, seeds a, b, c, d give "a, b, c".
            // This matches the field label's limit of three test addresses.
            if (_swHost.Text.Length == 0) _swHost.Text = string.Join(", ", J.Strings(net, "seeds").Take(3));
            // Ranges are joined one per line, which is the same format the label asks the user to
            // type.
            if (_swRanges.Text.Length == 0) _swRanges.Text = string.Join(Environment.NewLine, J.Strings(net, "ranges"));
            v.Children.Add(Field(Lang.T("Adressen von Switches für den Test (IP oder Name, bis zu 3 – z. B. je Switch-Typ einer) – werden als Startpunkte gemerkt"), _swHost));
            v.Children.Add(Field(Lang.T("Weitere IP-Bereiche für die Suche (optional, eine Zeile je Bereich: 10.0.0.0/24, 10.0.1.1-50)"), _swRanges, 10));
            // _swCredsConfigured makes Configure run only on the first build, so later rebuilds do
            // not reset the credential order or disabled entries to the _info defaults.
            if (!_swCredsConfigured) { _swCreds.Configure(J.Strings(net, "credOrder"), J.Strings(net, "credOff")); _swCredsConfigured = true; }
            v.Children.Add(Free(_swCreds));
            v.Children.Add(new TextBlock
            {
                Text = Lang.T("Konten mit Manager-Rechten (ProCurve/Aruba) bzw. network-operator (Comware) – es werden nur show-/display-Befehle gesendet. Der Test meldet je Adresse, welcher Zugang funktioniert."),
                Opacity = 0.7, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -4, 0, 10),
            });
            v.Children.Add(Scan.ScanUi.InfoBox(_swMod, _swInstall));
            // SetModText picks the "installed" or the "missing" message according to the poshSsh
            // flag under _info "modules".
            SetModText(_swMod, _swInstall, J.B(_info?["modules"], "poshSsh"), Lang.T("Posh-SSH ist installiert."), Lang.T("Posh-SSH fehlt – wird zum Lesen der Switches benötigt (ohne Modul nur Discovery per Portscan)."));
            v.Children.Add(Free(_swDiag));
            v.Children.Add(new TextBlock
            {
                Text = Lang.T("Nur bei Bedarf: sehr umfangreich, belastet den Switch, kann mehrere Minuten je Switch dauern. Transceiver-/DOM-Daten werden immer gelesen."),
                Opacity = 0.7, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
            });
            return v;
        }
        /// <summary>
        /// Reports whether deep switch diagnostics were requested. A null (indeterminate) checkbox
        /// state counts as false.
        /// </summary>
        public bool SwitchDiagnose => _swDiag.IsChecked == true;

        private FrameworkElement BuildVm()
        {
            var v = new StackPanel();
            var vm = _info?["vm"];
            // Like the switch fields, the server list and user name are filled from _info "vm"
            // only while empty, which keeps user edits across rebuilds.
            if (_vmServers.Text.Length == 0) _vmServers.Text = string.Join(", ", J.Strings(vm, "servers"));
            if (_vmUser.Text.Length == 0) _vmUser.Text = J.S(vm, "user");
            // Unlike the text fields, the certificate checkbox is set again on every build
            // whenever the "vm" node exists, with true as the default when "ignoreCert" is absent.
            if (vm != null) _vmIgnore.IsChecked = J.B(vm, "ignoreCert", true);
            v.Children.Add(Field(Lang.T("vCenter- oder ESXi-Adressen (Komma getrennt; bei vCenter reicht das vCenter)"), _vmServers));
            v.Children.Add(Free(_vmPick!));
            v.Children.Add(Pair(Lang.T("Benutzer"), _vmUser,
                Lang.T("Kennwort"), _vmPick!.SecretField,
                Lang.T("z. B. administrator@vsphere.local oder besser ein eigenes Nur-Lesen-Konto (Rolle „Read-only“ auf vCenter-Ebene).")));
            v.Children.Add(Free(_vmIgnore));
            var vault = _info?["vault"];
            // The session note gets the text that KnownText produces from the vault's "vm" entry,
            // shown alongside the password picker.
            v.Children.Add(SessionNote(_vmNote, _vmPick!, KnownText(J.S(vault, "vm"))));
            v.Children.Add(Scan.ScanUi.InfoBox(_vmMod, _vmInstall));
            // The PowerCLI message and install control depend on the powerCli flag under _info
            // "modules", using the same pattern as the Posh-SSH check for switches.
            SetModText(_vmMod, _vmInstall, J.B(_info?["modules"], "powerCli"),
                Lang.T("VMware PowerCLI ist installiert."), Lang.T("VMware PowerCLI fehlt – wird für den VMware-Scan benötigt."));
            return v;
        }
    }
}
