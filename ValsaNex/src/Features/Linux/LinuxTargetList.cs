using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Linux;

/// <summary>
/// Liste der Ziel-Server im Einstellungsfenster: je Server Adresse, Port – der Anmeldename und der
/// Schlüssel dürfen freibleiben, dann gilt der Standard („Standard-Anmeldename/-Schlüssel“).
/// Je Zeile wird angezeigt, welches Konto und welcher Schlüssel das tatsächlich sind.
/// „Befehle …“ öffnet den Einrichtungs-Dialog genau für diesen Server – mit genau den Zugangsdaten,
/// die diese Zeile eintragen würde (Konto, Schlüssel, Port).
/// Vier Spalten nebeneinander – Adresse, Port, Anmeldename, Schlüssel –, darunter die
/// Anzeige des aufgelösten Kontos und Schlüssels je Zeile.
/// </summary>
public sealed class LinuxTargetList : StackPanel
{
    private readonly List<Row> _rows = new();
    private readonly StackPanel _host;
    private readonly TextBox _bulk;
    private readonly TextBlock _err;

    public Func<string>? DefaultUser { get; set; }
    public Func<string>? DefaultKey { get; set; }

    /// <summary>Der gespeicherte Gesundheitswächter-Zustand – der Aufruf des Dialogs aus einer Zeile
    /// heraus braucht ihn, um ihn weitergeben (und anschließend zurückschreiben) zu können.</summary>
    public JsonNode? Info { get; set; }
    public event Action? Changed;

    public LinuxTargetList()
    {
        var head = new Grid();
        Cols(head);
        void Cell(string t, int c)
        {
            var tb = new TextBlock { Text = t, Opacity = 0.75, FontSize = 12 };
            Grid.SetColumn(tb, c);
            head.Children.Add(tb);
        }
        Cell("Adresse", 0); Cell("Port", 1); Cell("Anmeldename", 2); Cell("Schlüssel", 3);
        Children.Add(head);

        _host = new StackPanel();
        Children.Add(_host);
        // The new row is the last in the list; focusing its address box lets typing start at once.
        var add = Grids.Button("Server hinzufügen", (_, __) => { AddRow("", 22, "", ""); _rows[^1].Host.Focus(); Changed?.Invoke(); });
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 4, 0, 0);
        Children.Add(add);

        // Mehrere Server auf einmal – eine Zeile je Server, optional mit Anmeldename und Schlüssel:
        //   203.0.113.26        (nur die Adresse – Port, Anmeldename und Schlüssel bleiben leer)
        //   203.0.113.26:2222
        //   203.0.113.26 root   root_private_key_ed25519     (Leerzeichen, Tab oder Semikolon)
        var bulk = new TextBox { AcceptsReturn = true, Height = 58, Width = 420, Template = GridsBase.RoundTemplate(), Padding = new Thickness(6, 4, 6, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Text = "" };
        Grids.SetPlaceholder(bulk, "Mehrere Server (Anmeldename und Schlüssel uaverändert lassen – wird mit den  'Standard' verwendet ! \n203.0.113.26\n203.0.113.28:2222\n203.0.113.31 root ");
        var applyBulk = Styles.Button("Übernehmen");
        applyBulk.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; applyBulk.ToolTip = "Die Zeilen oben in die Liste übernehmen – Anmeldename und Schlüssel (so heißt der Eintrag im Tresor) sind optional, Port steht in der Adresse nach einem Doppelpunkt";
        applyBulk.Margin = new Thickness(0, 4, 0, 2);
        Children.Add(bulk); Children.Add(applyBulk);
        var bulkErr = ScanUi.Err();
        Children.Add(bulkErr);

        _bulk = bulk;
        _err = bulkErr;
        applyBulk.Click += (_, __) => TakeBulk();

        // Die Liste folgt dem Tresor (neu angelegte/umbenannte Linux-Schlüssel, die Sperre):
        Loaded += (_, __) => { CredentialVault.Changed += OnVault; RefreshKeys(); };
        // Detaching here keeps the static event from holding the control after it has been
        // unloaded.
        Unloaded += (_, __) => CredentialVault.Changed -= OnVault;
    }
    /// <summary>
    /// The refresh is queued on the control's dispatcher, because the key boxes may only be changed
    /// on the UI thread.
    /// </summary>
    private void OnVault() => Dispatcher.BeginInvoke(new Action(RefreshKeys));

    private sealed class Row
    {
        public TextBox Host = null!, Port = null!, User = null!;
        public ComboBox Key = null!;
        public TextBlock Info = null!;
        public string WantedKey = "";
    }

    private static void Cols(Grid g)
    {
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) }); // Adresse
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });                    // Port
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) }); // Anmeldename
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) }); // Schlüssel
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                        // Befehle / Entfernen
    }

    public void Load(IEnumerable<JsonNode> targets)
    {
        _rows.Clear();
        _host.Children.Clear();
        foreach (var t in targets ?? Enumerable.Empty<JsonNode>())
            AddRow(J.S(t, "host", ""), J.I(t, "port", 22), J.S(t, "user", ""), J.S(t, "key", ""));
        // An empty or missing target list still shows one blank row to type into.
        if (_rows.Count == 0) AddRow("", 22, "", "");
        UpdateInfo();
    }

    public bool HasAny => _rows.Any(r => r.Host.Text.Trim().Length > 0);

    private void AddRow(string host, int port, string user, string key)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 3) };
        Cols(g);
        void Cell(System.Windows.UIElement e, int c) { Grid.SetColumn(e, c); g.Children.Add(e); }

        var hostBox = new TextBox { Text = host, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 6, 0) };
        // A port of zero or below is shown as 22.
        var portBox = new TextBox { Text = (port > 0 ? port : 22).ToString(), Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 6, 0) };
        var userBox = new TextBox { Text = user, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 6, 0) };
        var keyBox = new ComboBox { Margin = new Thickness(0, 0, 6, 0), MinWidth = 150 };
        var info = new TextBlock { FontSize = 11.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 1, 0, 6) };
        var row = new Row { Host = hostBox, Port = portBox, User = userBox, Key = keyBox, Info = info, WantedKey = key ?? "" };
        // The placeholder takes the default login name as it is when the row is created. It is not
        // updated later.
        Grids.SetPlaceholder(userBox, DefaultUser?.Invoke() is { Length: > 0 } vu ? vu : "Standard");

        Cell(hostBox, 0); Cell(portBox, 1); Cell(userBox, 2); Cell(keyBox, 3);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // „Befehle …" öffnet den Einrichtungs-Dialog genau für diesen Server – mit Konto, Schlüssel
        // und Port aus der Zeile. Hinzufügen und Entfernen bleiben in ihrer Spalte.
        var setup = new Button
        {
            Content = Lang.T("Befehle …"),
            Padding = new Thickness(8, 2, 8, 2),
            ToolTip = Lang.T("Befehle für genau diesen Server (Schlüssel eintragen, Konto, sudo-Regel) " +
                "und Verbindungstest")
        };
        setup.Click += (_, __) => OpenCommands(row);
        var remove = new Button
        {
            Content = new TextBlock { Text = "\uE711", FontFamily = Icons.Font, FontSize = 11 },
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = Lang.T("Server aus der Liste entfernen")
        };
        buttons.Children.Add(setup); buttons.Children.Add(remove); Cell(buttons, 4);

        var block = new StackPanel();
        block.Children.Add(g);
        block.Children.Add(info);
        _host.Children.Add(block);
        _rows.Add(row);
        FillKeys(row);

        // Änderungen an Adresse und Anmeldename wirken sich unmittelbar auf den darunter stehenden
        // Zugangsweg (Konto/Schlüssel) aus – daher nach jeder Eingabe neu auflösen und anzeigen.
        void OnHostOrUserChanged(object? _, TextChangedEventArgs __) { UpdateInfo(); Changed?.Invoke(); }
        hostBox.TextChanged += OnHostOrUserChanged;
        portBox.TextChanged += (_, __) => Changed?.Invoke();
        userBox.TextChanged += OnHostOrUserChanged;
        keyBox.SelectionChanged += (_, __) =>
        {
            // FillKeys clears and refills the items, which raises SelectionChanged. Without this
            // guard WantedKey would be overwritten with "" or the first item, and the stored key
            // choice would be lost.
            if (_sync) return;
            row.WantedKey = (keyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            UpdateInfo(); Changed?.Invoke();
        };
        remove.Click += (_, __) =>
        {
            // The list and the visual block are removed together so that the two stay in step.
            _rows.Remove(row); _host.Children.Remove(block);
            // Removing the last row adds a fresh blank one.
            if (_rows.Count == 0) AddRow("", 22, "", "");   // es bleibt immer mindestens eine Zeile
            UpdateInfo(); Changed?.Invoke();
        };
    }

    /// <summary>Der Schlüssel-Auswahl je Server: „automatisch", die Einträge aus dem Tresor – ihre
    /// Beschreibung steht als Tipp daran – und, wenn der Eintrag in den Einstellungen steht, aber nicht
    /// (mehr) im Tresor ist, eine kenntliche Zeile dafür.</summary>
    private bool _sync;

    private void FillKeys(Row r)
    {
        _sync = true;
        try
        {
            r.Key.Items.Clear();
            r.Key.Items.Add(new ComboBoxItem { Content = "automatisch", Tag = "", ToolTip = Lang.T("„Gilt für“ eines Schlüssels (genau vor Bereich/Muster), sonst der Standard-Schlüssel") });
            var available = CredentialVault.IsUnlocked ? LinuxKeys.All : (IReadOnlyList<VaultEntry>)Array.Empty<VaultEntry>();
            foreach (var k in available.OrderBy(k => LinuxKeys.Label(k), StringComparer.CurrentCultureIgnoreCase))
                r.Key.Items.Add(new ComboBoxItem { Content = LinuxKeys.Label(k), Tag = k.Key, ToolTip = LinuxKeys.Describe(k) });
            // A key named in the settings but missing from the vault still gets its own entry,
            // tagged with the wanted key. Selecting it keeps WantedKey unchanged, so saving does
            // not drop the setting while the vault is locked or the entry is gone.
            if (r.WantedKey.Length > 0 && available.All(k => !string.Equals(k.Key, r.WantedKey, StringComparison.OrdinalIgnoreCase)))
                r.Key.Items.Add(new ComboBoxItem { Content = r.WantedKey + " (" + (CredentialVault.IsUnlocked ? Lang.T("nicht im Tresor") : Lang.T("Tresor gesperrt")) + ")", Tag = r.WantedKey });
            // Items are matched by Tag without regard to case. If nothing matches, "automatisch"
            // (Tag "") is selected.
            r.Key.SelectedItem = r.Key.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals((string?)i.Tag, r.WantedKey, StringComparison.OrdinalIgnoreCase)) ?? r.Key.Items[0];
        }
        finally { _sync = false; }
    }

    /// <summary>Der Tresor ist neu aufgebaut worden (Sperren/Entsperren, ein Schlüssel wurde angelegt,
    /// umbenannt oder geändert) – die Auswahlfelder der Zeile laufen nach.</summary>
    public void RefreshKeys()
    {
        foreach (var r in _rows) FillKeys(r);
        UpdateInfo();
    }

    /// <summary>Je Zeile: das Konto – von der Zeile lesen; leer gilt das Standard-Konto – und der
    /// Zugangsweg (Schlüssel aus dem Tresor oder der Standard).</summary>
    public void UpdateInfo()
    {
        var defaultUser = DefaultUser?.Invoke() ?? "";
        foreach (var r in _rows)
        {
            var host = r.Host.Text.Trim();
            // Rows without an address show no access line.
            if (host.Length == 0) { r.Info.Text = ""; r.Info.Visibility = Visibility.Collapsed; continue; }
            r.Info.Visibility = Visibility.Visible;
            // wer in der Zeile nichts einträgt, meldet sich mit dem Standard-Konto an
            var user = r.User.Text.Trim().Length > 0 ? r.User.Text.Trim() : defaultUser;
            var (entry, via, note) = LinuxKeys.Resolve(r.WantedKey, host, DefaultKey?.Invoke());
            var userErr = LinuxCommands.UserError(user);
            // The port is shown only when it is numeric and not 22, e.g. "root@host:2222".
            var port = int.TryParse(r.Port.Text, out var po) && po != 22 ? ":" + po : "";
            r.Info.Text = userErr != null
                ? "⚠ " + userErr
                : Lang.F("Anmeldung {0}@{1}{2} mit {3} – {4}", user, host, port,
                    entry != null ? "„" + LinuxKeys.Label(entry) + "“"
                        : CredentialVault.IsUnlocked ? Lang.F("{0} (nicht im Tresor)", via) : Lang.F("{0} (Tresor gesperrt)", via),
                    note);
            // A missing key is highlighted only when the vault is unlocked. When locked, it is
            // only unknown.
            r.Info.Foreground = userErr != null || (entry == null && CredentialVault.IsUnlocked) ? Theme.High : Theme.ForeMuted;
        }
    }

    private void TakeBulk()
    {
        ScanUi.ShowError(_err, null);
        var problems = new List<string>();
        foreach (var raw in _bulk.Text.Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with "#" are skipped.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var parts = line.Split(new[] { ' ', '\t', ';' }, 3, StringSplitOptions.RemoveEmptyEntries);
            var (host, port) = SplitHost(parts[0]);
            var user = parts.Length > 1 ? parts[1] : "";
            var keyName = parts.Length > 2 ? parts[2].Trim() : "";
            if (user == "-") user = "";
            // A bad login name skips only this line; the other lines are still applied.
            if (user.Length > 0) { var uerr = LinuxCommands.UserError(user); if (uerr != null) { problems.Add($"{host}: {uerr}"); continue; } }
            // Der Schlüssel wird mit seiner Bezeichnung oder seinem Tresor-Schlüssel angegeben –
            // der wirkliche Tresor-Schlüssel landet in der Zeile (wantedKey)
            var wantedKey = "";
            if (keyName.Length > 0)
            {
                // The key may be given by its label (trimmed) or by its vault key, either without
                // regard to case. The row always stores the vault key.
                var found = LinuxKeys.All.FirstOrDefault(k => string.Equals(k.Name?.Trim(), keyName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(k.Key, keyName, StringComparison.OrdinalIgnoreCase));
                if (found == null) { problems.Add(Lang.F("{0}: Schlüssel „{1}“ nicht im Tresor (Bezeichnung oder Tresor-Schlüssel)", host, keyName)); continue; }
                wantedKey = found.Key;
            }
            // A host already in the list is updated instead of added again. The match ignores case
            // and surrounding spaces.
            var row = _rows.FirstOrDefault(r => string.Equals(r.Host.Text.Trim(), host, StringComparison.OrdinalIgnoreCase));
            // Removing a blank row first lets the first pasted server take the place of the single
            // empty starter row.
            if (row == null) { RemoveEmpty(); AddRow(host, port, user, wantedKey); }
            else
            {
                // The port is always overwritten, so a line without ":port" resets an existing row
                // to 22.
                row.Port.Text = port.ToString();
                // An empty user or key on the line leaves the row's existing value in place.
                if (user.Length > 0) row.User.Text = user;
                if (wantedKey.Length > 0) { row.WantedKey = wantedKey; FillKeys(row); }
            }
        }
        // The pasted text is cleared only when every line was taken. Otherwise it stays, so the
        // reported lines can be corrected.
        if (problems.Count > 0) ScanUi.ShowError(_err, string.Join("\n", problems)); else _bulk.Text = "";
        UpdateInfo();
        Changed?.Invoke();
    }

    /// <summary>Entfernt die erste leere Zeile (ohne Adresse), damit neu übernommene Server sie ersetzen.</summary>
    private void RemoveEmpty()
    {
        var empty = _rows.FirstOrDefault(x => x.Host.Text.Trim().Length == 0);
        if (empty == null) return;
        _host.Children.RemoveAt(IndexOfBlock(empty));
        _rows.Remove(empty);
    }

    private int IndexOfBlock(Row r)
    {
        for (int i = 0; i < _host.Children.Count; i++)
        {
            // A row's block is found by looking for its address box in the block's first child
            // grid.
            if (_host.Children[i] is StackPanel block && block.Children.Count > 0
                && block.Children[0] is Grid g && g.Children.Contains(r.Host))
                return i;
        }
        return 0;
    }

    /// <summary>aus "host", "host:port" oder "[ipv6]:port" den Adress-Teil und den Port.</summary>
    private static (string host, int port) SplitHost(string h)
    {
        // "host:2222" gives ("host", 2222), and a plain "host" gives ("host", 22). The port part
        // is up to five digits and is not range-checked here.
        var m = System.Text.RegularExpressions.Regex.Match(h, @"^(.+):(\d{1,5})$");
        // ipv6 ohne Klammern haben mehrere Doppelpunkte – dann bleibt es beim Port 22
        return m.Success && !h.Contains("::") ? (m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : (h, 22);
    }

    /// <summary>Übernimmt gefüllte Zeilen – ungültige Ports, Adressen oder Anmeldenamen und doppelte
    /// Adresse:Port-Paare ergeben die Liste der Fehler.</summary>
    public System.Text.Json.Nodes.JsonArray ToTargets(out List<string> errors)
    {
        var arr = new System.Text.Json.Nodes.JsonArray();
        errors = new List<string>();
        // The comparison ignores case, so "Host:22" and "host:22" count as the same target.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in _rows)
        {
            var (host, urlPort) = SplitHost(r.Host.Text.Trim());
            if (host.Length == 0) continue;
            int.TryParse(r.Port.Text.Trim(), out var port);
            // Only 1..65535 is accepted. A field that is empty or not a number parses to 0 and is
            // reported as invalid.
            var validPort = port > 0 && port < 65536 ? port : -1;
            // ein Port hinter der Adresse (z. B. „host:2222“) gewinnt vor dem Feld
            if (urlPort != 22) validPort = urlPort;
            var user = r.User.Text.Trim();
            if (validPort < 0) errors.Add(Lang.F("{0}: ungültiger Port „{1}“", host, r.Port.Text.Trim()));
            else if (!System.Text.RegularExpressions.Regex.IsMatch(host, @"^[A-Za-z0-9][A-Za-z0-9.\-:]{0,252}$")) errors.Add(Lang.F("Ungültige Adresse: {0}", host));
            else
            {
                // A row with an invalid login name is left out of the result entirely.
                if (user.Length > 0) { var uerr = LinuxCommands.UserError(user); if (uerr != null) { errors.Add($"{host}: {uerr}"); continue; } }
                // Duplicates are detected per address and port, ignoring case. So the same host on
                // two different ports is allowed.
                if (!seen.Add(host + ":" + validPort)) errors.Add($"{host}:{validPort} steht doppelt in der Liste");
                else
                {
                    // An empty user or key is not written at all, so on reload it falls back to
                    // the defaults.
                    var node = new System.Text.Json.Nodes.JsonObject { ["host"] = host, ["port"] = validPort };
                    if (user.Length > 0) node["user"] = user;
                    if (r.WantedKey.Length > 0) node["key"] = r.WantedKey;
                    arr.Add(node);
                }
            }
        }
        return arr;
    }

    /// <summary>Schickt die Schlüssel, die die Zeilen benutzen, und die an einen Server gebundenen
    /// Schlüssel aus dem Tresor weiter – sonst fänden Einrichten und Verbindungstest sie nicht.</summary>
    public async Task PushKeysAsync()
    {
        // While the vault is locked nothing is sent, because no entries can be read.
        if (!CredentialVault.IsUnlocked) return;
        // The set makes sure each vault entry is sent only once, even when several rows resolve to
        // the same key.
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in _rows.Where(x => x.Host.Text.Trim().Length > 0))
        {
            var (entry, _, _) = LinuxKeys.Resolve(r.WantedKey, r.Host.Text.Trim(), DefaultKey?.Invoke());
            if (entry != null && done.Add(entry.Key)) await VaultService.PushAsync(entry);
        }
        // Keys bound to a server are sent as well, unless the first loop already sent them.
        foreach (var e in LinuxKeys.All.Where(k => CredentialVault.BindingOf(k).Length > 0 && done.Add(k.Key)))
            await AppState.TryCall("vaultPut", VaultService.PutArgs(e, null), false);
    }

    /// <summary>Kurzzusammenfassung: Zahl der Server, der Schlüssel und der Anmeldenamen.</summary>
    public string Summary
    {
        get
        {
            var hosts = _rows.Where(r => r.Host.Text.Trim().Length > 0).ToList();
            var defUser = DefaultUser?.Invoke() ?? "";
            // Keys are counted by the name the lookup reports, ignoring case. Two rows that
            // resolve to the same key count once.
            var keys = hosts.Select(r => LinuxKeys.Resolve(r.WantedKey, r.Host.Text.Trim(), DefaultKey?.Invoke()).key)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Login names are compared with case sensitivity. Empty fields count as the default
            // account.
            var users = hosts.Select(r => r.User.Text.Trim().Length > 0 ? r.User.Text.Trim() : defUser).Distinct().Count();
            return Lang.F("{0} Server, {1} Schlüssel, {2} Anmeldename(n)", hosts.Count, keys, users);
        }
    }

    // ---- Befehle/Einrichtung für genau einen Server ---------------------------------------------

    private void OpenCommands(Row r)
    {
        var host = r.Host.Text.Trim();
        var user = r.User.Text.Trim().Length > 0 ? r.User.Text.Trim() : DefaultUser?.Invoke() ?? "";
        var (entry, via, _) = LinuxKeys.Resolve(r.WantedKey, host, DefaultKey?.Invoke());
        // The vault key is passed when the entry resolves; otherwise the name the lookup reported
        // is passed. The port is appended only when it is numeric and not 22, for example
        // "host:2222".
        var w = new LinuxSetupWindow(Info ?? new JsonObject(), user, entry?.Key ?? via,
            host + (int.TryParse(r.Port.Text, out var po) && po != 22 ? ":" + po : "")) { Owner = Window.GetWindow(this) };
        LastSetup = w;
        w.ShowDialog();
        // The dialog's key is taken only when it differs from the one resolved for the row. A row
        // set to "automatisch" therefore stays automatic if the dialog keeps that same key.
        if (w.KeyKey != null && !string.Equals(w.KeyKey, entry?.Key, StringComparison.OrdinalIgnoreCase))
            r.WantedKey = w.KeyKey;   // der im Einrichtungs-Dialog ausgesuchte Schlüssel gilt für diese Zeile
        // The login name is compared with case sensitivity, so a change in case alone is also
        // taken over.
        if (w.LoginName.Length > 0 && !string.Equals(w.LoginName, user, StringComparison.Ordinal))
            r.User.Text = w.LoginName;   // ebenso das dort eingetragene Konto
        // The key box is rebuilt so that it shows a WantedKey changed by the dialog.
        RefreshKeys();
        Changed?.Invoke();
    }

    /// <summary>Testserie: der zuletzt geöffnete Einrichtungs-Dialog.</summary>
    internal LinuxSetupWindow? LastSetup { get; private set; }

    /// <summary>Testserie: eine Zeile mit diesen Feldern anfügen.</summary>
    internal void TestAdd(string host, int port, string user, string key)
    { RemoveEmpty(); AddRow(host, port, user, key); UpdateInfo(); }

    /// <summary>Testserie: was die Zeilen unter dem Zugangsweg anzeigen.</summary>
    internal IReadOnlyList<string> TestInfos => _rows.Select(r => r.Info.Text).ToList();

    /// <summary>Testserie: die Zeilen im Sammelfeld eintragen (wie der Knopf „Übernehmen").</summary>
    internal void TestBulk(string text) { _bulk.Text = text; TakeBulk(); }

    /// <summary>Testserie: der Hinweis unter dem Sammelfeld (leer = keiner).</summary>
    internal string TestError => _err.Visibility == Visibility.Visible ? _err.Text : "";
}
