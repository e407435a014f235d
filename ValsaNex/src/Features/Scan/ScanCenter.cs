/*
 * Runs scans of the configured areas: one area on demand, a fixed-order "rescan everything" pass,
 * cancellation of running jobs, and the command-palette entries that start these. RunAllAsync
 * reloads the area list through LoadAsync and runs AD first, awaited. It then starts the other
 * requested areas concurrently and, when the Windows scan is also requested, runs Hyper-V last for
 * the hosts that scan did not refresh. Static state (RunAllActive, _cancelAll, RunAllStarted,
 * RunAllSummary, LastResults) is shared between the run, CancelAllAsync and the UI, which is told
 * through NotifyChanged. ApplyHist and CountText turn stored history and scan counts into an
 * Area's display text.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using ValsaNex.Core;

namespace ValsaNex.Features.Scan;

internal static partial class ScanCenter
{
    /// <summary>
    /// Every area key. The run summary at the start of RunAllAsync lists titles in this order,
    /// filtered to the requested keys, not in the caller's order.
    /// </summary>
    public static readonly string[] Keys =
    [
        "ad", "scan", "linux", "net", "vm", "proxmox", "hyperv", "unifi", "scc", "sophos", "pfsense",
        "veeamrest", "bmc", "storage", "entra", "duo", "printix",
    ];
    public static string WinMode = "active";
    public static int NtfsDepth = 3;

    /// <summary>
    /// Display and readiness state of one area. Ready decides whether RunAllAsync starts it, and
    /// Reason or Chip explain a refusal. In the Hyper-V pass, the first entry of Starts supplies
    /// the host "names".
    /// </summary>
    public sealed class Area
    {
        public string Key, Title, Glyph, WizardStep;
        public bool Configured, Ready;
        /// <summary>
        /// Null when the last run was cancelled (set in ApplyHist), or when no history entry has
        /// been applied.
        /// </summary>
        public bool? LastOk;
        public string Chip = "", ChipKind = "off", Action = "scan", Reason = "";
        public string Inventory = "", Last = "";
        public List<string> Uses = [];
        internal List<JsonObject> Starts = [];
    }
    public static string AdMessage { get; private set; } = "";

    /// <summary>
    /// Without a history entry for kind, the Area is left unchanged. "cancelled" takes precedence
    /// over "ok", and the result text is cut to 160 characters plus " …".
    /// </summary>
    private static void ApplyHist(Area a, string kind, ref AreaState st)
    {
        var h = st.hist?[kind];
        if (h == null) return;
        a.LastOk = J.B(h, "cancelled") ? null : J.B(h, "ok");
        var r = J.S(h, "result");
        a.Last = Lang.F("Zuletzt {0}: {1}{2}", When(J.S(h, "time")), J.B(h, "cancelled") ? "abgebrochen" : J.B(h, "ok") ? "✓ " : "✗ ",
            r.Length > 160 ? r[..160] + " …" : r);
    }

    /// <summary>
    /// A count of 0 gives the "none yet" sentence. Otherwise, for example, count 5, ok 4, fail 1
    /// gives "5 {what} · 4 OK · 1 mit Fehler", followed by the last-scan time only when When
    /// returns non-empty text.
    /// </summary>
    private static string CountText(string kind, string what, ref AreaState st)
    {
        var k = st.sc?["kinds"]?[kind];
        var count = J.I(k, "count");
        if (count == 0) return Lang.F("Noch keine {0} im geladenen Scan.", what);
        var last = When(J.S(k, "last"));
        return $"{count} {what} · {J.I(k, "ok")} OK" + (J.I(k, "fail") > 0 ? Lang.F(" · {0} mit Fehler", J.I(k, "fail")) : "")
            + (last.Length > 0 ? Lang.F(" · zuletzt gescannt {0}", last) : "");
    }

    // Feste Reihenfolge für "Alles neu scannen": erst AD, dann die übrigen Bereiche nebeneinander,
    // Hyper-V zuletzt, wenn auch der Windows-Scan mitläuft.
    public static string RunAllSummary { get; private set; } = "";
    public static List<Result> LastResults { get; private set; } = [];
    public sealed record Result(string Key, bool Ok, bool Cancelled, string Message);

    public static async Task RunAllAsync(ICollection<string> keys, IDictionary<string, JsonNode>? over = null)
    {
        // A second call while a run is active, or an empty key set, returns without touching any
        // state, so repeated triggers are ignored.
        if (RunAllActive || keys == null || keys.Count == 0) return;
        RunAllActive = true;
        _cancelAll = false;
        RunAllOk = null;
        // Used both for the run duration in the summary and as the cutoff for the Hyper-V
        // freshness check.
        RunAllStarted = DateTime.Now;
        RunAllSummary = Lang.F("„Alles neu scannen“ läuft: {0}", string.Join(", ", Keys.Where(keys.Contains).Select(Title)));
        NotifyChanged();
        var results = new List<Result>();
        var shell = ScanStartup.Instance?.Shell;
        try
        {
            // Vault credentials are applied before LoadAsync, so the Ready flags reflect them.
            if (CredentialVault.IsUnlocked) await Vault.VaultService.ApplyToEngineAsync();
            var areas = (await LoadAsync()).ToDictionary(x => x.Key);
            // AD is awaited before anything else. If only "scan" is requested and nobody is logged
            // in, AD still runs when ready, but its result is not added to the list.
            if (keys.Contains("ad") && areas["ad"].Ready)
                results.Add(await RunAsync(areas["ad"]));
            else if (keys.Contains("scan") && !(ScanStartup.Instance?.LoggedIn ?? false) && areas["ad"].Ready)
                await RunAsync(areas["ad"]);
            // Returning here still runs the finally block, so the summary reports the
            // cancellation.
            if (_cancelAll) return;
            // The areas are reloaded because the AD run can change the readiness of the others.
            areas = (await LoadAsync()).ToDictionary(x => x.Key);
            var tasks = new List<Task<Result>>();
            // Wer noch einen Scan vornimmt, bekommt die Hyper-V-Hosts aus dem Windows-Scan und ihren
            // Einzel-Scan erst danach; ohne Scan darf Hyper-V unten von der vorhandenen Liste ausgehen.
            var hvAfter = keys.Contains("hyperv") && keys.Contains("scan");
            foreach (var key in new[] { "scan", "linux", "net", "vm", "proxmox", "unifi", "scc", "sophos", "pfsense", "veeamrest", "bmc", "storage", "duo", "printix" }
                .Concat(hvAfter ? [] : new[] { "hyperv" }))
                if (keys.Contains(key))
                {
                    var a = areas[key];
                    // An area that is not ready is recorded as failed with its Reason, or its Chip
                    // if Reason is empty, unless the caller passed an override for that key in
                    // `over`.
                    if (!a.Ready && (over == null || !over.ContainsKey(key))) { results.Add(new(key, false, false, Lang.F("nicht bereit: {0}", a.Reason.Length > 0 ? a.Reason : a.Chip))); continue; }
                    tasks.Add(RunAsync(a, over));
                    // The 150 ms pause staggers the concurrent job starts instead of launching
                    // them all at once.
                    await Task.Delay(150);
                }
            // Entra is started without the `over` dictionary, is skipped once cancellation is
            // requested, and reports only Reason when not ready.
            if (keys.Contains("entra") && !_cancelAll)
            {
                var e = areas["entra"];
                if (e.Ready) tasks.Add(RunAsync(e));
                else results.Add(new(e.Key, false, false, Lang.F("nicht bereit: {0}", e.Reason)));
            }
            // All parallel areas, Entra included, must finish before the Hyper-V pass, since it
            // reads server rows the Windows scan updates.
            results.AddRange(await Task.WhenAll(tasks));
            // Hyper-V zuletzt: nur die Hosts, die der Windows-Scan dieses Laufs nicht schon erfasst hat.
            if (hvAfter && !_cancelAll && areas.TryGetValue("hyperv", out var hv) && hv.Ready)
            {
                // A host is kept when it has no server row, its scannedAt does not parse as
                // "dd.MM.yyyy HH:mm", or it was scanned more than a minute before the run began.
                // With a start at 10:00, a host scanned at 09:58 is kept (09:58 < 09:59), while
                // one scanned at 10:05 is dropped.
                var hosts = J.Strings(hv.Starts.FirstOrDefault(), "names").Where(n =>
                {
                    var r = AppState.ServerRows.FirstOrDefault(r => J.S(r, "name") == n);
                    return r == null || !DateTime.TryParseExact(J.S(r, "scannedAt"), "dd.MM.yyyy HH:mm",
                        null, DateTimeStyles.None, out var d) || d < RunAllStarted.AddMinutes(-1);
                }).ToList();
                // If every host was already refreshed, Hyper-V counts as successful without
                // starting a job; otherwise it runs with only the remaining names as its override.
                if (hosts.Count == 0) results.Add(new("hyperv", true, false, Lang.T("im Windows-Scan enthalten")));
                else results.Add(await RunAsync(hv, new Dictionary<string, JsonNode> { ["hyperv"] = new JsonObject { ["names"] = new JsonArray(hosts.Select(n => (JsonNode)n).ToArray()) } }));
            }
        }
        catch (Exception ex) { Log.Write("Alles neu scannen: " + ex); results.Add(new("?", false, false, ex.Message)); }
        finally
        {
            // Runs after normal completion, cancellation or an exception. RunAllOk is true only
            // with at least one success and no failures or cancellations, so an empty result list
            // yields false.
            int ok = results.Count(r => r.Ok), fail = results.Count(r => !r.Ok && !r.Cancelled), cancelled = results.Count(r => r.Cancelled);
            RunAllOk = fail == 0 && cancelled == 0 && ok > 0;
            // Adds each non-OK area as "Title: message", using "abgebrochen" for cancelled
            // entries.
            RunAllSummary = Lang.F("{0}: {1} Bereich(e) fertig, {2} Fehler{3}{4}",
                _cancelAll ? Lang.T("„Alles neu scannen“ abgebrochen") : Lang.F("{0}„Alles neu scannen“ fertig nach {1}", RunAllOk == true ? "✓ " : "", Dur(DateTime.Now - RunAllStarted)),
                ok, fail, cancelled > 0 ? Lang.F(", {0} abgebrochen", cancelled) : "",
                results.Any(r => !r.Ok) ? " – " + string.Join("; ", results.Where(r => !r.Ok).Select(r => Title(r.Key) + ": " + (r.Cancelled ? "abgebrochen" : r.Message))) : "");
            RunAllActive = false;
            Log.Write(RunAllSummary);
            // The status line gets at most 220 characters plus " …"; the full text goes to the
            // log.
            shell?.SetStatus(RunAllSummary.Length > 220 ? RunAllSummary[..220] + " …" : RunAllSummary);
            LastResults = results;
            NotifyChanged();
        }
    }

    /// <summary>
    /// Sets the flag first so RunAllAsync stops at its next check, then cancels each listed job
    /// that is still running, including "discovery".
    /// </summary>
    public static async Task CancelAllAsync()
    {
        _cancelAll = true;
        foreach (var k in new[] { "scan", "linux", "net", "vm", "proxmox", "unifi", "scc", "sophos", "pfsense", "veeamrest", "bmc", "storage", "entra", "duo", "printix", "discovery" })
            if (Jobs.IsRunning(k)) await Jobs.CancelAsync(k);
        NotifyChanged();
    }

    // Befehlszeile: je Bereich einer zum Scannen plus direkte Sprünge in die Einstellungen.
    public static IEnumerable<PaletteItem> PaletteItems()
    {
        foreach (var key in Keys)
        {
            var k = key;
            // The palette action switches to the scans page and starts RunOneAsync without
            // awaiting it, so the palette closes immediately.
            yield return new PaletteItem { Glyph = "\uE895", Title = Lang.F("Scannen: {0}", Title(k)),
                Sub = Lang.T("Befehl · Scan-Center – mit den gespeicherten Einstellungen und Zugängen"),
                Group = "Befehle", Run = () => { Nav.Go("scans"); _ = RunOneAsync(k); } };
        }
        yield return new PaletteItem { Glyph = "\uE83D", Title = Lang.T("Firewalls scannen"),
            Sub = Lang.T("Befehl · Scan-Center – alle eingerichteten Firewalls (Cisco, Sophos, pfSense)"),
            Group = "Befehle", Run = () => { Nav.Go("scans"); _ = RunFirewallsAsync(); } };
        yield return new PaletteItem { Glyph = "\uE964", Title = Lang.T("Virtualisierung scannen"),
            Sub = Lang.T("Befehl · Scan-Center – alle eingerichteten Plattformen (VMware, Proxmox VE, Hyper-V)"),
            Group = "Befehle", Run = () => { Nav.Go("scans"); _ = RunGroupAsync(VendorGroups.Virtualization); } };
        yield return new PaletteItem { Glyph = "\uE964", Title = Lang.T("Virtualisierungsplattform hinzufügen …"),
            Sub = Lang.T("Befehl · Einrichtungsassistent, Schritt „Virtualisierung“ – VMware, Proxmox VE oder Hyper-V wählen"),
            Group = "Befehle", Run = () => ScanStartup.Instance?.ShowWizardAsync("virt:add") };
        yield return new PaletteItem { Glyph = "\uE83D", Title = Lang.T("Firewall hinzufügen …"),
            Sub = Lang.T("Befehl · Einrichtungsassistent, Schritt „Firewalls“ – Hersteller wählen und Zugang eintragen"),
            Group = "Befehle", Run = () => ScanStartup.Instance?.ShowWizardAsync("firewalls:add") };
        yield return new PaletteItem { Glyph = Icons.For("hardware"), Title = Lang.T("Server-Hardware-Einstellungen (iLO/iDRAC/IMC) …"),
            Sub = Lang.T("Befehl · BMC-Adressen, Suche im Verwaltungsnetz, Zugänge, Verbindung testen"),
            Group = "Befehle", Run = () => Jobs.OpenAsync("bmc") };
        yield return new PaletteItem { Glyph = Icons.For("storage"), Title = Lang.T("Storage hinzufügen …"),
            Sub = Lang.T("Befehl · Einrichtungsassistent, Schritt „Storage“ – Synology DSM oder HPE Alletra wählen und Zugang eintragen"),
            Group = "Befehle", Run = () => ScanStartup.Instance?.ShowWizardAsync("storage:add") };
        yield return new PaletteItem { Glyph = Icons.For(Lang.T("Druck")), Title = Lang.T("Printix-Einstellungen …"),
            Sub = Lang.T("Befehl · Cloud Print API: Tenant-ID, Client-ID, Client Secret, Verbindung testen"),
            Group = "Befehle", Run = () => Jobs.OpenAsync("printix") };
        yield return new PaletteItem { Glyph = Icons.For("Duo"), Title = Lang.T("Cisco-Duo-Einstellungen …"),
            Sub = Lang.T("Befehl · Admin API: API-Hostname, Integrationsschlüssel, geheimer Schlüssel, Verbindung testen"),
            Group = "Befehle", Run = () => Jobs.OpenAsync("duo") };
        // Adds one settings entry per firewall vendor, opening that vendor's key.
        foreach (var v in FirewallVendors.All)
        {
            var k = v.Key;
            yield return new PaletteItem { Glyph = "\uE83D", Title = Lang.F("Firewall-Einstellungen: {0}", v.Short),
                Sub = Lang.F("Befehl · {0}", v.Title),
                Group = "Befehle", Run = () => Jobs.OpenAsync(k) };
        }
    }

    // Einzelner Bereich: nicht bereit → Hinweis, läuft schon → nichts; das Ergebnis landet in der Statuszeile.
    public static async Task RunOneAsync(string key)
    {
        // Credentials are applied first so the reloaded readiness reflects them. An unknown key
        // returns silently.
        if (CredentialVault.IsUnlocked) await Vault.VaultService.ApplyToEngineAsync();
        var a = (await LoadAsync()).FirstOrDefault(x => x.Key == key);
        if (a == null) return;
        if (!a.Ready)
        {
            // A not-ready area shows an information box with Chip and Reason and does not start.
            System.Windows.MessageBox.Show(ScanStartup.Instance?.Shell?.Window ?? System.Windows.Application.Current.MainWindow,
                $"{a.Title}: {a.Chip}.\n\n{a.Reason}", "Scan-Center", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // An area that is already running is left alone without any message.
        if (IsRunning(key)) return;
        var r = await RunAsync(a);
        // The outcome goes to the status line as done, cancelled or error, followed by the message
        // when one exists.
        ScanStartup.Instance?.Shell?.SetStatus(a.Title + ": " + (r.Ok ? "fertig" : r.Cancelled ? "abgebrochen" : Lang.T("Fehler"))
            + (string.IsNullOrEmpty(r.Message) ? "" : " – " + r.Message));
    }
}
