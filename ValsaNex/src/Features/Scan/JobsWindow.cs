using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Scan;

/// <summary>Laufende Scans: Fortschritt, Abbrechen und Ergebnisse der letzten 30 Minuten je Art.</summary>
public sealed class JobsWindow : Window
{
    /// <summary>
    /// The single open instance, cleared again when that window closes.
    /// </summary>
    static JobsWindow? _open;
    readonly StackPanel _list = new();
    string _sig = "";

    /// <summary>Zeigt das Fenster (nur eines zugleich).</summary>
    public static async void ShowAll(Window? owner)
    {
        // A second call only brings the existing window to the front.
        if (_open != null) { _open.Activate(); return; }
        // A failed refresh is only logged, and the window still opens with the jobs already known.
        try { await Jobs.RefreshAsync(); } catch (Exception ex) { Log.Write("Laufende Scans: " + ex.Message); }
        _open = new JobsWindow { Owner = owner };
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    JobsWindow()
    {
        ScanUi.Theme(this);
        Title = Lang.T("Laufende Scans"); Width = 600; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(Lang.T("Laufende Scans")));
        root.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var close = ScanUi.Button(Lang.T("Schliessen"), false, 110);
        close.IsCancel = true; close.HorizontalAlignment = HorizontalAlignment.Right; close.Margin = new Thickness(0, 12, 0, 0);
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = root;
        // Rebuilt only when the set of shown jobs changes; each panel follows its own job.
        void OnJobs(object? _) => Dispatcher.BeginInvoke(new Action(Build));
        // Build is queued on the window's dispatcher. The handler comes off the static event on
        // close, so a closed window is not kept alive by it.
        Jobs.Changed += OnJobs;
        Closed += (_, _) => Jobs.Changed -= OnJobs;
        Build();
    }

    /// <summary>Die Arten aus dem Scan-Center plus die Netzwerksuche, die aktiv sind oder vor höchstens 30 Minuten endeten.</summary>
    static List<string> Kinds() => ScanCenter.Keys.Where(k => k != "ad").Select(ScanCenter.JobKind).Append("discovery").Distinct()
        .Where(k => Jobs.Get(k) is { } j && (j.Active || j.Finished > DateTime.Now.AddMinutes(-30))).ToList();

    void Build()
    {
        var kinds = Kinds();
        var sig = string.Join(",", kinds);
        // The Count check forces the first build. With no jobs the signature is "", which equals
        // the initial _sig.
        if (sig == _sig && _list.Children.Count > 0) return;
        _sig = sig;
        _list.Children.Clear();
        if (kinds.Count == 0)
            _list.Children.Add(ScanUi.Muted(Lang.T("Keine Scans in den letzten 30 Minuten.")));
        foreach (var k in kinds)
        {
            var head = new DockPanel { Margin = new Thickness(0, 8, 0, 4) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var cancel = ScanUi.Button(Lang.T("Abbrechen"));
            buttons.Children.Add(cancel);
            if (Jobs.HasOpener(k))
            {
                var open = ScanUi.Button(Lang.T("Öffnen …"));
                var kind = k;
                open.Click += async (_, _) => { try { await Jobs.OpenAsync(kind); } catch (Exception ex) { Log.Write("Laufende Scans: " + ex.Message); } };
                buttons.Children.Add(open);
            }
            DockPanel.SetDock(buttons, Dock.Right);
            head.Children.Add(buttons);
            head.Children.Add(new TextBlock { Text = k == "discovery" ? Lang.T("Netzwerksuche") : ScanCenter.Title(k), FontWeight = FontWeights.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            var panel = new RunStatePanel { RunningNote = "" };
            // There is no close button here, only cancel for this row's job.
            panel.BindButtons(null, cancel);
            // Without adopting, the panel shows whatever job of this kind is current, regardless
            // of when it started.
            panel.Track(k, false);
            _list.Children.Add(head);
            _list.Children.Add(panel);
        }
    }
}
