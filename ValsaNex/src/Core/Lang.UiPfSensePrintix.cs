/*
 * Supplies English UI text for two dialogs as part of the partial Lang class. Each nested private
 * class holds one flat array in which every German source string is followed directly by its
 * English rendering. EnUiPfSense covers the firewall import and scan dialog, and EnUiPrintix
 * covers the print-cloud API and analytics dialog. Neither class contains logic, so the pairing
 * layout is the only thing that keeps the translations correct. Both nested classes are private,
 * so only code inside Lang, in this part or its other partial parts, can reach the arrays.
 */
namespace ValsaNex.Core;

public static partial class Lang
{
    /// <summary>
    /// Groups the firewall dialog text: file import and the encrypted-backup password, the SSH key
    /// and remembered-host-key section, the sudo setup steps, validation messages and result lines.
    /// Nesting it as a private class keeps the array out of view outside Lang while leaving it
    /// reachable from Lang's other partial parts.
    /// </summary>
    private static class EnUiPfSense
    {
        /// <summary>
        /// Entries alternate strictly: index 0, 2, 4 … hold German text and index 1, 3, 5 … hold
        /// its English form, so the length must stay even. Adding or removing a single string
        /// shifts every later entry by one, and each German string would then sit beside the next
        /// German string instead of its translation. The English side keeps every {n} placeholder
        /// of its German side. For example, the host-key result line uses {0} through {6} in the
        /// same roles in both languages, so the same arguments fit either text. Fragments such as "
        /// (missing)" and " · encrypted backup decrypted" keep their leading space in both
        /// languages because they read as suffixes to other text. The file filter keeps the
        /// "|*.xml|" and "|*.*" segments unchanged and translates only the descriptions, following
        /// the description|pattern form of .NET file dialog filters. The field is readonly, which
        /// stops the array from being replaced, but its elements can still be changed by code
        /// inside Lang.
        /// </summary>
        internal static readonly string[] Pairs = new[] {
            "Datei wählen …", "Select file …",
            "Datei einlesen", "Import file",
            "Über sudo lesen (eigener Benutzer mit Paket „sudo“ und der Regel aus der Anleitung – nicht nötig mit admin)", "Read via sudo (separate user with the “sudo” package and the rule from the guide – not needed with admin)",
            "Rohdaten mitschreiben (Testmodus) – config.xml und Befehlsausgaben maskiert (ohne Kennwort-Hashes, Schlüssel, PSKs), landen im Log-Paket", "Record raw data (test mode) – config.xml and command output masked (without password hashes, keys, PSKs), included in the log bundle",
            "Je pfSense erscheint ein System „Firewall“ unter „Systeme“ und auf der Seite „Firewalls“ (Regeln, NAT, VPN, Zonen, Regelgrafik, Regeltest, Bereich „pfSense“).", "For each pfSense, a “Firewall” system appears under “Systems” and on the “Firewalls” page (rules, NAT, VPN, zones, rule diagram, rule test, “pfSense” area).",

            "Je Firewall wenige Sekunden. Du kannst dieses Fenster schliessen – der Scan läuft im Hintergrund weiter (Fortschritt in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.", "A few seconds per firewall. You can close this window – the scan continues in the background (progress in the status bar). “Cancel scan” stops it without a result.",
            "pfSense / Netgate (nur lesend)", "pfSense / Netgate (read-only)",
            "Liest Schnittstellen, Regeln (Floating, Gruppen, je Schnittstelle), Aliase, NAT, Gateways und Gateway-Gruppen, IPsec/OpenVPN/WireGuard, CARP, Pakete und Zertifikate – aus der config.xml (ohne Zugriff auf die Firewall) oder live per SSH mit einer festen Liste lesender Befehle. Kennwort-Hashes, Pre-Shared Keys, TLS-/WireGuard-Schlüssel, private Schlüssel und Communities werden nie übernommen.", "Reads interfaces, rules (floating, groups, per interface), aliases, NAT, gateways and gateway groups, IPsec/OpenVPN/WireGuard, CARP, packages and certificates – from the config.xml (without access to the firewall) or live via SSH with a fixed list of read-only commands. Password hashes, pre-shared keys, TLS/WireGuard keys, private keys and communities are never imported.",
            "Neu und noch nicht an einem echten Gerät getestet – bitte mit „Rohdaten mitschreiben“ testen und mit der Testcheckliste gegenprüfen.", "New and not yet tested on a real device – please test with “Record raw data” and verify against the test checklist.",
            "Schritt-für-Schritt-Anleitung (Export, SSH-Schlüssel, sudo)", "Step-by-step guide (export, SSH key, sudo)",
            "1. Konfigurationsdatei (empfohlen, ohne Zugriff auf die Firewall)", "1. Configuration file (recommended, no access to the firewall)",
            "config.xml (Diagnostics → Backup & Restore → „Download configuration as XML“) – Datei wählen oder ins Fenster ziehen", "config.xml (Diagnostics → Backup & Restore → “Download configuration as XML”) – select the file or drag it into the window",
            "Kennwort der Sicherung – nur bei „Encrypt this configuration file“ (wird nur zum Entschlüsseln verwendet, nie gespeichert)", "Backup password – only with “Encrypt this configuration file” (used only for decryption, never stored)",
            "2. Live per SSH-Schlüssel (optional: Version, Gateway-Status, Pakete, IPsec-Tunnel)", "2. Live via SSH key (optional: version, gateway status, packages, IPsec tunnels)",
            "pfSense – je Zeile: adresse[:port] [anmeldename]  (ohne Anmeldename: admin)", "pfSense – one per line: address[:port] [username]  (without username: admin)",
            "SSH-Schlüssel (Tresor)", "SSH key (vault)",
            "Schlüssel erzeugen …", "Generate key …",
            "Einrichtung auf der pfSense (zum Kopieren)", "Setup on the pfSense (to copy)",
            "Gemerkte Hostschlüssel (Vertrauen beim ersten Verbinden, gemeinsam mit Linux)", "Remembered host keys (trust on first connect, shared with Linux)",
            "Gesendete Befehle (Positivliste, nur lesend)", "Commands sent (allowlist, read-only)",
            "Testet die erste Adresse (Version und Lesbarkeit der config.xml).", "Tests the first address (version and readability of config.xml).",
            "pfSense-Konfiguration wählen", "Select pfSense configuration",
            "pfSense-Konfiguration (*.xml)|*.xml|Alle Dateien (*.*)|*.*", "pfSense configuration (*.xml)|*.xml|All files (*.*)|*.*",
            "Noch keine Datei eingelesen.", "No file imported yet.",
            "Zuletzt eingelesen: {0}", "Last imported: {0}",
            " (verschlüsselt – beim Gesamtscan übersprungen)", " (encrypted – skipped in full scan)",
            " (fehlt)", " (missing)",
            "Testmodus (VALSANEX_PFSENSE_TEST): keine Verbindung, die Engine liest die Testdatei.", "Test mode (VALSANEX_PFSENSE_TEST): no connection; the engine reads the test file.",
            "Noch keine – beim ersten Verbinden wird der Fingerabdruck je Firewall gemerkt (Vergleich: Konsole Option 8, „ssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub“).", "None yet – on the first connection, the fingerprint is remembered per firewall (to compare: console option 8, “ssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub”).",
            "Beim nächsten Verbinden wird der Hostschlüssel neu gemerkt – nur nach bewusster Neuinstallation bzw. neuem Schlüssel.", "On the next connection, the host key is remembered again – only after a deliberate reinstallation or a new key.",
            "Gemerkten Hostschlüssel von {0}:{1} vergessen?\n\nNur, wenn die Firewall bewusst neu installiert bzw. ihr Schlüssel erneuert wurde – sonst könnte ein fremdes Gerät die Verbindung abfangen.", "Forget the remembered host key of {0}:{1}?\n\nOnly if the firewall was deliberately reinstalled or its key was renewed – otherwise a rogue device could intercept the connection.",
            "✓ Schlüssel im Tresor · {0}", "✓ Key in the vault · {0}",
            "Kein Schlüssel gewählt – „Schlüssel erzeugen …“ legt einen im Tresor an (derselbe Schlüssel kann für Linux-Server dienen).", "No key selected – “Generate key …” creates one in the vault (the same key can be used for Linux servers).",
            "a) Öffentlicher Schlüssel → System → User Manager → Benutzer → „Authorized SSH Keys“", "a) Public key → System → User Manager → Users → “Authorized SSH Keys”",
            "Erst einen Schlüssel wählen bzw. erzeugen.", "Select or generate a key first.",
            "Bei admin gilt der Schlüssel auch für root. Eigener Benutzer: Recht „User - System: Shell account access“.", "For admin, the key also applies to root. Separate user: privilege “User - System: Shell account access”.",
            "„Enable Secure Shell“, SSHd Key Only: „Public Key Only“, Port merken. Zugriff nur aus dem Verwaltungsnetz (Regel auf LAN, nie auf WAN).", "“Enable Secure Shell”, SSHd Key Only: “Public Key Only”, note the port. Allow access only from the management network (rule on LAN, never on WAN).",
            "c) Nur mit eigenem Benutzer: Paket „sudo“ (System → Package Manager), dann System → sudo → neue Regel", "c) Separate user only: package “sudo” (System → Package Manager), then System → sudo → new rule",
            "Benutzer = Ihr Scan-Benutzer, Run As = root, „No Password“ angehakt, Command List = genau diese Befehle (kommagetrennt). Dann oben „Über sudo lesen“ anhaken.", "User = your scan user, Run As = root, “No Password” checked, Command List = exactly these commands (comma-separated). Then check “Read via sudo” above.",
            "Bitte die config.xml wählen bzw. ins Fenster ziehen.", "Select the config.xml or drag it into the window.",
            " · verschlüsselte Sicherung entschlüsselt", " · encrypted backup decrypted",
            "Bitte mindestens eine pfSense eintragen.", "Enter at least one pfSense.",
            "Bitte einen SSH-Schlüssel wählen bzw. „Schlüssel erzeugen …“.", "Select an SSH key or use “Generate key …”.",
            "✓ {0}@{1}: {2} {3} · {4} Regeln · Hostschlüssel {5} ({6})", "✓ {0}@{1}: {2} {3} · {4} rules · host key {5} ({6})",
            "Bitte eine config.xml einlesen bzw. eine pfSense für SSH eintragen.", "Import a config.xml or enter a pfSense for SSH.",
            "Starte den pfSense-Scan …", "Starting the pfSense scan …",
            "Befehl · config.xml (auch verschlüsselt) bzw. live per SSH-Schlüssel, nur lesend", "Command · config.xml (also encrypted) or live via SSH key, read-only",
            "pfSense CE / Netgate pfSense Plus lesen", "Read pfSense CE / Netgate pfSense Plus",
            "b) SSH einschalten: System → Advanced → Admin Access → Secure Shell", "b) Enable SSH: System → Advanced → Admin Access → Secure Shell",
            "✓ {0} ({1}): {2} Regeln, {3} Schnittstellen, {4} Aliase{5} – {6}", "✓ {0} ({1}): {2} rules, {3} interfaces, {4} aliases{5} – {6}",
            "pfSense / Netgate einlesen …", "Import pfSense / Netgate …"
        };
    }

    /// <summary>
    /// Groups the print-cloud dialog text: the API application credentials, the optional second
    /// application for workstations, the optional analytics SQL database, the setup guide and the
    /// connection-test results.
    /// </summary>
    private static class EnUiPrintix
    {
        /// <summary>
        /// Uses the same alternating German/English layout as the firewall array, so the count must
        /// stay even, and any insertion must add both halves together. Placeholders keep their
        /// positions across languages. For example, "Verbunden ({0} / {1}): {2} Drucker, {3}
        /// Aufträge{4}. Tabellen: {5}." maps {0}–{5} in the same order, and "{0} Jahr{1}" keeps {1}
        /// directly after the noun as "{0} year{1}". The numbered setup steps 1 to 4 end in "\n" on
        /// both sides while step 5 does not, so the steps stay on separate lines when placed one
        /// after another. Leading-space fragments such as " from {0} to {1}" and " Saved in the
        /// vault: {0}." are suffixes and must keep that space. The German tenant-ID, client-secret
        /// and analytics-password lines are matched as whole strings, so even a small wording
        /// change on the German side separates it from its English text.
        /// </summary>
        internal static readonly string[] Pairs = new[] {
            "Der Printix-Tenant erscheint als System „Cloud (Printix)“ unter „Systeme“ (Reiter Drucker, Druckvolumen, Netzwerke & SNMP, Benutzer & Gruppen, Workstations, Aufträge) und in den Prüfberichten „Printix“ und „Drucken“.", "The Printix tenant appears as the system “Cloud (Printix)” under “Systems” (tabs Printers, Print volume, Networks & SNMP, Users & groups, Workstations, Jobs) and in the “Printix” and “Printing” check reports.",
            "Die Printix-API liefert Drucker, Warteschlangen, Benutzer, Netzwerke und Aufträge seitenweise; das Tool bleibt unter der Ratenbegrenzung von 100 Abfragen je Minute – je nach Grösse ein bis wenige Minuten. Du kannst dieses Fenster schliessen, der Scan läuft im Hintergrund weiter (Fortschritt unten in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.", "The Printix API returns printers, queues, users, networks and jobs page by page; the tool stays below the rate limit of 100 requests per minute – one to a few minutes depending on size. You can close this window; the scan continues in the background (progress in the status bar at the bottom). “Cancel scan” stops it without a result.",
            "Beim Scan auch Printix Analytics lesen (Druckvolumen je Drucker, Benutzer, Abteilung, Tag und Stunde)", "Also read Printix Analytics during the scan (print volume per printer, user, department, day and hour)",
            "Printix (Cloud Print API, nur lesend)", "Printix (Cloud Print API, read-only)",
            "Printix über die Cloud Print API lesen", "Read Printix via the Cloud Print API",
            "Liest Drucker und Warteschlangen (Status, Modell, Seriennummer, Standort, „Print later“), Netzwerke und Standorte, SNMP-Konfigurationen, Benutzer und Gastbenutzer, Gruppen, Workstations (optional) sowie eine Auftragsstatistik ohne Dokumentnamen – ausschliesslich lesend (Anmeldung, danach nur GET). Das Client Secret wird nie gespeichert oder protokolliert.", "Reads printers and queues (status, model, serial number, location, “Print later”), networks and sites, SNMP configurations, users and guest users, groups, workstations (optional) and job statistics without document names – strictly read-only (sign-in, then GET only). The client secret is never stored or logged.",
            "Cloud Print API mit einem echten Tenant geprüft; Printix Analytics (SQL) ist neu – Ergebnisse bitte mit Power BI bzw. dem Printix Administrator gegenprüfen (bei Problemen mit „Rohantworten mitschreiben“ scannen und das Log-Paket senden).", "Cloud Print API verified with a real tenant; Printix Analytics (SQL) is new – please verify the results against Power BI or the Printix Administrator (if there are problems, scan with “Record raw responses” and send the log bundle).",
            "Schritt-für-Schritt-Anleitung (API-Anwendung im Printix Administrator)", "Step-by-step guide (API application in Printix Administrator)",
            "Tenant-ID (Printix Administrator; leer = aus der Anwendung ermitteln)", "Tenant ID (Printix Administrator; empty = determine from the application)",
            "Client-ID der API-Anwendung", "Client ID of the API application",
            "Client Secret – wird nur im Tresor gespeichert", "Client secret – stored only in the vault",
            "Workstations (Printix Client, zuletzt verbunden) liefert Printix nur an eine eigene Anwendung der Art „Workstation monitoring“. Ohne Eintrag bleibt der Bereich leer.", "Printix provides workstations (Printix Client, last connected) only to a separate application of the type “Workstation monitoring”. Without an entry, this area remains empty.",
            "Printix Analytics – Druckvolumen aus der SQL-Datenbank (optional)", "Printix Analytics – print volume from the SQL database (optional)",
            "Auftragsstatistik (nur Zählungen, keine Dokumentnamen)", "Job statistics (counts only, no document names)",
            "Testmodus (VALSANEX_PRINTIX_TEST): keine Verbindung, die Engine liest die Testdatei. Tenants: {0}.", "Test mode (VALSANEX_PRINTIX_TEST): no connection; the engine reads the test file. Tenants: {0}.",
            "Printix schreibt Druckaufträge 2- bzw. 4-mal täglich in eine SQL-Datenbank (die Grundlage der Power-BI-Auswertung). Zugang im Printix Administrator → Einstellungen → Analytics: Datenbankserver, Datenbankname, Benutzername, Kennwort – von Printix gehostet oder eigene Azure-SQL-Datenbank. Das Tool liest nur Summen mit SELECT (je Drucker, Benutzer, Abteilung, Tag, Stunde, Papierformat, Farbe/Duplex, nie freigegebene Aufträge, Scans/Kopien) – nie Dokument- oder Dateinamen. Das Kennwort wird nur im Tresor gespeichert. Hinweis: „Kennwort zurücksetzen“ in Printix macht den gespeicherten Zugang ungültig.", "Printix writes print jobs to an SQL database 2 or 4 times a day (the basis of the Power BI reports). Credentials in Printix Administrator → Settings → Analytics: database server, database name, user name, password – hosted by Printix or your own Azure SQL database. The tool only reads totals with SELECT (per printer, user, department, day, hour, paper size, color/duplex, never-released jobs, scans/copies) – never document or file names. The password is stored only in the vault. Note: “Reset password” in Printix invalidates the saved credential.",
            "Kennwort – wird nur im Tresor gespeichert", "Password – stored only in the vault",
            "Zeitraum (Printix bewahrt 30/90 Tage bzw. unbegrenzt auf)", "Period (Printix retains data for 30/90 days or indefinitely)",
            "✓  Kennwort der Analytics-Datenbank ist im Tresor – Feld leer lassen.", "✓  Analytics database password is in the vault – leave the field empty.",
            " von {0} bis {1}", " from {0} to {1}",
            "Verbunden, aber keine Daten dieses Tenants. {0}", "Connected, but no data for this tenant. {0}",
            "Verbunden ({0} / {1}): {2} Drucker, {3} Aufträge{4}. Tabellen: {5}.", "Connected ({0} / {1}): {2} printers, {3} jobs{4}. Tables: {5}.",
            "Bitte zuerst die Tenant-ID angeben bzw. „Verbindung testen“ (Cloud Print API).", "Enter the tenant ID first, or use “Test connection” (Cloud Print API).",
            "Bitte Datenbankserver und Datenbankname angeben (Printix Administrator → Einstellungen → Analytics).", "Enter the database server and database name (Printix Administrator → Settings → Analytics).",
            "Bitte Benutzername und Kennwort der Analytics-Datenbank angeben.", "Enter the user name and password of the Analytics database.",
            "Verbindung zur Analytics-Datenbank …", "Connecting to the Analytics database …",
            "1. Printix Administrator (Systemadministrator) → Anwendungen → „Hinzufügen“ (englisch: Applications → Add).\n", "1. Printix Administrator (system administrator) → Applications → “Add”.\n",
            "2. Art „Cloud Print API“, Name z. B. „ALNOLIA Health Checker (nur lesen)“ → Client-ID, Client Secret und Tenant-ID werden angezeigt.\n", "2. Type “Cloud Print API”, name e.g. “ALNOLIA Health Checker (read-only)” → the client ID, client secret and tenant ID are displayed.\n",
            "3. Printix kennt keine reine Leserolle – das Tool sendet trotzdem nur GET (nach der Anmeldung) und lehnt alles andere ab. Secret nur im Tresor speichern.\n", "3. Printix has no pure read-only role – the tool nevertheless sends only GET requests (after sign-in) and rejects everything else. Store the secret only in the vault.\n",
            "4. Optional: zweite Anwendung „Workstation monitoring“ für die Liste der Workstations.\n", "4. Optional: a second application “Workstation monitoring” for the list of workstations.\n",
            "5. Netzwerk: HTTPS (443) zu auth.printix.net und api.printix.net.", "5. Network: HTTPS (443) to auth.printix.net and api.printix.net.",
            "Was muss im Printix Administrator eingerichtet sein?", "What needs to be set up in Printix Administrator?",
            "✓  Zugang für diesen Tenant ist aus dem Tresor für diese Sitzung bekannt – Client Secret leer lassen.", "✓  The credential for this tenant is known from the vault for this session – leave the client secret empty.",
            " {0}: Benutzer bzw. Client-ID fehlt – nicht gespeichert.", " {0}: user or client ID missing – not saved.",
            " Im Tresor gespeichert: {0}.", " Saved in the vault: {0}.",
            "Bitte die Client-ID der Printix-API-Anwendung angeben (Printix Administrator → Anwendungen).", "Enter the client ID of the Printix API application (Printix Administrator → Applications).",
            "Bitte das Client Secret angeben oder einen gespeicherten Zugang wählen.", "Enter the client secret or select a saved credential.",
            "{0} · {1} Warteschlange(n) · {2} Benutzer{3}", "{0} · {1} queue(s) · {2} user(s){3}",
            " · Workstation monitoring eingetragen", " · Workstation monitoring configured",
            "Starte den Printix-Scan …", "Starting the Printix scan …",
            "Die Tenant-ID ist Teil des Tresor-Schlüssels – für einen anderen Tenant einen neuen Zugang anlegen.", "The tenant ID is part of the vault key – create a new credential for a different tenant.",
            "Optionale zweite Anwendung für die Liste der Workstations.", "Optional second application for the list of workstations.",
            "Datenbank der Printix-Auswertung (Printix Administrator → Einstellungen → Analytics). Server und Datenbank stehen im Printix-Dialog.", "Database of the Printix reporting (Printix Administrator → Settings → Analytics). Server and database are set in the Printix dialog.",
            "SQL-Benutzer", "SQL user",
            "Für diesen Zugang ist kein Client Secret gespeichert.", "No client secret is saved for this credential.",
            "Zum Testen wird auch der Zugang der Hauptanwendung (Cloud Print API) dieses Tenants im Tresor gebraucht.", "Testing also requires the credential of this tenant's main application (Cloud Print API) in the vault.",
            "nicht lesbar – {0}", "not readable – {0}",
            "{0}: Anmeldung erfolgreich, {1} Warteschlange(n){2}.", "{0}: sign-in successful, {1} queue(s){2}.",
            "; nicht lesbar: {0}", "; not readable: {0}",
            "Datenbank testen", "Test database",
            "Workstations (optional, zweite API-Anwendung)", "Workstations (optional, second API application)",
            "Datenbankserver (z. B. …database.windows.net)", "Database server (e.g. …database.windows.net)",
            "Datenbankname", "Database name",
            "Benutzername", "User name",
            "{0} Jahr{1}", "{0} year{1}",
            "API-Anwendung", "API application",
            "Analytics-Datenbank", "Analytics database"
        };
    }
}
