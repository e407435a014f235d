/*
 * Holds German-to-English text tables for the server inventory screens, the network search, Linux
 * access setup, and the licensing, trial and maintenance messages, as two private nested classes
 * of the partial static class Lang. Each table is one flat string array in which every German
 * source text is directly followed by its English rendering. A German text therefore sits at an
 * even index and its translation at the next odd one. The German strings are full interface texts
 * rather than short identifiers, and many carry composite format items such as {0} or
 * {1:dd.MM.yyyy} that are filled in after a text is chosen. Because the classes are private, only
 * code inside Lang can read these tables.
 */
namespace ValsaNex.Core;

public static partial class Lang
{
    /// <summary>
    /// Covers editing a server, adding servers outside Active Directory, the network search, Linux
    /// key setup and the status messages these produce. Each German text has to stay character for
    /// character as written, including typographic quotes („ “), en dashes and the space before the
    /// ellipsis ( …), because a text that differs in any character is no longer the same string. In
    /// C# source "\\" yields one backslash, so ".\\admin" shows as .\admin, and "\n\n" in the
    /// removal prompt leaves a blank line between the server list and the vault note.
    /// </summary>
    private static class EnUiInventory
    {
        /// <summary>
        /// Pairs are positional: "Eigene Anmeldedaten …" is at index 0 and its English at index 1,
        /// then "WinRM über HTTPS (Port 5986)" at 2 with its English at 3, and so on. The array
        /// length must stay even. Dropping or adding a single element shifts every later pair, so
        /// each German text would then be followed by the wrong English. The English side keeps the
        /// same format items as the German. For example, "✓ {0} hinzugefügt: {1}{2}" maps to "✓ {0}
        /// added: {1}{2}", so both need three arguments. Leading spaces or commas, as in " FEHLER
        /// {0}" and ", {0} nicht ({1})", are kept in the English too, so joined text stays spaced
        /// the same way.
        /// </summary>
        internal static readonly string[] Pairs = new[]
        {
            // Server bearbeiten
            "Eigene Anmeldedaten (Server ausserhalb der Domäne: Workgroup, DMZ, anderes AD) – sonst das Konto der Anmeldung (Kerberos)",
            "Separate credentials (servers outside the domain: workgroup, DMZ, other AD) – otherwise the signed-in account (Kerberos)",
            "WinRM über HTTPS (Port 5986)", "WinRM over HTTPS (port 5986)",
            "Zertifikat nicht prüfen (selbstsigniert)", "Do not validate certificate (self-signed)",
            // gemeinsam
            "Hinzufügen", "Add",
            // Sektion 'Server hinzufügen'
            "Server hinzufügen (zusätzlich zum Active Directory)", "Add servers (in addition to Active Directory)",
            "Server hinzufügen", "Add servers",
            "Für Server, die nicht (oder nicht als Server) im AD stehen: Workgroup-, DMZ- und Linux-Server. Sie werden je Profil gemerkt, erscheinen unter „Systeme“ mit der Herkunft „manuell“ und werden beim Scannen im Scan-Center bzw. bei „Alles neu scannen“ mitgelesen – Windows per WinRM, Linux per SSH-Schlüssel. Alles nur lesend.",
            "For servers that are not in AD (or not listed as servers): workgroup, DMZ and Linux servers. They are remembered per profile, appear under “Systems” with the origin “manual” and are included when scanning in the Scan Center or with “Rescan everything” – Windows via WinRM, Linux via SSH key. All read-only.",
            // Netzwerksuche
            "Netzwerk nach Servern durchsuchen …", "Search network for servers …",
            "Adressen – je Zeile ein Name, FQDN oder eine IPv4 (auch mehrere mit Komma; CSV „adresse;typ;notiz“ einfügen)", "Addresses – one name, FQDN or IPv4 address per line (also several separated by commas; paste CSV “address;type;note”)",
            "Typ:", "Type:",
            "leer = Standard (WinRM 5985 bzw. 5986 mit HTTPS, SSH 22)", "empty = default (WinRM 5985, or 5986 with HTTPS; SSH 22)",
            "Typ automatisch: kurzer TCP-Test (WinRM/SMB/RDP → Windows, SSH → Linux), keine Anmeldung · Port leer = Standard (WinRM 5985/5986, SSH 22)", "Automatic type: short TCP test (WinRM/SMB/RDP → Windows, SSH → Linux), no logon · Port empty = default (WinRM 5985/5986, SSH 22)",
            "Gespeicherte Anmeldung", "Saved credential",
            "Benutzer (z. B. .\\admin, SERVER\\admin, DOMÄNE\\konto)", "User (e.g. .\\admin, SERVER\\admin, DOMAIN\\account)",
            "Kennwort (wird im Tresor gespeichert)", "Password (stored in the vault)",
            "Ausserhalb der Domäne verlangt WinRM über HTTP (5985) mit NTLM, dass der Server auf DIESEM PC in den WinRM-TrustedHosts steht (Set-Item WSMan:\\localhost\\Client\\TrustedHosts) – das Tool ändert das nicht selbst. Einfacher und sicherer: auf dem Server einen HTTPS-Listener (5986) einrichten und hier „WinRM über HTTPS“ wählen.",
            "Outside the domain, WinRM over HTTP (5985) with NTLM requires the server to be in the WinRM TrustedHosts on THIS PC (Set-Item WSMan:\\localhost\\Client\\TrustedHosts) – the tool does not change this itself. Simpler and more secure: set up an HTTPS listener (5986) on the server and select “WinRM over HTTPS” here.",
            // Linux
            "Linux-Zugang einrichten …", "Set up Linux access …",
            "Anmeldename auf dem Server (leer = Standard des Linux-Scans)", "User name on the server (empty = Linux scan default)",
            "Schlüssel für diesen Server", "Key for this server",
            "– automatisch („Gilt für“ bzw. Standard-Schlüssel des Linux-Scans) –", "– automatic (“Applies to” or default key of the Linux scan) –",
            "Befehle für diesen Server …", "Commands for this server …",
            "Befehle zum Eintragen genau dieses Schlüssels für genau diesen Anmeldenamen (authorized_keys, Konto, sudo-Regel) und Verbindungstest",
            "Commands to add exactly this key for exactly this user name (authorized_keys, account, sudo rule) and connection test",
            "Bearbeiten beenden und einen neuen Server erfassen", "Stop editing and add a new server",
            "Server-Bestand dieses Profils (manuell bzw. per Netzwerksuche hinzugefügt)", "Server inventory of this profile (added manually or via network search)",
            // dynamische Meldungen
            "hinzugefügt", "Added",
            "Tresor {0}", "Vault {0}",
            "Konto der Anmeldung", "Signed-in account",
            "Bearbeiten: {0} – alle Felder (auch Adresse, Typ und Port) lassen sich ändern, dann „Speichern“.", "Editing: {0} – all fields (including address, type and port) can be changed, then choose “Save”.",
            "Bitte mindestens eine Adresse eingeben.", "Enter at least one address.",
            "Port: Zahl von 1 bis 65535 bzw. leer für den Standard.", "Port: number from 1 to 65535, or empty for the default.",
            "Bitte Benutzer und Kennwort angeben oder eine gespeicherte Anmeldung wählen.", "Enter a user name and password, or select a saved credential.",
            "Windows (eigene Anmeldung)", "Windows (separate credentials)",
            "Ohne Tresor lassen sich eigene Anmeldedaten nicht dauerhaft hinterlegen (abgebrochen).", "Without a vault, separate credentials cannot be stored permanently (canceled).",
            "✓ {0} hinzugefügt: {1}{2}", "✓ {0} added: {1}{2}",
            "{0} nicht übernommen: {1}", "{0} not added: {1}",
            "Bitte zuerst Server in der Liste markieren.", "Select servers in the list first.",
            "{0} Server aus dem Bestand entfernen?\n{1}\n\nGespeicherte Anmeldedaten im Tresor bleiben erhalten.", "Remove {0} server(s) from the inventory?\n{1}\n\nSaved credentials in the vault are kept.",
            " FEHLER {0}", " ERROR {0}",
            "überspringen", "skip",
            "Bekannte Netzwerkgeräte (Switches, Firewalls, UniFi, VMware) ausblenden", "Hide known network devices (switches, firewalls, UniFi, VMware)",
            "Suche starten", "Start search",
            "nur neue (noch nicht bekannte)", "only new (not yet known)",
            "Ausgewählte als Server übernehmen", "Add selected as servers",
            "Netzwerk nach Servern durchsuchen", "Search network for servers",
            "Prüft je Adresse nur, ob einige TCP-Ports Verbindungen annehmen (Verbindungsaufbau, sofort wieder geschlossen) – keine Anmeldung, keine Schwachstellenprüfung, kein Ping und kein UDP. Bei offenem SSH wird nur die Begrüssungszeile gelesen, die der Server von sich aus sendet. Wenige Adressen gleichzeitig mit kurzen Zeitlimits, damit Netz und Sicherheitssysteme nicht belastet werden. Vorher mit der IT-Sicherheit abstimmen: auch zurückhaltende Portprüfungen können in IDS/Firewall-Protokollen auffallen.",
            "For each address, only checks whether a few TCP ports accept connections (connection opened and closed immediately) – no logon, no vulnerability scan, no ping and no UDP. If SSH is open, only the banner that the server sends on its own is read. Only a few addresses at a time with short timeouts, so the network and security systems are not burdened. Coordinate with IT security first: even cautious port checks can show up in IDS/firewall logs.",
            "Bereiche – je Zeile: 10.0.0.0/24, 10.0.0.10-10.0.0.50, 10.0.0.10-50 oder eine Adresse (höchstens 4096 Adressen)", "Ranges – one per line: 10.0.0.0/24, 10.0.0.10-10.0.0.50, 10.0.0.10-50 or a single address (max. 4096 addresses)",
            "Vorschläge (Klick übernimmt):", "Suggestions (click to apply):",
            "alle neuen wählen", "select all new",
            "Typ je Zeile anpassbar; Anmeldedaten danach unter „Server hinzufügen …“ (Bearbeiten).", "Type can be changed per row; add credentials afterwards under “Add servers …” (Edit).",
            "Geprüfte TCP-Ports: {0}. Windows wird an RDP/WinRM/SMB/RPC erkannt, Linux an SSH (Distribution aus der Begrüssung, falls angegeben).", "Checked TCP ports: {0}. Windows is detected by RDP/WinRM/SMB/RPC, Linux by SSH (distribution from the banner, if provided).",
            "keine – nach „AD lesen“ bzw. Scans erscheinen hier AD-Subnetze, DHCP-Bereiche, VLANs und Server-Netze.", "none – after “Read AD” or scans, AD subnets, DHCP scopes, VLANs and server networks appear here.",
            "SSH-Begrüssung", "SSH banner",
            "Bitte mindestens einen Bereich angeben.", "Specify at least one range.",
            "Prüfe {0} Adresse(n) …", "Checking {0} address(es) …",
            "Keine Zeile gewählt (Häkchen und Typ Windows/Linux).", "No row selected (check box and type Windows/Linux).",
            "{0}: {1} übernommen{2}", "{0}: {1} added{2}",
            ", {0} nicht ({1})", ", {0} skipped ({1})",
            "übernommen", "added",
            "✓ {0}. Scannen über das Scan-Center (Windows-Server bzw. Linux-Server).", "✓ {0}. Scan via the Scan Center (Windows servers or Linux servers).",
            "Server hinzufügen …", "Add servers …",
            "Befehl · Windows/Linux-Server zusätzlich zum AD (Workgroup, DMZ, Linux), mit eigener Anmeldung", "Command · Windows/Linux servers in addition to AD (workgroup, DMZ, Linux), with separate credentials",
            "Befehl · zurückhaltende TCP-Prüfung (SSH, RDP, WinRM, SMB), Übernahme in den Server-Bestand", "Command · cautious TCP check (SSH, RDP, WinRM, SMB), add to the server inventory",
            "{0} Server hinzugefügt – Scannen über das Scan-Center.", "{0} server(s) added – scan via the Scan Center.",
            "{0} Server aus der Netzwerksuche übernommen.", "{0} server(s) added from the network search.",
            "Negotiate/NTLM statt Kerberos", "Negotiate/NTLM instead of Kerberos",
            "Neuer Server", "New server",
            "automatisch erkennen", "detect automatically",
            "Notiz (optional)", "Note (optional)",
            "Markierung (optional, z. B. DMZ)", "Tag (optional, e.g. DMZ)",
            "Entfernen …", "Remove …",
            "Server bearbeiten: {0}", "Edit server: {0}",
            "Server bearbeiten", "Edit server",
            "✓ {0} aktualisiert: {1}", "✓ {0} updated: {1}",
            "✓ Gespeichert: {0}", "✓ Saved: {0}",
            "Server entfernen", "Remove server",
            "{0} Server entfernt.", "{0} server(s) removed.",
            "gleichzeitig:", "concurrent:",
            "Zeitlimit:", "Timeout:",
            "Gefundene Adressen", "Discovered addresses",
            "offene Ports", "Open ports",
            "Vermutung", "Guess",
            "bekannt als", "Known as",
            "Server-Bestand gespeichert.", "Server inventory saved.",
        };
    }

    /// <summary>
    /// Covers license and trial states, acceptance of the terms, license server errors, the license
    /// dialog, maintenance notices and the update-available block. Date items use the custom format
    /// dd.MM.yyyy on both sides. With that format, dates render as two-digit day, two-digit month
    /// and four-digit year, separated by literal dots whatever the culture. The English texts
    /// therefore show dates in the same day-first order as the German ones.
    /// </summary>
    private static class EnUiLicense
    {
        /// <summary>
        /// Pairing depends only on element order, not on how the source is laid out. A long German
        /// text on one line with its English on the next is still one pair, just like a pair
        /// written side by side. For example, "Testversion – noch {0} Tag(e) (bis {1:dd.MM.yyyy})."
        /// formatted with 12 as {0} gives "Trial – 12 day(s) left (until …)". Fragments such as " –
        /// gültig bis {0:dd.MM.yyyy}" and " – unbefristet" begin with a space and an en dash, and
        /// their English forms do too, so they read correctly when placed straight after other
        /// text. Texts opening with {0}, like "{0} Scans sind gesperrt …", leave their first slot
        /// for another text.
        /// </summary>
        internal static readonly string[] Pairs = new[]
        {
            // Zustände
            "Keine Lizenz aktiviert.", "No license activated.",
            // Akzeptieren
            "Ich akzeptiere die {0} von {1}", "I accept the {0} of {1}",
            "AGB", "terms and conditions",
            "Für die Testversion und die Aktivierung nötig. Die AGB öffnen sich mit einem Klick auf den Link im Browser.", "Required for the trial and the activation. Click the link to open the terms and conditions in your browser.",
            "Bitte zuerst die AGB akzeptieren.", "Please accept the terms and conditions first.",
            "Testversion – noch {0} Tag(e) (bis {1:dd.MM.yyyy}).", "Trial – {0} day(s) left (until {1:dd.MM.yyyy}).",
            "Testversion abgelaufen am {0:dd.MM.yyyy}.", "Trial expired on {0:dd.MM.yyyy}.",
            "Lizenziert für {0}{1}.", "Licensed to {0}{1}.",
            " – gültig bis {0:dd.MM.yyyy}", " – valid until {0:dd.MM.yyyy}",
            " – unbefristet", " – perpetual",
            "Lizenz für {0} abgelaufen am {1:dd.MM.yyyy}.", "License for {0} expired on {1:dd.MM.yyyy}.",
            "Lizenz ungültig: {0}", "License invalid: {0}",
            "Signatur ungültig", "invalid signature",
            "für ein anderes Produkt", "for a different product",
            "für ein anderes Gerät aktiviert", "activated for a different device",
            "Systemzeit liegt vor der letzten Nutzung – bitte Datum/Uhrzeit prüfen", "system time is earlier than the last use – check the date/time",
            "Die Antwort des Lizenzservers ist ungültig: {0}", "The license server response is invalid: {0}",
            "Kein Lizenzserver konfiguriert.", "No license server configured.",
            "Der Lizenzserver muss über HTTPS erreichbar sein.", "The license server must be accessible via HTTPS.",
            "Der Lizenzserver ist nicht erreichbar ({0}). Internetverbindung bzw. Proxy prüfen.", "The license server is unreachable ({0}). Check the internet connection or proxy.",
            "Unerwartete Antwort des Lizenzservers (HTTP {0}).", "Unexpected response from the license server (HTTP {0}).",
            "Bitte den Lizenzschlüssel eingeben (5 Gruppen à 5 Zeichen).", "Enter the license key (5 groups of 5 characters).",
            "Bitte eine gültige E-Mail-Adresse angeben – die Testversion ist einmal je Gerät und je E-Mail-Adresse möglich.", "Enter a valid email address – the trial is available once per device and per email address.",
            "Auf diesem Gerät ist keine Lizenz aktiviert.", "No license is activated on this device.",
            "{0} Scans sind gesperrt – gespeicherte Scans lassen sich öffnen.", "{0} Scanning is blocked – saved scans can still be opened.",
            "Lizenz …", "License …",
            "{0} Danach Lizenzschlüssel eingeben – die Daten bleiben erhalten.", "{0} Then enter a license key – your data is kept.",
            "Die Lizenz läuft am {0:dd.MM.yyyy} ab (noch {1} Tag(e)). Nach der Verlängerung „Online prüfen“.",
            "The license expires on {0:dd.MM.yyyy} ({1} day(s) left). After renewing, choose “Check online”.",
            // Lizenzdialog
            "Schlüssel: {0}", "Key: {0}",
            "Dieses Gerät: {0}", "This device: {0}",
            "Lizenz – {0}", "License – {0}",
            "Lizenz kaufen bzw. Fragen: {0}", "To buy a license or for questions: {0}",
            "Nur ansehen (ohne Scannen)", "View only (no scanning)",
            "Gespeicherte Scans öffnen und auswerten – neue Scans sind ohne gültige Lizenz gesperrt.", "Open and analyze saved scans – new scans are blocked without a valid license.",
            "Lizenzschlüssel", "License key",
            "Die Aktivierung braucht einmal eine Internetverbindung; danach läuft das Programm ohne Verbindung. Übertragen werden nur der Schlüssel, eine anonyme Gerätekennung und der Gerätename.", "Activation requires an internet connection once; after that, the program runs offline. Only the key, an anonymous device ID and the device name are transmitted.",
            "Noch keine Lizenz? 30 Tage kostenlos testen", "No license yet? Try it free for 30 days",
            "30 Tage testen", "Start 30-day trial",
            "Einmal je Gerät und je E-Mail-Adresse, voller Funktionsumfang. Danach Lizenzschlüssel eingeben – die Daten bleiben erhalten.", "Once per device and per email address, full functionality. Then enter a license key – your data is kept.",
            "Online prüfen", "Check online",
            "Aktivierung neu vom Lizenzserver holen – z. B. nach einer Verlängerung.", "Fetch the activation from the license server again – e.g. after a renewal.",
            "Gerät freigeben …", "Release device …",
            "Die Lizenz auf diesem Gerät freigeben? Danach kann sie auf einem anderen Gerät aktiviert werden; hier sind Scans bis zur erneuten Aktivierung gesperrt.", "Release the license on this device? It can then be activated on another device; scanning is blocked here until it is activated again.",
            "Gerät freigeben", "Release device",
            "Platz für ein anderes Gerät freimachen (z. B. bei einem neuen PC).", "Free up a slot for another device (e.g. a new PC).",
            "Geräte: bis {0}", "Devices: up to {0}",
            "Ohne gültige Lizenz sind Scans gesperrt; gespeicherte Scans lassen sich weiter öffnen und auswerten.", "Without a valid license, scanning is blocked; saved scans can still be opened and analyzed.",
            "Lizenzdatei unlesbar", "License file unreadable",
            "Abgelehnt (HTTP {0}).", "Rejected (HTTP {0}).",
            "Kunde: {0}{1}", "Customer: {0}{1}",
            "Beenden", "Exit",
            "Aktivieren", "Activate",
            "Ihre E-Mail-Adresse", "Your email address",
            // Wartung
            "Wartung abgelaufen am {0:dd.MM.yyyy} – neue Versionen sind nicht mehr enthalten.", "Maintenance expired on {0:dd.MM.yyyy} – new versions are no longer included.",
            "Wartung läuft bald ab: Updates bis {0:dd.MM.yyyy} (noch {1} Tag(e)).", "Maintenance expires soon: updates until {0:dd.MM.yyyy} ({1} day(s) left).",
            "Updates bis {0:dd.MM.yyyy}", "Updates until {0:dd.MM.yyyy}",
            // Update-Block
            "Neue Version {0} verfügbar – Ihre Wartung ist am {1:dd.MM.yyyy} abgelaufen. Die Wartung lässt sich nur vor Ablauf verlängern; für Updates bitte eine neue Lizenz kaufen.",
            "New version {0} available – your maintenance expired on {1:dd.MM.yyyy}. Maintenance can only be renewed before it expires; please buy a new license to get updates.",
            "Neue Version {0} verfügbar – sie ist nicht durch Ihre Wartung gedeckt (Updates bis {1:dd.MM.yyyy}). Wartung verlängern (20 % des Kaufpreises pro Jahr, nur vor Ablauf möglich) bzw. neue Lizenz kaufen.",
            "New version {0} available – it is not covered by your maintenance (updates until {1:dd.MM.yyyy}). Renew maintenance (20% of the purchase price per year, only possible before it expires) or buy a new license.",
            "Neue Lizenz kaufen …", "Buy a new license …",
            "Wartung verlängern …", "Renew maintenance …",
            "Die Wartung lässt sich nur vor Ablauf verlängern – für neue Versionen bitte eine neue Lizenz kaufen.", "Maintenance can only be renewed before it expires – please buy a new license to get new versions.",
            "Wartung verlängern (20 % des Kaufpreises pro Jahr, nur vor Ablauf möglich) – danach braucht es eine neue Lizenz. Nach dem Kauf „Online prüfen“.",
            "Renew maintenance (20% of the purchase price per year, only possible before it expires) – after that, a new license is required. After purchasing, choose “Check online”.",
            "{0} Wartung verlängern (20 % des Kaufpreises pro Jahr, nur vor Ablauf möglich) – danach gibt es Updates nur mit einer neuen Lizenz.",
            "{0} Renew maintenance (20% of the purchase price per year, only possible before it expires) – after that, updates require a new license.",
        };
    }
}
