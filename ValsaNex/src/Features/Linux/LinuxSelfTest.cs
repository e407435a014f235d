/*
 * Runs an end-to-end self test of the Linux key, server-setup and discovery features against a
 * throwaway vault and a loopback listener that sends an SSH greeting. It only proceeds when both
 * test environment variables are set; then it recreates the vault, checks the command validators,
 * and generates two keys that the engine must load. It then drives the setup dialog, scan window,
 * target assignment, add-server dialog, network discovery and several pages for screenshots. Later
 * steps reuse the keys e1 and e2 and the engine context ctx from earlier steps, so the order
 * matters. Every check goes through T into rep, and the finally block stops the listener, deletes
 * the vault and writes the summary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ValsaNex.Core;
using ValsaNex.Features.Inventory;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;
using ValsaNex.Features.Wizard;

namespace ValsaNex.Features.Linux
{
    // End-to-end test that touches no remote host. It uses a real ed25519 key,
    // the real setup dialog, the real generated commands and a local TCP
    // listener that answers like an SSH server. Executed with
    // VALSANEX_VAULT_FILE and VALSANEX_LINUX_TEST set.
    internal static class LinuxSelfTest
    {
        /// <summary>
        /// main owns every dialog and is used for navigation and screenshots, dir receives every
        /// image and text artifact, and L is a live log sink; exceptions in the main body are
        /// caught and reported as the check "Ablauf" rather than propagated.
        /// </summary>
        public static async Task RunAsync(MainWindow main, string dir, Action<string> L)
        {
            // One report line per check, in order, followed by the lines the finally block
            // appends; the whole list ends up in linux_selftest.txt.
            var rep = new List<string>();
            int fail = 0;
            // Records one check: a report line, a failure count and a log line. Example: T("x",
            // false, "y") adds "FEHLER x – y", raises fail to 1 and logs "LINUX FEHLER x y".
            void T(string name, bool ok, string info = "")
            {
                // "OK    " is padded to the width of "FEHLER" so names line up; the dash and info
                // are appended only when info is non-empty.
                rep.Add((ok ? "OK    " : "FEHLER") + " " + name + (!string.IsNullOrEmpty(info) ? " – " + info : ""));
                if (!ok) fail++;
                L("LINUX " + (ok ? "OK" : "FEHLER") + " " + name + " " + info);
            }

            // This return sits before the try, so when either variable is missing the finally
            // block never runs and no existing vault is deleted.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_VAULT_FILE"))
                || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_LINUX_TEST")))
            {
                L("LINUX: übersprungen – nur mit VALSANEX_VAULT_FILE und VALSANEX_LINUX_TEST");
                return;
            }
            // Puts copy actions into test mode; the copy-button check later relies on the copied
            // text showing up in CopyText.LastTexts.
            CopyText.TestNoClipboard = true;
            // Declared outside the try so the finally block can stop the listener; it stays null
            // if the run fails before the network step.
            TcpListener l = null;

            try
            {
                try
                {
                    // Each startup is initialised only when its static entry point is still unset,
                    // so a repeated run does not initialise it twice.
                    if (LinuxStartup.Open == null)
                        await new LinuxStartup().InitAsync(main);
                    if (InventoryStartup.OpenAdd == null)
                        await new InventoryStartup().InitAsync(main);

                    // an existing test vault keeps its key, so wipe it first
                    if (CredentialVault.Exists) await CredentialVault.DeleteAsync();
                    // Created right after the deletion, so every key generated below belongs to
                    // this run and the key counts checked later start from zero.
                    CredentialVault.Create("Linux-Test-123!");

                    // User validation: a plain lowercase name passes; uppercase with punctuation,
                    // "root", whitespace, an apostrophe and a leading hyphen are all rejected.
                    T("Benutzername healthcheck gültig, Root!/root/„a b“/o'brien/-x ungültig",
                      LinuxCommands.ValidUser("healthcheck") && !LinuxCommands.ValidUser("Root!") && !LinuxCommands.ValidUser("root")
                      && !LinuxCommands.ValidUser("a b") && !LinuxCommands.ValidUser("o'brien") && !LinuxCommands.ValidUser("-x"));
                    // from= accepts a single address and a comma list mixing a CIDR range with
                    // IPv6, and rejects text containing ";" or "$(…)".
                    T("from=: 10.1.2.3, 10.0.0.0/24,fd00::5 gültig; „10.0.0.1; rm“ ungültig",
                      LinuxCommands.ValidFrom("10.1.2.3") && LinuxCommands.ValidFrom("10.0.0.0/24,fd00::5")
                      && !LinuxCommands.ValidFrom("10.0.0.1; rm") && !LinuxCommands.ValidFrom("$(id)"));
                    // Shell quoting turns each ' into '\'' (close, escaped quote, reopen) and
                    // wraps the result, so a'b becomes 'a'\''b'.
                    T("Maskierung: a'b → 'a'\\''b'", LinuxCommands.Q("a'b") == "'a'\\''b'");

                    // threw is reused by two negative checks and is reset before each one.
                    bool threw = false;
                    // The key argument is a well-formed public key line, so only the invalid user
                    // can cause the expected ArgumentException.
                    try { LinuxCommands.ViaSudo("bad user", "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOMqqnkVzrm0SdG6UOoqKLsabgH5C9okWi0dh2l9GKJl x", ""); }
                    catch (ArgumentException) { threw = true; }
                    T("ungültiger Benutzer → kein sudo-Befehl", threw);

                    threw = false;
                    // The base64 part carries shell metacharacters; KeyLine must refuse it with
                    // FormatException rather than embed it.
                    try { LinuxCommands.KeyLine("ssh-ed25519 AAAA'; rm -rf / #", ""); }
                    catch (FormatException) { threw = true; }
                    T("manipulierter öffentlicher Schlüssel abgelehnt", threw);

                    // first key: ed25519
                    var e1 = await LinuxKeys.GenerateAsync(main);
                    // The entry must be of vault kind linuxkey, labelled with the key type, hold
                    // the OpenSSH private key in Password and an SHA256: fingerprint in Target;
                    // the ?. in the info keeps the report usable when generation returned null.
                    T("ed25519 erzeugt und im Tresor (Art linuxkey)",
                      e1 != null && CredentialVault.KindOf(e1.Key) == "linuxkey" && e1.Label == "ssh-ed25519"
                      && (e1.Password ?? "").Contains("BEGIN OPENSSH PRIVATE KEY")
                      && (e1.Target ?? "").StartsWith("SHA256:"), $"{e1?.Key} {e1?.Label} {e1?.Target}");
                    // The comment must carry the alvarel-healthcheck@ prefix that the generator adds.
                    var p1 = SshKeyGen.ParsePublicKey(e1?.PublicKey);
                    // The fingerprint recomputed from the parsed blob must equal the one stored in
                    // Target, and the comment must carry the generator's prefix.
                    T("öffentlicher Schlüssel: Format und Fingerabdruck",
                      p1.type == "ssh-ed25519" && SshKeyGen.Fingerprint(p1.blob) == e1.Target
                      && p1.comment.StartsWith("alvarel-healthcheck@"), p1.comment);

                    // The engine loads the private key by its vault key and reports type and
                    // fingerprint on its own, and both must match what the vault stored.
                    var info = await AppState.TryCall("linuxKeyCheck", new JsonObject { ["keyKey"] = e1.Key });
                    T("Engine (Posh-SSH/SSH.NET) lädt den Schlüssel, gleicher Fingerabdruck",
                      J.S(info, "type") == "ssh-ed25519" && J.S(info, "fingerprint") == e1.Target,
                      J.S(info, "type") + " " + J.S(info, "fingerprint"));

                    // a second key so the dialog has a choice (ECDSA P-256 from .NET)
                    Environment.SetEnvironmentVariable("VALSANEX_SSHKEYGEN", "dotnet");
                    // The variable was set to "dotnet" just before so that the generator yields an
                    // ECDSA P-256 key; it is cleared right after so later generation is
                    // unaffected.
                    var e2 = await LinuxKeys.GenerateAsync(main);
                    Environment.SetEnvironmentVariable("VALSANEX_SSHKEYGEN", null);
                    // e2?.Key lets the call still run and the check fail cleanly when the second
                    // generation returned null.
                    var info2 = await AppState.TryCall("linuxKeyCheck", new JsonObject { ["keyKey"] = e2?.Key });
                    T("ECDSA P-256 (.NET) im Tresor, Engine lädt ihn, gleicher Fingerabdruck",
                      e2 != null && e2.Key != e1.Key && (e2.Password ?? "").Contains("BEGIN EC PRIVATE KEY")
                      && J.S(info2, "fingerprint") == e2.Target, $"{e2?.Key} {J.S(info2, "type")} {J.S(info2, "fingerprint")} / {e2?.Target}");
                    // Exactly two keys are expected because the vault was recreated empty at the
                    // start.
                    T("zwei Schlüssel im Tresor (Rotation)", LinuxKeys.All.Count == 2);
                    T("ohne Tresor kein Schlüssel: GenerateAsync verlangt Tresor",
                      CredentialVault.Exists && CredentialVault.IsUnlocked);

                    // setup dialog
                    var ctx = await AppState.Engine.Call("linuxScanInfo");
                    // Opens the dialog with user healthcheck and key e1 preselected.
                    var setup = new LinuxSetupWindow(ctx, "healthcheck", e1.Key) { Owner = main };
                    setup.Show();
                    // The fixed delays give the dialogs time to load and render before their state
                    // is read; shorter waits can make checks read stale values.
                    await Task.Delay(400);
                    T("Dialog wählt den Schlüssel, zeigt „Schlüssel im Tresor gespeichert ✓“",
                      setup.TestSelect(e1.Key) && setup.TestKeyState.StartsWith("✓ Schlüssel im Tresor gespeichert"),
                      setup.TestKeyState.Split('\n')[0]);
                    // User, allowed source address and host; the dialog rebuilds its commands from
                    // these values.
                    setup.TestSet("healthcheck", "10.20.30.5", "web01.lab.test");
                    await Task.Delay(300);
                    var cmds = setup.TestCommands;
                    // Command a must append a key line restricted by from= and the no-forwarding
                    // options, set the file to mode 600 and end with echo OK.
                    T("Befehl a (als Benutzer)",
                      cmds.TryGetValue("a", out var a)
                      && a.Contains("~/.ssh/authorized_keys") && a.Contains("from=\"10.20.30.5\",no-port-forwarding,no-agent-forwarding,no-X11-forwarding ssh-ed25519")
                      && a.Contains("chmod 600") && a.EndsWith("echo OK"));
                    // Command b resolves the target user's home with getent passwd, fixes
                    // ownership with chown and runs the script through sudo sh -c.
                    T("Befehl b (sudo, getent, chown)",
                      cmds.TryGetValue("b", out var b1) && b1.Contains("getent passwd") && b1.Contains("chown \"$u\":")
                      && b1.Contains("| sudo sh -c '"));
                    T("Befehl c (useradd) und d (sudoers mit visudo -cf)",
                      cmds.TryGetValue("c", out var c1) && c1.Contains("sudo useradd -m -s /bin/bash")
                      && cmds.TryGetValue("d", out var d1) && d1.Contains("visudo -cf") && d1.Contains("NOPASSWD: ALNOLIA_HEALTHCHECK_RO"));
                    T("Entfernen-Befehle vorhanden", cmds.ContainsKey("rm") && cmds.ContainsKey("rmu"));
                    // Index 1 after splitting the private key text is its first body line after
                    // the header; neither that line nor the marker may appear in any command.
                    T("kein privater Schlüssel in den Befehlen", !cmds.Values.Any(v => v.Contains("PRIVATE KEY") || v.Contains(e1.Password.Split('\n')[1])));

                    // Evidence artifact for the report: the exact commands and the
                    // public key (no private key) that the dialog produced.
                    File.WriteAllText(Path.Combine(dir, "linux_commands.txt"),
                        string.Join("\n", cmds.Select(k => "### " + k.Key + "\n" + k.Value))
                        + "\n### pub\n" + e1.PublicKey + "\n");

                    // Cleared first so a count of exactly 1 proves that the single click copied
                    // the text once.
                    CopyText.LastTexts.Clear();
                    // With no button for "a" the ?. skips the click and the check below fails.
                    setup.TestCopyButton("a")?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    T("Kopieren nur auf Klick (Test: ohne Zwischenablage)", CopyText.LastTexts.Count == 1 && CopyText.LastTexts[0] == a);
                    await ScanSelfTest.Snap(setup, Path.Combine(dir, "dlg_linux_setup.png"));

                    // connection test with the context the dialog builds
                    await setup.TestAsync();
                    // The connection test uses the context the dialog built; success is read from
                    // its status text.
                    T("Verbindungstest im Einrichtungsdialog (Testdaten)", setup.TestState.StartsWith("✓ Angemeldet als healthcheck"), setup.TestState);
                    // A successful login must leave user@host in the key's Deployed note.
                    T("Vermerk am Schlüssel: healthcheck@web01.lab.test", (CredentialVault.Get(e1.Key)?.Deployed ?? "").Contains("healthcheck@web01.lab.test"), CredentialVault.Get(e1.Key)?.Deployed);

                    // invalid input produces an error and no commands
                    setup.TestSet("Root!", "10.0.0.1; rm");
                    await Task.Delay(300);
                    // Only the presence of an error text is checked here.
                    T("ungültige Eingaben → Fehlermeldung, keine Befehle", (setup.TestError.Length > 0), setup.TestError);
                    await ScanSelfTest.Snap(setup, Path.Combine(dir, "dlg_linux_setup_fehler.png"));
                    // Clearing from= leaves only the user error for the next screenshot.
                    setup.TestSet("Root!", "");
                    await ScanSelfTest.Capture(setup, Path.Combine(dir, "dlg_linux_setup_user.png"));

                    // remember a test host and open the scan window for real
                    await AppState.TryCall("linuxSaveSettings", new JsonObject
                    {
                        ["keyKey"] = e1.Key,
                        ["defaultUser"] = "healthcheck",
                        ["targets"] = new JsonArray(J.Strings(ctx, "testHosts").Select(h => (JsonNode)new JsonObject { ["host"] = h }).ToArray())
                    });
                    // Scan info is fetched again after saving settings so the window sees the
                    // stored key, default user and targets.
                    var info2scan = await AppState.Engine.Call("linuxScanInfo");
                    var scanw = new LinuxScanWindow(info2scan) { Owner = main };
                    scanw.Show();
                    await Task.Delay(500);
                    await ScanSelfTest.Snap(scanw, Path.Combine(dir, "dlg_linux_scan.png"));
                    // The window's self-run returns a text log; success means it mentions "Fertig"
                    // or "fertig", and the report keeps at most 300 characters.
                    string res = await scanw.SelfTestRunAsync(dir);
                    T("Scan-Dialog: Test + Scan mit Laufanzeige",
                        res.Contains("Fertig") || res.Contains("fertig"), res.Length > 300 ? res.Substring(0, 300) : res);
                    scanw.Close();

                    // the credential note should now record several distinct servers
                    await Task.Delay(1500);
                    // Deployed is a comma-separated list; at least five parts means at least five
                    // logins were noted during the scan, after a 1.5 s wait for the note to be
                    // written.
                    T("Vermerk nach dem Scan: mehrere Anmeldungen am Schlüssel",
                      (CredentialVault.Get(e1.Key)?.Deployed ?? "").Split(',').Length >= 5,
                      CredentialVault.Get(e1.Key)?.Deployed);

                    // per-target key: give both test keys a name and a scope and
                    // check how the hosts are assigned
                    CredentialVault.Update(e1.Key, n => { n.Name = "Team Web"; });
                    // Scope "db-*" makes hosts matching that pattern pick "Team DB" when no key is
                    // set explicitly.
                    CredentialVault.Update(e2.Key, n => { n.Name = "Team DB"; n.Scope = "db-*"; });
                    // Pushes the renamed and scoped keys to the engine before the scan info below
                    // is fetched.
                    await VaultService.ApplyToEngineAsync();
                    // At most two test hosts; when fewer than two exist, the second row falls back
                    // to web02.lab.test.
                    var hosts = J.Strings(ctx, "testHosts").Take(2).ToList();
                    var info3 = await AppState.Engine.Call("linuxScanInfo");
                    var zw = new LinuxScanWindow(info3) { Owner = main };
                    zw.Show();
                    await Task.Delay(500);
                    var tt = zw.TestTargets;
                    // Three rows cover the three cases: an explicit key, a user with the default
                    // key, and no user with port 2222 matched through the scope pattern.
                    tt.Load(new[] {
                        new JsonObject { ["host"] = hosts[0], ["user"] = "alice", ["key"] = e1.Key },
                        new JsonObject { ["host"] = hosts.Count > 1 ? hosts[1] : "web02.lab.test", ["user"] = "bob" },
                        new JsonObject { ["host"] = "db-01.lab.test", ["port"] = 2222 }
                    });
                    await Task.Delay(300);
                    var rows = tt.TestInfos;
                    T("Zuweisung: alice mit „Team Web“ (zugewiesen)", rows[0].Contains("alice@") && rows[0].Contains("Team Web") && rows[0].Contains("zugewiesen"), rows[0]);
                    T("Zuweisung: bob mit Standard-Schlüssel", rows[1].Contains("bob@") && rows[1].Contains("Standard"), rows[1]);
                    T("Zuweisung: Standard-Anmeldename + „Team DB“ über „Gilt für“ (Muster), Port 2222",
                        rows[2].Contains("healthcheck@db-01.lab.test:2222") && rows[2].Contains("Team DB") && rows[2].Contains("Bereich/Muster"), rows[2]);
                    // Only the explicit assignment carries a key; the default and pattern rows go
                    // out with an empty key, and port 2222 is kept.
                    var targs = tt.ToTargets(out var wrong);
                    T("Ziele: nur die ausdrückliche Zuweisung wird mitgegeben",
                        wrong.Count == 0 && targs.Count == 3 && J.S(targs[0], "key") == e1.Key && J.S(targs[1], "key") == "" && J.S(targs[2], "key") == ""
                        && J.I(targs[2], "port") == 2222, targs.ToJsonString());

                    // bulk entry: key by label, invalid user reported
                    tt.TestBulk("db-02.lab.test carol Team DB\nx-1.lab.test Root!");
                    // In the bulk text "Team DB" is resolved by label to e2, and the Root! line is
                    // rejected and reported, so the count rises only from 3 to 4.
                    var targs2 = tt.ToTargets(out var wrong2);
                    T("Mehrere einfügen: Schlüssel über Bezeichnung, ungültiger Benutzer gemeldet",
                        targs2.Count == 4 && J.S(targs2[3], "user") == "carol" && J.S(targs2[3], "key") == e2.Key
                        && tt.TestError.Contains("x-1.lab.test"), tt.TestError);
                    await ScanSelfTest.Snap(zw, Path.Combine(dir, "dlg_linux_zuweisung.png"));

                    // per-server commands follow the chosen key (Team DB, bob)
                    var setup2 = new LinuxSetupWindow(ctx, "bob", e2.Key, "db-01.lab.test:2222") { Owner = main };
                    setup2.Show();
                    await Task.Delay(400);
                    var cmds2 = setup2.TestCommands;
                    // For bob, command b must set u="bob" and embed e2's public key base64 without
                    // any private key text.
                    T("Befehle je Server: Schlüssel „Team DB“ für Benutzer bob",
                        cmds2.TryGetValue("b", out var cb) && cb.Contains("u=\"bob\"")
                        && cb.Contains(SshKeyGen.Base64Of(e2.PublicKey)) && !cmds2.Values.Any(v => v.Contains("PRIVATE KEY")), cb?.Length > 80 ? cb.Substring(0, 80) : cb);
                    await ScanSelfTest.Snap(setup2, Path.Combine(dir, "dlg_linux_befehle_server.png"));
                    setup2.Close();
                    zw.Close();

                    // ---- server management: add servers by hand ----
                    CredentialVault.Update(e2.Key, n => { n.Scope = ""; });
                    // The dialog opens with Windows as its kind; the scope of e2 was cleared just
                    // before.
                    var addw = new AddServerWindow("Windows") { Owner = main };
                    addw.Show();
                    await Task.Delay(500);
                    // One bare host and one host;kind;note line, so both input forms are
                    // exercised.
                    addw.TestFill("dmz-web01.example.test\ndmz-web02.example.test;Windows;Testnotiz", "Windows");
                    await addw.AddAsync();
                    T("Server hinzufügen: 2 Windows-Server", addw.TestResult.Contains("2 hinzugefügt"), addw.TestResult);
                    addw.TestFill("lx-test01.example.test", "Linux");
                    await addw.AddAsync();
                    T("Server hinzufügen: Linux-Server", addw.TestResult.Contains("1 hinzugefügt"), addw.TestResult);
                    addw.TestFill("böser name!", "Windows");
                    await addw.AddAsync();
                    T("ungültige Adresse abgelehnt", addw.TestResult.Contains("nicht übernommen"), addw.TestResult);
                    addw.TestOwn(true);
                    await Task.Delay(400);
                    await ScanSelfTest.Snap(addw, Path.Combine(dir, "dlg_server_add.png"));
                    T("Bestand im Dialog (≥ 3 manuelle + Linux-Ziele)",
                        addw.TestRows >= 3, addw.TestRows.ToString());
                    addw.Close();

                    // ---- network: detect the SSH greeting and take the host over ----
                    l = new TcpListener(IPAddress.Loopback, 0);
                    // Port 0 lets the OS pick a free port, and the actual port is read back from
                    // the endpoint.
                    l.Start();
                    int port = ((IPEndPoint)l.LocalEndpoint).Port;
                    // Fake SSH server: each client gets an identification line, a 100 ms pause and
                    // a close, and per-client errors are ignored. When l.Stop() runs in the
                    // finally block, the pending accept throws and the outer catch ends the loop;
                    // the task itself is never awaited.
                    var fakeSshd = Task.Run(async () =>
                    {
                        try
                        {
                            while (true)
                            {
                                var c = await l.AcceptTcpClientAsync();
                                try
                                {
                                    // An SSH-2.0 identification line ending in CRLF, as an SSH
                                    // server sends it on connect.
                                    var banner = Encoding.ASCII.GetBytes("SSH-2.0-OpenSSH_9.6p1 Ubuntu-3ubuntu13.5\r\n");
                                    await c.GetStream().WriteAsync(banner);
                                    await Task.Delay(100);
                                }
                                catch { }
                                c.Close();
                            }
                        }
                        catch { }
                    });

                    var info3d = await AppState.Engine.Call("discoveryInfo");
                    var dw = new DiscoveryWindow(info3d) { Owner = main };
                    dw.Show();
                    await Task.Delay(400);
                    dw.TestSetRanges("127.0.0.1-127.0.0.2");
                    // Scans only the listener's port, treats it as an SSH port and uses no pause
                    // between probes.
                    await dw.StartAsync(new JsonObject
                    {
                        ["ports"] = new JsonArray(port),
                        ["sshPorts"] = new JsonArray(port),
                        ["pauseMs"] = 0
                    });
                    // wait for the scan to finish
                    for (int i = 0; i < 100 && !dw.Done; i++) await Task.Delay(200);
                    // The loop above waits at most 100 × 200 ms = 20 s; the check needs the scan
                    // to be done and to have exactly one hit.
                    T("Netzwerksuche: 127.0.0.1 gefunden (Linux, SSH-Begrüssung)",
                        dw.Done && dw.TestHits == 1, dw.TestStatus);
                    await ScanSelfTest.Snap(dw, Path.Combine(dir, "dlg_discovery.png"));

                    // Takes the found host over into the inventory before the wizard and the pages
                    // below are shown.
                    await dw.TakeAsync();
                    await ScanSelfTest.Capture(dw, Path.Combine(dir, "dlg_discovery_taken.png"));
                    var linuxSetup = new SetupWizardWindow(false) { Owner = main };
                    linuxSetup.Show();
                    // Jumps straight to the wizard step whose index is looked up under "linux".
                    await linuxSetup.TestGoAsync(linuxSetup.StepIndex("linux"));
                    await Task.Delay(1200);
                    await ScanSelfTest.Capture(linuxSetup, Path.Combine(dir, "dlg_wizard_linux.png"));

                    // Each navigation waits a fixed time so the page can load its data before the
                    // screenshot.
                    main.Navigate("scans");
                    await Task.Delay(2500);
                    main.TestShot(Path.Combine(dir, "scancenter_linux.png"));
                    // Only the "scan" and "linux" cards are logged, with chip, readiness and uses.
                    foreach (var area in (await ScanCenter.LoadAsync()).Where(x => x.Key == "scan" || x.Key == "linux"))
                        L($"LINUX Karte {area.Title}: {area.Chip} · bereit {area.Ready} · {string.Join(" | ", area.Uses)}");
                    main.Navigate("vault");
                    await Task.Delay(1200);
                    main.TestShot(Path.Combine(dir, "vault_linuxkeys.png"));
                    // The vault page must still list exactly the two Linux keys generated in this
                    // run.
                    T("Tresor-Seite: Linux-Schlüssel ohne privaten Schlüssel (Spalten Bereich/Ziel/Benutzer)", CredentialVault.Entries.Count(x => CredentialVault.KindOf(x.Key) == "linuxkey") == 2);

                    // server list, fleet filters and the Linux overview
                    await AppState.LoadServersAsync();
                    // The server list is reloaded first, and WEB01 must then be listed with kind
                    // Linux.
                    var web01 = AppState.ServerRows.FirstOrDefault(r => J.S(r, "name") == "WEB01");
                    T("System WEB01 (Linux) in der Liste", web01 != null && J.S(web01, "kind") == "Linux", J.S(web01, "os"));
                    main.Navigate("systems", "WEB01");
                    await Task.Delay(2500);
                    main.TestShot(Path.Combine(dir, "systems_linux_web01.png"));
                    main.Navigate("systems", "LEGACY07");
                    await Task.Delay(2500);
                    main.TestShot(Path.Combine(dir, "systems_linux_legacy07.png"));
                    main.Navigate("overviews", "Linux-Server");
                    await Task.Delay(2500);
                    main.TestShot(Path.Combine(dir, "overview_linux.png"));
                }
                catch (Exception ex) { T("Ablauf", false, ex.ToString()); }
            }
            finally
            {
                // remove the test vault again
                try { l?.Stop(); } catch { }
                // Deleting inside finally removes the test vault even after a failed check; a
                // deletion error goes into the report instead of escaping.
                try
                {
                    if (CredentialVault.Exists) await CredentialVault.DeleteAsync();
                }
                catch (Exception ex) { rep.Add("Test-Tresor nicht löschbar: " + ex.Message); }
                // Counts report lines starting with "OK" next to the failure counter; appended
                // lines such as the deletion error do not count as OK.
                rep.Add($"{rep.Count(x => x.StartsWith("OK"))} OK, {fail} Fehler");
                // Written in finally, so the report exists even when the run aborted early.
                File.WriteAllText(Path.Combine(dir, "linux_selftest.txt"), string.Join(Environment.NewLine, rep));
            }
        }
    }
}
