using System.Linq;
using System.Text.Json.Nodes;
using static ValsaNex.Core.Lang;

namespace ValsaNex.Features.Graph;

/// <summary>Ein logischer Knoten im Zuordnungsbaum (bewusst ohne WPF-Referenzen – Core-tauglich).</summary>
public sealed class NpNode {
    public string Id;
    public string Label;
    public string Sub;
    public int Layer;                  // 0 Edge · 10 L2 · 20 L3/WAN · 30 Host · 50 + Leaf
    public string Kind;                // internet|firewall|gateway|switch|ap|host (+ Leaf kind)
    public string Role;                // core|edge|distribution|access|stack|wifi|''
    public string ParentId;            // in Scan-Daten → Baum
    public string Anchor = "";         // Nachweis-Zeile fürs Team (immer sichtbar)
    public System.Collections.Generic.HashSet<int> Vlans = new();
    public string Site;                // Standort (boundary/site)
    public string Floor;               // Etage (boundary/floor)
    public string Nav;                 // inventory|wifi|valsanex  (öffnet beim Klick)
    public string Query;               // Live-SNMP-Ziel (Bestand-IP falls vorhanden)
    public string Color;               // ok|warn|crit|accent|line|wifi
    public string Glyph;               // Namenszug ⌂✉⇆◌ … / , · TP-Link ◆ Cisco …
    public int Count;                  // 0 → kein Chip
    public int Crit, High;
    public bool Scanned;               // grau/gestrichelt, wenn nicht bestätigt
    public bool Dashed;                // eingeordnet aber nicht bestätigt → •••/⋄
    public string Tip;
    public System.Collections.Generic.List<(string, string)> Info = new();  // Detail-Popup
    public System.Text.Json.Nodes.JsonNode Detail;                          // volle Felder (Graph-Zuordnungsdetail)
    public string Src;                 // Nachweisebene (meist Edge-Bestätigung)
    public System.Collections.Generic.List<NpNode> Kids = new();
    public NpNode P;                   // layout
    internal double W, X, Y;
    // Zuordnungsbaum-Layout (parent centering)
    internal double TrunkX;
    /// <summary>
    /// Each entry pairs a leaf below this node with its nesting depth (0 = direct child); Build
    /// indents each depth level, and the list order gives the leaf's row in the stack.
    /// </summary>
    internal System.Collections.Generic.List<(NpNode node, int depth)> Stack;
    internal double StackLeft;
    public string PortSub = "";         // ports(1/0/3 · 1/0/4) — Endgeräte am Switch
    /// <summary>
    /// Any layer of 50 or more counts as a leaf, so leaf kinds can take layers above 50 without
    /// changing this test.
    /// </summary>
    public bool Leaf => Layer >= 50;
    /// <summary>
    /// Counts every node below this one at all depths: a node with two kids, one of which has three
    /// kids, gives 2 + 3 = 5. Recursion has no guard, so a cycle in Kids would never end.
    /// </summary>
    public int DescendantCount => Kids.Sum(k => 1 + k.DescendantCount);
    /// <summary>
    /// Role is read through .Length, so Role must be non-null for internet and switch nodes.
    /// Endpoint groups never get the "not scanned" suffix, even when Scanned is false.
    /// </summary>
    public string KindText => (Kind switch {
        "internet" => Role.Length > 0 ? "Internet · " + Role : "Internet / WAN",
        "firewall" => "Firewall",
        "gateway"  => "Gateway / Router",
        "switch"   => Role.Length > 0 ? "Switch · " + Role : "Switch",
        "ap"       => "Access Point",
        "host"     => "Host",
        "server"   => T("Server (physisch)"),
        "endpoints" => T("Endgeräte am Switch"),
        _          => T("Gerät")
    }) + (Scanned || Kind == "endpoints" ? "" : T(" · nicht gescannt"));
    /// <summary>
    /// Case-insensitive substring search over label, id, sub and the value side of each Info pair;
    /// Info keys are not searched. Label, Id, Sub and every Info value must be non-null, and an
    /// empty q matches every node.
    /// </summary>
    public bool Matches(string q)
        => (Label.Contains(q, System.StringComparison.OrdinalIgnoreCase)
            || Id.Contains(q, System.StringComparison.OrdinalIgnoreCase)
            || Sub.Contains(q, System.StringComparison.OrdinalIgnoreCase)
            || Info.Any(i => i.Item2.Contains(q, System.StringComparison.OrdinalIgnoreCase)));
}

public sealed class NpEdge {
    public string From;        // Knoten-Id  innen/außen
    public string To;          // Knoten-Id  innen/außen
    public string Kind;        // uplink · downlink · wan · neighbor · wifi · trunk
    public System.Collections.Generic.HashSet<int> Vlans = new();
    public string Src;         // lldp · topology · bestandsdaten · inferred · snmp
    public string Conf;        // confirmed · likely · assigned
    public string PortA, PortB, Speed, Lag;
    public string Tip;         // Hover-Text der Leitung (Kurzform)
    public string Note;        // Nachweis-Zeile in der Legende
    public bool Dashed;        // eingeordnet, nicht bestätigt
    /// <summary>
    /// Only edges with Tree set belong to the assignment tree; the others exist only for tooltip
    /// hints.
    /// </summary>
    public bool Tree;          // Verbindung im Zuordnungsbaum? (Tooltip-Hinweise sind false)
    public double Errors;      // CRC+In+Out - Summe (Scan) — Warnfarbe am Baum-Port
}
