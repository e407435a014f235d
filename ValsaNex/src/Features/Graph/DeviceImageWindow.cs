/*
 * Lets the user pick one of the scanned device targets, attach a front-view image to it and build
 * a port calibration: one pixel rectangle per port of each plan block. Selecting a model loads the
 * target, image info, bitmap and calibration into shared fields. ShowImage pushes those fields
 * into the overlay and recomputes which buttons are enabled. A calibration comes either from
 * PortDetector or from a click sequence driven by _mb and _ms, whose clicks feed PortGrid.Compute.
 * Save stores the pending image or only the calibration through DeviceImages and then reloads from
 * there, while export and import move calibration JSON without image data.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ValsaNex.Core;
using ValsaNex.Features.Scan;
using Drawing = System.Drawing;

namespace ValsaNex.Features.Graph;

/// <summary>Gerätebild und Port-Kalibrierung – ein Fenster für alle Modelle:
/// Bild je Modell importieren, Ports automatisch erkennen oder von Hand anklicken.</summary>
public sealed class DeviceImageWindow : Window
{
    /// <summary>
    /// Only targets with a non-empty Sku are kept, and combo box items are added in this list's
    /// order, so an index into _targets is also the matching SelectedIndex.
    /// </summary>
    private readonly List<DeviceTarget> _targets;
    private DeviceTarget? _t;
    private DeviceImageInfo? _info;
    /// <summary>
    /// Image bytes that were imported but not yet saved; while set, Save goes through SaveUser and
    /// removing the own image is disabled.
    /// </summary>
    private byte[]? _pending;
    private string _pendingName = "";
    private BitmapSource? _bmp;
    /// <summary>
    /// Working calibration shown in the overlay; it can be unsaved, detected, imported or
    /// half-built by manual clicking.
    /// </summary>
    private DeviceCalibration? _cal;

    private readonly ComboBox _model = new() { MinWidth = 360, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _src = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(0, 6, 0, 6) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0), FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _err = ScanUi.Error();
    private readonly Image _img = new() { Stretch = Stretch.Uniform };
    private readonly CalOverlay _overlay = new();
    private readonly Grid _stage = new();
    private readonly Border _stageBorder;
    /// <summary>
    /// The default text "6" is also compared literally in GroupCols, where it means "no gap" for
    /// SFP/QSFP blocks.
    /// </summary>
    private readonly TextBox _groupCols = new() { Width = 36, Text = "6", VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0) };
    private readonly Button _import = ScanUi.Button(Lang.T("Bild importieren …"), false, 150);
    private readonly Button _auto = ScanUi.Button(Lang.T("Automatisch erkennen"), false, 170);
    private readonly Button _manual = ScanUi.Button(Lang.T("Ports anklicken …"), false, 150);
    private readonly Button _skip = ScanUi.Button(Lang.T("Keine Gruppenlücke"), false, 150);
    private readonly Button _save = ScanUi.Button(Lang.T("Bestätigen und speichern"), true, 190);
    private readonly Button _remove = ScanUi.Button(Lang.T("Eigenes Bild entfernen"), false, 170);
    private readonly Button _export = ScanUi.Button(Lang.T("Kalibrierung exportieren …"), false, 190);
    private readonly Button _importCal = ScanUi.Button(Lang.T("Kalibrierung importieren …"), false, 190);
    private readonly Button _close = ScanUi.Button(Lang.T("Schliessen"), false, 110);

    /// <summary>
    /// Index of the block being clicked in manual mode, -1 when no manual calibration runs; Click,
    /// Hover, Escape and the skip button all check it.
    /// </summary>
    private int _mb = -1;
    /// <summary>
    /// Step within the current block: 0 top-left of first port, 1 bottom-right of first port, 2
    /// top-left of first port after the group gap, 3 top-left of last port.
    /// </summary>
    private int _ms;
    private Point _p0;
    private Point _p1;
    /// <summary>
    /// Clicked start of the group after the gap; null when the block has no gap or the user skipped
    /// it.
    /// </summary>
    private Point? _pg;

    public DeviceImageWindow(IReadOnlyList<DeviceTarget> targets, string? selectSku = null)
    {
        _targets = targets.Where(t => !string.IsNullOrEmpty(t.Sku)).ToList();
        ScanUi.Theme(this);
        Title = Lang.T("Gerätebild"); Width = 1240; Height = 760; MinWidth = 760; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;

        var root = new DockPanel { Margin = new Thickness(18, 14, 18, 14) };

        var head = new StackPanel();
        head.Children.Add(ScanUi.Title(Lang.T("Gerätebild und Port-Kalibrierung")));
        var picker = new StackPanel { Orientation = Orientation.Horizontal };
        picker.Children.Add(new TextBlock { Text = Lang.T("Modell:"), VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) });
        picker.Children.Add(_model);
        head.Children.Add(picker);
        head.Children.Add(_src);

        var actions = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var b in new[] { _import, _auto, _manual })
        { b.Margin = new Thickness(0, 0, 8, 6); actions.Children.Add(b); }
        actions.Children.Add(new TextBlock { Text = Lang.T("Spalten je Gruppe:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 6), ToolTip = Lang.T("Ports zwischen zwei Lücken (Aruba/HPE: 6 Spalten = 12 Ports; 0 = keine Lücke)") });
        _groupCols.Margin = new Thickness(4, 0, 12, 6);
        actions.Children.Add(_groupCols);
        _skip.Margin = new Thickness(0, 0, 8, 6); _skip.Visibility = Visibility.Collapsed;
        actions.Children.Add(_skip);
        head.Children.Add(actions);
        head.Children.Add(_err);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var foot = new StackPanel();
        foot.Children.Add(_status);
        foot.Children.Add(new TextBlock
        {
            Text = "Gerätebilder stammen von den Herstellern (VisioCafe/HPE-Aruba, techspecs.ui.com, Herstellerseiten), Nutzung laut Freigabe der Hersteller; Quellen je Bild im Manifest Gerätebilder\\manifest.json",
            TextWrapping = TextWrapping.Wrap, Opacity = .65, FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 8)
        });
        var bottom = new DockPanel();
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var b in new[] { _export, _importCal, _remove }) { b.Margin = new Thickness(0, 0, 8, 0); right.Children.Add(b); }
        right.Children.Add(_save); _save.Margin = new Thickness(0, 0, 8, 0);
        right.Children.Add(_close);
        bottom.Children.Add(right);
        foot.Children.Add(bottom);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        _stage.Children.Add(_img);
        _stage.Children.Add(_overlay);
        // The Viewbox scales the stage, but image and overlay are sized in bitmap pixels, so
        // positions from the overlay are image pixel coordinates at any window size, which matches
        // how calibration rects are stored.
        _stageBorder = new Border { BorderThickness = new(1), CornerRadius = new(4), Padding = new(8), MinHeight = 160, Child = new Viewbox { Child = _stage, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both }, BorderBrush = Theme.Line };
        root.Children.Add(_stageBorder);

        Content = root;

        var withoutImage = new List<DeviceTarget>();
        foreach (var t in _targets)
        {
            bool has = DeviceImages.Get(t.Sku) != null;
            if (!has) withoutImage.Add(t);
            _model.Items.Add(new ComboBoxItem
            {
                Content = $"{t.Sku} – {t.Name}"
                    + (t.Kind == "module" ? Lang.T(" (Modul)") : t.Kind == "chassis" ? " (Chassis)" : t.Kind == "other" ? Lang.T(" (nicht im Katalog)") : "")
                    + (has ? "" : Lang.T("  · kein Bild")),
                Tag = t
            });
        }
        if (withoutImage.Count > 0)
        {
            var bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            bar.Children.Add(new TextBlock
            {
                Text = Lang.F("Modelle im Scan ohne Bild ({0}):", withoutImage.Count),
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 4)
            });
            foreach (var t in withoutImage.Take(12))
            {
                var b = new Button { Content = Lang.F("{0} importieren …", t.Sku), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4),
                    ToolTip = Lang.F("{0} – Bild (PNG/JPG) importieren; Ports danach erkennen bzw. anklicken", t.Name) };
                var tt = t;
                // Setting SelectedIndex first fires SelectionChanged and thus Select, so
                // ImportFile runs with _t already set to this target.
                b.Click += (_, _) => { var idx = _targets.IndexOf(tt); if (idx >= 0) _model.SelectedIndex = idx; ImportDialog(); };
                bar.Children.Add(b);
            }
            // Index 2 puts the bar after the title and the model picker, above the source text.
            head.Children.Insert(2, bar);
        }
        _model.SelectionChanged += (_, _) => { if (_model.SelectedItem is ComboBoxItem i && i.Tag is DeviceTarget t) Select(t); };

        _import.Click += (_, _) => ImportDialog();
        _auto.Click += (_, _) => AutoDetect();
        _manual.Click += (_, _) => StartManual();
        // Only valid in step 2: dropping the gap point and jumping to step 3 builds the block as
        // one ungrouped grid.
        _skip.Click += (_, _) => { if (_mb >= 0 && _ms == 2) { _pg = null; _ms = 3; Prompt(); } };
        _save.Click += (_, _) => Save();
        _remove.Click += (_, _) => RemoveOwn();
        _export.Click += (_, _) => ExportCal();
        _importCal.Click += (_, _) => ImportCalDialog();
        _close.Click += (_, _) => Close();
        // The overlay paints a transparent background in OnRender, so clicks anywhere on the image
        // reach it, not only on drawn marks.
        _overlay.MouseLeftButtonUp += (_, e) => Click(e.GetPosition(_overlay));
        _overlay.MouseMove += (_, e) => Hover(e.GetPosition(_overlay));
        // Escape only leaves manual mode and clears marks and preview; _cal keeps the blocks
        // clicked so far.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && _mb >= 0) { _mb = -1; _overlay.Preview = null; _overlay.Marks.Clear(); _overlay.InvalidateVisual(); _skip.Visibility = Visibility.Collapsed; Status(Lang.T("Manuelle Kalibrierung abgebrochen.")); } };

        // FindIndex gives -1 when selectSku is null or not found, which Math.Max turns into the
        // first model; setting SelectedIndex then calls Select through SelectionChanged.
        var idx = Math.Max(0, _targets.FindIndex(t => string.Equals(t.Sku, selectSku, StringComparison.OrdinalIgnoreCase)));
        if (_targets.Count > 0) _model.SelectedIndex = idx;
        else Status(Lang.T("Für diesen Switch ist kein Modell im Katalog – Gerätebilder sind nur für Katalogmodelle möglich."));
    }

    private void Status(string s) => _status.Text = s;

    /// <summary>
    /// Switching models drops a pending import and ends manual mode, then reloads image and
    /// calibration from DeviceImages; the status text covers, in order, no image, a model outside
    /// the catalog, a chassis without port blocks, and finally the calibration state.
    /// </summary>
    private void Select(DeviceTarget t)
    {
        _t = t; _pending = null; _mb = -1; _skip.Visibility = Visibility.Collapsed;
        _info = DeviceImages.Get(t.Sku);
        _bmp = _info is null ? null : DeviceImages.Bitmap(_info);
        _cal = _info?.Calibration;
        _groupCols.Text = "6";
        ShowImage();
        if (_info is null) Status(Lang.F("Kein Gerätebild für {0} (Schlüssel {1}) – „Bild importieren …“ bzw. „Gerätebilder automatisch laden …“ auf der Switch-Seite. Bis dahin bleibt die gezeichnete Front.", t.Name, DeviceKeys.Primary(t.Sku)));
        else if (t.Kind == "other") Status(Lang.T("Modell nicht im Portkatalog: das Bild wird ohne anklickbare Ports gezeigt."));
        else if (t.Blocks.Count == 0) Status(Lang.T("Chassis: die Ports liegen auf den Modulen – Module einzeln kalibrieren (Auswahl oben)."));
        else StatusCal(_cal is null ? Lang.T("Noch keine Port-Kalibrierung.") : null);
    }

    /// <summary>
    /// Every change to _t, _info, _bmp, _cal or _pending is followed by this call, which refreshes
    /// source text, overlay and button states together.
    /// </summary>
    private void ShowImage()
    {
        var info = _info;
        _src.Text = _pending is not null
            ? Lang.F("Importiert (noch nicht gespeichert): {0}", _pendingName)
            : info is null ? Lang.T("Kein Gerätebild.")
            : Lang.F("{0} · Quelle: {1}{2}{3} · Stand {4}{5}",
                info.Bundled ? "Mitgeliefert" : "Eigenes bzw. nachgeladenes Bild", info.Source,
                string.IsNullOrEmpty(info.Master) ? "" : " · " + info.Master,
                string.IsNullOrEmpty(info.Pack) ? "" : " · " + info.Pack, info.Fetched,
                string.IsNullOrEmpty(info.SourceUrl) ? "" : "\n" + info.SourceUrl);
        _img.Source = _bmp;
        // Sizing image and overlay to PixelWidth/PixelHeight makes overlay units equal image
        // pixels; without it, stored rectangles would not line up with the picture.
        if (_bmp is not null) { _img.Width = _bmp.PixelWidth; _img.Height = _bmp.PixelHeight; _overlay.Width = _bmp.PixelWidth; _overlay.Height = _bmp.PixelHeight; }
        _overlay.Blocks = _t?.Blocks;
        _overlay.Cal = _cal;
        _overlay.Preview = null;
        _overlay.Marks.Clear();
        _overlay.InvalidateVisual();
        // Port actions need both an image and at least one plan block; chassis entries and models
        // outside the catalog only get image actions.
        bool hasImg = _bmp is not null, hasPorts = hasImg && _t is { Blocks.Count: > 0 };
        _auto.IsEnabled = hasPorts;
        _manual.IsEnabled = hasPorts;
        _export.IsEnabled = hasPorts && _cal is not null;
        _importCal.IsEnabled = hasPorts;
        // A pending image enables Save even without a full calibration, but Save itself still
        // rejects an incomplete one when the model has blocks.
        _save.IsEnabled = hasImg && (_pending is not null || (hasPorts && Complete(_cal)));
        _remove.IsEnabled = _info is not null && !_info.Bundled && _pending is null;
    }

    /// <summary>
    /// Only counts are compared, not positions: a plan of blocks with 24 and 4 ports needs a
    /// calibration with two blocks holding 24 and 4 rectangles; blocks still empty from StartManual
    /// fail.
    /// </summary>
    private bool Complete(DeviceCalibration? c) =>
        c is not null && _t is not null && c.Blocks.Count == _t.Blocks.Count
        && c.Blocks.Zip(_t.Blocks).All(z => z.First.Ports.Count == z.Second.Ports.Count);

    private void StatusCal(string? prefix)
    {
        string s = prefix ?? "";
        // A confirmed calibration reports only its method; otherwise the confidence is shown as a
        // percentage and compared with DeviceImages.AutoConfidence to say whether it is used
        // automatically.
        if (_cal is not null)
            s += (s.Length > 0 ? " " : "")
                 + (_cal.Confirmed ? Lang.F("Kalibrierung bestätigt ({0}).", _cal.Method)
                    : Lang.F("Kalibrierung {0} {1:P0}{2}", _cal.Method, _cal.Confidence,
                        _cal.Confidence >= DeviceImages.AutoConfidence ? Lang.T(" – wird automatisch verwendet.") : Lang.T(" – unsicher, bitte prüfen und bestätigen bzw. Ports anklicken.")));
        Status(s);
    }

    // ---- Bild importieren ---------------------------------------------

    private void ImportDialog()
    {
        // SVG is listed in the filter only so that ImportFile can explain that it must be
        // converted first.
        var dlg = new OpenFileDialog { Title = Lang.T("Gerätebild importieren (Frontansicht)"), Filter = "Bilder (*.png;*.jpg;*.jpeg;*.svg)|*.png;*.jpg;*.jpeg;*.svg|Alle Dateien|*.*" };
        if (dlg.ShowDialog(this) == true) ImportFile(dlg.FileName);
    }

    /// <summary>
    /// Clears the error, rejects SVG by extension and other formats by content, keeps the TrimPng
    /// result (or the raw bytes when it returns null) as the pending image, and builds fresh
    /// unsaved image info for the selected target.
    /// </summary>
    internal void ImportFile(string file)
    {
        ScanUi.ShowError(_err, "");
        try
        {
            if (_t is null) return;
            if (file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            { ScanUi.ShowError(_err, Lang.T("SVG kann nicht direkt gelesen werden – bitte als PNG exportieren (z. B. im Browser „Bild speichern“ bzw. Inkscape) und dann importieren.")); return; }
            byte[] raw = File.ReadAllBytes(file);
            if (!DeviceImageFetch.IsPngOrJpeg(raw)) { ScanUi.ShowError(_err, Lang.T("Nur PNG oder JPG.")); return; }
            byte[] png = DeviceImageFetch.TrimPng(raw, 200) ?? raw;
            _pending = png; _pendingName = Path.GetFileName(file);
            _bmp = DeviceImageFetch.Load(png);
            _info = new DeviceImageInfo
            {
                Key = DeviceImages.KeyFor(_t.Sku),
                Vendor = string.IsNullOrEmpty(DeviceImageFetch.VendorOf(_t.Sku + " " + _t.Name)) ? "eigene" : DeviceImageFetch.VendorOf(_t.Sku + " " + _t.Name),
                Model = _t.Name,
                Source = Lang.T("eigenes Bild (Import)"),
                SourceUrl = _pendingName,
                Fetched = DateTime.Now.ToString("s"),
                Width = _bmp.PixelWidth, Height = _bmp.PixelHeight
            };
            // Any earlier calibration belongs to the previous image, so it is dropped before
            // detection runs on the new one.
            _cal = null;
            ShowImage();
            if (_t.Blocks.Count > 0) AutoDetect();
            else Status(Lang.T("Bild importiert – speichern übernimmt es für das Chassis."));
        }
        catch (Exception ex) { ScanUi.ShowError(_err, "Import: " + ex.Message); }
    }

    // ---- Kalibrierung: automatisch und manuell -------------------------

    internal void AutoDetect()
    {
        // Running detection also ends a manual calibration in progress; Detect returns null on
        // failure, and its detail text is shown in both cases.
        if (_bmp is null || _t is null || _t.Blocks.Count == 0) return;
        _mb = -1; _skip.Visibility = Visibility.Collapsed;
        _cal = PortDetector.Detect(_bmp, _t.Blocks, out string detail);
        ShowImage();
        StatusCal(_cal is null ? Lang.F("Ports nicht erkannt ({0}) – bitte „Ports anklicken …“.", detail) : Lang.F("Erkennung: {0}.", detail));
    }

    internal void StartManual()
    {
        if (_bmp is null || _t is null || _t.Blocks.Count == 0) return;
        // One calibration block per plan block, copying Media and Rows with empty port lists, so
        // Complete stays false until every block has been clicked.
        _cal = new DeviceCalibration { Method = "manuell", Blocks = _t.Blocks.Select(b => new DeviceCalBlock { Media = b.Media, Rows = b.Rows }).ToList() };
        _mb = 0; _ms = 0; _pg = null;
        _overlay.Cal = _cal;
        _overlay.Marks.Clear();
        Prompt();
    }

    /// <summary>
    /// Returns the column count per port group, or 0 for no gap; input that is not a number or is
    /// negative falls back to 6.
    /// </summary>
    private int GroupCols(SwitchModels.PlanBlock b)
    {
        if (!int.TryParse(_groupCols.Text, out int c) || c < 0) c = 6;
        bool qsfp = b.Media is "sfp" or "sfp+" or "sfp28" or "sfp56" or "qsfp+" or "qsfp28";
        // Ports per row: with 2 rows, 48 ports give 24 and 25 ports give 13.
        int perRow = b.Rows == 2 ? (b.Ports.Count + 1) / 2 : b.Ports.Count;
        // For SFP/QSFP media the untouched default "6" counts as no gap; any other typed value is
        // still applied.
        if (qsfp && _groupCols.Text == "6") return 0;
        // A group as wide as the row or wider means no gap: 6 columns on a 24-wide row give 6,
        // while 24 gives 0.
        return c < perRow ? c : 0;
    }

    private void Prompt()
    {
        var b = _t!.Blocks[_mb];
        // With two rows and an odd count the last port of the lower row is used: for 25 ports the
        // index is 23 rather than 24.
        string first = b.Ports[0].Name, last = b.Ports[b.Rows == 2 && b.Ports.Count % 2 == 1 ? b.Ports.Count - 2 : b.Ports.Count - 1].Name;
        string what = $"Block {_mb + 1} von {_t.Blocks.Count} ({b.Ports.Count}× {b.Media}, {(b.Rows == 2 ? Lang.T("2 Reihen – oben ungerade, unten gerade") : Lang.T("1 Reihe"))}): ";
        int cols = GroupCols(b);
        _skip.Visibility = _ms == 2 ? Visibility.Visible : Visibility.Collapsed;
        string how = _ms switch
        {
            0 => Lang.F("linke obere Ecke von Port {0} anklicken.", first),
            1 => Lang.F("rechte untere Ecke von Port {0} anklicken.", first),
            2 => Lang.F("linke obere Ecke von Port {0} (erster Port nach der Lücke, {1} Spalten je Gruppe) anklicken – oder „Keine Gruppenlücke“.", b.Ports[Math.Min(b.Ports.Count - 1, cols * b.Rows)].Name, cols),
            _ => Lang.F("linke obere Ecke des letzten Ports {0}{1} anklicken (Vorschau folgt der Maus). Esc bricht ab.", last, b.Rows == 2 ? " (untere Reihe)" : ""),
        };
        Status(what + how);
    }

    /// <summary>
    /// Advances the click sequence: step 0 stores the top-left corner, step 1 the bottom-right,
    /// step 2 the gap start, and the final step builds the grid for the block and moves on.
    /// </summary>
    internal void Click(Point pt)
    {
        if (_mb < 0 || _t is null) return;
        var b = _t.Blocks[_mb];
        switch (_ms)
        {
            case 0: _p0 = pt; _ms = 1; _overlay.Marks.Add(pt); break;
            case 1:
                // The second corner must lie strictly right of and below the first, otherwise the
                // first port rectangle would have no positive size; the step stays at 1.
                if (pt.X <= _p0.X || pt.Y <= _p0.Y)
                { Status(Lang.T("Die rechte untere Ecke muss rechts unterhalb der linken oberen liegen – bitte erneut.")); return; }
                _p1 = pt; _overlay.Marks.Add(pt);
                // Step 2 is only asked for when GroupCols reports a gap.
                _ms = GroupCols(b) > 0 ? 2 : 3;
                break;
            case 2: _pg = pt; _overlay.Marks.Add(pt); _ms = 3; break;
            default:
                // Each grid rect is stored as [x, y, width, height], the layout CalOverlay and the
                // export use.
                _cal!.Blocks[_mb].Ports = Grid(b, pt).Select(r => new[] { r.X, r.Y, r.Width, r.Height }).ToList();
                _overlay.Preview = null; _overlay.Marks.Clear();
                _mb++; _ms = 0; _pg = null;
                if (_mb >= _t.Blocks.Count)
                {
                    // After the last block manual mode ends with confidence 1.0 and still
                    // unconfirmed, and ShowImage re-enables Save now that Complete holds.
                    _mb = -1; _skip.Visibility = Visibility.Collapsed;
                    _cal.Confidence = 1.0; _cal.Confirmed = false;
                    ShowImage();
                    Status(Lang.T("Alle Blöcke kalibriert – Vorschau prüfen und „Bestätigen und speichern“."));
                    return;
                }
                break;
        }
        _overlay.InvalidateVisual();
        Prompt();
    }

    /// <summary>Raster aus den Klicks (erster Port, optional erster Port nach der Lücke, letzter Port).</summary>
    private List<Rect> Grid(SwitchModels.PlanBlock b, Point last)
    {
        // The first port comes from the two corner clicks; the last port reuses its size at the
        // clicked point, so only its top-left corner is needed.
        var first = new Rect(_p0, _p1);
        var lastR = new Rect(last.X, last.Y, first.Width, first.Height);
        int cols = GroupCols(b);
        // Without a gap no group point is passed and 1000 is given as the group width instead of
        // 0.
        return PortGrid.Compute(b.Ports.Count, b.Rows, first, lastR, cols > 0 ? _pg : null, cols > 0 ? cols : 1000);
    }

    private void Hover(Point pt)
    {
        // The preview only follows the mouse during the last step of a block.
        if (_mb < 0 || _ms != 3) return;
        _overlay.Preview = Grid(_t!.Blocks[_mb], pt);
        _overlay.InvalidateVisual();
    }

    // ---- Speichern, Entfernen, Export ---------------------------------

    internal bool Save()
    {
        ScanUi.ShowError(_err, "");
        try
        {
            if (_info is null || _bmp is null) return false;
            if (_t!.Blocks.Count > 0 && !Complete(_cal))
            { ScanUi.ShowError(_err, Lang.T("Kalibrierung unvollständig – erst erkennen bzw. Ports anklicken.")); return false; }
            if (_cal is not null) { _cal.Confirmed = true; if (!_cal.Method.Contains("bestätigt")) _cal.Method = _cal.Method == "auto" ? "auto, bestätigt" : _cal.Method; }
            _info.Calibration = _cal;
            // A pending import writes image and info together; otherwise only the calibration of
            // the existing image is stored.
            if (_pending is not null)
            {
                DeviceImages.SaveUser(_info, _pending);
                _pending = null;
            }
            else DeviceImages.SaveCalibration(_info);
            // Reloading from DeviceImages makes the window show what was actually stored; if Get
            // returns null the current bitmap is kept.
            _info = DeviceImages.Get(_t.Sku);
            _bmp = _info is null ? _bmp : DeviceImages.Bitmap(_info);
            _cal = _info?.Calibration;
            ShowImage();
            Status(Lang.F("Gespeichert im Datenordner ({0}). Die Frontansicht nutzt das Bild in „Foto mit Ports“ bzw. „Nur Foto“.", DeviceImages.UserFolder));
            return true;
        }
        catch (Exception ex) { ScanUi.ShowError(_err, Lang.F("Speichern: {0}", ex.Message)); return false; }
    }

    /// <summary>
    /// After removal, Select reloads the model, so a non-null _info in the status check means a
    /// bundled image applies again.
    /// </summary>
    private void RemoveOwn()
    {
        if (_info is null || _info.Bundled) return;
        DeviceImages.RemoveUser(_info.Key);
        Select(_t!);
        Status(Lang.F("Eigenes Bild entfernt{0}", _info is not null ? Lang.T(" – das mitgelieferte Bild gilt wieder.") : "."));
    }

    /// <summary>Kalibrierung ohne Bild exportieren.</summary>
    internal void ExportCal(string? file = null)
    {
        if (_info is null || _cal is null) return;
        if (file is null)
        {
            var dlg = new SaveFileDialog { Title = Lang.T("Kalibrierung exportieren (ohne Bild)"), Filter = "Kalibrierung (*.json)|*.json", FileName = "Kalibrierung_" + _info.Key + ".json" };
            if (dlg.ShowDialog(this) != true) return;
            file = dlg.FileName;
        }
        var copy = new DeviceImageInfo { Key = _info.Key, Model = _info.Model, Width = _bmp!.PixelWidth, Height = _bmp.PixelHeight, Calibration = _cal };
        try { File.WriteAllText(file, DeviceImages.SerializeCalibration(copy)); }
        catch (Exception ex) { ScanUi.ShowError(_err, "Export: " + ex.Message); return; }
        Status(Lang.F("Kalibrierung exportiert: {0}", file));
    }

    private void ImportCalDialog()
    {
        var dlg = new OpenFileDialog { Title = Lang.T("Kalibrierung importieren"), Filter = "Kalibrierung (*.json)|*.json" };
        if (dlg.ShowDialog(this) == true) ImportCal(dlg.FileName);
    }

    /// <summary>
    /// Accepts a calibration only for the same key after KeyFor normalisation, ignoring case, and
    /// only if its block and port counts match the plan.
    /// </summary>
    internal bool ImportCal(string file)
    {
        ScanUi.ShowError(_err, "");
        try
        {
            string json = File.ReadAllText(file);
            var cal = DeviceImages.ParseCalibration(json, out string key);
            using var doc = JsonDocument.Parse(json);
            // The width is read again from the raw JSON; if it is missing the current bitmap width
            // is used, which gives a scale of 1.
            double w = doc.RootElement.TryGetProperty("width", out var wp) ? wp.GetDouble() : _bmp!.PixelWidth;
            if (!string.Equals(DeviceImages.KeyFor(key), DeviceImages.KeyFor(_t!.Sku), StringComparison.OrdinalIgnoreCase))
            { ScanUi.ShowError(_err, Lang.F("Die Kalibrierung gehört zu {0}, nicht zu {1}.", key, _t.Sku)); return false; }
            if (!Complete(cal)) { ScanUi.ShowError(_err, Lang.T("Die Portblöcke der Kalibrierung passen nicht zum Katalogmodell.")); return false; }
            // All four values of every rect are scaled by the width ratio alone: exported at 2000
            // px and loaded on 1000 px gives 0.5, turning [100, 40, 30, 20] into [50, 20, 15, 10].
            double scale = w > 0 ? _bmp!.PixelWidth / w : 1;
            if (Math.Abs(scale - 1) > 0.001)
                foreach (var b in cal.Blocks)
                    for (int i = 0; i < b.Ports.Count; i++)
                        b.Ports[i] = b.Ports[i].Select(v => v * scale).ToArray();
            // Imported calibrations must be confirmed again by saving.
            cal.Confirmed = false;
            _cal = cal;
            ShowImage();
            StatusCal(Lang.T("Kalibrierung importiert – prüfen und speichern."));
            return true;
        }
        catch (Exception ex) { ScanUi.ShowError(_err, "Import: " + ex.Message); return false; }
    }

    // ---- Anklick-Overlay ----------------------------------------------

    private sealed class CalOverlay : FrameworkElement
    {
        public DeviceCalibration? Cal;
        public List<SwitchModels.PlanBlock>? Blocks;
        public List<Rect>? Preview;
        public readonly List<Point> Marks = new();
        private static readonly Color[] Cols = { Color.FromRgb(0, 230, 118), Color.FromRgb(255, 64, 129), Color.FromRgb(0, 229, 255), Color.FromRgb(255, 171, 0) };

        public CalOverlay() => Cursor = System.Windows.Input.Cursors.Cross;

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // Line width grows with image width, at least 1.5: a 2100 px wide image draws with 3.
            double sw = Math.Max(1.5, ActualWidth / 700);
            if (Cal is not null)
                for (int bi = 0; bi < Cal.Blocks.Count; bi++)
                {
                    // Blocks cycle through the four colours, so a fifth block reuses the first
                    // colour.
                    var pen = new Pen(new SolidColorBrush(Cols[bi % Cols.Length]), sw);
                    var fill = new SolidColorBrush(Color.FromArgb(50, Cols[bi % Cols.Length].R, Cols[bi % Cols.Length].G, Cols[bi % Cols.Length].B));
                    var ports = Cal.Blocks[bi].Ports;
                    for (int pi = 0; pi < ports.Count; pi++)
                    {
                        var r = new Rect(ports[pi][0], ports[pi][1], ports[pi][2], ports[pi][3]);
                        dc.DrawRectangle(fill, pen, r);
                        // Labels use the plan port name when block and port index exist in Blocks,
                        // else the 1-based position.
                        string label = Blocks is not null && bi < Blocks.Count && pi < Blocks[bi].Ports.Count ? Blocks[bi].Ports[pi].Name : (pi + 1).ToString();
                        // Label size is 32 % of the port height, at least 8.
                        var ft = GfxUi.Text(label, Math.Max(8, r.Height * .32), Brushes.White, true, 1);
                        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), null, new Rect(r.X + 1, r.Y + 1, ft.Width + 4, ft.Height));
                        dc.DrawText(ft, new Point(r.X + 3, r.Y + 1));
                    }
                }
            if (Preview is not null)
            {
                var pen = new Pen(Brushes.Yellow, sw) { DashStyle = DashStyles.Dash };
                foreach (var r in Preview) dc.DrawRectangle(null, pen, r);
            }
            foreach (var m in Marks) dc.DrawEllipse(Brushes.Yellow, new Pen(Brushes.Black, sw * .6), m, sw * 2.5, sw * 2.5);
        }
    }

    // ---- Selbsttest: Import, Kalibrierung, Export, Import, Entfernen ----

    internal static async Task SelfTestAsync(Window? owner, string dir)
    {
        var log = new List<string>();
        try
        {
            var fixedModel = SwitchModels.FindFixed("JL256A")!;
            // Plan ports are named with their numbers from b.First onward, b.Count of them.
            var blocks = fixedModel.Blocks.Select(b => new SwitchModels.PlanBlock(b.Media, b.Rows, Enumerable.Range(b.First, b.Count).Select(n => new SwitchModels.PlanPort(n.ToString(), b.Media, b.Poe)).ToList())).ToList();
            var png = DeviceImageTests.Synthetic(blocks, false, out var truth);
            string impPng = Path.Combine(dir, "synth_JL256A_import.png");
            File.WriteAllBytes(impPng, png);
            var win = new DeviceImageWindow(new[] { new DeviceTarget("JL256A", fixedModel.Name, blocks, "switch") }) { Owner = owner };
            win.Show();
            await Task.Delay(200);

            // Pfad 1: Bild importieren, anschließend automatisch erkennen
            win.ImportFile(impPng);
            log.Add(Lang.F("Import + Erkennung: {0:P0} – {1}", win._cal?.Confidence, win._status.Text));
            await ScanSelfTest.Snap(win, Path.Combine(dir, "dlg_geraetebild_auto.png"));

            // Pfad 2: alle Blöcke von Hand anklicken
            win.StartManual();
            for (int bi = 0; bi < blocks.Count; bi++)
            {
                var g = truth[bi];
                win.Click(new Point(g[0].X, g[0].Y));
                win.Click(new Point(g[0].Right, g[0].Bottom));
                // Mirrors Prompt: the gap click goes to index GroupCols × rows, clamped to the
                // last port.
                if (win._ms == 2) { var p = g[Math.Min(g.Count - 1, win.GroupCols(blocks[bi]) * blocks[bi].Rows)]; win.Click(new Point(p.X, p.Y)); }
                // Mirrors the last-port index from Prompt, including the lower-row case for odd
                // counts.
                var last = g[blocks[bi].Rows == 2 && g.Count % 2 == 1 ? g.Count - 2 : g.Count - 1];
                // Hovering first sets the preview grid so the snapshot of the last block shows it.
                win.Hover(new Point(last.X, last.Y));
                if (bi == blocks.Count - 1) await ScanSelfTest.Snap(win, Path.Combine(dir, "dlg_geraetebild_manuell_vorschau.png"));
                win.Click(new Point(last.X, last.Y));
            }
            int eq = 0, tot = 0;
            for (int bi = 0; bi < blocks.Count; bi++)
                for (int i = 0; i < truth[bi].Count; i++)
                { tot++; var a = win._cal!.Blocks[bi].Ports[i]; var te = truth[bi][i]; if (Math.Abs(a[0] - te.X) < 2 && Math.Abs(a[1] - te.Y) < 2) eq++; }
            log.Add(Lang.F("Manuelle Kalibrierung: {0} von {1} Ports exakt", eq, tot));
            await ScanSelfTest.Snap(win, Path.Combine(dir, "dlg_geraetebild_manuell.png"));

            // Pfad 3: Speichern, Export, Import, Entfernen (nur mit Test-Datenordner)
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VALSANEX_DATADIR")))
            {
                bool saved = win.Save();
                var inf = DeviceImages.Get("JL256A");
                log.Add(Lang.F("Speichern: {0}, im Datenordner: {1}, bestätigt: {2}", saved, inf is not null && !inf.Bundled, inf?.Calibration?.Confirmed));
                string exp = Path.Combine(dir, "Kalibrierung_JL256A.json");
                win.ExportCal(exp);
                string json = File.ReadAllText(exp);
                log.Add(Lang.F("Export: {0} Zeichen, ohne Bilddaten: {1}", json.Length, !json.Contains("iVBOR")));
                log.Add($"Import: {win.ImportCal(exp)}");
                DeviceImages.RemoveUser("JL256A");
                // A null result from Get after removal also counts as true through the ??
                // fallback.
                log.Add(Lang.F("Entfernt: {0}", DeviceImages.Get("JL256A")?.Bundled ?? true));
            }
            else log.Add(Lang.T("Speichern übersprungen (kein Test-Datenordner VALSANEX_DATADIR)"));
            win.Close();
        }
        catch (Exception ex) { log.Add(Lang.F("FEHLER {0}", ex)); }
        File.WriteAllLines(Path.Combine(dir, "geraetebild_fenster.txt"), log);
        Log.Write("Gerätebild-Fenster-Test: " + string.Join(" | ", log));
    }
}
