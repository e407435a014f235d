/*
 * Shows the shared in-memory log buffer in a read-only grid, with a word filter and an errors-only
 * toggle. The constructor builds the layout and binds the grid to the default collection view of
 * LogBuffer.Entries. The view's Filter predicate reads the filter box and checkbox whenever the
 * view is refreshed. On the first ShowAsync the buffer is seeded with engine messages, either from
 * the engine's "log" call or from today's engine log file, and then the count line is updated.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ValsaNex.Core;
using static ValsaNex.Core.Lang;
using Application = System.Windows.Application;
using DataGrid = System.Windows.Controls.DataGrid;
using UserControl = System.Windows.Controls.UserControl;

namespace ValsaNex.Features.Scan;

/// <summary>Sichtbares App-Protokoll (Log-Puffer), vorbefüllt mit dem Engine-Protokoll der aktuellen Datei.</summary>
[Page("log", "Protokoll", "\uE9D9", 510, Group = "Verwaltung")]
public sealed class LogPage : UserControl, IPage
{
    readonly DataGrid _grid = new();
    readonly TextBox _filter = new() { MinWidth = 260, Margin = new Thickness(0, 0, 8, 0) };
    readonly CheckBox _errors = new() { Content = T("nur Fehler"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    readonly TextBlock _count = new() { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// This is the collection's default view, which WPF shares for that collection, so the Filter
    /// set here applies wherever that default view is used.
    /// </summary>
    readonly System.ComponentModel.ICollectionView _view;
    /// <summary>
    /// Set at the start of the first ShowAsync, before any await, so later calls never seed again,
    /// even if that first load found nothing.
    /// </summary>
    bool _loadedHistory;
    /// <summary>
    /// Ensures the self-test runs at most once per page instance.
    /// </summary>
    bool _shotsDone;

    public LogPage()
    {
        LogBuffer.Init();
        var root = new DockPanel();

        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(Icons.Titled("\uE7C3", new TextBlock { Text = T("Protokoll"), Style = (Style)Application.Current.FindResource("PageTitle") }));
        head.Children.Add(new TextBlock
        {
            Text = T("Meldungen der Engine (Scans, AD, Auswertung) und der Oberfläche – neueste oben. Die Engine schreibt zusätzlich täglich eine Datei im Ordner Scans."),
            Style = (Style)Application.Current.FindResource("Muted"),
        });
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(Btn(T("Kopieren"), Copy));
        left.Children.Add(Btn(T("Protokolldatei (Engine) öffnen"), OpenEngineLog));
        left.Children.Add(Btn(T("App-Protokoll öffnen"), () => ScanUi.OpenFile(Log.FilePath)));
        var export = Btn(T("Log-Paket exportieren …"), () => LogBundle.ExportAsync(Window.GetWindow(this)));
        export.ToolTip = T("Protokolle (inkl. ausführlichem Detail-Protokoll), Diagnose, Einstellungen ohne Kennwörter und Scan-Übersicht als ZIP – z. B. für den Support");
        if (Application.Current.TryFindResource("AccentButtonStyle") is Style acc)
            export.Style = acc;
        left.Children.Add(export);
        DockPanel.SetDock(left, Dock.Right);
        bar.Children.Add(left);
        Grids.SetPlaceholder(_filter, T("Filtern …"));
        bar.Children.Add(_filter);
        bar.Children.Add(_errors);
        bar.Children.Add(_count);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        _grid.AutoGenerateColumns = false;
        _grid.IsReadOnly = true;
        _grid.CanUserAddRows = false;
        _grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        _grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        _grid.EnableRowVirtualization = true;
        _grid.SelectionMode = DataGridSelectionMode.Extended;
        _grid.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
        // Recycling reuses row containers while scrolling, which keeps large logs responsive.
        VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
        var cellTb = new Style(typeof(TextBlock));
        cellTb.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        cellTb.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
        // Binds the tooltip to the cell's own Text, so a message cut off by the ellipsis can still
        // be read in full.
        cellTb.Setters.Add(new Setter(ToolTipProperty, new Binding("Text") { RelativeSource = RelativeSource.Self }));
        // The binding resolves against the row's LogEntry through the inherited DataContext, so
        // every cell of an error row gets the Theme.Crit foreground.
        var errTrig = new DataTrigger { Binding = new Binding("IsError"), Value = true };
        errTrig.Setters.Add(new Setter(TextBlock.ForegroundProperty, Theme.Crit));
        cellTb.Triggers.Add(errTrig);
        Grids.ReadableWhenSelected(cellTb);
        _grid.Columns.Add(new DataGridTextColumn { Header = "Zeit", Binding = new Binding("Time"), Width = 140, ElementStyle = cellTb });
        _grid.Columns.Add(new DataGridTextColumn { Header = T("Quelle"), Binding = new Binding("Source"), Width = 110, ElementStyle = cellTb });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Meldung", Binding = new Binding("Text"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), ElementStyle = cellTb });
        root.Children.Add(_grid);
        Content = root;

        _view = CollectionViewSource.GetDefaultView(LogBuffer.Entries);
        _view.Filter = Filter;
        _grid.ItemsSource = _view;
        // Debounces typing. Each keystroke stops and restarts the timer, and the tick stops it
        // again, so keys at 0, 100 and 200 ms cause one refresh at about 450 ms.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) => { timer.Stop(); _view.Refresh(); UpdateCount(); };
        _filter.TextChanged += (_, _) => { timer.Stop(); timer.Start(); };
        // The checkbox refreshes immediately, without the debounce.
        _errors.Click += (_, _) => { _view.Refresh(); UpdateCount(); };
        // While the page is hidden the count is not updated; ShowAsync recomputes it when the page
        // is shown again.
        LogBuffer.Entries.CollectionChanged += (_, _) => { if (IsVisible) UpdateCount(); };
    }

    static Button Btn(string text, Action a)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>
    /// An entry passes only if it satisfies the errors-only box and every space-separated word of
    /// the filter. Each word must occur, case-insensitively, in Text or in Source. An empty or
    /// blank filter yields no words and keeps the entry.
    /// </summary>
    bool Filter(object o)
    {
        var e = (LogEntry)o;
        if (_errors.IsChecked == true && !e.IsError) return false;
        var parts = _filter.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
            if (e.Text.IndexOf(p, StringComparison.OrdinalIgnoreCase) < 0
                && e.Source.IndexOf(p, StringComparison.OrdinalIgnoreCase) < 0) return false;
        return true;
    }

    void UpdateCount()
        => _count.Text = Lang.F("{0} von {1} Meldungen", _view.Cast<object>().Count(), LogBuffer.Entries.Count);

    void Copy()
    {
        // With two or more rows selected, only the selection is copied. With zero or one selected,
        // all rows currently passing the filter are copied in view order.
        var items = _grid.SelectedItems.Count > 1 ? _grid.SelectedItems.OfType<LogEntry>() : _view.Cast<LogEntry>();
        var sb = new StringBuilder();
        // Each entry becomes one tab-separated line of time, source and text.
        foreach (var e in items) sb.Append(e.Time).Append('\t').Append(e.Source).Append('\t').AppendLine(e.Text);
        // Clipboard failures are ignored, so a failed copy leaves the clipboard unchanged without
        // any message.
        try { Clipboard.SetText(sb.ToString()); } catch { }
    }

    void OpenEngineLog()
    {
        // The file name uses today's local date, the same path the fallback in ShowAsync reads.
        var f = Path.Combine(ScanUi.ScanDir(), $"Protokoll_{DateTime.Now:yyyyMMdd}.log");
        if (File.Exists(f)) { ScanUi.OpenFile(f); return; }
        MessageBox.Show(Window.GetWindow(this), Lang.F("Für heute gibt es noch keine Protokolldatei:\n{0}", f),
            T("Protokoll"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void Invalidate() { }

    public async Task ShowAsync(object? arg)
    {
        if (!_loadedHistory)
        {
            _loadedHistory = true;
            // Engine-Protokoll zuerst (älteste Einträge), damit die neuesten oben stehen.
            if (LogBuffer.Entries.Count(e => e.Source == "Engine") == 0)
            {
                var r = await AppState.TryCall("log");
                var t = UiSection.From(r?["table"]);
                // Columns are located by header name. If the call returned null, or either header
                // is missing, the file fallback is used instead.
                int tc = t.IndexOf("Zeit"), mc = t.IndexOf("Meldung");
                if (r != null && tc >= 0 && mc >= 0)
                {
                    // Engine-Antwort ist neueste-zuerst; im Puffer wird älteste→neueste geführt.
                    foreach (var row in Enumerable.Reverse(t.Rows))
                        LogBuffer.Entries.Add(LogBuffer.Make(UiSection.CellText(row[tc]), "Engine", UiSection.CellText(row[mc])));
                }
                else
                {
                    // Fallback: aktuelle Engine-Protokolldatei direkt einlesen (letzte 400 Zeilen).
                    try
                    {
                        var f = Path.Combine(ScanUi.ScanDir(), $"Protokoll_{DateTime.Now:yyyyMMdd}.log");
                        if (File.Exists(f))
                        {
                            // Only the last 400 lines are read. The first 19 characters become the
                            // time and the text starts at index 21. A 20-character line therefore
                            // keeps its whole content as text, and a line of at most 19 characters
                            // gets an empty time.
                            foreach (var line in File.ReadLines(f).TakeLast(400).Reverse())
                                LogBuffer.Entries.Add(LogBuffer.Make(line.Length > 19 ? line[..19] : "", T("Engine (Datei)"), line.Length > 21 ? line[21..] : line));
                        }
                    }
                    catch (Exception e) { Log.Write("Protokolldatei lesen: " + e.Message); }
                }
            }
        }
        // Runs on every show to catch up on entries added while the page was hidden.
        UpdateCount();
        // Selbsttest (VALSANEX_DIALOGSHOTS): nur im Testlauf.
        var shots = Environment.GetEnvironmentVariable("VALSANEX_DIALOGSHOTS");
        // The self-test runs at most once per page instance, and only when VALSANEX_DIALOGSHOTS is set
        // and non-empty.
        if (!string.IsNullOrEmpty(shots) && !_shotsDone)
        {
            _shotsDone = true;
            // Awaited, so ShowAsync completes only after the self-test has finished.
            await ScanSelfTest.RunAsync(shots);
        }
    }
}
