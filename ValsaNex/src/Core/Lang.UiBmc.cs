/*
 * Supplies the English wording for the server-hardware (BMC) setup and scan dialog as a flat table
 * of German/English string pairs nested inside the partial Lang class. The table covers button
 * captions, hints, validation messages, status lines and text fragments that get joined to other
 * text. Each English entry keeps the German entry's composite-format placeholders ({0}, {1}, {2})
 * and any leading spaces, separators or line breaks, so the two can stand in for each other
 * wherever the text is formatted or concatenated. Nothing is computed here; the class only
 * declares data.
 */
namespace ValsaNex.Core;

/// <summary>
/// US-English strings for the server-hardware dialog, keyed by their German source text.
/// </summary>
public static partial class Lang
{
    /// <summary>
    /// Because the class is private and nested, only code inside the partial Lang class can reach
    /// it or its Pairs table, even though Pairs itself is marked internal. The class has no members
    /// besides the table, so adding strings for this dialog means editing that array.
    /// </summary>
    private static class EnUiBmc
    {
        /// <summary>
        /// The array alternates between keys and translations. Each even index holds the exact
        /// German text, and the next odd index holds its English replacement, so Pairs[0]
        /// "Verbindung testen" pairs with Pairs[1] "Test connection". The array must keep an even
        /// length, and inserting or deleting a single element shifts every later pair out of step.
        /// A key must match its German text character for character, including typographic quotes
        /// such as „…“, ellipses, leading spaces and "\n" prefixes. For that reason "Fingerabdrücke
        /// vergessen …" and "Fingerabdrücke vergessen" are separate entries. Placeholders in a
        /// translation must keep the same numbers as in its key.
        /// </summary>
        internal static readonly string[] Pairs =
        {
            "Verbindung testen", "Test connection",
            "Scan abbrechen", "Cancel scan",
            "Je BMC erscheint ein System „Server-Hardware“ unter „Systeme“; der zugeordnete Server zeigt den Reiter „Hardware (…)“. Zustand, Laufwerke, Firmware und Sicherheit aller BMCs stehen im Prüfbericht „Server-Hardware“.",
            "Each BMC appears as a “Server hardware” system under “Systems”; the associated server shows the “Hardware (…)” tab. State, drives, firmware, and security of all BMCs are in the “Server hardware” check report.",
            "Je BMC einige Dutzend Abfragen – meist unter einer Minute je Gerät. Du kannst dieses Fenster schliessen, der Scan läuft im Hintergrund weiter (Fortschritt unten in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.",
            "A few dozen queries per BMC – usually under one minute per device. You can close this window; the scan continues in the background (progress in the status bar at the bottom). “Cancel scan” stops it without a result.",
            "Server-Hardware – iLO, iDRAC, IMC (Redfish, nur lesend)", "Server hardware – iLO, iDRAC, IMC (Redfish, read-only)",
            "Server-Hardware über den BMC lesen", "Read server hardware via the BMC",
            "Liest per Redfish (HPE iLO 5/6/7, Dell iDRAC 8/9/10, Cisco IMC und weitere Redfish-BMCs) Modell, Seriennummer, BIOS und BMC-Firmware, Zustand von Netzteilen, Lüftern, Temperaturen, Speicher, CPUs, Controllern und Laufwerken (inkl. Ausfallwarnung), Netzwerkkarten, Hardware-Protokolle, Dienste und Sicherheit des BMC (IPMI, SNMP, TLS, Konten) – ausschliesslich lesend (nur GET, Positivliste). Kennwörter, Communities und Lizenzschlüssel werden nie übernommen.",
            "Reads via Redfish (HPE iLO 5/6/7, Dell iDRAC 8/9/10, Cisco IMC, and other Redfish BMCs) model, serial number, BIOS and BMC firmware, state of power supplies, fans, temperatures, memory, CPUs, controllers, and drives (incl. predictive failure), network adapters, hardware logs, and BMC services and security (IPMI, SNMP, TLS, accounts) – strictly read-only (GET only, allowlist). Passwords, communities, and license keys are never collected.",
            "Neu und noch nicht an echten BMCs getestet – bitte mit „Rohantworten mitschreiben“ an einem iLO bzw. iDRAC testen und das Log-Paket zur Kontrolle schicken.", "New and not yet tested on real BMCs – test with “Record raw responses” on an iLO or iDRAC and send the log bundle for review.",
            "Schritt-für-Schritt-Anleitung (Leserolle je Hersteller, Netz, Zertifikat)", "Step-by-step guide (read-only role per vendor, network, certificate)",
            "  testet die ersten drei Adressen (Anmeldung, Typ, Firmware, Rolle)", "  tests the first three addresses (sign-in, type, firmware, role)",
            "1. Konto: eigenes Konto nur für dieses Tool – nicht Administrator/root/admin. Rolle „ReadOnly“: iLO = nur Recht „Login“; iDRAC = Rolle „Read Only“; Cisco IMC = Rolle „read-only“.\n", "1. Account: a dedicated account just for this tool – not Administrator/root/admin. Role “ReadOnly”: iLO = “Login” privilege only; iDRAC = role “Read Only”; Cisco IMC = role “read-only”.\n",
            "2. Redfish/REST muss am BMC eingeschaltet sein (Standard bei iLO 5+, iDRAC 9+, Cisco IMC 3+).\n", "2. Redfish/REST must be enabled on the BMC (default for iLO 5+, iDRAC 9+, Cisco IMC 3+).\n",
            "3. Netzwerk: HTTPS (443) von diesem PC ins Verwaltungsnetz der BMCs.\n", "3. Network: HTTPS (443) from this PC to the BMC management network.\n",
            "4. Zertifikat: BMCs nutzen meist ein selbstsigniertes Zertifikat – „Zertifikat nicht prüfen“ merkt den Fingerabdruck je BMC und erzwingt ihn danach.\n", "4. Certificate: BMCs usually use a self-signed certificate – “Do not validate certificate” remembers the thumbprint per BMC and enforces it afterwards.\n",
            "5. Fehlversuche zählen am BMC für die Kontosperre – die Anzahl Versuche je BMC ist deshalb begrenzt.\n", "5. Failed attempts count toward the account lockout on the BMC – the number of attempts per BMC is therefore limited.\n",
            "Gelesen wird nur (GET). Jede andere Anfrage (Neustart, Einstellungen, Firmware-Update, Konten …) lehnt die Engine vor dem Senden ab.", "Read-only (GET). The engine rejects any other request (restart, settings, firmware update, accounts …) before it is sent.",
            "Was muss am BMC eingerichtet sein?", "What must be set up on the BMC?",
            "Starte den BMC-Scan …", "Starting the BMC scan …",
            "\n   Mit dieser Rolle nicht lesbar: {0}", "\n   Not readable with this role: {0}",
            "Beim Scan zusätzlich in diesen Bereichen nach BMCs suchen (Redfish-Dienstwurzel ohne Anmeldung, HTTPS 443)", "During the scan, also search these ranges for BMCs (Redfish service root without sign-in, HTTPS 443)",
            "Jetzt suchen", "Search now",
            "Zertifikat nicht prüfen (BMCs nutzen meist ein selbstsigniertes Zertifikat) – der Fingerabdruck wird je BMC beim ersten Zugriff gemerkt und danach erzwungen", "Do not validate certificate (BMCs usually use a self-signed certificate) – the thumbprint is remembered per BMC on first access and enforced afterwards",
            "Fingerabdrücke vergessen …", "Forget thumbprints …",
            "Rohantworten mitschreiben (Testmodus) – maskierte JSON-Antworten je BMC, landen im Log-Paket", "Record raw responses (test mode) – masked JSON responses per BMC, included in the log bundle",
            "BMC-Zugänge (werden je BMC der Reihe nach versucht)", "BMC credentials (tried in order for each BMC)",
            "Gilt für (IP, Hostname, mehrere mit Komma; Bereiche 10.1.0.0/24, 10.1.0.10-20, Muster ilo-*) – leer = alle BMCs", "Applies to (IP, host name, multiple separated by commas; ranges 10.1.0.0/24, 10.1.0.10-20, pattern ilo-*) – empty = all BMCs",
            "Beliebig viele Zugänge, auch mit gleichem Benutzer (z. B. „Administrator“ mit dem Kennwort vom Typenschild je Gerät – dann je Zugang „Gilt für“ = Adresse des BMC). Reihenfolge je BMC: zuerst die genau an diesen BMC gebundenen (zählen nicht gegen die Höchstzahl), dann Bereich/Muster passt, dann der zuletzt erfolgreiche, dann die übrigen. Ein gebundener Zugang wird nur bei seinen BMCs versucht. Fehlversuche zählen beim BMC für die Kontosperre – ohne die gebundenen höchstens die unten gewählte Anzahl Versuche je BMC. Rolle „ReadOnly“ genügt.",
            "Any number of credentials, even with the same user (e.g. “Administrator” with the password from each device's label – then set “Applies to” = the BMC's address for each credential). Order per BMC: first those bound to exactly this BMC (they do not count toward the maximum), then those whose range/pattern matches, then the last successful one, then the rest. A bound credential is tried only on its BMCs. Failed attempts count toward the account lockout on the BMC – excluding bound credentials, at most the number of attempts per BMC selected below. Role “ReadOnly” is sufficient.",
            "BMC-Adressen (iLO, iDRAC, IMC – eine je Zeile oder mit Komma; IP oder Name, optional :Port)", "BMC addresses (iLO, iDRAC, IMC – one per line or comma-separated; IP or name, optional :port)",
            "IP-Bereiche des Verwaltungsnetzes für die Suche (optional: 10.10.99.0/24, 10.10.99.10-60)", "IP ranges of the management network for the search (optional: 10.10.99.0/24, 10.10.99.10-60)",
            "Höchstens", "At most",
            "Anmeldeversuche je BMC (Schutz vor Kontosperre)", "sign-in attempts per BMC (protection against account lockout)",
            "Testmodus (VALSANEX_BMC_TEST): keine Verbindung, die Engine liest die Testdatei. Adressen: {0}", "Test mode (VALSANEX_BMC_TEST): no connection, the engine reads the test file. Addresses: {0}",
            "Nur vertrauenswürdige Zertifikate (Kette dieses PCs) werden angenommen.", "Only trusted certificates (this PC's chain) are accepted.",
            "Noch kein Fingerabdruck gemerkt – „Testen“ bzw. der erste Scan übernimmt ihn je BMC (bitte mit der Anzeige im BMC vergleichen).", "No thumbprint remembered yet – “Test” or the first scan stores it per BMC (compare it with the one shown in the BMC).",
            "Gemerkte Fingerabdrücke (SHA-256): {0} BMC(s) – {1}{2}", "Remembered thumbprints (SHA-256): {0} BMC(s) – {1}{2}",
            "Bitte mindestens eine BMC-Adresse eintragen (oder über „Jetzt suchen“ finden und übernehmen).", "Enter at least one BMC address (or find and add them with “Search now”).",
            "Bitte mindestens einen BMC-Zugang auswählen bzw. hinzufügen (eigenes Konto mit Rolle „ReadOnly“).", "Select or add at least one BMC credential (a dedicated account with role “ReadOnly”).",
            " (Rolle {0}{1})", " (role {0}{1})",
            " – ReadOnly genügt", " – ReadOnly is sufficient",
            "\n   Zertifikat gemerkt: SHA-256 {0} – bitte mit der Anzeige im BMC vergleichen.", "\n   Certificate remembered: SHA-256 {0} – compare it with the one shown in the BMC.",
            "\nGetestet wurden die ersten {0} von {1} Adressen; der Scan liest alle.", "\nThe first {0} of {1} addresses were tested; the scan reads all of them.",
            "{0}\nZugänge: {1} · höchstens {2} Versuche je BMC.", "{0}\nCredentials: {1} · at most {2} attempts per BMC.",
            "Bitte zuerst IP-Bereiche des Verwaltungsnetzes eintragen.", "Enter IP ranges of the management network first.",
            "Suche Redfish-BMCs (HTTPS 443, ohne Anmeldung) …", "Searching for Redfish BMCs (HTTPS 443, without sign-in) …",
            "Suche: {0}", "Search: {0}",
            "Suche: {0} BMC(s) in {1} Adressen gefunden{2}", "Search: {0} BMC(s) found in {1} addresses{2}",
            " – angehakte werden übernommen.", " – selected ones will be added.",
            " · schon eingetragen", " · already added",
            "Übernehmen", "Apply",
            "{0} Adresse(n) übernommen.", "{0} address(es) added.",
            "Gemerkte Zertifikats-Fingerabdrücke aller BMCs verwerfen?\n\nNur sinnvoll, wenn Zertifikate bewusst erneuert wurden (z. B. nach einem Firmware-Update). Beim nächsten Zugriff wird der aktuelle Fingerabdruck übernommen.", "Discard the remembered certificate thumbprints of all BMCs?\n\nOnly useful if certificates were renewed intentionally (e.g. after a firmware update). The current thumbprint is stored on the next access.",
            "Fingerabdrücke vergessen", "Forget thumbprints",
            "kein Zugang", "no credential",
            "Befehl · BMC über Redfish – Netzteile, Laufwerke, Firmware, Sicherheit; nur lesend (GET)", "Command · BMC via Redfish – power supplies, drives, firmware, security; read-only (GET)",
            "Adresse eines iLO/iDRAC/IMC, an der „Verbindung testen“ die Anmeldung prüft.", "Address of an iLO/iDRAC/IMC on which “Test connection” checks the sign-in.",
            "Bitte unter „Testziel“ die Adresse eines BMC (iLO, iDRAC, IMC) eintragen.", "Enter the address of a BMC (iLO, iDRAC, IMC) under “Test target”.",
            "Für diesen Zugang ist kein Kennwort gespeichert.", "No password is saved for this credential.",
            " · Rolle {0}", " · role {0}",
            "Scan starten", "Start scan",
            "Bezeichnung (optional, z. B. iLO, iDRAC, Cisco IMC)", "Label (optional, e.g. iLO, iDRAC, Cisco IMC)",
            " (versucht: {0})", " (tried: {0})",
            "{0} BMC-Adresse(n){1} · {2}", "{0} BMC address(es){1} · {2}",
            "Server-Hardware (iLO/iDRAC/IMC) einrichten / scannen …", "Set up / scan server hardware (iLO/iDRAC/IMC) …",
            "Testziel (BMC-Adresse)", "Test target (BMC address)",
        };
    }
}
