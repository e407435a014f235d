/*
 * Holds the search groups and the alias tables that SearchQuery.Word consults while building
 * nodes. TypeAlias maps a typed type word to one or more group keys (ad expands to five),
 * FieldAlias maps short field names to canonical ones, and TypeFields lists the words that turn
 * key:value into a type filter. Words missing from TypeFields, such as ip, vlan or port, stay
 * ordinary field names, so ip:10.1.* filters the ip field rather than the ip group. The alias
 * tables compare case-insensitively.
 */
namespace ValsaNex.Core.Search;

/// <summary>
/// Die Suchgruppen. Weight ist die Reihenfolge, wenn der Nutzer nichts eingibt: zuerst das, was er
/// zuletzt gewählt hat, dann die Systeme, dann die Seiten — die Einträge, die ein Admin
/// wirklich braucht, stehen oben.
/// </summary>
public static class SearchGroups
{
    /// <summary>
    /// Key is what SearchEntry.Group and type filters are compared with; Glyph is a private-use
    /// icon character or whatever Icons.For returns.
    /// </summary>
    public sealed record Info(string Key, string Title, string Glyph, int Weight);

    /// <summary>
    /// Array order does not follow Weight (finding, at 26, comes after comp, at 22), and titles are
    /// computed once, when the static array is initialized.
    /// </summary>
    public static readonly Info[] All =
    [
        new("recent", Lang.T("Zuletzt gewählt"),     "\uE81C", 60),  // History — Schlüssel sind die Sprach-neutralen Groupings
        new("sys",    Lang.T("Systeme"),            "\uE7F4", 45),
        new("page",   Lang.T("Seiten & Befehle"),   "\uE8A5", 35),
        new("ip",     Lang.T("IP-Adressen"),        Icons.For("ip-adresse"), 30),
        new("user",   Lang.T("AD-Benutzer"),        "\uE77B", 28),
        new("group",  Lang.T("AD-Gruppen"),         "\uE902", 24),
        new("comp",   "AD-Computer",                "\uE7F8", 22),
        new("finding", "Probleme",                  "\uE7BA", 26),
        new("plan",   Lang.T("Massnahmen"),         "\uE9D5", 25),
        new("net",    Lang.T("Netze & VLANs"),      Icons.For("vlan"), 23),
        new("port",   Lang.T("Switchports"),        "\uE8CE", 21),
        new("mac",    Lang.T("MAC-Adressen"),       Icons.For("netzwerk"), 20),
        new("cert",   Lang.T("Zertifikate"),        Icons.For("zertifikat"), 20),
        new("dns",    Lang.T("DNS-Namen"),          Icons.For("dns"), 18),
        new("ov",     Lang.T("Prüfberichte"),       "\uE80A", 18),
        new("ou",     "OUs",                        "\uE8B7", 16),
        new("gpo",    "GPOs",                       Icons.For("gpo"), 16),
        new("share",  Lang.T("Freigaben"),          Icons.For("freigabe"), 15),
        new("svc",    Lang.T("Dienste & Tasks"),    Icons.For("dienst"), 14),
        new("app",    "Anwendungen",                Icons.For("software"), 12),
        new("obj",    Lang.T("Weitere Objekte"),    "\uE8FD", 8),
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate key during type initialization, so keys must stay unique;
    /// unlike the alias tables, it compares keys case-sensitively.
    /// </summary>
    static readonly Dictionary<string, Info> _by = All.ToDictionary(x => x.Key);
    /// <summary>
    /// An unknown or null key still yields an Info, with the key as its title, the same glyph as
    /// obj and weight 5, below the lowest listed weight of 8.
    /// </summary>
    public static Info Get(string? key) => key != null && _by.TryGetValue(key, out var i) ? i : new(key ?? "", key ?? "", "\uE8FD", 5);

    /// <summary>
    /// Typ-Aliase: wer "server" tippt, will Systeme sehen; "netz" die Subnetze. "ad" steht für alle
    /// AD-Gruppen, "objekt" für die weiteren Objekte samt Anwendungen, Diensten und Freigaben.
    /// </summary>
    public static readonly Dictionary<string, string[]> TypeAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["server"]  = ["sys"], ["system"] = ["sys"], ["systeme"] = ["sys"], ["sys"] = ["sys"], ["host"] = ["sys"],
        ["ip"]      = ["ip"], ["adresse"] = ["ip"], ["mac"] = ["mac"],
        ["netz"]    = ["net"], ["netze"] = ["net"], ["subnetz"] = ["net"], ["vlan"] = ["net"], ["net"] = ["net"],
        ["port"]    = ["port"], ["switchport"] = ["port"],
        ["user"]    = ["user"], ["benutzer"] = ["user"], ["konto"] = ["user"],
        ["gruppe"]  = ["group"], ["group"] = ["group"],
        ["computer"] = ["comp"], ["comp"] = ["comp"],
        ["ou"] = ["ou"], ["gpo"] = ["gpo"],
        ["ad"]      = ["user", "group", "comp", "ou", "gpo"],
        ["befund"] = ["finding"], ["befunde"] = ["finding"], ["problem"] = ["finding"], ["probleme"] = ["finding"], ["finding"] = ["finding"],
        ["massnahme"] = ["plan"], ["massnahmen"] = ["plan"], ["plan"] = ["plan"],
        ["zert"] = ["cert"], ["zertifikat"] = ["cert"], ["cert"] = ["cert"],
        ["dns"] = ["dns"],
        ["freigabe"] = ["share"], ["share"] = ["share"],
        ["dienst"] = ["svc"], ["service"] = ["svc"], ["task"] = ["svc"],
        ["app"] = ["app"], ["software"] = ["app"], ["anwendung"] = ["app"], ["paket"] = ["app"],
        ["objekt"] = ["obj", "app", "svc", "share"],
        ["seite"]  = ["page"], ["befehl"] = ["page"], ["uebersicht"] = ["ov"], ["übersicht"] = ["ov"],
    };

    /// <summary>Feldnamen, die ein vorangestellter Begriff als Typ lesen muss.</summary>
    public static readonly HashSet<string> TypeFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "server", "system", "systeme", "host", "user", "benutzer", "konto", "gruppe", "group",
        "computer", "comp", "gpo", "befund", "befunde", "probleme", "finding", "massnahme",
        "massnahmen", "plan", "zert", "zertifikat", "cert", "freigabe", "share", "dienst",
        "service", "software", "anwendung", "app", "paket", "objekt", "switchport",
        "netze", "subnetz", "ad",
    };

    /// <summary>Kurzformen der Felder — wer "sev:krit" tippt, meint schweregrad.</summary>
    public static readonly Dictionary<string, string> FieldAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sev"] = "schweregrad", ["severity"] = "schweregrad",
        ["state"] = "zustand", ["kategorie"] = "kategorie", ["category"] = "kategorie",
        ["lastseen"] = "lastlogon", ["zuletzt"] = "lastlogon", ["zuletztgesehen"] = "lastlogon", ["anmeldung"] = "lastlogon",
        ["expires"] = "ablauf", ["expiry"] = "ablauf", ["tage"] = "ablauf",
        ["kennwort"] = "kennwortalter", ["passwort"] = "kennwortalter", ["pwdage"] = "kennwortalter",
        ["disabled"] = "deaktiviert", ["enabled"] = "aktiv",
        ["betriebssystem"] = "os", ["version"] = "os", ["domäne"] = "domain", ["domaene"] = "domain",
        ["subnet"] = "netz", ["cidr"] = "netz", ["switch"] = "switch",
        ["typ"] = "typ", ["type"] = "typ", ["art"] = "art",
        ["text"] = "text",
    };
}
