/*
 * Keeps a locked, replaceable registry of the vault's credential kinds, with each built-in kind's
 * labels, key rule and connection test. The static constructor registers the built-in kinds before
 * any member is used. Of resolves an entry or kind id to a registered kind, or builds a fallback
 * kind that is not registered. Most tests first push the entry's user and password to the engine
 * with vaultPut, then run an engine command. They turn its JSON reply into a VaultTestResult whose
 * first value is true, false, or null when nothing could be judged.
 */
using System.Text.Json.Nodes;
using System.Windows;
using ValsaNex.Core;
using ValsaNex.Features.Linux;
using ValsaNex.Features.Scan;
using Lang = ValsaNex.Core.Lang;

namespace ValsaNex.Features.Vault;

/// <summary>
/// Erweiterungspunkt für die Zugangsarten des Tresors. Jede Art meldet sich mit Id/Name/Glyph/Order
/// an, damit das Tresor-Fenster nicht jedes Modul hart aufzählen muss.
/// Die im Wizard gepflegten Arten melden wir hier selbst an.
/// </summary>
public static class VaultKinds
{
    /// <summary>
    /// The shared list is guarded by locking on itself. It is read only through All and Of, and All
    /// hands out a copy.
    /// </summary>
    private static readonly List<VaultKind> _all = [];

    /// <summary>Eine Zugangsart melden (oder ersetzen).</summary>
    public static void Register(VaultKind k)
    {
        // Ids match case-insensitively, so registering "SSH" replaces "ssh". The remove and the
        // add happen under one lock, so no reader sees the kind missing in between.
        lock (_all) { _all.RemoveAll(x => string.Equals(x.Id, k.Id, StringComparison.OrdinalIgnoreCase)); _all.Add(k); }
    }

    /// <summary>
    /// Returns a snapshot sorted under the lock by Order, then Name. For the built-ins that gives
    /// ad (10), win (15), ssh (20), vm (30) and so on, up to linuxkey (60).
    /// </summary>
    public static IReadOnlyList<VaultKind> All { get { lock (_all) return [.. _all.OrderBy(k => k.Order).ThenBy(k => k.Name)]; } }

    /// <summary>Die Art eines Eintrags (Schlüssel + Bereich je nach Art) – oder das "Zugang"-Fallback.</summary>
    public static VaultKind Of(VaultEntry? e) => Of(CredentialVault.KindOf(e?.Key), e?.Area);

    public static VaultKind Of(string? kind, string? area = null)
    {
        lock (_all)
        {
            var k = _all.FirstOrDefault(x => string.Equals(x.Id, kind, StringComparison.OrdinalIgnoreCase));
            if (k is not null) return k;
        }
        // An unknown kind gets a fresh kind that is not registered. Of("foo") is named "foo",
        // Of("foo", "Drucker") is named "Drucker", and Of(null) is named "Zugang" with Id "".
        // Order 900 sorts it after every built-in.
        return new VaultKind { Id = kind ?? "", Name = string.IsNullOrWhiteSpace(area) ? kind ?? "Zugang" : area!, Order = 900 };
    }

    /// <summary>
    /// Runs once before the class is first used, so All and Of always include these kinds. The ad
    /// and win kinds set no Test. A later Register with the same Id replaces a built-in.
    /// </summary>
    static VaultKinds()
    {
        // Die Art-Ids entsprechen "kind" im API-Objekt.
        Register(new()
        {
            Id = "ad", Name = "Active Directory", Glyph = "\uE716", Order = 10,
            Area = "Active Directory",
            TargetLabel = Lang.T("Domäne"),
            TestNote = Lang.T("Wird beim Anmelden (Knopf „Anmelden“ oben rechts) geprüft – kein eigener Test.")
        });
        Register(new()
        {
            Id = "win", Name = "Windows-Anmeldung", Glyph = "\uE7F4", Order = 15,
            Area = "Windows-Server (eigene Anmeldung)",
            TargetLabel = Lang.T("Server (Notiz, z. B. erster Server)"), HasScope = true,
            KeyFor = _ => "win",                                 // ein Zugang für alle Server – der Schlüssel-Server ist nur Notiz
            UserLabel = Lang.T("Benutzer (DOMÄNE\\konto bzw. .\\admin)"),
            TestNote = Lang.T("Wird beim Scan der gebundenen bzw. zugeordneten Server geprüft (WinRM, nur lesend).")
        });
        Register(new()
        {
            Id = "ssh", Name = "Switch (SSH)", Glyph = "\uE8CE", Order = 20,
            Area = "Switches (SSH)", TargetLabel = Lang.T("Testziel (Switch-Adresse)"),
            TargetHint = Lang.T("Adresse, an der „Verbindung testen“ die Anmeldung prüft."),
            HasScope = true, KeyFor = _ => "ssh",
            Test = TestSshAsync
        });
        Register(new()
        {
            Id = "vm", Name = "VMware vCenter/ESXi", Glyph = "\uE977", Order = 30,
            Area = "VMware", TargetLabel = Lang.T("vCenter/ESXi (mehrere mit Komma)"), HasCert = true,
            KeyFor = _ => "vm",                                  // ein Zugang für alle vCenter/ESXi
            Test = TestVmAsync
        });
        // The vault key is computed by VaultService.UniFiKey from the entry, so the target is
        // read-only here.
        Register(new()
        {
            Id = "unifi", Name = "UniFi-Konsole", Glyph = "\uE701", Order = 40,
            Area = "UniFi", TargetLabel = Lang.T("Konsole (URL)"), TargetEditable = false,
            TargetHint = Lang.T("Die Adresse ist Teil des Tresor-Schlüssels – für eine andere Konsole einen neuen Zugang anlegen."),
            HasCert = true, KeyFor = VaultService.UniFiKey, Test = TestUniFiAsync
        });
        // The test returns true whenever both engine calls return. The site count is summed over
        // the "sites" arrays of all consoles in the reply.
        Register(new()
        {
            Id = "unifi-cloud", Name = "UniFi Cloud (Site Manager)", Glyph = "\uE753", Order = 41,
            Area = "UniFi Cloud (Site Manager)", TargetLabel = Lang.T("Dienst"), TargetEditable = false,
            UserEditable = false, FixedUser = "API-Key", SecretLabel = Lang.T("API-Schlüssel"),
            KeyFor = _ => "unifi-cloud",
            Test = async e =>
            {
                await PushAsync(e);
                var consoles = (await AppState.Engine.Call("unifiCloudSites", new JsonObject())).A("consoles").ToList();
                return new VaultTestResult(true, Lang.F("Site Manager erreichbar: {0} Konsole(n), {1} Site(s).",
                    consoles.Count, consoles.Sum(c => c.A("sites").Count())));
            }
        });
        Register(new()
        {
            Id = "scc", Name = "Cisco Security Cloud", Glyph = "\uE83D", Order = 50,
            Area = "Cisco Security Cloud", TargetLabel = Lang.T("API-Adresse (URL)"), TargetEditable = false,
            TargetHint = Lang.T("Die Adresse ist Teil des Tresor-Schlüssels."), UserEditable = false,
            FixedUser = "API-Token", SecretLabel = "API-Token", KeyFor = VaultService.SccKey,
            Test = async e =>
            {
                await PushAsync(e);
                var r = await AppState.Engine.Call("sccTest", new JsonObject { ["url"] = e.Target });
                return new VaultTestResult(true, Lang.F("Anmeldung erfolgreich: {0} Domäne(n).",
                    r.A("domains").Count()));
            }
        });
        Register(new()
        {
            Id = "sophos", Name = "Sophos Firewall", Glyph = "\uE83D", Order = 51,
            Area = "Sophos Firewall", TargetLabel = "Firewall (URL)", TargetEditable = false,
            TargetHint = Lang.T("Die Adresse ist Teil des Tresor-Schlüssels."), HasCert = true,
            KeyFor = VaultService.SophosKey,
            Test = async e =>
            {
                await PushAsync(e);
                var r = await AppState.Engine.Call("sophosTest",
                    new JsonObject { ["url"] = e.Target, ["user"] = e.User, ["ignoreCert"] = e.IgnoreCert });
                // Uses the reply's hostname and falls back to host when hostname is empty.
                return new VaultTestResult(true, Lang.F("{0}: Anmeldung erfolgreich, Firmware {1}.",
                    r.S("hostname").Length > 0 ? r.S("hostname") : r.S("host"), r.S("firmware")));
            }
        });
        // Unlike the other kinds, this one has a Create hook and no KeyFor. Target, user and
        // secret are all read-only.
        Register(new()
        {
            Id = "linuxkey", Name = "Linux-Schlüssel (SSH)", Glyph = "\uE8D7", Order = 60,
            Area = "Linux-Schlüssel",
            TargetLabel = "Fingerabdruck", TargetEditable = false,
            UserLabel = Lang.T("Kommentar"), UserEditable = false,
            SecretLabel = Lang.T("Privater Schlüssel"), SecretEditable = false,
            HasScope = true,
            Create = LinuxKeys.GenerateAsync,
            Test = TestLinuxAsync,
        });
    }

    /// <summary>
    /// This is the shared first step of most tests. The later engine calls name the credential only
    /// by key (the ssh creds key, linuxTest's keyKey), so the engine must hold it under that key
    /// first.
    /// </summary>
    private static async Task PushAsync(VaultEntry e)
    {
        // An entry without a stored password stops the test with a VaultException, and nothing is
        // sent to the engine.
        if (string.IsNullOrEmpty(e.Password))
            throw new VaultException(Lang.T("Für diesen Zugang ist kein Kennwort gespeichert."));
        await AppState.Engine.Call("vaultPut", new JsonObject { ["key"] = e.Key, ["user"] = e.User, ["password"] = e.Password });
    }

    private static async Task<VaultTestResult> TestSshAsync(VaultEntry e)
    {
        // A blank target returns null, meaning not tested, before anything reaches the engine.
        if (string.IsNullOrWhiteSpace(e.Target)) return new(null, Lang.T("Bitte unter „Testziel“ die Adresse eines Switches eintragen."));
        await PushAsync(e);
        // Testziel-Host als Einzel-Host-Liste mit genau einem Versuch; noSave hält das Ergebnis nicht fest.
        var resp = await AppState.Engine.Call("wizTestSshMulti", new JsonObject
        {
            ["hosts"] = new JsonArray((JsonNode?)e.Target.Trim()),
            ["creds"] = new JsonArray(new JsonObject { ["key"] = e.Key, ["user"] = e.User }),
            ["maxAttempts"] = 1,
            ["noSave"] = true,
        });
        // A missing module flag counts as true. Only an explicit false yields the null result with
        // the engine's detail.
        if (!resp.B("module", true)) return new(null, resp.S("detail"));
        var res = resp.A("results").FirstOrDefault();
        // Only the first result row is read, since exactly one host was sent.
        return new(res.B("ok"), res.S("host") + ": " + res.S("detail"));
    }

    private static async Task<VaultTestResult> TestVmAsync(VaultEntry e)
    {
        var srv = ScanUi.SplitList(e.Target ?? "");
        // An empty server list stops here with null, before the "vm" credential is touched.
        if (srv.Length == 0) return new(null, Lang.T("Bitte unter „Ziel“ vCenter- oder ESXi-Adresse(n) eintragen."));
        // Writes under the fixed key "vm", not e.Key, and sends "" for a missing password, so
        // PushAsync's password check does not apply. This replaces whatever the engine held under
        // "vm".
        await AppState.Engine.Call("vaultPut", new JsonObject { ["key"] = "vm", ["user"] = e.User, ["password"] = e.Password ?? "" });
        try
        {
            var resp = await AppState.Engine.Call("wizTestVm", new JsonObject
            {
                ["servers"] = new JsonArray(srv.Select(s => (JsonNode?)s).ToArray()),
                ["user"] = e.User, ["ignoreCert"] = e.IgnoreCert, ["noSave"] = true
            });
            var rows = resp.A("results").ToList();
            var line = string.Join("\n", rows.Select(x => $"{(x.B("ok") ? "✓" : "✗")} {x.S("server")}: {x.S("detail")}"));
            // The result has three states. It is null if the module flag is false. Otherwise it is
            // true only when at least one row came back and every row is ok. Rows ✓ vc1 and ✗ esx2
            // give false, and no rows at all also give false.
            return new(resp.B("module", true) ? rows.Count > 0 && rows.All(x => x.B("ok")) : null, line);
        }
        finally
        {
            // The test replaced the engine's "vm" credential, so the saved "vm" entry is pushed
            // back when its key differs from e.Key and it has a password. Running this in finally
            // means it also happens when wizTestVm throws.
            var cur = CredentialVault.Get("vm");
            if (cur is not null && !string.Equals(cur.Key, e.Key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(cur.Password))
                await AppState.TryCall("vaultPut", new JsonObject { ["key"] = "vm", ["user"] = cur.User, ["password"] = cur.Password });
        }
    }

    private static async Task<VaultTestResult> TestUniFiAsync(VaultEntry e)
    {
        await PushAsync(e);
        var sites = (await AppState.Engine.Call("unifiSites", new JsonObject { ["url"] = e.Target, ["user"] = e.User, ["ignoreCert"] = e.IgnoreCert }))
                              .A("sites").ToList();
        // Shows at most five sites, each by desc, with name passed as the fallback value.
        return new(true, Lang.F("Anmeldung erfolgreich: {0} Site(s){1}.", sites.Count,
            sites.Count > 0 ? " – " + string.Join(", ", sites.Take(5).Select(s => s.S("desc", s.S("name")))) : ""));
    }

    private static async Task<VaultTestResult> TestLinuxAsync(VaultEntry e)
    {
        // "user@host" des ersten Eintrags in der Einsatz-Liste, sonst ein Zugang ohne Server
        var entry = (e.Deployed ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                      .FirstOrDefault(x => x.Contains('@'));
        // A null or empty Deployed, or one with no user@host entry, returns null before the key is
        // pushed.
        if (entry is null) return new(null, Lang.T("Noch auf keinem Server eingetragen bzw. verwendet – zuerst „Befehl für Server anzeigen“ und auf dem Server ausführen, dann im Linux-Scan den Server hinzufügen."));
        // Splits at the first '@', then reads an optional port after the host's last ':'.
        // "root@srv1:2222" gives user root, host srv1 and port 2222; "root@srv1" keeps port 22. A
        // non-numeric suffix leaves the host unchanged.
        var user = entry[..entry.IndexOf('@')];
        var host = entry[(entry.IndexOf('@') + 1)..];
        int port = 22;
        int c = host.LastIndexOf(':');
        if (c > 0 && int.TryParse(host[(c + 1)..], out var p)) { port = p; host = host[..c]; }
        await PushAsync(e);
        var r = await AppState.Engine.Call("linuxTest", new JsonObject
            { ["host"] = host, ["port"] = port, ["user"] = user, ["keyKey"] = e.Key });
        // The host shown comes from the reply and falls back to the parsed host.
        return new(true, $"{user}@{r.S("host", host)}: {r.S("os")} · Kernel {r.S("kernel")}");
    }
}
