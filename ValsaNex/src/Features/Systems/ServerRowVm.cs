/*
 * Builds one row of the scanner's system list from a JSON node and recomputes everything the list
 * shows from it. Update reads the raw fields through J.S and J.I and derives the kind label and
 * tooltip, the status class and tooltip, the sub-line and the search text. It then regroups the
 * row for SystemsPage.CurrentGroup, drops the cached kind visual and raises one PropertyChanged
 * for all properties. Regroup can also be called on its own when the view's grouping changes. Most
 * display properties are computed on read from the stored fields.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Text.Json.Nodes;
using ValsaNex.Core;

namespace ValsaNex.Features.Systems;

/// <summary>Zeilenmodell für das Scan-Center.</summary>
public sealed class ServerRowVm : INotifyPropertyChanged
{
    /// <summary>KIND_ORDER: Zeilen-Reihenfolge im Scanner.</summary>
    private static readonly string[] _kindOrder = new[]
    {
        "Domänencontroller", "Windows-Server", "Linux-Server", "VMware", "Storage", "Proxmox VE", "Cluster-Namen",
        "Firewalls", "Switches", "UniFi", "Cloud (Entra)", "Cloud (Duo)", "Cloud (Printix)" };
    /// <summary>KindRank: Reihenfolge der Systemarten im Scanner.</summary>
    public static int KindRank(string label)
    {
        // IndexOf returns -1 for a label that is not in the list.
        int i = System.Array.IndexOf(_kindOrder, label);
        // Unknown labels rank 50, after every listed kind. For example, "Backup (Veeam)" gets 50
        // and "Windows-Server" gets 1.
        return i < 0 ? 50 : i;
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Cache for KindVisual. It is built on first read and reset by Update.
    /// </summary>
    private FrameworkElement? _visual;// обнуляется в Update

    public string Name { get; private set; } = "";
    public string Kind { get; private set; } = "";
    public string Status { get; private set; } = "";
    public Brush Color { get; private set; } = null!;
    public int Crit { get; private set; }
    public int High { get; private set; }
    public int Med { get; private set; }
    public string CritText => Crit > 0 ? Crit.ToString() : "";
    public string HighText => High > 0 ? High.ToString() : "";
    public string MedText => Med > 0 ? Med.ToString() : "";
    public Visibility CritVis => Crit > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HighVis => High > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MedVis => Med > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NoProbVis => Crit + High + Med == 0 ? Visibility.Visible : Visibility.Collapsed;    // зелёная галочка
    /// <summary>Gewichteter Schweregrad: kritisch vor hoch vor mittel.</summary>
    public int SevScore => Crit * 1_000_000 + High * 1_000 + Med;
    /// <summary>ProbTip: Hinweis im Scanner.</summary>
    public string ProbTip => Crit + High + Med != 0
        ? Lang.F("{0} kritisch · {1} hoch · {2} mittel", Crit, High, Med) : Lang.T("keine kritischen, hohen oder mittleren Probleme");
    public string Roles { get; private set; } = "";
    public string OS { get; private set; } = "";
    public int LastLogon { get; private set; }
    /// <summary>
    /// 99999 is the marker Update stores when there is no logon value, and it shows as an empty
    /// cell.
    /// </summary>
    public string LastLogonText => LastLogon < 99999 ? LastLogon.ToString() : "";
    public string OU { get; private set; } = "";
    public string Desc { get; private set; } = "";
    public string IPs { get; private set; } = "";
    public string ScannedAt { get; private set; } = "";
    public string Error { get; private set; } = "";
    public string Eol { get; private set; } = "";
    /// <summary>Nur für selbst hinzugefügte Zeilen.</summary>
    public bool IsManual => Source is "manuell" or "Netzwerksuche";
    /// <summary>Lebenszyklus-Anzeige: Datum, bei weniger als einem Jahr mit Resttagen.</summary>
    public string EolText => Eol.Length == 0 ? ""
        : EolDays < 0 ? Lang.F("{0} (abgelaufen)", Eol)
        : EolDays >= 365 ? Eol
        : $"{Eol} ({EolDays} T)";
    /// <summary>Dringlichkeit eines Lebenszyklusdatums: rot = abgelaufen, orange = &lt; 1 Jahr.</summary>
    public Brush? EolBrush => EolDays < 0 ? Theme.Crit
        : EolDays < 365 ? Theme.High
        : null;
    /// <summary>Suchbegriff der Systemansicht.</summary>
    public string Search { get; private set; } = "";
    public string[] RoleList { get; private set; } = System.Array.Empty<string>();
    /// <summary>Herkunft des Eintrags, z. B. „manuell“ oder „Netzwerksuche“.</summary>
    public string Source { get; private set; } = "";
    /// <summary>Tage bis zum Lebenszyklusdatum (&lt; 0 = bereits abgelaufen). int.MaxValue = unbekannt.</summary>
    public int EolDays { get; private set; } = int.MaxValue;
    public string KindGlyph { get; private set; } = "";
    public string KindTip { get; private set; } = "";
    public string KindLabel { get; private set; } = "";
    /// <summary>"ok" | "problem" | "running" | "pending" | "virtual"</summary>
    public string StatusClass { get; private set; } = "pending";
    /// <summary>
    /// Any class without its own case, including "pending", gets the last glyph.
    /// </summary>
    public string StatusGlyph => StatusClass switch { "ok" => "\uE930", "problem" => "\uE7BA", "running" => "\uE916", "virtual" => "\uE7C4", _ => "\uE9CE" };
    /// <summary>
    /// "virtual" and "pending" both fall through to grey.
    /// </summary>
    public Brush StatusBrush => StatusClass switch { "ok" => Theme.Ok, "problem" => Theme.High, "running" => Theme.Info, _ => Theme.Grey };
    public string StatusTip { get; private set; } = "";
    /// <summary>Systeme mit Problemen oder ohne Scan werden leicht verblasst.</summary>
    public bool Dimmed => StatusClass is "problem" or "pending";
    public string SubLine { get; private set; } = "";
    /// <summary>Gruppenlabel der aktuellen Ansicht.</summary>
    public string GroupKey { get; private set; } = "";
    /// <summary>Sortierschlüssel der Gruppe in der aktuellen Ansicht.</summary>
    public string GroupSort { get; private set; } = "";
    /// <summary>Markenlogo der Zeile, sonst der Kind-Pfad.</summary>
    public FrameworkElement KindVisual
    {
        get
        {
            // The cached element is reused until Update clears it.
            if (_visual != null)
                return _visual;
            var kindBrand = ValsaNex.Core.BrandIcons.ForSystem(Kind, OS, OS);
            // When a brand match is found, its title is added to the kind tooltip.
            string tip = kindBrand is not null ? KindTip + " · " + kindBrand.Title : KindTip;
            // A brand match is drawn as a logo at size 15; otherwise the kind glyph is drawn at
            // size 13, with the same tooltip.
            return _visual = kindBrand is not null
                ? ValsaNex.Core.BrandIcons.Element(kindBrand, 15, tip) : ValsaNex.Core.Icons.Glyph(KindGlyph, 13, null, tip);
        }
    }

    /// <summary>
    /// New rows go through the same path as refreshed rows, so every derived value is set before
    /// first use.
    /// </summary>
    public ServerRowVm(JsonNode r) => Update(r);

    public void Update(JsonNode r)
    {
        // A missing kind counts as "Windows", which sends KindLabel and KindTip into their Windows
        // branches.
        Name = J.S(r, "name"); Kind = J.S(r, "kind", "Windows"); Status = J.S(r, "status");
        Color = Theme.Brush(J.S(r, "color"));
        Crit = J.I(r, "crit"); High = J.I(r, "high"); Med = J.I(r, "med");
        Roles = J.S(r, "roles"); OS = J.S(r, "os");
        // Items are trimmed and empty ones dropped, so "DC, DNS,," gives ["DC","DNS"] and an empty
        // Roles gives an empty array. Regroup reads this array in the "Rolle" view.
        RoleList = Roles.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // A missing lastLogon and an unreadable one both end up as the 99999 marker.
        LastLogon = r?["lastLogon"] is null ? 99999 : J.I(r, "lastLogon", 99999);
        OU = J.S(r, "ou"); Desc = J.S(r, "desc"); IPs = J.S(r, "ips"); ScannedAt = J.S(r, "scannedAt"); Error = J.S(r, "error"); Eol = J.S(r, "eol");
        Source = J.S(r, "source");
        // Only a JSON value that converts to int is taken. Anything else stays int.MaxValue, so
        // EolText shows the bare date and EolBrush stays null.
        EolDays = r?["eolDays"] is JsonValue v && v.TryGetValue(out int d) ? d : int.MaxValue;
        KindGlyph = Icons.Kind(Kind, Roles);
        // The DC role is matched case-insensitively, so "dc" counts too.
        var isDc = RoleList.Any(x => x.Equals("DC", System.StringComparison.OrdinalIgnoreCase));
        // KindRank compares these labels with the kind order list, so any label not in that list,
        // such as "Server-Hardware" or an unlisted Kind passed through, is grouped after the
        // listed kinds.
        KindLabel = Kind switch
        {                                                                            // kurz genug für eine Spalte
            "Switch" => "Switches", "ESXi" or "vCenter" => "VMware",
            "ClusterName" => "Cluster-Namen",
            "UniFi" => "UniFi", "Firewall" => "Firewalls", "EntraTenant" => "Cloud (Entra)", "DuoTenant" => "Cloud (Duo)", "PrintixTenant" => "Cloud (Printix)", "Linux" => "Linux-Server",
            "VeeamServer" => "Backup (Veeam)",
            "Bmc" => "Server-Hardware", "Storage" => "Storage", "ProxmoxNode" => "Proxmox VE",
            "Windows" => isDc ? Lang.T("Domänencontroller") : "Windows-Server",
            _ => Kind };
        // Any kind not listed here, Windows included, gets the domain-controller or Windows-Server
        // tooltip.
        KindTip = Kind switch
        {
            "Switch" => "Switch",
            "ESXi" => "ESXi-Host", "vCenter" => "vCenter",
            "ClusterName" => Lang.T("Clustername (virtuell)"),
            "UniFi" => "UniFi-Site", "Firewall" => "Firewall (Cisco FTD)", "EntraTenant" => "Entra-ID-Tenant", "DuoTenant" => Lang.T("Cisco-Duo-Konto (Admin API)"), "PrintixTenant" => "Printix-Tenant (Cloud Print API)",
            "Bmc" => "BMC (iLO/iDRAC/IMC, Redfish)",
            "Linux" => "Linux-Server (SSH)",
            "VeeamServer" => "Veeam-Backup-Server (REST-API)",
            "Storage" => "Storage-System (Synology, HPE Alletra)", "ProxmoxNode" => Lang.T("Proxmox-VE-Knoten (REST-API)"),
            _ => isDc ? Lang.T("Domänencontroller") : "Windows-Server" };

        // Exact statuses are tested before the prefix checks. Any other text, for example an error
        // message, becomes "problem".
        StatusClass = Status switch
        {
            "OK"                                                => "ok",
            "" or "Nicht gescannt"                              => "pending",
            "Clustername"                                       => "virtual",
            _ when Status.StartsWith("Wartet") || Status.StartsWith("Läuft") || Status.StartsWith("Scanne") => "running",
            _                                                   => "problem"
        };
        // The error is shown only if it differs from the status, ignoring case. Past 300
        // characters it is cut to the first 299 plus "…".
        string err = Error.Length > 0 && !Error.Equals(Status, System.StringComparison.OrdinalIgnoreCase)
            ? "\n" + (Error.Length > 300 ? Error[..299] + "…" : Error) : "";           // Detail nicht doppelt zeigen
        // For pending rows the tooltip tells AD-known systems apart from rows added by hand or
        // taken over from the network search.
        StatusTip = StatusClass switch
        {
            "ok"      => ("Gescannt " + ScannedAt).Trim(),
            "pending" => !IsManual
                ? Lang.T("Noch nicht gescannt – nur aus dem AD bekannt. „Scannen“ startet die Erfassung.")
            : Lang.F("Noch nicht gescannt – {0}. Das Scan-Center startet die Erfassung.", Source == "manuell" ? Lang.T("manuell hinzugefügt") : Lang.T("aus der Netzwerksuche übernommen")),
            "virtual" => Lang.T("Virtueller Clustername (CNO/VCO) – wird nicht selbst gescannt."),
            "running" => Status,
            _         => Status + err + (ScannedAt.Length > 0 ? Lang.F("\nLetzter Versuch {0}", ScannedAt) : "")
        };
        // Empty parts are dropped so no separator is left dangling. An OU starting with "(" is
        // left out, and Source is shown only for manual rows. With only OU "Server" set, the line
        // is "OU Server".
        SubLine = string.Join("  ·  ", new[] { OS, IPs, OU.Length > 0 && !OU.StartsWith("(") ? "OU " + OU : "", IsManual ? Source : "" }
            .Where(x => !string.IsNullOrEmpty(x)));
        // All fields are joined with spaces into one text that the view's search matches against.
        Search = $"{Name} {Kind} {KindLabel} {Status} {Roles} {OS} {OU} {Desc} {IPs} {Eol} {Source}";

        // Kind label, roles, OU and status class may have changed, so the group key is recomputed
        // for the page's current grouping.
        Regroup(SystemsPage.CurrentGroup);
        _visual = null;               // KindVisual beim nächsten Zugriff neu aufbauen
        // A null property name tells bindings that every property changed, including the computed
        // ones.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));           // alles neu (Status/Farbe/OU …)
    }

    /// <summary>Gruppenlabel und Sortierschlüssel – abhängig von der Ansicht.</summary>
    public void Regroup(string mode)
    {
        (GroupKey, GroupSort) = mode switch
        {
            "Art"  => (KindLabel, $"{KindRank(KindLabel):00} {KindLabel}"),
            "Rolle" => RoleList.Length == 0 ? (Lang.T("ohne erkannte Rolle"), "9") : (RoleList[0], "1 " + RoleList[0]),
            "OU"   => OU.Length == 0 ? ("ohne OU", "9") : (OU, (OU.StartsWith("(") ? "8 " : "1 ") + OU),
            "Status" => StatusClass switch { "problem" => ("Nicht erreichbar / Fehler", "0"), "pending" => ("Nicht gescannt", "2"), "running" => ("Scan läuft", "1"), "virtual" => ("Virtuelle Clusternamen", "4"), _ => ("Gescannt (OK)", "3") },
            _            => ("", "")
        };
    }
}
