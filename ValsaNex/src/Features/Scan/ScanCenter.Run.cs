using System.Globalization;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Entra;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Scan;

internal static partial class ScanCenter
{
    /// <summary>Was die Bereichs-Bausteine aus dem geladenen Stand lesen: Verlauf je Bereich und Zählung je Art.</summary>
    private struct AreaState { public JsonNode? hist, sc; }

    public static event Action? Changed;
    public static void NotifyChanged() => Changed?.Invoke();

    public static bool RunAllActive { get; private set; }
    public static bool? RunAllOk { get; private set; }
    public static DateTime RunAllStarted { get; private set; }
    private static volatile bool _cancelAll;
    /// <summary>AD wird nicht als Job geführt; das Lesen läuft direkt über den Scan-Einstieg.</summary>
    public static bool AdRunning { get; private set; }

    public static Task<List<Area>> LoadAsync() => GatherAreas();

    /// <summary>Job-Art eines Bereichs: Hyper-V läuft als Windows-Scan der Hosts.</summary>
    public static string JobKind(string key) => key == "hyperv" ? "scan" : key;

    public static bool IsRunning(string key) => key == "ad" ? AdRunning : Jobs.IsRunning(JobKind(key));

    public static string Title(string key) => key switch
    {
        "ad" => "Active Directory",
        "scan" => "Windows-Server",
        "linux" => "Linux-Server",
        "net" => "Switches",
        "vm" => "VMware vSphere",
        "proxmox" => "Proxmox VE",
        "hyperv" => "Hyper-V",
        "unifi" => "UniFi",
        "scc" => "Cisco Security Cloud Control",
        "sophos" => "Sophos Firewall",
        "pfsense" => "pfSense",
        "veeamrest" => "Veeam Backup & Replication",
        "bmc" => Lang.T("Server-Hardware (iLO/iDRAC/IMC)"),
        "storage" => "Storage (Synology, HPE Alletra)",
        "entra" => "Entra ID",
        "duo" => "Cisco Duo",
        "printix" => "Printix",
        _ => key,
    };

    /// <summary>Zeitangabe aus der Engine (ISO oder „dd.MM.yyyy HH:mm“): heute nur mit Uhrzeit; Unlesbares bleibt, wie es ist.</summary>
    public static string When(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        if (!DateTime.TryParseExact(s, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            && !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d)) return s;
        return d.Date == DateTime.Today ? Lang.F("heute {0}", d.ToString("HH:mm")) : d.ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>Dauer kurz: „45 s“, „3:05 min“, „1 h 02 min“.</summary>
    public static string Dur(TimeSpan t) =>
        t.TotalMinutes < 1 ? $"{(int)t.TotalSeconds} s"
        : t.TotalHours < 1 ? $"{(int)t.TotalMinutes}:{t.Seconds:00} min"
        : $"{(int)t.TotalHours} h {t.Minutes:00} min";

    /// <summary>Adresse vergleichbar machen: ohne Leerraum und Schrägstrich am Ende, klein, mit https:// wenn ohne Schema.</summary>
    public static string Norm(string url)
    {
        var n = (url ?? "").Trim().TrimEnd('/').ToLowerInvariant();
        return n.Length > 0 && !n.Contains("://") ? "https://" + n : n;
    }

    /// <summary>Letzter Lauf eines Bereichs aus dem gespeicherten Verlauf.</summary>
    internal static void ApplyHistory(string key, Area a, JsonNode? hist)
    {
        var st = new AreaState { hist = hist };
        ApplyHist(a, key, ref st);
    }

    /// <summary>Bestand einer Art im geladenen Scan als Text.</summary>
    internal static string InventoryText(string kind, string what, JsonNode? sc)
    {
        var st = new AreaState { sc = sc };
        return CountText(kind, what, ref st);
    }

    /// <summary>Auf der Seite „Systeme“ markierte Windows-Server (unbekannte Namen zählen als Windows).</summary>
    public static List<string> MarkedWindows() =>
        Systems.SystemsPage.SelectedNames.Where(n => !AppState.Systems.TryGetValue(n, out var k) || k == "Windows").ToList();

    /// <summary>Fragt mit der Bereichsauswahl nach und startet dann „Alles neu scannen“.</summary>
    public static async Task ConfirmAndRunAllAsync(System.Windows.Window? owner)
    {
        if (RunAllActive) return;
        var w = new ScanAllWindow(await LoadAsync()) { Owner = owner };
        if (w.ShowDialog() == true && w.Selected.Count > 0) await RunAllAsync(w.Selected);
    }

    /// <summary>Alle eingerichteten Firewalls (Cisco, Sophos, pfSense) nacheinander.</summary>
    public static Task RunFirewallsAsync() => RunGroupAsync(VendorGroups.Firewalls);

    /// <summary>Die bereiten Bereiche einer Anbietergruppe nebeneinander; das Ergebnis landet in der Statuszeile.</summary>
    public static async Task RunGroupAsync(VendorGroup g)
    {
        if (CredentialVault.IsUnlocked) await VaultService.ApplyToEngineAsync();
        var areas = (await LoadAsync()).Where(a => g.Has(a.Key) && a.Ready && !IsRunning(a.Key)).ToList();
        var shell = ScanStartup.Instance?.Shell;
        if (areas.Count == 0) { shell?.SetStatus(Lang.F("{0}: nichts eingerichtet, das bereit ist.", g.Title)); return; }
        var rs = await Task.WhenAll(areas.Select(a => RunAsync(a)));
        shell?.SetStatus(g.Title + ": " + string.Join("; ", rs.Select(r => Title(r.Key) + " " + (r.Ok ? "fertig" : r.Cancelled ? "abgebrochen" : Lang.T("Fehler")))));
    }

    /// <summary>Ein Bereich mit seinen Start-Einträgen (oder den mitgegebenen Angaben); das Ergebnis des Laufs.</summary>
    public static async Task<Result> RunAsync(Area a, IDictionary<string, JsonNode>? over = null)
    {
        try
        {
            switch (a.Key)
            {
                case "ad": return await RunAdAsync();
                case "scan": return await RunWindowsAsync();
                case "hyperv": return await RunHyperV(over, a);
                case "bmc": return await RunBmc(over, a);
                case "net": return await RunNetAsync(over, a);
                case "entra": return await RunEntraAsync(a);
            }
            // Each kind runs one job at a time, so several consoles/servers go one after another.
            var starts = over != null && over.TryGetValue(a.Key, out var o) && o is JsonObject oo ? [oo] : a.Starts;
            if (starts.Count == 0) return new Result(a.Key, false, false, Lang.T("Nicht eingerichtet."));
            var msgs = new List<string>();
            Result last = new(a.Key, true, false, "");
            foreach (var s in starts)
            {
                if (_cancelAll) return new Result(a.Key, false, true, string.Join("; ", msgs));
                var cmd = a.Key == "unifi" && J.B(s, "cloud") ? "unifiCloudScan" : (a.Key == "veeamrest" ? "veeamRest" : a.Key) + "Scan";
                last = await RunJobAsync(a.Key, cmd, (JsonObject)s.DeepClone());
                if (last.Message.Length > 0) msgs.Add(last.Message);
                if (!last.Ok) break;
            }
            return last with { Message = string.Join("; ", msgs) };
        }
        catch (Exception ex)
        {
            Log.Write($"Scan-Center {a.Key}: {ex.Message}");
            return new Result(a.Key, false, false, ex.Message);
        }
        finally { NotifyChanged(); }
    }

    static async Task<Result> RunAdAsync()
    {
        var st = ScanStartup.Instance;
        if (st == null) return new Result("ad", false, false, Lang.T("Nicht bereit."));
        AdRunning = true;
        NotifyChanged();
        try
        {
            // A new summary shows the read worked. Without a login the stored AD access logs in and then reads the AD itself.
            var gen = AppState.Generation;
            if (st.LoggedIn) await st.LoadAdAsync();
            else if (!await st.LoginFromVaultAsync()) return new Result("ad", false, false, AdMessage = Lang.T("Anmeldung fehlgeschlagen."));
            bool ok = AppState.Generation != gen;
            AdMessage = ok ? Lang.F("{0} Systeme", J.I(AppState.Summary, "servers")) : Lang.T("AD nicht gelesen (Details im Protokoll).");
            return new Result("ad", ok, false, AdMessage);
        }
        finally { AdRunning = false; NotifyChanged(); }
    }

    static async Task<Result> RunWindowsAsync()
    {
        var st = ScanStartup.Instance;
        if (st == null) return new Result("scan", false, false, Lang.T("Nicht bereit."));
        if (Jobs.IsRunning("scan")) return await WaitJobAsync("scan", Jobs.Get("scan")!.Started);
        // A stored AD access logs in first; without one only servers with their own login are scanned.
        if (!st.LoggedIn && CredentialVault.IsUnlocked && CredentialVault.Get("ad") is { Password.Length: > 0 }) await st.LoginFromVaultAsync();
        var args = WinMode switch
        {
            "marked" => new JsonObject { ["names"] = new JsonArray(MarkedWindows().Select(n => (JsonNode)n).ToArray()) },
            "all" => new JsonObject { ["all"] = true, ["onlyActive"] = false },
            _ => new JsonObject { ["all"] = true, ["onlyActive"] = true },
        };
        args["parallel"] = J.I(AppState.Hello, "parallel", 8);
        var cutoff = DateTime.Now;
        if (!await st.StartScan(args, false)) return new Result("scan", false, false, Lang.T("Start fehlgeschlagen (Details im Protokoll)."));
        return await WaitJobAsync("scan", cutoff);
    }

    static async Task<Result> RunNetAsync(IDictionary<string, JsonNode>? over, Area a)
    {
        var sc = (over != null && over.TryGetValue("net", out var o) && o is JsonObject ? o : a.Starts.FirstOrDefault())?.DeepClone() as JsonObject;
        if (sc == null) return new Result("net", false, false, Lang.T("Nicht eingerichtet."));
        var creds = over != null && over.TryGetValue("netCreds", out var c) ? c : null;
        if (creds == null)
        {
            var s = (await AppState.TryCall("netScanInfo"))?["settings"];
            var list = new SshCredList("SSH-Zugänge (werden je Switch der Reihe nach versucht)");
            list.Configure(J.Strings(s, "credOrder"), J.Strings(s, "credOff"));
            creds = await list.PrepareAsync();
        }
        sc["creds"] = creds?.DeepClone();
        return await RunJobAsync("net", "netScan", sc);
    }

    /// <summary>Entra ID: meldet an wie das Scan-Fenster (ausser im Testmodus) und übergibt der Engine das Token;
    /// Anmeldestand und Device Code stehen in der Statuszeile.</summary>
    static async Task<Result> RunEntraAsync(Area a)
    {
        if (a.Starts.FirstOrDefault()?.DeepClone() is not JsonObject args) return new Result("entra", false, false, Lang.T("Nicht eingerichtet."));
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_ENTRA_TEST")))
        {
            var shell = ScanStartup.Instance?.Shell;
            var app = await AppState.TryCall("entraAppGet");
            bool own = J.B(app, "exists"), exo = own && J.B(app, "exchange");
            string tenant = own ? J.S(app, "tenantId") : J.S(args, "tenant"), appId = own ? J.S(app, "appId") : null;
            var h = shell?.Window is { } w ? new System.Windows.Interop.WindowInteropHelper(w).Handle : IntPtr.Zero;
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            shell?.SetStatus(Lang.T("Anmeldung bei Microsoft (Fenster bzw. Device Code) …"));
            var r = await EntraAuth.SignInAsync(h, tenant, appId, own ? EntraAuth.DefaultScope : EntraAuth.ScopeUris(false), false,
                dc => { shell?.SetStatus(Lang.F("Device Code: auf {0} den Code {1} eingeben (gültig bis {2:HH:mm}).", dc.Url, dc.UserCode, dc.ExpiresOn.ToLocalTime())); return Task.CompletedTask; },
                s => shell?.SetStatus(s), cts.Token);
            args["token"] = r.Token; args["account"] = r.Account; args["tenantId"] = r.TenantId;
            // Exchange Online needs its own token; the account signed in above gets it silently.
            if (exo)
                try { args["exoToken"] = (await EntraAuth.SignInAsync(h, tenant, appId, EntraAppSetup.ExoTokenScopes, false, null, null, cts.Token)).Token; }
                catch (Exception ex) { Log.Write("Entra-ID-Scan, Exchange-Token: " + ex.Message); }
            shell?.SetStatus(Lang.F("Angemeldet als {0}{1}{2} – Scan läuft …", r.Account, own ? Lang.T(" über die eigene App") : "", r.ViaDeviceCode ? " (Device Code)" : ""));
        }
        return await RunJobAsync("entra", "entraScan", args);
    }

    /// <summary>Startet einen Engine-Job und wartet auf sein Ende.</summary>
    static async Task<Result> RunJobAsync(string kind, string cmd, JsonObject args)
    {
        // Taken before the call so only a run started here is matched, not an earlier one.
        var cutoff = DateTime.Now;
        try { await AppState.Engine.Call(cmd, args); }
        catch (Exception ex) { return new Result(kind, false, false, ex.Message); }
        await Jobs.RefreshAsync();
        return await WaitJobAsync(kind, cutoff);
    }

    internal static Task<Result> TestRunJobAsync(string kind, string cmd, JsonObject args) => RunJobAsync(kind, cmd, args);

    /// <summary>Wartet, bis der Job dieser Art, der nach <paramref name="since"/> begann, fertig ist.</summary>
    static async Task<Result> WaitJobAsync(string kind, DateTime since)
    {
        NotifyChanged();
        // Engine start times may carry whole seconds only.
        since = since.AddTicks(-(since.Ticks % TimeSpan.TicksPerSecond));
        for (int i = 0; ; i++)
        {
            var j = Jobs.Get(kind);
            if (j != null && j.Started >= since && !j.Active)
                return new Result(kind, j.Ok, j.Cancelled, j.Message);
            // A job that never shows up (the engine refused it silently) ends the wait after 30 s.
            if ((j == null || j.Started < since) && i > 60)
                return new Result(kind, false, false, Lang.T("Der Scan ist nicht angelaufen."));
            await Task.Delay(500);
        }
    }
}
