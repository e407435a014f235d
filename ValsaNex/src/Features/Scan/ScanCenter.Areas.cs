/*
 * Builds the list of scan areas from a series of backend queries. Each area gets a status chip and
 * kind, an action, a reason, "Uses" lines and "Starts" parameter objects. The queries are awaited
 * one after another, and their nodes are then read by one long method that fills the areas in a
 * fixed order. Every area follows the same precedence: ready first, then locked vault, then
 * unconfirmed certificate, then missing access, then not set up. Two static values,
 * ScanCenter.WinMode and ScanCenter.NtfsDepth, may be overwritten from the scan-center response.
 * The "ad" area must come first, because the Windows scan and Hyper-V areas copy their state from
 * areas[0].
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ValsaNex.Core;
using ValsaNex.Features.Linux;
using ValsaNex.Features.Storage;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Scan;

internal static partial class ScanCenter
{
    /// <summary>
    /// Returns 17 areas in a fixed order: ad, scan, linux, net, vm, proxmox, hyperv, unifi, scc,
    /// sophos, pfsense, veeamrest, bmc, storage, entra, duo, printix. Every area is added whatever
    /// its state, so callers always get all of them. Each block sets its fields, then calls
    /// InventoryText and ApplyHistory, then appends the area. The vault state (Exists, IsUnlocked)
    /// is read again in every block rather than captured once. A vault unlocked partway through a
    /// run can therefore show different states in different areas.
    /// </summary>
    internal static async Task<List<ScanCenter.Area>> GatherAreas()
    {
        // The TryCall results are awaited in sequence, not in parallel, and each may be null. The
        // code below reaches into them only through ?. or by passing the nullable node on, so no
        // node is dereferenced directly here.
        JsonNode? sc = await AppState.TryCall("scanCenterInfo");
        JsonNode? nets = await AppState.TryCall("netScanInfo");
        JsonNode? vms = await AppState.TryCall("vmScanInfo");
        JsonNode? uis = await AppState.TryCall("unifiScanInfo");
        JsonNode? sccs = await AppState.TryCall("sccScanInfo");
        JsonNode? sus = await AppState.TryCall("sophosScanInfo");
        JsonNode? pfs = await AppState.TryCall("pfsenseScanInfo");
        JsonNode? vrs = await AppState.TryCall("veeamRestScanInfo");
        JsonNode? pxs = await AppState.TryCall("proxmoxScanInfo");
        JsonNode? hvms = await AppState.TryCall("hypervScanInfo");
        // Unlike the other calls, this result describes the registered app. Only its exists,
        // tenantName, tenantId and displayName values are read, and only in the "entra" block.
        JsonNode? entras = await AppState.TryCall("entraAppGet");
        JsonNode? lxs = await AppState.TryCall("linuxScanInfo");
        JsonNode? duos = await AppState.TryCall("duoScanInfo");
        JsonNode? prs = await AppState.TryCall("printixScanInfo");
        JsonNode? bmcs = await AppState.TryCall("bmcScanInfo");
        JsonNode? sts = await AppState.TryCall("storageScanInfo");
        // Only the "servers" array of this inventory list is used, to find manually added Windows
        // servers for the "scan" area.
        JsonNode? badges = await AppState.TryCall("inventoryList");
        // wm is only applied when non-empty, so an empty backend value never wipes the current
        // WinMode.
        string wm = J.S(sc, "winMode");
        // A locally chosen "marked" mode is kept against the backend value. Example: local
        // "marked" with backend "all" stays "marked". Local "active" with backend "all" becomes
        // "all".
        if (ScanCenter.WinMode != "marked" && wm.Length > 0)
        {
            ScanCenter.WinMode = wm;
        }
        // NtfsDepth is only overwritten when sc actually has an ntfsDepth node. An absent node
        // keeps the previous static value instead of resetting it.
        if (sc?["ntfsDepth"] != null)
        {
            ScanCenter.NtfsDepth = J.I(sc, "ntfsDepth", 0);
        }
        // Either source is enough to count as logged in. ScanStartup.Instance may be null, and the
        // "== true" comparison turns that null into false.
        bool loggedIn = J.B(sc, "loggedIn") || ScanStartup.Instance?.LoggedIn == true;
        // hist is handed to every ApplyHistory call. The "entra" block also uses it directly: any
        // stored "entra" entry makes that area ready.
        JsonNode? hist = sc?["history"];

        var areas = new List<Area>();

        var ad = new Area
        {
            Key = "ad",
            Title = Title("ad"),
            Glyph = Icons.For("AD"),
            WizardStep = "ad"
        };
        // The vault is only queried when unlocked. A locked vault yields null here, and the chain
        // below falls through to the locked branch.
        VaultEntry? adVault = CredentialVault.IsUnlocked ? CredentialVault.Get("ad") : null;
        // Precedence for AD access: a live login wins over a stored vault login. That beats a
        // locked vault, which beats plain "not logged in". A vault entry with an empty password
        // does not count as stored access.
        if (loggedIn)
        {
            ad.Configured = ad.Ready = true;
            ad.Chip = "angemeldet";
            ad.ChipKind = "ok";
            // The account and domain in this line come from sc, not from the vault, because this
            // branch is for an active session.
            ad.Uses.Add(Lang.F("Konto {0} · Domäne {1} (LDAP/Kerberos, nur lesend)",
                J.S(sc, "user"), J.S(sc, "domain")));
        }
        else if (adVault is not null && !string.IsNullOrEmpty(adVault.Password))
        {
            // Vault access counts as fully ready: Configured and Ready are both set, just as for a
            // live login.
            ad.Configured = ad.Ready = true;
            ad.Chip = Lang.T("Anmeldung aus dem Tresor");
            ad.ChipKind = "ok";
            ad.Uses.Add(Lang.F("Gespeicherter AD-Zugang {0} @ {1} – meldet sich vor dem Lesen an",
                adVault.User, adVault.Target));
        }
        else if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
        {
            // A locked vault marks the area configured but not ready. The "unlock" action lets the
            // user make it usable without entering anything new.
            ad.Configured = true;
            ad.Chip = Lang.T("Tresor gesperrt");
            ad.ChipKind = "locked";
            ad.Action = "unlock";
            ad.Reason = Lang.T("Tresor entsperren (gespeicherter AD-Zugang) oder anmelden.");
        }
        else
        {
            // Only this branch leaves Configured false, so the AD area counts as set up whenever a
            // login or a vault (locked or not) exists.
            ad.Chip = Lang.T("nicht angemeldet");
            ad.ChipKind = "warn";
            ad.Action = "login";
            ad.Reason = Lang.T("Zum Lesen des AD bzw. zum Scannen der Server zuerst anmelden.");
        }
        // With hasAD the text shows the server account count. The " · gelesen" suffix is added
        // only when When returns a non-empty string for adRead. Without hasAD a fixed "not read
        // yet" text is used.
        ad.Inventory = J.B(sc, "hasAD")
            ? Lang.F("{0} Server-Computerkonten im AD{1}", J.I(sc, "adServers"),
                When(J.S(sc, "adRead")).Length > 0 ? Lang.F(" · gelesen {0}", When(J.S(sc, "adRead"))) : "")
            : Lang.T("AD noch nicht gelesen.");
        // ApplyHistory runs after chip, action and reason are final, and before the area is
        // appended. The same order repeats for every area below.
        ApplyHistory("ad", ad, hist);
        areas.Add(ad);

        // areas[0] is the AD area appended just above. The "scan" and "hyperv" areas read its
        // state, so the AD block must stay first and complete before them.
        Area adArea = areas[0];
        // The Windows scan area inherits the AD state. When AD is ready it shows "bereit" with the
        // "scan" action. Otherwise it reuses the AD chip, kind, action and reason, so the user is
        // sent to the same login or unlock step.
        var scan = new Area
        {
            Key = "scan",
            Title = Title("scan"),
            Glyph = Icons.For("Windows"),
            WizardStep = "winrm",
            Configured = adArea.Configured,
            Ready = adArea.Ready,
            Chip = adArea.Ready ? "bereit" : adArea.Chip,
            ChipKind = adArea.Ready ? "ok" : adArea.ChipKind,
            Action = adArea.Ready ? "scan" : adArea.Action,
            Reason = adArea.Ready ? "" : adArea.Reason
        };
        // activeDays only feeds the selection text for the default "active" mode. It falls back to
        // 90 when AppState.Hello has no value.
        int activeDays = J.I(AppState.Hello, "activeDays", 90);
        // winExtra keeps only the inventory servers whose kind is exactly "Windows". The
        // comparison is case-sensitive.
        List<JsonNode> winExtra = J.A(badges, "servers")
            .Where(s => J.S(s, "kind") == "Windows")
            .ToList();
        // credWin counts the manually added Windows servers that name a vault entry of their own
        // in credKey.
        int credWin = winExtra.Count(s => J.S(s, "credKey").Length > 0);
        if (winExtra.Count > 0)
        {
            // The second placeholder is empty when no server has its own credentials. The HTTPS
            // note appears if any manually added Windows server has ssl set.
            scan.Uses.Add(Lang.F("Zusätzlich {0} manuell hinzugef\u00FCgte(r) Windows-Server{1}",
                winExtra.Count,
                credWin <= 0 ? "" : Lang.F(", davon {0} mit eigener Anmeldung aus dem Tresor (WinRM{1})",
                    credWin, winExtra.Any(s => J.B(s, "ssl")) ? Lang.T(" auch über HTTPS 5986") : "")));
        }
        // Fallback when AD access is not ready but some servers have their own credentials. If the
        // vault is unlocked and at least one credKey resolves, the area becomes ready with a
        // warning, and only those servers are covered. If the vault is locked, it shows the locked
        // state. If the vault is unlocked but no credKey resolves, the AD-derived not-ready state
        // stays.
        if (!scan.Ready && credWin > 0)
        {
            if (CredentialVault.IsUnlocked && winExtra.Any(s =>
                    J.S(s, "credKey").Length > 0 && CredentialVault.Get(J.S(s, "credKey")) is not null))
            {
                // Example: not logged in, two added servers with credKey, vault unlocked, one key
                // found. The area is ready, the chip kind is "warn" and the action is "scan".
                scan.Configured = scan.Ready = true;
                scan.Chip = Lang.T("nur eigene Anmeldungen");
                scan.ChipKind = "warn";
                scan.Action = "scan";
                scan.Reason = Lang.T("Nicht angemeldet – gescannt werden nur die Server mit eigener Anmeldung aus dem Tresor.");
            }
            else if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
            {
                scan.Configured = true;
                scan.Chip = Lang.T("Tresor gesperrt");
                scan.ChipKind = "locked";
                scan.Action = "unlock";
                scan.Reason = Lang.T("Die eigenen Anmeldungen der hinzugef\u00FCgten Server liegen im Tresor.");
            }
        }
        // These two lines are added whether or not the area is ready, so they describe the method
        // even when a scan cannot start yet.
        scan.Uses.Add(Lang.T("Per WinRM (Kerberos) mit dem AD-Konto – nur lesend"));
        // NtfsDepth 0 means only the share root is checked. Any other value is shown as the depth,
        // e.g. 2 gives "NTFS bis Ebene 2".
        scan.Uses.Add(ScanCenter.NtfsDepth != 0
            ? Lang.F("Berechtigungen: lokale Gruppen, NTFS bis Ebene {0} unter den Freigaben (nur Abweichungen)", ScanCenter.NtfsDepth)
            : Lang.T("Berechtigungen: lokale Gruppen, NTFS nur Freigabe-Wurzel"));
        // Any WinMode other than "all" or "marked", including an empty one, falls to the
        // active-servers text with the activeDays threshold.
        scan.Uses.Add(ScanCenter.WinMode switch
        {
            "all" => Lang.T("Auswahl: alle Windows-Server"),
            "marked" => Lang.F("Auswahl: auf „Systeme“ markierte Server ({0})", ScanCenter.MarkedWindows().Count),
            _ => Lang.F("Auswahl: nur aktive Server (AD-Anmeldung ≤ {0} Tage)", activeDays)
        });
        // InventoryText is given a category key and a label, with sc as data, for the inventory
        // line of this area.
        scan.Inventory = InventoryText("windows", "Windows-Server", sc);
        ApplyHistory("scan", scan, hist);
        areas.Add(scan);

        var linux = new Area
        {
            Key = "linux",
            Title = Title("linux"),
            Glyph = "\uE7F4",
            WizardStep = "linux"
        };
        // The linux settings node may be null when lxs is null. The J calls below receive it as it
        // is.
        JsonNode? lset = lxs?["settings"];
        var lservers = J.A(lset, "targets").ToList();
        // testM lets the area count as ready with no key at all. The chip then shows
        // "(Testdaten)".
        bool testM = J.B(lxs, "testMode");
        string keyLbl = J.S(lset, "keyKey"), user = J.S(lset, "defaultUser");
        // Key lookup, only with an unlocked vault, in this order. First the entry named by keyKey,
        // or "linuxkey" when keyKey is empty. Then the first per-target key that resolves. Then
        // the first item of LinuxKeys.All. A locked vault gives null regardless of configuration.
        VaultEntry? key = CredentialVault.IsUnlocked
            ? CredentialVault.Get(keyLbl.Length > 0 ? keyLbl : "linuxkey")
                ?? (lservers.Select(t => J.S(t, "key")).Where(k => k.Length > 0)
                        .Select(k => CredentialVault.Get(k)).FirstOrDefault(e => e != null)
                    ?? LinuxKeys.All.FirstOrDefault())
            : null;
        // localSsh is true when J.Strings yields anything for "keys" in lxs. It can make the area
        // ready even without a vault key.
        bool localSsh = J.Strings(lxs, "keys").Any();
        if (lservers.Count > 0)
        {
            // Up to six hosts are listed, followed by " …" when there are more, with the full
            // count in parentheses. Example: 8 targets give six host names, " …", and "(8)". An
            // empty defaultUser is shown as "je Server".
            linux.Uses.Add(Lang.F("Server: {0}{1} ({2}) · Anmeldename {3}",
                string.Join(", ", lservers.Take(6).Select(t => J.S(t, "host"))),
                lservers.Count > 6 ? " …" : "", lservers.Count,
                user.Length > 0 ? user : Lang.T("je Server")));
        }
        if (key is not null)
        {
            linux.Uses.Add(Lang.F("Schlüssel im Tresor ✓ {0}", LinuxKeys.Describe(key)));
        }
        if (J.B(lset, "useSudo"))
        {
            linux.Uses.Add(Lang.T("Leserechte über sudo (nur feste, lesende Befehle)"));
        }
        // Precedence: no targets means not set up. Test mode, a vault key or local SSH keys mean
        // ready. Then a locked vault, then a missing key. A locked vault is only reported when
        // none of the ready conditions hold.
        if (lservers.Count == 0)
        {
            linux.Chip = Lang.T("nicht eingerichtet");
            linux.ChipKind = "off";
            linux.Action = "setup";
            linux.Reason = Lang.T("Linux-Zugang einrichten (Schlüssel erzeugen, Befehl für PuTTY) und Server eintragen.");
        }
        else if (testM || key is not null || localSsh)
        {
            linux.Configured = linux.Ready = true;
            linux.Chip = testM ? Lang.T("bereit (Testdaten)") : "bereit";
            linux.ChipKind = "ok";
            // A single empty JsonObject is added. Unlike the other areas, no targets or settings
            // are copied into the start parameters here.
            linux.Starts.Add(new JsonObject());
        }
        else if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
        {
            linux.Configured = true;
            linux.Chip = Lang.T("Tresor gesperrt");
            linux.ChipKind = "locked";
            linux.Action = "unlock";
            linux.Reason = Lang.T("Der Scan-Schlüssel liegt im Tresor.");
        }
        else
        {
            linux.Configured = true;
            linux.Chip = Lang.T("Schlüssel fehlt");
            linux.ChipKind = "warn";
            linux.Action = "settings";
            linux.Reason = Lang.T("Kein Scan-Schlüssel im Tresor – „Zugang einrichten …“ erzeugt einen und zeigt die Befehle für den Server.");
        }
        // The Linux inventory and history calls run for every state, including not set up.
        linux.Inventory = InventoryText("linux", "Linux-Server", sc);
        ApplyHistory("linux", linux, hist);
        areas.Add(linux);

        var lan = new Area
        {
            Key = "net",
            Title = Title("net"),
            Glyph = Icons.For("Switch"),
            WizardStep = "switch"
        };
        JsonNode? nset = nets?["settings"];
        // ranges and seeds are the explicit targets. Together with gateways they decide whether
        // anything can be scanned.
        var ranges = J.Strings(nset, "ranges").ToList();
        var seeds = J.Strings(nset, "seeds").ToList();
        // useGateways defaults to true, so the server gateways count as targets unless the setting
        // turns them off.
        bool useG = J.B(nset, "useGateways", true);
        // canScan needs explicit ranges or seeds, or gateways when useG is on and the gateway list
        // from nets is not empty. Example: no ranges, no seeds, useG true, 3 gateways gives true.
        bool canScan = ranges.Count > 0 || seeds.Count > 0
            || (useG && J.A(nets, "gateways").Count > 0);
        var credList = new SshCredList("SSH-Zugänge (werden je Switch der Reihe nach versucht)");
        // Configure gets both the order list and the disabled list. activeCfg is read afterwards,
        // so it reflects both settings.
        credList.Configure(J.Strings(nset, "credOrder"), J.Strings(nset, "credOff"));
        IReadOnlyList<SshCredList.Row> activeCfg = credList.Active;
        // discovery defaults to true. It lets the area be ready without any SSH access, as a
        // find-only run.
        bool discovery = J.B(nset, "discovery", true);

        if (canScan)
        {
            // The first six of ranges followed by seeds are shown. The gateway suffix gets a " + "
            // only when explicit targets exist. Example: 2 ranges, 0 seeds, 3 gateways give "r1,
            // r2 + Gateways der Server (3)".
            lan.Uses.Add(Lang.F("Ziele: {0}{1}{2}",
                string.Join(", ", ranges.Concat(seeds).Take(6)),
                ranges.Count + seeds.Count > 6 ? " …" : "",
                useG && J.A(nets, "gateways").Count > 0 ? Lang.F("{0}Gateways der Server ({1})",
                    ranges.Count + seeds.Count > 0 ? " + " : "", J.A(nets, "gateways").Count) : ""));
            // The maxAttempts default of 5 here matches the default used in the start object
            // below, so the text and the run agree.
            lan.Uses.Add(Lang.F("{0} · max. {1} Anmeldeversuche je Switch",
                (J.B(nset, "followLldp", true) ? "LLDP-Nachbarn folgen" : Lang.T("ohne LLDP-Folgen")) + (discovery ? " · Discovery" : ""),
                J.I(nset, "maxAttempts", 5)));
        }
        if (activeCfg.Count > 0)
        {
            lan.Uses.Add("SSH: " + credList.Summary);
        }
        // Not set up only when there are no targets, no active access and no credOrder entries at
        // all. If credOrder lists entries that are all switched off, the next branch ("Ziele
        // fehlen") applies instead when targets are missing.
        if (!canScan && activeCfg.Count == 0 && J.Strings(nset, "credOrder").Count() == 0)
        {
            lan.Chip = Lang.T("nicht eingerichtet");
            lan.ChipKind = "off";
            lan.Action = "setup";
            lan.Reason = Lang.T("Bereiche/Switch-Adressen und SSH-Zugänge im Assistenten oder unter „Einstellungen …“ eintragen.");
        }
        else if (!canScan)
        {
            lan.Configured = true;
            lan.Chip = Lang.T("Ziele fehlen");
            lan.ChipKind = "warn";
            lan.Action = "settings";
            lan.Reason = Lang.T("Keine IP-Bereiche oder Switch-Adressen gespeichert.");
        }
        else if (activeCfg.Count > 0)
        {
            lan.Configured = lan.Ready = true;
            lan.Chip = "bereit";
            lan.ChipKind = "ok";
        }
        else if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
        {
            lan.Configured = true;
            lan.Chip = Lang.T("Tresor gesperrt");
            lan.ChipKind = "locked";
            lan.Action = "unlock";
            lan.Reason = Lang.T("Die SSH-Zugänge liegen im Tresor.");
        }
        else if (discovery)
        {
            lan.Configured = lan.Ready = true;
            lan.Chip = Lang.T("nur Discovery");
            lan.ChipKind = "warn";
            lan.Reason = Lang.T("Kein SSH-Zugang – Switches werden nur gefunden, nicht gelesen.");
        }
        else
        {
            lan.Configured = true;
            lan.Chip = Lang.T("Zugang fehlt");
            lan.ChipKind = "warn";
            lan.Action = "settings";
            lan.Reason = Lang.T("Kein SSH-Zugang gespeichert.");
        }
        // The poshSsh check is skipped when either test environment variable is set. It only
        // replaces the Reason: Ready stays true and the start object below is still added.
        if (lan.Ready && !J.B(nets, "poshSsh")
            && Environment.GetEnvironmentVariable("VALSANEX_NET_TEST") is null
            && Environment.GetEnvironmentVariable("VALSANEX_SCANBG_TEST") is null)
        {
            lan.Reason = Lang.T("Posh-SSH fehlt – nur Discovery (Installation unter „Einstellungen …“).");
        }
        if (lan.Ready)
        {
            // One start object carries the whole configuration. Defaults: useSubnets false,
            // followLldp true, maxSwitches 200, maxAttempts 5. credOff is passed as well, so
            // disabled access entries stay disabled during the run.
            lan.Starts.Add(new JsonObject
            {
                ["ranges"] = new JsonArray(ranges.Select(x => (JsonNode)x).ToArray()),
                ["seeds"] = new JsonArray(seeds.Select(x => (JsonNode)x).ToArray()),
                ["useGateways"] = useG,
                ["useSubnets"] = J.B(nset, "useSubnets", false),
                ["followLldp"] = J.B(nset, "followLldp", true),
                ["discovery"] = discovery,
                ["credOff"] = new JsonArray(J.Strings(nset, "credOff").Select(x => (JsonNode)x).ToArray()),
                ["maxSwitches"] = J.I(nset, "maxSwitches", 200),
                ["maxAttempts"] = J.I(nset, "maxAttempts", 5)
            });
        }
        // The "net" area registers its inventory under the "switch" key. The history key is "net",
        // the same as the area key.
        lan.Inventory = InventoryText("switch", "Switches", sc);
        ApplyHistory("net", lan, hist);
        areas.Add(lan);

        var vm = new Area
        {
            Key = "vm",
            Title = Title("vm"),
            Glyph = Icons.For("VMware"),
            WizardStep = "vmware"
        };
        JsonNode? vset = vms?["settings"];
        // vservers is the list of vCenter/ESXi addresses from the vm settings. An empty list means
        // not set up.
        var vservers = J.Strings(vset, "servers").ToList();
        string user2 = J.S(vset, "user");
        // pwTresor requires a non-empty user. It is then true when the vms vaultUser matches that
        // user, or when an unlocked vault holds a "vm" entry for that user. Both comparisons
        // ignore case. Example: user "Admin" with vaultUser "admin" counts as a match.
        bool pwTresor = user2.Length > 0
            && (string.Equals(J.S(vms, "vaultUser"), user2, StringComparison.OrdinalIgnoreCase)
                || (CredentialVault.IsUnlocked
                    && CredentialVault.OfKind("vm").Any(e => string.Equals(e.User, user2, StringComparison.OrdinalIgnoreCase))));
        if (vservers.Count > 0)
        {
            // The " als user" part is only appended when a user is configured.
            vm.Uses.Add("vCenter/ESXi: " + string.Join(", ", vservers)
                + (user2.Length > 0 ? " als " + user2 : ""));
        }
        // Unter VALSANEX_SCANBG_TEST zählt die Einrichtung auch ohne PowerCLI.
        bool vmsTest = Environment.GetEnvironmentVariable("VALSANEX_SCANBG_TEST") is not null;
        // Precedence: no servers, then a stored password, then a locked vault, then a missing
        // password. The missing-password text names the user, or a generic "das Konto" when none
        // is set.
        if (vservers.Count == 0)
        {
            vm.Chip = Lang.T("nicht eingerichtet");
            vm.ChipKind = "off";
            vm.Action = "setup";
            vm.Reason = Lang.T("vCenter-/ESXi-Adresse und Konto im Assistenten eintragen.");
        }
        else if (pwTresor)
        {
            vm.Configured = vm.Ready = true;
            vm.Chip = "bereit";
            vm.ChipKind = "ok";
            // This Uses line is only added in the ready branch, after the server line.
            vm.Uses.Add(Lang.T("Kennwort aus dem Tresor"));
        }
        else if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
        {
            vm.Configured = true;
            vm.Chip = Lang.T("Tresor gesperrt");
            vm.ChipKind = "locked";
            vm.Action = "unlock";
            vm.Reason = Lang.T("Das VMware-Kennwort liegt im Tresor.");
        }
        else
        {
            vm.Configured = true;
            vm.Chip = Lang.T("Zugang fehlt");
            vm.ChipKind = "warn";
            vm.Action = "settings";
            vm.Reason = Lang.F("Kein gespeichertes Kennwort für {0} – unter „Einstellungen …“ eingeben (und im Tresor speichern).",
                user2.Length > 0 ? user2 : Lang.T("das Konto"));
        }
        // Runs after the precedence chain. A ready area without the powerCli flag is set back to
        // not ready, with a "settings" action, while Configured stays true. The test variable
        // skips this step.
        if (vm.Ready && !J.B(vms, "powerCli") && !vmsTest)
        {
            vm.Ready = false;
            vm.Chip = Lang.T("PowerCLI fehlt");
            vm.ChipKind = "warn";
            vm.Action = "settings";
            vm.Reason = Lang.T("VMware PowerCLI ist nicht installiert (Installation unter „Einstellungen …“).");
        }
        if (vm.Ready)
        {
            // The password is sent as an empty string. The start object carries the server list,
            // the user and ignoreCert, which defaults to true, but no secret.
            vm.Starts.Add(new JsonObject
            {
                ["servers"] = new JsonArray(vservers.Select(x => (JsonNode)x).ToArray()),
                ["user"] = user2,
                ["password"] = "",
                ["ignoreCert"] = J.B(vset, "ignoreCert", true)
            });
        }
        vm.Inventory = InventoryText("vmware", "vCenter/ESXi", sc);
        ApplyHistory("vm", vm, hist);
        areas.Add(vm);

        // Proxmox VE: API-Token aus dem Tresor.
        var pve = new Area
        {
            Key = "proxmox",
            Title = Title("proxmox"),
            Glyph = "\uE964",
            WizardStep = "proxmox"
        };
        // In test mode every server with a URL is accepted without a token or certificate check.
        bool pveTest = J.B(pxs, "testMode");
        // Stored URLs are normalised with Norm and compared case-insensitively, so the lookup key
        // below must pass through Norm as well.
        var pveKeys = new HashSet<string>(J.Strings(pxs, "vaultUrls").Select(Norm), StringComparer.OrdinalIgnoreCase);
        int pveNone = 0, pveCert = 0, pveSet = 0;
        // Each server is handled on its own. Servers without a URL are skipped and not counted.
        // Each counted server ends in exactly one of three outcomes: token missing, certificate
        // unconfirmed, or ready.
        foreach (JsonNode sv in J.A(pxs?["settings"], "servers"))
        {
            string url = J.S(sv, "url");
            if (url.Length == 0)
            {
                continue;
            }
            pveSet++;
            string vkey = VaultService.ProxmoxKey(url);
            // A token counts as present in any of three cases: test mode; the vaultUrls set
            // contains Norm of vkey with its first 8 characters removed; or an unlocked vault
            // returns an entry for vkey.
            if (!pveTest && !pveKeys.Contains(Norm(vkey.Substring(8))) && !(CredentialVault.IsUnlocked && CredentialVault.Get(vkey) is not null))
            {
                // Only the locked-vault case is counted here. A missing token in an unlocked vault
                // just adds a Uses line, and the area status then comes from pveSet.
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    pveNone++;
                }
                pve.Uses.Add(url + " – " + (CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt") : Lang.T("Token nicht im Tresor")));
                continue;
            }
            // A server that skips certificate validation must have a stored pin. Without one it is
            // listed but gets no start object until a connection test records the fingerprint.
            if (!pveTest && J.B(sv, "ignoreCert") && J.S(sv, "pin").Length == 0)
            {
                pveCert++;
                pve.Uses.Add(Lang.F("{0} – Zertifikat noch nicht bestätigt (Verbindung testen)", url));
                continue;
            }
            pve.Uses.Add(Lang.F("{0}{1} · Token {2} aus dem Tresor{3}{4}", url,
                J.S(sv, "cluster").Length > 0 ? " · Cluster " + J.S(sv, "cluster") : "",
                J.S(sv, "tokenId"),
                J.B(sv, "ignoreCert") ? Lang.T(" · Zertifikat per Fingerabdruck") : "",
                J.B(sv, "capture") ? " · Rohantworten (Testmodus)" : ""));
            // One start object per usable server. Servers that failed a check above were skipped
            // with continue and are not started.
            pve.Starts.Add(new JsonObject
            {
                ["url"] = url,
                ["tokenId"] = J.S(sv, "tokenId"),
                ["ignoreCert"] = J.B(sv, "ignoreCert"),
                ["capture"] = J.B(sv, "capture")
            });
        }
        // Any started server makes the whole area ready, even if others are blocked. Example: 3
        // servers, 1 with token and pin, 2 without token give "bereit". Otherwise the order is:
        // locked vault, certificate, missing token, not set up.
        if (pve.Starts.Count > 0)
        {
            pve.Configured = pve.Ready = true;
            pve.Chip = pveTest ? Lang.T("bereit (Testdaten)") : "bereit";
            pve.ChipKind = "ok";
            pve.Reason = Lang.T("Neu und noch ungetestet an einem echten Proxmox-System – Ergebnisse bitte gegenprüfen.");
        }
        else if (pveNone > 0)
        {
            pve.Configured = true;
            pve.Chip = Lang.T("Tresor gesperrt");
            pve.ChipKind = "locked";
            pve.Action = "unlock";
            pve.Reason = Lang.T("Token-ID und Geheimnis liegen im Tresor.");
        }
        else if (pveCert > 0)
        {
            pve.Configured = true;
            pve.Chip = Lang.T("Zertifikat bestätigen");
            pve.ChipKind = "warn";
            pve.Action = "settings";
            pve.Reason = Lang.T("Unter „Einstellungen …“ einmal „Verbindung testen“ – der Fingerabdruck des Zertifikats wird gemerkt.");
        }
        else if (pveSet > 0)
        {
            pve.Configured = true;
            pve.Chip = Lang.T("Zugang fehlt");
            pve.ChipKind = "warn";
            pve.Action = "settings";
            pve.Reason = Lang.T("Kein gespeichertes Token – unter „Einstellungen …“ eingeben, testen und im Tresor speichern.");
        }
        else
        {
            pve.Chip = Lang.T("nicht eingerichtet");
            pve.ChipKind = "off";
            pve.Action = "setup";
            pve.Reason = Lang.T("API-Token mit Rolle PVEAuditor anlegen und eintragen (Hilfe: Proxmox-Einrichtung).");
        }
        pve.Inventory = InventoryText("proxmox", Lang.T("Proxmox-Knoten"), sc);
        ApplyHistory("proxmox", pve, hist);
        areas.Add(pve);

        // Hyper-V: die Hosts werden per WinRM mit dem AD-Konto gelesen.
        var hv = new Area
        {
            Key = "hyperv",
            Title = Title("hyperv"),
            Glyph = "\uE964",
            WizardStep = "hyperv"
        };
        // hvHosts are the Hyper-V targets. hvUnknown lists names not yet in the server inventory
        // and is only shown as information.
        var hvHosts = J.Strings(hvms, "targets").ToList();
        var hvUnknown = J.Strings(hvms, "unknown").ToList();
        if (hvHosts.Count > 0)
        {
            // Up to eight hosts are named, with " …" and the full count when there are more.
            hv.Uses.Add(Lang.F("Hosts: {0}{1} ({2}) · Windows-Scan per WinRM, nur Get-Befehle",
                string.Join(", ", hvHosts.Take(8)), hvHosts.Count > 8 ? " …" : "", hvHosts.Count));
        }
        // Cluster names come from the detected entries, with empty names dropped and duplicates
        // removed. Example: three nodes of one cluster give one name.
        var hvClusters = J.A(hvms, "detected").Select(d => J.S(d, "cluster")).Where(c => c.Length > 0).Distinct().ToList();
        if (hvClusters.Count > 0)
        {
            hv.Uses.Add(Lang.F("Failovercluster: {0}", string.Join(", ", hvClusters)));
        }
        if (hvUnknown.Count > 0)
        {
            hv.Uses.Add(Lang.F("Noch nicht im Server-Bestand: {0} (im Assistenten „Testen“ übernimmt sie)", string.Join(", ", hvUnknown)));
        }
        // Hyper-V has no credentials of its own. With hosts present, readiness follows the AD
        // area. When not ready it copies the AD chip, kind and action, but uses its own reason.
        if (hvHosts.Count == 0)
        {
            hv.Chip = Lang.T("nicht eingerichtet");
            hv.ChipKind = "off";
            hv.Action = "setup";
            hv.Reason = Lang.T("Hyper-V-Hosts im Assistenten eintragen – oder einmal den Windows-Scan ausführen, Hyper-V-Hosts werden dabei erkannt.");
        }
        else if (adArea.Ready)
        {
            hv.Configured = hv.Ready = true;
            hv.Chip = "bereit";
            hv.ChipKind = "ok";
            // One start object carries the names of all hosts.
            hv.Starts.Add(new JsonObject { ["names"] = new JsonArray(hvHosts.Select(x => (JsonNode)x).ToArray()) });
        }
        else
        {
            hv.Configured = true;
            hv.Chip = adArea.Chip;
            hv.ChipKind = adArea.ChipKind;
            hv.Action = adArea.Action;
            hv.Reason = Lang.T("Hyper-V-Hosts werden per WinRM mit dem AD-Konto gelesen – zuerst anmelden.");
        }
        hv.Inventory = InventoryText("hyperv", Lang.T("Hyper-V-Host(s) mit Hyper-V-Daten"), sc);
        ApplyHistory("hyperv", hv, hist);
        areas.Add(hv);

        // UniFi: lokale Konsolen und Cloud (Site Manager).
        var unifi = new Area
        {
            Key = "unifi",
            Title = Title("unifi"),
            Glyph = "\uE701",            // WiFi
            WizardStep = "unifi"
        };
        // Two test flags: uTest covers local consoles, and cTest covers the cloud part with its
        // own testMode.
        bool uTest = J.B(uis, "testMode"), cTest = J.B(uis?["cloud"], "testMode");
        // Counters: uSite counts consoles with no stored sites, uNolocal counts locked-vault
        // cases, uMiss counts missing access, and uSet counts ready consoles. The cloud block
        // below also adds to uNolocal and uMiss.
        int uSite = 0, uNolocal = 0, uMiss = 0, uSet = 0;
        foreach (JsonNode uc in J.A(uis?["settings"], "consoles"))
        {
            string url = J.S(uc, "url"), userU = J.S(uc, "user");
            // Empty site names are dropped before counting, so a list of only empty strings counts
            // as no sites.
            var sites = J.Strings(uc, "sites").Where(x => x.Length > 0).ToList();
            if (url.Length == 0)
            {
                continue;
            }
            // A console without sites is counted and skipped before any credential check. It gets
            // no Uses line and no start object.
            if (sites.Count == 0)
            {
                uSite++;
                continue;
            }
            // The vault entry is looked up by the key VaultService.UniFiKey derives from the URL,
            // and only when the vault is unlocked.
            VaultEntry? uvault = CredentialVault.IsUnlocked
                ? CredentialVault.Get(VaultService.UniFiKey(url)) : null;
            // Access counts as missing when there is no entry, the entry's password is empty, or a
            // configured user differs from the entry's user (ignoring case). Test mode bypasses
            // all three checks.
            if (!uTest && (uvault is null || string.IsNullOrEmpty(uvault.Password)
                || (userU.Length > 0 && !string.Equals(uvault.User, userU, StringComparison.OrdinalIgnoreCase))))
            {
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    uNolocal++;
                }
                else
                {
                    uMiss++;
                }
                unifi.Uses.Add(Lang.F("lokal {0}: {1} Site(s) gemerkt – {2}", url, sites.Count,
                    CredentialVault.Exists && !CredentialVault.IsUnlocked
                        ? Lang.T("Tresor gesperrt") : Lang.T("Kennwort nicht im Tresor")));
                continue;
            }
            uSet++;
            // When no user is configured, the vault entry's user is shown and started with
            // instead. The start object falls back to "" if neither exists.
            unifi.Uses.Add(Lang.F("lokal {0} als {1} · {2} Site(s): {3}{4}",
                url, userU.Length > 0 ? userU : uvault?.User, sites.Count,
                string.Join(", ", sites.Take(5)), sites.Count > 5 ? " …" : ""));
            unifi.Starts.Add(new JsonObject
            {
                ["url"] = url,
                ["user"] = userU.Length > 0 ? userU : uvault?.User ?? "",
                ["ignoreCert"] = J.B(uc, "ignoreCert"),
                ["sites"] = new JsonArray(sites.Select(x => (JsonNode)x).ToArray())
            });
        }
        // Cloud sites come from the cloud node, with empty names dropped like the local sites.
        var cloudSites = J.Strings(uis?["cloud"], "sites").Where(x => x.Length > 0).ToList();
        // A cloud key counts when cloud test mode is on, when the cloud node has a non-empty key
        // value, or when an unlocked vault holds a "unifi-cloud" entry.
        bool cloudKey = cTest || J.S(uis?["cloud"], "key").Length > 0
            || (CredentialVault.IsUnlocked && CredentialVault.Get("unifi-cloud") is not null);
        if (cloudSites.Count > 0)
        {
            if (cloudKey)
            {
                unifi.Uses.Add(Lang.F("Cloud (Site Manager): {0} Site(s) gemerkt{1} · API-Schlüssel aus {2}",
                    cloudSites.Count, J.B(uis?["cloud"], "proxy") ? Lang.T(", mit Connector") : "",
                    J.S(uis?["cloud"], "key") == "session" ? Lang.T("der Sitzung") : Lang.T("dem Tresor")));
                // The cloud start object is marked with cloud = true and carries the proxy flag,
                // so it can be told apart from the local console objects in the same Starts list.
                unifi.Starts.Add(new JsonObject
                {
                    ["cloud"] = true,
                    ["sites"] = new JsonArray(cloudSites.Select(x => (JsonNode)x).ToArray()),
                    ["proxy"] = J.B(uis?["cloud"], "proxy")
                });
            }
            else
            {
                // A cloud setup without a key counts into the same locked or missing counters as
                // the local consoles.
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked) uNolocal++; else uMiss++;
                unifi.Uses.Add(Lang.F("Cloud: {0} Site(s) gemerkt – API-Schlüssel {1}", cloudSites.Count,
                    CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("im gesperrten Tresor") : Lang.T("nicht gespeichert")));
            }
        }
        // uniOk is true as soon as anything is configured: a console entry (even without URL or
        // sites), cloud sites, or a cloud key value.
        bool uniOk = J.A(uis?["settings"], "consoles").Count > 0 || cloudSites.Count > 0 || J.S(uis?["cloud"], "key").Length > 0;
        // Precedence: any start object means ready. A hint is added if some consoles or the cloud
        // were left out. Next comes a locked vault. Then "Sites wählen" only when consoles lack
        // sites and nothing is missing. Then missing access. Example: one console without sites
        // plus one missing password gives uMiss 1, so "Zugang fehlt" is shown.
        if (unifi.Starts.Count > 0)
        {
            unifi.Configured = unifi.Ready = true;
            unifi.Chip = "bereit";
            unifi.ChipKind = "ok";
            if (uNolocal + uMiss > 0)
            {
                unifi.Reason = Lang.T("Nicht alle Konsolen haben einen gespeicherten Zugang – nur die bereiten werden gescannt.");
            }
        }
        else if (uNolocal > 0)
        {
            unifi.Configured = true;
            unifi.Chip = Lang.T("Tresor gesperrt");
            unifi.ChipKind = "locked";
            unifi.Action = "unlock";
            unifi.Reason = Lang.T("Kennwort bzw. API-Schlüssel liegen im Tresor.");
        }
        else if (uSite > 0 && uMiss == 0)
        {
            unifi.Configured = true;
            unifi.Chip = Lang.T("Sites wählen");
            unifi.ChipKind = "warn";
            unifi.Action = "settings";
            unifi.Reason = Lang.T("Noch keine Sites gescannt – unter „Einstellungen …“ einmal Sites laden, auswählen und scannen; danach sind sie gemerkt.");
        }
        else if (uniOk)
        {
            unifi.Configured = true;
            unifi.Chip = Lang.T("Zugang fehlt");
            unifi.ChipKind = "warn";
            unifi.Action = "settings";
            unifi.Reason = Lang.T("Kein gespeicherter Zugang – unter „Einstellungen …“ anmelden und im Tresor speichern.");
        }
        else
        {
            unifi.Chip = Lang.T("nicht eingerichtet");
            unifi.ChipKind = "off";
            unifi.Action = "setup";
            unifi.Reason = Lang.T("UniFi-Konsole (lokal) oder Cloud-API-Schlüssel im Assistenten einrichten.");
        }
        // With a ready area and no local consoles, this cloud-only hint replaces any earlier
        // Reason.
        if (unifi.Ready && J.A(uis?["settings"], "consoles").Count == 0)
        {
            unifi.Reason = Lang.T("Nur Cloud: Geräteliste, Firmware, Status – Konfiguration und Ports nur mit lokalem Zugang.");
        }
        unifi.Inventory = InventoryText("unifi", "UniFi-Site(s)", sc);
        ApplyHistory("unifi", unifi, hist);
        areas.Add(unifi);

        // Security Cloud Control (cdFMC): API-Token aus dem Tresor.
        var scc = new Area
        {
            Key = "scc",
            Title = Title("scc"),
            Glyph = "\uE83D",
            WizardStep = "scc"
        };
        bool sccTest = J.B(sccs, "testMode");
        // As with the other URL-keyed areas, stored URLs are normalised with Norm and compared
        // case-insensitively.
        var sccKeys = new HashSet<string>(J.Strings(sccs, "vaultUrls").Select(Norm), StringComparer.OrdinalIgnoreCase);
        int sccNone = 0, sccMiss = 0, sccSet = 0;
        foreach (JsonNode sc3 in J.A(sccs?["settings"], "consoles"))
        {
            string url = J.S(sc3, "url");
            if (url.Length == 0)
            {
                continue;
            }
            sccSet++;
            // Empty domain names are dropped. An empty list is shown as "alle Domänen" and started
            // as an empty array.
            var doms = J.Strings(sc3, "domains").Where(x => x.Length > 0).ToList();
            bool sccHit = CredentialVault.IsUnlocked && CredentialVault.Get(VaultService.SccKey(url)) is not null;
            // Unlike the "proxmox" block, the set is compared with Norm of the URL itself, not
            // with part of a vault key. The direct vault lookup uses VaultService.SccKey.
            if (!sccTest && !sccKeys.Contains(Norm(url)) && !sccHit)
            {
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    sccNone++;
                }
                else
                {
                    sccMiss++;
                }
                scc.Uses.Add(url + " – " + (CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt") : Lang.T("Token nicht im Tresor")));
                continue;
            }
            // "scc" has no certificate step. A server with a token is started directly.
            scc.Uses.Add(Lang.F("{0} · {1} · Token aus dem Tresor", url,
                doms.Count > 0 ? Lang.F("{0} Domäne(n) gemerkt", doms.Count) : Lang.T("alle Domänen")));
            scc.Starts.Add(new JsonObject
            {
                ["url"] = url,
                ["domains"] = new JsonArray(doms.Select(x => (JsonNode)x).ToArray())
            });
        }
        // Any started console makes the area ready. Otherwise the order is: locked vault, then
        // configured but without a token, then not set up.
        if (scc.Starts.Count > 0)
        {
            scc.Configured = scc.Ready = true;
            scc.Chip = "bereit";
            scc.ChipKind = "ok";
        }
        else if (sccNone > 0)
        {
            scc.Configured = true;
            scc.Chip = Lang.T("Tresor gesperrt");
            scc.ChipKind = "locked";
            scc.Action = "unlock";
            scc.Reason = Lang.T("Das API-Token liegt im Tresor.");
        }
        else if (sccSet > 0)
        {
            scc.Configured = true;
            scc.Chip = Lang.T("Zugang fehlt");
            scc.ChipKind = "warn";
            scc.Action = "settings";
            scc.Reason = Lang.T("Kein gespeichertes API-Token – unter „Einstellungen …“ eingeben und im Tresor speichern.");
        }
        else
        {
            scc.Chip = Lang.T("nicht eingerichtet");
            scc.ChipKind = "off";
            scc.Action = "setup";
            scc.Reason = Lang.T("Security Cloud Control (cdFMC) im Assistenten einrichten.");
        }
        // The inventory for "scc" is registered under the "firewall" key, not under the area key.
        scc.Inventory = InventoryText("firewall", Lang.T("Firewall(s)/HA-Paar(e)"), sc);
        ApplyHistory("scc", scc, hist);
        areas.Add(scc);

        // Sophos Firewall: API-Zugang, Benutzer und Kennwort aus dem Tresor.
        var fw = new Area
        {
            Key = "sophos",
            Title = Title("sophos"),
            Glyph = "\uE83D",
            WizardStep = "sophos"
        };
        bool fwTest = J.B(sus, "testMode");
        // Same normalised, case-insensitive URL set as in the "proxmox" and "scc" blocks.
        var fwKeys = new HashSet<string>(J.Strings(sus, "vaultUrls").Select(Norm), StringComparer.OrdinalIgnoreCase);
        int fwNone = 0, fwMiss = 0, fwSet = 0;
        foreach (JsonNode sf in J.A(sus?["settings"], "consoles"))
        {
            string url = J.S(sf, "url");
            if (url.Length == 0)
            {
                continue;
            }
            fwSet++;
            string vkey = VaultService.SophosKey(url);
            // Access counts as present in test mode, when the set contains Norm of vkey with its
            // first 7 characters removed, or when an unlocked vault returns an entry for vkey.
            if (!fwTest && !fwKeys.Contains(Norm(vkey.Substring(7))) && !(CredentialVault.IsUnlocked && CredentialVault.Get(vkey) is not null))
            {
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    fwNone++;
                }
                else
                {
                    fwMiss++;
                }
                fw.Uses.Add(url + " – " + (CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt") : Lang.T("Zugang nicht im Tresor")));
                continue;
            }
            // The user part and the capture note are optional. Each adds text only when set.
            fw.Uses.Add(Lang.F("{0} · {1}Zugang aus dem Tresor{2}", url,
                J.S(sf, "user").Length > 0 ? Lang.F("Benutzer {0} · ", J.S(sf, "user")) : "",
                J.B(sf, "capture") ? " · Rohantworten (Testmodus)" : ""));
            fw.Starts.Add(new JsonObject
            {
                ["url"] = url,
                ["user"] = J.S(sf, "user"),
                ["ignoreCert"] = J.B(sf, "ignoreCert"),
                ["capture"] = J.B(sf, "capture")
            });
        }
        // The order is the same as in "scc": ready, locked, missing, not set up. The ready reason
        // warns that the results are new and should be cross-checked.
        if (fw.Starts.Count > 0)
        {
            fw.Configured = fw.Ready = true;
            fw.Chip = "bereit";
            fw.ChipKind = "ok";
            fw.Reason = Lang.T("Neu und noch ungetestet an echten Geräten – Ergebnisse bitte gegenprüfen.");
        }
        else if (fwNone > 0)
        {
            fw.Configured = true;
            fw.Chip = Lang.T("Tresor gesperrt");
            fw.ChipKind = "locked";
            fw.Action = "unlock";
            fw.Reason = Lang.T("Benutzer und Kennwort liegen im Tresor.");
        }
        else if (fwSet > 0)
        {
            fw.Configured = true;
            fw.Chip = Lang.T("Zugang fehlt");
            fw.ChipKind = "warn";
            fw.Action = "settings";
            fw.Reason = Lang.T("Kein gespeicherter Zugang – unter „Einstellungen …“ eingeben, testen und im Tresor speichern.");
        }
        else
        {
            fw.Chip = Lang.T("nicht eingerichtet");
            fw.ChipKind = "off";
            fw.Action = "setup";
            fw.Reason = Lang.T("Sophos Firewall (SFOS v19–v21) mit API-Zugang und nur lesendem Administrator einrichten (Hilfe: Sophos-Einrichtung).");
        }
        fw.Inventory = InventoryText("sophos", "Sophos Firewall(s)", sc);
        ApplyHistory("sophos", fw, hist);
        areas.Add(fw);

        // pfSense: eingelesene config.xml bzw. SSH-Schlüssel aus dem Tresor.
        var pfA = new Area
        {
            Key = "pfsense",
            Title = Title("pfsense"),
            Glyph = "\uE83D",
            WizardStep = "pfsense"
        };
        bool pfTest = J.B(pfs, "testMode");
        // pfKeys holds key names as given, compared case-insensitively but not passed through
        // Norm.
        var pfKeys = new HashSet<string>(J.Strings(pfs, "keys"), StringComparer.OrdinalIgnoreCase);
        var pfFiles = J.A(pfs?["settings"], "files").ToList();
        var pfTargets = J.A(pfs?["settings"], "targets").ToList();
        // Only files that exist and are not encrypted can be read directly. Their paths go into
        // pfOk.
        var pfOk = pfFiles.Where(f => J.B(f, "exists") && !J.B(f, "encrypted")).Select(f => J.S(f, "path")).ToList();
        // Every file gets a Uses line with only its file name. Encrypted or missing files are
        // marked, while readable files get no suffix.
        foreach (JsonNode f in pfFiles)
        {
            pfA.Uses.Add("config.xml " + Path.GetFileName(J.S(f, "path"))
                + (J.B(f, "encrypted") ? Lang.T(" – verschlüsselt: nur über „Einstellungen …“ mit Kennwort")
                    : !J.B(f, "exists") ? Lang.T(" – Datei fehlt") : ""));
        }
        int pfNone = 0, pfMiss = 0;
        var pfReady = new JsonArray();
        foreach (JsonNode t in pfTargets)
        {
            // A target without its own key falls back to "linuxkey", the same default name the
            // "linux" block uses.
            string pfKey = J.S(t, "key", "linuxkey");
            // The key counts as present in test mode, when the name is in pfKeys, or when an
            // unlocked vault returns an entry for it.
            if (!pfTest && !pfKeys.Contains(pfKey) && !(CredentialVault.IsUnlocked && CredentialVault.Get(pfKey) is not null))
            {
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    pfNone++;
                }
                else
                {
                    pfMiss++;
                }
                pfA.Uses.Add(J.S(t, "host") + " – " + (CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt") : Lang.T("SSH-Schlüssel fehlt")));
                continue;
            }
            // The port is appended only when it differs from 22, e.g. port 2222 gives
            // "user@host:2222".
            pfA.Uses.Add(Lang.F("{0}@{1}{2} · SSH-Schlüssel aus dem Tresor{3}", J.S(t, "user"), J.S(t, "host"),
                J.I(t, "port", 22) == 22 ? "" : ":" + J.I(t, "port", 0),
                J.B(t, "sudo") ? " · sudo" : ""));
            pfReady.Add(new JsonObject
            {
                ["host"] = J.S(t, "host"),
                ["port"] = J.I(t, "port", 22),
                ["user"] = J.S(t, "user"),
                ["key"] = pfKey,
                ["sudo"] = J.B(t, "sudo")
            });
        }
        // Readable files and usable SSH targets are combined into a single start object, and
        // either alone makes the area ready. The capture flag is read from the settings as a
        // whole, not per target.
        if (pfOk.Count > 0 || pfReady.Count > 0)
        {
            pfA.Configured = pfA.Ready = true;
            pfA.Chip = "bereit";
            pfA.ChipKind = "ok";
            pfA.Reason = Lang.T("Neu und noch ungetestet an echten Geräten – Ergebnisse bitte gegenprüfen.");
            pfA.Starts.Add(new JsonObject
            {
                ["targets"] = pfReady,
                ["files"] = new JsonArray(pfOk.Select(p => (JsonNode)new JsonObject { ["path"] = p }).ToArray()),
                ["capture"] = J.B(pfs?["settings"], "capture")
            });
        }
        else if (pfNone > 0)
        {
            pfA.Configured = true;
            pfA.Chip = Lang.T("Tresor gesperrt");
            pfA.ChipKind = "locked";
            pfA.Action = "unlock";
            pfA.Reason = Lang.T("Der SSH-Schlüssel liegt im Tresor.");
        }
        else if (pfFiles.Count > 0 || pfTargets.Count > 0)
        {
            pfA.Configured = true;
            pfA.Chip = Lang.T("Zugang fehlt");
            pfA.ChipKind = "warn";
            pfA.Action = "settings";
            pfA.Reason = Lang.T("Verschlüsselte Sicherung bzw. SSH-Schlüssel fehlt – unter „Einstellungen …“ einlesen bzw. Schlüssel wählen.");
        }
        else
        {
            pfA.Chip = Lang.T("nicht eingerichtet");
            pfA.ChipKind = "off";
            pfA.Action = "settings";
            pfA.Reason = Lang.T("config.xml einlesen (Diagnostics → Backup & Restore) bzw. pfSense per SSH-Schlüssel eintragen – unter „Einstellungen …“ (Hilfe: pfSense-Einrichtung).");
        }
        pfA.Inventory = InventoryText("pfsense", "pfSense-Firewall(s)", sc);
        ApplyHistory("pfsense", pfA, hist);
        areas.Add(pfA);

        // Veeam Backup & Replication: REST-API, Zugang aus dem Tresor.
        var vr = new Area
        {
            Key = "veeamrest",
            Title = Title("veeamrest"),
            Glyph = Icons.For("backup"),
            WizardStep = "veeamrest"
        };
        bool vrTest = J.B(vrs, "testMode");
        // Stored URLs are normalised and compared case-insensitively. Below, vkey is compared
        // after removing its first 6 characters.
        var vrKeys = new HashSet<string>(J.Strings(vrs, "vaultUrls").Select(Norm), StringComparer.OrdinalIgnoreCase);
        // vrMiss is counted for missing access but does not feed any branch below. The fallback to
        // "Zugang fehlt" comes from vrSet.
        int vrNone = 0, vrMiss = 0, vrCert = 0, vrSet = 0;
        foreach (JsonNode v in J.A(vrs?["settings"], "servers"))
        {
            string url = J.S(v, "url");
            if (url.Length == 0)
            {
                continue;
            }
            vrSet++;
            string vkey = VaultService.VeeamKey(url);
            if (!vrTest && !vrKeys.Contains(Norm(vkey.Substring(6))) && !(CredentialVault.IsUnlocked && CredentialVault.Get(vkey) is not null))
            {
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    vrNone++;
                }
                else
                {
                    vrMiss++;
                }
                vr.Uses.Add(url + " – " + (CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt") : Lang.T("Zugang nicht im Tresor")));
                continue;
            }
            // As in the "proxmox" block, skipping certificate validation without a stored pin
            // holds the server back until a connection test stores the fingerprint.
            if (!vrTest && J.B(v, "ignoreCert") && J.S(v, "pin").Length == 0)
            {
                vrCert++;
                vr.Uses.Add(Lang.F("{0} – Zertifikat noch nicht bestätigt (Verbindung testen)", url));
                continue;
            }
            vr.Uses.Add(Lang.F("{0} · {1}Zugang aus dem Tresor{2}{3}", url,
                J.S(v, "user").Length > 0 ? Lang.F("Benutzer {0} · ", J.S(v, "user")) : "",
                J.B(v, "ignoreCert") ? Lang.T(" · Zertifikat per Fingerabdruck") : "",
                J.B(v, "capture") ? " · Rohantworten (Testmodus)" : ""));
            vr.Starts.Add(new JsonObject
            {
                ["url"] = url,
                ["user"] = J.S(v, "user"),
                ["ignoreCert"] = J.B(v, "ignoreCert"),
                ["capture"] = J.B(v, "capture")
            });
        }
        // Precedence: any started server, then a locked vault, then an unconfirmed certificate,
        // then missing access, then not set up.
        if (vr.Starts.Count > 0)
        {
            vr.Configured = vr.Ready = true;
            vr.Chip = vrTest ? Lang.T("bereit (Testdaten)") : "bereit";
            vr.ChipKind = "ok";
            vr.Reason = Lang.T("Neu und noch ungetestet an einem echten Backup-Server – Ergebnisse bitte gegenprüfen.");
        }
        else if (vrNone > 0)
        {
            vr.Configured = true;
            vr.Chip = Lang.T("Tresor gesperrt");
            vr.ChipKind = "locked";
            vr.Action = "unlock";
            vr.Reason = Lang.T("Benutzer und Kennwort liegen im Tresor.");
        }
        else if (vrCert > 0)
        {
            vr.Configured = true;
            vr.Chip = Lang.T("Zertifikat bestätigen");
            vr.ChipKind = "warn";
            vr.Action = "settings";
            vr.Reason = Lang.T("Unter „Einstellungen …“ einmal „Verbindung testen“ – der Fingerabdruck des Zertifikats wird gemerkt.");
        }
        else if (vrSet > 0)
        {
            vr.Configured = true;
            vr.Chip = Lang.T("Zugang fehlt");
            vr.ChipKind = "warn";
            vr.Action = "settings";
            vr.Reason = Lang.T("Kein gespeicherter Zugang – unter „Einstellungen …“ eingeben, testen und im Tresor speichern.");
        }
        else
        {
            vr.Chip = Lang.T("nicht eingerichtet");
            vr.ChipKind = "off";
            vr.Action = "setup";
            vr.Reason = Lang.T("Veeam Backup & Replication v12/v13 (auch Software Appliance) mit eigenem Konto über die REST-API (Port 9419) einrichten (Hilfe: Veeam-Einrichtung).");
        }
        vr.Inventory = InventoryText("veeamrest", "Veeam-Backup-Server", sc);
        ApplyHistory("veeamrest", vr, hist);
        areas.Add(vr);

        // BMC per Redfish, nur lesend.
        var bmc = new Area
        {
            Key = "bmc",
            Title = Title("bmc"),
            Glyph = Icons.For("hardware"),
            WizardStep = "bmc"
        };
        JsonNode? bset = bmcs?["settings"];
        // btargets are fixed BMC addresses. branges are search ranges, which only count when
        // discovery is on.
        var btargets = J.Strings(bset, "targets").ToList();
        var branges = J.Strings(bset, "ranges").ToList();
        bool bdisc = J.B(bset, "discovery", false);
        bool btest = J.B(bmcs, "testMode");
        // canBmc needs fixed targets, or discovery together with at least one range. Ranges with
        // discovery off do not count. Example: 0 targets, discovery on, 2 ranges gives true.
        bool canBmc = btargets.Count > 0 || (bdisc && branges.Count > 0);
        // The same access-list type as for switches, built here with extra arguments for the BMC
        // access entries. bactive is read after Configure, so order and disabled entries apply.
        var bcred = new SshCredList(Lang.T("BMC-Zugänge"), "bmc", "Server-Hardware (BMC)", "BMC");
        bcred.Configure(J.Strings(bset, "credOrder"), J.Strings(bset, "credOff"));
        var bactive = bcred.Active;
        if (canBmc)
        {
            // maxAttempts defaults to 3 here, not 5 as for switches. At most three search ranges
            // are named.
            bmc.Uses.Add(Lang.F("BMCs: {0}{1} ({2}){3} · max. {4} Anmeldeversuche je BMC",
                string.Join(", ", btargets.Take(6)), btargets.Count > 6 ? " …" : "", btargets.Count,
                bdisc && branges.Count > 0 ? Lang.F(" + Suche in {0}", string.Join(", ", branges.Take(3))) : "",
                J.I(bset, "maxAttempts", 3)));
        }
        if (bactive.Count > 0)
        {
            bmc.Uses.Add("Redfish: " + bcred.Summary);
        }
        // ignoreCert defaults to true. The count of stored pins is shown so the user can see how
        // many fingerprints are remembered.
        if (J.B(bset, "ignoreCert", true))
        {
            bmc.Uses.Add(Lang.F("Zertifikate per Fingerabdruck ({0} gemerkt)", J.A(bset, "pins").Count));
        }
        // Same shape as the "net" chain but without a discovery-only fallback. Without active
        // access the area can only be locked or missing, never ready.
        if (!canBmc && bactive.Count == 0)
        {
            bmc.Chip = Lang.T("nicht eingerichtet");
            bmc.ChipKind = "off";
            bmc.Action = "setup";
            bmc.Reason = Lang.T("BMC-Adressen (iLO/iDRAC/IMC) bzw. Bereiche des Verwaltungsnetzes und ein Konto mit Rolle „ReadOnly“ eintragen (Hilfe: BMC-Einrichtung).");
        }
        else if (!canBmc)
        {
            bmc.Configured = true;
            bmc.Chip = Lang.T("Adressen fehlen");
            bmc.ChipKind = "warn";
            bmc.Action = "settings";
            bmc.Reason = Lang.T("Keine BMC-Adressen bzw. Suchbereiche gespeichert.");
        }
        else if (bactive.Count > 0)
        {
            bmc.Configured = bmc.Ready = true;
            bmc.Chip = btest ? Lang.T("bereit (Testdaten)") : "bereit";
            bmc.ChipKind = "ok";
            bmc.Reason = Lang.T("Neu und noch ungetestet an echten BMCs – Ergebnisse bitte gegenprüfen.");
            // The start object carries targets, ranges, the discovery flag and the disabled access
            // entries. maxAttempts is not included.
            bmc.Starts.Add(new JsonObject
            {
                ["targets"] = new JsonArray(btargets.Select(x => (JsonNode)x).ToArray()),
                ["ranges"] = new JsonArray(branges.Select(x => (JsonNode)x).ToArray()),
                ["discovery"] = bdisc,
                ["credOff"] = new JsonArray(J.Strings(bset, "credOff").Select(x => (JsonNode)x).ToArray())
            });
        }
        else if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
        {
            bmc.Configured = true;
            bmc.Chip = Lang.T("Tresor gesperrt");
            bmc.ChipKind = "locked";
            bmc.Action = "unlock";
            bmc.Reason = Lang.T("Die BMC-Zugänge liegen im Tresor.");
        }
        else
        {
            bmc.Configured = true;
            bmc.Chip = Lang.T("Zugang fehlt");
            bmc.ChipKind = "warn";
            bmc.Action = "settings";
            bmc.Reason = Lang.T("Kein BMC-Zugang gespeichert – unter „Einstellungen …“ hinzufügen und testen.");
        }
        bmc.Inventory = InventoryText("bmc", "BMC(s)", sc);
        ApplyHistory("bmc", bmc, hist);
        areas.Add(bmc);

        // Storage-Systeme: Synology-NAS und HPE Alletra (5000/6000, 9000/MP).
        var stA = new Area
        {
            Key = "storage",
            Title = Title("storage"),
            Glyph = Icons.For("storage"),
            WizardStep = "storage"
        };
        bool stTest = J.B(sts, "testMode");
        // Vault keys and session keys form one set. Both count as stored access and are compared
        // with the full vendor key, with no prefix removed and no Norm.
        var stKeys = new HashSet<string>(
            J.Strings(sts, "vaultKeys").Concat(J.Strings(sts, "sessionKeys")), StringComparer.OrdinalIgnoreCase);
        int stNone = 0, stMiss = 0, stCert = 0, stSet = 0;
        foreach (JsonNode s in J.A(sts?["settings"], "systems"))
        {
            string url = J.S(s, "url"), vendor = J.S(s, "vendor");
            if (url.Length == 0)
            {
                continue;
            }
            stSet++;
            StorageVendor? v = StorageVendors.Get(vendor);
            // StorageVendors.Key builds the lookup key from vendor and URL. The vendor entry v may
            // be null for an unknown vendor, in which case the raw vendor text is shown.
            string vkey = StorageVendors.Key(vendor, url);
            // The label combines the vendor's short name (or raw vendor), the URL and an optional
            // name in parentheses. Every Uses line for this system uses this label.
            string where = (v?.Short ?? vendor) + " " + url + (J.S(s, "name").Length > 0 ? " (" + J.S(s, "name") + ")" : "");
            bool vaultHit = CredentialVault.IsUnlocked && CredentialVault.Get(vkey) is not null;
            // Access counts as present in test mode, when vkey is in the vault or session set, or
            // when an unlocked vault returns an entry.
            if (!stTest && !stKeys.Contains(vkey) && !vaultHit)
            {
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    stNone++;
                }
                else
                {
                    stMiss++;
                }
                stA.Uses.Add(where + " – " + (CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt") : Lang.T("Zugang nicht im Tresor")));
                continue;
            }
            if (!stTest && J.B(s, "ignoreCert") && J.S(s, "pin").Length == 0)
            {
                stCert++;
                stA.Uses.Add(Lang.F("{0} – Zertifikat noch nicht bestätigt (Verbindung testen)", where));
                continue;
            }
            // The source is shown as the session only when the direct vault lookup failed and vkey
            // is among the session keys. Otherwise the vault is named.
            stA.Uses.Add(Lang.F("{0} · {1}Zugang aus {2}{3}{4}", where,
                J.S(s, "user").Length > 0 ? Lang.F("Benutzer {0} · ", J.S(s, "user")) : "",
                !vaultHit && J.Strings(sts, "sessionKeys").Contains(vkey, StringComparer.OrdinalIgnoreCase)
                    ? Lang.T("der Sitzung") : Lang.T("dem Tresor"),
                J.B(s, "ignoreCert") ? Lang.T(" · Zertifikat per Fingerabdruck") : "",
                J.B(s, "capture") ? " · Rohantworten (Testmodus)" : ""));
            stA.Starts.Add(new JsonObject
            {
                ["vendor"] = vendor,
                ["url"] = url,
                ["user"] = J.S(s, "user"),
                ["ignoreCert"] = J.B(s, "ignoreCert"),
                ["capture"] = J.B(s, "capture")
            });
        }
        if (stA.Starts.Count > 0)
        {
            stA.Configured = stA.Ready = true;
            stA.Chip = stTest ? Lang.T("bereit (Testdaten)") : "bereit";
            stA.ChipKind = "ok";
            // The ready reason changes when any system was held back. Example: 2 ready, 1 without
            // pin give stCert 1, so the "Nicht alle Systeme" text is shown instead of the
            // untested-results hint.
            stA.Reason = stMiss + stCert + stNone == 0 ? Lang.T("Neu und noch ungetestet an echten Geräten – Ergebnisse bitte gegenprüfen.")
                : Lang.T("Nicht alle Systeme haben einen bestätigten Zugang – nur die bereiten werden gescannt.");
        }
        else if (stNone > 0)
        {
            stA.Configured = true;
            stA.Chip = Lang.T("Tresor gesperrt");
            stA.ChipKind = "locked";
            stA.Action = "unlock";
            stA.Reason = Lang.T("Benutzer und Kennwort liegen im Tresor.");
        }
        else if (stCert > 0)
        {
            stA.Configured = true;
            stA.Chip = Lang.T("Zertifikat bestätigen");
            stA.ChipKind = "warn";
            stA.Action = "settings";
            stA.Reason = Lang.T("Unter „Einstellungen …“ einmal „Verbindung testen“ – der Fingerabdruck des Zertifikats wird gemerkt.");
        }
        else if (stSet > 0)
        {
            stA.Configured = true;
            stA.Chip = Lang.T("Zugang fehlt");
            stA.ChipKind = "warn";
            stA.Action = "settings";
            stA.Reason = Lang.T("Kein gespeicherter Zugang – unter „Einstellungen …“ eingeben, testen und im Tresor speichern.");
        }
        else
        {
            stA.Chip = Lang.T("nicht eingerichtet");
            stA.ChipKind = "off";
            stA.Action = "setup";
            stA.Reason = Lang.T("Synology-NAS bzw. HPE Alletra (5000/6000, 9000/MP) mit nur lesendem Konto einrichten – „+ Storage hinzufügen …“ (Hilfe: Synology-/Alletra-Einrichtung).");
        }
        stA.Inventory = InventoryText("storage", "Storage-System(e)", sc);
        ApplyHistory("storage", stA, hist);
        areas.Add(stA);

        // Entra ID: eigene, nur lesende App oder Microsoft-App; angemeldet wird beim Start des Scans.
        var entra = new Area
        {
            Key = "entra",
            Title = Title("entra"),
            Glyph = Icons.For("Entra"),
            WizardStep = "entra"
        };
        // own tells whether a dedicated app exists. It decides the first Uses line and allows the
        // area to be ready.
        bool own = J.B(entras, "exists");
        string entraTenant = J.S(sc, "entraTenant");
        // The tenant comes from sc first. With an own app it falls back to tenantName, then
        // tenantId. Without an own app an empty sc value stays empty.
        if (entraTenant.Length == 0 && own)
        {
            entraTenant = J.S(entras, "tenantName").Length > 0 ? J.S(entras, "tenantName") : J.S(entras, "tenantId");
        }
        // Any non-empty value of the test variable switches to test data. An empty variable counts
        // as unset.
        bool entraLocal = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_ENTRA_TEST"));
        entra.Uses.Add(own ? Lang.F("Eigene App „{0}“ (alle zugestimmten Leserechte)", J.S(entras, "displayName")) : Lang.T("Microsoft-App „Graph Command Line Tools“ (Grundumfang)"));
        if (entraTenant.Length > 0)
        {
            entra.Uses.Add("Tenant " + entraTenant);
        }
        // Any one of four conditions makes the area ready: an own app, a known tenant, a stored
        // "entra" history entry, or test mode. Outside test mode the chip kind is "info" and
        // sign-in happens when the scan starts.
        if (own || entraTenant.Length > 0 || hist?["entra"] != null || entraLocal)
        {
            entra.Configured = entra.Ready = true;
            entra.Chip = entraLocal ? Lang.T("bereit (Testdaten)") : Lang.T("Anmeldung nötig");
            entra.ChipKind = entraLocal ? "ok" : "info";
            if (!entraLocal)
            {
                entra.Reason = Lang.T("Beim Start meldet sich das Tool zuerst still über Windows an; sonst fragt Windows einmal nach dem Konto.");
            }
        }
        else
        {
            entra.Chip = Lang.T("nicht eingerichtet");
            entra.ChipKind = "off";
            entra.Action = "setup";
            entra.Reason = Lang.T("Eigene, nur lesende App einrichten (empfohlen) bzw. Tenant im Assistenten angeben.");
        }
        // The start object is added in every state, even when not set up. Its tenant may be an
        // empty string.
        entra.Starts.Add(new JsonObject { ["tenant"] = entraTenant });
        entra.Inventory = InventoryText("entra", "Tenant(s)", sc);
        ApplyHistory("entra", entra, hist);
        areas.Add(entra);

        // Duo per Admin-API: Integrations- und geheimer Schlüssel im Tresor.
        var duoA = new Area
        {
            Key = "duo",
            Title = Title("duo"),
            Glyph = Icons.For("Duo"),
            WizardStep = "duo"
        };
        bool duoTest = J.B(duos, "testMode");
        // Stored API hosts are compared case-insensitively but without Norm.
        var duoHosts = new HashSet<string>(J.Strings(duos, "vaultHosts"), StringComparer.OrdinalIgnoreCase);
        int duoSet = 0, duoNone = 0;
        foreach (JsonNode d in J.A(duos?["settings"], "tenants"))
        {
            string host = J.S(d, "apiHost");
            if (host.Length == 0)
            {
                continue;
            }
            duoSet++;
            string vkey = VaultService.DuoKey(host);
            bool dHit = CredentialVault.IsUnlocked && CredentialVault.Get(vkey) is not null;
            // Access counts as present in test mode, when the set contains vkey with its first 4
            // characters removed, or when an unlocked vault returns an entry.
            if (!duoTest && !duoHosts.Contains(vkey.Substring(4)) && !dHit)
            {
                // As in the "proxmox" block, only the locked case is counted. A missing entry in
                // an unlocked vault leads to "Zugang fehlt" through duoSet.
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    duoNone++;
                }
                duoA.Uses.Add(host + " – " + (CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt") : Lang.T("Zugang nicht im Tresor")));
                continue;
            }
            string ik = J.S(d, "ikey");
            // The integration key is shown shortened and only when it is longer than 8 characters.
            // Example: a 10-character key shows characters 0–3, "…", then characters 6–9. Shorter
            // keys are not shown.
            duoA.Uses.Add(Lang.F("{0}{1} · Zugang aus dem Tresor · Protokolle {2} Tage{3}", host,
                ik.Length > 8 ? Lang.F(" · Integrationsschlüssel {0}…{1}", ik.Substring(0, 4), ik.Substring(ik.Length - 4)) : "",
                J.I(d, "logDays", 30),
                J.B(d, "capture") ? " · Rohantworten (Testmodus)" : ""));
            // logDays defaults to 30, both in the Uses line and in the start object.
            duoA.Starts.Add(new JsonObject
            {
                ["apiHost"] = host,
                ["ikey"] = ik,
                ["capture"] = J.B(d, "capture"),
                ["logDays"] = J.I(d, "logDays", 30)
            });
        }
        // Any started tenant makes the area ready. Otherwise the order is: locked vault, then
        // configured without access, then not set up.
        if (duoA.Starts.Count > 0)
        {
            duoA.Configured = duoA.Ready = true;
            duoA.Chip = duoTest ? Lang.T("bereit (Testdaten)") : "bereit";
            duoA.ChipKind = "ok";
            duoA.Reason = Lang.T("Neu und noch ungetestet an einem echten Duo-Konto – Ergebnisse bitte im Duo Admin Panel gegenprüfen.");
        }
        else if (duoNone > 0)
        {
            duoA.Configured = true;
            duoA.Chip = Lang.T("Tresor gesperrt");
            duoA.ChipKind = "locked";
            duoA.Action = "unlock";
            duoA.Reason = Lang.T("Integrationsschlüssel und geheimer Schlüssel liegen im Tresor.");
        }
        else if (duoSet > 0)
        {
            duoA.Configured = true;
            duoA.Chip = Lang.T("Zugang fehlt");
            duoA.ChipKind = "warn";
            duoA.Action = "settings";
            duoA.Reason = Lang.T("Kein gespeicherter Zugang – unter „Einstellungen …“ eingeben, testen und im Tresor speichern.");
        }
        else
        {
            duoA.Chip = Lang.T("nicht eingerichtet");
            duoA.ChipKind = "off";
            duoA.Action = "setup";
            duoA.Reason = Lang.T("Eigene Admin-API-Anwendung mit Leserechten im Duo Admin Panel anlegen (Hilfe: Duo-Einrichtung).");
        }
        duoA.Inventory = InventoryText("duo", Lang.T("Duo-Konto/-Konten"), sc);
        ApplyHistory("duo", duoA, hist);
        areas.Add(duoA);

        // Printix per „Cloud Print API“, daneben Printix Analytics (Datenbank).
        var pxA = new Area
        {
            Key = "printix",
            Title = Title("printix"),
            Glyph = Icons.For(Lang.T("Druck")),
            WizardStep = "printix"
        };
        bool pxTest = J.B(prs, "testMode");
        // Two separate sets: tenants with stored API access, and tenants with a stored database
        // password for Analytics.
        var pxTenants = new HashSet<string>(J.Strings(prs, "vaultTenants"), StringComparer.OrdinalIgnoreCase);
        var pxSql = new HashSet<string>(J.Strings(prs, "vaultSqlTenants"), StringComparer.OrdinalIgnoreCase);
        int pxSet = 0, pxNone = 0;
        foreach (JsonNode pt in J.A(prs?["settings"], "tenants"))
        {
            string cid = J.S(pt, "tenantId");
            if (cid.Length == 0)
            {
                continue;
            }
            pxSet++;
            string vkey = VaultService.PrintixKey(cid);
            bool pxHit = CredentialVault.IsUnlocked && CredentialVault.Get(vkey) is not null;
            // The label shows the name with the tenant ID in parentheses, or only the ID when no
            // name is set.
            string id = J.S(pt, "name").Length > 0 ? J.S(pt, "name") + " (" + cid + ")" : cid;
            // Access counts as present in test mode, when the set contains vkey with its first 8
            // characters removed, or when an unlocked vault returns an entry.
            if (!pxTest && !pxTenants.Contains(vkey.Substring(8)) && !pxHit)
            {
                if (CredentialVault.Exists && !CredentialVault.IsUnlocked)
                {
                    pxNone++;
                }
                pxA.Uses.Add(id + " – " + (CredentialVault.Exists && !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt") : Lang.T("Zugang nicht im Tresor")));
                continue;
            }
            pxA.Uses.Add(Lang.F("{0} · Client-ID {1} · Zugang aus dem Tresor{2} · Aufträge {3} Tage{4}", id, J.S(pt, "clientId"),
                J.S(pt, "wsClientId").Length > 0 ? " · Workstation monitoring" : "",
                J.I(pt, "jobDays", 30),
                J.B(pt, "capture") ? " · Rohantworten (Testmodus)" : ""));
            // jobDays defaults to 30. wsClientId is passed even when empty, and only a non-empty
            // value adds the monitoring note.
            pxA.Starts.Add(new JsonObject
            {
                ["tenantId"] = cid,
                ["clientId"] = J.S(pt, "clientId"),
                ["wsClientId"] = J.S(pt, "wsClientId"),
                ["capture"] = J.B(pt, "capture"),
                ["jobDays"] = J.I(pt, "jobDays", 30)
            });
            // Analytics is only described when enabled and a server is set. Its password state is
            // shown but never affects Ready or the start object.
            if (J.B(pt, "sqlEnabled") && J.S(pt, "sqlServer").Length > 0)
            {
                string sk = VaultService.PrintixSqlKey(cid);
                // The stored-password check passes with sqlTestMode, when the set contains sk
                // without its "printix-sql:" prefix, or when an unlocked vault returns an entry
                // for sk.
                bool sqlHit = J.B(prs, "sqlTestMode") || pxSql.Contains(sk.Substring("printix-sql:".Length))
                    || (CredentialVault.IsUnlocked && CredentialVault.Get(sk) is not null);
                pxA.Uses.Add(Lang.F("Analytics: {0} / {1} · {2} Tage · {3}", J.S(pt, "sqlServer"),
                    J.S(pt, "sqlDatabase"), J.I(pt, "sqlDays", 90),
                    sqlHit ? "Kennwort im Tresor"
                        : CredentialVault.Exists && !CredentialVault.IsUnlocked
                            ? "Tresor gesperrt" : "Kennwort fehlt – „Einstellungen …“ → Printix Analytics → „Datenbank testen“"));
            }
            else
            {
                pxA.Uses.Add(Lang.T("Analytics: nicht eingerichtet – Druckvolumen je Drucker und Benutzer über „Einstellungen …“ → Printix Analytics"));
            }
        }
        // Reason is set explicitly to empty, so the ready state carries no hint. The other
        // branches follow the usual locked, missing, not-set-up order.
        if (pxA.Starts.Count > 0)
        {
            pxA.Configured = pxA.Ready = true;
            pxA.Chip = pxTest ? Lang.T("bereit (Testdaten)") : "bereit";
            pxA.ChipKind = "ok";
            pxA.Reason = "";
        }
        else if (pxNone > 0)
        {
            pxA.Configured = true;
            pxA.Chip = Lang.T("Tresor gesperrt");
            pxA.ChipKind = "locked";
            pxA.Action = "unlock";
            pxA.Reason = Lang.T("Client-ID und Client Secret liegen im Tresor.");
        }
        else if (pxSet > 0)
        {
            pxA.Configured = true;
            pxA.Chip = Lang.T("Zugang fehlt");
            pxA.ChipKind = "warn";
            pxA.Action = "settings";
            pxA.Reason = Lang.T("Kein gespeicherter Zugang – unter „Einstellungen …“ eingeben, testen und im Tresor speichern.");
        }
        else
        {
            pxA.Chip = Lang.T("nicht eingerichtet");
            pxA.ChipKind = "off";
            pxA.Action = "setup";
            pxA.Reason = Lang.T("API-Anwendung „Cloud Print API“ im Printix Administrator anlegen (Hilfe: Printix-Einrichtung).");
        }
        pxA.Inventory = InventoryText("printix", "Printix-Tenant(s)", sc);
        ApplyHistory("printix", pxA, hist);
        areas.Add(pxA);

        // The list always holds all 17 areas, in the order they were appended above.
        return areas;
    }
}
