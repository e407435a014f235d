/*
 * Routes page navigation through static events that a listening shell subscribes to, so pages
 * never hold a reference to the window. Go and SetBadge only raise Requested and BadgeRequested;
 * with no subscriber nothing happens. GoTarget turns "kind:arg" strings into a page key and
 * argument. OpenRow first tries a row's hidden _Nav column through GoTarget, then falls back to
 * FindSystem and OpenSystem, which match cell text against AppState.Systems and pick the page by
 * system type. Prof times named scopes and logs those of 5 ms or more when VALSANEX_PROFILE is
 * "1".
 */
namespace ValsaNex.Core;

using System.Data;
using System.Windows;
using System.Text.Json.Nodes;

/// <summary>Seiten-Navigation; das Shell hört zu (Seiten haben keine Referenz auf das Fenster).</summary>
public static class Nav {
    public static event Action<string, object?>? Requested;
    public static void Go(string page, object? arg = null) => Requested?.Invoke(page, arg);

    // Seitenleisten-Badges: Seiten melden ihre aktuelle Zahl, das Shell zeigt sie als Pille.
    public static event Action<string, int, string>? BadgeRequested;
    /// <summary>
    /// sev is passed to listeners unchanged, defaulting to "Hoch".
    /// </summary>
    public static void SetBadge(string page, int count, string sev = "Hoch") => BadgeRequested?.Invoke(page, count, sev);

    /// <summary>Navigations-Ziele, mit denen eine Korrelations-Karte eine Seite oeffnet.</summary>
    public static bool GoTarget(string? target) {
        if (string.IsNullOrWhiteSpace(target)) return false;
        int i = target.IndexOf(':');
        // i < 1 rejects a missing colon (-1) and an empty kind (":x" gives 0); only the first
        // colon splits, so "page:a:b" opens page "a:b".
        if (i < 1) return false;
        string kind = target[..i], arg = target[(i + 1)..];
        switch (kind) {
            // Guarded "server" cases are tried in order: a Firewall or UniFi system gets its
            // appliance page, any other or unknown server falls through to "systems".
            case "server" when AppState.Systems.TryGetValue(arg, out var t) && t == "Firewall":
                Go("firewalls", arg); return true; // Firewall-Rolle: Appliance-Ansicht
            case "server" when AppState.Systems.TryGetValue(arg, out var t2) && t2 == "UniFi":
                Go("unifi", arg); return true; // UniFi-Rolle: Controller-Ansicht
            case "server":             Go("systems", arg); return true;
            case "firewall":           Go("firewalls", arg); return true;
            case "unifi":              Go("unifi", arg); return true;
            case "switch":             Go("switches", arg); return true;
            case "port":               Go("switches", arg); return true; // Ziel ist ein Gerät, die Ports darunter
            case "trace":              Go("trace", arg); return true; // Konto: Anmeldungen (Art/Domäne)
            case "explorer":           Go("explorer", arg); return true; // Objekttyp: Explorer springt auf den Typ
            case "cert":               Go("certs", arg); return true;
            case "vlan":               Go("vlans", arg); return true;
            case "dns":                Go("dns", arg); return true;
            case "ipam":               Go("ipam", arg); return true;
            case "ntp":                Go("ntp", arg); return true;
            case "netplan":            Go("netplan", arg); return true;
            case "vm":                 Go("vmware", arg); return true;
            case "chain":              Go("chain", arg); return true;
            case "ad":                 Go("ad", arg); return true; // `ad` allein: die Übersicht
            // AD sub-targets reach the single "ad" page with a prefixed argument, e.g.
            // "gpo:Default" becomes Go("ad", "gpo:Default").
            case "gpo":                Go("ad", "gpo:" + arg); return true;
            case "adgroup":            Go("ad", "group:" + arg); return true;
            case "aduser":             Go("ad", "user:" + arg); return true;
            case "page":               Go(arg); return true;
            case "finding":            Go("findings", arg); return true;
            // A non-numeric plan id still navigates, with a null argument, and still returns true.
            case "plan":               Go("plan", long.TryParse(arg, out var pid) ? pid : null); return true;
            case "advsearch":          Go("advsearch", arg); return true;
            case "perm":               Go("permissions", arg); return true;
            // Unknown kinds return false so OpenRow can fall back to FindSystem.
            default: return false;
        }
    }

    /// <summary>Seitennavigation einer Tabellenzeile: zuerst die versteckte _Nav-Spalte (kanonische Ziele je Sektion), dann FindSystem.</summary>
    public static bool OpenRow(UiSection? s, DataRowView? row) {
        if (s == null || row == null) return false;
        int ni = s.IndexOf("_Nav");
        // A JSON string node is unwrapped to its raw text; other JSON kinds are passed as JSON
        // text and anything else through Convert.ToString. If GoTarget rejects the value, the
        // search continues with FindSystem.
        if (ni >= 0 && row.Row[ni] is var nv && nv is not DBNull && GoTarget(nv is JsonNode jn
            ? (jn.GetValueKind() == System.Text.Json.JsonValueKind.String ? jn.GetValue<string>() : jn.ToJsonString(null))
            : System.Convert.ToString(nv))) return true;
        string? sys = FindSystem(s, row.Row.ItemArray);
        if (sys != null) { OpenSystem(sys); return true; }
        return false;
    }

    public static string? FindSystem(UiSection s, object[] values) {
        for (int i = 0; i < values.Length && i < s.Columns.Length; i++) {
            var col = s.Columns[i];
            // Skips hidden columns (leading '_'), the severity column, non-strings, empty text and
            // text over 80 characters; the loop stops at the shorter of values and columns.
            if (col.StartsWith('_') || col == "Schweregrad" || values[i] is not string v || v.Length == 0 || v.Length > 80) continue;
            // Kandidaten: ganzer Wert, erstes Wort, erster Namensteil vor dem Punkt.
            var first = v.Split([' ', ',', ';', '(', '\\'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            foreach (var cand in new[] { v, first, first.Split('.')[0] })
                if (cand.Length > 0 && AppState.Systems.ContainsKey(cand))
                    return AppState.Systems.Keys.First(k => string.Equals(k, cand, StringComparison.OrdinalIgnoreCase));
        }
        // No matching cell in any column: OpenRow then returns false.
        return null;
    }

    /// <summary>Gerät öffnen: Switch → Switches, ESXi/vCenter → VMware, Firewall → Firewalls, UniFi → UniFi, sonst Systeme.</summary>
    public static void OpenSystem(string? name) {
        // A null name is looked up as ""; an unknown name leaves type null and ends on "systems".
        AppState.Systems.TryGetValue(name ?? "", out var type);
        if (type == "Switch") Go("switches", name); // Ports liegen am Switch
        else if (type is "ESXi" or "vCenter") Go("vmware", name);
        else if (type == "ProxmoxNode") Go("systems", name);
        else if (type == "Firewall") Go("firewalls", name);
        else if (type == "UniFi") Go("unifi", name);
        else Go("systems", name);
    }
}

/// <summary>Startup-Profiling: VALSANEX_PROFILE=1 → Prof.Step-Marker ab 5 ms loggen.</summary>
public static class Prof {
    public static Scope Step(string name) => new(name);
    /// <summary>
    /// Read once when the class is first used; changing the variable later has no effect.
    /// </summary>
    public static readonly bool On = Environment.GetEnvironmentVariable("VALSANEX_PROFILE") == "1";
    public readonly struct Scope : IDisposable {
        readonly string _name; readonly long _t0;
        /// <summary>
        /// Without profiling the timestamp stays 0 and Dispose returns at once.
        /// </summary>
        public Scope(string name) { _name = name; _t0 = On ? System.Diagnostics.Stopwatch.GetTimestamp() : 0; }
        public void Dispose() {
            if (!On) return;
            // Ticks to milliseconds: 120,000 ticks at Frequency 10,000,000 give 12 ms, logged as
            // "Prof name: 12 ms".
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - _t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (ms >= 5) Log.Write($"Prof {_name}: {ms:0} ms");
        }
    }
}
