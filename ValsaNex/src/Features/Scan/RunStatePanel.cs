using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Scan;

/// <summary>Laufanzeige eines Scans (Job einer Art): startet, läuft, fertig, fehlgeschlagen, abgebrochen – mit Abbrechen-Knopf.</summary>
public sealed class RunStatePanel : Border
{
    public enum State { Idle, Starting, Running, Done, Failed, Canceled }

    public string DoneNote { get; set; } = "";
    public string RunningNote { get; set; } = Lang.T("Du kannst dieses Fenster schliessen – der Scan läuft im Hintergrund weiter (Fortschritt in der Statusleiste).");
    /// <summary>Im aufgeklappten Bereich einer Seite: ohne eigenen Rahmen.</summary>
    public bool InPage { get; set; }
    public State Current { get; private set; }
    public bool Busy => Current is State.Starting or State.Running;
    public event Action<State>? StateChanged;

    readonly TextBlock _head = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
    readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
    readonly ProgressBar _bar = new() { Height = 4, IsIndeterminate = true, Margin = new Thickness(0, 6, 0, 0) };
    string? _kind;
    bool _adopt;
    DateTime _since;
    Button? _close, _cancel;
    object? _closeText;

    public RunStatePanel()
    {
        Visibility = Visibility.Collapsed;
        Child = new StackPanel { Children = { _head, _text, _bar, _note } };
        // InPage is set after construction by object initializers, so the frame is decided here on
        // load. Each Loaded subscribes and each Unloaded unsubscribes, so a reloaded panel holds
        // one handler.
        Loaded += (_, _) =>
        {
            if (!InPage) { Padding = new Thickness(12, 10, 12, 10); Margin = new Thickness(0, 0, 0, 12); CornerRadius = new CornerRadius(6); BorderThickness = new Thickness(1); BorderBrush = Theme.Line; Background = Theme.Card; }
            Jobs.Changed += OnJobs;
            Refresh();
        };
        Unloaded += (_, _) => Jobs.Changed -= OnJobs;
    }

    void OnJobs(object? _) => Dispatcher.BeginInvoke(new Action(Refresh));

    /// <summary>Schliessen und Abbrechen folgen dem Zustand; Abbrechen beendet den verfolgten Job.</summary>
    public void BindButtons(Button? close, Button cancel)
    {
        // The close button's original text is kept so it can be restored when the panel returns to
        // Idle.
        _close = close; _closeText = close?.Content; _cancel = cancel;
        cancel.Click += async (_, _) =>
        {
            if (_kind == null) return;
            // The button stays disabled while the request runs so it is not sent twice, and is
            // re-enabled whatever the outcome.
            cancel.IsEnabled = false;
            try { await Jobs.CancelAsync(_kind); }
            catch (Exception ex) { Log.Write("Abbrechen: " + ex.Message); }
            finally { cancel.IsEnabled = true; }
        };
        Show();
    }

    public void ShowStarting(string kind, string text)
    {
        // _since marks the start request. Refresh then ignores jobs started before it.
        _kind = kind; _adopt = true; _since = DateTime.Now;
        Set(State.Starting, Lang.T("Startet …"), text);
    }

    /// <summary>Verfolgt den Job einer Art. Mit <paramref name="adopt"/> nur den eben gestarteten, sonst den aktuellen.</summary>
    public void Track(string kind, bool adopt)
    {
        // A Track right after ShowStarting for the same kind keeps that earlier _since, so a job
        // that started in between still counts.
        if (_kind != kind || Current != State.Starting) _since = DateTime.Now;
        _kind = kind; _adopt = adopt;
        if (adopt && Current != State.Starting) Set(State.Starting, Lang.T("Startet …"), "");
        Refresh();
    }

    /// <summary>Läuft ohne Job (z. B. AD lesen).</summary>
    public void BeginLocal(string title, string text)
    {
        // With no kind, Refresh ignores job changes and the cancel button stays hidden.
        _kind = null;
        Set(State.Running, title, text);
    }

    public void Reset()
    {
        _kind = null;
        Set(State.Idle, "", "");
    }

    public string Describe() => $"{_head.Text} {_text.Text}".Trim();

    void Refresh()
    {
        if (_kind == null) return;
        var j = Jobs.Get(_kind);
        // An adopted run waits for its own job (engine times may carry whole seconds only); an older one is no result of it.
        if (j == null || (_adopt && j.Started < _since.AddTicks(-(_since.Ticks % TimeSpan.TicksPerSecond)))) return;
        if (j.Active) Set(State.Running, Lang.T("Läuft …"), j.Message);
        else if (j.Cancelled) Set(State.Canceled, Lang.T("Abgebrochen"), j.Message);
        else Set(j.Ok ? State.Done : State.Failed, j.Ok ? Lang.T("Fertig") : Lang.T("Fehlgeschlagen"), j.Message);
    }

    void Set(State s, string head, string text)
    {
        // StateChanged fires only on a real change, while the texts update on every call.
        bool changed = s != Current;
        Current = s;
        _head.Text = head;
        _head.Foreground = s switch { State.Done => Theme.Ok, State.Failed => Theme.Crit, State.Canceled => Theme.High, _ => Theme.Info };
        _text.Text = text;
        _text.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The running note shows while Starting or Running, and the done note only after success.
        _note.Text = Busy ? RunningNote : s == State.Done ? DoneNote : "";
        _note.Visibility = _note.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _bar.Visibility = Busy ? Visibility.Visible : Visibility.Collapsed;
        Visibility = s == State.Idle ? Visibility.Collapsed : Visibility.Visible;
        Show();
        if (changed) StateChanged?.Invoke(s);
    }

    void Show()
    {
        // While a run is tracked, closing only closes the window; the scan goes on in the background.
        if (_cancel != null) _cancel.Visibility = Busy && _kind != null ? Visibility.Visible : Visibility.Collapsed;
        // Any non-idle state relabels close as "Schliessen"; Idle restores the original text.
        if (_close != null) _close.Content = Current == State.Idle ? _closeText : Lang.T("Schliessen");
    }
}
