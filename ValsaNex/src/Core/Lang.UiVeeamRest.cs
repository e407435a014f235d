namespace ValsaNex.Core;

public static partial class Lang
{
  /// <summary>
  /// Übersetzungen der Veeam-REST-Oberfläche (Zugangsdaten, Anleitung, Scan-Dialog,
  /// API-Befehle und Startbutton im Scanfenster). Als Paarfolge (deutsch, englisch)
  /// geschrieben und von <see cref="Lang"/> in das Übersetzungsverzeichnis aufgenommen.
  /// </summary>
  private static class EnUiVeeamRest
  {
    /// <summary>
    /// This uses the same layout as the vault list: German text at even indexes, with its English
    /// translation at the next odd index. Adding or removing one string shifts every pair that
    /// follows. Each German entry must match the text the Veeam REST screens pass in exactly,
    /// including the trailing "\n" on the numbered setup steps and the trailing space after
    /// "Zertifikat gemerkt … vergleichen. ". These fragments are strung together, so the English
    /// versions keep the same line breaks and spacing to join into the same layout. The single
    /// placeholder {0} in the test-mode line must stay in the English text. Product, role and menu
    /// names such as "Backup Viewer", "Users and Roles" and "Service account" already appear in
    /// English in the German text and are left unchanged. The port 9419 and the name
    /// VALSANEX_VEEAM_REST_TEST are copied word for word into both halves. If either one changes, both
    /// halves must change together.
    /// </summary>
    internal static readonly string[] Pairs =
    [
      "Zertifikat nicht prüfen (selbstsigniertes Zertifikat der Appliance) – der Fingerabdruck wird beim ersten Test gemerkt und danach erzwungen",
      "Do not validate certificate (self-signed appliance certificate) – the thumbprint is saved on the first test and enforced afterwards",
      "Rohantworten mitschreiben (Testmodus) – maskierte JSON-Antworten je Bereich (erste Seite), landen im Log-Paket",
      "Record raw responses (test mode) – masked JSON responses per area (first page), included in the log bundle",
      "Je Backup-Server erscheint ein System „Backup (Veeam)“ unter „Systeme“ (Reiter „Veeam (REST)“); Jobs, Repositories, Alter der Wiederherstellungspunkte und Abdeckung stehen im Prüfbericht „Veeam Backup“.",
      "Each backup server appears as a “Backup (Veeam)” system under “Systems” (“Veeam (REST)” tab); jobs, repositories, restore point age and coverage are in the “Veeam Backup” check report.",
      "Die REST-API liefert je Bereich eine oder mehrere Seiten – meist unter einer Minute. Du kannst dieses Fenster schliessen, der Scan läuft im Hintergrund weiter (Fortschritt unten in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.",
      "The REST API returns one or more pages per area – usually in under a minute. You can close this window; the scan continues in the background (progress in the status bar at the bottom). “Cancel scan” stops it without a result.",
      "Veeam Backup & Replication (REST-API, nur lesend)",
      "Veeam Backup & Replication (REST API, read-only)",
      "Veeam Backup & Replication über die REST-API lesen",
      "Read Veeam Backup & Replication via the REST API",
      "Liest per REST-API (v12/v13, auch die Linux-basierte Veeam Software Appliance) Version und Lizenz, Jobs und Sitzungen, Repositories samt Belegung und Unveränderlichkeit, Scale-out, Proxys, gesicherte Objekte mit Alter der Wiederherstellungspunkte, Konfigurationssicherung, Malware-Erkennung, Sicherheitsanalyse und Benutzer/Rollen – ausschliesslich lesend (nur GET-Anfragen, Positivliste). Kennwörter, Schlüssel und Kennworthinweise werden nie übernommen.",
      "Uses the REST API (v12/v13, incl. the Linux-based Veeam Software Appliance) to read version and license, jobs and sessions, repositories with usage and immutability, scale-out, proxies, protected objects with restore point age, configuration backup, malware detection, security analyzer and users/roles – strictly read-only (GET requests only, allowlist). Passwords, keys and password hints are never imported.",
      "Neu und noch nicht an einem echten Backup-Server getestet – bitte mit „Rohantworten mitschreiben“ testen und das Log-Paket zur Kontrolle schicken.",
      "New and not yet tested on a real backup server – please test with “Record raw responses” and send the log bundle for review.",
      "Schritt-für-Schritt-Anleitung (Konto, Rolle, Port 9419, Zertifikat)",
      "Step-by-step guide (account, role, port 9419, certificate)",
      "Benutzer (eigenes Konto, als Service account)",
      "User (dedicated account, as service account)",
      "Testmodus (VALSANEX_VEEAM_REST_TEST): keine Verbindung, die Engine liest die Testdatei. Adressen: {0}",
      "Test mode (VALSANEX_VEEAM_REST_TEST): no connection, the engine reads the test file. Addresses: {0}",
      "Noch kein Fingerabdruck gemerkt – „Verbindung testen“ übernimmt ihn (bitte mit der Anzeige der Appliance vergleichen).",
      "No thumbprint saved yet – “Test connection” saves it (compare it with the one shown on the appliance).",
      "1. Konto: eigenes Konto nur für dieses Tool (Appliance: lokales Konto in der Host-Verwaltung bzw. Domänenkonto) – nicht das Administratorkonto.\n",
      "1. Account: a dedicated account for this tool only (appliance: local account in Host Management, or a domain account) – not the administrator account.\n",
      "2. Rolle: Konsole → Users and Roles → Konto hinzufügen. Veeam kennt für die REST-API keine reine Leserolle: „Backup Viewer“ liest Jobs, Sitzungen und Repositories; Lizenz, Serverinfo, Konfigurationssicherung und Sicherheitsanalyse liefert die API nur mit „Backup Administrator“ (bzw. „Security Administrator“). Das Tool sendet in jedem Fall nur GET.\n",
      "2. Role: console → Users and Roles → add the account. Veeam has no pure read-only role for the REST API: “Backup Viewer” reads jobs, sessions and repositories; the API returns license, server info, configuration backup and security analyzer data only with “Backup Administrator” (or “Security Administrator”). The tool sends only GET requests in any case.\n",
      "3. MFA: Konto als „Service account“ markieren (MFA gilt dann nicht) – die REST-API kann keinen zweiten Faktor abfragen.\n",
      "3. MFA: mark the account as “Service account” (MFA then does not apply) – the REST API cannot prompt for a second factor.\n",
      "4. Netzwerk: HTTPS zum Port 9419 von diesem PC zum Backup-Server bzw. zur Appliance.\n",
      "4. Network: HTTPS on port 9419 from this PC to the backup server or appliance.\n",
      "5. Zertifikat: Die Appliance nutzt ein selbstsigniertes Zertifikat – „Zertifikat nicht prüfen“ wählen und den angezeigten Fingerabdruck mit der Appliance vergleichen.\n",
      "5. Certificate: the appliance uses a self-signed certificate – select “Do not validate certificate” and compare the displayed thumbprint with the one on the appliance.\n",
      "Gelesen wird nur (GET). Jede andere Anfrage (Jobs starten, löschen, ändern …) lehnt die Engine vor dem Senden ab.",
      "Read-only (GET). The engine rejects any other request (starting, deleting, changing jobs …) before it is sent.",
      "Was muss auf dem Backup-Server eingerichtet sein?",
      "What must be set up on the backup server?",
      "Bitte die Adresse des Backup-Servers angeben (z. B. vbr01.firma.local oder 192.0.2.10:9419).",
      "Enter the address of the backup server (e.g. vbr01.company.local or 192.0.2.10:9419).",
      "Verbindung zum Veeam-Backup-Server …",
      "Connecting to the Veeam backup server …",
      "Build nicht lesbar",
      "Build not readable",
      "Zertifikat gemerkt – Fingerabdruck oben mit der Anzeige der Appliance vergleichen. ",
      "Certificate saved – compare the thumbprint above with the one shown on the appliance. ",
      "Starte den Veeam-Scan …",
      "Starting the Veeam scan …",
      "Befehl · Backup-Server bzw. Veeam Software Appliance v13 – nur lesend (GET), Port 9419",
      "Command · backup server or Veeam Software Appliance v13 – read-only (GET), port 9419",
      "Veeam Backup (REST-API) einrichten / scannen …",
      "Set up / scan Veeam Backup (REST API) …",
    ];
  }
}
