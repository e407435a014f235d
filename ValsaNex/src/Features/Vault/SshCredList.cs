/*
 * Shows a prioritized list of credentials of one kind as a WPF panel. It merges entries from
 * CredentialVault (only while the vault is unlocked) with session-only rows kept in a static list
 * that every instance shares. Priority is held as a list of keys in _order and deselected vault
 * keys in _off, so both survive each rebuild. Refresh rebuilds the rows from both sources and
 * sorts them by _order. BuildRows then redraws, and every user action (checkbox, arrows, remove,
 * add) changes that state and redraws. PrepareAsync hands the active secrets to the engine, and
 * MarkUsed reports scan results back to the vault.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Vault;

/// <summary>
/// Prioritätenliste zusätzlicher SSH-Zugänge für Switches: Hier werden die Zugänge angelegt
/// (auch mit gleichem Benutzer, verschiedenen Kennwörtern), per Nach-oben/unten-Pfeilen
/// priorisiert und an-/abgewählt. Die Liste vereinigt dauerhafte (Tresor) und für diese Sitzung
/// eingegebene Zugänge. Der Scan probiert sie mit best-of-N je Switch der Reihe nach; dabei
/// werden dauerhafte Zugänge mit gespeicherter Adresse ausschließlich an „ihrem“ Switch versucht
/// (Bindung in „Gilt für“ per IP/Hostname) – sie zählen dann nicht gegen die Höchstzahl.
/// </summary>
public sealed class SshCredList : StackPanel
{
    /// <summary>
    /// One entry of the list, either a vault entry (Entry set) or a session entry (IsSession,
    /// Password set).
    /// </summary>
    public sealed class Row
    {
        /// <summary>
        /// Key is the identity used in _order and _off; it is always compared case-insensitively
        /// there.
        /// </summary>
        public string Key, User, Scope, Label;
        internal string Password;       // nur Sitzungs-Zugänge
        public bool IsSession;          // nur für diese Sitzung eingegeben (nicht im Tresor)
        public VaultEntry Entry;        // dauerhafte Zugänge zeigen nur Metadaten + last_used
        /// <summary>
        /// Rows whose secret comes out null or empty are left out of Active, so they are never
        /// handed to a scan.
        /// </summary>
        internal string Secret => IsSession ? Password : Entry?.Password;
        public bool Use = true;                       // im Scan verwenden
        /// <summary>
        /// Session rows get the list's kind here, so each list picks only its own rows out of the
        /// shared static session list.
        /// </summary>
        public string Kind = "ssh";                   // Zugangsart: ssh (Switches) | bmc
    }

    /// <summary>
    /// Keys are appended in Configure, Refresh and AddAsync, and only Move rewrites the whole list.
    /// </summary>
    private readonly List<string> _order = [];                    // Reihenfolge (Schlüssel), bleibt über Neuaufbau
    /// <summary>
    /// Only vault rows are tracked here; a session row keeps its checked state in Row.Use alone.
    /// </summary>
    private readonly HashSet<string> _off = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by every instance of every kind, which is why Refresh filters it by Kind.
    /// </summary>
    private static readonly List<Row> s_session = [];            // static: überlebt das Neubauen der Karte
    private readonly StackPanel _rowsHost = new();
    private readonly TextBlock _state = new() { Opacity = .75, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _unlock = new() { Content = Core.Lang.T("Tresor entsperren …"), Padding = new(10, 3, 10, 3), Margin = new(8, 0, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button _addToggle = new() { Content = Core.Lang.T("+ Zugangsdaten hinzufügen"), Padding = new(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 8, 0, 0) };
    private readonly Border _addBox;
    private readonly TextBox _nUser = new() { Padding = new(6, 5, 6, 5) };
    private readonly RevealPasswordBox _nPw = new() { Padding = new(6, 5, 6, 5) };
    private readonly TextBox _nScope = new() { Padding = new(6, 5, 6, 5) };
    private readonly ComboBox _nPick;
    private readonly TextBox _nLabel = new() { Padding = new(6, 5, 6, 5) };
    private readonly CheckBox _nSave = new() { Content = Core.Lang.T("im Tresor speichern (sonst nur für diese Sitzung)"), IsChecked = true, Margin = new(0, 6, 0, 0) };
    private readonly TextBlock _nErr = new() { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new(0, 4, 0, 0) };
    /// <summary>
    /// The rows as currently shown, already sorted by _order; BuildRows, Move and Active all read
    /// from it.
    /// </summary>
    private List<Row> _rows = [];

    /// <summary>Adresse des Switches, dem ein dauerhafter Zugang gebunden wird (wenn keine
    /// andere eigene Adresse gewählt ist). null/leer: nichts einsetzen, keine Bindung.</summary>
    public Func<string>? TargetHint { get; set; }
    /// <summary>Bekannte Adressen (z. B. Scan-Targets), die beim Anlegen angeboten werden,
    /// damit der Anwender sie nicht abtippen muss.</summary>
    public Func<IEnumerable<string>>? KnownTargets { get; set; }
    /// <summary>
    /// Raised after Refresh, after a checkbox toggle and after Move, so listeners can re-read
    /// Active, Summary or OffKeys.
    /// </summary>
    public event Action? Changed;
    /// <summary>Zugangsart: "ssh" (Switches) oder "bmc" – je Art eine eigene Liste mit eigenem
    /// Tresor-Bereich und Prioritätsfolge.</summary>
    private readonly string _kind;
    public string Kind => _kind;
    /// <summary>
    /// _area becomes the Area of new vault entries, and _noun is substituted into the visible
    /// texts.
    /// </summary>
    private readonly string _area, _noun;

    /// <summary>
    /// The default is the switch/SSH list.
    /// </summary>
    public SshCredList(string title = "SSH-Zugänge (werden je Switch der Reihe nach versucht)")
        : this(title, "ssh", "Switches (SSH)", "Switch") { }

    /// <summary>
    /// Builds the layout top to bottom: a header with the unlock button, a bordered host for the
    /// rows, a help text, the add toggle, and the collapsed add form.
    /// </summary>
    public SshCredList(string title, string kind, string area, string noun,
        string? scopeHint = null, string? labelHint = null, string? help = null)
    {
        _kind = kind; _area = area; _noun = noun;
        Margin = new(0, 0, 0, 10);

        var head = new DockPanel { Margin = new(0, 0, 0, 6) };
        DockPanel.SetDock(_unlock, Dock.Right);
        head.Children.Add(_unlock);
        head.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Children.Add(head);

        Children.Add(new Border
        {
            Child = _rowsHost, Padding = new(8, 6, 8, 6), CornerRadius = new(6),
            BorderThickness = new(1), BorderBrush = Theme.Line, Background = Theme.Card,
        });
        // The same noun fills all four placeholders of the help text.
        Children.Add(new TextBlock
        {
            Text = help ?? Core.Lang.F("Beliebig viele Zugänge, auch mit gleichem Benutzer. Reihenfolge je {0}: zuerst die genau an diesen {1} gebundenen („Gilt für“ = IP/Name; zählen nicht gegen die Höchstzahl), dann Bereich/Muster passt, dann der zuletzt an diesem {2} erfolgreiche, dann die übrigen in dieser Reihenfolge. Ein gebundener Zugang wird nur dort versucht. Nur abgelehnte Anmeldungen führen zum nächsten Zugang – ist ein {3} nicht erreichbar, wird sofort abgebrochen.", _noun, _noun, _noun, _noun),
            Opacity = .7, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0),
        });
        Children.Add(_addToggle);

        // „Neuer Zugang“ – klappt auf.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(12) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Four auto-height rows: captions, user/password inputs, scope/label captions, then the
        // scope input with picker beside the label input.
        for (int i = 0; i < 4; i++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        void Cell(UIElement e, int row, int col) { Grid.SetRow(e, row); Grid.SetColumn(e, col); grid.Children.Add(e); }
        TextBlock L(string t) => new() { Text = t, Margin = new(0, 6, 0, 3), Opacity = .9 };
        Cell(L(Core.Lang.T("Benutzer")), 0, 0);
        Cell(L(Core.Lang.T("Kennwort")), 0, 2);
        Cell(_nUser, 1, 0);
        Cell(_nPw, 1, 2);
        var scopeLbl = L(scopeHint ?? Core.Lang.T("Gilt für (IP, Hostname, mehrere mit Komma; Bereiche 10.1.0.0/24, 10.1.0.10-20, Muster sw-core-*) – leer = alle Switches"));
        scopeLbl.TextWrapping = TextWrapping.Wrap;
        var labelLbl = L(labelHint ?? Core.Lang.T("Bezeichnung (optional, z. B. ProCurve, Comware, Aruba CX)"));
        labelLbl.TextWrapping = TextWrapping.Wrap;
        labelLbl.VerticalAlignment = VerticalAlignment.Bottom;
        Cell(scopeLbl, 2, 0);
        Cell(labelLbl, 2, 2);
        _nPick = new() { MinWidth = 150, Margin = new(6, 0, 0, 0), ToolTip = Core.Lang.T("Bekannte Adresse an „Gilt für“ anhängen (mehrere möglich)") };
        var scopeRow = new DockPanel();
        DockPanel.SetDock(_nPick, Dock.Right);
        scopeRow.Children.Add(_nPick);
        scopeRow.Children.Add(_nScope);
        Cell(scopeRow, 3, 0);
        Cell(_nLabel, 3, 2);
        _nPick.SelectionChanged += (_, _) =>
        {
            // Index 0 is the placeholder prompt. Resetting to it below fires this handler again,
            // and the index check makes that second call return at once.
            if (_nPick.SelectedItem is not string addr || addr.Length == 0 || _nPick.SelectedIndex == 0) return;
            var tokens = _nScope.Text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (!tokens.Contains(addr, StringComparer.OrdinalIgnoreCase)) tokens.Add(addr);
            _nScope.Text = string.Join(", ", tokens);               // auch per Tippen erweiterbar: Komma
            _nPick.SelectedIndex = 0;
        };

        var save = new Button { Content = Core.Lang.T("Hinzufügen"), Padding = new(12, 4, 12, 4) };
        // The accent style is used only when the application defines that resource; otherwise the
        // default button look stays.
        if (Application.Current.TryFindResource("AccentButtonStyle") is Style accent) save.Style = accent;
        var cancel = new Button { Content = Core.Lang.T("Abbrechen"), Padding = new(12, 4, 12, 4), Margin = new(8, 0, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 0) };
        actions.Children.Add(save);
        actions.Children.Add(cancel);
        var content = new StackPanel();
        content.Children.Add(grid);
        content.Children.Add(_nSave);
        content.Children.Add(_nErr);
        content.Children.Add(actions);
        _addBox = new Border { Child = content, Padding = new(10, 4, 10, 10), Margin = new(0, 8, 0, 0),
            CornerRadius = new(6), BorderThickness = new(1), BorderBrush = Theme.Line, Visibility = Visibility.Collapsed };
        Children.Add(_addBox);

        _addToggle.Click += (_, _) => ShowAdd(true);
        cancel.Click += (_, _) => ShowAdd(false);
        save.Click += async (_, _) => await AddAsync();
        _unlock.Click += async (_, _) =>
        {
            // If unlocking fails or is declined, nothing changes. Otherwise the vault is pushed to
            // the engine before Refresh lists its entries.
            if (!VaultService.EnsureUnlocked(Window.GetWindow(this))) return;
            await VaultService.ApplyToEngineAsync();
            Refresh();
        };

        // Änderungen anderswo (Einstellungen-Tab) einspielen
        Loaded += (_, _) => { CredentialVault.Changed += OnVaultChanged; Refresh(); };
        Unloaded += (_, _) => CredentialVault.Changed -= OnVaultChanged;
    }

    /// <summary>
    /// BeginInvoke queues Refresh on this panel's dispatcher, so it runs on the UI thread whichever
    /// thread raised the vault event.
    /// </summary>
    private void OnVaultChanged() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Opening the form hides the toggle and refills the picker. Closing it clears only the
    /// password: after a cancel, user, scope and label stay for the next attempt, while AddAsync
    /// clears them itself on success.
    /// </summary>
    private void ShowAdd(bool on)
    {
        _addBox.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _addToggle.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        _nErr.Visibility = Visibility.Collapsed;
        if (on) { _nSave.IsEnabled = true; _nUser.Focus(); FillPick(); }
        else _nPw.Clear();
    }

    /// <summary>Befüllt die „bekannte Adresse“-Liste: genutzte Scan-Targets plus Geräte des
    /// Inventars mit der zu diesem Zugang passenden Geräteart.</summary>
    private void FillPick()
    {
        // "bmc" maps to inventory type "Bmc"; every other kind maps to "Switch".
        var sysKind = _kind == "bmc" ? "Bmc" : "Switch";
        IEnumerable<string> fromInventory;
        // Any exception while reading the inventory leaves only the KnownTargets addresses.
        try { fromInventory = AppState.Systems.Where(kv => string.Equals(kv.Value, sysKind, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList(); }
        catch { fromInventory = Enumerable.Empty<string>(); }
        // Trims, drops empty and duplicate (case-insensitive) addresses, sorts them, and caps the
        // list at 300 entries.
        var known = (KnownTargets?.Invoke() ?? Enumerable.Empty<string>()).Concat(fromInventory)
            .Select(x => x?.Trim() ?? "").Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(300)
            .ToList();
        _nPick.Items.Clear();
        // The placeholder always sits at index 0, which the selection handler ignores.
        _nPick.Items.Add("+ bekannte " + _noun + "-Adresse …");
        foreach (var k in known) _nPick.Items.Add(k);
        _nPick.SelectedIndex = 0;
        // The picker is hidden when there is no real address to offer.
        _nPick.Visibility = known.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Zugänge übernehmen: <paramref name="order"/> sind die Schlüssel in Prioritätsfolge
    /// (unbekannte werden ans Ende gehängt), <paramref name="off"/> die abgewählten Schlüssel.</summary>
    public void Configure(IEnumerable<string> order, IEnumerable<string> off)
    {
        // Merges rather than replaces: existing order is kept and new keys are appended. Off keys
        // are only added here, never removed.
        foreach (var k in order ?? []) if (!string.IsNullOrEmpty(k) && !_order.Contains(k, StringComparer.OrdinalIgnoreCase)) _order.Add(k);
        foreach (var k in off ?? []) if (!string.IsNullOrEmpty(k)) _off.Add(k);
        Refresh();
    }

    public void Refresh()
    {
        // Vault rows are built only while the vault is unlocked; a locked vault shows just the
        // session rows.
        bool exists = CredentialVault.Exists, unlocked = CredentialVault.IsUnlocked;
        var built = new List<Row>();
        if (unlocked)
            foreach (var e in CredentialVault.OfKind(_kind))
                built.Add(new Row { Key = e.Key, User = e.User, Scope = e.Scope ?? "", Label = e.Label ?? "",
                                    Entry = e, Use = !_off.Contains(e.Key) });

        // Sitzungs-Zugänge dieser Art (static, überleben das Neuaufbauen der Karte)
        built.AddRange(s_session.Where(r => string.Equals(r.Kind, _kind, StringComparison.OrdinalIgnoreCase)));

        // Every built key is appended to _order first, so FindIndex never returns -1. Example:
        // _order [a, b] with rows [b, c, a] becomes [a, b, c], and the rows are sorted a, b, c.
        foreach (var r in built)
            if (!_order.Contains(r.Key, StringComparer.OrdinalIgnoreCase)) _order.Add(r.Key);
        _rows = built.OrderBy(r => _order.FindIndex(k => string.Equals(k, r.Key, StringComparison.OrdinalIgnoreCase))).ToList();

        // The unlock button appears only when a vault exists but is locked.
        _unlock.Visibility = exists && !unlocked ? Visibility.Visible : Visibility.Collapsed;
        _nSave.Visibility = Visibility.Visible;        // Speichern geht auch ohne Tresor (legt ihn an)

        BuildRows();
        Changed?.Invoke();
    }

    /// <summary>
    /// Today's timestamps show "heute" plus the time; older ones show only the date.
    /// </summary>
    private static string When(DateTime d) => d.Date == DateTime.Today ? Core.Lang.F("heute {0}", d.ToString("HH:mm")) : d.ToString("dd.MM.yyyy");

    /// <summary>
    /// Rebuilds every visual row from _rows. Event handlers call it again after each change,
    /// because the numbering and the enabled arrows depend on all rows.
    /// </summary>
    private void BuildRows()
    {
        _rowsHost.Children.Clear();
        bool exists = CredentialVault.Exists, unlocked = CredentialVault.IsUnlocked;

        if (_rows.Count == 0)
        {
            // With no rows, the message tells three states apart: no vault, vault locked, or vault
            // open but empty for this kind.
            _rowsHost.Children.Add(new TextBlock
            {
                Text = !exists
                    ? Core.Lang.T("Noch kein Zugang – unten „+ Zugangsdaten hinzufügen“ (wird auf Wunsch im Tresor gespeichert).")
                    : !unlocked
                        ? Core.Lang.F("Tresor gesperrt – die gespeicherten {0}-Zugänge erscheinen nach „Tresor entsperren …“.", _noun)
                        : Core.Lang.F("Keine gespeicherten {0}-Zugänge – unten „+ Zugangsdaten hinzufügen“.", _noun),
                Opacity = .75, TextWrapping = TextWrapping.Wrap, Margin = new(2, 4, 2, 4),
            });
            return;
        }

        for (int i = 0; i < _rows.Count; i++)
        {
            // idx is a per-iteration copy, so each arrow closure moves its own row.
            var r = _rows[i]; int idx = i;

            var line = new DockPanel { Margin = new(0, 2, 0, 2) };
            var cb = new CheckBox { IsChecked = r.Use, VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new(0, 0, 6, 0), ToolTip = Core.Lang.T("Für den Scan verwenden") };
            cb.Click += (_, _) =>
            {
                r.Use = cb.IsChecked == true;
                // For vault rows the choice is mirrored into _off, so it survives the next
                // Refresh, which rebuilds Use from _off.
                if (!r.IsSession) { if (r.Use) _off.Remove(r.Key); else _off.Add(r.Key); }
                BuildRows(); Changed?.Invoke();
            };
            DockPanel.SetDock(cb, Dock.Left);
            line.Children.Add(cb);

            // Numbers count only the checked rows. Example: A on, B off, C on shows "1.", "–",
            // "2.".
            var num = new TextBlock { Text = r.Use ? $"{ActiveIndex(r)}." : "–", Width = 22, Opacity = .7, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(num, Dock.Left);
            line.Children.Add(num);
            var arrows = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Up is disabled on the first row and down on the last, matching the range check in
            // Move.
            arrows.Children.Add(B("\uE70E", "Früher versuchen", idx > 0, () => Move(idx, -1)));
            arrows.Children.Add(B("\uE70D", "Später versuchen", idx < _rows.Count - 1, () => Move(idx, +1)));
            // Only session rows can be removed here. The row leaves the shared static list and
            // _order, then Refresh redraws.
            if (r.IsSession) arrows.Children.Add(B("\uE711", "Aus der Liste entfernen (nur für diese Sitzung eingegeben)", true,
                () => { s_session.Remove(r); _order.Remove(r.Key); Refresh(); }));
            DockPanel.SetDock(arrows, Dock.Right);
            line.Children.Add(arrows);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Opacity = r.Use ? 1 : .55 };
            var head = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            head.Inlines.Add(new Run(r.User) { FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(r.Label)) head.Inlines.Add(new Run("  (" + r.Label + ")"));
            // An empty scope is shown as "all", worded by kind.
            head.Inlines.Add(new Run(string.IsNullOrEmpty(r.Scope) ? (_kind switch { "ssh" => Core.Lang.T("  · alle Switches"), "bmc" => Core.Lang.T("  · alle BMCs"), _ => Core.Lang.T("  · alle Adressen") }) : Core.Lang.F("  · nur {0}", r.Scope))
                { Foreground = Theme.ForeMuted });
            text.Children.Add(head);
            // Vault rows show the last use with its result ("fehler" or "ok") and the target they
            // were tested on, when the entry holds those values.
            var sub = r.IsSession
                ? Core.Lang.T("nur diese Sitzung (nicht gespeichert)")
                : Core.Lang.F("Tresor{0}{1}",
                    r.Entry?.LastUsed is { } used ? Core.Lang.F(" · zuletzt verwendet {0}{1}", When(used), r.Entry.LastResult == "fehler" ? Core.Lang.T(" (fehlgeschlagen)") : r.Entry.LastResult == "ok" ? " (OK)" : "") : "",
                    !string.IsNullOrEmpty(r.Entry?.Target) ? Core.Lang.F(" · getestet an {0}", r.Entry.Target) : "");
            text.Children.Add(new TextBlock { Text = sub, Opacity = .7, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
            line.Children.Add(text);
            _rowsHost.Children.Add(line);
        }

        // Builds a small icon button from an icon-font glyph; disabled buttons still carry the
        // tooltip.
        Button B(string glyph, string tip, bool enabled, Action a)
        {
            var b = new Button { Content = new TextBlock { Text = glyph, FontFamily = Icons.Font, FontSize = 12 },
                Padding = new(6, 3, 6, 3), Margin = new(4, 0, 0, 0), ToolTip = tip, IsEnabled = enabled };
            b.Click += (_, _) => a(); return b;
        }
    }

    /// <summary>
    /// 1-based position among checked rows, found by reference in a fresh filtered list.
    /// </summary>
    private int ActiveIndex(Row r) => _rows.Where(x => x.Use).ToList().IndexOf(r) + 1;

    private void Move(int i, int d)
    {
        // An out-of-range target index is a no-op.
        int j = i + d; if (j < 0 || j >= _rows.Count) return;
        (_rows[i], _rows[j]) = (_rows[j], _rows[i]);
        // _order is rewritten from the rows shown right now, so keys not currently listed (for
        // example vault keys while locked) are dropped from it.
        _order.Clear(); _order.AddRange(_rows.Select(r => r.Key));
        BuildRows(); Changed?.Invoke();
    }

    private async Task AddAsync()
    {
        var user = _nUser.Text.Trim(); var pw = _nPw.Password;
        var scope = _nScope.Text.Trim(); var label = _nLabel.Text.Trim();
        // Both user and password are required; scope and label may be empty.
        if (user.Length == 0 || pw.Length == 0) { Err(Core.Lang.T("Bitte Benutzer und Kennwort angeben.")); return; }
        var bad = CredentialVault.ValidateScope(scope);
        // A non-null result from ValidateScope is the error text shown under the form, and the
        // form stays open.
        if (bad != null) { Err(Core.Lang.F("Gilt für: {0}", bad)); return; }
        // normalisieren: nur trennen + trimmen – die Schreibweise der Einträge bleibt erhalten
        scope = string.Join(", ", scope.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        Row? session = null;
        if (_nSave.IsChecked == true)
        {
            // Target is the trimmed TargetHint address, or empty when no hint is set.
            var e = new VaultEntry { Key = _kind, Area = _area, Target = (TargetHint?.Invoke() ?? "").Trim(), User = user, Password = pw, Scope = scope, Label = label };
            bool ok;
            try { ok = await VaultService.SaveAsync(Window.GetWindow(this), e); }
            catch (Exception ex) { Err(Core.Lang.F("Tresor: {0}", ex.Message)); return; }
            // A false result leaves the form open with its inputs so the user can untick saving
            // and try again.
            if (!ok) { Err(Core.Lang.T("Nicht gespeichert (abgebrochen) – Haken entfernen, um den Zugang nur für diese Sitzung zu verwenden.")); return; }
            // e.Key is used after saving to clear a previous deselection and to append the entry
            // to the priority order.
            _off.Remove(e.Key);
            if (!_order.Contains(e.Key, StringComparer.OrdinalIgnoreCase)) _order.Add(e.Key);
        }
        else
        {
            // Session keys are the kind, "~s", and six lowercase hex digits from three random
            // bytes.
            session = new Row { Key = _kind + "~s" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(3)).ToLowerInvariant(),
                                User = user, Password = pw, Scope = scope, Label = label, IsSession = true, Kind = _kind };
            // The static list keeps the row across rebuilds of the panel and across instances.
            s_session.Add(session);                                  // static – bleibt bis zum Trennen
            _order.Add(session.Key);
        }

        // The password is cleared by ShowAdd(false) below.
        _nUser.Text = ""; _nScope.Text = ""; _nLabel.Text = "";
        ShowAdd(false);
        Refresh();
    }

    /// <summary>Aktive Zugänge in Prioritätsfolge (für den Scan/Test).</summary>
    public IReadOnlyList<Row> Active => _rows.Where(r => r.Use && !string.IsNullOrEmpty(r.Secret)).ToList();
    public int ActiveCount => Active.Count;
    /// <summary>
    /// A snapshot of the deselected keys as a JSON array.
    /// </summary>
    public JsonArray OffKeys => new(_off.Select(k => (JsonNode)k).ToArray());

    public string Summary
    {
        get
        {
            var a = Active;
            if (a.Count == 0) return "";
            return $"{a.Count} {(a.Count == 1 ? Core.Lang.T("Zugang") : Core.Lang.T("Zugänge"))}: " + string.Join(", ", a.Select(r => r.User + (string.IsNullOrEmpty(r.Label) ? "" : " (" + r.Label + ")") + (string.IsNullOrEmpty(r.Scope) ? "" : " @ " + r.Scope)));
        }
    }

    /// <summary>Legt die aktiven Zugänge in den Engine-Bridge und liefert die priorisierte
    /// Meta-Liste für die Parameter: [{key,user,label,scope}]. Auf dem UI-Thread awaiten.</summary>
    public async Task<JsonArray> PrepareAsync()
    {
        // Each active secret is sent to the engine through "vaultPut" one after another. The
        // returned metadata keeps priority order and never contains the password.
        var arr = new JsonArray();
        foreach (var r in Active)
        {
            await AppState.TryCall("vaultPut", new JsonObject { ["key"] = r.Key, ["user"] = r.User, ["password"] = r.Secret });
            arr.Add(new JsonObject { ["key"] = r.Key, ["user"] = r.User, ["label"] = r.Label ?? "", ["scope"] = r.Scope ?? "" });
        }
        return arr;
    }

    /// <summary>Nach einem Scan: dauerhafte Zugänge, deren Anmeldung gelungen ist, als genutzt
    /// melden; während eines laufenden Abrufs die übrigen ohne Ergebnis vermerken.</summary>
    public void MarkUsed(IEnumerable<string> okKeys, bool scanRunning = false)
    {
        // A null okKeys is treated as empty.
        var ok = new HashSet<string>(okKeys ?? [], StringComparer.OrdinalIgnoreCase);
        // Only vault rows are reported. A success marks the entry true; a failure is marked null
        // only while scanScanning is true, and is left untouched otherwise.
        foreach (var r in Active.Where(r => !r.IsSession))
        {
            if (ok.Contains(r.Key)) CredentialVault.MarkUsed(r.Key, true);
            else if (scanRunning)    // nur während eines laufenden Abrufs: was nicht gelungen ist, nicht als Nutzung melden
                CredentialVault.MarkUsed(r.Key, null);
        }
    }

    // --- Test-Manipulation ---
    internal void TestAddSession(string user, string pw, string scope = "", string label = "")
    {
        // Same session path as AddAsync, without the form or its validation.
        var r = new Row { Key = _kind + "~s" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(3)).ToLowerInvariant(),
                          User = user, Password = pw, Scope = scope, Label = label, IsSession = true, Kind = _kind };
        s_session.Add(r); _order.Add(r.Key); Refresh();
    }
    internal void TestMove(int i, int d) => Move(i, d);
    internal void TestShowAdd() => ShowAdd(true);
    internal void TestPickScope(string h)
    {
        var idx = _nPick.Items.IndexOf(h);
        // A missing address (-1) and the placeholder (0) are ignored.
        if (idx > 0) _nPick.SelectedIndex = idx;               // löst den Auswahl-Handler aus → hängt h ans „Gilt für“ an
    }
    internal string TestScopeText => _nScope.Text;
    /// <summary>
    /// Clears session rows for every instance and kind; lists show the change on their next
    /// Refresh.
    /// </summary>
    internal static void TestClearSession() => s_session.Clear();

    /// <summary>
    /// Shows the message under the add form; ShowAdd hides it again.
    /// </summary>
    private void Err(string m) { _nErr.Text = m; _nErr.Visibility = Visibility.Visible; }
}
