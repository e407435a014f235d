/*
 * Shows an options dialog before a server scan and exposes the choices through the Parallel,
 * OnlyActive and Updates properties, read by the caller after the window closes. Depending on
 * showActive, the window shows either a checkbox limiting the scan to active servers or a
 * shortened list of target names. The parallelism combo is preselected from a saved value.
 * UpdateInfo rewrites the server count text at creation and on each checkbox click.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;

namespace ValsaNex.Features.Scan;

/// <summary>
/// Options for an on-demand server scan: target selection, parallelism and the
/// option to include Windows-Update searches. The scan itself is read-only. All
/// texts go through Lang so they are translated at dialog-creation time.
/// </summary>
public sealed class ScanOptionsWindow : Window
{
    private readonly ComboBox _par;
    private readonly CheckBox _active;
    private readonly CheckBox _updates;
    private readonly TextBlock _info;
    /// <summary>
    /// Both counts are kept only so UpdateInfo can show how many servers the current choice covers.
    /// </summary>
    private readonly int _all;
    private readonly int _activeCount;

    /// <summary>
    /// Falls back to 8 if no integer is selected in the combo.
    /// </summary>
    public int Parallel => _par.SelectedItem is int v ? v : 8;
    public bool OnlyActive => _active.IsChecked == true;
    public bool Updates => _updates.IsChecked == true;

    public ScanOptionsWindow(string title, System.Collections.Generic.IReadOnlyList<string>? names,
        int allCount, int activeCount, int activeDays, bool showActive)
    {
        ScanUi.Theme(this);
        Title = title; Width = 520; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        _all = allCount; _activeCount = activeCount;

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(title));
        root.Children.Add(ScanUi.Muted(
            Lang.T("Der Scan liest nur (WinRM) und verändert nichts. Je nach Anzahl dauert er einige Minuten; " +
                   "die Systemliste zeigt den Fortschritt live.")));

        _active = new CheckBox { Margin = new Thickness(0, 0, 0, 8) };
        _updates = new CheckBox
        {
            Content = Lang.T("Windows-Update-Suche auf den Servern (online, deutlich langsamer)"),
            Margin = new Thickness(0, 0, 0, 14),
        };
        _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        if (showActive)
        {
            _active.Content = Lang.F("Nur aktive Server (AD-Anmeldung jünger als {0} Tage)", activeDays);
            // Pre-checked only when the active servers form a proper, non-empty subset; for
            // example, 25 of 40 checks it, while 0 or 40 of 40 leaves it unchecked.
            _active.IsChecked = activeCount > 0 && activeCount < allCount;
            _active.Click += (_, _) => UpdateInfo();
            root.Children.Add(_active);
        }
        else if (names is not null)
        {
            // Shows at most 12 names; for example, 15 names show the first 12 followed by " …
            // (+3)".
            var shown = string.Join(", ", names.Take(12)) + (names.Count > 12 ? $" … (+{names.Count - 12})" : "");
            root.Children.Add(new TextBlock { Text = shown, TextWrapping = TextWrapping.Wrap, Opacity = 0.85,
                                              Margin = new Thickness(0, 0, 0, 12) });
        }

        _par = new ComboBox { Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var v in new[] { 1, 2, 4, 6, 8, 12, 16, 24, 32 }) _par.Items.Add(v);
        var saved = J.I(AppState.Hello, "parallel", 8);
        // A saved value outside the offered list, such as 10, is replaced by 8.
        _par.SelectedItem = _par.Items.Contains(saved) ? saved : 8;
        root.Children.Add(ScanUi.Field(Lang.T("Gleichzeitig gescannte Server"), _par, 12));

        root.Children.Add(_updates);
        root.Children.Add(_info);

        var run = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var go = ScanUi.Button(Lang.T("Scan starten"), true, 110);
        go.IsDefault = true;
        var cancel = ScanUi.Button(Lang.T("Abbrechen"), false, 110);
        cancel.IsCancel = true;
        run.Children.Add(go); run.Children.Add(cancel);
        root.Children.Add(run);
        Content = root;

        // Setting DialogResult closes a window shown with ShowDialog and reports true. The cancel
        // button relies on IsCancel instead.
        go.Click += (_, _) => { DialogResult = true; };
        UpdateInfo();
    }

    /// <summary>
    /// When the checkbox is not shown it stays unchecked, so the text always reports allCount in
    /// that case.
    /// </summary>
    private void UpdateInfo()
    {
        _info.Text = Lang.F("{0} Windows-Server werden gescannt.",
                            OnlyActive ? _activeCount : _all);
    }
}
