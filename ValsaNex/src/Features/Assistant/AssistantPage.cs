/*
 * Runs a chat page that sends questions to an AI provider through an AiAgent and draws the stored
 * conversation. AskAsync is the central path. It fetches the API key, builds a provider and
 * freezes the conversation's system prompt on the first send. It then runs the agent with engine
 * calls and optional execution tools, streams activity lines into a live panel, and finally saves
 * and redraws. RenderConversation rebuilds the chat from AiConversation messages, folding tool
 * calls and results into collapsible data blocks and job cards. The fields _conv, _cts and _busy
 * are the shared state, and an environment variable redirects keys, endpoints and self-tests to a
 * local test service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ValsaNex.Ai;
using ValsaNex.Core;

namespace ValsaNex.Features.Assistant;

/// <summary>Claude-/ChatGPT-Agent mit Engine- und (optional) Health-Agent-Werkzeugen.</summary>
[Page("assistant", "KI-Assistent", "\uE8F2", 440, Group = "Auswerten")]
public sealed class AssistantPage : UserControl, IPage, ISmokePage
{
    // [Hinweis der App: ...]-Kopf sitzt am Nachrichtenanfang und wird in Anzeige und Export entfernt
    private const string HintStart = "[Hinweis der App: ";

    /// <summary>
    /// Each item's Tag holds its AiConversation, which the selection and delete handlers read back
    /// through pattern matching.
    /// </summary>
    private readonly ListBox _list;
    /// <summary>
    /// RenderConversation rebuilds this panel from scratch. While a request runs, AskAsync also
    /// appends the user bubble and the live activity panel to it directly.
    /// </summary>
    private readonly StackPanel _chat;
    private readonly ScrollViewer _chatScroll;
    private readonly TextBox _input;
    /// <summary>
    /// Only one of _ask and _stop is visible at a time. AskAsync swaps them when a request starts
    /// and restores them in its finally block.
    /// </summary>
    private readonly Button _ask;
    private readonly Button _stop;
    private readonly ComboBox _provider;
    private readonly TextBlock _status;
    private readonly TextBlock _cost;
    /// <summary>
    /// Shown only while UpdateBanner produces a non-empty text.
    /// </summary>
    private readonly Border _banner;

    /// <summary>
    /// A null value means an empty, unsaved chat. AskAsync creates the conversation lazily on the
    /// first send.
    /// </summary>
    private AiConversation? _conv;
    /// <summary>
    /// Exists only while a request runs. The stop button cancels it, and AskAsync disposes it and
    /// sets it back to null in finally.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while AskAsync runs. It blocks a second send, conversation switching through the list,
    /// and NewConversation replacing _conv in the middle of a request.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Builds the layout in code: a header with provider choice and actions, a hint text and a
    /// banner, then a three-column grid with the conversation list, a splitter and the chat with
    /// its input row. It also wires every event handler.
    /// </summary>
    public AssistantPage()
    {
        _list = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        _chat = new StackPanel { Margin = new Thickness(4, 0, 16, 12) };
        _input = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 64, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(8, 6, 8, 6),
        };
        _ask = new Button { Content = Lang.T("Fragen"), MinWidth = 100, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom, ToolTip = Lang.T("Senden (Enter; neue Zeile mit Umschalt+Enter)") };
        _stop = new Button { Content = Lang.T("Abbrechen"), MinWidth = 100, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed };
        _provider = new ComboBox { MinWidth = 190, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _status = new TextBlock { Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _cost = new TextBlock { Opacity = 0.65, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        _banner = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };

        // --- Kopf: Anbieterwahl, Keller-Aktionen
        _provider.Items.Add("Anthropic Claude");
        _provider.Items.Add("OpenAI ChatGPT");
        // Index 1 maps to "openai" and any other index to "anthropic". Settings are saved only
        // when the value differs, so the programmatic SelectedIndex assignments in ShowAsync and
        // OpenSettings do not write again when nothing changed.
        _provider.SelectionChanged += (_, _) =>
        {
            var s = AiSettings.Current;
            var prov = _provider.SelectedIndex == 1 ? "openai" : "anthropic";
            if (s.Provider != prov) { s.Provider = prov; s.Save(); }
            UpdateBanner();
        };
        var keller = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        keller.Children.Add(_provider);
        keller.Children.Add(_cost);
        keller.Children.Add(Btn(Lang.T("Neues Gespräch"), Lang.T("Leeres Gespräch beginnen"), NewConversation));
        keller.Children.Add(Btn(Lang.T("Exportieren …"), Lang.T("Gespräch als Markdown bzw. HTML speichern (unverschlüsselt)"), Export));
        keller.Children.Add(Btn(Lang.T("Einstellungen …"), Lang.T("Anbieter, Modell, API-Schlüssel (Tresor), Basis-URL"), OpenSettings));
        // The window is modal. Nothing on this page is refreshed after it closes.
        keller.Children.Add(Btn("Health Agent …", Lang.T("ALNOLIA Health Agent: freigegebene Lösungen auf Zielgeräten ausführen lassen (Kopplung, Geräte, Zugänge)"),
            () => new HealthAgentWindow { Owner = Window.GetWindow(this) }.ShowDialog()));
        var hilfe = Scan.ScanUi.HelpButton("KI-Assistent.html", Lang.T("Hilfe"));
        hilfe.VerticalAlignment = VerticalAlignment.Center;
        hilfe.Margin = new Thickness(0, 0, 6, 0);
        keller.Children.Add(hilfe);

        var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // A DockPanel's last child fills the remaining space, so the right-docked button bar is
        // added before the title, which then takes the rest of the row.
        DockPanel.SetDock(keller, Dock.Right);
        kopf.Children.Add(keller);
        kopf.Children.Add(Icons.Titled("\uE8F2", new TextBlock { Text = Lang.T("KI-Assistent"), Style = (Style)Application.Current.FindResource("PageTitle") }));

        var header = new DockPanel();
        // header is the page's root DockPanel. kopf, hinweis and _banner dock to the top in that
        // order, and mitte, added last, fills what is left.
        DockPanel.SetDock(kopf, Dock.Top);
        header.Children.Add(kopf);

        var hinweis = new TextBlock
        {
            Text = Lang.T("Fragen zur geladenen Umgebung – der Assistent liest die Scan-Daten über lesende Werkzeuge (Systeme, Probleme, Massnahmen, Prüfberichte, IP-Adressen, Spurensuche, Abhängigkeiten, AD). Der Assistent führt selbst nichts aus. Ist der ALNOLIA Health Agent eingerichtet, kann er Lösungen nach deiner Einzelfreigabe auf Zielgeräten ausführen. Welche Daten an den KI-Anbieter gingen, steht unter „Gelesene Daten“ (Bestätigung je Anfrage wahlweise unter „Einstellungen …“)."),
            TextWrapping = TextWrapping.Wrap, Opacity = .75, Margin = new Thickness(0, 0, 0, 6),
        };
        DockPanel.SetDock(hinweis, Dock.Top);
        header.Children.Add(hinweis);
        DockPanel.SetDock(_banner, Dock.Top);
        header.Children.Add(_banner);

        // --- Mitte: Gesprächsliste | Chat
        var mitte = new Grid();
        // Column 0 holds the conversation list, column 1 the auto-sized splitter, and column 2 the
        // chat, which takes all remaining width but never less than 400.
        mitte.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240), MinWidth = 160 });
        mitte.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mitte.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 400 });

        var links = new DockPanel();
        var listeKopf = new TextBlock { Text = Lang.T("Gespräche"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 0, 0, 4) };
        DockPanel.SetDock(listeKopf, Dock.Top);
        links.Children.Add(listeKopf);
        links.Children.Add(_list);
        mitte.Children.Add(links);

        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        mitte.Children.Add(splitter);

        var rechts = new DockPanel();
        var inputRow = new DockPanel { Margin = new Thickness(4, 6, 16, 0) };
        var senden = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        DockPanel.SetDock(senden, Dock.Right);
        // If the accent style resource is missing, the button keeps its default style.
        if (Application.Current.TryFindResource("AccentButtonStyle") is Style akzent) _ask.Style = akzent;
        senden.Children.Add(_ask);
        senden.Children.Add(_stop);
        inputRow.Children.Add(senden);
        inputRow.Children.Add(_input);
        var eingabe = new StackPanel();
        eingabe.Children.Add(inputRow);
        var statusRow = new DockPanel { Margin = new Thickness(4, 0, 16, 0) };
        statusRow.Children.Add(_status);
        eingabe.Children.Add(statusRow);
        // The input area docks to the bottom before the scroll viewer is added, so the chat scroll
        // fills the height above it.
        DockPanel.SetDock(eingabe, Dock.Bottom);
        rechts.Children.Add(eingabe);

        _chatScroll = WheelScroll.Attach(new ScrollViewer
        {
            Content = _chat,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        rechts.Children.Add(_chatScroll);
        Grid.SetColumn(rechts, 2);
        mitte.Children.Add(rechts);

        header.Children.Add(mitte);
        Content = header;

        Grids.SetPlaceholder(_input, Lang.T("Frage zur Umgebung … z. B. „Welche Server haben kein Support mehr und was ist zu tun?“ (Enter senden, Umschalt+Enter neue Zeile)"));
        // Both send paths pass the current text. AskAsync ignores empty input and any call made
        // while busy.
        _ask.Click += async (_, _) => await AskAsync(_input.Text);
        // The token reaches the agent, and AskAsync reports the cancellation through its
        // OperationCanceledException branch.
        _stop.Click += (_, _) => _cts?.Cancel();
        _input.PreviewKeyDown += async (_, e) =>
        {
            // Plain Enter sends, and marking the event handled keeps the TextBox from also
            // inserting a newline. Shift+Enter falls through, so AcceptsReturn adds the line
            // break.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                await AskAsync(_input.Text);
            }
        };
        _list.SelectionChanged += (_, _) =>
        {
            // Ignored while busy, because switching would replace the conversation AskAsync is
            // filling and RenderConversation would wipe the live panel.
            if (_busy) return;
            if (_list.SelectedItem is ListBoxItem { Tag: AiConversation c })
            {
                _conv = c;
                RenderConversation();
            }
        };
        var ctx = new ContextMenu();
        var del = new MenuItem { Header = Lang.T("Gespräch löschen") };
        del.Click += (_, _) =>
        {
            // Acts on the selected list item, which can differ from _conv.
            if (_list.SelectedItem is not ListBoxItem { Tag: AiConversation c }) return;
            if (MessageBox.Show(Window.GetWindow(this), Lang.F("Gespräch „{0}“ löschen?", c.Title), Lang.T("KI-Assistent"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            c.Delete();
            // _conv is cleared only when it is the deleted conversation, so the next send starts a
            // fresh conversation instead of continuing the deleted one.
            if (_conv == c) _conv = null;
            RefreshList();
            RenderConversation();
        };
        ctx.Items.Add(del);
        _list.ContextMenu = ctx;

        // Profile changes are handled on this page's dispatcher. Settings are reset first, then
        // the list and banner are rebuilt for the new profile.
        ProfileGate.Changed += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            AiSettings.Reset();
            RefreshList();
            UpdateBanner();
        }));
    }

    /// <summary>
    /// Helper for header buttons that wraps the action in a Click handler and applies the shared
    /// padding, margin and alignment.
    /// </summary>
    private static Button Btn(string text, string tip, Action a)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), ToolTip = tip, VerticalAlignment = VerticalAlignment.Center };
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>Von der Suche aufgerufen: Seite zeigen und eine Frage senden.</summary>
    public static void Ask(string question, string? context = null) =>
        Nav.Go("assistant", new AskRequest(question, context));

    /// <summary>Frage, die beim Anzeigen der Seite gesendet wird.</summary>
    public sealed record AskRequest(string Question, string? Context);

    /// <summary>
    /// Called whenever the page is shown. It syncs the provider box, list and banner, then handles
    /// the navigation argument. An AskRequest or an "ask:" string starts a new conversation and
    /// sends at once, and a "selftest:" string runs a self-test.
    /// </summary>
    public async Task ShowAsync(object? arg)
    {
        _provider.SelectedIndex = AiSettings.Current.Provider == "openai" ? 1 : 0;
        RefreshList();
        UpdateBanner();
        // The empty state is drawn only when there is no conversation, so an open chat keeps what
        // is already rendered.
        if (_conv is null) RenderConversation();
        if (arg is AskRequest req)
        {
            NewConversation();
            _input.Text = req.Question;
            await AskAsync(req.Question);
            return;
        }
        if (arg is string cmd && cmd.StartsWith("ask:"))
        {
            NewConversation();
            // cmd[4..] strips the four characters of "ask:", so "ask:Welche Server?" fills the box
            // with and sends "Welche Server?".
            _input.Text = cmd[4..];
            await AskAsync(cmd[4..]);
            return;
        }
        // Selbsttest-Befehle (ohne Testdienst wirkungslos)
        if (arg is string test && test.StartsWith("selftest:"))
            await SelfTestAsync(test[9..]);   // "cancel" | "anthropic" | "openai"
    }

    /// <summary>Selbsttest: eine Frage gegen den lokalen Testdienst senden und das Ergebnis protokollieren.</summary>
    private async Task SelfTestAsync(string mode)
    {
        if (string.IsNullOrEmpty(TestBaseUrl)) return;
        // These changes to AiSettings.Current are not saved here. They force a loop of at most
        // four rounds and make the consent window appear on every request.
        var s = AiSettings.Current;
        s.Provider = mode == "openai" ? "openai" : "anthropic";
        s.MaxRounds = 4;
        s.ConfirmEachRequest = true;            // Bestätigungsfenster zeigen
        _provider.SelectedIndex = s.Provider == "openai" ? 1 : 0;
        // Every mode except "cancel" answers the consent window with Send. The hook is cleared in
        // finally even when the run throws.
        ConsentWindow.TestAnswer = a => mode == "cancel" ? AiConsent.Cancel : AiConsent.Send;
        try
        {
            NewConversation();
            var frage = mode == "cancel"
                ? "SELBSTTEST-ABGELEHNT: diese Frage darf den PC nicht verlassen."
                : $"SELBSTTEST-{mode.ToUpperInvariant()}: Welche Probleme gibt es und wie hängt APP02 zusammen?";
            await AskAsync(frage);
            var gesprach = _conv;
            // The counts are read from _conv after AskAsync finishes. When AskAsync returned
            // before creating a conversation, _conv is still null and both counts become 0.
            var antworten = gesprach?.Messages.Count(m => m.Role == "assistant") ?? 0;
            var ergebnisse = gesprach?.Messages.Sum(m => m.Parts.Count(p => p.Kind == "tool_result")) ?? 0;
            Log.Write($"KI-SELBSTTEST {mode}: Antworten {antworten}, Werkzeug-Ergebnisse {ergebnisse}, Status: {_status.Text}");
        }
        catch (Exception ex) { Log.Write($"KI-SELBSTTEST {mode} FEHLER: {ex.Message}"); }
        finally { ConsentWindow.TestAnswer = null; }
    }

    /// <summary>
    /// There is no cached state to drop, because ShowAsync reloads the list on each display.
    /// </summary>
    public void Invalidate() { }

    /// <summary>
    /// The three strings use the "selftest:" prefix that ShowAsync recognises, in the order cancel,
    /// anthropic, openai.
    /// </summary>
    public IEnumerable<object?> SmokeArgs()
    {
        // Nur mit eingerichtetem KI-Testdienst
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_AI_TEST"))) yield break;
        yield return "selftest:cancel";
        yield return "selftest:anthropic";
        yield return "selftest:openai";
    }

    /// <summary>
    /// Rebuilds the list from storage and reselects the entry whose Id equals _conv's. The match is
    /// by Id rather than by reference. Selecting fires SelectionChanged, which, when not busy, sets
    /// _conv to the loaded object and rerenders.
    /// </summary>
    private void RefreshList()
    {
        _list.Items.Clear();
        List<AiConversation> alle;
        // A protected profile that is still locked shows no conversations. Any load error also
        // yields an empty list instead of an exception.
        try { alle = ProfileGate.IsProtected && !ProfileGate.IsUnlocked ? [] : AiConversation.LoadAll(); }
        catch { alle = []; }
        foreach (var c in alle)
        {
            var inhalt = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
            inhalt.Children.Add(new TextBlock { Text = c.Title, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold });
            inhalt.Children.Add(new TextBlock { Text = $"{c.Updated:dd.MM.yyyy HH:mm} · {c.Model}", FontSize = 11, Opacity = .7 });
            var item = new ListBoxItem { Content = inhalt, Tag = c, ToolTip = c.Title };
            _list.Items.Add(item);
            if (_conv is not null && c.Id == _conv.Id) item.IsSelected = true;
        }
    }

    /// <summary>
    /// Switches to an empty chat without deleting anything, and the previous conversation stays in
    /// the list. Refused while a request runs.
    /// </summary>
    private void NewConversation()
    {
        if (_busy) return;
        _conv = null;
        _list.SelectedItem = null;
        RenderConversation();
        _input.Focus();
    }

    // --- Testmodus ------------------------------------------------------

    internal static string? TestBaseUrl => Environment.GetEnvironmentVariable("VALSANEX_AI_TEST");

    /// <summary>
    /// Vault entry name per provider. Every value other than "openai" uses the Anthropic entry.
    /// </summary>
    private static string KeyFor(string provider) => provider == "openai" ? "ai-openai" : "ai-anthropic";

    /// <summary>API-Schlüssel aus dem Tresor; entsperrt den Tresor bei Bedarf auf Nachfrage.</summary>
    private string? ApiKey(string provider, bool ask)
    {
        if (!string.IsNullOrEmpty(TestBaseUrl)) return "test-key-nur-fuer-den-selbsttest";
        // Returns null when no vault exists, or when it is locked and asking is off or the user
        // does not unlock it. Callers treat null as a missing key.
        if (!CredentialVault.Exists) return null;
        if (!CredentialVault.IsUnlocked)
        {
            if (!ask || !Vault.VaultService.EnsureUnlocked(Window.GetWindow(this))) return null;
        }
        return CredentialVault.Get(KeyFor(provider))?.Password;
    }

    /// <summary>
    /// In test mode both providers use sub-paths of the test URL after its trailing slash is
    /// trimmed, so a base "X/" becomes "X/openai/v1" or "X/anthropic". Otherwise the configured
    /// model, base URL and, for Anthropic, effort and workspace are passed on.
    /// </summary>
    private IAiProvider CreateProvider(string provider, string key)
    {
        var s = AiSettings.Current;
        var test = TestBaseUrl;
        return provider == "openai"
            ? new OpenAiProvider(key, s.OpenAiModel, !string.IsNullOrEmpty(test) ? test.TrimEnd('/') + "/openai/v1" : s.OpenAiBaseUrl)
            : new AnthropicProvider(key, s.AnthropicModel, !string.IsNullOrEmpty(test) ? test.TrimEnd('/') + "/anthropic" : s.AnthropicBaseUrl, s.Effort, s.AnthropicWorkspaceId);
    }

    /// <summary>
    /// Text describing where requests go, which AskAsync hands to the agent. A blank configured
    /// base URL falls back to the provider's public API host.
    /// </summary>
    private static string Endpoint(string provider)
    {
        var s = AiSettings.Current;
        if (!string.IsNullOrEmpty(TestBaseUrl)) return Lang.F("{0} (Testmodus, lokal)", TestBaseUrl);
        return provider == "openai"
            ? (string.IsNullOrWhiteSpace(s.OpenAiBaseUrl) ? "https://api.openai.com" : s.OpenAiBaseUrl)
            : (string.IsNullOrWhiteSpace(s.AnthropicBaseUrl) ? "https://api.anthropic.com" : s.AnthropicBaseUrl);
    }

    // --- Banner ---------------------------------------------------------

    private void UpdateBanner()
    {
        var prov = AiSettings.Current.Provider;
        // A key counts as present only when the vault is unlocked and holds an entry for the
        // current provider.
        var hasKey = !string.IsNullOrEmpty(TestBaseUrl) || (CredentialVault.IsUnlocked && CredentialVault.Get(KeyFor(prov)) is not null);
        // Conditions are checked in priority order: test mode, no vault, locked vault, then
        // missing key. Only when none applies is the text empty, which hides the banner.
        var text = !string.IsNullOrEmpty(TestBaseUrl) ? Lang.T("Testmodus: Anfragen gehen an einen lokalen Testdienst, nicht an einen KI-Anbieter.")
            : !CredentialVault.Exists ? Lang.T("Noch kein API-Schlüssel: unter „Einstellungen …“ den eigenen Schlüssel von Anthropic bzw. OpenAI im Tresor speichern.")
            : !CredentialVault.IsUnlocked ? Lang.T("Der Tresor ist gesperrt – der API-Schlüssel wird beim ersten Senden aus dem Tresor geholt (Entsperren nötig).")
            : !hasKey ? Lang.F("Kein API-Schlüssel für {0} im Tresor – unter „Einstellungen …“ speichern.", prov == "openai" ? "OpenAI" : "Anthropic")
            : "";
        _banner.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _banner.Background = new SolidColorBrush(Color.FromArgb(40, 239, 108, 0));
        _banner.Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // Refreshing the cost label here keeps it in step with _conv whenever the banner updates.
        UpdateCost();
    }

    /// <summary>
    /// Empty when there is no conversation or its token total is zero. Otherwise it shows, for
    /// example, 1200 input plus 300 output tokens as the N0-formatted 1500 and the cost with three
    /// decimals.
    /// </summary>
    private void UpdateCost() =>
        _cost.Text = _conv is null || _conv.InputTokens + _conv.OutputTokens == 0 ? ""
            : $"{_conv.InputTokens + _conv.OutputTokens:N0} Tokens · ≈ {_conv.CostUsd:N3} USD";

    // --- Umgebung und Begleittext --------------------------------------

    /// <summary>Kurzbeschreibung der geladenen Umgebung für den Begleittext.</summary>
    private static string Environment_()
    {
        // Builds a few lines: profile and optional domain, system counts per kind, active problem
        // counts when a summary exists, and today's date. Because the date is included, the text
        // changes from one day to the next, and AskAsync then treats the environment as changed.
        var b = new StringBuilder();
        var p = AppState.Summary;
        // The domain part is appended only when the summary's "domain" value is non-empty. Without
        // an active profile the name "Standard" is used.
        b.AppendLine(Lang.F("Profil: {0}{1}", Profiles.Active?.Name ?? "Standard", J.S(p, "domain", "").Length > 0 ? Lang.F(" · Domäne {0}", J.S(p, "domain", "")) : ""));
        var rows = AppState.ServerRows;
        // Rows without a kind count as Windows, so three such rows and one Linux row give "Windows
        // 3, Linux 1".
        var byKind = rows.GroupBy(r => J.S(r, "kind", "Windows")).Select(x => $"{x.Key} {x.Count()}");
        b.AppendLine(Lang.F("Systeme: {0} ({1})", rows.Count, string.Join(", ", byKind)));
        if (p is not null)
            b.AppendLine(Lang.F("Probleme aktiv: {0} (kritisch {1}, hoch {2}, mittel {3})", J.I(p, "findings"), J.I(p, "crit"), J.I(p, "high"), J.I(p, "med")));
        b.AppendLine(Lang.F("Heute: {0:dd.MM.yyyy}", DateTime.Now));
        // Vor dem Senden maskieren
        return AiMask.Text(b.ToString()).TrimEnd();
    }

    /// <summary>
    /// Removes the header that AskAsync puts in front of follow-up questions. If the text starts
    /// with HintStart, everything up to and including the first "]\n\n" is dropped. Text without
    /// the header, or with the header but no terminator, is returned as is, and null becomes empty.
    /// </summary>
    private static string WithoutHint(string? t)
    {
        if (t is null || !t.StartsWith(HintStart)) return t ?? "";
        var e = t.IndexOf("]\n\n", StringComparison.Ordinal);
        return e < 0 ? t : t[(e + 3)..];
    }

    /// <summary>Legt beim ersten Senden Begleittext, Werkzeugfreigabe und Umgebung des Gesprächs fest.</summary>
    private void FreezeConversation(string env)
    {
        // Runs once per conversation. A non-null SystemPrompt marks the conversation as frozen, so
        // later sends keep the prompt and tool setting chosen at the first send.
        if (_conv is null || _conv.SystemPrompt is not null) return;

        // Messages can exist here only when a conversation has messages but no prompt yet. Their
        // thinking parts are removed before anything is sent again.
        if (_conv.Messages.Count > 0)
        {
            // Denkspuren älterer Nachrichten nicht zurückschicken.
            foreach (var m in _conv.Messages)
                m.Parts.RemoveAll(p => p.Kind is "thinking" or "redacted_thinking");
        }

        // The tool flag is fixed together with the prompt because the prompt text is built from it
        // and AskAsync later reads conv.AgentTools to decide whether to pass an execution
        // callback.
        _conv.AgentTools = AgentExecution.Enabled;
        _conv.SystemPrompt = AiAgent.SystemPrompt(env, _conv.AgentTools);
        // Recording the environment now means the first send carries no hint header.
        _conv.LastEnvironment = env;
    }

    // --- Nachfrage vor jeder eigentlichen Anfrage -----------------------

    private async Task<AiConsent> ConsentAsync(AiConsentRequest r)
    {
        // With confirmation switched off, AiConsent.SendRest is returned without showing any
        // window.
        if (!AiSettings.Current.ConfirmEachRequest) return AiConsent.SendRest;
        var w = new ConsentWindow(r) { Owner = Window.GetWindow(this) };

        // Im Selbsttest wird das Fenster als Bild festgehalten; im Normalbetrieb geschieht nichts.
        var shots = Environment.GetEnvironmentVariable("VALSANEX_DIALOGSHOTS") ?? ValsaNex.App.SmokeDir;
        // Screenshots are taken only in a test run with a target folder from the environment or
        // the smoke directory. Snapshot errors are swallowed, so they cannot break the dialog.
        if (ConsentWindow.TestAnswer is not null && shots is not null)
        {
            w.Loaded += async (_, _) =>
            {
                try { await ValsaNex.Features.Scan.ScanSelfTest.Snap(w, Path.Combine(shots, $"ki_bestaetigung_runde{r.Round}_{DateTime.Now:HHmmssfff}.png")); }
                catch { }
            };
        }

        // Answer is read only after ShowDialog returns, so the agent receives whatever the window
        // set before it closed.
        w.ShowDialog();
        await Task.Yield();              // erst zurück in die Schleife, wenn das Fenster zu ist
        return w.Answer;
    }

    // --- Senden: erkundet, begründet und trägt die Antwort im Gespräch nach.

    private async Task AskAsync(string question)
    {
        // Null and whitespace-only questions are dropped, as is any call made while a request
        // runs. Both checks happen before any dialog appears.
        question = (question ?? "").Trim();
        if (question.Length == 0 || _busy) return;

        // Without loaded scan rows the user must confirm first. Test mode skips this prompt so
        // self-tests run unattended.
        if (AppState.ServerRows.Count == 0 && string.IsNullOrEmpty(TestBaseUrl) &&
            MessageBox.Show(Window.GetWindow(this), Lang.T("Es ist kein Scan geladen – der Assistent hat dann keine Daten. Trotzdem fragen?"), Lang.T("KI-Assistent"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        // Ohne API-Schlüssel stattdessen zu den Einstellungen
        var prov = AiSettings.Current.Provider;
        // This may show the vault unlock dialog. When no key results, the settings window opens
        // and nothing is sent.
        var keyValue = ApiKey(prov, ask: true);
        if (string.IsNullOrEmpty(keyValue))
        {
            UpdateBanner();
            OpenSettings();
            return;
        }

        IAiProvider provider;
        // A provider construction error ends the send with a status message. At this point no
        // conversation has been created and the busy state is untouched.
        try { provider = CreateProvider(prov, keyValue); }
        catch (Exception ex) { _status.Text = Lang.F("Anbieter: {0}", ex.Message); return; }
        // Drops the local reference to the key once the provider has been built with it.
        keyValue = null;

        // The title is the question cut to 60 characters plus an ellipsis, so an 80-character
        // question keeps only its first 60.
        _conv ??= new AiConversation { Title = question.Length > 60 ? question[..60] + "…" : question, Provider = provider.Name, Model = provider.Model };

        var env = Environment_();
        FreezeConversation(env);
        // The hint header with the current environment is prepended only to follow-up questions
        // whose conversation recorded a different environment, for example after a new scan or on
        // a new day. The bubble still shows the plain question.
        var send = _conv.LastEnvironment != env && _conv.Messages.Count > 0
            ? Lang.F("{0}aktueller Stand der Umgebung\n{1}]\n\n{2}", HintStart, env, question)
            : question;

        // The profile directory is captured before the agent runs. The execution callback throws
        // if it has changed since, so no job runs after a profile switch during the request.
        var executionProfile = ProfileGate.ProfileDir;
        // conv is a local copy so the callbacks and the finally block keep working on this
        // conversation even if _conv is cleared, for example by deleting it from the list while
        // waiting.
        var conv = _conv;
        var agent = new AiAgent(provider,
            (cmd, args) => AppState.Engine.Call(cmd, args),
            ConsentAsync,
            AiSettings.Current.MaxRounds,
            conv.AgentTools ? (name, args, token) =>
            {
                if (ProfileGate.ProfileDir != executionProfile) throw new InvalidOperationException(Lang.T("Profilwechsel: neue Anfrage erforderlich."));
                // Saves the conversation as it stands before each execution is started under its
                // Id.
                conv.Save();
                return AgentExecution.RunAsync(name, args, conv.Id, token);
            } : null,
            conv.AgentTools);
        // Progress and Activity are handled through the dispatcher, so their handlers update the
        // UI on this page's thread.
        agent.Progress += t => Dispatcher.BeginInvoke(new Func<string>(() => _status.Text = t));

        // Live-Ablauf der Anfrage
        var steps = new List<AiActivity>();
        var live = new StackPanel();
        var liveWatch = System.Diagnostics.Stopwatch.StartNew();
        var liveHead = new TextBlock { Text = "Ablauf", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        var liveHost = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(22, 128, 128, 128)),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 8),
            Margin = new Thickness(0, 4, 0, 10),
        };
        // Updates the header once a second with the elapsed whole seconds, such as "läuft seit 12
        // s". The timer is stopped in finally.
        var liveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        liveTimer.Tick += (_, _) => liveHead.Text = Lang.F("Ablauf · läuft seit {0:0} s", liveWatch.Elapsed.TotalSeconds);
        // Each activity is kept in steps so it can be saved with the conversation, and it is also
        // shown live right away.
        agent.Activity += (kind, text) => Dispatcher.BeginInvoke(new Action(() =>
        {
            var a = new AiActivity { Kind = kind, Text = text };
            steps.Add(a);
            live.Children.Add(ActivityLine(a));
            _chatScroll.ScrollToEnd();
        }));

        // The typed text is kept so it can go back into the box when nothing was sent.
        var typed = _input.Text;
        _input.Text = "";
        _busy = true;
        _ask.Visibility = Visibility.Collapsed; _stop.Visibility = Visibility.Visible;
        _input.IsEnabled = false;
        _cts = new CancellationTokenSource();

        // history is the conversation's own message list. before marks where this request's
        // messages start, which the log line and the environment check use.
        var history = _conv.Messages;
        var before = history.Count;
        // Shown right away, before any answer arrives. The closing RenderConversation replaces it
        // with the stored version.
        AddUserBubble(question);
        var liveCol = new StackPanel();
        liveCol.Children.Add(liveHead);
        liveCol.Children.Add(live);
        liveHost.Child = liveCol;
        _chat.Children.Add(liveHost);
        liveTimer.Start();

        try
        {
            // SystemPrompt is non-null here because FreezeConversation either set it above or
            // found it already set.
            var turn = await agent.AskAsync(conv.SystemPrompt!, history, send, Endpoint(prov), _cts.Token);
            _conv.Model = provider.Model;
            _conv.Provider = provider.Name;
            _status.Text = Lang.F("Fertig · {0:N0} Tokens · ≈ {1:N3} USD{2}",
                agent.InputTokens + agent.OutputTokens, agent.CostUsd,
                turn?.StopReason == "refusal" ? Lang.T(" · vom Anbieter abgelehnt") : "");
            Log.Write($"KI-Assistent: Antwort ({provider.Name} {provider.Model}, {agent.InputTokens}/{agent.OutputTokens} Tokens, {history.Count - before} Nachrichten)");
        }
        catch (OperationCanceledException)
        {
            _status.Text = Lang.T("Abgebrochen. Bereits freigegebene Health-Agent-Aufträge laufen gegebenenfalls weiter – Status im Gespräch nachfragen.");
            Log.Write("KI-Assistent: abgebrochen bzw. nicht bestätigt.");
        }
        catch (Exception ex)
        {
            // The error text goes through AiMask both for display and for the log.
            _status.Text = Lang.F("Fehler: {0}", AiMask.Text(ex.Message));
            Log.Write("KI-Assistent Fehler: " + AiMask.Text(ex.Message));
        }
        finally
        {
            // Runs on every outcome. Token and cost totals are added even after errors or
            // cancellation, and the UI is unlocked.
            liveTimer.Stop();
            conv.InputTokens += agent.InputTokens;
            conv.OutputTokens += agent.OutputTokens;
            conv.CostUsd += agent.CostUsd;
            // The environment counts as sent only when messages were added. Otherwise the hint
            // header will be sent again with the next follow-up.
            if (history.Count > before)
            {
                conv.LastEnvironment = env;
            }
            else if (_input.Text.Length == 0)
            {
                _input.Text = typed;   // Abbruch vor der ersten Anfrage: Frage bleibt im Feld
            }
            // Ablauf an die Frage hängen, damit er mit dem Gespräch wieder erscheint
            var ask = history.FindLastIndex(m => m.Role == "user" && m.Parts.Any(p => p.Kind == "text" && p.Text == send));
            if (ask >= 0 && steps.Count > 0)
            {
                // The closing "end" line sums up the request, such as "Gesamt 8.4 s · 3200 Tokens
                // · ≈ 0.041 USD" in culture-dependent formatting.
                steps.Add(new AiActivity { Kind = "end", Text = Lang.F("Gesamt {0:0.0} s · {1:N0} Tokens · ≈ {2:N3} USD", liveWatch.Elapsed.TotalSeconds, agent.InputTokens + agent.OutputTokens, agent.CostUsd) });
                foreach (var a in steps) a.Message = ask;
                conv.Activities.AddRange(steps);
            }
            conv.Save();
            _busy = false;
            _ask.Visibility = Visibility.Visible; _stop.Visibility = Visibility.Collapsed;
            _input.IsEnabled = true;
            // Setting _cts back to null makes the stop button's null-conditional Cancel do nothing
            // afterwards.
            _cts.Dispose(); _cts = null;
            // Redrawing from the stored messages replaces the live panel and the temporary bubble.
            // RefreshList then reselects this conversation by Id.
            RenderConversation();
            RefreshList();
            UpdateCost();
        }
    }

    /// <summary>
    /// Right-aligned bubble with a wide left margin, used both for the live send and when history
    /// is drawn.
    /// </summary>
    private void AddUserBubble(string text)
    {
        var b = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(38, 46, 133, 64)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(80, 8, 0, 6), HorizontalAlignment = HorizontalAlignment.Right,
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        };
        _chat.Children.Add(b);
        _chatScroll.ScrollToEnd();
    }

    /// <summary>Gesprächsverlauf aus Nachrichten und Ablaufeinträgen zeichnen.</summary>
    private void RenderConversation()
    {
        // Rebuilds the whole chat on each call. Tool traffic is buffered in notes and flushed as
        // one block before the next visible question, answer or job card.
        _chat.Children.Clear();
        if (_conv is null || _conv.Messages.Count == 0)
        {
            RenderEmpty();
            UpdateCost();
            return;
        }

        var notes = new List<(string What, string? Content)>();
        // Built across all messages up front because a job's result sits in a later user message
        // than its tool_use part. If an id appears twice, the later result is used.
        var results = _conv.Messages.SelectMany(m => m.Parts).Where(p => p.Kind == "tool_result" && p.ToolId is not null)
            .GroupBy(p => p.ToolId!)
            .ToDictionary(g => g.Key, g => g.Last().Text ?? "");       // letztes Ergebnis je Werkzeugaufruf
        for (var mi = 0; mi < _conv.Messages.Count; mi++)
        {
            var m = _conv.Messages[mi];
            // User messages carry both real questions and tool results. Only messages with text
            // and no tool result are drawn as questions.
            if (m.Role == "user")
            {
                // Job results are left out of the data block because AgentJobCard shows them.
                foreach (var p in m.Parts.Where(p => p.Kind == "tool_result" && p.ToolName != "propose_agent_job"))
                    notes.Add((p.ToolName ?? "", p.Text ?? ""));
                var asked = string.Join("\n", m.Parts.Where(p => p.Kind == "text").Select(p => p.Text));
                if (asked.Length > 0)
                {
                    var text = WithoutHint(asked);
                    // A message that holds any tool result is not drawn as a bubble, even when it
                    // also has text.
                    if (!m.Parts.Any(p => p.Kind == "tool_result"))
                    {
                        FlushTools(notes);
                        AddUserBubble(text);
                        // Mit dem Gespräch gespeicherter Ablauf zu dieser Frage
                        var act = _conv.Activities.Where(a => a.Message == mi).ToList();
                        if (act.Count > 0)
                        {
                            var col = new StackPanel();
                            foreach (var a in act) col.Children.Add(ActivityLine(a));
                            // The text of the "end" line is added to the header, and that line is
                            // not counted as a step.
                            var fertig = act.LastOrDefault(a => a.Kind == "end");
                            _chat.Children.Add(new Expander
                            {
                                Header = new TextBlock { Text = Lang.F("Ablauf · {0} Schritte{1}", act.Count(a => a.Kind != "end"), fertig is null ? "" : " · " + fertig.Text), Opacity = .8 },
                                Content = col,
                                Margin = new Thickness(0, 2, 0, 4),
                                FontSize = 12,
                            });
                        }
                    }
                }
            }
            else
            {
                // Assistant text parts are joined with blank lines and drawn as Markdown.
                // Whitespace-only text is skipped.
                var say = string.Join("\n\n", m.Parts.Where(p => p.Kind == "text").Select(p => p.Text));
                if (say.Trim().Length > 0)
                {
                    FlushTools(notes);
                    _chat.Children.Add(new Border
                    {
                        Child = MarkdownView.Render(say),
                        Margin = new Thickness(0, 4, 0, 10),
                    });
                }
                foreach (var p in m.Parts.Where(p => p.Kind == "tool_use"))
                {
                    // Job proposals get their own card with the matched result. When no result
                    // exists, null is passed and the card shows the job as cancelled.
                    if (p.ToolName == "propose_agent_job")
                    {
                        FlushTools(notes);
                        _chat.Children.Add(AgentJobCard(p.Input, p.ToolId is not null && results.TryGetValue(p.ToolId, out var r) ? r : null));
                    }
                    else
                        notes.Add(("→ " + (AiTools.Get(p.ToolName!)?.Title ?? AgentExecution.Tools.FirstOrDefault(t => t.Name == p.ToolName)?.Title ?? p.ToolName) + " " + AiAgent.Brief(p.Input), null));
                }
            }
        }
        // Flushes tool calls left after the last message, for example when a request stopped in
        // the middle of the loop.
        FlushTools(notes);
        UpdateCost();
        // Scrolling waits for Loaded priority so it runs after the new children have been laid
        // out.
        Dispatcher.BeginInvoke(new Action(() => _chatScroll.ScrollToEnd()), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // --- Ablaufzeilen, Auftragskarten, gelesene Daten -------------------

    /// <summary>Eine Ablaufzeile mit Uhrzeit, Strecke und Text – gleich, ob live oder aus dem Verlauf.</summary>
    internal static FrameworkElement ActivityLine(AiActivity a)
    {
        // The kind selects the symbol and colour. Unknown kinds, including "end", get a grey
        // bullet.
        var (mark, col) = a.Kind switch
        {
            "send" => ("→", Color.FromRgb(0x5A, 0x8F, 0xD8)),
            "recv" => ("←", Color.FromRgb(0x5A, 0x8F, 0xD8)),
            "think" => ("💭", Color.FromRgb(0x8A, 0x8F, 0x98)),
            "text" => ("💬", Color.FromRgb(0x8A, 0x8F, 0x98)),
            "tool" => ("🔎", Color.FromRgb(0x34, 0x56, 0x6B)),
            "tooldone" => ("✓", Color.FromRgb(0x34, 0x56, 0x6B)),
            "agent" => ("⚑", Color.FromRgb(0xEF, 0x8C, 0x00)),
            "agentdone" => ("⚑", Color.FromRgb(0xEF, 0x8C, 0x00)),
            "warn" => ("⚠", Color.FromRgb(0xC0, 0x30, 0x30)),
            "done" => ("✓", Color.FromRgb(0x34, 0x56, 0x6B)),
            _ => ("•", Color.FromRgb(0x8A, 0x8F, 0x98)),
        };
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 1, 0, 1) };
        tb.Inlines.Add(new Run(a.At.ToString("HH:mm:ss") + "  ") { Foreground = Brushes.Gray, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11 });
        tb.Inlines.Add(new Run(mark + "  ") { Foreground = new SolidColorBrush(col), FontWeight = FontWeights.SemiBold });
        // The done kinds are indented with spaces so they line up under their start lines.
        var prefix = a.Kind switch { "think" => Lang.T("Überlegung: "), "text" => "Claude: ", "tooldone" or "agentdone" => "   ", _ => "" };
        var run = new Run(prefix + a.Text);
        if (a.Kind is "think" or "text") { run.FontStyle = FontStyles.Italic; run.Foreground = Brushes.Gray; }
        if (a.Kind is "agent" or "agentdone" or "warn") run.FontWeight = FontWeights.SemiBold;
        if (a.Kind == "end") run.Foreground = Brushes.Gray;
        tb.Inlines.Add(run);
        return tb;
    }

    /// <summary>Einen vom Assistenten vorgeschlagenen Health-Agent-Auftrag mit Skript und Ergebnis zeigen.</summary>
    private static FrameworkElement AgentJobCard(JsonObject? input, string? resultText)
    {
        // Missing input fields become empty strings, and the interpreter defaults to powershell.
        var id = input?["agentId"]?.ToString() ?? "";
        var interpreter = input?["interpreter"]?.ToString() ?? "powershell";
        var script = input?["script"]?.ToString() ?? "";
        var name = AgentExecution.NameOf(id);
        // A multi-line result that starts with "[" loses its first line, so "[job 7]\nexit 0"
        // shows "exit 0". Any other result is shown whole.
        var status = resultText is null ? null
            : resultText.Contains('\n') && resultText.StartsWith("[") ? resultText[(resultText.IndexOf('\n') + 1)..] : resultText;

        var stack = new StackPanel();
        var head = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        head.Inlines.Add(new Run(Lang.F("⚑ Auftrag an den Health Agent „{0}“", name)) { FontWeight = FontWeights.SemiBold });
        // The credential note appears only when credentialReference is present and non-empty.
        head.Inlines.Add(new Run("  (" + (interpreter == "bash" ? "bash" : "PowerShell") + (input?["credentialReference"] is { } ku && ku.ToString().Length > 0 ? Lang.F(", mit Zugang „{0}“", ku) : "") + ")") { Foreground = Brushes.Gray });
        head.Inlines.Add(new LineBreak());
        head.Inlines.Add(new Run(status is null ? Lang.T("Status: kein Ergebnis (abgebrochen)") : "Status: " + AiAgent.Summarize("propose_agent_job", status)));
        stack.Children.Add(head);

        // Skript prüfen und mit Zusammenfassung zeigen
        var lines = ScriptView.Analyze(ALNOLIA.HealthAgent.TextSafety.Reveal(script, out _), interpreter, name);
        // The script lines are analysed once and reused for both the summary and the expandable
        // script view.
        stack.Children.Add(ScriptView.Summary(lines, name));
        stack.Children.Add(new Expander
        {
            Header = new TextBlock { Text = Lang.F("Skript ({0} Zeilen, wirksame Befehle hervorgehoben)", lines.Count) },
            Content = ScriptView.Script(lines, 360),
            Margin = new Thickness(0, 2, 0, 2),
        });
        // The result expander exists only when a result was found, and its text is capped at 30000
        // characters plus an ellipsis.
        if (status is not null)
        {
            stack.Children.Add(new Expander
            {
                Header = new TextBlock { Text = Lang.T("Ergebnis (wie an Claude gesendet)") },
                Content = new TextBox { Text = status.Length > 30000 ? status[..30000] + "…" : status, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11.5 },
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 0xEF, 0x8C, 0x00)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.FromArgb(18, 0xEF, 0x8C, 0x00)),
            Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 4, 0, 10), Child = stack,
        };
    }

    /// <summary>Gesammelte Werkzeugaufrufe und gelesene Daten als aufklappbaren Block anzeigen.</summary>
    private void FlushTools(List<(string What, string? Content)> notes)
    {
        // Entries with null content are tool calls, and entries with content are returned data.
        // The header counts only the calls.
        if (notes.Count == 0) return;
        var col = new StackPanel();
        foreach (var (what, content) in notes)
        {
            if (content is null)
            {
                col.Children.Add(new TextBlock { Text = what, Opacity = .75, FontSize = 12, TextWrapping = TextWrapping.Wrap });
                continue;
            }
            col.Children.Add(new Expander
            {
                Header = new TextBlock { Text = Lang.F("Daten aus {0} ({1:N0} Zeichen, wie gesendet)", what, content.Length) },
                Content = new TextBox { Text = content.Length > 30000 ? content[..30000] + "…" : content, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11.5 },
                FontSize = 12,
                Margin = new Thickness(12, 0, 0, 2),
            });
        }
        _chat.Children.Add(new Expander
        {
            Header = Lang.F("Gelesene Daten ({0} Abfrage(n))", notes.Count(n => n.Content is null)),
            Content = col,
            Opacity = .9,
            Margin = new Thickness(0, 2, 0, 4),
        });
        // Clearing the list the caller passed in lets RenderConversation start collecting the next
        // block.
        notes.Clear();
    }

    /// <summary>
    /// The sample buttons only fill the input and move the caret to the end, so the user still
    /// sends the question.
    /// </summary>
    private void RenderEmpty()
    {
        _chat.Children.Add(new TextBlock { Text = Lang.T("Beispiele"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 6) });
        var row = new WrapPanel();
        string[] samples = {
            "Was sind die dringendsten Probleme der Umgebung und in welcher Reihenfolge sollte ich sie angehen?",
            "Welche Systeme haben kein Support mehr bzw. laufen bald aus – was ist jeweils zu tun?",
            "Zeichne die Abhängigkeiten unserer Domänencontroller als Diagramm und nenne Schwachstellen.",
            "Gibt es IP-Konflikte oder veraltete DNS-Einträge? Erstelle ein PowerShell-Skript zur Kontrolle.",
            "Fasse die Sicherheitslage (AD, Firewalls, Backup) für die Geschäftsleitung zusammen.",
        };
        foreach (var s in samples)
        {
            var b = new Button
            {
                Content = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 },
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 8),
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            b.Click += (_, _) => { _input.Text = s; _input.Focus(); _input.CaretIndex = s.Length; };
            row.Children.Add(b);
        }
        _chat.Children.Add(row);
    }

    // --- Export ---------------------------------------------------------

    private void Export()
    {
        // Only questions and answers are exported. Tool traffic, thinking parts and hint headers
        // are left out.
        if (_conv is null || _conv.Messages.Count == 0) { _status.Text = Lang.T("Kein Gespräch zum Exportieren."); return; }
        var dlg = new SaveFileDialog
        {
            FileName = "KI-Gespraech_" + DateTime.Now.ToString("yyyyMMdd_HHmm"),
            Filter = "Markdown|*.md|HTML|*.html",
            Title = Lang.F("Gespräch exportieren{0}", ProfileGate.ExportHint),
        };
        if (dlg.ShowDialog() != true) return;
        var md = new StringBuilder();
        md.AppendLine($"# {_conv.Title}").AppendLine().AppendLine($"_{_conv.Provider} · {_conv.Model} · {_conv.Created:dd.MM.yyyy HH:mm}_").AppendLine();
        foreach (var m in _conv.Messages)
        {
            // User messages with tool results are skipped, as in RenderConversation.
            if (m.Role == "user") { if (!m.Parts.Any(p => p.Kind == "tool_result")) md.AppendLine("## Frage").AppendLine().AppendLine(WithoutHint(string.Join("\n", m.Parts.Where(p => p.Kind == "text").Select(p => p.Text)))).AppendLine(); }
            else if (m.Role == "assistant")
            {
                var t = string.Join("\n\n", m.Parts.Where(p => p.Kind == "text").Select(p => p.Text));
                if (t.Trim().Length > 0) md.AppendLine("## Antwort").AppendLine().AppendLine(t).AppendLine();
            }
        }
        var content = md.ToString();
        // FilterIndex is 1-based, so 2 is the HTML entry. The Markdown text is escaped and wrapped
        // in a pre block, not converted to HTML.
        if (dlg.FilterIndex == 2)
            content = "<!doctype html><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(_conv.Title) +
                      "</title><style>body{font-family:Segoe UI,sans-serif;max-width:900px;margin:2em auto;line-height:1.45}pre{background:#f4f4f4;padding:8px;white-space:pre-wrap}</style><pre>" +
                      WebUtility.HtmlEncode(content) + "</pre>";
        // Written as UTF-8 without a byte order mark. Write errors go to the status line.
        try { File.WriteAllText(dlg.FileName, content, new UTF8Encoding(false)); _status.Text = Lang.F("Exportiert: {0}", dlg.FileName); }
        catch (Exception ex) { _status.Text = "Export: " + ex.Message; }
    }

    private void OpenSettings()
    {
        // After the modal window closes, the provider box and banner are synced to the saved
        // settings. Setting SelectedIndex fires SelectionChanged, which saves only when the
        // provider differs.
        new AssistantSettingsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        _provider.SelectedIndex = AiSettings.Current.Provider == "openai" ? 1 : 0;
        UpdateBanner();
    }
}
