using System.Text.Json.Nodes;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Core.UI;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.VeeamRest;

/// <summary>Veeam Backup &amp; Replication über die REST-API (Port 9419): Backup-Server, Konto aus dem Tresor, Test und Scan – nur GET.</summary>
public sealed class VeeamRestScanWindow : ApiScanWindow
{
    public VeeamRestScanWindow(JsonNode info) : base(info, "veeamrest", "veeamRestScan", "veeamRestTest",
        Lang.T("Veeam Backup & Replication (REST-API, nur lesend)"), Lang.T("Veeam Backup & Replication über die REST-API lesen"),
        Lang.T("Liest per REST-API (v12/v13, auch die Linux-basierte Veeam Software Appliance) Version und Lizenz, Jobs und Sitzungen, Repositories samt Belegung und Unveränderlichkeit, Scale-out, Proxys, gesicherte Objekte mit Alter der Wiederherstellungspunkte, Konfigurationssicherung, Malware-Erkennung, Sicherheitsanalyse und Benutzer/Rollen – ausschliesslich lesend (nur GET-Anfragen, Positivliste). Kennwörter, Schlüssel und Kennworthinweise werden nie übernommen."))
    {
        NeedTarget = Lang.T("Bitte die Adresse des Backup-Servers angeben (z. B. vbr01.firma.local oder 192.0.2.10:9419).");
        Connecting = Lang.T("Verbindung zum Veeam-Backup-Server …");
        Starting = Lang.T("Starte den Veeam-Scan …");
        Area = "Veeam Backup (REST)";
        Run.DoneNote = Lang.T("Je Backup-Server erscheint ein System „Backup (Veeam)“ unter „Systeme“ (Reiter „Veeam (REST)“); Jobs, Repositories, Alter der Wiederherstellungspunkte und Abdeckung stehen im Prüfbericht „Veeam Backup“.");
        Run.RunningNote = Lang.T("Die REST-API liefert je Bereich eine oder mehrere Seiten – meist unter einer Minute. Du kannst dieses Fenster schliessen, der Scan läuft im Hintergrund weiter (Fortschritt unten in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.");
        ((TextBlock)IgnoreCert.Content).Text = Lang.T("Zertifikat nicht prüfen (selbstsigniertes Zertifikat der Appliance) – der Fingerabdruck wird beim ersten Test gemerkt und danach erzwungen");
        ((TextBlock)Capture.Content).Text = Lang.T("Rohantworten mitschreiben (Testmodus) – maskierte JSON-Antworten je Bereich (erste Seite), landen im Log-Paket");
        Pick = NewPicker("veeam", Secret, User);
        Inputs.Children.Add(Requirements(Lang.T("Was muss auf dem Backup-Server eingerichtet sein?"),
            Lang.T("1. Konto: eigenes Konto nur für dieses Tool (Appliance: lokales Konto in der Host-Verwaltung bzw. Domänenkonto) – nicht das Administratorkonto.\n"),
            Lang.T("2. Rolle: Konsole → Users and Roles → Konto hinzufügen. Veeam kennt für die REST-API keine reine Leserolle: „Backup Viewer“ liest Jobs, Sitzungen und Repositories; Lizenz, Serverinfo, Konfigurationssicherung und Sicherheitsanalyse liefert die API nur mit „Backup Administrator“ (bzw. „Security Administrator“). Das Tool sendet in jedem Fall nur GET.\n"),
            Lang.T("3. MFA: Konto als „Service account“ markieren (MFA gilt dann nicht) – die REST-API kann keinen zweiten Faktor abfragen.\n"),
            Lang.T("4. Netzwerk: HTTPS zum Port 9419 von diesem PC zum Backup-Server bzw. zur Appliance.\n"),
            Lang.T("5. Zertifikat: Die Appliance nutzt ein selbstsigniertes Zertifikat – „Zertifikat nicht prüfen“ wählen und den angezeigten Fingerabdruck mit der Appliance vergleichen.\n"),
            Lang.T("Gelesen wird nur (GET). Jede andere Anfrage (Jobs starten, löschen, ändern …) lehnt die Engine vor dem Senden ab.")));
        Inputs.Children.Add(ScanUi.HelpButton("Veeam-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (Konto, Rolle, Port 9419, Zertifikat)")));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Backup-Server bzw. Appliance (REST-Port, Standard 9419 – z. B. vbr01.firma.local oder 192.0.2.10:9419)"), Url));
        Inputs.Children.Add(Pick);
        Inputs.Children.Add(ScanUi.Field(Lang.T("Benutzer (eigenes Konto, als Service account)"), User));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Kennwort"), Pick.SecretField));
        Inputs.Children.Add(VaultHint);
        Inputs.Children.Add(IgnoreCert); Inputs.Children.Add(Capture); Inputs.Children.Add(Save); Inputs.Children.Add(TestButton);
        FillTargets(J.A(info?["settings"], "servers"));
        if (TestMode) Status.Text = Lang.F("Testmodus (VALSANEX_VEEAM_REST_TEST): keine Verbindung, die Engine liest die Testdatei. Adressen: {0}", string.Join(", ", J.Strings(info, "testHosts")));
    }

    protected override JsonObject Args(string target) => new()
    {
        ["url"] = target, ["user"] = User.Text.Trim(), ["ignoreCert"] = IgnoreCert.IsChecked == true, ["capture"] = Capture.IsChecked == true
    };

    protected override string VaultKey(string target) => VaultService.VeeamKey(target);

    protected override string Describe(JsonNode? r) =>
        $"{(J.S(r, "name").Length > 0 ? J.S(r, "name") : J.S(r, "host"))}: {(J.S(r, "build").Length > 0 ? "Veeam B&R " + J.S(r, "build") : Lang.T("Build nicht lesbar"))}, REST-API {J.S(r, "apiVersion")}"
        + (J.B(r, "newPin") ? "\n" + Lang.T("Zertifikat gemerkt – Fingerabdruck oben mit der Anzeige der Appliance vergleichen. ") + J.S(r, "fingerprint") : "");
}
