/*
 * Groups vendors that replace one another, so that each group shows as one card and one wizard
 * step. Has decides whether an area key belongs to a group, as used when a group run filters its
 * areas. The area keys of the two groups do not overlap, so OfArea finds at most one group.
 */
using System.Windows;
using ValsaNex.Core;

namespace ValsaNex.Features.Scan;

/// <summary>Ein Anbieter einer Gruppe: Bereich im Scan-Center und Schritt im Assistenten.</summary>
public sealed record VendorInfo(string Key, string StepKey, string Title, string? Short, string Access, string Glyph);

/// <summary>Anbieter, die sich gegenseitig ersetzen (Firewalls, Virtualisierung): eine Karte, ein Assistenten-Schritt.</summary>
public sealed record VendorGroup(string Key, string Title, string Glyph, string Noun, string AllText, string AddText, IReadOnlyList<VendorInfo> Vendors)
{
    /// <summary>
    /// Matches on the area key, not on the step key.
    /// </summary>
    public bool Has(string areaKey) => Vendors.Any(v => v.Key == areaKey);
    /// <summary>
    /// First throws when no vendor has this step key, so callers must pass one of the listed steps.
    /// </summary>
    public VendorInfo ByStep(string step) => Vendors.First(v => v.StepKey == step);
}

public static class VendorGroups
{
    /// <summary>
    /// Takes its vendor list from FirewallVendors.All, so any change there changes this group.
    /// </summary>
    public static readonly VendorGroup Firewalls = new("firewalls", "Firewalls", "\uE83D", "Firewalls",
        Lang.T("Alle Firewalls scannen"), Lang.T("+ Firewall hinzufügen"), FirewallVendors.All);

    public static readonly VendorGroup Virtualization = new("virt", Lang.T("Virtualisierung"), "\uE964", Lang.T("Plattformen"),
        Lang.T("Alle Plattformen scannen"), Lang.T("+ Plattform hinzufügen"),
    [
        new("vm", "vmware", "VMware vSphere (vCenter / ESXi)", "VMware", Lang.T("PowerCLI, nur lesendes Konto"), "\uE964"),
        new("proxmox", "proxmox", "Proxmox VE", "Proxmox", Lang.T("REST-API, Token mit Rolle PVEAuditor"), "\uE964"),
        new("hyperv", "hyperv", "Hyper-V", "Hyper-V", Lang.T("WinRM mit dem AD-Konto"), "\uE964"),
    ]);

    /// <summary>
    /// Order of the groups as OfArea searches them.
    /// </summary>
    public static readonly IReadOnlyList<VendorGroup> All = [Firewalls, Virtualization];

    /// <summary>Die Gruppe eines Bereichs, sonst null.</summary>
    public static VendorGroup? OfArea(string areaKey) => All.FirstOrDefault(g => g.Has(areaKey));
}

public static class FirewallVendors
{
    /// <summary>
    /// Each entry uses the same string for its area key and its step key.
    /// </summary>
    public static readonly IReadOnlyList<VendorInfo> All =
    [
        new("scc", "scc", "Cisco Security Cloud Control (cdFMC)", "Cisco", Lang.T("API-Token, nur lesend"), "\uE83D"),
        new("sophos", "sophos", "Sophos Firewall (SFOS v19–v21)", "Sophos", Lang.T("XML-API, Administrator mit Profil „Read-only“"), "\uE83D"),
        new("pfsense", "pfsense", "pfSense", "pfSense", Lang.T("config.xml bzw. SSH-Schlüssel"), "\uE83D"),
    ];

    /// <summary>Markenzeichen des Anbieters, sonst sein Symbol.</summary>
    public static FrameworkElement Icon(VendorInfo v, double size) => BrandIcons.ElementFor(v.Title, size, v.Glyph);
}
