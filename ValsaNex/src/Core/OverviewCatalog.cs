/*
 * Sorts check pages into eight overview areas and supplies tooltip text, result-page links and a
 * hint about which scan is missing. A title is first reduced by SectionsView.BaseTitle and looked
 * up in the exact table _byTitle. Failing that, the area regexes are tried in _ruleOrder, first on
 * the title and then on the module name split at case changes; anything left over goes to the last
 * area. Results of the regex path are kept in a lock-guarded cache keyed by base title. NeedsFor
 * works on its own, through a separate ordered chain of patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValsaNex.Core;

/// <summary>Ein Inhaltsbereich der Übersicht.</summary>
public sealed class OverviewArea
{
    /// <summary>
    /// The identifier that Area, _ruleOrder and the _byTitle entries refer to.
    /// </summary>
    public string Key = "";
    public string Title = "";
    public string Glyph = "";
    public string Description = "";
    /// <summary>Welcher Scan fehlt, wenn der Bereich leer ist.</summary>
    public string Needs = "";
    /// <summary>
    /// Matched by Classify against a title or module name; null keeps the area out of pattern
    /// matching.
    /// </summary>
    public Regex? Rule;
}

/// <summary>
/// Die acht Bereiche des Überblicks und die Einordnung aller Seiten.
///
/// Einordnung: zuerst über die Überschrift (exakt), dann die Schlüsselregeln
/// über die Überschrift, dann das Modul; Priorität bei Mehrfachzuordnung siehe
/// _ruleOrder. Was nichts trifft, landet in „Weitere Prüfungen“.
/// </summary>
public static class OverviewCatalog
{
    /// <summary>
    /// Shared by every area rule and by the patterns in NeedsFor: case is ignored, so "DNS" and
    /// "dns" match alike, and matching does not depend on the current culture.
    /// </summary>
    private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Compiled
        | RegexOptions.CultureInvariant;

    /// <summary>
    /// Titles, descriptions and Needs hints pass through Lang.T once, when the static fields are
    /// initialised, so they keep the language active at that moment. The entry with Key "other"
    /// must stay last: Area falls back to Areas[^1] for unknown keys, and it is absent from
    /// _ruleOrder, so only that fallback reaches it.
    /// </summary>
    public static readonly OverviewArea[] Areas =
    [
        new() { Key = "security", Title = Core.Lang.T("Sicherheit & Identität"), Glyph = Icons.For("Sicherheit"),
            Description = Core.Lang.T("Härtung, Konten und Rechte, Tier-Modell, Gruppenrichtlinien, LAPS, Zertifikate, MFA"),
            Needs = Core.Lang.T("Windows-Scan der Server und AD-Daten (Anmeldung)"),
            Rule = new Regex("sicherheit|härtung|security|tier|enterprise access|gruppenrichtlin|\\bgpo|laps|kennwort|passwort|konten|benutzer|gruppen|admins|duo|\\bmfa\\b|knowbe4|bitlocker|logweiterleitung|protokollierung|zertifik|\\bpki\\b|anmeldung|credential|active directory|^ad\\b|ad-", O) },
        new() { Key = "ops", Title = Core.Lang.T("Betrieb & Wartung"), Glyph = Icons.For("Updates"),
            Description = Core.Lang.T("Updates und Lebenszyklus, Backups, Ereignisse, Stabilität, Monitoring, Notfall und USV"),
            Needs = Core.Lang.T("Windows-Scan der Server"),
            Rule = new Regex("update|lebenszyklus|backup|veeam|sicherung|ereignis|stabilität|ausfälle|monitoring|notfall|usv|stromausfall|hardware|erreichbarkeit|wartung", O) },
        new() { Key = "infra", Title = Core.Lang.T("Infrastruktur-Dienste"), Glyph = Icons.For("DNS"),
            Description = Core.Lang.T("DNS, DHCP, Zeit, Druck, NPS/802.1X, Mail-Relay und die Infrastruktur-Rollen"),
            Needs = Core.Lang.T("Windows-Scan der DCs und Rollen-Server"),
            Rule = new Regex("infrastruktur|\\bdns\\b|dns-|\\bdhcp\\b|zeit|\\bntp\\b|druck|fax|802\\.1x|\\bnps\\b|radius|mail-relay|smtp|e-mail", O) },
        new() { Key = "network", Title = Core.Lang.T("Netzwerk"), Glyph = Icons.For(Core.Lang.T("Netzwerk")),
            Description = Core.Lang.T("Switches, VLANs, IP-Konfiguration, Firewall, WLAN/UniFi und VPN"),
            Needs = Core.Lang.T("Netzwerk-Scan (Switches), UniFi- bzw. Cisco-Scan"),
            Rule = new Regex("netzwerk|switch|vlan|lldp|unifi|wlan|firewall|\\bvpn\\b|remote access|\\bports?\\b", O) },
        new() { Key = "virt", Title = Core.Lang.T("Virtualisierung & Speicher"), Glyph = Icons.For("VMware"),
            Description = Core.Lang.T("VMs und Hosts, Failover-Cluster, Speicherplatz, SAN, Datei- und NAS-Dienste"),
            Needs = Core.Lang.T("VMware-, Proxmox- bzw. Windows-Scan der Hosts (Hyper-V) und Dateiserver"),
            Rule = new Regex("vmware|proxmox|virtuell|\\bvms?\\b|hyper-v|cluster|hochverfügbarkeit|speicher|volume|datastore|\\bsan\\b|\\bnas\\b|smb-client|datei|\\bdfs\\b|storage", O) },
        new() { Key = "apps", Title = Core.Lang.T("Anwendungen & Dienste"), Glyph = Icons.For("Anwendungen"),
            Description = Core.Lang.T("Dienste und Tasks, Software, Fachanwendungen, Web, SQL und Exchange"),
            Needs = Core.Lang.T("Windows-Scan der Anwendungsserver"),
            Rule = new Regex("dienste|tasks|software|anwendung|fachanw|web|\\biis\\b|\\bsql\\b|datenbank|exchange|medienserver|konfiguration|spezial|lizenz|rollen", O) },
        new() { Key = "cloud", Title = "Cloud (Entra / M365)", Glyph = Icons.For("Entra"),
            Description = Core.Lang.T("Entra ID, Entra Connect, Intune und Geräte, Anmelde- und Risikoprotokolle"),
            Needs = Core.Lang.T("Entra-Scan (Graph, eigene App-Registrierung)"),
            Rule = new Regex("entra|intune|azure|\\bm365\\b|microsoft 365|office 365|bedingter zugriff|conditional access|cloud", O) },
        new() { Key = "other", Title = Core.Lang.T("Weitere Prüfungen"), Glyph = "\uE8FD",
            Description = Core.Lang.T("Prüfmodule, die keinem Bereich zugeordnet sind"),
            Needs = Core.Lang.T("Windows-Scan der Server"), Rule = null },
    ];

    /// <summary>Reihenfolge der Schlüsselregeln: bei Mehrfachzuordnung gilt der
    /// erste Bereich, dessen Regel trifft.</summary>
    private static readonly string[] _ruleOrder =
        ["cloud", "infra", "security", "network", "apps", "virt", "ops"];

    /// <summary>
    /// A case-insensitive exact hit on the base title decides the area before any regex runs and
    /// also supplies the tooltip text returned by Description. For example, "Linux-Server" matches
    /// none of the area rules, so without this entry its area would depend on the module or end in
    /// "other"; here it is placed under "infra".
    /// </summary>
    private static readonly Dictionary<string, (string Area, string Desc)> _byTitle = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Server-Hardware"]                      = ("ops",
            "BMC über Redfish (iLO, iDRAC, IMC): Zustand von Netzteilen, Lüftern, Laufwerken, Firmware-Stand, BMC-Sicherheit und Abdeckung der physischen Server."),
        ["Printix"]                              = ("infra",
            "Printix (Cloud-Druck, Cloud Print API und Analytics): Drucker und Warteschlangen, „Print later“, Netzwerke, SNMP, Gastbenutzer, Druckvolumen und Parallelbetrieb mit Windows-Druckservern."),
        ["Drucken"]                              = ("infra",
            "Alle Druckwege zusammen: Drucker aus Printix, Druckservern und Netzwerk (IP, Switch-Port) zusammengeführt, Ampel, Druckvolumen je Drucker/Abteilung, Standorte und Parallelbetrieb."),
        ["Cisco Duo"]                            = ("security",
            "Duo-Cloud (Admin API): Reifegrad, Richtlinien, Registrierung, Bypass und privilegierte AD-/Entra-Konten in Duo."),
        ["Zertifikate"]                          = ("security",
            "Alle Zertifikate mit privatem Schlüssel und Sperrlisten der CAs – nach Ablauf sortiert."),
        ["Sicherheitsmatrix"]                    = ("security",
            "Härtung je Server: SMBv1, Signierung, LAPS, Credential Guard, Virenschutz …"),
        ["Freigaben & Admins"]                   = ("security",
            "Alle Freigaben und lokale Administratoren ausserhalb des Standards."),
        ["Berechtigungen"]                       = ("security",
            "Alle Systeme und Dienste mit berechtigten Konten und Admin-Zugriff – Details je Konto auf der Seite „Berechtigungen“."),
        ["Tier-Modell / Enterprise Access Model"] = ("security",
            "Reifegrad des Tier-Modells, Systeme je Tier und Spuren privilegierter Konten."),
        ["Gruppenrichtlinien"]                    = ("security",
            "Alle GPOs, Verknüpfungen, Versionen je DC, Filter und Probleme."),
        ["Zertifikats-Automatisierung"]           = ("security",
            "Automatische Erneuerung (ACME/Vorlagen) und Wildcard-Zertifikate je Server."),
        ["PKI (AD CS)"]                          = ("security",
            "Zertifizierungsstellen, Vorlagen, Sperrlisten und Veröffentlichung."),
        ["Logweiterleitung & Protokollierung"]    = ("security",
            "Weiterleitung an SIEM/Syslog und Überwachungsrichtlinien je Server."),
        ["Netzwerkprofile & Firewall"]            = ("network",
            "Netzwerkprofil, Windows-Firewall und gesperrte Ports je Server."),
        ["Updates & Lebenszyklus"]               = ("ops",
            "Patchstand aller Server und Software ohne Support oder mit Schwachstelle."),
        ["Backups"]                              = ("ops",
            "Sicherungsstatus je Server (Agent, letzte Sicherung, Abdeckung)."),
        ["Ereignisse"]                           = ("ops",
            "Bekannte Fehlerbilder, neue und häufigste Fehler über alle Systeme."),
        ["Stabilität & Ausfälle"]                 = ("ops",
            "Unerwartete Neustarts, Abstürze und Hänger."),
        ["Notfallbereitschaft"]                   = ("ops",
            "Übergabe-/Notfall-Checkliste, Startreihenfolge nach Stromausfall, Abdeckung je Server."),
        ["Storage-Systeme"]                       = ("virt",
            "Synology-NAS und HPE Alletra: Zustand, Belegung, Datenschutz (Snapshots, Replikation, Sicherung) und abhängige Systeme."),
        ["Speicherplatz"]                        = ("virt",
            "Alle Volumes (wenigster freier Platz zuerst) und bereinigbare Ordner."),
        ["Datenbanken & VMs"]                    = ("apps",
            "Alle SQL-Datenbanken und virtuellen Maschinen (Hyper-V) im Überblick."),
        ["Dienste & Tasks"]                      = ("apps",
            "Anwendungsdienste, geplante Tasks und Domänenkonten als Dienstkonto."),
        ["Software"]                             = ("apps",
            "Installierte Software über alle Server."),
        ["Webserver & PHP"]                       = ("apps",
            "PHP, Apache, nginx, Tomcat, Node.js und IIS je Server – Version gegen den aktuellen Hotfix des unterstützten Zweigs, php.ini-Härtung."),
        ["Linux-Server"]                         = ("infra",
            "Linux-Server per SSH-Schlüssel: Distribution und Support-Ende, ausstehende (Sicherheits-)Updates, Neustart, SSH-Härtung, Dienste, Speicher und Zeit."),
        ["IP-Konfiguration & Ports"]             = ("network",
            "IP-Konfiguration aller Server, offene Ports und konfigurierte Ziele, die fehlen."),
        ["IP-Adressen"]                          = ("network",
            "Alle Netze und Adressen automatisch aus den Scan-Daten: Belegung, DHCP-Bereiche, statisch/DHCP, IP-Konflikte, veraltete DNS-Einträge und Adressen ausserhalb bekannter Netze."),
        ["Internet-Anbindungen"]                 = ("network",
            "Internet-Anschlüsse je Standort: Anbieter, Rolle (primär/Backup/Lastverteilung), öffentliche Adressbereiche, Redundanz und Messwerte."),
        ["Netzwerk-Switches"]                    = ("network",
            "Switches, Log-Fehlerbilder, fremde LLDP-Nachbarn und Server am Switchport."),
        ["Transceiver"]                          = ("network",
            "Alle Optiken/DAC der Switches mit DOM-Werten, Artikel- und Seriennummern (Ersatzteile)."),
        ["VLANs (Ende zu Ende)"]                 = ("network",
            "Je VLAN: Geräte → Ports → Netz/Gateway → DHCP → DNS mit Prüfkette."),
        ["Infrastruktur-Rollen"]                 = ("infra",
            "Domänencontroller, DNS, DHCP und weitere Infrastruktur-Rollen im Vergleich."),
        ["Failover-Cluster"]                     = ("virt",
            "Cluster, Knoten, virtuelle Namen und Cluster-IPs."),
        ["Dateidienste"]                         = ("virt",
            "Dateiserver im Vergleich und alle Freigaben (Kontingente, DFS, Schattenkopien)."),
        ["Rollen-Konfiguration"]                 = ("apps",
            "Konfiguration der erkannten Rollen je Server."),
    };

    /// <summary>Seiten mit eigener Ergebnisseite (Navigationsschlüssel, Seitenname).</summary>
    private static readonly Dictionary<string, (string Nav, string Name)> _byPage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VLANs (Ende zu Ende)"]    = ("vlans", "VLANs"),
        ["IP-Adressen"]             = ("ipam", "IP-Adressen"),
        ["DNS-Fluss"]              = ("dns", "DNS"),
        ["Zeitsynchronisation"]     = ("ntp", "Zeit (NTP)"),
        ["Zertifikate"]            = ("certs", "Zertifikate"),
        ["Berechtigungen"]          = ("permissions", "Berechtigungen"),
        ["Storage-Systeme"]         = ("storage", "Speicher (Storage)"),
    };

    /// <summary>Seiten, deren Ergebnisse auf einer anderen Seite stehen
    /// (Navigationsschlüssel, Seitenname).</summary>
    private static readonly Dictionary<string, (string Nav, string Name)> _see = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Netzwerk-Switches"]        = ("switches", "Switches"),
        ["Switch-Best-Practice"]      = ("switches", "Switches"),
        ["Transceiver"]              = ("switches", "Switches"),
        ["UniFi"]                   = ("unifi", "UniFi & WLAN"),
        ["UniFi-Sites (API)"]        = ("unifi", "UniFi & WLAN"),
        ["UniFi WLAN"]              = ("unifi", "UniFi & WLAN"),
        ["Firewall (Export)"]        = ("firewalls", "Firewalls"),
        ["Firewall-Richtlinien (Cisco)"] = ("firewalls", "Firewalls"),
        ["Gruppenrichtlinien"]        = ("ad", "Active Directory"),
        ["Tier-Modell / Enterprise Access Model"] = ("ad", "Active Directory"),
    };

    /// <summary>Die eigene Ergebnisseite einer Seite, falls es eine gibt.</summary>
    public static (string Nav, string Name)? OwnPage(string title)
        => _byPage.TryGetValue(SectionsView.BaseTitle(title ?? ""), out var p) ? p : null;

    /// <summary>Die Seite mit den Ergebnissen, falls die Seite selbst keine hat.</summary>
    public static (string Nav, string Name)? SeePage(string title)
        => _see.TryGetValue(SectionsView.BaseTitle(title ?? ""), out var s) ? s : null;

    /// <summary>
    /// Linear search by key; any key that names no area, null included, yields the last entry,
    /// "other".
    /// </summary>
    public static OverviewArea Area(string key)
        => Areas.FirstOrDefault(a => a.Key == key) ?? Areas[^1];

    /// <summary>
    /// Holds the key chosen by the regex path for each base title, case-insensitively. Only the
    /// title forms the key, so the module passed on the first call for a title decides the result
    /// for every later call with that title, whatever module those calls pass.
    /// </summary>
    private static readonly Dictionary<string, (string Area, string Title)> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bereich einer Seite. Geordnet: exakte Zuordnung → Schlüsselregel
    /// über die Überschrift → Modul → „Weitere Prüfungen“.</summary>
    public static OverviewArea AreaOf(string title, string? module = null)
    {
        // Every lookup below uses the title as returned by SectionsView.BaseTitle, not the raw
        // title.
        var t = SectionsView.BaseTitle(title);
        // Exact table hits return at once, without taking the lock or touching the cache.
        if (_byTitle.TryGetValue(t, out var hit)) return Area(hit.Area);
        // Reads and writes of the shared Dictionary happen under its own lock, so callers on
        // different threads do not modify it at the same time; Classify also runs inside the lock.
        lock (_cache)
        {
            if (!_cache.TryGetValue(t, out var got))
            {
                // The module is consulted only when no rule matches the title. A space is first
                // inserted at each lower-to-upper case boundary. For example, "EntraConnect"
                // becomes "Entra Connect" and hits the cloud rule, and "ActiveDirectory" becomes
                // "Active Directory" for the security rule. If neither text matches, the key is
                // "other".
                var key = Classify(t)
                          ?? (string.IsNullOrEmpty(module) ? null
                              : Classify(Regex.Replace(module, "(?<=[a-z])(?=[A-Z])", " ")))
                          ?? "other";
                // The second tuple element is set to null!; only Area is read back.
                _cache[t] = got = (key, null!);
            }
            // The cache stores keys, not area objects; Area turns the key back into its
            // OverviewArea.
            return Area(got.Area);
        }
    }

    /// <summary>Bereich für eine Zeile aus der Liste der Probleme: zuerst die
    /// Prüfung (exakter Titel), sonst dieselbe Schlüsselregel wie AreaOf.</summary>
    public static OverviewArea? AreaOfFinding(string category)
    {
        // Unlike AreaOf, the category is used as given, without BaseTitle, and a null category
        // counts as empty.
        if (_byTitle.TryGetValue(category ?? "", out var hit)) return Area(hit.Area);
        // This path uses neither a module nor the cache.
        var key = Classify(category ?? "");
        // Returns null, not the "other" area, when no rule matches; AreaOf would give "other" in
        // that case.
        return key is null ? null : Area(key);
    }

    /// <summary>
    /// Returns the key of the first area in _ruleOrder whose rule matches, or null. Cloud is tried
    /// first and ops last, so text fitting several areas goes to the earliest. For example,
    /// "Azure-Konten" matches "azure" (cloud) and "konten" (security) and is classified as cloud.
    /// </summary>
    private static string? Classify(string text)
    {
        // Null, empty or whitespace-only text returns null before any regex runs, which lets
        // AreaOf go on to the module.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Each key is resolved through Area, a linear search over Areas, on every call.
        foreach (var key in _ruleOrder)
            if (Area(key).Rule?.IsMatch(text) == true) return key;
        return null;
    }

    /// <summary>Erklärung einer Seite für den Tooltip (exakte Überschrift).</summary>
    public static string? Description(string title)
        => _byTitle.TryGetValue(SectionsView.BaseTitle(title), out var hit) ? hit.Desc : null;

    /// <summary>Welcher Scan einer Seite fehlt, wenn sie leer ist – aus den
    /// bekannten Prüfungen, sonst nach Thema.</summary>
    public static string NeedsFor(string title, string module)
    {
        // The checks run in a fixed order and the first match wins, so product-specific hints come
        // before the generic switch, VMware and Windows ones. t joins module and title with a
        // space; a null module interpolates as empty text.
        var t = $"{module} {title}";
        // UniFi is tested first on the joined text, so a UniFi title gets this hint even if it
        // also mentions a switch or a firewall.
        if (Regex.IsMatch(t, "unifi", O)) return Core.Lang.T("UniFi-Scan (lokal oder Cloud)");
        // The module must equal "bmc" exactly, case ignored, while the title only has to contain
        // one of the listed words; the ?? "" guards keep null away from Regex.IsMatch, which
        // throws on null input.
        if (Regex.IsMatch(module ?? "", "^bmc$", O) || Regex.IsMatch(title ?? "", "server-hardware|\\bbmc\\b|idrac|\\bilo\\b", O))
            return "BMC-Scan (Redfish: iLO, iDRAC, IMC)";
        if (Regex.IsMatch(module ?? "", "^storage$", O) || Regex.IsMatch(title ?? "", "^storage-systeme", O))
            return "Storage-Scan (Synology DSM, HPE Alletra)";
        if (Regex.IsMatch(module ?? "", "^printix$", O) || Regex.IsMatch(title ?? "", "^printix-", O))
            return "Printix-Scan (Cloud Print API)";
        // Duo is caught here by module or by title shape before the Cisco check excludes every
        // text containing duo. For example, module "Cisco" with title "Duo-Konten" returns this
        // Duo hint rather than the Cisco one.
        if (Regex.IsMatch(module ?? "", "^cisco duo$", O) || Regex.IsMatch(title ?? "", "^cisco duo [–-] |duo-konten|in duo \\(", O))
            return "Duo-Scan (Admin API)";
        // Text with cisco or fmc but without duo gets the Cisco hint; Cisco text mentioning duo
        // that failed the Duo patterns falls through to the later checks.
        if (Regex.IsMatch(t, "cisco|fmc", O) && !Regex.IsMatch(t, "duo", O))
            return "Cisco-Scan (Security Cloud / cdFMC)";
        // ^firewall tests only the start of the joined text, which is the module. With an empty
        // module, t begins with a space, so only "Firewall (Export)" anywhere in the text matches.
        if (Regex.IsMatch(t, "firewall \\(export\\)|^firewall\\b", O))
            return Core.Lang.T("Firewall-Export (derzeit nicht aktiv)");
        // Entra and Intune texts get the Graph hint unless they mention connect. "Entra Connect"
        // goes on to the later checks and, without switch, vlan or VMware words, ends at the
        // Windows hint.
        if (Regex.IsMatch(t, "entra|intune", O) && !Regex.IsMatch(t, "connect", O))
            return "Entra-Scan (Graph)";
        if (Regex.IsMatch(t, "switch|vlan", O)) return Core.Lang.T("Netzwerk-Scan (Switches)");
        if (Regex.IsMatch(t, "vmware|esxi|vcenter", O)) return "VMware-Scan";
        return Core.Lang.T("Windows-Scan – oder die Rolle/Software ist in dieser Umgebung nicht vorhanden");
    }
}
