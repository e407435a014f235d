using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Core.UI;

/// <summary>
/// Gerüst der nur lesenden API-Scan-Dialoge (Proxmox, Veeam, Storage, Printix, UniFi): Ziel und Zugang
/// (auch aus dem Tresor), Verbindungstest, Scan mit Laufanzeige; das Ergebnis geht an die Statusleiste.
/// </summary>
public abstract class ApiScanWindow : Window
{
    protected readonly JsonNode Info;
    protected readonly bool TestMode;
    protected readonly ComboBox Url = new() { IsEditable = true, Padding = new Thickness(6, 5, 6, 5) };
    protected readonly TextBox User = new() { Padding = new Thickness(6, 5, 6, 5) };
    protected RevealPasswordBox Secret = new() { Padding = new Thickness(6, 5, 6, 5) };
    protected VaultPicker Pick = null!;
    protected readonly CheckBox IgnoreCert = Check(""), Capture = Check(""), Save = Check(Lang.T("Zugang nach erfolgreichem Test verschlüsselt im Tresor speichern"));
    protected readonly StackPanel Inputs = new();
    protected readonly TextBlock Status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
    protected readonly TextBlock Found = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), FontWeight = FontWeights.SemiBold, Visibility = Visibility.Collapsed };
    protected readonly TextBlock Err = ScanUi.Error();
    /// <summary>Hinweis, dass für die Adresse ein Zugang im Tresor liegt (Text je Dialog).</summary>
    protected readonly TextBlock VaultHint = new() { Text = Lang.T("✓  Zugang für diese Adresse ist aus dem Tresor für diese Sitzung bekannt – Kennwort leer lassen."), Foreground = Theme.Ok, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
    protected readonly RunStatePanel Run = new();
    protected readonly Button TestButton = ScanUi.Button(Lang.T("Verbindung testen"), false, 150);
    readonly Button _start = ScanUi.Button(Lang.T("Scan starten"), true, 140), _close = ScanUi.Button(Lang.T("Schliessen"), false, 110), _cancel = ScanUi.Button(Lang.T("Scan abbrechen"), false, 130);
    readonly string _kind, _scanCmd, _testCmd;
    /// <summary>Texte des Dialogs: fehlendes Ziel (leer = Ziel darf fehlen), Verbindungsaufbau, Scan-Start; Bereich im Tresor; Argumentnamen der Engine.</summary>
    protected string NeedTarget = "", Connecting = "", Starting = "", Area = "", UserArg = "user", SecretArg = "password", TargetArg = "url", VaultList = "vaultUrls";
    /// <summary>Die Adresse, die der Test erreicht hat (mit Port) – sie wird gescannt und im Tresor gespeichert.</summary>
    protected string? Tested;
    string? _input;
    public string? ResultMessage { get; private set; }

    protected ApiScanWindow(JsonNode info, string kind, string scanCmd, string testCmd, string title, string head, string intro)
    {
        Info = info; _kind = kind; _scanCmd = scanCmd; _testCmd = testCmd;
        TestMode = J.B(info, "testMode");
        ScanUi.Theme(this);
        Title = title; Width = 720; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(head));
        root.Children.Add(ScanUi.Muted(intro));
        root.Children.Add(Inputs);
        root.Children.Add(Found); root.Children.Add(Status); root.Children.Add(Run); root.Children.Add(Err);
        root.Children.Add(NetScanWindow.RunButtons(_start, _cancel, _close));
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        NetScanWindow.BindRun(Run, Inputs, _start, _close, _cancel);
        // The job's own message is the result the startup shows in the status bar.
        Run.StateChanged += s => { if (s == RunStatePanel.State.Done) ResultMessage = Jobs.Get(_kind)?.Message; };
        // Pre-checked only when a vault exists, so a first test does not silently create one.
        Save.IsChecked = CredentialVault.Exists;
        TestButton.Margin = new Thickness(0, 0, 0, 8); TestButton.HorizontalAlignment = HorizontalAlignment.Left;
        TestButton.Click += async (_, _) => await TestAsync();
        _start.Click += async (_, _) => await StartAsync();
        Url.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => UpdateHint()));
        Loaded += (_, _) => UpdateHint();
    }

    /// <summary>Zeigt <see cref="VaultHint"/>, wenn die Engine (Liste <see cref="VaultList"/>) oder der offene Tresor einen Zugang für die Adresse kennt.</summary>
    void UpdateHint()
    {
        string u = Url.Text.Trim();
        bool has = u.Length > 0 && (J.Strings(Info, VaultList).Any(v => string.Equals(VaultKey(v), VaultKey(u), StringComparison.OrdinalIgnoreCase))
            || CredentialVault.IsUnlocked && CredentialVault.Get(VaultKey(u)) != null);
        VaultHint.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Ausklappbare Anforderungen am Zielsystem; Zeilen mit „\n“ am Ende.</summary>
    protected static Expander Requirements(string header, params string[] lines)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .9, Margin = new Thickness(0, 6, 0, 0), Text = string.Concat(lines) };
        return new Expander { Header = header, Content = t, Margin = new Thickness(0, 0, 0, 8) };
    }

    protected static CheckBox Check(string text) =>
        new() { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 0, 0, 8) };

    /// <summary>Auswahl gespeicherter Zugänge einer Tresor-Art; die Wahl übernimmt deren Adresse.</summary>
    protected VaultPicker NewPicker(string vaultKind, RevealPasswordBox secret, TextBox user)
    {
        var p = new VaultPicker(vaultKind, secret, user, Lang.T("Gespeicherter Zugang")) { Target = () => Url.Text.Trim() };
        p.Picked += (e, byUser) => { if (e != null && byUser && !string.IsNullOrEmpty(e.Target)) Url.Text = e.Target; };
        return p;
    }

    /// <summary>Gemerkte Ziele in die Adressliste, das erste vorbelegt (im Testmodus sonst die erste Testadresse).</summary>
    protected void FillTargets(IEnumerable<JsonNode?> remembered, string urlKey = "url")
    {
        var list = remembered.ToList();
        foreach (var r in list) Url.Items.Add(J.S(r, urlKey));
        var first = list.FirstOrDefault();
        Url.Text = first != null ? J.S(first, urlKey) : TestMode ? J.Strings(Info, "testHosts").FirstOrDefault() ?? "" : "";
        if (first != null) { User.Text = J.S(first, UserArg); IgnoreCert.IsChecked = J.B(first, "ignoreCert"); Capture.IsChecked = J.B(first, "capture"); }
    }

    /// <summary>Argumente für Test und Scan zum Ziel <paramref name="target"/> – ohne Geheimnis.</summary>
    protected abstract JsonObject Args(string target);
    /// <summary>Kurzbeschreibung der Testantwort.</summary>
    protected abstract string Describe(JsonNode? r);
    protected abstract string VaultKey(string target);

    /// <summary>Verbindungstest: Anmeldung prüfen, Eckdaten zeigen, ein neu eingegebenes Geheimnis im Tresor speichern.</summary>
    public async Task TestAsync()
    {
        ScanUi.ShowError(Err, null);
        string url = Url.Text.Trim();
        if (url.Length == 0 && NeedTarget.Length > 0) { ScanUi.ShowError(Err, NeedTarget); return; }
        string pw = Secret.Password;
        TestButton.IsEnabled = false;
        Status.Text = Connecting;
        try
        {
            // A typed secret always wins; the vault entry is used only when the field is empty.
            bool fromVault = pw.Length == 0 && await Pick.PrepareAsync();
            var args = Args(url);
            if (fromVault && J.S(args, UserArg).Length == 0) args[UserArg] = Pick.Selected?.User ?? "";
            if (pw.Length > 0) args[SecretArg] = pw;
            JsonNode? r;
            try { r = await AppState.Engine.Call(_testCmd, args); }
            catch { if (fromVault) Pick.MarkResult(false); throw; }
            finally { args[SecretArg] = null; }
            if (fromVault) Pick.MarkResult(true);
            // The engine returns the address it reached (with port); that becomes key and scan target.
            Tested = J.S(r, TargetArg).Length > 0 ? J.S(r, TargetArg) : url;
            _input = url;
            Found.Text = Describe(r); Found.Visibility = Visibility.Visible;
            string note = "";
            // Only a typed secret is stored, never in test mode.
            if (pw.Length > 0 && Save.IsChecked == true && !TestMode)
            {
                try
                {
                    note = await VaultService.SaveAsync(this, new VaultEntry
                    {
                        Key = VaultKey(Tested), Area = Area, Target = Tested, User = J.S(args, UserArg), Password = pw, IgnoreCert = IgnoreCert.IsChecked == true
                    }, Pick.ReplaceKey) ? Lang.T(" Zugang im Tresor gespeichert.") : Lang.T(" Nicht im Tresor gespeichert (abgebrochen).");
                }
                catch (Exception ex) { note = Lang.F(" Tresor: {0}", ex.Message); }
            }
            Secret.Clear();
            Status.Text = Lang.F("Verbunden. „Scan starten“ liest alle Bereiche.{0}", note);
        }
        catch (Exception ex)
        {
            Status.Text = ""; Found.Visibility = Visibility.Collapsed; Tested = null;
            ScanUi.ShowError(Err, ScanUi.EngineError(ex));
        }
        finally { TestButton.IsEnabled = true; }
    }

    /// <summary>Startet den Scan des getesteten Ziels (ohne Test vorher zuerst der Test); der Dialog folgt dem Job.</summary>
    protected virtual async Task StartAsync()
    {
        ScanUi.ShowError(Err, null);
        // A changed address is tested again before it is scanned.
        if (Tested == null || _input != Url.Text.Trim()) await TestAsync();
        if (Tested == null) return;
        await RunAsync(Args(Tested));
    }

    protected async Task RunAsync(JsonObject args, string? cmd = null)
    {
        Run.ShowStarting(_kind, Starting);
        try
        {
            await AppState.Engine.Call(cmd ?? _scanCmd, args);
            // Tracking begins only after the engine accepted the job.
            Run.Track(_kind, true);
        }
        catch (Exception ex) { Run.Reset(); ScanUi.ShowError(Err, ScanUi.EngineError(ex)); }
    }

    /// <summary>Einen bereits laufenden Scan im Dialog verfolgen.</summary>
    public void AttachRunning() => Run.Track(_kind, false);
}
