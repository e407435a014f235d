/*
 * Runs the BMC and Hyper-V scan steps. Each takes its settings from the override entry if that
 * entry is a JSON object, otherwise from the area's first start entry, and deep-clones them so the
 * source stays unchanged. BMC adds credentials and hands off to the generic job runner. Hyper-V
 * starts the shared Windows scan and waits for the "scan" job.
 */
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Scan;

internal static partial class ScanCenter
{
    async static Task<Result> RunBmc(IDictionary<string, System.Text.Json.Nodes.JsonNode>? over, Area a)
    {
        if (over == null || !over.TryGetValue("bmc", out System.Text.Json.Nodes.JsonNode? sc) || sc is not System.Text.Json.Nodes.JsonObject) sc = a.Starts.FirstOrDefault();
        var sendung = sc?.DeepClone() as System.Text.Json.Nodes.JsonObject;
        if (sendung == null) return new Result("bmc", false, false, Lang.T("Nicht eingerichtet."));
        // Credentials from the override take priority. Only without them is the info call made and
        // a credential list built from its order and disabled entries.
        var creds = (over != null && over.TryGetValue("bmcCreds", out System.Text.Json.Nodes.JsonNode? c)) ? c : null;
        if (creds == null)
        {
            var info = await AppState.TryCall("bmcScanInfo");
            var list = new SshCredList(Lang.T("BMC-Zugänge"), "bmc", "Server-Hardware (BMC)", "BMC");
            list.Configure(J.Strings(info?["settings"], "credOrder"), J.Strings(info?["settings"], "credOff"));
            creds = await list.PrepareAsync();
        }
        // The credentials are cloned because a JSON node cannot belong to two parents.
        sendung["creds"] = creds.DeepClone();
        return await RunJobAsync("bmc", "bmcScan", sendung);
    }

    async static Task<Result> RunHyperV(IDictionary<string, System.Text.Json.Nodes.JsonNode>? over, Area a)
    {
        var sc = (over != null && over.TryGetValue("hyperv", out var o) && o is System.Text.Json.Nodes.JsonObject ? (System.Text.Json.Nodes.JsonObject)o
               : a.Starts.FirstOrDefault())?.DeepClone() as System.Text.Json.Nodes.JsonObject;
        // With no entries under names, there is nothing to scan.
        if (sc == null || J.A(sc, "names").Count == 0)
            return new Result("hyperv", false, false, Lang.T("Keine Hyper-V-Hosts eingetragen."));
        var scan = ScanStartup.Instance;
        if (scan == null) return new Result("hyperv", false, false, Lang.T("Nicht bereit."));
        // If a scan is already running, no second one is started. That scan's result is awaited
        // and reported instead.
        if (Jobs.IsRunning("scan"))
        {
            var alt = await WaitJobAsync("scan", Jobs.Get("scan").Started);
            return new Result("hyperv", alt.Ok, alt.Cancelled, Lang.F("Im laufenden Windows-Scan: {0}", alt.Message));
        }
        // The time is taken before StartScan and passed to the wait, just as the running job's
        // start time is passed in the branch above.
        var cutoff = System.DateTime.Now;
        var ok = await scan.StartScan(sc);
        if (!ok) return new Result("hyperv", false, false, Lang.T("Start fehlgeschlagen (Details im Protokoll)."));
        var r = await WaitJobAsync("scan", cutoff);
        return new Result("hyperv", r.Ok, r.Cancelled, $"Hyper-V-Hosts ({J.A(sc, "names").Count}): {r.Message}");
    }
}
