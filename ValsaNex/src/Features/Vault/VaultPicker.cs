using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Vault;

/// <summary>Auswahl eines gespeicherten Zugangs aus dem Tresor, direkt über einem Zugangsdaten-Feld
/// eingebettet: Dropdown + Entsperren → beim Wählen wird der Benutzer gefüllt und das Kennwortfeld durch
/// einen Platzhalter ersetzt; "ändern" wechselt auf "neu eingeben …" und markiert den bisherigen Eintrag
/// als "ersetzen"-Kandidat.</summary>
public sealed class VaultPicker : StackPanel
{
    public string Kind { get; }
    /// <summary>Was schon ins Zielfeld eingetragen ist (Hilfs-CLI / Dateipfad / Host …) — dafür wird der
    /// passendste Tresoreintrag vorbelegt. Der Aufrufer loest je nach Kind auf.</summary>
    public Func<string> Target { get; set; }
    /// <summary>Zusätzlicher Filter (z. B. nur FTP-API-Zugänge oder nur API-Token für Graph).</summary>
    public Func<VaultEntry, bool> Filter { get; set; }
    /// <summary>Eintrag gewählt (null = "neu eingeben"); bool = vom Benutzer ausgelöst.</summary>
    public event Action<VaultEntry, bool> Picked;

    public string NewText { get => _new.Text; set => _new.Text = value; }

    public VaultEntry Selected =>
        (_combo.SelectedItem as Item)?.Entry;

    /// <summary>Der zu ersetzende Tresoreintrag (gewählt → "ändern"). null = neu anlegen.</summary>
    public string ReplaceKey =>
        _replace.Visibility == Visibility.Visible && _replace.IsChecked == true ? _replace.Tag as string : null;

    /// <summary>Das Kennwortfeld samt Tresor-Platzhalter, zum Einsetzen an der Stelle des ursprünglichen Feldes.</summary>
    public FrameworkElement SecretField => _secretHost;

    public VaultPicker(string kind, FrameworkElement secret, TextBox user = null, string label = "Gespeicherte Zugangsdaten")
    {
        Kind = kind;
        _secret = secret;
        _user = user;
        Margin = new Thickness(0, 0, 0, 10);

        _combo = new ComboBox { MinWidth = 260, Padding = new Thickness(6, 4, 6, 4) };
        _unlock = new Button
        {
            Content = Lang.T("Tresor entsperren …"), Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed
        };
        _state = new TextBlock { Opacity = .75, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 0, 0) };

        _replace = new CheckBox { Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        _secretHost = new Grid();
        _new = new Item { Text = Lang.T("Neu eingeben …") };

        var row = new DockPanel();
        var lab = new TextBlock { Text = label + ":", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontWeight = FontWeights.SemiBold };
        DockPanel.SetDock(lab, Dock.Left);
        row.Children.Add(lab);
        DockPanel.SetDock(_unlock, Dock.Right);
        row.Children.Add(_unlock);
        DockPanel.SetDock(_state, Dock.Right);
        row.Children.Add(_state);
        row.Children.Add(_combo);
        Children.Add(row);
        Children.Add(_replace);

        var inner = new DockPanel();
        var change = new Button
        {
            Content = Lang.T("ändern"),
            Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Lang.T("Anderes Kennwort eingeben (der gewählte Eintrag wird beim Speichern ersetzt)")
        };
        DockPanel.SetDock(change, Dock.Right);
        inner.Children.Add(change);
        inner.Children.Add(new TextBlock { Text = Lang.T("\u2022\u2022\u2022\u2022\u2022\u2022\u2022\u2022  aus dem Tresor"), VerticalAlignment = VerticalAlignment.Center, Opacity = .8 });

        _placeholder = new Border
        {
            Child = inner,
            Padding = new Thickness(8, 3, 4, 3), CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1), BorderBrush = Theme.Line, Background = Theme.Card, Visibility = Visibility.Collapsed, MinHeight = 30
        };
        if (secret != null)
        {
            // The placeholder takes the secret field's margin so swapping between them inside the
            // shared grid does not shift the layout.
            _placeholder.Margin = secret.Margin;
            (secret.Parent as Panel)?.Children.Remove(secret);
            _secretHost.Children.Add(secret);
        }
        _secretHost.Children.Add(_placeholder);

        change.Click += (_, _) => { SelectNew(); (_secret as RevealPasswordBox)?.Focus(); };
        _combo.SelectionChanged += (_, _) => { if (!_sync) OnSelected(true); };
        _unlock.Click += async (_, _) =>
        {
            if (VaultService.EnsureUnlocked(Window.GetWindow(this)))
            {
                await VaultService.ApplyToEngineAsync();
                Refresh();
            }
        };
        if (_user != null)
            _user.TextChanged += (_, _) =>
            {
                // Ignore text changes made by this class itself and those before the first
                // unlocked load (e.g. the caller prefilling the field).
                if (_sync || !_initialized) return;
                _userTouched = true;
                // Typing a user name that differs from the selected entry's user switches to
                // "new", since the stored secret belongs to the old user; the comparison ignores
                // case and surrounding spaces.
                if (Selected != null && !string.Equals(_user.Text.Trim(), Selected.User ?? "", StringComparison.OrdinalIgnoreCase))
                    SelectNew();
            };
        // wer sichtbar in ein Kennwortfeld tippt, will einen neuen Zugang — auch ohne Benutzerfeld
        if (secret is RevealPasswordBox pb)
            pb.PasswordChanged += (_, _) => { if (pb.Password.Length > 0) _userTouched = true; };
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the static vault event from
        // holding this panel alive after it leaves the tree; BeginInvoke moves the refresh to the
        // UI thread.
        Loaded += (_, _) => { CredentialVault.Changed += OnVaultChanged; Refresh(); };
        Unloaded += (_, _) => CredentialVault.Changed -= OnVaultChanged;
    }

    void OnVaultChanged() => Dispatcher.BeginInvoke(new Action(Refresh));

    /// <summary>Zeitangabe eines Tresoreintrags fuer das Dropdown: heute nur mit Uhrzeit, sonst mit Datum.</summary>
    static string When(DateTime d) =>
        d.Date == DateTime.Today ? Lang.F("heute {0}", d.ToString("HH:mm")) : d.ToString("dd.MM.yyyy HH:mm");

    static string Describe(VaultEntry e)
    {
        if (CredentialVault.KindOf(e.Key) == "linuxkey")
            return Lang.F("{0} · gespeichert {1}", Features.Linux.LinuxKeys.Label(e)
                + (CredentialVault.BindingOf(e) is { Length: > 0 } b ? Lang.F(" · nur {0}", b) : ""), When(e.Saved));
        // Token-style entries have no real user name, so the area (or the key) is shown instead.
        var who = string.IsNullOrEmpty(e.User) || e.User is "API-Token" or "API-Key" ? e.Area ?? e.Key : e.User;
        var target = string.IsNullOrEmpty(e.Target) ? "" : " @ " + e.Target;
        // Last use takes precedence over save time; entries with Saved at DateTime.MinValue show
        // no time at all.
        var when = e.LastUsed is { } t ? Lang.F(" · zuletzt verwendet {0}{1}", When(t), e.LastResult == "fehler" ? Lang.T(" (letzter Test fehlgeschlagen)") : e.LastResult == "ok" ? " (OK)" : "")
            : e.Saved > DateTime.MinValue ? Lang.F(" · gespeichert {0}", When(e.Saved)) : "";
        return who + target + when;
    }

    /// <summary>Gerade noch gewünschter Schlüssel (vorgemerkter Zugang aus einer zurückgestellten Aufgabe) —
    /// hat Vorrang vor der bisherigen Auswahl.</summary>
    string _wanted;

    /// <summary>Eintraege laden; behaelt die Auswahl (falls der Satz noch existiert) bzw. belegt
    /// beim ersten Oeffnen mit dem passendsten Zugang vor.</summary>
    public void Refresh()
    {
        // A key remembered via SelectKey or MarkResult wins over the current selection; it is read
        // before Items.Clear because clearing drops the selection and Selected would then be null.
        var keep = _wanted ?? Selected?.Key;
        var exists = CredentialVault.Exists;
        var unlocked = CredentialVault.IsUnlocked;
        var list = unlocked
            ? CredentialVault.OfKind(Kind).Where(e => Filter == null || Filter(e)).ToList()
            : new List<VaultEntry>();

        // _sync suppresses the SelectionChanged and user TextChanged handlers while the list is
        // rebuilt, so clearing and refilling the combo does not count as a user pick or reset the
        // selection to "new". The finally block ensures the flag is cleared even if Describe or
        // Suggest throws.
        _sync = true;
        try
        {
            _combo.Items.Clear();
            foreach (var e in list)
                _combo.Items.Add(new Item { Entry = e, Text = Describe(e) });
            _combo.Items.Add(_new);
            Item sel = null;
            if (keep != null)
                sel = _combo.Items.OfType<Item>().FirstOrDefault(i => i.Entry != null && string.Equals(i.Entry.Key, keep, StringComparison.OrdinalIgnoreCase));
            // Auto-suggestion only happens before the first unlocked load and before the user has
            // typed anything, so a later refresh never overrides a deliberate choice of "new".
            if (sel == null && !_initialized && !_userTouched && list.Count > 0)
                sel = _combo.Items.OfType<Item>().FirstOrDefault(i => ReferenceEquals(i.Entry, Suggest(list)));
            _combo.SelectedItem = sel ?? (object)_new;
        }
        finally { _sync = false; }
        // _initialized only turns true once the list was actually loaded unlocked; a refresh while
        // locked leaves the first-suggestion chance for after unlocking.
        if (unlocked) _initialized = true;
        // The remembered key is consumed by one refresh whether or not it was found, so a stale
        // key cannot keep forcing the selection.
        _wanted = null;

        // The whole panel hides when no vault exists; the unlock button appears only for an
        // existing, locked vault.
        Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
        _combo.IsEnabled = unlocked;
        _unlock.Visibility = exists && !unlocked ? Visibility.Visible : Visibility.Collapsed;
        _state.Text = !exists ? "" : !unlocked ? Lang.T("Tresor gesperrt")
            : list.Count == 0 ? Lang.T("keine gespeicherten Zugangsdaten dieser Art") : "";
        _state.Visibility = _state.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnSelected(false);
    }

    /// <summary>Der als Vorgabe aufgeloeste Tresoreintrag zu Ziel/Benutzer-Text (null = keiner).</summary>
    public VaultEntry Suggested
    {
        get
        {
            if (!CredentialVault.IsUnlocked) return null;
            var list = CredentialVault.OfKind(Kind).Where(e => Filter == null || Filter(e)).ToList();
            return list.Count == 0 ? null : Suggest(list);
        }
    }

    /// <summary>Vorgeschlagener Eintrag: zuerst passendes Ziel samt Benutzer, dann nur das Ziel,
    /// dann nur der Benutzer, sonst der erste Eintrag.</summary>
    VaultEntry Suggest(List<VaultEntry> list)
    {
        var t = (Target?.Invoke() ?? "").Trim();
        var u = (_user?.Text ?? "").Trim();
        // Example: target "srv1", user "admin" — first an entry for srv1 with admin, then any srv1
        // entry, then any admin entry, else the first in the list. With an empty user the first
        // step already accepts any srv1 entry.
        return list.FirstOrDefault(e => Matches(e) && (u.Length == 0 || string.Equals(e.User, u, StringComparison.OrdinalIgnoreCase)))
            ?? list.FirstOrDefault(Matches)
            ?? list.FirstOrDefault(e => u.Length > 0 && string.Equals(e.User, u, StringComparison.OrdinalIgnoreCase))
            ?? list[0];

        // kommt der Eintrag für dieses Ziel in Frage? (Eintrag kann mehrere Ziele tragen, getrennt mit `,` oder `;`)
        bool Matches(VaultEntry e) =>
            t.Length > 0 && (e.Target ?? "").Split(',', ';').Any(x => string.Equals(x.Trim(), t, StringComparison.OrdinalIgnoreCase)
                || string.Equals((e.Target ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase));
    }

    void OnSelected(bool byUser)
    {
        var e = Selected;
        if (e != null)
        {
            if (_user != null && !string.Equals(_user.Text.Trim(), e.User ?? "", StringComparison.OrdinalIgnoreCase))
            {
                // Writing the user field under _sync keeps this change from triggering SelectNew
                // through the TextChanged handler.
                _sync = true; _user.Text = e.User ?? ""; _sync = false;
            }
            (_secret as RevealPasswordBox)?.Clear(); // "sichtbare" Felder ungenutzt halten
            if (_secret != null) _secret.Visibility = Visibility.Collapsed;
            _placeholder.Visibility = _secret != null ? Visibility.Visible : Visibility.Collapsed;
            _replace.Visibility = Visibility.Collapsed;
        }
        else
        {
            if (_secret != null) _secret.Visibility = Visibility.Visible;
            _placeholder.Visibility = Visibility.Collapsed;
        }
        Picked?.Invoke(e, byUser);
    }

    /// <summary>"neu eingeben …" wählen; der bisher gewählte Eintrag wird als "ersetzen"-Kandidat angeboten.
    /// keepUser=true: den eingegebenen Benutzer behalten.</summary>
    public void SelectNew(bool keepUser = true)
    {
        var was = Selected;
        // The combo selection change is done under _sync so OnSelected runs exactly once below,
        // with byUser false, and the user text saved above survives it.
        _sync = true;
        var keep = _user?.Text;
        _combo.SelectedItem = _new;
        if (keepUser && _user != null && keep != null) _user.Text = keep;
        _sync = false;
        _userTouched = true;
        OnSelected(false);
        // Only when leaving an actual entry is a replace option offered; its Tag carries the key
        // returned by ReplaceKey, and it starts checked.
        if (was != null)
        {
            _replace.Tag = was.Key;
            // Only the part before the first " · " is shown, i.e. the description without times or
            // results.
            _replace.Content = new TextBlock { Text = Lang.F("Beim Speichern den gespeicherten Eintrag \u201E{0}\u201C ersetzen (sonst als weiterer Eintrag)", Describe(was).Split(" · ")[0]), TextWrapping = TextWrapping.Wrap };
            _replace.IsChecked = true;
            _replace.Visibility = Visibility.Visible;
        }
        // Picked fires twice here: once from OnSelected with byUser false, then this explicit
        // user-triggered notification.
        Picked?.Invoke(null, true);
    }

    /// <summary>Auswahl setzen (Verknüpfung zurück in den Aufgaben-Dialog); falls der Eintrag noch nicht
    /// (wieder) im Dropdown ist, wird der Schlüssel bis nach dem nächsten Aktualisieren vorgemerkt.</summary>
    public bool SelectKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            _wanted = null;
            _combo.SelectedItem = _combo.Items.OfType<Item>().FirstOrDefault(i => i.Entry == null);
            return true;
        }
        var it = _combo.Items.OfType<Item>().FirstOrDefault(i => i.Entry != null && string.Equals(i.Entry.Key, key, StringComparison.OrdinalIgnoreCase));
        // If the key is not in the list yet, it is remembered and applied by the next Refresh;
        // false tells the caller the selection is still pending.
        if (it == null) { _wanted = key; return false; }
        _combo.SelectedItem = it;
        return true;
    }

    /// <summary>Tresoreintrag einer bestimmten Stelle (z. B. des Pruefer-Zieles) vorbelegen;
    /// mit Benutzer bevorzugt den Eintrag dieses Benutzers.</summary>
    public bool SelectFor(string target, string user = null)
    {
        // A trailing slash is ignored on both sides, so "host/" and "host" select the same entry;
        // among matches, one with the given user is ordered first.
        var t = (target ?? "").Trim().TrimEnd('/');
        var u = (user ?? "").Trim();
        if (t.Length == 0) return false;
        Item it = _combo.Items.OfType<Item>().Where(i => i.Entry != null &&
                string.Equals((i.Entry.Target ?? "").Trim().TrimEnd('/'), t, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => u.Length > 0 && string.Equals(i.Entry.User, u, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (it == null) return false;
        _combo.SelectedItem = it;
        return true;
    }

    /// <summary>Gewählten Eintrag für den Ablauf bereitstellen. Gibt false, wenn nichts gewählt ist ("neu eingeben …").</summary>
    public async Task<bool> PrepareAsync()
    {
        var e = Selected;
        if (e == null) return false;
        await VaultService.PushAsync(e);
        return true;
    }

    /// <summary>Nach einem Test/Lauf: Erfolg/Fehler + Zeit am gewählten Zugang vermerken; die Auswahl
    /// bleibt beim nächsten Aktualisieren erhalten.</summary>
    public void MarkResult(bool? ok)
    {
        var e = Selected;
        if (e == null) return;
        // The key is remembered because MarkUsed changes the vault and the resulting refresh must
        // keep this entry selected.
        _wanted = e.Key;
        CredentialVault.MarkUsed(e.Key, ok);
    }

    /// <summary>Anzeigename des gewählten Zugangs ohne Zeitangaben (für Protokolle).</summary>
    public string SelectedText
    {
        get
        {
            var e = Selected;
            return e == null ? "" : Describe(e).Split(" · ")[0];
        }
    }

    readonly ComboBox _combo;
    readonly Button _unlock;
    readonly TextBlock _state;
    readonly CheckBox _replace;
    readonly Grid _secretHost;
    readonly FrameworkElement _secret;
    readonly Border _placeholder;
    readonly TextBox _user;
    readonly Item _new;
    bool _sync;
    bool _userTouched;
    bool _initialized;

    sealed class Item
    {
        public VaultEntry Entry;
        public string Text;
        public override string ToString() => Text;
    }

}
