using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Linux;

/// <summary>
/// Linux-Zugang einrichten: Scan-Schlüssel im Tresor wählen bzw. erzeugen, Anmeldename und from=-Adresse,
/// daraus die Befehle für den Server (zum Kopieren in PuTTY) und ein Verbindungstest.
/// </summary>
public sealed class LinuxSetupWindow : Window
{
    readonly JsonNode _info;
    readonly ComboBox _keys = new() { MinWidth = 320, Padding = new Thickness(6, 4, 6, 4) };
    readonly TextBox _name = new() { Padding = new Thickness(6, 5, 6, 5) }, _user = new() { Padding = new Thickness(6, 5, 6, 5) },
        _from = new() { Padding = new Thickness(6, 5, 6, 5) }, _server = new() { Padding = new Thickness(6, 5, 6, 5) },
        _pub = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), Padding = new Thickness(6, 4, 6, 4) };
    readonly CheckBox _restrict = new() { Content = Lang.T("Schlüssel einschränken: no-port-forwarding, no-agent-forwarding, no-X11-forwarding (empfohlen)"), IsChecked = true, Margin = new Thickness(0, 0, 0, 8) };
    readonly TextBlock _keyState = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
        _fp = new() { TextWrapping = TextWrapping.Wrap, Opacity = .75, FontSize = 12, Margin = new Thickness(0, 0, 0, 8) },
        _testState = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) }, _err = ScanUi.Error();
    readonly StackPanel _cmds = new();
    readonly Dictionary<string, string> _commands = new();
    readonly Dictionary<string, Button> _copy = new();

    /// <summary>Der gewählte Schlüssel (Tresor-Schlüssel) bzw. null.</summary>
    public string? KeyKey => (_keys.SelectedItem as ComboBoxItem)?.Tag as string;
    public string LoginName => _user.Text.Trim();
    VaultEntry? Key => KeyKey is { } k ? CredentialVault.Get(k) : null;

    public LinuxSetupWindow(JsonNode info, string? user = null, string? keyKey = null, string? server = null)
    {
        _info = info;
        ScanUi.Theme(this);
        Title = Lang.T("Linux-Zugang einrichten"); Width = 860; SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height - 40; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(Lang.T("Linux-Zugang einrichten (SSH-Schlüssel)")));
        root.Children.Add(ScanUi.Muted(Lang.T("Der Linux-Scan meldet sich per SSH-Schlüssel an und führt nur fest hinterlegte, lesende Befehle aus. Das Schlüsselpaar erzeugt das Tool selbst; der private Schlüssel liegt ausschliesslich verschlüsselt im Tresor dieses Profils. Auf dem Server wird nur der öffentliche Schlüssel eingetragen – mit einem der Befehle unten (in PuTTY einfügen: Rechtsklick).")));
        var help = ScanUi.HelpButton("Linux-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung mit PuTTY"));
        help.HorizontalAlignment = HorizontalAlignment.Left; help.Margin = new Thickness(0, 0, 0, 12);
        root.Children.Add(help);

        root.Children.Add(Head(Lang.T("1. Scan-Schlüssel")));
        var gen = ScanUi.Button(Lang.T("Neuen Schlüssel erzeugen"));
        var del = ScanUi.Button(Lang.T("Schlüssel löschen …"));
        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Children = { _keys, gen, del } };
        root.Children.Add(ScanUi.Field(Lang.T("Schlüssel im Tresor"), keyRow, 0));
        root.Children.Add(_keyState);
        root.Children.Add(ScanUi.Field(Lang.T("Bezeichnung des Schlüssels (optional, z. B. „Team Web“ – mehrere Schlüssel nebeneinander, ein neuer ersetzt keinen bestehenden)"), _name));
        root.Children.Add(ScanUi.Field(Lang.T("Öffentlicher Schlüssel (darf weitergegeben werden):"), _pub, 2));
        root.Children.Add(_fp);

        root.Children.Add(Head(Lang.T("2. Anmeldung auf dem Linux-Server")));
        root.Children.Add(ScanUi.Field(Lang.T("Anmeldename auf dem Server (Pflicht, z. B. healthcheck – nicht root)"), _user));
        root.Children.Add(ScanUi.Field(Lang.T("Adresse dieses PCs für from=\"…\" (optional, empfohlen)"), _from, 2));
        root.Children.Add(Addresses());
        root.Children.Add(_restrict);

        root.Children.Add(Head(Lang.T("3. Befehl auf dem Server ausführen (PuTTY)")));
        root.Children.Add(_cmds);
        root.Children.Add(_err);

        root.Children.Add(Head(Lang.T("4. Verbindung testen (optional)")));
        var test = ScanUi.Button(Lang.T("Verbindung testen"), false, 150);
        var testRow = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(test, Dock.Right);
        testRow.Children.Add(test); testRow.Children.Add(_server);
        root.Children.Add(ScanUi.Field(Lang.T("Adresse des Servers (Name, FQDN oder IP, optional :Port)"), testRow, 2));
        root.Children.Add(_testState);
        var close = ScanUi.Button(Lang.T("Schliessen"), true, 110);
        close.IsCancel = true; close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        _user.Text = user is { Length: > 0 } ? user : J.S(_info?["settings"], "defaultUser", "healthcheck");
        _server.Text = server ?? "";
        if (J.B(info, "testMode"))
        {
            _testState.Text = Lang.F("Testmodus (VALSANEX_LINUX_TEST): keine Verbindung, die Engine liest die Testdatei. Adressen: {0}", string.Join(", ", J.Strings(info, "testHosts")));
            if (_server.Text.Length == 0) _server.Text = J.Strings(info, "testHosts").FirstOrDefault() ?? "";
        }
        FillKeys(keyKey ?? J.S(_info?["settings"], "keyKey"));
        _keys.SelectionChanged += (_, _) => UpdateKey();
        _user.TextChanged += (_, _) => Build();
        _from.TextChanged += (_, _) => Build();
        _restrict.Click += (_, _) => Build();
        _name.LostFocus += (_, _) => SaveName();
        gen.Click += async (_, _) =>
        {
            try
            {
                var e = await LinuxKeys.GenerateAsync(this, _name.Text);
                if (e == null) { ScanUi.ShowError(_err, Lang.T("Kein Schlüssel erzeugt – ohne Tresor wird kein Schlüssel angelegt.")); return; }
                FillKeys(e.Key);
            }
            catch (Exception ex) { ScanUi.ShowError(_err, Lang.F("Schlüssel nicht erzeugt: {0}", ex.Message)); }
        };
        del.Click += async (_, _) => { if (await LinuxKeys.DeleteAsync(this, Key!)) FillKeys(null); };
        test.Click += async (_, _) => await TestAsync();
        UpdateKey();
    }

    static TextBlock Head(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 14.5, Margin = new Thickness(0, 8, 0, 6) };

    /// <summary>IPv4-Adressen dieses PCs zum Übernehmen in from=.</summary>
    TextBlock Addresses()
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .8, FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };
        t.Inlines.Add(Lang.T("Adressen dieses PCs: "));
        IPAddress[] ips;
        try { ips = Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).ToArray(); }
        catch { ips = []; }
        foreach (var ip in ips)
        {
            var l = new Hyperlink(new Run(ip.ToString()));
            l.Click += (_, _) => _from.Text = ip.ToString();
            t.Inlines.Add(l); t.Inlines.Add(" ");
        }
        t.Inlines.Add(Lang.T(" – Klick übernimmt. Mit from= gilt der Schlüssel nur von hier (bei NAT/Jump-Host die Adresse, die der Server sieht)."));
        return t;
    }

    /// <summary>Schlüsselliste neu füllen und <paramref name="select"/> wählen (sonst den ersten).</summary>
    void FillKeys(string? select)
    {
        _keys.Items.Clear();
        if (CredentialVault.IsUnlocked)
            foreach (var e in LinuxKeys.All) _keys.Items.Add(new ComboBoxItem { Content = LinuxKeys.Label(e), Tag = e.Key });
        var want = select is { Length: > 0 } && CredentialVault.IsUnlocked ? CredentialVault.Get(select)?.Key : null;
        _keys.SelectedItem = _keys.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == want) ?? _keys.Items.OfType<ComboBoxItem>().FirstOrDefault();
        UpdateKey();
    }

    void UpdateKey()
    {
        var e = Key;
        _keyState.Text = e != null
            ? Lang.F("✓ Schlüssel im Tresor gespeichert ({0}) · {1}{2}", LinuxKeys.Label(e), LinuxKeys.Describe(e),
                string.IsNullOrEmpty(e.Deployed) ? "" : Lang.F("\nEingetragen/verwendet für: {0}", e.Deployed))
            : !CredentialVault.Exists ? Lang.T("Noch kein Tresor – „Neuen Schlüssel erzeugen“ legt ihn an (ohne Tresor wird kein Schlüssel erzeugt).")
            : !CredentialVault.IsUnlocked ? Lang.T("Tresor gesperrt – entsperren, um einen gespeicherten Schlüssel zu wählen, oder einen neuen erzeugen.")
            : LinuxKeys.All.Count == 0 ? Lang.T("Noch kein Linux-Schlüssel im Tresor – „Neuen Schlüssel erzeugen“.")
            : Lang.T("Bitte einen Schlüssel wählen oder einen neuen erzeugen.");
        _keyState.Foreground = e != null ? Theme.Ok : Theme.ForeMuted;
        _name.Text = e?.Name ?? "";
        _pub.Text = e?.PublicKey ?? "";
        _fp.Text = e != null ? Lang.F("Fingerabdruck {0} · Kommentar {1} – auf dem Server prüfbar mit: ssh-keygen -lf ~/.ssh/authorized_keys", e.Target, e.User) : "";
        Build();
    }

    void SaveName()
    {
        var e = Key;
        if (e == null || (e.Name ?? "") == _name.Text.Trim()) return;
        try { CredentialVault.Update(e.Key, n => n.Name = _name.Text.Trim()); FillKeys(e.Key); }
        catch (Exception ex) { ScanUi.ShowError(_err, Lang.F("Bezeichnung nicht gespeichert: {0}", ex.Message)); }
    }

    /// <summary>Befehle für Schlüssel, Anmeldename und from= neu bilden; ungültige Eingaben zeigen nur den Fehler.</summary>
    void Build()
    {
        _cmds.Children.Clear(); _commands.Clear(); _copy.Clear();
        ScanUi.ShowError(_err, null);
        var e = Key;
        if (e == null) { _cmds.Children.Add(ScanUi.Muted(Lang.T("Erst einen Schlüssel wählen bzw. erzeugen – dann erscheinen hier die Befehle."))); return; }
        string user = _user.Text.Trim(), from = _from.Text.Trim(), pub = e.PublicKey ?? "";
        bool restrict = _restrict.IsChecked == true;
        if (LinuxCommands.UserError(user) is { } ue) { ScanUi.ShowError(_err, ue); return; }
        if (!LinuxCommands.ValidFrom(from)) { ScanUi.ShowError(_err, Lang.F("Ungültige Adresse für from=: „{0}“ – IPv4/IPv6, optional /Präfix, mehrere mit Komma.", from)); return; }
        try
        {
            Add("a", Lang.F("a) Angemeldet als {0} (PuTTY mit diesem Konto):", user), Lang.T("Legt ~/.ssh an, trägt den Schlüssel einmalig ein und setzt die Rechte (700/600). Ausgabe „OK“."), LinuxCommands.AsUser(pub, from, restrict));
            Add("b", Lang.F("b) Als Administrator mit sudo für den Benutzer {0}:", user), Lang.T("Heimatverzeichnis über getent passwd, Besitzer per chown – für Server, auf denen man sich als anderer Admin anmeldet."), LinuxCommands.ViaSudo(user, pub, from, restrict));
            Add("c", Lang.F("c) Optional: Konto {0} nur für den Scan anlegen (vor b ausführen):", user), Lang.T("Ohne Kennwort (Anmeldung nur mit dem Schlüssel); Gruppen adm/systemd-journal für das Lesen der Protokolle, falls vorhanden."), LinuxCommands.CreateUser(user));
            Add("d", Lang.T("d) Optional: sudo-Regel nur für lesende Befehle (Firewall, Prozesse der Ports, sshd -T, Journal):"), Lang.F("Wird erst mit visudo -cf geprüft und nur dann nach {0} geschrieben. Im Scan-Dialog danach „Leserechte über sudo“ einschalten.", LinuxCommands.SudoersFile), LinuxCommands.Sudoers(user));
            Add("rm", Lang.F("Entfernen (als Administrator): Schlüssel bei {0} austragen und sudo-Regel löschen", user), "", LinuxCommands.RemoveViaSudo(user, pub));
            Add("rmu", Lang.T("Entfernen (als der Benutzer selbst):"), "", LinuxCommands.RemoveAsUser(pub));
            Add("fp", Lang.T("Fingerabdruck des Servers anzeigen (zum Vergleich mit dem ersten Verbindungstest):"), "", LinuxCommands.HostKeyCommand);
        }
        catch (Exception ex) { _cmds.Children.Clear(); _commands.Clear(); ScanUi.ShowError(_err, ex.Message); }
    }

    /// <summary>Ein Befehl mit Überschrift, Hinweis und Knopf „Kopieren“ – kopiert wird nur auf Klick.</summary>
    void Add(string id, string head, string note, string cmd)
    {
        _commands[id] = cmd;
        _cmds.Children.Add(new TextBlock { Text = head, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) });
        if (note.Length > 0) _cmds.Children.Add(ScanUi.Muted(note));
        var copy = ScanUi.Button(Lang.T("Kopieren"));
        copy.VerticalAlignment = VerticalAlignment.Top;
        copy.Click += async (_, _) => { CopyText.Copy(cmd); copy.Content = Lang.T("✓ kopiert"); await Task.Delay(1500); copy.Content = Lang.T("Kopieren"); };
        _copy[id] = copy;
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(copy, Dock.Right);
        row.Children.Add(copy);
        row.Children.Add(new TextBox { Text = cmd, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 90, FontFamily = new FontFamily("Consolas"), FontSize = 12, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _cmds.Children.Add(row);
    }

    /// <summary>Verbindungstest mit gewähltem Schlüssel und Anmeldenamen; vermerkt den Server am Schlüssel.</summary>
    internal async Task TestAsync()
    {
        ScanUi.ShowError(_err, null);
        var e = Key;
        bool test = J.B(_info, "testMode");
        if (e == null && !test) { ScanUi.ShowError(_err, Lang.T("Bitte zuerst einen Schlüssel wählen.")); return; }
        var t = LinuxScanWindow.ParseTargets(_server.Text, out var errors).FirstOrDefault();
        if (errors.Count > 0) { ScanUi.ShowError(_err, string.Join("\n", errors)); return; }
        if (t == null) { ScanUi.ShowError(_err, Lang.T("Bitte die Adresse des Servers angeben.")); return; }
        string user = _user.Text.Trim(), kk = e?.Key ?? LinuxKeys.Kind;
        _testState.Text = Lang.F("Verbinde mit {0} …", J.S(t, "host"));
        try
        {
            if (e != null) await VaultService.PushAsync(e);
            var r = await AppState.Engine.Call("linuxTest", new JsonObject { ["host"] = J.S(t, "host"), ["port"] = J.I(t, "port", 22), ["user"] = user, ["keyKey"] = kk });
            _testState.Text = Lang.F("✓ Angemeldet als {0}: {1} · Kernel {2} · Hostschlüssel {3} {4} ({5})", user, J.S(r, "os"), J.S(r, "kernel"), J.S(r, "hostKeyType"), J.S(r, "fingerprint"), J.S(r, "hostKeyStatus"));
            LinuxKeys.MarkDeployed(kk, user + "@" + J.S(r, "host"));
            UpdateKey();
        }
        catch (Exception ex) { _testState.Text = ""; ScanUi.ShowError(_err, ScanUi.EngineError(ex)); }
    }

    // Testserie: Auswahl, Zustand, Eingaben und Befehle von aussen prüfen.
    internal bool TestSelect(string key) { FillKeys(key); return KeyKey == key; }
    internal string TestKeyState => _keyState.Text;
    internal void TestSet(string user, string from, string? server = null) { _user.Text = user; _from.Text = from; if (server != null) _server.Text = server; }
    internal IReadOnlyDictionary<string, string> TestCommands => _commands;
    internal Button? TestCopyButton(string id) => _copy.GetValueOrDefault(id);
    internal string TestState => _testState.Text;
    internal string TestError => _err.Visibility == Visibility.Visible ? _err.Text : "";
}
