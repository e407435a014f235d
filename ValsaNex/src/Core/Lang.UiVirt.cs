/*
 * Supplies the German and English wording for setting up and scanning Proxmox VE. This covers the
 * pveum command block, the numbered setup steps, and the connection, certificate-thumbprint, vault
 * and scan-status messages. The text sits in one flat string array inside EnUiVirt, which is
 * nested privately in the partial class Lang, so only code in Lang can reach Pairs. Nothing here
 * looks up or formats text; the file holds data only.
 */
namespace ValsaNex.Core;

public static partial class Lang
{
    /// <summary>
    /// Übersetzungspaare (Deutsch, Englisch) für die Einrichtung und den Scan von Proxmox VE.
    /// </summary>
    private static class EnUiVirt
    {
        /// <summary>
        /// Entries run strictly in pairs: each even index holds German and the next odd index its
        /// English, so index 0 is the German pveum block and index 1 the English one. The length
        /// must stay even, and adding or removing one string shifts every later pair. Placeholders
        /// such as {0} to {5} in "Proxmox VE {0} · {1} · {2} Knoten ({3}) …" appear with the same
        /// indices in both halves, so one argument list fits either text. Leading and trailing \n
        /// belong to the text. The single quotes around 'healthcheck@pve!scan' stop an interactive
        /// bash shell from expanding the !.
        /// </summary>
        internal static readonly string[] Pairs =
        {
            "pveum user add healthcheck@pve --comment \"Fabrikam System Health Checker (nur lesend)\"\npveum acl modify / --users healthcheck@pve --roles PVEAuditor\npveum user token add healthcheck@pve scan --privsep 1 --comment \"nur lesend\"\npveum acl modify / --tokens 'healthcheck@pve!scan' --roles PVEAuditor",
            "pveum user add healthcheck@pve --comment \"Fabrikam System Health Checker (read-only)\"\npveum acl modify / --users healthcheck@pve --roles PVEAuditor\npveum user token add healthcheck@pve scan --privsep 1 --comment \"read-only\"\npveum acl modify / --tokens 'healthcheck@pve!scan' --roles PVEAuditor",

            "Zertifikat nicht prüfen (selbstsigniertes Proxmox-Zertifikat) – der Fingerabdruck wird beim ersten Test gemerkt und danach erzwungen",
            "Do not validate certificate (self-signed Proxmox certificate) – the thumbprint is saved on the first test and enforced afterwards",

            "Rohantworten mitschreiben (Testmodus) – maskierte JSON-Antworten je Bereich, landen im Log-Paket",
            "Record raw responses (test mode) – masked JSON responses per area, included in the log bundle",

            "Token nach erfolgreichem Test verschlüsselt im Tresor speichern",
            "Save the token encrypted in the vault after a successful test",

            "Je Knoten erscheint ein System „Proxmox VE“ unter „Systeme“ (Reiter „Proxmox VE“ bzw. „Proxmox-Cluster“); Gäste, Storage und Cluster stehen auf der Seite „Virtualisierung“.",
            "Each node appears as a “Proxmox VE” system under “Systems” (“Proxmox VE” or “Proxmox cluster” tab); guests, storage and clusters are on the “Virtualization” page.",

            "Die REST-API wird je Knoten und Gast abgefragt – meist unter einer Minute. Du kannst dieses Fenster schliessen, der Scan läuft im Hintergrund weiter (Fortschritt unten in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.",
            "The REST API is queried per node and guest – usually in under a minute. You can close this window; the scan continues in the background (progress in the status bar at the bottom). “Cancel scan” stops it without a result.",

            "Proxmox VE (REST-API, nur lesend)",
            "Proxmox VE (REST API, read-only)",

            "Proxmox VE über die REST-API lesen",
            "Read Proxmox VE via the REST API",

            "Liest per REST-API (Proxmox VE 7.x–9.x, Einzelknoten und Cluster) Version, Subscription und Paketquellen, Updates, Zertifikate, Datenträger (SMART), Netzwerk, Storage, VMs und Container samt Snapshots und Konfiguration, Sicherungsjobs und deren Ergebnisse, HA, Replikation, Ceph, Firewall und Benutzer – ausschliesslich lesend (nur GET-Anfragen, Positivliste, Anmeldung nur mit API-Token). Token-Geheimnis, Subscription-Schlüssel und Notizen werden nie übernommen.",
            "Uses the REST API (Proxmox VE 7.x–9.x, single nodes and clusters) to read version, subscription and package repositories, updates, certificates, disks (SMART), network, storage, VMs and containers incl. snapshots and configuration, backup jobs and their results, HA, replication, Ceph, firewall and users – strictly read-only (GET requests only, allowlist, sign-in with API token only). Token secret, subscription key and notes are never imported.",

            "Neu und noch nicht an einem echten Proxmox-System getestet – bitte mit „Rohantworten mitschreiben“ testen und das Log-Paket zur Kontrolle schicken.",
            "New and not yet tested on a real Proxmox system – please test with “Record raw responses” and send the log bundle for review.",

            "Schritt-für-Schritt-Anleitung (Benutzer, Rolle PVEAuditor, Token, Befehle zum Kopieren)",
            "Step-by-step guide (user, PVEAuditor role, token, commands to copy)",

            "Proxmox-Knoten (Port der Weboberfläche, Standard {0})",
            "Proxmox node (web interface port, default {0})",

            "Token-ID (benutzer@realm!tokenname)",
            "Token ID (user@realm!tokenname)",

            "Token-Geheimnis (Secret – wird nur beim Anlegen des Tokens angezeigt)",
            "Token secret (shown only when the token is created)",

            "Testmodus (VALSANEX_PROXMOX_TEST): keine Verbindung, die Engine liest die Testdatei. Adressen: {0}",
            "Test mode (VALSANEX_PROXMOX_TEST): no connection, the engine reads the test file. Addresses: {0}",

            "Noch kein Fingerabdruck gemerkt – „Verbindung testen“ übernimmt ihn (bitte mit Knoten → System → Zertifikate vergleichen).",
            "No thumbprint saved yet – “Test connection” saves it (compare it under node → System → Certificates).",

            "1. Benutzer im Realm „Proxmox VE authentication server“ anlegen (Datacenter → Permissions → Users) – nicht root@pam.\n",
            "1. Create a user in the “Proxmox VE authentication server” realm (Datacenter → Permissions → Users) – not root@pam.\n",

            "2. Rolle PVEAuditor auf Pfad „/“ für diesen Benutzer (Datacenter → Permissions → Add → User Permission).\n",
            "2. Assign the PVEAuditor role on path “/” to this user (Datacenter → Permissions → Add → User Permission).\n",

            "3. API-Token für den Benutzer anlegen (Datacenter → Permissions → API Tokens → Add). Bei „Privilege Separation“ die Rolle PVEAuditor zusätzlich dem Token geben. Das Geheimnis wird nur einmal angezeigt.\n",
            "3. Create an API token for the user (Datacenter → Permissions → API Tokens → Add). With “Privilege Separation”, also assign the PVEAuditor role to the token. The secret is shown only once.\n",

            "4. Netzwerk: HTTPS zum Port 8006 von diesem PC zu einem Knoten (bei einem Cluster genügt einer).\n",
            "4. Network: HTTPS on port 8006 from this PC to a node (for a cluster, one node is enough).\n",

            "Als Befehle auf einem Knoten (Shell):\n",
            "As commands on a node (shell):\n",

            "\nGelesen wird nur (GET). Jede andere Anfrage (Gast starten, löschen, ändern …) lehnt die Engine vor dem Senden ab.",
            "\nRead-only (GET). The engine rejects any other request (starting, deleting, changing guests …) before it is sent.",

            "Was muss auf Proxmox eingerichtet sein?",
            "What must be set up on Proxmox?",

            "✓  Token für diese Adresse ist aus dem Tresor für diese Sitzung bekannt – Geheimnis leer lassen.",
            "✓  Token for this address is known from the vault for this session – leave the secret empty.",

            "Bitte die Adresse eines Proxmox-Knotens angeben (z. B. pve01.firma.local oder 192.0.2.20).",
            "Enter the address of a Proxmox node (e.g. pve01.company.local or 192.0.2.20).",

            "Bitte Token-ID und Geheimnis angeben oder einen gespeicherten Zugang wählen.",
            "Enter the token ID and secret, or select a saved credential.",

            "Verbindung zu Proxmox …",
            "Connecting to Proxmox …",

            "{0}Verbunden. „Scan starten“ liest alle Knoten und Gäste.{1}",
            "{0}Connected. “Start scan” reads all nodes and guests.{1}",

            "Zertifikat gemerkt – Fingerabdruck oben mit der Anzeige in Proxmox vergleichen. ",
            "Certificate saved – compare the thumbprint above with the one shown in Proxmox. ",

            "Starte den Proxmox-Scan …",
            "Starting the Proxmox scan …",

            ", Cluster {0}",
            ", cluster {0}",

            "Befehl · REST-API mit API-Token (Rolle PVEAuditor) – nur lesend (GET), Port 8006",
            "Command · REST API with API token (PVEAuditor role) – read-only (GET), port 8006",

            "Befehl · Einrichtungsassistent, Virtualisierung → Hyper-V (Windows-Scan per WinRM, nur lesend)",
            "Command · setup wizard, Virtualization → Hyper-V (Windows scan via WinRM, read-only)",

            "Die Adresse ist Teil des Tresor-Schlüssels – für einen anderen Cluster einen neuen Zugang anlegen.",
            "The address is part of the vault key – create a new credential for a different cluster.",

            "Token-ID (benutzer@realm!token)",
            "Token ID (user@realm!token)",

            "Proxmox VE {0}{1}: {2} Knoten, Token gültig.",
            "Proxmox VE {0}{1}: {2} node(s), token valid.",

            "Befehle kopieren",
            "Copy commands",

            "Proxmox VE {0} · {1} · {2} Knoten ({3}) · {4} VM(s), {5} Container",
            "Proxmox VE {0} · {1} · {2} node(s) ({3}) · {4} VM(s), {5} container(s)",

            "Proxmox VE einrichten / scannen …",
            "Set up / scan Proxmox VE …",

            "Hyper-V-Hosts einrichten …",
            "Set up Hyper-V hosts …",

            "Proxmox-Knoten (URL)",
            "Proxmox node (URL)",

            "Token-Geheimnis",
            "Token secret",
        };
    }
}
