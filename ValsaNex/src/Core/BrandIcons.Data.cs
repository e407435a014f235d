/*
 * Fills the three lookup tables of BrandIcons once, when the type is first used. SimpleIcons lists
 * each brand's key, display name and colour; Monograms gives the letters for the same keys; Rules
 * maps text patterns to those keys, tried in list order. A key found by Rules is then looked up in
 * the other two tables.
 */
namespace ValsaNex.Core;

public static partial class BrandIcons
{
    /// <summary>
    /// Built-in catalogue: brands without artwork here render as monograms in their colour.
    /// Rules run in order, so narrower names (Cisco Duo, HPE) come before wider ones (Cisco, HP).
    /// </summary>
    static BrandIcons()
    {
        // Each tuple is key, display name, hex colour and a fourth string that is empty for every
        // entry here. The keys are the same ones used in Monograms and returned by Rules.
        SimpleIcons = new (string, string, string, string)[]
        {
            ("vmware", "VMware", "#607078", ""), ("entra", "Microsoft Entra ID", "#0078D4", ""),
            ("veeam", "Veeam", "#00B336", ""), ("proxmox", "Proxmox", "#E57000", ""),
            ("duo", "Cisco Duo", "#6BBF4E", ""), ("cisco", "Cisco", "#1BA0D7", ""),
            ("ubiquiti", "Ubiquiti", "#0559C9", ""), ("linux", "Linux", "#FCC624", ""),
            ("hp", "HP", "#0096D6", ""), ("dell", "Dell", "#007DB8", ""), ("lenovo", "Lenovo", "#E2231A", ""),
            ("fortinet", "Fortinet", "#EE3124", ""), ("sophos", "Sophos", "#0075C9", ""),
            ("paloalto", "Palo Alto Networks", "#F04E23", ""), ("pfsense", "pfSense", "#212121", ""),
            ("synology", "Synology", "#B5B5B6", ""), ("juniper", "Juniper Networks", "#84B135", ""),
            ("mikrotik", "MikroTik", "#293239", ""), ("ubuntu", "Ubuntu", "#E95420", ""),
            ("debian", "Debian", "#A81D33", ""), ("redhat", "Red Hat", "#EE0000", ""), ("suse", "SUSE", "#30BA78", ""),
            ("adobe", "Adobe", "#FF0000", ""), ("google", "Google", "#4285F4", ""),
            ("mozilla", "Mozilla", "#FF7139", ""), ("oracle", "Oracle", "#F80000", ""), ("citrix", "Citrix", "#452170", ""),
        };
        // Lookup ignores case, so "VMware" finds "vmware". Several brands share letters (duo, dell
        // and debian all give "D"), so only their colours tell them apart.
        Monograms = new(StringComparer.OrdinalIgnoreCase)
        {
            ["vmware"] = "VM", ["entra"] = "ID", ["veeam"] = "V", ["proxmox"] = "PX", ["duo"] = "D", ["cisco"] = "C",
            ["ubiquiti"] = "U", ["linux"] = "L", ["hp"] = "HP", ["dell"] = "D", ["lenovo"] = "L", ["fortinet"] = "F",
            ["sophos"] = "S", ["paloalto"] = "PA", ["pfsense"] = "pf", ["synology"] = "S", ["juniper"] = "J",
            ["mikrotik"] = "MT", ["ubuntu"] = "U", ["debian"] = "D", ["redhat"] = "RH", ["suse"] = "S",
            ["adobe"] = "A", ["google"] = "G", ["mozilla"] = "M", ["oracle"] = "O", ["citrix"] = "C",
        };
        // Order decides ties. "Hewlett Packard Enterprise" also matches "hewlett", so the hpe rule
        // must come first. "Google Chrome for Windows" becomes google because "microsoft|windows"
        // comes near the end. "Ubuntu Linux" becomes ubuntu because linux comes last. The doubled
        // backslashes produce regex \b word boundaries, so "duo" does not match inside "dual".
        Rules = Build(new[]
        {
            ("duo security|cisco duo|\\bduo\\b", "duo"), ("cisco|meraki", "cisco"),
            ("vmware|vsphere|vcenter|esxi", "vmware"), ("veeam", "veeam"), ("proxmox", "proxmox"),
            ("entra|azure ad\\b|azure active directory", "entra"), ("ubiquiti|unifi", "ubiquiti"),
            ("hewlett packard enterprise|\\bhpe\\b|aruba|proliant|alletra|nimble", "hpe"), ("hewlett|\\bhp\\b", "hp"),
            ("\\bdell\\b|idrac|poweredge", "dell"), ("lenovo|thinksystem|xclarity", "lenovo"),
            ("fortinet|fortigate", "fortinet"), ("sophos", "sophos"), ("palo alto", "paloalto"),
            ("pfsense|netgate", "pfsense"), ("synology", "synology"), ("juniper", "juniper"), ("mikrotik", "mikrotik"),
            ("printix", "printix"), ("ubuntu", "ubuntu"), ("debian", "debian"), ("red ?hat|\\brhel\\b", "redhat"),
            ("suse", "suse"), ("adobe|acrobat", "adobe"), ("google|chrome", "google"),
            ("mozilla|firefox|thunderbird", "mozilla"), ("oracle|\\bjava\\b", "oracle"), ("citrix", "citrix"),
            ("microsoft|windows", "windows"), ("linux", "linux"),
        });
    }
}
