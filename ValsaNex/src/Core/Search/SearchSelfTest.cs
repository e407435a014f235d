/*
 * Runs an end-to-end self-test of search and writes its results to the folder `dir`. It first
 * unit-tests the query language, ranking, highlighting and speed against in-memory entries. It
 * then drives the live quick-search box through the test hooks of `SearchSuggest` and
 * `MainWindow`, and finally the advanced search page. Every check goes through the local `Check`,
 * which counts passes and failures, logs each line through `L` and collects it for
 * `search_selftest.txt`. The live steps build on each other: later checks rely on the index being
 * ready and on earlier selections, such as the recent-items check after Enter. Screenshots are
 * numbered through `next`.
 */
using System.Diagnostics;
using System.Windows.Input;
using ValsaNex.Features.Analysis;

namespace ValsaNex.Core.Search;

/// <summary>Schnellsuche, erweiterte Suche und Einheitentests.</summary>
public static class SearchSelfTest
{
    /// <summary>
    /// Has the same signature as the local `Check` in `RunAsync`, so that `Unit` can receive that
    /// closure and update the same counters and report.
    /// </summary>
    private delegate void CheckFn(string what, bool cond, string info = "");

    /// <summary>
    /// `next` supplies the running number for screenshot file names. The steps must stay in this
    /// order, because the unit tests temporarily replace `SearchQuery.KnownField` before the live
    /// part runs.
    /// </summary>
    public static async Task RunAsync(MainWindow w, SearchSuggest suggest, string dir, Action<string> L, Func<int> next)
    {
        // Captured by `Check` and summed into the final report line.
        int ok = 0, fail = 0;
        var rep = new List<string>();
        // Appends the info text only on failure. For example, `Check("x", false, "y")` yields
        // "FEHLER x  [y]", while a passing check drops the info.
        void Check(string what, bool cond, string info = "")
        {
            if (cond) ok++; else fail++;
            var s = (cond ? "OK    " : "FEHLER ") + what + (cond || string.IsNullOrEmpty(info) ? "" : "  [" + info + "]");
            rep.Add(s); L("SUCHE " + s);
        }
        // Waits for the window to go idle so the capture shows the finished state. A failed
        // screenshot is only logged and never counts as a failed check.
        async Task shot(string name)
        {
            await w.TestWaitIdle();
            // With `next()` returning 3 and name "dc1", the file is "03_suche_dc1.png".
            try { w.TestShot(Path.Combine(dir, $"{next():00}_suche_{name}.png")); } catch (Exception ex) { L("Screenshot: " + ex.Message); }
        }

        // 1) Einheitentests: Abfragesprache, Rangfolge, Hervorhebung, Tempo
        Func<string, bool> oldKnown = SearchQuery.KnownField;
        // `Unit` swaps `KnownField` for its own fixture. The `finally` puts the original back even
        // if a test throws, and an exception becomes one failed check instead of aborting the run.
        try { Unit(Check); }
        catch (Exception ex) { Check("Einheitentest ohne Ausnahme", false, ex.ToString()); }
        finally { SearchQuery.KnownField = oldKnown; }

        // 2) Schnellsuche: Index fertig abwarten, Vorschläge je Bereich
        var sw = Stopwatch.StartNew();
        // Polls every 300 ms until the index is current and the summary reports at least one
        // server.
        while (!SearchIndexService.IsCurrent || AppState.Summary.I("servers", 0) <= 0)
        {
            // Gives up after 240 s without failing here; the check below then records the unready
            // index.
            if (sw.Elapsed.TotalSeconds >= 240) break;
            await Task.Delay(300);
        }
        // Enumerates the index trace while holding a lock on it and copies each line to the log.
        lock (SearchIndexService.Trace) foreach (var t in SearchIndexService.Trace) L("INDEX " + t);
        // Passes only with a current index of more than 3000 entries; `Status` is shown on
        // failure.
        Check($"Index vollständig und aktuell (Stand {SearchIndexService.IndexedGeneration}, {SearchIndexService.Entries.Count} Einträge)",
            SearchIndexService.IsCurrent && SearchIndexService.Entries.Count > 3000, SearchIndexService.Status);

        // Gives the search box focus before the suggestion queries run.
        w.TxtSearch.Focus();
        // Each pair is a query and a prefix that at least one suggestion line must start with,
        // compared case-insensitively.
        var queries = new[] { (q: "dc1", expect: "Systeme: DC1"), (q: "10.77.30", expect: "IP-Adressen: 10.77.30"),
            (q: "adm.", expect: "AD-Benutzer:"), (q: "standardgateway", expect: "Probleme: Standardgateway"),
            (q: "typ:comp os:\"windows 7\"", expect: "AD-Computer: PC-ALT-07"), (q: "pc-01", expect: "DNS-Namen: pc-01.corp.test"),
            (q: "sw-core 5", expect: "Switchports: SW-CORE") };
        foreach (var (q, expect) in queries)
        {
            var n = await suggest.TestQueryAsync(q);
            var items = suggest.TestItems.ToList();
            // Passes only if the popup is open, some line matches the prefix and the last
            // suggestion run took under 400 ms. The first six lines are logged on failure.
            Check($"Vorschläge „{q}“: {n} wählbar, {suggest.LastMs} ms – erster passender: {items.FirstOrDefault(i => i.StartsWith(expect, StringComparison.OrdinalIgnoreCase))}",
                suggest.IsOpen && items.Any(i => i.StartsWith(expect, StringComparison.OrdinalIgnoreCase)) && suggest.LastMs < 400,
                string.Join(" | ", items.Take(6)));
            // The query becomes part of the screenshot file name through `Safe`.
            await shot(Safe(q));
        }

        // Tastatur: ↓ wählt, Tab springt in die nächste Gruppe
        await suggest.TestQueryAsync("dc1");
        // Expects the system DC1 ranked first for "dc1".
        var first = suggest.TestItems.FirstOrDefault();
        Check("„dc1“: erster Treffer ist das System DC1", first == "Systeme: DC1", first);
        // The first Down selects the first item; Tab must then move the selection out of the
        // "Systeme:" group.
        suggest.TestKey(Key.Down); Check("↓ wählt den ersten Treffer", suggest.TestSelected == "Systeme: DC1", suggest.TestSelected);
        suggest.TestKey(Key.Tab); Check("Tab springt in die nächste Gruppe", suggest.TestSelected != null && !suggest.TestSelected.StartsWith("Systeme:"), suggest.TestSelected);
        // Enter wählt = Seite öffnen
        suggest.TestKey(Key.Up); suggest.TestKey(Key.Up); suggest.TestKey(Key.Up);
        // The screenshot is taken after three Up presses from the Tab position.
        await shot("dc1_auswahl");
        // Re-running the query resets the selection, so Down picks the first item before Enter
        // opens it.
        await suggest.TestQueryAsync("dc1"); suggest.TestKey(Key.Down); suggest.TestKey(Key.Enter);
        // Navigation finishes after idle, so a fixed delay follows before the page is checked.
        await w.TestWaitIdle(); await Task.Delay(600);
        // Expects the systems page with argument "DC1" and a closed popup.
        Check($"Enter öffnet den gewählten Treffer → Seite {w.CurrentPageKey} ({w.CurrentPageArg})",
            w.CurrentPageKey == "systems" && Equals(w.CurrentPageArg, "DC1") && !suggest.IsOpen, $"{w.CurrentPageKey} {w.CurrentPageArg}");
        // The entry just opened must head the recent items, identified by its nav key
        // "server:DC1".
        Check("Gewählter Treffer unter „Zuletzt gewählt“", SearchIndexService.RecentItems.FirstOrDefault()?.N == "server:DC1", "");
        // Esc schliesst
        await suggest.TestQueryAsync("10.77.30.55");
        // Esc must close the popup.
        suggest.TestKey(Key.Escape); Check("Esc schliesst die Vorschläge", !suggest.IsOpen, "");
        // Enter ohne Auswahl = Spurensuche
        await suggest.TestQueryAsync("10.77.30.55");
        // Enter with nothing selected must open the trace page with the raw query text as
        // argument.
        suggest.TestKey(Key.Enter);
        await w.TestWaitIdle(); await Task.Delay(600);
        Check($"Enter ohne Auswahl = Spurensuche → {w.CurrentPageKey} ({w.CurrentPageArg})", w.CurrentPageKey == "trace" && Equals(w.CurrentPageArg, "10.77.30.55"), "");
        // AD-Benutzer öffnet Active Directory
        await suggest.TestQueryAsync("ma0001"); suggest.TestKey(Key.Down); suggest.TestKey(Key.Enter);
        await w.TestWaitIdle(); await Task.Delay(800);
        // A null page argument is treated as an empty string, so the prefix test fails instead of
        // throwing.
        Check($"AD-Benutzer öffnet Active Directory → {w.CurrentPageKey} ({w.CurrentPageArg})", w.CurrentPageKey == "ad" && ((w.CurrentPageArg as string ?? "").StartsWith("user:")), "");
        await shot("ziel_adbenutzer");

        // Leeres Feld zeigt „Zuletzt gewählt"
        w.TxtSearch.Text = ""; w.TxtSearch.Focus(); await Task.Delay(400);
        // An empty query must still open the popup, filled from the recent items.
        await suggest.TestQueryAsync("");
        Check("Leeres Feld zeigt „Zuletzt gewählt“", suggest.IsOpen && suggest.TestItems.Any(), string.Join(" | ", suggest.TestItems.Take(4)));
        await shot("zuletzt");
        // Closes the popup before switching to the advanced search page.
        suggest.Close();

        // 3) Erweiterte Suche: Bereiche, Spalten, Filter, Bedingungen, gespeicherte Suche, CIDR
        w.Navigate("advsearch", "typ:server os:2022");
        // Waits for idle plus a fixed delay so the page has finished its first search.
        await w.TestWaitIdle(); await Task.Delay(800);
        // Is null if another page is shown; every check below guards against that.
        var page = w.CurrentPageInstance as AdvancedSearchPage;
        // Requires more than three hits, all in the "sys" group.
        Check($"Erweiterte Suche „typ:server os:2022“: {page?.LastTotal} Treffer, {page?.LastMs} ms",
            page != null && page.LastTotal > 3 && page.TestHits.All(h => h.Group == "sys"), "");
        // `[]` gives an empty column list for the failure info when the page is missing.
        Check("Spalten je Bereich (OS, IP …)", page != null && page.TestColumns.Contains("OS") && page.TestColumns.Contains("IP"), string.Join(",", page?.TestColumns ?? []));
        await shot("erweitert_server");

        // Only assigned and read inside the block below.
        string save;
        if (page != null)
        {
            page.TestSetQuery("");
            // Sets the group to findings and the severities to Hoch and Kritisch. The check
            // expects the 1 to restrict results to state "aktiv".
            page.TestSetFilters(["finding"], ["Hoch", "Kritisch"], 1, "", "");
            await page.RunAsync(); await w.TestWaitIdle();
            // The pattern `"Hoch" or "Kritisch"` ends before `&&`, so each hit must have one of
            // the two severities and also state "aktiv".
            Check($"Filter Bereich Probleme + Schweregrad Hoch/Kritisch + Zustand aktiv: {page.LastTotal} Treffer – {page.BuildQuery()}",
                page.LastTotal > 0 && page.TestHits.All(h => h.Group == "finding" && h.Field("schweregrad") is "Hoch" or "Kritisch" && h.Field("zustand") == "aktiv"), "");
            await shot("erweitert_filter");

            page.TestSetQuery("");
            // No severity filter and state 0. The check text reads "300" as last seen more than
            // 300 days ago.
            page.TestSetFilters(["user"], null, 0, "300", "");
            // Adds an extra field condition on top of the filters.
            page.TestAddCondition("deaktiviert", "=", "ja");
            await page.RunAsync(); await w.TestWaitIdle();
            Check($"Bedingung deaktiviert = ja + zuletzt gesehen > 300 Tage: {page.LastTotal} Treffer – {page.BuildQuery()}",
                page.LastTotal > 0 && page.TestHits.All(h => h.Group == "user" && h.Field("deaktiviert") == "ja" && int.TryParse(h.Field("lastlogon"), out var d) && d > 300), "");
            await shot("erweitert_bedingung");

            // Gespeicherte Suche: speichern, zurücksetzen, laden
            save = await page.TestSaveLoadAsync("Selbsttest Altkonten");
            Check("Gespeicherte Suche: speichern, zurücksetzen, laden → gleiche Abfrage", save.StartsWith("gleich"), save);

            page.TestSetQuery("ip:10.88.0.0/24");
            await page.RunAsync(); await w.TestWaitIdle();
            // Needs at least 249 hits. `Contains` also accepts fields that list several addresses.
            Check($"CIDR ip:10.88.0.0/24: {page.LastTotal} Treffer", page.LastTotal >= 249 && page.TestHits.All(h => h.Field("ip").StartsWith("10.88.0.") || h.Field("ip").Contains("10.88.0.")), "");
            await shot("erweitert_cidr");
        }

        // The summary line is written last, and the report file is overwritten on each run.
        rep.Add($"{ok} bestanden, {fail} Fehler");
        File.WriteAllLines(Path.Combine(dir, "search_selftest.txt"), rep);
        L($"SUCHE {ok} bestanden, {fail} Fehler");
    }

    /// <summary>
    /// Replaces invalid file-name characters, plus space, quote and colon, with `_` and cuts the
    /// result to 30 characters. For example, `typ:comp os:"windows 7"` becomes
    /// `typ_comp_os__windows_7_`.
    /// </summary>
    private static string Safe(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars().Concat(new[] { ' ', '"', ':' })) s = s.Replace(c, '_');
        return s.Length > 30 ? s[..30] : s;
    }

    // ---------- Einheitentests ----------
    private static SearchEntry E(string g, string title, string sub, string nav, params string[] kv)
    {
        // Field keys are case-insensitive, like the known-field set built from them.
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads `kv` as key/value pairs. With five values, index 4 has no partner and is ignored;
        // a repeated key keeps its last value.
        for (int i = 0; i + 1 < kv.Length; i += 2) f[kv[i]] = kv[i + 1];
        // The entry returned by `Prepare` is the one handed back.
        return new SearchEntry { Group = g, Title = title, Sub = sub, Nav = nav, Fields = f }.Prepare();
    }

    /// <summary>
    /// Runs offline against a fixed fixture. It replaces `SearchQuery.KnownField` and leaves it
    /// replaced, so the caller restores it.
    /// </summary>
    private static void Unit(CheckFn Check)
    {
        // The fixture holds edge cases: a system with two IPs, umlaut and ß names, resolved versus
        // active findings, and VLANs 10 and 110.
        var list = new List<SearchEntry>
        {
            E("sys", "DC01", "Domänencontroller · Windows Server 2022", "server:DC01", "os", "Windows Server 2022 Standard", "ip", "10.1.0.10", "kind", "Windows", "rollen", "DC, DNS"),
            E("sys", "ADC-GW", "Windows Server 2012 R2", "server:ADC-GW", "os", "Windows Server 2012 R2 Standard", "ip", "10.1.0.20, 192.168.5.1", "kind", "Windows"),
            E("sys", "SRV-2012-OLD", "Windows Server 2012", "server:SRV-2012-OLD", "os", "Windows Server 2012 Datacenter", "ip", "10.2.0.5", "kind", "Windows"),
            E("sys", "lnx-web01", "Linux", "server:lnx-web01", "os", "Ubuntu 22.04", "ip", "10.1.0.30", "kind", "Linux"),
            E("user", "Müller Hans", "hmueller", "aduser:hmueller", "sam", "hmueller", "deaktiviert", "ja", "aktiv", "nein", "lastlogon", "400", "kennwortalter", "500", "ou", "Firma/Benutzer"),
            E("user", "Müller Anna", "amueller", "aduser:amueller", "sam", "amueller", "deaktiviert", "nein", "aktiv", "ja", "lastlogon", "3", "kennwortalter", "30"),
            E("user", "Haupt Straße", "hstrasse", "aduser:hstrasse", "sam", "hstrasse", "deaktiviert", "nein"),
            E("comp", "PC-ALT", "Windows 7", "trace:PC-ALT", "os", "Windows 7 Professional", "lastlogon", "200", "deaktiviert", "ja"),
            E("finding", "Kein Virenschutz", "Hoch · DC01", "finding:Kein Virenschutz", "schweregrad", "Hoch", "server", "DC01", "zustand", "aktiv", "kategorie", "Sicherheit"),
            E("finding", "SMB1 aktiv", "Hoch · ADC-GW · behoben", "finding:SMB1 aktiv", "schweregrad", "Hoch", "server", "ADC-GW", "zustand", "behoben"),
            E("finding", "Zeitquelle fehlt", "Mittel · DC01", "finding:Zeitquelle fehlt", "schweregrad", "Mittel", "server", "DC01", "zustand", "aktiv"),
            E("cert", "web.firma.example", "läuft ab", "cert:AA", "ablauf", "12", "systeme", "lnx-web01"),
            E("cert", "vpn.firma.example", "gültig", "cert:BB", "ablauf", "200", "systeme", "ADC-GW"),
            E("ip", "10.1.0.10", "DC01", "ipam:ip:10.1.0.10", "ip", "10.1.0.10", "vlan", "10", "mac", "00-15-5D-00-00-10"),
            E("ip", "10.1.0.130", "test", "ipam:ip:10.1.0.130", "ip", "10.1.0.130", "vlan", "110"),
            E("ip", "10.2.0.5", "SRV-2012-OLD", "ipam:ip:10.2.0.5", "ip", "10.2.0.5", "vlan", "20"),
            E("app", "Test-Tool 1.0", "Software · lnx-web01", "explorer:#1", "typ", "Software", "server", "lnx-web01"),
            E("svc", "Druckwarteschlange", "Dienst · DC01", "explorer:#2", "typ", "Dienst", "server", "DC01", "name", "Spooler"),
        };
        // Any key used in the fixture counts as a field name, so tokens such as "c:" remain free
        // text.
        var known = new HashSet<string>(list.SelectMany(e => e.Fields.Keys), StringComparer.OrdinalIgnoreCase);
        string S(List<string> r) => string.Join(", ", r);
        // Runs the full matcher with a limit of 1000 and compares titles only.
        List<string> Names(string q) => SearchMatcher.All(list, q, 1000, out _).Select(e => e.Title).ToList();
        SearchQuery.KnownField = k => known.Contains(k) || k is "name" or "text";

        // Abfragesprache
        var r = Names("typ:server os:2012");
        // Ubuntu's lnx-web01 and DC01 (2022) drop out, leaving the two 2012 systems.
        Check("typ:server os:2012 → nur Systeme mit 2012", r.Count == 2 && r.Contains("ADC-GW") && r.Contains("SRV-2012-OLD"), S(r));
        r = Names("ip:10.1.0.0/24");
        Check("ip:10.1.0.0/24 → Adressen und Systeme im Netz (auch Mehrfach-IP)",
            r.Contains("10.1.0.10") && r.Contains("10.1.0.130") && r.Contains("DC01") && r.Contains("ADC-GW") && !r.Contains("10.2.0.5") && !r.Contains("SRV-2012-OLD"), S(r));
        r = Names("user:müller deaktiviert:ja");
        Check("user:müller deaktiviert:ja → Müller Hans", r.Count == 1 && r[0] == "Müller Hans", S(r));
        r = Names("user:mueller");
        // Both Müller users must match the transliterated spelling.
        Check("ue = ü (mueller findet Müller)", r.Count == 2, S(r));
        r = Names("strasse");
        Check("ss = ß (strasse findet Straße)", r.Count == 1, S(r));
        r = Names("befund:hoch zustand:aktiv");
        // "SMB1 aktiv" is also Hoch but is resolved, so only the active finding remains.
        Check("befund:hoch zustand:aktiv → nur aktives Hoch", r.Count == 1 && r[0] == "Kein Virenschutz", S(r));
        r = Names("zert:ablauf<30");
        // Compared as numbers: 12 is below 30, 200 is not.
        Check("zert:ablauf<30 → nur bald ablaufendes Zertifikat", r.Count == 1 && r[0] == "web.firma.example", S(r));
        r = Names("(typ:user OR typ:comp) lastlogon>90");
        // Hans (400) and PC-ALT (200) exceed 90. Anna (3) does not, and hstrasse has no lastlogon
        // field.
        Check("(typ:user OR typ:comp) lastlogon>90 → Hans + PC-ALT", r.Count == 2 && r.Contains("Müller Hans") && r.Contains("PC-ALT"), S(r));
        r = Names("typ:server -name:srv*");
        // The prefix is case-insensitive and removes SRV-2012-OLD, leaving three of the four
        // systems.
        Check("NOT mit Platzhalter (-name:srv*)", r.Count == 3 && !r.Contains("SRV-2012-OLD"), S(r));
        r = Names("typ:server NOT os:2012");
        // Removes both 2012 systems.
        Check("NOT-Schlüsselwort", r.Count == 2 && r.Contains("DC01") && r.Contains("lnx-web01"), S(r));
        r = Names("\"server 2022\"");
        // The phrase must match as a whole, so ADC-GW's "Server 2012" does not count.
        Check("Anführungszeichen als Ausdruck", r.Count == 1 && r[0] == "DC01", S(r));
        r = Names("name~^srv-\\d+");
        // The C# literal is the regex `^srv-\d+`, matched case-insensitively against the name.
        Check("Regex (name~^srv-\\d+)", r.Count == 1 && r[0] == "SRV-2012-OLD", S(r));
        r = Names("vlan:10");
        // A numeric field must equal 10 exactly, so the entry with 110 does not match.
        Check("vlan:10 als Zahl (nicht 110)", r.Count == 1 && r[0] == "10.1.0.10", S(r));
        r = Names("os=\"windows 7 professional\"");
        // `=` needs the whole value, unlike `:`.
        Check("feld=wert ist genau", r.Count == 1 && r[0] == "PC-ALT", S(r));
        r = Names("os:windows* typ:comp");
        // Combined with `typ:comp`, only PC-ALT is left.
        Check("beginnt mit (os:windows*)", r.Count == 1, S(r));
        r = Names("c:\\temp");
        // "c" is not a known field, so the whole token is searched as text.
        Check("Unbekanntes Feld (c:\\temp) = freier Text (keine Treffer, kein Fehler)", r.Count == 0, S(r));
        r = Names("dienst:spooler");
        // Expects "dienst" to reach the service's name field "Spooler".
        Check("dienst:spooler über das Feld name", r.Count == 1 && r[0] == "Druckwarteschlange", S(r));
        r = Names("kein OR zeitquelle");
        // "kein" and "zeitquelle" each hit one finding.
        Check("ODER zwischen freien Wörtern", r.Count == 2, S(r));

        // Rangfolge, Hervorhebung, Zuletzt gewählt
        var grp = SearchMatcher.Suggest(list, "dc", null, 8);
        var top = grp.FirstOrDefault()?.Items.FirstOrDefault().Item1?.Title;
        // DC01 starts with "dc", while ADC-GW only contains it. An index above 0 means ADC-GW is
        // present but not first.
        Check("Rangfolge „dc“: DC01 (Anfang) vor ADC-GW (Wortinneres)", top == "DC01" && grp[0].Items.FindIndex(x => x.Item1.Title == "ADC-GW") > 0, top ?? "");
        grp = SearchMatcher.Suggest(list, "d", null, 8);
        // A single character may only match at the start of the title or of a word in it.
        Check("Ein Zeichen: nur Titel-Anfänge", grp.SelectMany(g => g.Items).All(i => i.Item1.NTitle.StartsWith("d") || SearchText.WordStart(i.Item1.NTitle, "d") >= 0),
            string.Join(", ", grp.SelectMany(g => g.Items).Select(i => i.Item1.Title)));
        // Marking ADC-GW as recently chosen must lift it above DC01 within the "sys" group.
        grp = SearchMatcher.Suggest(list, "dc", new HashSet<string> { "server:ADC-GW" }, 8);
        Check("Zuletzt gewählt kommt zuerst", grp.First(g => g.Info.Key == "sys").Items[0].Item1.Title == "ADC-GW", "");
        var hl = SearchText.Highlights("Müller Hans", new[] { "mül" });
        // Expects one range starting at 0 whose second value is 3.
        Check("Hervorhebung „mül“ in „Müller Hans“", hl.Count == 1 && hl[0].Item1 == 0 && hl[0].Item2 == 3, string.Join(",", hl));
        hl = SearchText.Highlights("Hans Mueller-Müller", new[] { "hans", "muel" });
        Check("Hervorhebung mehrerer Wörter", hl.Count == 2, string.Join(",", hl));

        // Tempo mit 30 000 Einträgen
        var big = new List<SearchEntry>(32000);
        // The fixed seed gives the same titles on every run, so the timings stay comparable.
        var rnd = new Random(7);
        string[] nn = { "Müller", "Meier", "Schmid", "Keller", "Weber", "Huber", "Schneider", "Steiner", "Fischer", "Brunner" };
        // 5000 users: every 17th is disabled, and `lastlogon` cycles from 0 to 499.
        for (int i = 0; i < 5000; i++)
        {
            var sam = $"u{i:D4}";
            big.Add(E("user", $"{nn[i % 10]} Person{i}", sam, "aduser:" + sam, "sam", sam, "deaktiviert", i % 17 == 0 ? "ja" : "nein", "lastlogon", (i % 500).ToString(), "ou", "Firma/Abteilung" + (i % 30)));
        }
        for (int i = 0; i < 2000; i++)
        {
            var a = $"10.{i / 250 + 10}.{(i % 250) / 10}.{i % 250 + 1}";
            big.Add(E("ip", a, "pc-" + i, "ipam:ip:" + a, "ip", a, "vlan", (i % 40).ToString(), "mac", $"3C-52-A1-{i / 256:X2}-{i % 256:X2}-00"));
        }
        // 1000 systems, every third running 2016.
        for (int i = 0; i < 1000; i++) big.Add(E("sys", $"SRV-{i:D4}", "Windows Server " + (i % 3 == 0 ? "2016" : "2022"), $"server:SRV-{i:D4}", "os", "Windows Server " + (i % 3 == 0 ? "2016" : "2022"), "ip", $"10.200.{i / 250}.{i % 250 + 1}"));
        // 3000 findings, every fourth with severity Hoch.
        for (int i = 0; i < 3000; i++) big.Add(E("finding", $"Problem {i % 300} auf Server", "Hoch", "finding:x", "schweregrad", i % 4 == 0 ? "Hoch" : "Mittel", "server", $"SRV-{i % 1000:D4}", "zustand", "aktiv"));
        // 20000 applications, for a total of 31000 entries.
        for (int i = 0; i < 20000; i++) big.Add(E("app", $"Anwendung {rnd.Next(5000)} Version {i % 13}", "Software", "explorer:#" + i, "typ", "Software", "server", $"SRV-{i % 1000:D4}"));
        var bknown = new HashSet<string>(big.SelectMany(e => e.Fields.Keys), StringComparer.OrdinalIgnoreCase);
        // Rebuilds the known fields for the large list.
        SearchQuery.KnownField = k => bknown.Contains(k) || k is "name" or "text";
        var queries = new[] { "m", "mü", "müller", "meier person1", "10.12", "srv-01", "anwendung 42", "u0042", "typ:user deaktiviert:ja", "os:2016 typ:server", "befund:hoch", "ip:10.11.0.0/16", "schneider OR steiner", "problem 12" };
        // A throwaway run first, so that JIT work does not inflate the first measured query.
        SearchMatcher.Suggest(big, "warmup", null, 8); // JIT aufwärmen
        var times = new List<long>();
        // Each query is timed on its own, to the millisecond.
        foreach (var q in queries) { var s = Stopwatch.StartNew(); SearchMatcher.Suggest(big, q, null, 8); times.Add(s.ElapsedMilliseconds); }
        // Needs an average under 50 ms and no single query at 120 ms or more.
        Check($"Tempo Sofort-Vorschläge ({big.Count} Einträge): Mittel {times.Average():0} ms, max {times.Max()} ms (Grenze 50 ms)",
            times.Average() < 50 && times.Max() < 120, string.Join(",", times));
        var sw2 = Stopwatch.StartNew();
        // `total` counts all matches. 399 of every 500 users have `lastlogon` above 100, giving
        // 3990.
        SearchMatcher.All(big, "typ:user lastlogon>100", 20000, out var total);
        Check($"Tempo erweiterte Suche: {total} Treffer in {sw2.ElapsedMilliseconds} ms", sw2.ElapsedMilliseconds < 300 && total > 3000, total.ToString());
        // Index-Erstellung soll UI nicht blockieren: 5000 Einträge
        var sw3 = Stopwatch.StartNew(); foreach (var e in big.Take(5000)) e.Prepare(); sw3.Stop();
        // Re-prepares 5000 already prepared entries and must stay under 500 ms.
        Check($"Index vorbereiten: 5000 Einträge in {sw3.ElapsedMilliseconds} ms", sw3.ElapsedMilliseconds < 500, "");
    }
}
