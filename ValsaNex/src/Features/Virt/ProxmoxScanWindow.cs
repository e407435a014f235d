using System.Text.Json.Nodes;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Core.UI;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Virt;

/// <summary>Proxmox VE über die REST-API mit API-Token (Rolle PVEAuditor): Knoten, Token aus dem Tresor, Test und Scan – nur GET.</summary>
public sealed class ProxmoxScanWindow : ApiScanWindow
{
    public ProxmoxScanWindow(JsonNode info) : base(info, "proxmox", "proxmoxScan", "proxmoxTest",
        Lang.T("Proxmox VE (REST-API, nur lesend)"), Lang.T("Proxmox VE über die REST-API lesen"),
        Lang.T("Liest per REST-API (Proxmox VE 7.x–9.x, Einzelknoten und Cluster) Version, Subscription und Paketquellen, Updates, Zertifikate, Datenträger (SMART), Netzwerk, Storage, VMs und Container samt Snapshots und Konfiguration, Sicherungsjobs und deren Ergebnisse, HA, Replikation, Ceph, Firewall und Benutzer – ausschliesslich lesend (nur GET-Anfragen, Positivliste, Anmeldung nur mit API-Token). Token-Geheimnis, Subscription-Schlüssel und Notizen werden nie übernommen."))
    {
        NeedTarget = Lang.T("Bitte die Adresse eines Proxmox-Knotens angeben (z. B. pve01.firma.local oder 192.0.2.20).");
        Connecting = Lang.T("Verbindung zu Proxmox …");
        Starting = Lang.T("Starte den Proxmox-Scan …");
        Area = "Proxmox VE"; UserArg = "tokenId"; SecretArg = "secret";
        Run.DoneNote = Lang.T("Je Knoten erscheint ein System „Proxmox VE“ unter „Systeme“ (Reiter „Proxmox VE“ bzw. „Proxmox-Cluster“); Gäste, Storage und Cluster stehen auf der Seite „Virtualisierung“.");
        Run.RunningNote = Lang.T("Die REST-API wird je Knoten und Gast abgefragt – meist unter einer Minute. Du kannst dieses Fenster schliessen, der Scan läuft im Hintergrund weiter (Fortschritt unten in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.");
        ((TextBlock)IgnoreCert.Content).Text = Lang.T("Zertifikat nicht prüfen (selbstsigniertes Proxmox-Zertifikat) – der Fingerabdruck wird beim ersten Test gemerkt und danach erzwungen");
        ((TextBlock)Capture.Content).Text = Lang.T("Rohantworten mitschreiben (Testmodus) – maskierte JSON-Antworten je Bereich, landen im Log-Paket");
        ((TextBlock)Save.Content).Text = Lang.T("Token nach erfolgreichem Test verschlüsselt im Tresor speichern");
        Pick = NewPicker("proxmox", Secret, User);
        VaultHint.Text = Lang.T("✓  Token für diese Adresse ist aus dem Tresor für diese Sitzung bekannt – Geheimnis leer lassen.");
        string cmds = Lang.T("pveum user add healthcheck@pve --comment \"Fabrikam System Health Checker (nur lesend)\"\npveum acl modify / --users healthcheck@pve --roles PVEAuditor\npveum user token add healthcheck@pve scan --privsep 1 --comment \"nur lesend\"\npveum acl modify / --tokens 'healthcheck@pve!scan' --roles PVEAuditor");
        var copy = ScanUi.Button(Lang.T("Befehle kopieren"));
        copy.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; copy.Margin = new System.Windows.Thickness(0, 0, 0, 8);
        copy.Click += (_, _) => CopyText.Copy(cmds);
        Inputs.Children.Add(Requirements(Lang.T("Was muss auf Proxmox eingerichtet sein?"),
            Lang.T("1. Benutzer im Realm „Proxmox VE authentication server“ anlegen (Datacenter → Permissions → Users) – nicht root@pam.\n"),
            Lang.T("2. Rolle PVEAuditor auf Pfad „/“ für diesen Benutzer (Datacenter → Permissions → Add → User Permission).\n"),
            Lang.T("3. API-Token für den Benutzer anlegen (Datacenter → Permissions → API Tokens → Add). Bei „Privilege Separation“ die Rolle PVEAuditor zusätzlich dem Token geben. Das Geheimnis wird nur einmal angezeigt.\n"),
            Lang.T("4. Netzwerk: HTTPS zum Port 8006 von diesem PC zu einem Knoten (bei einem Cluster genügt einer).\n"),
            Lang.T("Als Befehle auf einem Knoten (Shell):\n"), cmds,
            Lang.T("\nGelesen wird nur (GET). Jede andere Anfrage (Gast starten, löschen, ändern …) lehnt die Engine vor dem Senden ab.")));
        Inputs.Children.Add(copy);
        Inputs.Children.Add(ScanUi.HelpButton("Proxmox-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (Benutzer, Rolle PVEAuditor, Token, Befehle zum Kopieren)")));
        Inputs.Children.Add(ScanUi.Field(Lang.F("Proxmox-Knoten (Port der Weboberfläche, Standard {0})", J.I(info, "defaultPort", 8006)), Url));
        Inputs.Children.Add(Pick);
        Inputs.Children.Add(ScanUi.Field(Lang.T("Token-ID (benutzer@realm!tokenname)"), User));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Token-Geheimnis (Secret – wird nur beim Anlegen des Tokens angezeigt)"), Pick.SecretField));
        Inputs.Children.Add(VaultHint);
        Inputs.Children.Add(IgnoreCert); Inputs.Children.Add(Capture); Inputs.Children.Add(Save); Inputs.Children.Add(TestButton);
        FillTargets(J.A(info?["settings"], "servers"));
        if (TestMode) Status.Text = Lang.F("Testmodus (VALSANEX_PROXMOX_TEST): keine Verbindung, die Engine liest die Testdatei. Adressen: {0}", string.Join(", ", J.Strings(info, "testHosts")));
    }

    protected override JsonObject Args(string target) => new()
    {
        ["url"] = target, ["tokenId"] = User.Text.Trim(), ["ignoreCert"] = IgnoreCert.IsChecked == true, ["capture"] = Capture.IsChecked == true
    };

    protected override string VaultKey(string target) => VaultService.ProxmoxKey(target);

    protected override string Describe(JsonNode? r) =>
        Lang.F("Proxmox VE {0} · {1} · {2} Knoten ({3}) · {4} VM(s), {5} Container", J.S(r, "version"),
            J.S(r, "cluster").Length > 0 ? J.S(r, "cluster") : J.S(r, "host"), J.A(r, "nodes").Count,
            string.Join(", ", J.A(r, "nodes").Select(n => J.S(n, "node"))), J.S(r, "vms"), J.S(r, "containers"))
        + (J.B(r, "newPin") ? "\n" + Lang.T("Zertifikat gemerkt – Fingerabdruck oben mit der Anzeige in Proxmox vergleichen. ") + J.S(r, "fingerprint") : "");
}
