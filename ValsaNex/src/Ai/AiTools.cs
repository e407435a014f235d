/*
 * Defines the read-only tools a chat model may call, and turns each call into a compact, masked
 * JSON string. RunAsync sends a tool name to one handler. The handler queries the engine through
 * the EngineCall delegate by a command name such as "servers", "findings", "plan" or "trace", then
 * reshapes the reply. Engine tables pass through Table, which drops technical and empty cells,
 * clips values, filters and pages; Sections and Header do the same for detail pages and header
 * objects. Every result, errors included, goes through Finish, which masks it with AiMask and cuts
 * it at MaxChars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ValsaNex.Core;

namespace ValsaNex.Ai;

/// <summary>
/// Die Werkzeuge des KI-Chats (read-only) und ihre Ausführung gegen den Befund-Bündel-Stand.
/// Jedes Ergebnis kommt als JSON mit compakten Tabellen zurück – der Modell-Kontext bleibt klein,
/// trotzdem kann er gezielt bis zum einzelnen Problem, Detailabschnitt, zur Lösung oder zur
/// Verbindung in der Dependency-Map vordringen.
/// </summary>
public static class AiTools
{
    /// <summary>
    /// Finish cuts results longer than this. The length is counted in characters of the masked JSON
    /// text, not in tokens.
    /// </summary>
    public const int MaxChars = 24000;   // Obergrenze je Werkzeug-Ergebnis (Token-Sparsamkeit)
    /// <summary>
    /// Table and Header cut longer values to this length and append an ellipsis, so a clipped cell
    /// holds 601 characters.
    /// </summary>
    public const int MaxCell = 600;      // eine Zelle im JSON auf dieses Maß kürzen

    // ------------------------------------------------------------------ Schemas
    public static readonly IReadOnlyList<AiToolDef> All = new List<AiToolDef>
    {
        new() { Name = "search", Title = Lang.T("Suche (Volltext)"),
            Description = Lang.T("Volltextsuche über alle Detailansichten aller Systeme (Dienste, Software, Freigaben, Konfiguration, Ereignisse …). Mehrere Wörter = alle müssen vorkommen. Liefert System, Bereich, Abschnitt und Trefferzeile."),
            Schema = Obj(("text", "string", "Suchtext (mind. 2 Zeichen)", true), ("limit", "integer", "max. Treffer (Standard 60)", false)) },
        new() { Name = "list_systems_by_filter", Title = Lang.T("Systeme filtern"),
            Description = Lang.T("Liste der Systeme (Server, Switches, Firewalls, ESXi, Linux, Storage, BMC, Cloud-Tenants …) mit Art, Betriebssystem, Rollen, IPs, Anzahl Probleme und Support-Ende. Optional gefiltert."),
            Schema = Obj(("kind", "string", "Art, z. B. Windows, Linux, Switch, Firewall, ESXi, vCenter, Storage, Bmc, ProxmoxNode, UniFi, EntraTenant", false),
                         ("text", "string", "Teiltext in Name, Betriebssystem, Rollen, IP, OU oder Beschreibung", false),
                         ("minSeverity", "string", "nur Systeme mit Problemen ab: Kritisch | Hoch | Mittel", false),
                         ("eolDays", "integer", "nur Systeme mit Support-Ende in höchstens so vielen Tagen (negativ = abgelaufen)", false),
                         ("limit", "integer", "max. Zeilen (Standard 200)", false)) },
        new() { Name = "get_system", Title = "System-Details",
            Description = Lang.T("Details eines Systems: Kopfzeile und Übersicht aller Reiter mit Abschnitten (erste Zeilen je Abschnitt). Mit 'tab' wird nur dieser Reiter vollständiger geliefert."),
            Schema = Obj(("name", "string", "Systemname (wie in der Systemliste)", true), ("tab", "string", "optional: Reiter, z. B. Übersicht, Probleme, Dienste, Software, Netzwerk", false), ("rows", "integer", "Zeilen je Abschnitt (Standard 8, mit tab 60)", false)) },
        new() { Name = "get_section", Title = Lang.T("Abschnitt eines Systems"),
            Description = Lang.T("Einen Abschnitt (Tabelle) eines Systems vollständig bzw. seitenweise lesen."),
            Schema = Obj(("system", "string", "Systemname", true), ("tab", "string", "Reiter", true), ("section", "string", "Titel des Abschnitts (Teiltext genügt)", true),
                         ("offset", "integer", "ab Zeile (Standard 0)", false), ("rows", "integer", "Anzahl Zeilen (Standard 200)", false)) },
        new() { Name = "list_findings", Title = "Probleme",
            Description = Lang.T("Probleme (Befunde) der Umgebung mit Schweregrad, System, Kategorie, Problem, Details, Empfehlung und Zustand. Standard: nur aktive."),
            Schema = Obj(("severity", "string", "Kritisch | Hoch | Mittel | Info (ab diesem Schweregrad)", false),
                         ("system", "string", "nur dieses System", false), ("category", "string", "Kategorie (Teiltext)", false),
                         ("text", "string", "Teiltext in Problem/Details", false), ("state", "string", "aktiv (Standard) | behoben | alle", false),
                         ("limit", "integer", "max. Zeilen (Standard 100)", false)) },
        new() { Name = "get_finding", Title = Lang.T("Problem mit Lösung"),
            Description = Lang.T("Ein Problem im Detail inklusive der hinterlegten Lösungsanleitung (Schritte, Befehle zum manuellen Ausführen) und aller betroffenen Systeme."),
            Schema = Obj(("problem", "string", "Problemtext (Teiltext genügt)", true), ("system", "string", "optional: System", false), ("category", "string", "optional: Kategorie", false)) },
        new() { Name = "list_massnahmen", Title = Lang.T("Massnahmen"),
            Description = Lang.T("Massnahmen: gleiche Probleme über alle Systeme gebündelt, nach Dringlichkeit sortiert (Nr, Schweregrad, Wann, Thema, Betroffen, Massnahme). Mit 'nr' eine Massnahme mit Einzelbefunden und Lösung."),
            Schema = Obj(("state", "string", "offen (Standard) | erledigt", false), ("nr", "integer", "optional: Nummer einer Massnahme für Details", false), ("limit", "integer", "max. Zeilen (Standard 60)", false)) },
        new() { Name = "get_overview", Title = Lang.T("Prüfberichte"),
            Description = Lang.T("Prüfberichte der Umgebung (z. B. Netzwerk, Sicherheit, Betrieb, Lizenzen, Backup, Zertifikate). Ohne 'title' die Liste aller Prüfberichte, mit 'title' deren Abschnitte."),
            Schema = Obj(("title", "string", "Titel der Übersicht (Teiltext genügt)", false), ("rows", "integer", "Zeilen je Abschnitt (Standard 40)", false)) },
        new() { Name = "ipam_lookup", Title = Lang.T("IP-Adressen"),
            Description = Lang.T("IP-Adressen: eine Adresse mit allen Fundstellen (Netzwerkkarte, ARP, DHCP, DNS, Switchport, Firewall, UniFi, VM) bzw. ein Netz (CIDR) mit Belegung; ohne Angabe die Liste der Netze."),
            Schema = Obj(("ip", "string", "IPv4-Adresse", false), ("cidr", "string", "Netz, z. B. 10.1.0.0/24", false)) },
        new() { Name = "trace", Title = Lang.T("Spurensuche"),
            Description = Lang.T("Spurensuche: IP, MAC, Name, Konto (DOMAIN\\user oder user@domain) oder 'port <nummer>' – wo kommt es vor, Anschlussweg (Switchport, WLAN), Anmeldungen, Verbindungen, Hinweise wo weitersuchen."),
            Schema = Obj(("text", "string", "Suchbegriff", true)) },
        new() { Name = "dependency_chain", Title = Lang.T("Abhängigkeiten (Kette)"),
            Description = Lang.T("Abhängigkeitskette eines Systems/Geräts: was es braucht (DNS, DHCP, AD, Gateway, Switch, Host, Datastore, Storage) und wer es nutzt."),
            Schema = Obj(("query", "string", "System, IP oder MAC", true), ("depth", "integer", "Tiefe 1–3 (Standard 2)", false)) },
        new() { Name = "ad_object", Title = Lang.T("AD-Objekt"),
            Description = Lang.T("Active Directory: Benutzer oder Gruppe mit Mitgliedschaften (direkt, verschachtelt), Berechtigungen und Auffälligkeiten."),
            Schema = Obj(("type", "string", "user | group", true), ("id", "string", "sAMAccountName bzw. Gruppenname", true)) },
        new() { Name = "permissions", Title = Lang.T("Berechtigungen"),
            Description = Lang.T("Berechtigungen über alle Systeme (AD, Server, Freigaben, SQL, vCenter, Linux, Storage, Entra-Rollen/Apps …): für ein Konto alle Zugriffe mit Weg (direkt, über verschachtelte Gruppen, breite Gruppen, als Entra-Konto) bzw. für ein System/eine Ressource alle berechtigten Konten und die wirksamen Benutzer dahinter."),
            Schema = Obj(("query", "string", "Benutzer (sAMAccountName/UPN), Gruppe, App, Server, Freigabe, Rolle … oder ein Schlüssel aus einem früheren Ergebnis (z. B. ad:u:…, res:…)", true)) },
    };

    /// <summary>
    /// Looks up a tool by name regardless of case and returns null when none matches. The switch in
    /// RunAsync, by contrast, compares names exactly.
    /// </summary>
    public static AiToolDef Get(string name)
        => All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------ Ausführung
    public static async Task<string> RunAsync(EngineCall call, string name, JsonObject args)
    {
        // A missing argument object is treated as empty, so every handler reads its optional
        // arguments without null checks and falls back to its defaults.
        args ??= new JsonObject();
        JsonNode res;
        try
        {
            // Each handler returns a JsonNode. An unknown tool name yields an error object instead
            // of throwing, so the model gets a readable answer either way.
            res = name switch
            {
                "search" => await SearchAsync(call, args),
                "list_systems_by_filter" => await SystemsAsync(call, args),
                "get_system" => await SystemAsync(call, args),
                "get_section" => await SectionAsync(call, args),
                "list_findings" => await FindingsAsync(call, args),
                "get_finding" => await FindingAsync(call, args),
                "list_massnahmen" => await PlanAsync(call, args),
                "get_overview" => await OverviewAsync(call, args),
                "ipam_lookup" => await IpamAsync(call, args),
                "trace" => await TraceAsync(call, args),
                "dependency_chain" => await ChainAsync(call, args),
                "ad_object" => await AdAsync(call, args),
                "permissions" => await PermAsync(call, args),
                _ => new JsonObject { ["error"] = "Unbekanntes Werkzeug: " + name },
            };
        }
        catch (Exception ex) { res = new JsonObject { ["error"] = AiMask.Text(ex.Message) }; }
        // Exceptions from the engine or from a handler's argument checks arrive here as {"error":
        // …} with the message masked, and they still pass through Finish.
        return Finish(res);
    }

    /// <summary>Maskierung und Größenbegrenzung für ein Werkzeug-Ergebnis.</summary>
    public static string Finish(JsonNode res)
    {
        string json = res?.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "null";
        // Masking runs on the complete serialized text before the length check, so the limit
        // applies to the text that is actually returned.
        json = AiMask.Text(json);
        // Example: a 30000-character result keeps its first 24000 characters, followed by a note
        // that 6000 characters are missing and which arguments narrow the query. The cut text is
        // then no longer complete JSON.
        if (json.Length > MaxChars)
            json = Lang.F("{0}… [gekürzt: {1} Zeichen mehr – Abfrage eingrenzen (Filter, tab, section, offset)]", json[..MaxChars], json.Length - MaxChars);
        return json;
    }

    // ------------------------------------------------------------------ Hilfen
    private static string S(JsonNode n, string k)
    {
        try
        {
            // Reads a property as text. Strings come back unquoted, and other kinds come back in
            // their JSON form: a number 5 as "5", an array as "[…]". A missing key, a non-object
            // node or any exception yields an empty string.
            var v = n?[k];
            if (v == null) return "";
            return v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
        }
        catch { return ""; }
    }
    private static int I(JsonObject a, string k, int def)
    {
        try
        {
            var v = a?[k];
            if (v == null) return def;
            // JSON numbers are truncated toward zero, so 2.9 gives 2. Numeric strings such as "15"
            // are parsed. Anything else, such as true or "viele", falls back to def through the
            // parse or the catch.
            if (v.GetValueKind() == JsonValueKind.Number) return (int)v.GetValue<double>();
            return int.TryParse(v.GetValue<string>(), out var i) ? i : def;
        }
        catch { return def; }
    }
    /// <summary>
    /// An empty needle matches everything, so every optional text filter does nothing when unset.
    /// Otherwise the needle is searched as a substring, first case-insensitively, then with both
    /// sides folded, so "Loesung" finds "Lösung" and the reverse.
    /// </summary>
    private static bool Has(string hay, string needle)
        => string.IsNullOrEmpty(needle) || (hay ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase) || Fold(hay).Contains(Fold(needle));
    /// <summary>Groß-/Kleinschreibung und Umlaute vereinheitlichen (Kleinbuchstaben, ä→ae, ö→oe,
    /// ü→ue, ß→ss) – "oe" findet auch "Öse".</summary>
    public static string Fold(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        // Lower-casing happens before the replacements, so "Ä" and "Ü" are folded as well. All
        // other characters are kept after lower-casing.
        foreach (var ch in s.ToLowerInvariant())
            switch (ch) { case 'ä': sb.Append("ae"); break; case 'ö': sb.Append("oe"); break; case 'ü': sb.Append("ue"); break; case 'ß': sb.Append("ss"); break; default: sb.Append(ch); break; }
        return sb.ToString();
    }

    /// <summary>Schweregrad-Rang (Kritisch 0 … Info 3; unbekannt 9) für "ab diesem Schweregrad"-Filter.</summary>
    private static readonly string[] SevOrder = { "Kritisch", "Hoch", "Mittel", "Info" };
    /// <summary>
    /// Example: "hoch" gives 1 and "Info" gives 3, while an empty or unlisted name such as
    /// "Niedrig" gives 9 and so ranks below Info in every comparison.
    /// </summary>
    private static int SevRank(string s)
    {
        int i = Array.FindIndex(SevOrder, x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i : 9;
    }

    /// <summary>Eine Ergebnistabelle im Engine-Format in kompaktes JSON (rows = Objekte
    /// name → Wert) mit Original-Gesamtzahl; <paramref name="offset"/>/<paramref name="max"/> paginieren.</summary>
    public static JsonObject Table(JsonNode t, int offset = 0, int max = 60, Func<JsonObject, bool> where = null)
    {
        // Example of the paging: with 250 rows passing the filter, offset 100 and max 60, rows
        // 101–160 are returned, total is 250, and "more" reports 90 further rows.
        var o = new JsonObject();
        if (t == null) return o;
        string title = S(t, "title"), note = S(t, "note");
        if (title.Length > 0) o["title"] = title;
        if (note.Length > 0) o["note"] = Clip(note, 300);
        // Column names become the keys of each row object, matched by position. A missing column
        // list yields empty rows, and a row only yields the cells that both it and the column list
        // have.
        var cols = (t["columns"] as JsonArray)?.Select(c => c?.ToString() ?? "").ToList() ?? new List<string>();
        var rows = t["rows"] as JsonArray ?? new JsonArray();
        var arr = new JsonArray();
        int total = 0, skipped = 0;
        foreach (var rn in rows)
        {
            if (rn is not JsonArray row) continue;
            var obj = new JsonObject();
            for (int i = 0; i < cols.Count && i < row.Count; i++)
            {
                var c = cols[i];
                if (c.StartsWith("_")) continue;            // technische Zusatzspalten (_p/_s)
                var v = row[i];
                if (v == null) continue;
                var s = v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
                // Null cells, empty strings and the literal text null are left out, so a row
                // object carries only the columns that have content.
                if (s.Length == 0 || s == "null") continue;
                obj[c] = Clip(s, MaxCell);
            }
            // The filter sees the reduced, clipped row. It cannot test underscore columns or text
            // beyond MaxCell.
            if (where != null && !where(obj)) continue;
            // total counts every row that passed the filter, including rows skipped by offset and
            // rows beyond max, so it reports the full filtered size.
            total++;
            if (skipped < offset) { skipped++; continue; }
            if (arr.Count < max) arr.Add(obj);
        }
        o["rows"] = arr;
        o["total"] = total;
        if (total > offset + arr.Count) o["more"] = (total - offset - arr.Count) + " weitere Zeile(n) – mit offset/rows bzw. Filter weiterlesen";
        return o;
    }
    /// <summary>
    /// A clipped value keeps its first n characters plus one ellipsis character, so it is n+1 long.
    /// Null becomes empty.
    /// </summary>
    private static string Clip(string s, int n) => s == null ? "" : s.Length > n ? s[..n] + "…" : s;
    private static string RowText(JsonObject r) => string.Join(" ", r.Select(kv => kv.Value?.ToString()));

    /// <summary>
    /// Runs the engine's full-text search. It then adds, as "systems", up to 20 system names whose
    /// name or IP list contains the whole search text, with folding applied.
    /// </summary>
    private static async Task<JsonNode> SearchAsync(EngineCall call, JsonObject a)
    {
        string text = S(a, "text").Trim();
        // The length check runs before the engine call, so blank or one-character input never
        // reaches the search.
        if (text.Length < 2) return new JsonObject { ["error"] = "Bitte mindestens 2 Zeichen angeben." };
        var r = await call("search", new JsonObject { ["text"] = text });
        // limit defaults to 60 and is clamped to 1–300, so a limit of 0 still returns one hit.
        var t = Table(r?["table"], 0, Math.Clamp(I(a, "limit", 60), 1, 300));
        // The node is cloned because a JsonNode can belong to only one parent, and this one
        // already sits in the engine reply.
        t["indexed"] = r?["indexed"]?.DeepClone();
        var servers = await call("servers", null);
        var names = new JsonArray();
        if (servers?["rows"] is JsonArray rows)
            foreach (var s in rows)
                if (Has(S(s, "name"), text) || Has(S(s, "ips"), text))
                {
                    names.Add(S(s, "name"));
                    if (names.Count >= 20) break;
                }
        if (names.Count > 0) t["systems"] = names;
        return t;
    }

    private static async Task<JsonNode> SystemsAsync(EngineCall call, JsonObject a)
    {
        var r = await call("servers", null);
        string kind = S(a, "kind"), text = S(a, "text"), sev = S(a, "minSeverity");
        // eol stays null when eolDays is absent. A present but unreadable value becomes 0, which
        // means support ending today or earlier.
        int? eol = a?["eolDays"] != null ? I(a, "eolDays", 0) : null;
        int limit = Math.Clamp(I(a, "limit", 200), 1, 1000);
        var list = new JsonArray();
        int total = 0;
        // kinds counts every system by kind before any filter is applied, so the model sees which
        // kinds exist even when the filters leave no rows.
        var kinds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (r?["rows"] is JsonArray rows)
            foreach (var x in rows)
            {
                string k = S(x, "kind");
                kinds[k] = kinds.TryGetValue(k, out var n) ? n + 1 : 1;
                if (kind.Length > 0 && !string.Equals(k, kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (text.Length > 0 && !Has(string.Join(" ", S(x, "name"), S(x, "os"), S(x, "roles"), S(x, "ips"), S(x, "ou"), S(x, "desc")), text)) continue;
                int crit = I(x as JsonObject, "crit", 0), high = I(x as JsonObject, "high", 0), med = I(x as JsonObject, "med", 0);
                if (sev.Length > 0)
                {
                    int rank = SevRank(sev);                 // ab diesem Schweregrad (inkl. schwererer)
                    // Rank 0 (Kritisch) lets only systems with critical problems pass; rank 1 adds
                    // high, and rank 2 adds medium. Info, or an unknown name, ranks 3 or more, so
                    // any system with at least one problem passes.
                    if (!((crit > 0 && rank >= 0) || (high > 0 && rank >= 1) || (med > 0 && rank >= 2))) continue;
                }
                // Example with eolDays 90: systems whose own eolDays is 30, or -10 (already
                // expired), pass; 120 does not. Systems without a numeric eolDays are dropped.
                if (eol != null) { var ed = x?["eolDays"]; if (ed == null || ed.GetValueKind() != JsonValueKind.Number || ed.GetValue<double>() > eol.Value) continue; }
                // total counts all matching systems, while only the first limit of them are
                // listed.
                total++;
                if (list.Count < limit)
                {
                    var o = new JsonObject { ["name"] = S(x, "name"), ["kind"] = k };
                    foreach (var c in new[] { "os", "roles", "ips", "ou", "desc", "status", "eol", "scannedAt", "error", "source" })
                    { string v = S(x, c); if (v.Length > 0 && v != "null") o[c] = Clip(v, 300); }
                    if (crit + high + med > 0) o["problems"] = $"{crit} kritisch, {high} hoch, {med} mittel";
                    list.Add(o);
                }
            }
        return new JsonObject
        {
            ["total"] = total,
            ["kinds"] = JsonSerializer.SerializeToNode(kinds),
            ["rows"] = list,
        };
    }
    /// <summary>
    /// Loads one system's detail page. If the call with the given name fails for any reason, the
    /// name is cut to its first dot-separated label and matched against the system list. Example:
    /// "srv01.corp.local" becomes "srv01", which finds a listed "SRV01" or "srv01.corp.local"; the
    /// page is then loaded under that listed name.
    /// </summary>
    private static async Task<JsonNode> ServerAsync(EngineCall call, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException(Lang.T("Systemname fehlt."));
        try { return await call("server", new JsonObject { ["name"] = name }); }
        catch
        {
            var servers = await call("servers", null);
            string first = name.Split('.')[0];
            string hit = (servers?["rows"] as JsonArray ?? new JsonArray())
                .Select(r => S(r, "name")).FirstOrDefault(x =>
                    string.Equals(x, first, StringComparison.OrdinalIgnoreCase) ||
                    x.StartsWith(first + ".", StringComparison.OrdinalIgnoreCase) ||
                    first.StartsWith(x + ".", StringComparison.OrdinalIgnoreCase));
            // When there is no candidate, the exception message points the model to the listing
            // tools, and RunAsync turns it into an error result.
            if (hit == null)
                throw new ArgumentException(Lang.F("System nicht gefunden: {0} – list_systems_by_filter bzw. search verwenden.", name));
            return await call("server", new JsonObject { ["name"] = hit });
        }
    }
    /// <summary>
    /// Copies a header object with every value as text. It drops empty strings, null, empty arrays
    /// and empty objects, and clips the rest to MaxCell.
    /// </summary>
    private static JsonObject Header(JsonNode h)
    {
        var o = new JsonObject();
        if (h is JsonObject obj)
            foreach (var kv in obj)
            {
                var v = kv.Value?.GetValueKind() == JsonValueKind.String ? kv.Value.GetValue<string>() : kv.Value?.ToJsonString();
                if (!string.IsNullOrEmpty(v) && v != "null" && v != "[]" && v != "{}") o[kv.Key] = Clip(v, MaxCell);
            }
        return o;
    }
    private static async Task<JsonNode> SystemAsync(EngineCall call, JsonObject a)
    {
        var s = await ServerAsync(call, S(a, "name"));
        string tabF = S(a, "tab");
        // rows defaults to 8 lines per section for the overview and to 60 when a tab is chosen,
        // clamped to 1–300.
        int rows = Math.Clamp(I(a, "rows", tabF.Length > 0 ? 60 : 8), 1, 300);
        var o = new JsonObject { ["header"] = Header(s?["header"]) };
        var tabs = new JsonArray();
        foreach (var tab in s?["tabs"] as JsonArray ?? new JsonArray())
        {
            string tn = S(tab, "title");
            // Tabs that don't match the filter still appear by title alone, so the answer names
            // every available tab.
            if (tabF.Length > 0 && !Has(tn, tabF)) { tabs.Add(new JsonObject { ["tab"] = tn }); continue; }
            var secs = new JsonArray();
            foreach (var sec in tab?["sections"] as JsonArray ?? new JsonArray()) secs.Add(Table(sec, 0, rows));
            tabs.Add(new JsonObject { ["tab"] = tn, ["sections"] = secs });
        }
        o["tabs"] = tabs;
        if (tabF.Length == 0)
            o["hint"] = "Mit tab bzw. get_section einzelne Reiter/Abschnitte vollständiger lesen.";
        return o;
    }

    private static async Task<JsonNode> SectionAsync(EngineCall call, JsonObject a)
    {
        var s = await ServerAsync(call, S(a, "system"));
        string tabF = S(a, "tab"), secF = S(a, "section");
        // A negative offset becomes 0, and rows is clamped to 1–500 with a default of 200.
        int offset = Math.Max(0, I(a, "offset", 0)), rows = Math.Clamp(I(a, "rows", 200), 1, 500);
        // Only the first tab whose title contains the filter is searched, and an empty tab filter
        // matches the first tab. If the section isn't in that tab, the error lists that tab's
        // section titles and later tabs are not tried.
        foreach (var tab in s?["tabs"] as JsonArray ?? new JsonArray())
        {
            if (!Has(S(tab, "title"), tabF)) continue;
            foreach (var sec in tab?["sections"] as JsonArray ?? new JsonArray())
                if (Has(S(sec, "title"), secF)) return Table(sec, offset, rows);
            return new JsonObject { ["error"] = "Abschnitt „" + secF + "“ nicht gefunden",
                ["sections"] = new JsonArray((tab?["sections"] as JsonArray ?? new JsonArray()).Select(x => (JsonNode)S(x, "title")).ToArray()) };
        }
        // Reached when no tab title matches. The error lists all tab titles so the model can
        // retry.
        return new JsonObject { ["error"] = "Reiter „" + tabF + "“ nicht gefunden",
            ["tabs"] = new JsonArray((s?["tabs"] as JsonArray ?? new JsonArray()).Select(t => (JsonNode)S(t, "title")).ToArray()) };
    }
    private static async Task<JsonNode> FindingsAsync(EngineCall call, JsonObject a)
    {
        var f = await call("findings", null);
        string sev = S(a, "severity"), sys = S(a, "system"), cat = S(a, "category"), text = S(a, "text"),
               state = S(a, "state").ToLowerInvariant();
        // Without a severity the rank is 9, which every row satisfies, whether its severity is
        // known or not. With "Hoch" (rank 1) only Kritisch and Hoch rows pass, and rows with an
        // unknown severity (9) drop out.
        int rank = sev.Length > 0 ? SevRank(sev) : 9;        // ab diesem Schweregrad (inkl. schwererer)
        int limit = Math.Clamp(I(a, "limit", 100), 1, 500);
        // The system filter is a substring match, so "srv0" matches srv01 and srv02. The category
        // and text filters match everything when empty.
        bool match(JsonObject r) => SevRank(S(r, "Schweregrad")) <= rank
            && (sys.Length == 0 || string.Equals(S(r, "Server"), sys, StringComparison.OrdinalIgnoreCase) || Has(S(r, "Server"), sys))
            && Has(S(r, "Kategorie"), cat)
            && (text.Length == 0 || Has(S(r, "Problem") + " " + S(r, "Details"), text));
        var o = new JsonObject();
        // Any state other than "behoben", including an empty or misspelled one, returns active
        // findings. "alle" returns both lists, each with its own limit.
        if (state != "behoben") o["aktiv"] = Table(f?["table"], 0, limit, match);
        if (state == "behoben" || state == "alle") o["behoben"] = Table(f?["resolved"], 0, limit, match);
        // The change summary since the previous scan is cloned into the result because the node
        // already belongs to the engine reply.
        if (f?["delta"] is JsonObject delta) o["seitLetztemScan"] = delta.DeepClone();
        return o;
    }

    private static async Task<JsonNode> FindingAsync(EngineCall call, JsonObject a)
    {
        var f = await call("findings", null);
        string p = S(a, "problem"), sys = S(a, "system"), cat = S(a, "category");
        // Up to 500 active findings are filtered by the substring arguments. An empty problem text
        // matches every row, so the first active finding is then chosen.
        var match = Table(f?["table"], 0, 500, r =>
            Has(S(r, "Problem"), p) && Has(S(r, "Server"), sys) && Has(S(r, "Kategorie"), cat))["rows"] as JsonArray;
        if (match == null || match.Count == 0)
            return new JsonObject { ["error"] = "Kein passendes aktives Problem gefunden – list_findings verwenden." };
        // The first match fixes the problem. Findings with exactly the same problem and category
        // text are grouped as the same problem on other systems.
        var row0 = match[0] as JsonObject;
        string prob = S(row0, "Problem"), kat = S(row0, "Kategorie");
        var others = match.OfType<JsonObject>().Where(r => S(r, "Problem") == prob && S(r, "Kategorie") == kat).ToList();
        // affected lists each server once, in the order its findings appear.
        var affected = new JsonArray(others.Select(r => (JsonNode)S(r, "Server")).Distinct().ToArray());
        // If the solution lookup fails, the error is ignored and the solution text stays empty.
        string plan = "";
        try
        {
            // affected is cloned because it is also placed into the result below, and a JsonNode
            // can belong to only one parent.
            var s = await call("solution", new JsonObject { ["problem"] = prob, ["category"] = kat,
                ["servers"] = affected.DeepClone(), ["advice"] = S(row0, "Empfehlung") });
            plan = S(s, "text");
        }
        catch { /* Lösung nicht verfügbar – ohne Lösungstext weiter */ }
        // weitereTreffer counts matches that belong to other problems or categories. The solution
        // is cut to 8000 characters, and at most 40 single findings are included.
        return new JsonObject
        {
            ["problem"] = prob, ["kategorie"] = kat, ["schweregrad"] = S(row0, "Schweregrad"),
            ["details"] = S(row0, "Details"), ["empfehlung"] = S(row0, "Empfehlung"),
            ["betroffen"] = affected,
            ["einzelbefunde"] = new JsonArray(others.Take(40).Select(x => x.DeepClone()).ToArray()),
            ["loesung"] = Clip(plan, 8000),
            ["weitereTreffer"] = match.Count - others.Count,
        };
    }

    /// <summary>Massnahmen: gleiche Probleme über alle Systeme gebündelt, nach
    /// Dringlichkeit sortiert; mit state "erledigt" die erledigten Massnahmen.</summary>
    private static async Task<JsonNode> PlanAsync(EngineCall call, JsonObject a)
    {
        var res = await call("plan", null);
        string state = S(a, "state");
        // Any state starting with "erl" selects the done list; everything else selects the open
        // rows.
        var rows = (state.StartsWith("erl", StringComparison.OrdinalIgnoreCase) ? res?["done"] : res?["rows"]) as JsonArray ?? new JsonArray();
        // nr defaults to -1, which selects list mode. The lookup reads a missing nr as -2, which
        // never equals a requested nr of 0 or more.
        int nr = I(a, "nr", -1);
        if (nr >= 0)
        {   // eine Massnahme mit ihren Einzelbefunden
            var m = rows.FirstOrDefault(r => I(r as JsonObject, "nr", -2) == nr);
            if (m == null) return new JsonObject { ["error"] = $"Massnahme Nr. {nr} nicht gefunden." };
            var hdr = new JsonObject();
            // All fields except items are copied. items is rendered below as a table of up to 80
            // single findings, and a present solution is cut to 8000 characters.
            foreach (var kv in (JsonObject)m)
                if (kv.Key != "items") hdr[kv.Key] = kv.Value?.DeepClone();
            var sol = hdr["solution"];
            if (sol != null) hdr["solution"] = Clip(sol.ToString(), 8000);
            hdr["einzelbefunde"] = Table(m["items"], 0, 80);
            return hdr;
        }
        int limit = Math.Clamp(I(a, "limit", 60), 1, 400);
        var list = new JsonArray();
        // Only the first limit measures are listed (default 60, clamped to 1–400), while total
        // reports the full count.
        foreach (var m in rows.Take(limit))
        {
            var o = new JsonObject();
            foreach (var k in new[] { "nr", "sev", "when", "topic", "affected", "servers", "action", "category", "state", "doneAt", "reason" })
            {
                var v = m?[k];
                // Empty values are skipped. Strings are cut to 400 characters, and other values
                // are copied unchanged.
                if (v != null && v.ToString().Length > 0)
                    o[k] = v.GetValueKind() == JsonValueKind.String ? Clip(v.GetValue<string>(), 400) : v.DeepClone();
            }
            list.Add(o);
        }
        return new JsonObject { ["total"] = rows.Count, ["rows"] = list,
            ["hint"] = "Details und Lösung: list_massnahmen mit nr." };
    }

    private static async Task<JsonNode> OverviewAsync(EngineCall call, JsonObject a)
    {
        var o = await call("overviews", null);
        string f = S(a, "title");
        var tabs = (o?["tabs"] as JsonArray) ?? new JsonArray();
        // Without a title, only the report names and their section counts are returned, which
        // keeps the first answer small.
        if (f.Length == 0)
            return new JsonObject { ["overviews"] = new JsonArray(tabs.Select(t =>
                (JsonNode)new JsonObject { ["title"] = S(t, "title"), ["sections"] = (t?["sections"] as JsonArray)?.Count ?? 0 }).ToArray()) };
        int rows = Math.Clamp(I(a, "rows", 40), 1, 300);
        // An exact, case-insensitive title match wins over a substring match. So "Netzwerk" picks
        // the report titled exactly that, even when an earlier title also contains the word.
        var tab = tabs.FirstOrDefault(t => string.Equals(S(t, "title"), f, StringComparison.OrdinalIgnoreCase))
                  ?? tabs.FirstOrDefault(t => Has(S(t, "title"), f));
        if (tab == null)
            return new JsonObject { ["error"] = "Übersicht „" + f + "“ nicht gefunden",
                ["overviews"] = new JsonArray(tabs.Select(t => (JsonNode)S(t, "title")).ToArray()) };
        var secs = new JsonArray();
        foreach (var s in tab?["sections"] as JsonArray ?? new JsonArray()) secs.Add(Table(s, 0, rows));
        return new JsonObject { ["title"] = S(tab, "title"), ["sections"] = secs };
    }

    /// <summary>
    /// Shapes an engine detail page: title, sub, summary and found are copied when present. Each
    /// section goes through Table with the given row limit, and so does a top-level table, but only
    /// when it has columns.
    /// </summary>
    private static JsonObject Sections(JsonNode d, int rows)
    {
        var o = new JsonObject();
        foreach (var k in new[] { "title", "sub", "summary", "found" }) if (d?[k] != null) o[k] = d[k].DeepClone();
        if (d?["sections"] is JsonArray ss) o["sections"] = new JsonArray(ss.Select(s => (JsonNode)Table(s, 0, rows)).ToArray());
        if (d?["table"] != null && d["table"]["columns"] != null) o["table"] = Table(d["table"], 0, rows);
        return o;
    }

    private static async Task<JsonNode> IpamAsync(EngineCall call, JsonObject a)
    {
        string ip = S(a, "ip").Trim(), cidr = S(a, "cidr").Trim();
        // An IP takes precedence over a CIDR when both are given. A single address shows 60 rows
        // per section, a subnet 120.
        if (ip.Length > 0) return Sections(await call("ipamIp", new JsonObject { ["ip"] = ip }), 60);
        if (cidr.Length > 0) return Sections(await call("ipamSubnet", new JsonObject { ["cidr"] = cidr }), 120);
        var o = await call("ipam", null);                    // keine Angabe: Netze-Übersicht
        var res = new JsonObject();
        // Objects with columns are paged as tables of 120 rows. Other arrays and objects are kept
        // only when their JSON is under 4000 characters, and scalar values are copied.
        foreach (var kv in o as JsonObject ?? new JsonObject())
        {
            if (kv.Value is JsonObject t && t["columns"] != null) res[kv.Key] = Table(t, 0, 120);
            else if (kv.Value is JsonArray or JsonObject) { if (kv.Value.ToJsonString().Length < 4000) res[kv.Key] = kv.Value.DeepClone(); }
            else if (kv.Value != null) res[kv.Key] = kv.Value.DeepClone();
        }
        return res;
    }

    private static async Task<JsonNode> TraceAsync(EngineCall call, JsonObject a)
    {
        var r = await call("trace", new JsonObject { ["text"] = S(a, "text") });
        var o = Sections(r, 40);
        // Only the first 12 hints are kept, each reduced to its priority, text and location.
        if (r?["hints"] is JsonArray hints)
            o["hints"] = new JsonArray(hints.Take(12).Select(x =>
                (JsonNode)new JsonObject { ["prio"] = x?["prio"]?.DeepClone(), ["text"] = S(x, "text"), ["where"] = S(x, "where") }).ToArray());
        if (r?["systems"] is JsonArray sy) o["systems"] = sy.DeepClone();
        return o;
    }

    private static async Task<JsonNode> ChainAsync(EngineCall call, JsonObject a)
    {
        // depth is clamped to 1–3 with a default of 2, and width is always sent to the engine as
        // 1200.
        var r = await call("chain", new JsonObject { ["query"] = S(a, "query"),
            ["depth"] = Math.Clamp(I(a, "depth", 2), 1, 3), ["width"] = 1200 });
        var o = new JsonObject { ["title"] = S(r, "title"), ["summary"] = S(r, "summary"), ["root"] = S(r, "root") };
        // At most 120 nodes are kept, each reduced to id, label and type. The connections table is
        // limited to 150 rows.
        if (r?["nodes"] is JsonArray nodes)
            o["nodes"] = new JsonArray(nodes.Take(120).Select(x => (JsonNode)new JsonObject
                { ["id"] = S(x, "id"), ["label"] = S(x, "label"), ["typ"] = S(x, "typ") }).ToArray());
        o["verbindungen"] = Table(r?["table"], 0, 150);
        return o;
    }

    private static async Task<JsonNode> AdAsync(EngineCall call, JsonObject a)
    {
        string t = S(a, "type").ToLowerInvariant();
        string id = S(a, "id");
        // Any type beginning with "g" queries a group. Anything else, including an empty type,
        // queries a user.
        var r = await call(t.StartsWith("g") ? "adGroup" : "adUser", new JsonObject { ["id"] = id });
        return Sections(r, 60);
    }

    /// <summary>Berechtigungen gezielt abfragen: eindeutiger Treffer → Details zu Konto bzw.
    /// Ressource; mehrere Treffer → Liste zum Wählen.</summary>
    private static async Task<JsonNode> PermAsync(EngineCall call, JsonObject a)
    {
        var f = await call("permFind", new JsonObject { ["text"] = S(a, "query") });
        var matches = f?["matches"] as JsonArray ?? new JsonArray();
        if (matches.Count == 0)
            return new JsonObject { ["hinweis"] = "Kein Konto und keine Ressource gefunden – anderen Namen (sAMAccountName, UPN, Servername) versuchen." };
        int s0 = I(matches[0] as JsonObject, "score", 0);
        int s1 = matches.Count > 1 ? I(matches[1] as JsonObject, "score", 0) : -1;
        // Details are loaded when there is exactly one match, or when the first match scores at
        // least 85 and strictly more than the second. Example: scores 90 and 70 load the first
        // match, while 90 and 90, or 80 and 40, return the list.
        if ((s0 >= 85 && s0 > s1) || matches.Count == 1)
        {
            var d = await call("permDetail", new JsonObject { ["id"] = S(matches[0], "key") });
            var o = Sections(d, 80);
            // The key of the match is returned with the details.
            o["schluessel"] = S(matches[0], "key");
            return o;
        }
        // Otherwise up to 20 candidates are returned with their keys, and the hint asks the model
        // to call again with one of them.
        return new JsonObject
        {
            ["treffer"] = new JsonArray(matches.Take(20).Select(x => (JsonNode)new JsonObject
            { ["schluessel"] = S(x, "key"), ["name"] = S(x, "title"), ["art"] = S(x, "kind"),
              ["system"] = S(x, "system") }).ToArray()),
            ["hinweis"] = "Mehrere Treffer – permissions mit dem passenden Schlüssel erneut aufrufen.",
        };
    }

    /// <summary>
    /// Builds a JSON Schema object for a tool's parameters from (name, type, description, required)
    /// tuples. The required array is added only when at least one parameter is required.
    /// </summary>
    internal static JsonObject Obj(params (string name, string type, string desc, bool req)[] props)
    {
        var p = new JsonObject();
        var req = new JsonArray();
        foreach (var (name, type, desc, r) in props)
        {
            p[name] = new JsonObject { ["type"] = type, ["description"] = desc };
            if (r) req.Add(name);
        }
        var o = new JsonObject { ["type"] = "object", ["properties"] = p };
        if (req.Count > 0) o["required"] = req;
        return o;
    }
}
