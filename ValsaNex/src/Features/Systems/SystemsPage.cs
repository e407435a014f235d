/*
 * Shows the system inventory as a grouped, filterable grid with a details panel beside it.
 * ShowAsync turns AppState.ServerRows into ServerRowVm objects and wraps them in a
 * ListCollectionView whose filter is Match. It then builds the filter chips and applies grouping
 * and sorting. Later row changes arrive through AppState.RowChanged in OnRow, which updates or
 * adds rows and restarts a 600 ms timer; the timer rebuilds the chips only when kinds or roles
 * change, then refilters. Grouping mode, sort column and direction, and density live in the static
 * Settings and are saved on each change. Selecting a row calls ShowDetails, which uses a token so
 * only the newest "server" response fills the panel.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValsaNex.Core;
using ValsaNex.Features.Inventory;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.Systems;

// Systeme: eine Zeile pro System, Details werden per "server"-Aufruf nachgeladen.
[Page("systems", "Systeme", "\uE7F4", 100, Group = "Inventar")]
public sealed class SystemsPage : UserControl, IPage, ISmokePage
{
    /// <summary>
    /// Grid bound to _view once ShowAsync has run; BuildList sets up its columns, grouping style
    /// and context menu.
    /// </summary>
    private readonly DataGrid _list = new();
    private readonly TextBox _filter = new() { Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 4, 6, 4) };
    /// <summary>
    /// Each item's Tag holds the mode key ("Art", "Rolle", "OU", "Status", "Keine"), which SetGroup
    /// takes and stores in Settings.Group.
    /// </summary>
    private readonly ComboBox _group = new() { Width = 128, Margin = new Thickness(0, 0, 6, 0), ToolTip = Lang.T("Liste gruppieren") };
    /// <summary>
    /// Filled by BuildChips. The item with Tag "" means all roles; any other Tag is matched
    /// case-insensitively against a row's RoleList in Match.
    /// </summary>
    private readonly ComboBox _role = new() { MinWidth = 120, MaxWidth = 200, Margin = new Thickness(0, 0, 6, 4), ToolTip = Lang.T("Nach Rolle filtern") };
    /// <summary>
    /// Flips Settings.Detailed, which NameTemplate reads to decide whether the second line is
    /// added.
    /// </summary>
    private readonly Button _density = new() { Padding = new Thickness(8, 3, 8, 3), ToolTip = Lang.T("Zeilen mit bzw. ohne zweite Zeile (OS, IP, OU)") };
    private readonly Button _fold = new() { Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0), ToolTip = Lang.T("Alle Gruppen auf- bzw. zuklappen") };
    private readonly WrapPanel _chips = new() { Margin = new Thickness(0, 0, 0, 4) };
    /// <summary>
    /// Refilter makes this visible only while a chip, the role selector or the search text is
    /// filtering.
    /// </summary>
    private readonly TextBlock _reset = new() { Text = Lang.T("Filter zurücksetzen"), Foreground = Theme.Accent, Cursor = Cursors.Hand, Margin = new Thickness(4, 4, 0, 4), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    // Zahl der sichtbaren Systeme.
    private readonly TextBlock _count = new() { Opacity = 0.7, Margin = new Thickness(0, 4, 0, 0) };
    // Detailpanel, mit den hier bereits geladenen Zeilendaten vorbefüllt.
    private readonly SystemDetailsView _details = new();
    // Zeilen nach Name: vorhandene Objekte werden bei Änderungen aktualisiert.
    private readonly Dictionary<string, ServerRowVm> _rows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Backing list of _view, holding the same objects as _rows in insertion order; all sorting and
    /// filtering happens in the view.
    /// </summary>
    private readonly List<ServerRowVm> _all = [];
    /// <summary>
    /// Chips currently shown in _chips; Refilter walks it for the counts and ResetFilters for
    /// switching every chip off.
    /// </summary>
    private readonly List<FilterChip> _chipList = [];
    /// <summary>
    /// Static, so it is shared across instances; group header handlers and FoldAll build collapse
    /// keys from it as "mode|group name".
    /// </summary>
    internal static string CurrentGroup = "Art";
    /// <summary>
    /// Loaded once for the type; every change goes through Settings.Save so it persists.
    /// </summary>
    internal static SystemsViewSettings Settings = SystemsViewSettings.Load();
    // Aktuelle Auswahl, auch für andere Seiten.
    public static IReadOnlyList<string> SelectedNames { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Null until the first ShowAsync; most methods return early while it is null, and OnRow adds
    /// new rows only after it exists.
    /// </summary>
    private ListCollectionView? _view;
    /// <summary>
    /// Debounce: OnRow restarts the timer on every change, so a burst of row updates leads to a
    /// single chip check and refilter 600 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _refreshLater = new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// _dirty makes the next ShowAsync rebuild every row; it starts true so the first show loads
    /// the data. _foldOpen records the last "fold all" direction.
    /// </summary>
    private bool _dirty = true, _foldOpen = true;
    /// <summary>
    /// Name whose details are shown or loading; compared against the selection and navigation
    /// targets to skip reloading the same system.
    /// </summary>
    private string? _shown;
    /// <summary>
    /// Incremented on each ShowDetails call; a response whose captured token is older than this
    /// value is dropped.
    /// </summary>
    private int _loadToken;

    public SystemsPage()
    {
        // Restore the saved grouping before the combo is filled, so the item for it can be
        // selected below.
        CurrentGroup = Settings.Group;
        // "Keine" shows its own label; the other modes show "nach" plus the mode name.
        foreach (var g in new[] { "Art", "Rolle", "OU", "Status", "Keine" })
            _group.Items.Add(new ComboBoxItem { Content = g == "Keine" ? Lang.T("nicht gruppiert") : Lang.T("nach " + g), Tag = g });
        // This runs before the SelectionChanged handler is attached, so it does not call SetGroup;
        // an unknown saved mode only shows the first item.
        _group.SelectedItem = _group.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == CurrentGroup)
                              ?? _group.Items[0];
        // Replaces the margin given in the field initializer.
        _filter.Margin = new Thickness(0, 0, 0, 6);
        Grids.SetPlaceholder(_filter, Lang.T("Suchen: Name, IP, Rolle, OS, OU …  (Strg+F)"));

        var title = Icons.Titled(Icons.For(Lang.T("Systeme")), new TextBlock { Text = Lang.T("Systeme"),
            Style = (Style)Application.Current.FindResource("PageTitle") });
        title.Margin = new Thickness(0, 0, 0, 6);
        // Docking order matters: title, search box, toolbar and chip row stack at the top, the
        // count sits at the bottom, and _list, added last, fills the rest.
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(_filter, Dock.Top);

        _group.Margin = new Thickness(0, 0, 6, 4);
        _density.Margin = new Thickness(0, 0, 6, 4);
        _fold.Margin = new Thickness(0, 0, 6, 4);
        var add = new Button
        {
            Content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children = { new TextBlock { Text = "\uE710", FontFamily = Icons.Font, VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0) },
                    new TextBlock { Text = Lang.T("Server hinzufügen …") } } },
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 4),
            ToolTip = Lang.T("Windows- oder Linux-Server zusätzlich zum AD hinzufügen bzw. das Netzwerk nach Servern durchsuchen")
        };
        // OpenAdd is a delegate that may be unset; the button then does nothing.
        add.Click += async (_, _) => { if (InventoryStartup.OpenAdd != null) await InventoryStartup.OpenAdd(); };
        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4), Children = { _group, _role, _density, _fold, add } };
        DockPanel.SetDock(toolbar, Dock.Top);

        // The reset link docks right so the chips wrap in the width left over.
        DockPanel.SetDock(_reset, Dock.Right);
        var chipRow = new DockPanel { Children = { _reset, _chips } };
        DockPanel.SetDock(chipRow, Dock.Top);
        DockPanel.SetDock(_count, Dock.Bottom);
        // Columns must exist before ApplyDensity or ApplySort touch _list.Columns.
        BuildList();

        // The splitter sits in an auto-width column between the list (44*, held to 320–600 px) and
        // the details panel (56*).
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        _details.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_details, 2);

        Content = new Grid
        {
            ColumnDefinitions =
            {
                new() { Width = new GridLength(44, GridUnitType.Star), MinWidth = 320, MaxWidth = 600 },
                new() { Width = GridLength.Auto },             // Splitter
                new() { Width = new GridLength(56, GridUnitType.Star) },
            },
            Children =
            {
                new DockPanel { Children = { title, _filter, toolbar, chipRow, _count, _list } },
                splitter,
                _details,
            },
        };

        // Give both buttons their first icon and text; afterwards they are only updated when
        // toggled.
        UpdateDensityButton();
        UpdateFoldButton();

        // Every keystroke refilters at once; this is not routed through the debounce timer.
        _filter.TextChanged += (_, _) => Refilter();
        _filter.KeyDown += (_, e) =>
        {
            // Clearing the text raises TextChanged, which refilters, so no explicit call is needed
            // here.
            if (e.Key == Key.Escape) { _filter.Text = ""; e.Handled = true; }
            else if (e.Key == Key.Down && _list.Items.Count > 0)
            {
                // Down arrow moves into the grid: with no selection (index -1) the first row is
                // selected, otherwise the current selection is kept.
                _list.SelectedIndex = Math.Max(0, _list.SelectedIndex);
                _list.Focus(); FocusRow();
                e.Handled = true;
            }
        };
        // Tags of these items are always strings, set in the constructor loop.
        _group.SelectionChanged += (_, _) => { if (_group.SelectedItem is ComboBoxItem i) SetGroup((string)i.Tag); };
        _role.SelectionChanged += (_, _) => Refilter();
        // The setting is saved first, then the name column gets a new template, because a built
        // template does not react to the setting.
        _density.Click += (_, _) => { Settings.Detailed = !Settings.Detailed; Settings.Save(); UpdateDensityButton(); ApplyDensity(); };
        _fold.Click += (_, _) => FoldAll(!_foldOpen);
        _reset.MouseLeftButtonUp += (_, _) => ResetFilters();

        // Only loads when the selected row differs from _shown, so selecting a row that is already
        // displayed causes no new "server" call; with several rows selected, SelectedItem decides.
        _list.SelectionChanged += async (_, _) =>
            { if (_list.SelectedItem is ServerRowVm v && v.Name != _shown) await ShowDetails(v.Name); };

        _refreshLater.Tick += (_, _) =>
        {
            // Stopped so each burst of changes is handled by a single tick.
            _refreshLater.Stop();
            // Chips nur neu bauen, wenn neue Arten/Rollen dazukommen.
            var kinds = string.Join("|", _all.Select(r => r.KindLabel).Distinct().OrderBy(x => x));
            // Same signature formula as at the end of BuildChips: sorted distinct kinds, then "#",
            // then sorted distinct roles, compared case-insensitively.
            var roles = string.Join("|", _all.SelectMany(r => r.RoleList).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x));
            // For example, a first row with a new role adds that role to the signature and
            // rebuilds chips and role list; a pure status change only refilters.
            if (kinds + "#" + roles != _chipSig) BuildChips();
            Refilter();
        };
        // Ctrl+F anywhere on the page focuses the search box and selects its text for overwriting.
        InputBindings.Add(new KeyBinding(new RelayCommand(() =>
            { _filter.Focus(); _filter.SelectAll(); }), Key.F, ModifierKeys.Control));
        // Row updates published by AppState arrive in OnRow from here on.
        AppState.RowChanged += OnRow;
    }

    /// <summary>
    /// Read-only grid with multi-selection; virtualization and recycling stay on even while
    /// grouping, and scrolling is per pixel.
    /// </summary>
    private void BuildList()
    {
        _list.AutoGenerateColumns = false;
        _list.IsReadOnly = true;
        _list.CanUserAddRows = false;
        _list.SelectionMode = DataGridSelectionMode.Extended;
        _list.HeadersVisibility = DataGridHeadersVisibility.Column;
        _list.GridLinesVisibility = DataGridGridLinesVisibility.None;
        _list.EnableRowVirtualization = true;
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        // Without this, WPF switches virtualization off as soon as the view has group
        // descriptions.
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(_list, true);
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        ScrollViewer.SetCanContentScroll(_list, true);
        VirtualizingPanel.SetScrollUnit(_list, ScrollUnit.Pixel);

        // Pegel-Punkt
        var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        // 10 px dot whose fill and tooltip come from the row's Color and ProbTip; its column sorts
        // by SevScore.
        dot.SetValue(FrameworkElement.WidthProperty, 10.0);
        dot.SetValue(FrameworkElement.HeightProperty, 10.0);
        dot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        dot.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding("Color"));
        dot.SetBinding(FrameworkElement.ToolTipProperty, new Binding("ProbTip"));
        _list.Columns.Add(new DataGridTemplateColumn
        {
            Header = "", Width = 20, CellTemplate = new DataTemplate { VisualTree = dot }, SortMemberPath = "SevScore",
        });

        // Art-Symbol
        var kind = new FrameworkElementFactory(typeof(ContentPresenter));
        kind.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kind.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        kind.SetBinding(ContentPresenter.ContentProperty, new Binding("KindVisual") { Mode = BindingMode.OneWay });
        _list.Columns.Add(new DataGridTemplateColumn
        {
            Header = "", Width = 26, CellTemplate = new DataTemplate { VisualTree = kind }, SortMemberPath = "KindLabel",
        });

        // The order of these first three columns matters: ApplyDensity expects the name column at
        // index 2.
        _list.Columns.Add(new DataGridTemplateColumn { Header = "System", Width = 200, SortMemberPath = "Name", CellTemplate = NameTemplate() });
        _list.Columns.Add(new DataGridTemplateColumn { Header = "Probleme", Width = 96, SortMemberPath = "SevScore", CellTemplate = ProblemTemplate() });
        _list.Columns.Add(new DataGridTemplateColumn { Header = "Status", Width = 128, SortMemberPath = "Status", CellTemplate = StatusTemplate() });
        // From here on, plain text columns built by Col with one-way bindings.
        Col(Lang.T("Rollen"), "Roles", 130);
        Col(Lang.T("OS / Modell"), "OS", 150);

        // Foreground comes from EolBrush; a null or failing binding yields UnsetValue, so the
        // normal text colour stays.
        var eolStyle = TextStyle();
        eolStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding("EolBrush")
            { TargetNullValue = DependencyProperty.UnsetValue, FallbackValue = DependencyProperty.UnsetValue }));
        // Shows the EolText text but sorts by the numeric EolDays, so dates order by time left
        // rather than alphabetically.
        _list.Columns.Add(new DataGridTextColumn
        {
            Header = Lang.T("Support bis"),
            Binding = new Binding("EolText") { Mode = BindingMode.OneWay },
            Width = 120,
            SortMemberPath = "EolDays",
            ElementStyle = eolStyle,
        });
        // Shows LastLogonText and sorts by the numeric LastLogon.
        Col(Lang.T("Anm. (Tage)"), "LastLogonText", 76, "LastLogon");
        Col("OU", "OU", 150);
        Col("IP", "IPs", 110);
        Col(Lang.T("Herkunft"), "Source", 95);
        Col(Lang.T("Beschreibung"), "Desc", 200);

        // Bound on LoadingRow so recycled row containers are rebound too; DimConverter turns
        // Dimmed into the row opacity.
        _list.LoadingRow += (_, e) =>
            e.Row.SetBinding(UIElement.OpacityProperty, new Binding("Dimmed") { Converter = DimConverter.Instance });

        // Group containers use the header template from GroupContainerStyle, and group items are
        // laid out by a DataGridRowsPresenter.
        _list.GroupStyle.Add(new GroupStyle
        {
            ContainerStyle = GroupContainerStyle(),
            Panel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(DataGridRowsPresenter))),
        });
        // Auf-/Zuklappen einer Gruppe merken.
        _list.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, e) =>
        {
            // Unchecking a group header toggle collapses it; the key pairs the current mode with
            // the group name so the same name under different modes is tracked separately.
            if (e.OriginalSource is ToggleButton b && b.DataContext is CollectionViewGroup g)
                SystemGroupExpanded.Collapsed.Add(CurrentGroup + "|" + g.Name?.ToString());
        }));
        // Checking the toggle again removes the key, so the group counts as expanded.
        _list.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is ToggleButton b && b.DataContext is CollectionViewGroup g)
                SystemGroupExpanded.Collapsed.Remove(CurrentGroup + "|" + g.Name?.ToString());
        }));
        // OnSorting replaces the grid's built-in sorting.
        _list.Sorting += OnSorting;

        // The menu acts on the selected rows; the right-click handler below makes sure those
        // include the clicked row.
        _list.ContextMenu = new ContextMenu();
        var scanSel = new MenuItem { Header = Lang.T("Nur dieses System scannen"), Icon = Icons.Glyph("\uE895", 14, null, null) };
        scanSel.Click += async (_, _) => await ScanSelectedAsync();
        _list.ContextMenu.Items.Add(scanSel);
        _list.ContextMenu.Items.Add(new Separator());

        // Rechtsklick auf eine nicht markierte Zeile markiert nur diese.
        _list.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Walk up from the clicked element to its DataGridRow, using the visual tree for
            // visuals and the logical tree for content elements such as text runs.
            var d = e.OriginalSource as DependencyObject;
            while (d != null && d is not DataGridRow)
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            // A right-click on a row that is already selected keeps the multi-selection, so the
            // menu acts on all marked rows.
            if (d is DataGridRow row && !row.IsSelected)
            {
                _list.SelectedItems.Clear();
                row.IsSelected = true;
            }
        };

        var copyNames = new MenuItem { Header = Lang.T("Namen kopieren") };
        // One name per line, in selection order.
        copyNames.Click += (_, _) =>
            CopyText.Copy(string.Join(Environment.NewLine, _list.SelectedItems.OfType<ServerRowVm>().Select(r => r.Name)));
        _list.ContextMenu.Items.Add(copyNames);
        var copyList = new MenuItem { Header = Lang.T("Liste kopieren (sichtbare Zeilen, tabulatorgetrennt)") };
        // Copies the visible rows as tab-separated text, built by VisibleAsText.
        copyList.Click += (_, _) => CopyText.Copy(VisibleAsText());
        _list.ContextMenu.Items.Add(copyList);
        _list.ContextMenu.Items.Add(new Separator());

        var addItem = new MenuItem { Header = Lang.T("Server hinzufügen …") };
        addItem.Click += async (_, _) => { if (InventoryStartup.OpenAdd != null) await InventoryStartup.OpenAdd(); };
        _list.ContextMenu.Items.Add(addItem);
        var discover = new MenuItem { Header = Lang.T("Netzwerk nach Servern durchsuchen …") };
        discover.Click += async (_, _) => { if (InventoryStartup.OpenDiscovery != null) await InventoryStartup.OpenDiscovery(); };
        _list.ContextMenu.Items.Add(discover);
        var edit = new MenuItem { Header = Lang.T("Im Server-Bestand bearbeiten / entfernen …") };
        edit.Click += async (_, _) =>
        {
            // Only the first manually added row among the selection is opened; rows from other
            // sources are ignored.
            var manual = _list.SelectedItems.OfType<ServerRowVm>().FirstOrDefault(x => x.IsManual);
            if (manual != null && InventoryStartup.OpenEdit != null) await InventoryStartup.OpenEdit(manual.Name);
        };
        _list.ContextMenu.Items.Add(edit);

        // Re-evaluated each time the menu opens, so labels and enabled states follow the current
        // selection and scan state.
        _list.ContextMenu.Opened += (_, _) =>
        {
            edit.IsEnabled = _list.SelectedItems.OfType<ServerRowVm>().Any(x => x.IsManual);
            var selected = _list.SelectedItems.OfType<ServerRowVm>().ToList();
            var targets = ScanTargets();
            // The label names the count only when more than one target is selected.
            scanSel.Header = targets.Count > 1 ? Lang.F("Nur diese {0} Systeme scannen", targets.Count) : Lang.T("Nur dieses System scannen");
            var running = Jobs.IsRunning("scan");
            scanSel.IsEnabled = targets.Count > 0 && !running;
            // Keeps the tooltip visible on the disabled item so the reason it is disabled can be
            // read.
            ToolTipService.SetShowOnDisabled(scanSel, true);
            // Order of cases: running scan, then no targets (nothing selected or only non-Windows
            // rows), then a partial set. For example, with 5 selected and 3 targets, the text
            // reports 2 rows that are not Windows servers.
            scanSel.ToolTip = running ? Lang.T("Es läuft bereits ein Windows-Scan.")
                : targets.Count == 0
                    ? (selected.Count == 0 ? Lang.T("Kein System markiert.")
                        : Lang.T("Einzeln scannen geht für Windows-Server – Switches, Firewalls, VMware usw. über ihren Bereich im „Scan-Center“."))
                : targets.Count < selected.Count
                    ? Lang.F("{0} markierte(s) System(e) sind keine Windows-Server und werden über ihren Bereich im „Scan-Center“ gescannt.", selected.Count - targets.Count)
                    : Lang.T("Windows-Scan nur für die markierten Server – die übrigen Ergebnisse des Scans bleiben unverändert.");
        };
    }

    // Markierte Windows-Server (bzw. Systeme unbekannter Art).
    private List<string> ScanTargets() =>
        _list.SelectedItems.OfType<ServerRowVm>()
            .Where(r => !AppState.Systems.TryGetValue(r.Name, out var kind) || kind == "Windows")
            .Select(r => r.Name).Distinct().ToList();

    /// <summary>
    /// Starts a scan for ScanTargets only; nothing happens without targets or without a ScanStartup
    /// instance.
    /// </summary>
    private async Task ScanSelectedAsync()
    {
        var names = ScanTargets();
        var st = ScanStartup.Instance;
        if (names.Count == 0 || st == null) return;
        // Without login the scan may still start if the inventory has a credential key for every
        // target name.
        if (!st.LoggedIn)
        {
            // Ohne Anmeldung genügt es, wenn für alle Ziele Zugangsdaten hinterlegt sind.
            var withCreds = J.A(await AppState.TryCall("inventoryList", null), "servers")
                .Where(s => J.S(s, "credKey").Length > 0)
                .Select(s => J.S(s, "name"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // If any target lacks stored credentials, a login is required; if EnsureLoginAsync
            // returns false, the scan is not started.
            if (!names.All(withCreds.Contains) && !await st.EnsureLoginAsync()) return;
        }
        // Request body is {"names": [...]} with the distinct target names.
        var request = new JsonObject { ["names"] = new JsonArray(names.Select(n => (JsonNode?)n).ToArray()) };
        await st.StartScan(request, false);
    }

    // Textzellen einzeilig, mit Auslassungszeichen.
    private static Style TextStyle()
    {
        // Each call returns a new Style instance, one per text column.
        var st = new Style(typeof(TextBlock));
        st.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        st.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(3, 0, 3, 0)));
        st.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        return st;
    }

    /// <summary>
    /// The sort path defaults to the bound property p, unless a separate numeric property is given
    /// as sort.
    /// </summary>
    private void Col(string h, string p, double w, string? sort = null) =>
        _list.Columns.Add(new DataGridTextColumn
        {
            Header = h,
            Binding = new Binding(p) { Mode = BindingMode.OneWay },
            Width = w,
            SortMemberPath = sort ?? p,
            ElementStyle = TextStyle(),
        });

    /// <summary>
    /// Reads Settings.Detailed when called, so a density change needs ApplyDensity to build a new
    /// template.
    /// </summary>
    private DataTemplate NameTemplate()
    {
        var sp = new FrameworkElementFactory(typeof(StackPanel));
        sp.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 2, 3, 2));
        sp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        sp.AppendChild(name);
        // Detailed mode adds a smaller, dimmed SubLine with the same text as its tooltip.
        if (Settings.Detailed)
        {
            // Zweite Zeile mit OS/IP/OU, per Dichte-Button ausblendbar.
            var sub = new FrameworkElementFactory(typeof(TextBlock));
            sub.SetBinding(TextBlock.TextProperty, new Binding("SubLine"));
            sub.SetValue(TextBlock.FontSizeProperty, 11.0);
            sub.SetValue(TextBlock.OpacityProperty, 0.65);
            sub.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            sub.SetBinding(FrameworkElement.ToolTipProperty, new Binding("SubLine"));
            sp.AppendChild(sub);
        }
        return new DataTemplate { VisualTree = sp };
    }

    // Badges statt eines Zahlenquartetts: volle Farbflächen, Nullen nur im
    // Tooltip.
    private static DataTemplate ProblemTemplate()
    {
        // Horizontal row of up to three badges plus a dash; the visibility bindings decide which
        // of them show for a row.
        var sp = new FrameworkElementFactory(typeof(StackPanel));
        sp.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        sp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        sp.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        sp.SetBinding(FrameworkElement.ToolTipProperty, new Binding("ProbTip"));

        // Appends one rounded badge to sp whose text and visibility are bound to the given
        // properties.
        void Badge(string text, string vis, Brush bg, Brush fg)
        {
            var b = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            b.SetValue(System.Windows.Controls.Border.BackgroundProperty, bg);
            b.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(7));
            b.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(6, 0, 6, 1));
            b.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 3, 0));
            b.SetValue(FrameworkElement.MinWidthProperty, 22.0);
            b.SetBinding(FrameworkElement.VisibilityProperty, new Binding(vis));
            var t = new FrameworkElementFactory(typeof(TextBlock));
            t.SetBinding(TextBlock.TextProperty, new Binding(text));
            t.SetValue(TextBlock.ForegroundProperty, fg);
            t.SetValue(TextBlock.FontSizeProperty, 11.0);
            t.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            t.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            b.AppendChild(t);
            sp.AppendChild(b);
        }
        // Order is critical, high, medium; the medium badge uses black text on its colour, the
        // others white.
        Badge("CritText", "CritVis", Theme.Crit, Brushes.White);
        Badge("HighText", "HighVis", Theme.High, Brushes.White);
        Badge("MedText", "MedVis", Theme.Med, Brushes.Black);

        // Dim dash shown through NoProbVis, for rows that have no problem badges.
        var dash = new FrameworkElementFactory(typeof(TextBlock));
        dash.SetValue(TextBlock.TextProperty, "–");
        dash.SetValue(TextBlock.OpacityProperty, 0.45);
        dash.SetBinding(FrameworkElement.VisibilityProperty, new Binding("NoProbVis"));
        sp.AppendChild(dash);
        return new DataTemplate { VisualTree = sp };
    }

    // Status mit Icon + Farbe; die Begründung steht im Tooltip.
    private static DataTemplate StatusTemplate()
    {
        // Glyph and text both bind to the row; the glyph colour comes from StatusBrush and the
        // reason from StatusTip.
        var sp = new FrameworkElementFactory(typeof(StackPanel));
        sp.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        sp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        sp.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
        sp.SetBinding(FrameworkElement.ToolTipProperty, new Binding("StatusTip"));
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new Binding("StatusGlyph"));
        glyph.SetBinding(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        glyph.SetValue(TextBlock.FontFamilyProperty, Icons.Font);
        glyph.SetValue(TextBlock.FontSizeProperty, 12.0);
        glyph.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        sp.AppendChild(glyph);
        var txt = new FrameworkElementFactory(typeof(TextBlock));
        txt.SetBinding(TextBlock.TextProperty, new Binding("Status"));
        txt.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        txt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        sp.AppendChild(txt);
        return new DataTemplate { VisualTree = sp };
    }

    // Gruppenzeile: Klapp-Pfeil + Farbpunkt + Name + Zusammenfassung.
    private static Style GroupContainerStyle() => (Style)System.Windows.Markup.XamlReader.Parse("""
        <Style TargetType='GroupItem' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
               xmlns:l='clr-namespace:ValsaNex.Features.Systems;assembly=SolriDex'>
          <Setter Property='Template'>
            <Setter.Value>
              <ControlTemplate TargetType='GroupItem'>
                <DockPanel>
                  <ToggleButton x:Name='Head' DockPanel.Dock='Top' Cursor='Hand' Focusable='True' FocusVisualStyle='{x:Null}'
                                IsChecked='{Binding Name, Mode=OneTime, Converter={x:Static l:SystemGroupExpanded.Instance}}'>
                    <ToggleButton.Template>
                      <ControlTemplate TargetType='ToggleButton'>
                        <Border x:Name='Bd' Background='Transparent' Padding='4,5,4,4' BorderThickness='0,0,0,1' BorderBrush='{DynamicResource ControlStrokeColorDefaultBrush}'>
                          <StackPanel Orientation='Horizontal'>
                            <TextBlock x:Name='Chev' Text='&#xE70D;' FontFamily='{DynamicResource IconFont}' FontSize='10' Margin='2,0,8,0' VerticalAlignment='Center' Opacity='0.7'/>
                            <ContentPresenter VerticalAlignment='Center'/>
                          </StackPanel>
                        </Border>
                        <ControlTemplate.Triggers>
                          <Trigger Property='IsChecked' Value='False'><Setter TargetName='Chev' Property='Text' Value='&#xE76C;'/></Trigger>
                          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='Background' Value='{DynamicResource SubtleFillColorSecondaryBrush}'/></Trigger>
                        </ControlTemplate.Triggers>
                      </ControlTemplate>
                    </ToggleButton.Template>
                    <StackPanel Orientation='Horizontal'>
                      <Ellipse Width='9' Height='9' Margin='0,0,8,0' VerticalAlignment='Center' Fill='{Binding Converter={x:Static l:SystemGroupSummary.Color}}'/>
                      <TextBlock Text='{Binding Name}' FontWeight='SemiBold' VerticalAlignment='Center'/>
                      <TextBlock Text='{Binding Converter={x:Static l:SystemGroupSummary.Text}}' Opacity='0.65' Margin='10,0,0,0' FontSize='11.5' VerticalAlignment='Center'/>
                    </StackPanel>
                  </ToggleButton>
                  <ItemsPresenter x:Name='Items'/>
                </DockPanel>
                <ControlTemplate.Triggers>
                  <Trigger SourceName='Head' Property='IsChecked' Value='False'><Setter TargetName='Items' Property='Visibility' Value='Collapsed'/></Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value>
          </Setter>
        </Style>
        """);

    /// <summary>
    /// Icon and text show the current density; the second line appears only in "Ausführlich".
    /// </summary>
    private void UpdateDensityButton() =>
        _density.Content = Icons.WithText(Settings.Detailed ? "\uE8FD" : "\uE8A9",
            Settings.Detailed ? Lang.T("Ausführlich") : Lang.T("Kompakt"), 12, null, 5, opacity: 0.85);

    /// <summary>
    /// Glyph and tooltip describe what the next click will do.
    /// </summary>
    private void UpdateFoldButton() =>
        _fold.Content = Icons.Glyph(_foldOpen ? "\uE70E" : "\uE70D", 12, null,
            _foldOpen ? Lang.T("Alle Gruppen zuklappen") : Lang.T("Alle Gruppen aufklappen"));

    // CellTemplate der Namensspalte umschalten (Spalten: 0 Pegel, 1 Art, 2 System).
    private void ApplyDensity()
    {
        // Guarded so the call does nothing before BuildList has added the name column.
        if (_list.Columns.Count > 2 && _list.Columns[2] is DataGridTemplateColumn c)
            c.CellTemplate = NameTemplate();
    }

    /// <summary>
    /// Marks every current group collapsed or expanded, then rebuilds grouping because the header
    /// IsChecked binding is one-time and only reads the set when group containers are created
    /// again.
    /// </summary>
    private void FoldAll(bool open)
    {
        _foldOpen = open;
        UpdateFoldButton();
        // Without grouping only the button state changes.
        if (_view?.Groups == null) return;
        foreach (CollectionViewGroup g in _view.Groups.OfType<CollectionViewGroup>())
        {
            // Key format must match the toggle handlers in BuildList: mode, "|", group name.
            var key = CurrentGroup + "|" + g.Name;
            if (open) SystemGroupExpanded.Collapsed.Remove(key);
            else SystemGroupExpanded.Collapsed.Add(key);
        }
        ApplyGrouping();
    }

    private void SetGroup(string mode)
    {
        // Returns early only if the mode is unchanged and the view already matches it (grouped
        // exactly when mode is not "Keine"); this lets the first ApplyGrouping happen even for the
        // saved mode.
        if (mode == CurrentGroup && _view != null && _view.GroupDescriptions.Count > 0 == (mode != "Keine")) return;
        CurrentGroup = mode;
        Settings.Group = mode;
        Settings.Save();
        // Each row is given the new mode before the view regroups by GroupKey and sorts by
        // GroupSort.
        foreach (var r in _all) r.Regroup(mode);
        ApplyGrouping();
    }

    /// <summary>
    /// Inside DeferRefresh the view refreshes once at the end of the using block instead of once
    /// per change.
    /// </summary>
    private void ApplyGrouping()
    {
        if (_view == null) return;
        using (_view.DeferRefresh())
        {
            _view.GroupDescriptions.Clear();
            // Sort is rebuilt together with grouping because the group sort key is added or left
            // out depending on the mode.
            ApplySort();
            if (CurrentGroup != "Keine")
                _view.GroupDescriptions.Add(new PropertyGroupDescription("GroupKey"));
        }
        // „Alle auf-/zuklappen" gibt es nur bei Gruppierung.
        _fold.Visibility = CurrentGroup == "Keine" ? Visibility.Collapsed : Visibility.Visible;
        // Refreshes again so the count line and chip counts match the new grouping.
        Refilter();
    }

    /// <summary>
    /// Sort keys in order: GroupSort when grouped, then the chosen column, then Name as tiebreaker
    /// unless Name is already the key. Example: grouped, SortBy "SevScore" descending gives
    /// GroupSort asc, SevScore desc, Name asc.
    /// </summary>
    private void ApplySort()
    {
        // Callers check _view for null before calling.
        _view.SortDescriptions.Clear();
        if (CurrentGroup != "Keine")
            _view.SortDescriptions.Add(new SortDescription("GroupSort", ListSortDirection.Ascending));
        _view.SortDescriptions.Add(new SortDescription(Settings.SortBy,
            Settings.SortDesc ? ListSortDirection.Descending : ListSortDirection.Ascending));
        if (Settings.SortBy != "Name")
            _view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        // Richtungspfeil der gespeicherten Spalte.
        foreach (var col in _list.Columns)
            col.SortDirection = col.SortMemberPath == Settings.SortBy
                ? (Settings.SortDesc ? ListSortDirection.Descending : ListSortDirection.Ascending) : null;
    }

    private void OnSorting(object? sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;   // Standardsortierung entfernt die persistente Gruppierung
        var member = e.Column.SortMemberPath;
        // Columns without a sort path are ignored.
        if (string.IsNullOrEmpty(member) || _view == null) return;
        // Clicking the current sort column flips its direction; another column starts ascending,
        // apart from SevScore. Example: Name ascending, click Name gives descending; then clicking
        // Status gives ascending.
        var desc = member == Settings.SortBy ? !Settings.SortDesc
                   : member == "SevScore";   // erster Klick = Kritisch zuerst
        Settings.SortBy = member; Settings.SortDesc = desc; Settings.Save();
        // Applied inside a deferral so the view refreshes once.
        using (_view.DeferRefresh()) ApplySort();
    }

    /// <summary>
    /// Header row plus one line per row in the view's current filter and sort order; rows inside
    /// collapsed groups are included because the view itself is enumerated.
    /// </summary>
    private string VisibleAsText()
    {
        var sb = new StringBuilder(Lang.T("System\tArt\tKritisch\tHoch\tMittel\tStatus\tRollen\tOS\tSupport bis\tOU\tIP\tBeschreibung\n"));
        foreach (var r in _view?.Cast<ServerRowVm>() ?? Enumerable.Empty<ServerRowVm>())
            sb.Append($"{r.Name}\t{r.KindLabel}\t{r.Crit}\t{r.High}\t{r.Med}\t{r.Status}\t{r.Roles}\t{r.OS}\t{r.Eol}\t{r.OU}\t{r.IPs}\t{r.Desc}\n");
        // TrimEnd drops the final newline.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Scrolls the selection into view, then moves keyboard focus into the row if its container has
    /// already been generated.
    /// </summary>
    private void FocusRow()
    {
        if (_list.SelectedItem == null) return;
        _list.ScrollIntoView(_list.SelectedItem);
        // Fokus auf die Zeile.
        if (_list.ItemContainerGenerator.ContainerFromItem(_list.SelectedItem) is DataGridRow row)
            row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    /// <summary>
    /// Chip filter state: an empty set means the facet does not filter; values within a facet are
    /// ORed, and facets are ANDed together in Match.
    /// </summary>
    private readonly HashSet<string> _fKind = [];     // Art (KindLabel)
    private readonly HashSet<string> _fStatus = [];   // "problem"/"pending"
    private readonly HashSet<string> _fProb = [];     // "crit"/"high"
    private readonly HashSet<string> _fEol = [];      // "expired"/"soon"
    private bool _fActive;                            // nur aktive Computerkonten
    /// <summary>
    /// Signature of kinds and roles from the last BuildChips; the timer compares against it to
    /// avoid rebuilding chips.
    /// </summary>
    private string _chipSig = "";

    /// <summary>
    /// Rebuilds kind chips, fixed problem/status/support/active chips and the role selector from
    /// _all, keeping active filters and the chosen role.
    /// </summary>
    private void BuildChips()
    {
        // Each new chip starts in the state of its facet set, so a rebuild keeps active filters
        // switched on.
        void Add(string facet, string value, string label, string glyph, Brush? dot, string tip)
        {
            var c = new FilterChip(facet, value, label, glyph, dot, tip);
            c.Set(facet switch { "kind" => _fKind.Contains(value), "status" => _fStatus.Contains(value),
                                 "prob" => _fProb.Contains(value), "eol" => _fEol.Contains(value),
                                 "active" => _fActive, _ => false });
            // The "active" facet has no set and writes _fActive instead.
            c.Toggled += () =>
            {
                var set = facet switch { "kind" => _fKind, "status" => _fStatus, "prob" => _fProb, "eol" => _fEol, _ => null };
                if (set != null) { if (c.On) set.Add(value); else set.Remove(value); }
                else _fActive = c.On;
                Refilter();
            };
            _chipList.Add(c);
            _chips.Children.Add(c);
        }
        // Cleared first so a rebuild does not add duplicate chips.
        _chips.Children.Clear();
        _chipList.Clear();
        // Maps a kind label to the key passed to Icons.Kind; any label not listed uses "Windows".
        string Slug(string l) => l switch { "Switches" => "Switch", "VMware" => "ESXi",
            "Cluster-Namen" => "ClusterName", "Firewalls" => "Firewall", "UniFi" => "UniFi",
            "Cloud (Entra)" => "EntraTenant", "Cloud (Duo)" => "DuoTenant", "Cloud (Printix)" => "PrintixTenant",
            "Linux-Server" => "Linux", "Backup (Veeam)" => "VeeamServer",
            "Server-Hardware" => "Bmc", "Storage" => "Storage",
            "Proxmox VE" => "ProxmoxNode", _ => "Windows" };
        // Kinds are ordered by ServerRowVm.KindRank; only "Domänencontroller" passes "DC" as the
        // extra icon argument.
        foreach (var kind in _all.Select(r => r.KindLabel).Distinct().OrderBy(ServerRowVm.KindRank))
            Add("kind", kind, kind, Icons.Kind(Slug(kind), kind == "Domänencontroller" ? "DC" : ""), null,
                Lang.F("Nur {0} anzeigen", kind));
        Add("prob", "crit", Lang.T("Kritisch"), "\uE783", Theme.Crit, Lang.T("Systeme mit kritischen Problemen"));
        Add("prob", "high", Lang.T("Hoch"), "\uE7BA", Theme.High, Lang.T("Systeme mit hohen Problemen"));
        Add("status", "problem", Lang.T("Nicht erreichbar"), "\uE7BA", Theme.High, Lang.T("Nicht erreichbar, Fehler oder DNS-Name unbekannt (Grund im Tooltip der Statusspalte)"));
        Add("status", "pending", Lang.T("Nicht gescannt"), "\uE9CE", Theme.Grey, Lang.T("Nur aus dem AD bekannt, noch nicht gescannt"));
        Add("eol", "expired", Lang.T("Support abgelaufen"), "\uE7BA", Theme.Crit, Lang.T("Betriebssystem bzw. VMware ohne Herstellersupport"));
        Add("eol", "soon", Lang.T("Support < 1 Jahr"), "\uE823", Theme.High, Lang.T("Support endet in weniger als 365 Tagen"));
        // Threshold in days comes from AppState.Hello "activeDays" and defaults to 90, the same
        // value Match and Refilter use.
        Add("active", "1", Lang.T("nur aktive"), "\uE8D7", null, Lang.F("AD-Anmeldung des Computerkontos jünger als {0} Tage", J.I(AppState.Hello, "activeDays", 90)));

        // Remember the chosen role Tag; if that role no longer exists after the rebuild, "Alle
        // Rollen" is selected instead.
        var keep = (_role.SelectedItem as ComboBoxItem)?.Tag as string;
        _role.Items.Clear();
        _role.Items.Add(new ComboBoxItem { Content = Lang.T("Alle Rollen"), Tag = "" });
        // Roles are grouped case-insensitively and ordered by frequency, then name, shown as for
        // example "SQL (4)"; the key keeps the first spelling seen.
        foreach (var g in _all.SelectMany(r => r.RoleList).GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(g => g.Count()).ThenBy(g => g.Key))
            _role.Items.Add(new ComboBoxItem { Content = $"{g.Key} ({g.Count()})", Tag = g.Key });
        _role.SelectedItem = _role.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == keep)
                             ?? _role.Items[0];
        // Same formula as in the timer tick, so the two stay comparable.
        _chipSig = string.Join("|", _all.Select(r => r.KindLabel).Distinct().OrderBy(x => x))
                   + "#" + string.Join("|", _all.SelectMany(r => r.RoleList).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x));
    }

    // skipFacet: diese Facette ignorieren (für die Zähler der Chips).
    private bool Match(ServerRowVm r, string? skipFacet = null)
    {
        // Kind facet: the row's KindLabel must be one of the chosen kinds.
        if (skipFacet != "kind" && _fKind.Count > 0 && !_fKind.Contains(r.KindLabel)) return false;
        // Problem facet: a row passes if it has critical issues and "crit" is chosen, or high
        // issues and "high" is chosen. With both chosen, a row with Crit 0 and High 2 passes.
        if (skipFacet != "prob" && _fProb.Count > 0 &&
            !(_fProb.Contains("crit") && r.Crit > 0) && !(_fProb.Contains("high") && r.High > 0)) return false;
        // Status facet compares the row's StatusClass with the chosen values ("problem",
        // "pending").
        if (skipFacet != "status" && _fStatus.Count > 0 && !_fStatus.Contains(r.StatusClass)) return false;
        // Support facet: "expired" means EolDays below 0, "soon" means 0 to 364 days.
        if (skipFacet != "eol" && _fEol.Count > 0 &&
            !(_fEol.Contains("expired") && r.EolDays < 0) && !(_fEol.Contains("soon") && r.EolDays >= 0 && r.EolDays < 365)) return false;
        // Active facet: LastLogon in days must not exceed the threshold; with 90, a row at 120
        // days is hidden.
        if (skipFacet != "active" && _fActive && r.LastLogon > J.I(AppState.Hello, "activeDays", 90)) return false;
        // The role filter is not affected by skipFacet, so chip counts always respect the chosen
        // role.
        if ((_role.SelectedItem as ComboBoxItem)?.Tag is string rl && rl.Length > 0
            && !r.RoleList.Contains(rl, StringComparer.OrdinalIgnoreCase)) return false;
        // Search terms are split on spaces and each one must occur in r.Search, ignoring case; "dc
        // 10.0" needs both parts.
        var needle = _filter.Text.Trim();
        if (needle.Length > 0)
            foreach (var part in needle.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (r.Search.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) return false;
        return true;
    }

    /// <summary>
    /// Refreshes the view, then updates the count line, every chip count and the reset link.
    /// </summary>
    private void Refilter()
    {
        if (_view == null) return;
        _view.Refresh();
        // Count of rows that pass the filter, not of all rows.
        var shown = _view.Count;
        // For example "12 von 40 Systemen in 3 Gruppen"; the group part appears only while
        // grouped.
        _count.Text = Lang.F("{0} von {1} Systemen{2}", shown, _all.Count,
            CurrentGroup != "Keine" && _view.Groups != null ? Lang.F(" in {0} Gruppen", _view.Groups.Count) : "");
        // Each chip counts rows that satisfy its own value and every other active filter, ignoring
        // its own facet, so it shows what choosing that value would add; this is one pass over
        // _all per chip.
        foreach (var c in _chipList)
        {
            var n = c.Facet switch
            {
                "kind" => _all.Count(r => r.KindLabel == c.Value && Match(r, "kind")),
                "prob" => _all.Count(r => (c.Value == "crit" ? r.Crit > 0 : r.High > 0) && Match(r, "prob")),
                "status" => _all.Count(r => r.StatusClass == c.Value && Match(r, "status")),
                "eol" => _all.Count(r => (c.Value == "expired" ? r.EolDays < 0 : r.EolDays >= 0 && r.EolDays < 365) && Match(r, "eol")),
                "active" => _all.Count(r => r.LastLogon <= J.I(AppState.Hello, "activeDays", 90) && Match(r, "active")),
                _ => 0,
            };
            // SetCount also hides chips with zero matches unless they are on.
            c.SetCount(n);
        }
        // Reset is offered whenever any facet set, the active flag, search text or a specific role
        // is in effect.
        _reset.Visibility = (_fKind.Count + _fStatus.Count + _fProb.Count + _fEol.Count > 0 || _fActive || _filter.Text.Trim().Length > 0
                             || (_role.SelectedItem as ComboBoxItem)?.Tag is string rl && rl.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Changing the role index and the search text raise their own handlers, which refilter; the
    /// final Refilter covers the case where neither changed.
    /// </summary>
    private void ResetFilters()
    {
        _fKind.Clear(); _fStatus.Clear(); _fProb.Clear(); _fEol.Clear(); _fActive = false;
        foreach (var c in _chipList) c.Set(false);
        _role.SelectedIndex = 0;
        _filter.Text = "";
        Refilter();
    }

    /// <summary>
    /// Known names are updated in place; unknown names are added only once the view exists, because
    /// before that ShowAsync builds every row from AppState.ServerRows anyway.
    /// </summary>
    private void OnRow(JsonObject row)
    {
        var name = J.S(row, "name");
        if (_rows.TryGetValue(name, out var r)) r.Update(row);
        else if (_view != null)
        {
            r = new ServerRowVm(row);
            _rows[name] = r;
            _all.Add(r);
        }
        // Restarting the timer delays the chip check and refilter until 600 ms after the last
        // change.
        if (_view != null) { _refreshLater.Stop(); _refreshLater.Start(); }
    }

    /// <summary>
    /// Only sets the flag; the rebuild happens on the next ShowAsync.
    /// </summary>
    public void Invalidate() => _dirty = true;

    /// <summary>
    /// Self-test arguments: a DC name with and without sections, one system per kind, a Windows
    /// system with a non-OK status, names from VALSANEX_SMOKE_SYSTEM separated by ";", then layout
    /// commands ending in "group:Art".
    /// </summary>
    public IEnumerable<object> SmokeArgs()
    {
        // Substring test on the roles text, so any role text containing "DC" qualifies.
        var dc = AppState.ServerRows.FirstOrDefault(r => J.S(r, "roles").Contains("DC"));
        if (dc != null)
        {
            yield return J.S(dc, "name");
            yield return J.S(dc, "name") + "#Rollen & Anwendungen";
            yield return J.S(dc, "name") + "#Sicherheit";
        }
        var sw = AppState.ServerRows.FirstOrDefault(r => J.S(r, "kind") == "Switch");
        if (sw != null) yield return J.S(sw, "name");
        foreach (var k in new[] { "ESXi", "vCenter", "Firewall", "UniFi", "EntraTenant", "DuoTenant", "PrintixTenant", "ClusterName", "Linux", "VeeamServer", "Bmc", "Storage", "ProxmoxNode" })
        {
            var o = AppState.ServerRows.FirstOrDefault(r => J.S(r, "kind") == k);
            if (o != null) yield return J.S(o, "name");
        }
        // Picks a Windows system whose status is non-empty and neither "OK" nor "Clustername".
        var prob = AppState.ServerRows.FirstOrDefault(r => J.S(r, "status") is { Length: > 0 } st
                                                           && st != "OK" && st != "Clustername"
                                                           && J.S(r, "kind") == "Windows");
        if (prob != null) yield return J.S(prob, "name");
        foreach (var n in (Environment.GetEnvironmentVariable("VALSANEX_SMOKE_SYSTEM") ?? "")
                          .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            yield return n;
        yield return "smoke:group:Keine";
        yield return "smoke:group:Rolle";
        yield return "smoke:filter:crit";
        yield return "smoke:compact";
        yield return "smoke:group:Art";
    }

    public async Task ShowAsync(object? arg)
    {
        // Full rebuild: new rows, new view, chips, grouping, then restoring the last details.
        if (_dirty)
        {
            _dirty = false;
            // Uses the cached rows when present, otherwise loads them from the server.
            var rows = AppState.ServerRows.Count > 0 ? AppState.ServerRows : await AppState.LoadServersAsync();
            _rows.Clear(); _all.Clear();
            foreach (var r in rows) { var vm = new ServerRowVm(r); _rows[vm.Name] = vm; _all.Add(vm); }
            // A new view on each rebuild, with Match as its filter.
            _view = new ListCollectionView(_all) { Filter = o => Match((ServerRowVm)o) };
            // Chips come before ApplyGrouping, because its final Refilter fills in the chip
            // counts.
            BuildChips();
            ApplyGrouping();
            _list.ItemsSource = _view;
            // Detach first so repeated rebuilds do not attach TrackSelection more than once.
            _list.SelectionChanged -= TrackSelection; _list.SelectionChanged += TrackSelection;
            Refilter();
            // Zuletzt gezeigte Details wiederherstellen.
            if (arg == null && _shown != null)
            {
                // _shown is cleared so ShowDetails sets it again and the panel really reloads.
                var restore = _shown; _shown = null;
                await ShowDetails(restore);
            }
        }
        // Strips the six-character "smoke:" prefix and runs only the self-test step.
        if (arg is string smoke && smoke.StartsWith("smoke:", StringComparison.Ordinal))
        {
            await SmokeAsync(smoke[6..]); return;
        }
        if (arg is string flt && flt == "filter:problem")
        {
            // Vom Dashboard: alles zurücksetzen, dann den Chip „Nicht erreichbar"
            // setzen — sonst zeigt die Liste vielleicht gar nichts.
            ResetFilters();
            // Toggle runs only when the chip is off; its Toggled handler adds the value and
            // refilters.
            if (_chipList.FirstOrDefault(x => x.Facet == "status" && x.Value == "problem") is { On: false } ch) ch.Toggle();
        }
        else if (arg is string name && name.Length > 0)
        {
            // Navigation may append a section: "dc01#Sicherheit" gives name "dc01" and section
            // "Sicherheit"; because hash must be above 0, a leading "#" stays part of the name.
            string? section = null;
            var hash = name.IndexOf('#');
            if (hash > 0) { section = name[(hash + 1)..]; name = name[..hash]; }
            if (_rows.TryGetValue(name, out var row))
            {
                // If the filters hide the row, they are cleared so the row can be selected and
                // scrolled to.
                if (!_view!.Contains(row)) ResetFilters();
                _list.SelectedItem = row;
                _list.ScrollIntoView(row);
            }
            // _shown may already equal name, from an earlier display or because selecting the row
            // above started loading it; then only a call without a section loads again, and the
            // token drops the older request.
            if (name != _shown || section == null) await ShowDetails(name);
            // Jumps to the requested section of the details panel.
            if (section != null) _details.SelectSection(section);
        }
    }

    /// <summary>
    /// Runs one self-test step, then logs its duration and how many DataGridRow containers exist,
    /// which shows whether virtualization limited row creation.
    /// </summary>
    private async Task SmokeAsync(string a)
    {
        var swT = Stopwatch.StartNew();
        try { await SmokeInner(a); }
        finally
        {
            // Waits until the dispatcher is idle so layout and row generation have finished before
            // counting.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            int rowsN = 0;
            var stk = new Stack<DependencyObject>();
            stk.Push(_list);
            // Depth-first walk of the grid's visual tree with an explicit stack.
            while (stk.Count > 0)
            {
                var n = stk.Pop();
                if (n is DataGridRow) rowsN++;
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(n); i++)
                    stk.Push(VisualTreeHelper.GetChild(n, i));
            }
            Log.Write($"Selbsttest Systeme {a}: {swT.ElapsedMilliseconds} ms, erzeugte Zeilen {rowsN}");
        }
    }

    private async Task SmokeInner(string a)
    {
        if (a.StartsWith("group:"))
        {
            // Strips "group:"; selecting the item raises SelectionChanged, which calls SetGroup.
            // An unknown mode leaves no item selected and nothing regrouped.
            _group.SelectedItem = _group.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == a[6..]);
            ResetFilters();
        }
        else if (a == "filter:crit")
        { var c = _chipList.FirstOrDefault(x => x.Facet == "prob" && x.Value == "crit"); if (c is { On: false }) c.Toggle(); }
        else if (a == "compact")
        { ResetFilters(); Settings.Detailed = false; UpdateDensityButton(); ApplyDensity(); }
        // Short pause so the step's changes start processing before the final step and the
        // measurement.
        await Task.Delay(50);
        // "group:Art" is the last step in SmokeArgs and turns detailed mode back on after
        // "compact".
        if (a == "group:Art")
        { Settings.Detailed = true; UpdateDensityButton(); ApplyDensity(); }
    }

    /// <summary>
    /// Publishes the selected names to SelectedNames for other pages.
    /// </summary>
    private void TrackSelection(object? s, SelectionChangedEventArgs e) =>
        SelectedNames = _list.SelectedItems.OfType<ServerRowVm>().Select(r => r.Name).ToList();

    private async Task ShowDetails(string name)
    {
        // Captures a new token before any await; later calls make this one stale.
        var token = ++_loadToken;
        _shown = name;
        _rows.TryGetValue(name, out var rvm);
        // The panel shows a loading state, prefilled from the row already loaded, if any.
        _details.ShowLoading(name, rvm);
        var r = await AppState.TryCall("server", new { name });
        if (token != _loadToken) return;                  // inzwischen ein anderes System gewählt
        // A null result from TryCall shows the error state for this name.
        if (r == null) { _details.ShowError(name); return; }
        // Tabs are parsed off the UI thread.
        var tabs = await Task.Run(() => UiTab.ListFrom(r["tabs"]));
        // Checked again because another selection may have happened while parsing.
        if (token != _loadToken) return;
        _details.Show(name, r["header"], tabs, rvm);
    }

    /// <summary>
    /// Command that is always executable and never raises CanExecuteChanged; used for the Ctrl+F
    /// binding.
    /// </summary>
    private sealed class RelayCommand(Action run) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => run();
    }

    // Umschaltbarer Filter-Chip mit Symbol, Beschriftung und Trefferzahl.
    private sealed class FilterChip : System.Windows.Controls.Border
    {
        /// <summary>
        /// Facet ("kind", "prob", "status", "eol", "active") and Value identify the filter entry;
        /// Refilter, ShowAsync and the self-test look chips up by them.
        /// </summary>
        public readonly string Facet;
        public readonly string Value;
        private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        private readonly TextBlock _cnt = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Margin = new Thickness(5, 0, 0, 0), Opacity = 0.7 };
        private readonly TextBlock _icon;
        /// <summary>
        /// Icon colour while the chip is off; null falls back to the normal text colour.
        /// </summary>
        private readonly Brush? _dot;

        /// <summary>
        /// Current state; changed only through Toggle or Set.
        /// </summary>
        public bool On { get; private set; }
        /// <summary>
        /// Raised only by Toggle, not by Set, so BuildChips and ResetFilters can change the look
        /// without changing filter sets.
        /// </summary>
        public event Action? Toggled;

        public FilterChip(string facet, string value, string label, string? glyph, Brush? dot, string tip)
        {
            Facet = facet;
            Value = value;
            _dot = dot;
            _text.Text = label;
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The icon is always created so Paint can colour it, but it is added only when a glyph
            // is given.
            _icon = Icons.Glyph(glyph ?? "", 11, dot, null);
            _icon.Margin = new Thickness(0, 0, 5, 0);
            _icon.VerticalAlignment = VerticalAlignment.Center;
            if (glyph != null) sp.Children.Add(_icon);
            sp.Children.Add(_text);
            sp.Children.Add(_cnt);
            Child = sp;
            CornerRadius = new CornerRadius(11);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(8, 2, 8, 2);
            Margin = new Thickness(0, 0, 4, 4);
            Cursor = Cursors.Hand;
            ToolTip = tip;
            Focusable = true;
            FocusVisualStyle = null;
            // Mouse click, Enter or Space toggle the chip; it is focusable for keyboard use.
            MouseLeftButtonUp += (_, _) => Toggle();
            KeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Space) { Toggle(); e.Handled = true; }
            };
            // Repaint on hover because the background and border depend on IsMouseOver.
            MouseEnter += (_, _) => Paint();
            MouseLeave += (_, _) => Paint();
            Paint();
        }

        /// <summary>
        /// User toggle: flips the state, repaints, then notifies the page so it can update its
        /// filter set and refilter.
        /// </summary>
        public void Toggle()
        {
            On = !On;
            Paint();
            Toggled?.Invoke();
        }

        /// <summary>
        /// Sets the state without raising Toggled.
        /// </summary>
        public void Set(bool on)
        {
            On = on;
            Paint();
        }

        // Chips ohne Treffer ausblenden, außer sie sind aktiv.
        public void SetCount(int n)
        {
            // Chips with no matches are hidden unless they are on, so an active filter can always
            // be switched off.
            _cnt.Text = n.ToString();
            Visibility = n > 0 || On ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Off and not hovered uses the card colour; hovered uses the accent colour at alpha 34 of
        /// 255 when the accent is a solid brush; on uses the full accent with white text and icon.
        /// </summary>
        private void Paint()
        {
            var accent = Theme.Accent;
            Background = On ? accent
                : !IsMouseOver ? Theme.Card
                : accent is SolidColorBrush sb ? new SolidColorBrush(Color.FromArgb(34, sb.Color.R, sb.Color.G, sb.Color.B)) : Theme.Card;
            BorderBrush = On || IsMouseOver ? accent : Theme.Line;
            _text.Foreground = On ? Brushes.White : Theme.Fore;
            _cnt.Foreground = _text.Foreground;
            _icon.Foreground = On ? Brushes.White : _dot ?? Theme.Fore;
        }
    }
}
