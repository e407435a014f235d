/*
 * Reads one port from a JSON node through the J helpers, turns its "colors" object into brushes
 * keyed by name, and tests whether the port carries a VLAN untagged or tagged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;

using ValsaNex.Core;

namespace ValsaNex.Features.Graph;

// One port fully pre-stringified by the sidecar (including its per-row colors).
public sealed class PortVm {
    public string Port, Name, Label, Group, Speed, Untagged, Tagged, Neighbor, Tip, Search, Media;
    internal bool Missing;
    internal string PlanMedia;
    public bool Xcvr;
    public string XcvrType, XcvrStatus;
    public int Gi, Idx, Devices;
    public bool Up, Enabled, Uplink, Auth, Log;
    public double Errors;
    public Dictionary<string, Brush> Colors = new();
    internal Rect Rect;

    public static PortVm From(JsonNode? p) {
        var v = new PortVm {
            Port = J.S(p, "port"), Name = J.S(p, "name"), Label = J.S(p, "label"), Group = J.S(p, "group"),
            Speed = J.S(p, "speed"), Untagged = J.S(p, "untagged"), Tagged = J.S(p, "tagged"),
            Neighbor = J.S(p, "neighbor"), Tip = J.S(p, "tip"), Search = J.S(p, "search"), Media = J.S(p, "media"),
            Gi = J.I(p, "gi"), Idx = J.I(p, "idx"), Devices = J.I(p, "devices"),
            Up = J.B(p, "up"), Enabled = J.B(p, "enabled", true), Uplink = J.B(p, "uplink"), Auth = J.B(p, "auth"), Log = J.B(p, "log"),
            Errors = J.D(p, "errors"), Xcvr = J.B(p, "xcvr"), XcvrType = J.S(p, "xcvrType"), XcvrStatus = J.S(p, "xcvrStatus")
        };
        // Colors are copied only when "colors" is a JSON object; each value must be a JSON string,
        // since GetValue<string> throws otherwise.
        if (p?["colors"] is JsonObject c)
            foreach (var kv in c)
                v.Colors[kv.Key] = Theme.Brush(kv.Value?.GetValue<string>())!;
        return v;
    }

    public bool InVlan(string vlan) {
        // A null or empty filter matches every port.
        if (string.IsNullOrEmpty(vlan)) return true;
        if (Untagged == vlan) return true;
        // Example: Tagged "10, 20,,30" splits to 10, 20 and 30, so "20" matches; a null Tagged
        // counts as empty, and the comparison is exact, so "020" fails.
        var parts = (Tagged ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var item in parts) if (item == vlan) return true;
        return false;
    }
}
