/*
 * Draws a switch's ports as a WPF element, either as a scaled front-panel picture or as wrapped
 * coloured tiles, and raises an event when a port is clicked. Callers supply the ports, the model
 * and hardware details, and the display filters through the setters, and each setter invalidates
 * measure, render or both. MeasureOverride chooses the layout: ArrangeFront turns a catalog plan
 * (or a generic fallback) into a Rect per PortVm plus shared lookup sets, units, slots and
 * recesses, while Arrange lays out tiles when the front view is off. OnRender draws only from
 * those rects and sets, the front view through a cached frozen static drawing with per-port state
 * on top. Hit-testing reuses the same rects, so a port is clickable only after a layout pass has
 * placed it.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNex.Core;

namespace ValsaNex.Features.Graph;

/// <summary>
/// Switch port panel as a WPF framework element. The front view lays the ports out from the
/// switch model catalog (stack members, chassis slots, uplink modules), drawn or on a device
/// photo; without a catalog entry a generic front face is drawn. With the front view off the
/// ports are shown as tiles in bricks of 12.
/// </summary>
public sealed class SwitchPanel : FrameworkElement
{
	/// <summary>
	/// The reported ports. Each layout pass writes every port's Rect, and rendering and hit-testing
	/// both read it, so the list and its rects must stay in step.
	/// </summary>
	List<PortVm> _ports = new();
	/// <summary>
	/// Key into each port's Colors dictionary. The value "status" also decides whether a port
	/// counts as lit by link state rather than by being enabled, and it enables the auth markers.
	/// </summary>
	string _mode = "status";
	/// <summary>
	/// Pixels per device-independent pixel, used for text rendering and as part of the
	/// static-drawing cache key. It is refreshed on load and on every render.
	/// </summary>
	double _dpi = 1;
	/// <summary>
	/// Tile-view geometry. A full brick of 12 is 6 columns of TW+Gap, which is 6 × 68 = 408 px wide
	/// and 2 × 50 = 100 px high before the label area.
	/// </summary>
	const double TW = 64, TH = 46, Gap = 4;
	const double GroupGap = 22, BlockGap = 10, Pad = 12;
	string? _vlan;
	string? _find;
	string? _selected;
	PortVm? _hover;
	/// <summary>
	/// Tooltip helper bound to this element. Mouse move updates it with the hovered port's Tip, and
	/// leaving or clicking hides it.
	/// </summary>
	readonly HoverTip _tip;
	/// <summary>
	/// Group captions with their tile-view positions. Arrange fills this list and OnRender draws it
	/// in the tile path only.
	/// </summary>
	readonly List<(string Text, Point Pos)> _groupLabels = new();
	/// <summary>
	/// Unscaled size from the last layout pass. The front view keys its cache on it and places the
	/// note line relative to its height.
	/// </summary>
	Size _natural;

	public event Action<PortVm>? PortClicked;

	public string? SelectedPort => _selected;

	public SwitchPanel()
	{
		_tip = new HoverTip(this);
		// DPI is only known once the element is in a visual tree, so it is read on Loaded and
		// again in OnRender.
		Loaded += (_, _) => _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
		// When device images change, the reset runs through the element's Dispatcher. It drops the
		// cached static face and re-measures, so ArrangeFront resolves the images again.
		DeviceImages.Changed += () => Dispatcher.BeginInvoke(() =>
		{
			_static = null; InvalidateMeasure(); InvalidateVisual();
		});
	}

	/// <summary>
	/// A null list becomes empty. Selection and hover are cleared because they point at ports of
	/// the previous list.
	/// </summary>
	public void SetPorts(List<PortVm> ports)
	{
		_ports = ports ?? new();
		_selected = null; _hover = null;
		InvalidateMeasure();
		InvalidateVisual();
	}

	/// <summary>
	/// Only a redraw is needed: the mode changes colours and lit state, never positions.
	/// </summary>
	public void SetMode(string mode)
	{
		_mode = mode ?? "status";
		InvalidateVisual();
	}

	/// <summary>
	/// Front view versus tile view. MeasureOverride, OnRender and Hit all branch on this flag
	/// together with a non-empty port list.
	/// </summary>
	bool _front = true;
	string _model = "", _brand = "";
	/// <summary>
	/// _scale is set in MeasureOverride and applied as a transform when rendering and as a divisor
	/// when hit-testing. _maxFrontH is the height limit used in that fit.
	/// </summary>
	double _scale = 1, _maxFrontH = double.PositiveInfinity;
	/// <summary>
	/// Ports in front-view drawing and hit order. This list includes placeholders for planned ports
	/// the switch did not report, so it can differ from _ports.
	/// </summary>
	List<PortVm> _frontPorts = new();
	readonly List<FrontUnit> _units = new();               // per physical switch/VC member
	/// <summary>
	/// Classification sets filled during layout. _sfp marks ports drawn as cages, _qsfp marks the
	/// wide cages among them, and _topRow marks ports whose labels and LEDs go above rather than
	/// below.
	/// </summary>
	readonly HashSet<PortVm> _sfp = new();
	readonly HashSet<PortVm> _qsfp = new();
	readonly HashSet<PortVm> _topRow = new();
	/// <summary>
	/// Front-face geometry: port width and height, column pitch, row gap, the extra gap after every
	/// 6 columns, ear width, the left and right panel margins, and the top and bottom padding.
	/// </summary>
	const double FPW = 29, FPH = 23, FCol = 32, FRowGap = 5, FBlock = 10, FEar = 16, FLeft = 112, FRight = 64, FTop = 17, FBottom = 17;
	const double SlotLetterW = 34, SlotGap = 8, ChassisHead = 30, MmH = 38;
	readonly List<FrontSlot> _slots = new();              // modular chassis
	/// <summary>
	/// Dark backgrounds behind groups of jacks or cage rows. AddRecesses fills this list and
	/// RenderStatic draws it before the ports.
	/// </summary>
	readonly List<Rect> _recesses = new();
	readonly HashSet<PortVm> _onPhoto = new();            // ports placed on the device image
	// Every rendered chassis, switch and module, once per SKU.
	readonly List<(string Sku, string Name, List<SwitchModels.PlanBlock> Blocks, string Kind)> _models = new();
	/// <summary>
	/// Read-only view of the catalogued chassis, switches and modules found in the last front
	/// layout. Entries are unique per SKU.
	/// </summary>
	public IReadOnlyList<(string Sku, string Name, List<SwitchModels.PlanBlock> Blocks, string Kind)> Models => _models;
	Rect _chassisBox = Rect.Empty;
	string _chassisTitle = "";
	BitmapSource? _chassisPhoto;
	Rect _chassisPhotoRect = Rect.Empty;
	bool _chassisComposite;               // device image with the modules composited in
	string _note = "";
	/// <summary>
	/// Installed modules parsed from show-modules output, keyed case-insensitively. They are passed
	/// to the catalog when the plan is built.
	/// </summary>
	Dictionary<string, string> _modules = new(StringComparer.OrdinalIgnoreCase);
	Dictionary<string, string>? _memberModels;
	string _modulesChassis = "";
	/// <summary>
	/// Frozen drawing of the front face without port states. Setting it to null forces RenderFront
	/// to rebuild it.
	/// </summary>
	DrawingGroup? _static;

	/// <summary>
	/// Switching between front and tile view needs a new layout, because the two views give each
	/// port a different Rect.
	/// </summary>
	public bool Front
	{
		get => _front;
		set
		{
			_front = value;
			InvalidateMeasure();
			InvalidateVisual();
		}
	}

	/// <summary>
	/// Labels starting with "Mitglied" are shown unchanged. Any other group label gets a "Modul "
	/// prefix, so "2" becomes "Modul 2".
	/// </summary>
	static string GroupTitle(string g) => g.StartsWith("Mitglied", StringComparison.Ordinal) ? g : $"Modul {g}";

	/// <summary>
	/// Derives the brand text and brand colour from the model string. Known brand keys map to fixed
	/// display texts, and cisco gets a fixed colour instead of the brand's own hex. With no match,
	/// the brand is empty and the brush is a light default.
	/// </summary>
	public void SetModel(string model)
	{
		_model = model ?? "";
		var brand = BrandIcons.Match(_model);
		_brand = brand == null ? "" : brand.Key switch { "aruba" => "aruba", "hpe" => "HPE", "hp" => "HP", "cisco" => "CISCO", "ubiquiti" => "UniFi", _ => brand.Title };
		_brandBrush = brand == null ? Theme.Brush("#ECEFF1") : Theme.Brush(brand.Key == "cisco" ? "#1BA0D7" : brand.Hex);
		InvalidateMeasure();
		InvalidateVisual();
	}

	Brush? _brandBrush;
	string _view = "drawn";                           // drawn | photo | photoPorts

	/// <summary>Front-face photo view: "drawn" (line art), "photo" (device image), "photoPorts" (hybrid: image + drawn ports).</summary>
	public string View
	{
		get => _view;
		set
		{
			var v = value == "photoPorts" || value == "photo" ? value : "drawn";
			if (v == _view) return;
			_view = v;
			_static = null;
			InvalidateMeasure();
			InvalidateVisual();
		}
	}

	/// <summary>
	/// Face style per model and brand. ArrangeFront re-resolves it on every front layout.
	/// </summary>
	SwitchFace.Style _style = SwitchFace.For("", "");         // brand colour/material style
	/// <summary>
	/// Key of the cached static drawing: view, DPI and natural size. It is compared in RenderFront.
	/// </summary>
	string _staticKey = "";

	/// <summary>
	/// An empty string becomes null and is handed to PortVm.InVlan as the VLAN filter.
	/// </summary>
	public void SetVlan(string vlan)
	{
		_vlan = string.IsNullOrEmpty(vlan) ? null : vlan;
		InvalidateVisual();
	}

	/// <summary>
	/// The search text is stored trimmed and lowercased, so it can be compared with the lowercase
	/// Search text of each port. Blank input clears the filter.
	/// </summary>
	public void SetFind(string text)
	{
		_find = string.IsNullOrWhiteSpace(text) ? null : text.Trim().ToLowerInvariant();
		InvalidateVisual();
	}

	/// <summary>
	/// Selection is by port name and is not checked against the port list. A name that matches no
	/// port simply highlights nothing.
	/// </summary>
	public void Select(string port)
	{
		_selected = port;
		InvalidateVisual();
	}

	/// <summary>
	/// A port passes only if it is in the active VLAN and matches the search. A search of fewer
	/// than 2 characters counts as no search, so a single typed character does not dim everything.
	/// </summary>
	bool Matches(PortVm p)
	{
		if (!p.InVlan(_vlan)) return false;
		if (_find == null) return true;
		if (_find.Length < 2) return true;
		if (p.Search.Contains(_find)) return true;
		// match a MAC given in Cisco (aaaa.bbbb.cccc) or dashed (aa-bb-…) form
		var digits = new string(_find.Where(Uri.IsHexDigit).ToArray());
		// Example: "aabb.ccdd.eeff" keeps only hex digits, giving "aabbccddeeff". This is then
		// looked up in Search with colons and dashes removed. Fewer than 4 hex digits never match
		// this way.
		return digits.Length >= 4 && p.Search.Replace(":", "").Replace("-", "").Contains(digits);
	}

	/// <summary>Lays the ports out in bricks of 12 (two rows of six), groups separated.
	/// Returns the required size of the panel.</summary>
	Size Arrange(double maxWidth)
	{
		_groupLabels.Clear();
		// x and y walk the bricks left to right and wrap downward. rowHeight is the tallest brick
		// on the current line, and panelWidth is the widest line so far.
		double x = Pad, y = Pad, rowHeight = 0, panelWidth = 0;
		bool hasGroups = _ports.Any(p => !string.IsNullOrEmpty(p.Group));   // group labels above the bricks
		// Each brick is two tile rows, each with its trailing gap, plus 16 px for group labels
		// when any port has a group.
		double copperH = 2 * (TH + Gap) + (hasGroups ? 16 : 0);

		// Port groups are ordered by their Gi key, and each group starts a new sequence of bricks.
		var byGi = _ports.GroupBy(p => p.Gi).OrderBy(g => g.Key);
		foreach (var gi in byGi)
		{
			var ordered = gi.OrderBy(p => p.Idx).ToList();
			for (int i = 0; i < ordered.Count; i += 12)
			{
				var brick = ordered.Skip(i).Take(12).ToList();
				// Columns are counted in port pairs. A brick of 5 ports has (5+1)/2 = 3 columns,
				// so it is 3 × 68 = 204 px wide.
				double bw = ((brick.Count + 1) / 2) * (TW + Gap);
				// The wrap happens only when the brick is not already at the line start. A brick
				// wider than the whole panel is therefore still placed, alone on its own line.
				if (x > Pad && x + bw > maxWidth - Pad)
				{
					x = Pad;
					y += rowHeight + Pad;
					rowHeight = 0;
				}
				double rowTop = y + (hasGroups ? 16 : 0);   // 16 px label area
				// Only a group's first brick carries its caption, at the label area above it.
				if (i == 0 && !string.IsNullOrEmpty(brick[0].Group))
					_groupLabels.Add((GroupTitle(brick[0].Group), new Point(x, y)));

				for (int k = 0; k < brick.Count; k++)
				{
					// Ports fill columns top then bottom. Index 0 is column 0 top, index 1 is
					// column 0 bottom, and index 2 is column 1 top.
					brick[k].Rect = new Rect(x + (k / 2) * (TW + Gap), rowTop + (k % 2) * (TH + Gap), TW, TH);
				}
				x += bw + BlockGap;
				rowHeight = Math.Max(rowHeight, copperH);
				panelWidth = Math.Max(panelWidth, x - BlockGap);
			}
			// After each group, x moves by one extra Pad, so groups sit further apart than bricks
			// within a group.
			x += Pad;   // extra gap between the switch modules
		}

		// With no ports the size is fixed at 300 × 60 for the placeholder text. Otherwise the
		// trailing Gap counted inside copperH is subtracted from the height.
		return _ports.Count == 0 ? new Size(300, 60) : new Size(panelWidth + Pad, y + rowHeight + Pad - Gap);
	}

	/// <summary>Height available for the front view; the front is scaled to fit the width and
	/// this height (between 30 % and 125 %).</summary>
	public double MaxFrontHeight
	{
		get => _maxFrontH;
		set
		{
			// Changes of 1 px or less are ignored and do not trigger a new measure pass.
			if (Math.Abs(_maxFrontH - value) > 1)
			{
				_maxFrontH = value;
				InvalidateMeasure();
			}
		}
	}

	/// <summary>
	/// An unbounded width, as inside a horizontal scroller, is treated as 4000 px. Example: a
	/// natural size of 1000 × 200 with 800 px available and a 300 px height limit gives fit =
	/// min(0.8, 1.5) = 0.8, so the element measures 800 × 160. The fit is clamped to 0.3–1.25.
	/// </summary>
	protected override Size MeasureOverride(Size a)
	{
		double avail = double.IsInfinity(a.Width) ? 4000 : a.Width;
		if (_front && _ports.Count > 0)
		{
			_natural = ArrangeFront();
			double fit = Math.Min(avail / _natural.Width, MaxFrontHeight / _natural.Height);
			_scale = Math.Min(1.25, Math.Max(0.3, fit));
			return new Size(_natural.Width * _scale, _natural.Height * _scale);
		}
		_scale = 1;
		// The tile view is never scaled. Its bricks wrap at the available width instead.
		_natural = Arrange(avail);
		return _natural;
	}

	/// <summary>
	/// The element takes whatever size it is given, and rendering scales to _scale from the measure
	/// pass.
	/// </summary>
	protected override Size ArrangeOverride(Size s) => s;

	/// <summary>Installed modules (show-modules output) and the models of the stack members,
	/// used to look up the front layout.</summary>
	public void SetHardware(string showModules, Dictionary<string, string>? memberModels)
	{
		// ParseShowModules also returns the chassis name, which ArrangeFront adds to the catalog
		// lookup key.
		_modules = SwitchModels.ParseShowModules(showModules, out _modulesChassis);
		_memberModels = memberModels;
		InvalidateMeasure();
		InvalidateVisual();
	}

	/// <summary>Number of SFP ports at the end of a group: the remainder over full 24-port
	/// blocks, or the count named in the model ("4SFP", "4x SFP+").</summary>
	int SfpCount(int ports)
	{
		if (ports > 8)
		{
			int rest = ports % 24;
			if (rest > 0 && rest <= 8) return rest;
		}
		var m = Regex.Match(_model, @"(\d+)\s*-?\s*(?:x\s*)?SFP", RegexOptions.IgnoreCase);
		if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0 && n < ports && (ports - n) % 8 == 0)
			return n;
		return 0;
	}

	/// <summary>
	/// Media kinds drawn as transceiver cages instead of RJ45 jacks.
	/// </summary>
	static bool IsCage(string media) => media is "sfp" or "sfp+" or "qsfp" or "sfp28" or "sfp56" or "qsfp+" or "qsfp28";

	/// <summary>
	/// The QSFP kinds among the cages, which use wider cages and a wider pitch.
	/// </summary>
	static bool IsWide(string media) => media == "qsfp+" || media == "qsfp28" || media == "qsfp";

	/// <summary>Device photo for a SKU and its port calibration (null when the calibration does
	/// not match the planned blocks). Adds a note when the photo is missing or unusable.</summary>
	(BitmapSource? Bitmap, DeviceCalibration? Cal) PhotoFor(string? sku, List<SwitchModels.PlanBlock> blocks, List<string> notes)
	{
		if (_view == "drawn" || string.IsNullOrEmpty(sku)) return default;
		DeviceImageInfo? info = null;
		string why = "";
		try
		{
			info = DeviceImages.Resolve(sku, out why);
		}
		catch (Exception ex)
		{
			Log.Write("Gerätebild: " + ex.Message);
		}
		if (info == null)
		{
			notes.Add(Lang.F("{0} – gezeichnet (Gerätebild … → importieren)", why.Length > 0 ? why : Lang.F("Kein Gerätebild für {0}", sku)));
			return default;
		}
		var cal = info.Calibration;
		bool calibrated = info.Usable && blocks.Count > 0 && cal.Blocks.Count == blocks.Count &&
			cal.Blocks.Zip(blocks).All(t => t.First.Ports.Count == t.Second.Ports.Count);
		var bmp = DeviceImages.Bitmap(info);
		if (bmp == null)
		{
			notes.Add(Lang.F("{0}: Gerätebild nicht lesbar – gezeichnet", sku));
			return default;
		}
		if (!calibrated && blocks.Count > 0)
			notes.Add(_view == "photoPorts"
				? Lang.F("{0}: Ports im Gerätebild nicht kalibriert – Ports darunter gezeichnet (Gerätebild … → kalibrieren)", sku)
				: Lang.F("{0}: Ports im Gerätebild nicht kalibriert – nicht anklickbar", sku));
		return (bmp, calibrated ? cal : null);
	}

	/// <summary>
	/// Display width by aspect ratio: wider than 6:1 gives 1120, wider than 3:1 gives 720,
	/// otherwise 420. Example: a 2000 × 250 image has aspect 8, so it is shown 1120 × 140 by the
	/// callers.
	/// </summary>
	static double PhotoWidth(BitmapSource b)
	{
		double aspect = (double)b.PixelWidth / Math.Max(1, b.PixelHeight);
		return aspect > 6 ? 1120 : aspect > 3 ? 720 : 420;
	}

	/// <summary>
	/// Calibration rects are bitmap pixels as [x, y, w, h] and are scaled into the photo's display
	/// rect, with at least 2 px per side. Without a calibration each port gets Rect.Empty: it stays
	/// in _onPhoto and front order but is neither drawn nor hit. Indexing cal.Blocks[b].Ports[i]
	/// relies on the count match checked in PhotoFor.
	/// </summary>
	void PlacePhotoPorts(List<SwitchModels.PlanBlock> blocks, DeviceCalibration? cal, Rect photo, BitmapSource bmp, Func<SwitchModels.PlanPort, PortVm> get)
	{
		double sx = photo.Width / bmp.PixelWidth;
		double sy = photo.Height / bmp.PixelHeight;
		for (int b = 0; b < blocks.Count; b++)
		{
			var block = blocks[b];
			for (int i = 0; i < block.Ports.Count; i++)
			{
				var p = get(block.Ports[i]);
				p.PlanMedia = block.Media;
				_onPhoto.Add(p);
				if (cal == null)
				{
					p.Rect = Rect.Empty;
					continue;
				}
				var r = cal.Blocks[b].Ports[i];
				p.Rect = new Rect(photo.X + r[0] * sx, photo.Y + r[1] * sy, Math.Max(2, r[2] * sx), Math.Max(2, r[3] * sy));
				// In single-row blocks every port counts as top row. In two-row blocks only even
				// indices do, as in LayoutBlocks.
				if (block.Rows != 2 || i % 2 == 0) _topRow.Add(p);
				if (IsCage(block.Media))
				{
					_sfp.Add(p);
					if (IsWide(block.Media)) _qsfp.Add(p);
				}
			}
		}
	}

	/// <summary>Lays out the front view from the model catalog; falls back to a generic front
	/// face when the model is not cataloged.</summary>
	Size ArrangeFront()
	{
		// Every front pass rebuilds all shared layout state from scratch, including the cached
		// face, so nothing from a previous model or view survives.
		_units.Clear();
		_sfp.Clear();
		_qsfp.Clear();
		_groupLabels.Clear();
		_topRow.Clear();
		_slots.Clear();
		_recesses.Clear();
		_onPhoto.Clear();
		_models.Clear();
		_chassisBox = Rect.Empty;
		_chassisTitle = "";
		_note = "";
		_static = null;
		_chassisPhoto = null;
		_chassisPhotoRect = Rect.Empty;
		_chassisComposite = false;
		_style = SwitchFace.For(_model, _brand);
		_frontPorts = _ports;
		// Clearing every rect first means a reported port that this pass does not place can
		// neither be drawn nor hit.
		foreach (var p in _ports) p.Rect = Rect.Empty;

		// The catalog key is the model, with the parsed chassis name appended when show-modules
		// supplied one.
		var key = string.IsNullOrEmpty(_modulesChassis) ? _model : _model + " " + _modulesChassis;
		SwitchModels.Plan? plan = null;
		try
		{
			// A catalog failure is logged and treated like an unknown model, which falls through
			// to the generic face below.
			plan = SwitchModels.Build(key, _modules, _ports.Select(p => p.Port).ToList(), _memberModels);
		}
		catch (Exception ex)
		{
			Log.Write("Switch-Katalog: " + ex.Message);
		}

		// Fallback: the generic face is shifted down by the photo height plus 8 when an image
		// exists. The photo unit is inserted at index 0 after ArrangeGeneric, so it keeps its own
		// width while the generic units are stretched to each other. The 18 extra pixels hold the
		// note line.
		if (plan == null)
		{
			DeviceImageInfo? info = null;
			BitmapSource? bmp = null;
			if (_view != "drawn" && !string.IsNullOrEmpty(_model))
			{
				try
				{
					info = DeviceImages.Resolve(_model, out _);
					bmp = info != null ? DeviceImages.Bitmap(info) : null;
				}
				catch (Exception ex)
				{
					Log.Write("Gerätebild: " + ex.Message);
				}
			}
			double pw = 0, ph = 0;
			if (bmp != null)
			{
				pw = PhotoWidth(bmp);
				ph = pw * bmp.PixelHeight / bmp.PixelWidth;
			}
			var size = ArrangeGeneric(bmp != null ? ph + 8 : 0);
			if (bmp != null)
				_units.Insert(0, new FrontUnit { Title = "", Sku = info!.Key, Model = _model, Photo = bmp, PhotoRect = new Rect(0, 0, pw, ph), Box = new Rect(0, 0, pw, ph) });
			if (!string.IsNullOrEmpty(_model))
				_note = bmp != null
					? Lang.F("Modell {0}: Gerätebild ({1}) ohne Port-Zuordnung (nicht im Switch-Katalog) – Ports darunter gezeichnet", _model, info!.Key)
					: Lang.F("Modell {0} nicht im Katalog (Schlüssel {1}) – generische Darstellung, kein Gerätebild", _model, DeviceKeys.Primary(_model));
			size = new Size(Math.Max(size.Width, pw), size.Height);
			return _note.Length > 0 ? new Size(size.Width, size.Height + 18) : size;
		}

		var byName = new Dictionary<string, PortVm>(StringComparer.OrdinalIgnoreCase);
		// Duplicate port names keep the first occurrence, and later duplicates end up among the
		// unplanned "rest" ports.
		foreach (var p in _ports) byName.TryAdd(p.Port, p);
		var used = new HashSet<PortVm>();
		var front = new List<PortVm>();
		var notes = new List<string>();
		double y = 0, width = 0;

		// The reported port for a planned one, or a placeholder for a port the switch did not report.
		PortVm Get(SwitchModels.PlanPort pp)
		{
			if (byName.TryGetValue(pp.Name, out var known))
			{
				used.Add(known);
				front.Add(known);
				return known;
			}
			var missing = new PortVm
			{
				Port = pp.Name,
				Missing = true,
				Enabled = false,
				Search = pp.Name.ToLowerInvariant(),
				Tip = Lang.F("Port {0} ({1}) – vom Switch nicht gemeldet\n(kein Transceiver gesteckt bzw. die Firmware listet den Port nicht)", pp.Name, MediaText(pp.Media)),
			};
			front.Add(missing);
			return missing;
		}

		// Records one entry per SKU, compared case-insensitively. Entries with an empty SKU are
		// skipped.
		void AddModel(string sku, string name, List<SwitchModels.PlanBlock> blocks, string kind)
		{
			if (!string.IsNullOrEmpty(sku) && !_models.Any(m => string.Equals(m.Sku, sku, StringComparison.OrdinalIgnoreCase)))
				_models.Add((sku, name, blocks, kind));
		}

		foreach (var u in plan.Units)
		{
			// A modular chassis is laid out by LayoutChassis, which also fills _slots and
			// _chassisBox. The returned height advances y like any other unit.
			if (u.Chassis)
			{
				AddModel(u.Sku, u.Name, new List<SwitchModels.PlanBlock>(), "chassis");
				var (cw, ch) = LayoutChassis(u, y, Get, notes, AddModel);
				width = Math.Max(width, cw);
				y += ch + FBlock;
				continue;
			}

			AddModel(u.Sku, u.Name, u.Blocks, "switch");
			var unit = new FrontUnit { Title = u.Title, Sku = u.Sku, Model = u.Name };
			// A unit shows the PoE LED if any planned port has PoE or the model text contains
			// "PoE".
			unit.Poe = u.Blocks.Any(b => b.Ports.Any(p => p.Poe)) || _model.IndexOf("PoE", StringComparison.OrdinalIgnoreCase) >= 0;
			// The fault LED lights when any reported port of this unit has errors. Placeholders
			// are not counted.
			unit.Fault = u.Blocks.SelectMany(b => b.Ports).Any(pp => byName.TryGetValue(pp.Name, out var p) && p.Errors > 0);
			var (photo, cal) = PhotoFor(u.Sku, u.Blocks, notes);
			double unitW;
			double unitH = FTop + 2 * FPH + FRowGap + FBottom;
			double top = y + FTop;
			// A photo without calibration in photoPorts view: the photo stays on top, and the
			// ports are drawn on a separate strip 6 px below it, with the unit at least as wide as
			// the photo.
			if (photo != null && cal == null && _view == "photoPorts" && u.Blocks.Count > 0)
			{
				// uncalibrated photo: the ports are drawn on a strip below it
				double pw = PhotoWidth(photo);
				double ph = pw * photo.PixelHeight / photo.PixelWidth;
				unit.Photo = photo;
				unit.PhotoRect = new Rect(0, y, pw, ph);
				double stripY = y + ph + 6;
				unitW = LayoutBlocks(u.Blocks, FLeft + FEar, stripY + FTop, Get);
				double stripH = FTop + 2 * FPH + FRowGap + FBottom;
				double stripW = Math.Max(pw, unitW + FRight + FEar);
				unit.StripRect = new Rect(0, stripY, stripW, stripH);
				unitH = ph + 6 + stripH;
				unitW = stripW;
				top = stripY + FTop;
			}
			else if (photo != null)
			{
				double pw = PhotoWidth(photo);
				double ph = pw * photo.PixelHeight / photo.PixelWidth;
				unit.Photo = photo;
				unit.PhotoRect = new Rect(0, y, pw, ph);
				PlacePhotoPorts(u.Blocks, cal, unit.PhotoRect, photo, Get);
				unitH = ph;
				unitW = pw;
				top = y + (ph - (2 * FPH + FRowGap)) / 2;
			}
			else
			{
				unitW = LayoutBlocks(u.Blocks, FLeft + FEar, top, Get);
			}

			// The uplink area starts one ear width to the right. An empty or block-less uplink
			// slot reserves 160 px. Otherwise its blocks are laid out 8 px in and 8 px of padding
			// is added on the right. The box is 73 px high, starting 8 px above the port top.
			if (u.Uplink != null)
			{
				if (!u.Uplink.Empty && u.Uplink.ModuleSku != null)
					AddModel(u.Uplink.ModuleSku, u.Uplink.ModuleName, u.Uplink.Blocks, "module");
				unitW += FEar;
				double ux = unitW;
				if (u.Uplink.Empty || u.Uplink.Blocks.Count == 0) unitW += 160;
				else unitW = LayoutBlocks(u.Uplink.Blocks, unitW + 8, top, Get) + 8;
				unit.UplinkBox = new Rect(ux - 4, top - 8, unitW - ux + 4, 73);
				unit.UplinkEmpty = u.Uplink.Empty || u.Uplink.Blocks.Count == 0;
				unit.UplinkTitle = unit.UplinkEmpty
					? Lang.F("Steckplatz {0}: leer", u.Uplink.Slot)
					: Lang.F("Modul {0}: {1}", u.Uplink.Slot, Clip(u.Uplink.ModuleName, 28));
			}

			// Photo units are as wide as their content, plus 10 px when an uplink box sticks out.
			// Drawn units add the right margin and the second ear.
			double boxW = unit.Photo != null ? unitW + (unit.UplinkBox.IsEmpty ? 0 : 10) : unitW + FRight + FEar;
			unit.Box = new Rect(0, y, boxW, unitH);
			_units.Add(unit);
			width = Math.Max(width, boxW);
			y += unitH + FBlock;
		}

		// reported ports the plan does not know
		var rest = _ports.Where(p => !used.Contains(p)).ToList();
		if (rest.Count > 0)
		{
			double x0 = FLeft + FEar;
			double top = y + FTop;
			for (int i = 0; i < rest.Count; i++)
			{
				int col = i / 2;
				// Example: index 13 is column 6, so it lands at x0 + 6 × 32 + 1 × 10, after the
				// 6-column block gap, in the bottom row.
				rest[i].Rect = new Rect(x0 + col * FCol + col / 6 * FBlock, top + i % 2 * (FPH + FRowGap), FPW, FPH);
				if (i % 2 == 0) _topRow.Add(rest[i]);
				if (IsCage(rest[i].Media)) _sfp.Add(rest[i]);
				front.Add(rest[i]);
			}
			AddRecesses(rest, false);
			int cols = (rest.Count + 1) / 2;
			double restW = x0 + cols * FCol + Math.Max(0, (cols - 1) / 6) * FBlock + FRight + FEar;
			double restH = FTop + 2 * FPH + FRowGap + FBottom;
			_units.Add(new FrontUnit { Box = new Rect(0, y, restW, restH), Title = Lang.T("weitere gemeldete Ports"), Fault = rest.Any(p => p.Errors > 0) });
			width = Math.Max(width, restW);
			y += restH + FBlock;
		}

		_frontPorts = front;
		// Drawn units are stretched to the widest unit so the faces align. Photo units keep their
		// natural width.
		foreach (var u in _units)
			if (u.Photo == null) u.Box = new Rect(u.Box.X, u.Box.Y, width, u.Box.Height);
		if (!_chassisBox.IsEmpty)
			_chassisBox = new Rect(_chassisBox.X, _chassisBox.Y, Math.Max(_chassisBox.Width, width), _chassisBox.Height);

		// The missing-port note goes first. Distinct removes identical notes that PhotoFor adds
		// once per slot or unit sharing a SKU.
		int missingCount = front.Count(p => p.Missing);
		if (missingCount > 0)
			notes.Insert(0, Lang.F("{0} Port(s) laut Modell vorhanden, vom Switch aber nicht gemeldet (grau, gestrichelt)", missingCount));
		_note = string.Join("  ·  ", notes.Distinct());
		// The trailing FBlock after the last unit is removed, the height is at least 40, and 18 px
		// are reserved for the note line when there is one.
		double height = Math.Max(40, y - FBlock) + (_note.Length > 0 ? 18 : 0);
		return new Size(width, height);
	}

	static string MediaText(string m) => m switch
	{
		"rj45" => "RJ45 1G",
		"rj45-10g" => "RJ45 Multi-Gig/10G",
		"sfp" => "SFP 1G",
		"sfp+" => "SFP+ 10G",
		"sfp28" => "SFP28 25G",
		"sfp56" => "SFP56 50G",
		"qsfp+" => "QSFP+ 40G",
		"qsfp28" => "QSFP28 100G",
		_ => m,
	};

	/// <summary>
	/// n includes the ellipsis, so Clip("abcdef", 4) gives "abc…". Null or empty input gives "".
	/// </summary>
	static string Clip(string? s, int n)
	{
		if (string.IsNullOrEmpty(s)) return "";
		return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
	}

	/// <summary>Adds the dark recess behind each block of 12 jacks (or behind a whole cage row).</summary>
	void AddRecesses(List<PortVm> ports, bool cage)
	{
		if (ports.Count == 0) return;
		int size = cage ? ports.Count : 12;
		for (int i = 0; i < ports.Count; i += size)
		{
			var group = ports.Skip(i).Take(size).Where(p => p.Rect.Width > 0).ToList();
			if (group.Count == 0) continue;
			var r = group.Select(p => p.Rect).Aggregate(Rect.Union);
			r.Inflate(cage ? 3 : 2.5, cage ? 3 : 2.5);
			_recesses.Add(r);
		}
	}

	/// <summary>Places the ports of the blocks side by side from <paramref name="x"/>; returns the right edge.</summary>
	double LayoutBlocks(List<SwitchModels.PlanBlock> blocks, double x, double top, Func<SwitchModels.PlanPort, PortVm> get)
	{
		bool first = true;
		foreach (var block in blocks)
		{
			if (!first) x += IsCage(block.Media) ? 22 : 14;
			first = false;
			bool cage = IsCage(block.Media);
			bool wide = IsWide(block.Media);
			double pitch = cage ? wide ? 52 : 40 : FCol;
			double w = cage ? wide ? 48 : 36 : FPW;
			double h = cage ? 15 : FPH;
			int rows = Math.Max(1, Math.Min(2, block.Rows));
			var placed = new List<PortVm>();
			for (int i = 0; i < block.Ports.Count; i++)
			{
				var p = get(block.Ports[i]);
				int col = rows == 2 ? i / 2 : i;
				int row = rows == 2 ? i % 2 : 0;
				double px = x + col * pitch + (cage ? 0 : col / 6 * FBlock);
				double py = rows == 2 ? top + row * (FPH + FRowGap) : top + 14;
				if (cage) py += 4;
				p.Rect = new Rect(px, py, w, h);
				p.PlanMedia = block.Media;
				if (row == 0) _topRow.Add(p);
				if (cage)
				{
					_sfp.Add(p);
					if (wide) _qsfp.Add(p);
				}
				placed.Add(p);
			}
			AddRecesses(placed, cage);
			int cols = rows == 2 ? (block.Ports.Count + 1) / 2 : block.Ports.Count;
			x += cols * pitch + (cage ? 0 : Math.Max(0, (cols - 1) / 6) * FBlock);
		}
		return x;
	}

	/// <summary>Modular chassis: slots in rows, two per row (one spanning both when alone), with
	/// an optional chassis photo above. Returns width and total height.</summary>
	(double, double) LayoutChassis(SwitchModels.PlanUnit u, double y0, Func<SwitchModels.PlanPort, PortVm> get, List<string> notes, Action<string, string, List<SwitchModels.PlanBlock>, string> model)
	{
		if (_view != "drawn" && LayoutChassisPhoto(u, y0, get, notes, model) is { } composite)
			return composite;

		double slotW = 458;
		foreach (var row in u.SlotRows)
			foreach (var sl in row)
			{
				if (sl.Management || sl.Blocks.Count == 0) continue;
				double need = 44;
				foreach (var b in sl.Blocks)
				{
					bool cage = IsCage(b.Media);
					bool wide = IsWide(b.Media);
					int cols = Math.Max(1, Math.Min(2, b.Rows)) == 2 ? (b.Ports.Count + 1) / 2 : b.Ports.Count;
					need += cols * (cage ? wide ? 52 : 40 : FCol) + (cage ? 0 : Math.Max(0, (cols - 1) / 6) * FBlock) + 22;
				}
				slotW = Math.Max(slotW, need + 10);
			}
		double slotH = 95;
		double margin = 22;
		double width = margin * 2 + 2 * slotW + SlotGap;
		double photoH = 0;

		if (_view != "drawn" && !string.IsNullOrEmpty(u.Sku))
		{
			DeviceImageInfo? info = null;
			string why = "";
			try
			{
				info = DeviceImages.Resolve(u.Sku, out why);
			}
			catch (Exception ex)
			{
				Log.Write("Gerätebild: " + ex.Message);
			}
			var bmp = info != null ? DeviceImages.Bitmap(info) : null;
			if (bmp != null)
			{
				double pw = width;
				double ph = pw * bmp.PixelHeight / Math.Max(1, bmp.PixelWidth);
				// The chassis photo starts at full chassis width but is capped at 340 px high,
				// keeping its aspect ratio and centred horizontally.
				if (ph > 340)
				{
					ph = 340;
					pw = ph * bmp.PixelWidth / Math.Max(1, bmp.PixelHeight);
				}
				_chassisPhoto = bmp;
				_chassisPhotoRect = new Rect((width - pw) / 2, y0, pw, ph);
				photoH = ph + 10;
				notes.Add(Lang.F("{0}: Gerätebild des Chassis, Steckplätze darunter gezeichnet (anklickbar)", u.Name));
			}
			else if (why.Length > 0)
			{
				notes.Add(Lang.F("{0} – Chassis gezeichnet", why));
			}
		}

		y0 += photoH;
		double y = y0 + ChassisHead;
		foreach (var row in u.SlotRows)
		{
			bool mmRow = row.All(s => s.Management);
			bool blankRow = row.All(s => s.Empty && !s.Management);
			// A row of management modules is 38 px high, a row of empty blanks 40 px, and any
			// other row 95 px. A row with a single slot spans both columns.
			double h = mmRow ? MmH : blankRow ? 40 : slotH;
			double w = row.Count == 1 ? 2 * slotW + SlotGap : slotW;
			for (int i = 0; i < row.Count; i++)
			{
				var sl = row[i];
				var box = new Rect(margin + i * (slotW + SlotGap), y, w, h);
				string title = sl.Management
					? sl.Empty ? Lang.F("{0} – leer", sl.Slot) : sl.Slot + " " + Clip(sl.ModuleName, 48)
					: sl.Empty ? Lang.T("leer (Blindabdeckung)") : Clip(sl.ModuleName, 46);
				var fs = new FrontSlot { Box = box, Slot = sl.Slot, Title = title, Empty = sl.Empty, Mm = sl.Management, Guessed = sl.Guessed };
				_slots.Add(fs);
				// Management and empty slots only need their box and title. Ports are placed for
				// occupied line-card slots only.
				if (sl.Management || sl.Empty) continue;

				if (!sl.Guessed && sl.ModuleSku != null)
					model(sl.ModuleSku, sl.ModuleName, sl.Blocks, "module");
				BitmapSource? photo = null;
				DeviceCalibration? cal = null;
				// Guessed slots never get a photo, because their SKU came from the ports rather
				// than the hardware list.
				if (!sl.Guessed) (photo, cal) = PhotoFor(sl.ModuleSku, sl.Blocks, notes);
				// In photoPorts view an uncalibrated module photo is dropped, so the module is
				// drawn and its ports stay clickable.
				if (photo != null && cal == null && _view == "photoPorts" && sl.Blocks.Count > 0) photo = null;
				if (photo != null)
				{
					// The photo is fitted inside the slot box with 2 px of margin on each side,
					// keeping its aspect ratio, and centred.
					double k = Math.Min((box.Width - 4) / photo.PixelWidth, (box.Height - 4) / photo.PixelHeight);
					double pw = photo.PixelWidth * k;
					double ph = photo.PixelHeight * k;
					fs.Photo = photo;
					fs.PhotoRect = new Rect(box.X + (box.Width - pw) / 2, box.Y + (box.Height - ph) / 2, pw, ph);
					PlacePhotoPorts(sl.Blocks, cal, fs.PhotoRect, photo, get);
				}
				else
				{
					LayoutBlocks(sl.Blocks, box.X + SlotLetterW + SlotGap, box.Y + FTop + 10, get);
				}
			}
			y += h + 6;
		}

		// The chassis box covers the slots only. The returned height adds the photo band above it,
		// because the caller advances y by the whole amount.
		double height = y - y0 + 4;
		_chassisBox = new Rect(0, y0, width, height);
		_chassisTitle = u.Name;
		return (width, height + photoH);
	}

	/// <summary>Chassis photo with the modules composited into their slot positions; null when
	/// there is no photo layout or image for the chassis.</summary>
	(double, double)? LayoutChassisPhoto(SwitchModels.PlanUnit u, double y0, Func<SwitchModels.PlanPort, PortVm> get, List<string> notes, Action<string, string, List<SwitchModels.PlanBlock>, string> model)
	{
		var layout = SwitchModels.PhotoLayoutFor(u.Sku);
		if (layout == null) return null;
		BitmapSource? bmp = null;
		try
		{
			var info = DeviceImages.Resolve(layout.ImageKey, out _);
			bmp = info != null ? DeviceImages.Bitmap(info) : null;
		}
		catch (Exception ex)
		{
			Log.Write("Gerätebild: " + ex.Message);
		}
		if (bmp == null) return null;

		double w = 1100;
		double h = w * bmp.PixelHeight / Math.Max(1, bmp.PixelWidth);
		_chassisPhoto = bmp;
		_chassisPhotoRect = new Rect(0, y0, w, h);
		_chassisComposite = true;

		Rect At((double, double, double, double) f) => new(f.Item1 * w, y0 + f.Item2 * h, f.Item3 * w, f.Item4 * h);

		int asPhoto = 0, drawn = 0;
		foreach (var row in u.SlotRows)
			foreach (var sl in row)
			{
				if (!layout.Slots.TryGetValue(sl.Slot, out var frac)) continue;
				var box = At(frac);
				string title = sl.Management
					? sl.Empty ? Lang.F("{0} – leer", sl.Slot) : sl.Slot + " " + Clip(sl.ModuleName, 48)
					: sl.Empty ? Lang.F("{0}: leer (Blindabdeckung)", sl.Slot) : sl.Slot + ": " + Clip(sl.ModuleName, 46);
				var fs = new FrontSlot { Box = box, Slot = sl.Slot, Title = title, Empty = sl.Empty, Mm = sl.Management, Guessed = sl.Guessed };
				_slots.Add(fs);

				if (sl.Management)
				{
					// an installed management module outside MM1 shows the MM1 area of the photo
					if (!sl.Empty && !sl.Slot.Equals("MM1", StringComparison.OrdinalIgnoreCase) && layout.Slots.TryGetValue("MM1", out var mm1))
					{
						// The crop is in bitmap pixels. It skips the MmLabel fraction at the left
						// of the MM1 area and is clamped to the bitmap's right and bottom edges.
						int cx = (int)((mm1.Item1 + layout.MmLabel) * bmp.PixelWidth);
						int cy = (int)(mm1.Item2 * bmp.PixelHeight);
						int cw = (int)((mm1.Item3 - layout.MmLabel) * bmp.PixelWidth);
						int ch = (int)(mm1.Item4 * bmp.PixelHeight);
						var crop = new CroppedBitmap(bmp, new Int32Rect(cx, cy, Math.Min(cw, bmp.PixelWidth - cx), Math.Min(ch, bmp.PixelHeight - cy)));
						// Freezing lets the cropped bitmap be used inside the frozen static
						// drawing.
						crop.Freeze();
						fs.Photo = crop;
						fs.PhotoRect = new Rect(box.X + layout.MmLabel * w, box.Y, box.Width - layout.MmLabel * w, box.Height);
					}
				}
				else if (!sl.Empty)
				{
					if (!sl.Guessed && sl.ModuleSku != null)
						model(sl.ModuleSku, sl.ModuleName, sl.Blocks, "module");
					BitmapSource? photo = null;
					DeviceCalibration? cal = null;
					if (!sl.Guessed) (photo, cal) = PhotoFor(sl.ModuleSku, sl.Blocks, notes);
					if (photo != null && cal == null && _view == "photoPorts" && sl.Blocks.Count > 0) photo = null;
					if (photo != null)
					{
						fs.Photo = photo;
						fs.PhotoRect = box;
						PlacePhotoPorts(sl.Blocks, cal, box, photo, get);
						asPhoto++;
					}
					else
					{
						fs.Drawn = true;
						LayoutBlocks(sl.Blocks, box.X + SlotLetterW + SlotGap, box.Y + Math.Max(4, (box.Height - 65) / 2) + 10, get);
						drawn++;
					}
				}
			}

		// Counts only occupied management slots, for the summary note. The note's suffixes handle
		// drawn modules and the plural.
		int mms = u.SlotRows.SelectMany(r => r).Count(s => s.Management && !s.Empty);
		notes.Add(Lang.F("{0}: Gerätebild mit eingesetzten Modulen ({1} als Bild{2}, {3} Management-Modul{4})",
			u.Name, asPhoto, drawn > 0 ? $", {drawn} gezeichnet" : "", mms, mms == 1 ? "" : "e"));
		_chassisBox = new Rect(0, y0, w, h);
		_chassisTitle = u.Name;
		return (w, h);
	}

	/// <summary>
	/// Slots with a module photo are drawn as that image. Drawn slots get a panel, a slot letter
	/// and a title. Empty and management slots without a crop draw nothing, so the chassis photo
	/// shows through.
	/// </summary>
	void DrawChassisComposite(DrawingContext dc, SwitchFace.Style s)
	{
		foreach (var sl in _slots)
		{
			if (sl.Photo != null)
			{
				dc.DrawImage(sl.Photo, sl.PhotoRect);
			}
			else if (sl.Drawn)
			{
				SwitchFace.Panel(dc, sl.Box, s);
				SwitchFace.Text(dc, sl.Slot, sl.Box.X + 12, sl.Box.Y + sl.Box.Height / 2 - 10, 15, Brushes.White, _dpi, true, false, 0);
				SwitchFace.Text(dc, sl.Title + (sl.Guessed ? Lang.T("  (Modul aus den Ports geschätzt)") : ""), sl.Box.X + SlotLetterW + SlotGap, sl.Box.Y + 3, 8, s.SilkBrush, _dpi, false, false, sl.Box.Width - SlotLetterW - 24);
			}
		}
	}

	/// <summary>Generic front face for models not in the catalog: one unit per group, copper
	/// jacks in two rows, cages at the end.</summary>
	Size ArrangeGeneric(double y0 = 0)
	{
		double y = y0, width = 0;
		var groups = _ports.GroupBy(p => p.Gi).OrderBy(g => g.Key).ToList();
		foreach (var gi in groups)
		{
			var ordered = gi.OrderBy(p => p.Idx).ToList();
			List<PortVm> copper, cages;
			if (ordered.Any(p => !string.IsNullOrEmpty(p.Media)))
			{
				copper = ordered.Where(p => p.Media != "qsfp").ToList();
				cages = ordered.Where(p => p.Media == "qsfp").ToList();
				foreach (var p in copper)
					if (p.Media == "sfp") _sfp.Add(p);
				foreach (var p in cages)
				{
					_sfp.Add(p);
					_qsfp.Add(p);
				}
			}
			else
			{
				int sfps = SfpCount(ordered.Count);
				copper = ordered.Take(ordered.Count - sfps).ToList();
				cages = ordered.Skip(ordered.Count - sfps).ToList();
				foreach (var p in cages) _sfp.Add(p);
			}

			double x = FLeft + FEar;
			double top = y + FTop;
			for (int i = 0; i < copper.Count; i++)
			{
				int col = i / 2;
				copper[i].Rect = new Rect(x + col * FCol + col / 6 * FBlock, top + i % 2 * (FPH + FRowGap), FPW, FPH);
				if (i % 2 == 0) _topRow.Add(copper[i]);
			}
			AddRecesses(copper, false);
			int cols = (copper.Count + 1) / 2;
			x += cols * FCol + Math.Max(0, (cols - 1) / 6) * FBlock;

			if (cages.Count > 0)
			{
				x += 22;
				// Cage pitch and width come from the first cage, so a group counts as wide as a
				// whole.
				double pitch = _qsfp.Contains(cages[0]) ? 52 : 40;
				double cw = _qsfp.Contains(cages[0]) ? 48 : 36;
				for (int i = 0; i < cages.Count; i++)
				{
					int col = i / 2;
					cages[i].Rect = new Rect(x + col * pitch, top + i % 2 * (FPH + FRowGap) + 4, cw, 15);
					if (i % 2 == 0) _topRow.Add(cages[i]);
				}
				AddRecesses(cages, true);
				// The cages take (count+1)/2 columns. Example: 4 SFP cages take 2 columns, which
				// is 80 px.
				x += (cages.Count + 1) / 2 * pitch;
			}

			double unitW = x + FRight + FEar;
			double unitH = FTop + 2 * FPH + FRowGap + FBottom;
			bool poe = _model.IndexOf("PoE", StringComparison.OrdinalIgnoreCase) >= 0;
			string title = groups.Count > 1
				? string.IsNullOrEmpty(ordered[0].Group) ? Lang.F("Mitglied {0}", gi.Key) : GroupTitle(ordered[0].Group)
				: "";
			_units.Add(new FrontUnit { Box = new Rect(0, y, unitW, unitH), Title = title, Poe = poe, Fault = ordered.Any(p => p.Errors > 0) });
			width = Math.Max(width, unitW);
			y += unitH + FBlock;
		}
		// Stretches every unit in _units to the widest one. In the fallback path these are only
		// the generic units, because the photo unit is inserted afterwards.
		foreach (var u in _units) u.Box = new Rect(u.Box.X, u.Box.Y, width, u.Box.Height);
		return new Size(width, Math.Max(40, y - FBlock));
	}

	/// <summary>
	/// Parses a hex colour into a frozen SolidColorBrush. The cast assumes BrushConverter returns a
	/// solid brush for hex input.
	/// </summary>
	static Brush Frz(string hex)
	{
		var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
		b.Freeze();
		return b;
	}

	static Brush MakeChassisBody()
	{
		var b = new LinearGradientBrush(Color.FromRgb(196, 200, 204), Color.FromRgb(169, 174, 179), 90);
		b.Freeze();
		return b;
	}

	static Pen MakeChassisEdge()
	{
		var p = new Pen(Frz("#6E7378"), 1.5);
		p.Freeze();
		return p;
	}

	static Brush Frz(Color c, byte a)
	{
		var b = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
		b.Freeze();
		return b;
	}

	/// <summary>
	/// Shared frozen chassis brush and pen, so all instances and frozen drawings can use them.
	/// </summary>
	static readonly Brush ChassisBody = MakeChassisBody();
	static readonly Pen ChassisEdge = MakeChassisEdge();

	/// <summary>Front view: the static face is cached in a frozen drawing, the port states are drawn on top.</summary>
	void RenderFront(DrawingContext dc)
	{
		dc.PushTransform(new ScaleTransform(_scale, _scale));
		var key = $"{_view}|{_dpi:0.00}|{_natural.Width:0}x{_natural.Height:0}";
		if (_static == null || _staticKey != key)
		{
			var group = new DrawingGroup();
			RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);
			using (var sdc = group.Open())
				RenderStatic(sdc);
			// The frozen group can be reused across renders without being recorded again.
			group.Freeze();
			_static = group;
			_staticKey = key;
		}
		dc.DrawDrawing(_static);
		RenderDynamic(dc);
		if (_note.Length > 0)
			dc.DrawText(GfxUi.Text("ⓘ " + _note, 10, Theme.ForeMuted, false, _dpi, Math.Max(200, _natural.Width - 4)), new Point(2, _natural.Height - 15));
		dc.Pop();
	}

	/// <summary>
	/// Drawing order sets the layering: chassis photo, chassis, units, recesses, uplink boxes, then
	/// ports. Ports on a photo are skipped because the image already shows them.
	/// </summary>
	void RenderStatic(DrawingContext dc)
	{
		var s = _style;
		if (_chassisPhoto != null)
		{
			dc.DrawRoundedRectangle(ChassisBody, ChassisEdge, _chassisPhotoRect, 4, 4);
			dc.DrawImage(_chassisPhoto, _chassisPhotoRect);
		}
		if (!_chassisBox.IsEmpty)
		{
			if (_chassisComposite) DrawChassisComposite(dc, s);
			else DrawChassis(dc, s);
		}
		foreach (var u in _units) DrawUnit(dc, u, s);
		foreach (var r in _recesses) SwitchFace.Recess(dc, r, s);
		foreach (var u in _units)
			if (!u.UplinkBox.IsEmpty) DrawUplinkBox(dc, u, s);

		foreach (var p in _frontPorts)
		{
			if (p.Rect.Width <= 0 || _onPhoto.Contains(p)) continue;
			bool top = _topRow.Contains(p);
			var r = p.Rect;
			if (_sfp.Contains(p))
				SwitchFace.Cage(dc, r, s, !p.Missing && (p.Xcvr || p.Up || p.Devices > 0 || !string.IsNullOrEmpty(p.Neighbor)), p.XcvrType, _qsfp.Contains(p));
			else
				SwitchFace.Jack(dc, r, top, s);
			var label = GfxUi.Text(ShortPort(p.Port), 7, p.Missing ? s.SilkDimBrush : s.SilkBrush, false, _dpi);
			// Short port labels go above top-row ports and below bottom-row ports, in a dimmer
			// colour for placeholders.
			dc.DrawText(label, new Point(r.X + (r.Width - label.Width) / 2, top ? r.Y - 10.5 : r.Bottom + 1.5));
		}
	}

	/// <summary>
	/// A photo unit draws its image, the strip for uncalibrated ports and a title tag, and returns
	/// early. A drawn unit gets ears, a panel, branding, LEDs and, when wide enough, console and
	/// pin holes.
	/// </summary>
	void DrawUnit(DrawingContext dc, FrontUnit u, SwitchFace.Style s)
	{
		if (u.Photo != null)
		{
			dc.DrawImage(u.Photo, u.PhotoRect);
			if (!u.StripRect.IsEmpty)
			{
				var strip = u.StripRect;
				SwitchFace.Ears(dc, strip, FEar, s);
				var face = new Rect(strip.X + FEar, strip.Y, strip.Width - 2 * FEar, strip.Height);
				SwitchFace.Panel(dc, face, s);
				SwitchFace.Text(dc, Lang.T("Ports (gezeichnet)"), face.X + 9, face.Y + 9, 8, s.SilkBrush, _dpi, true, false, 94);
				SwitchFace.Text(dc, Lang.T("Bild nicht kalibriert"), face.X + 9, face.Y + 21, 7, s.SilkDimBrush, _dpi, false, false, 94);
			}
			if (u.Title.Length > 0)
			{
				var t = GfxUi.Text(u.Title, 8.5, Brushes.Black, true, _dpi);
				var tag = new Rect(u.PhotoRect.X + 4, u.PhotoRect.Bottom - t.Height - 6, t.Width + 10, t.Height + 3);
				dc.DrawRoundedRectangle(Frz("#FFD54F"), null, tag, 3, 3);
				dc.DrawText(t, new Point(tag.X + 5, tag.Y + 1.5));
			}
			return;
		}

		var box = u.Box;
		SwitchFace.Ears(dc, box, FEar, s);
		var panel = new Rect(box.X + FEar, box.Y, box.Width - 2 * FEar, box.Height);
		SwitchFace.Panel(dc, panel, s);
		double x = panel.X + 9;
		if (s.Vendor == "unifi")
		{
			var logo = new Rect(x, panel.Y + 10, 30, 30);
			dc.DrawRoundedRectangle(Frz("#14181C"), new Pen(Frz("#2C3238"), 0.8), logo, 4, 4);
			dc.DrawEllipse(null, new Pen(Frz("#2F80ED"), 1.2), new Point(logo.X + 15, logo.Y + 15), 7, 7);
			dc.DrawEllipse(Frz("#C9D6E2"), null, new Point(logo.X + 15, logo.Y + 15), 2.6, 2.6);
			SwitchFace.Text(dc, "USW", logo.X, logo.Bottom + 3, 7.5, s.SilkBrush, _dpi, true, false, 0);
			SwitchFace.Led(dc, new Point(logo.Right + 10, logo.Y + 4), 2.2, Frz("#2F80ED"), s);
		}
		else
		{
			SwitchFace.Vents(dc, new Rect(x, panel.Y + 3.5, 82, 3.4), s, true);
			if (_brand.Length > 0)
				SwitchFace.Text(dc, _brand, x, panel.Y + 9, _brand.Length > 12 ? 9 : 13.5, _brandBrush!, _dpi, true, false, 94);
			SwitchFace.Text(dc, ShortModel(string.IsNullOrEmpty(u.Model) ? _model : u.Model), x, panel.Y + 27, 8, s.SilkBrush, _dpi, false, false, 94);
			if (!string.IsNullOrEmpty(u.Sku) && u.Sku.Length <= 8)
				SwitchFace.Text(dc, u.Sku, x, panel.Y + 37, 7, s.SilkDimBrush, _dpi, false, false, 0);
		}
		if (u.Title.Length > 0)
			SwitchFace.Text(dc, u.Title, x + (s.Vendor == "unifi" ? 44 : 0), panel.Y + (s.Vendor == "unifi" ? 12 : 46), 8, Frz("#FFB300"), _dpi, true, false, 94);

		if (s.Vendor != "unifi")
		{
			// LEDs are laid out two per row: i % 2 picks the column (40 px apart) and i / 2 the
			// row (10 px apart). So PWR and FLT share the first row, and LOC and PoE the second.
			var leds = new List<(string Label, Brush? Fill)> { ("PWR", Frz("#43A047")), ("FLT", u.Fault ? Frz("#FFA000") : null), ("LOC", null) };
			if (u.Poe) leds.Add(("PoE", Frz("#43A047")));
			for (int i = 0; i < leds.Count; i++)
			{
				double lx = x + 3 + i % 2 * 40;
				double ly = panel.Bottom - 22 + i / 2 * 10;
				SwitchFace.Led(dc, new Point(lx, ly), 2.3, leds[i].Fill, s);
				SwitchFace.Text(dc, leds[i].Label, lx + 5, ly - 4.6, 6.6, s.SilkDimBrush, _dpi, false, false, 0);
			}
		}

		// Console and pin holes are added only when the panel is wider than 216 px.
		if (panel.Width > 216)
		{
			var console = new Rect(panel.Right - FRight + 10, panel.Y + FTop + 8, 22, 17);
			SwitchFace.Console(dc, console, s, s.Vendor != "unifi", s.Vendor == "aruba", _dpi);
			SwitchFace.PinHole(dc, new Point(panel.Right - 13, panel.Y + 20), "Reset", s, _dpi);
			SwitchFace.PinHole(dc, new Point(panel.Right - 13, panel.Y + 46), s.Vendor == "unifi" ? "" : "Clear", s, _dpi);
		}
	}

	/// <summary>
	/// An empty uplink slot gets vents instead of ports. Both kinds get two screws and a caption
	/// along the bottom edge.
	/// </summary>
	void DrawUplinkBox(DrawingContext dc, FrontUnit u, SwitchFace.Style s)
	{
		var box = u.UplinkBox;
		var fill = new LinearGradientBrush(SwitchFace.C(u.UplinkEmpty ? "#3A4045" : "#42494F"), SwitchFace.C("#262B2F"), 90);
		fill.Freeze();
		dc.DrawRoundedRectangle(fill, new Pen(Frz("#15181B"), 1), box, 2, 2);
		foreach (var sx in new[] { box.X + 5, box.Right - 5 })
		{
			var screw = new RadialGradientBrush(SwitchFace.C("#9BA3A9"), SwitchFace.C("#4B5258"));
			screw.Freeze();
			dc.DrawEllipse(screw, null, new Point(sx, box.Y + 6), 2.4, 2.4);
		}
		if (u.UplinkEmpty)
			SwitchFace.Vents(dc, new Rect(box.X + 12, box.Y + 10, box.Width - 24, box.Height - 26), s, true);
		SwitchFace.Text(dc, u.UplinkTitle, box.X + 4, box.Bottom - 11, 7, s.SilkBrush, _dpi, false, false, box.Width - 8);
	}

	void DrawChassis(DrawingContext dc, SwitchFace.Style s)
	{
		var box = _chassisBox;
		SwitchFace.Ears(dc, box, FEar, s);
		var body = new Rect(box.X + FEar, box.Y, box.Width - 2 * FEar, box.Height);
		var bodyFill = new LinearGradientBrush(SwitchFace.C("#2E3338"), SwitchFace.C("#1A1D20"), 90);
		bodyFill.Freeze();
		dc.DrawRoundedRectangle(bodyFill, new Pen(Frz("#0E1012"), 1), body, 2, 2);
		var head = new Rect(body.X + 2, box.Y + 2, body.Width - 4, 24);
		SwitchFace.Panel(dc, head, s);
		double x = body.X + 10;
		if (_brand.Length > 0)
			SwitchFace.Text(dc, _brand, x, box.Y + 5, 12, _brandBrush!, _dpi, true, false, 0);
		SwitchFace.Text(dc, _chassisTitle, x + (_brand.Length > 0 ? 62 : 0), box.Y + 7, 10, s.SilkBrush, _dpi, true, false, 0);

		// Five status LEDs start 220 px left of the header's right edge and are 42 px apart.
		double lx = head.Right - 220;
		foreach (var (label, hex) in new (string, string?)[] { ("PWR", "#43A047"), ("PSU", "#43A047"), ("FAN", "#43A047"), ("TEMP", "#43A047"), ("FLT", null) })
		{
			SwitchFace.Led(dc, new Point(lx, head.Y + head.Height / 2), 2.3, hex == null ? null : Frz(hex), s);
			SwitchFace.Text(dc, label, lx + 5, head.Y + head.Height / 2 - 4.6, 6.6, s.SilkDimBrush, _dpi, false, false, 0);
			lx += 42;
		}

		var slotPen = new Pen(Frz("#5E666D"), 1);
		// Each slot is drawn one of four ways: management module with levers, blank cover, module
		// photo with a slot tag, or drawn line card. The drawn line card's ports come later from
		// RenderStatic.
		foreach (var sl in _slots)
		{
			var r = sl.Box;
			if (sl.Mm)
			{
				var fill = new LinearGradientBrush(SwitchFace.C(sl.Empty ? "#3A4045" : "#4E565D"), SwitchFace.C(sl.Empty ? "#2A2F33" : "#33393E"), 90);
				fill.Freeze();
				dc.DrawRoundedRectangle(fill, slotPen, r, 2, 2);
				Lever(dc, new Rect(r.X + 3, r.Y + 3, 10, r.Height - 6));
				Lever(dc, new Rect(r.Right - 13, r.Y + 3, 10, r.Height - 6));
				SwitchFace.Text(dc, sl.Title, r.X + 20, r.Y + (r.Height - 11) / 2, 8.5, s.SilkBrush, _dpi, true, false, r.Width - 200);
				if (!sl.Empty)
				{
					var console = new Rect(r.Right - 58, r.Y + 11, 20, 15);
					SwitchFace.Console(dc, console, s, true, false, _dpi);
					SwitchFace.Led(dc, new Point(r.Right - 120, r.Y + r.Height / 2), 2.4, Frz("#43A047"), s);
					SwitchFace.Text(dc, "MM", r.Right - 115, r.Y + r.Height / 2 - 4.6, 6.6, s.SilkDimBrush, _dpi, false, false, 0);
					SwitchFace.Led(dc, new Point(r.Right - 90, r.Y + r.Height / 2), 2.4, Frz("#43A047"), s);
					SwitchFace.Text(dc, "Act", r.Right - 85, r.Y + r.Height / 2 - 4.6, 6.6, s.SilkDimBrush, _dpi, false, false, 0);
				}
			}
			else if (sl.Empty)
			{
				var fill = new LinearGradientBrush(SwitchFace.C("#3A4045"), SwitchFace.C("#2A2F33"), 90);
				fill.Freeze();
				dc.DrawRoundedRectangle(fill, slotPen, r, 2, 2);
				SwitchFace.Vents(dc, new Rect(r.X + 70, r.Y + 8, r.Width - 140, r.Height - 16), s, true);
				foreach (var sx in new[] { r.X + 10, r.Right - 10 })
				{
					var screw = new RadialGradientBrush(SwitchFace.C("#9BA3A9"), SwitchFace.C("#4B5258"));
					screw.Freeze();
					dc.DrawEllipse(screw, new Pen(Frz("#1E2226"), 0.8), new Point(sx, r.Y + r.Height / 2), 4, 4);
				}
				SwitchFace.Text(dc, sl.Slot, r.X + 22, r.Y + r.Height / 2 - 10, 15, Frz("#8C959C"), _dpi, true, false, 0);
				SwitchFace.Text(dc, sl.Title, r.X + 46, r.Y + r.Height / 2 - 6, 8.5, Frz("#8C959C"), _dpi, false, false, 0);
			}
			else if (sl.Photo != null)
			{
				dc.DrawRoundedRectangle(Frz("#121416"), null, r, 2, 2);
				dc.DrawImage(sl.Photo, sl.PhotoRect);
				var t = GfxUi.Text(sl.Slot, 11, Brushes.Black, true, _dpi);
				var tag = new Rect(r.X + 3, r.Y + 3, t.Width + 8, t.Height + 2);
				dc.DrawRoundedRectangle(Frz("#FFD54F"), null, tag, 3, 3);
				dc.DrawText(t, new Point(tag.X + 4, tag.Y + 1));
			}
			else
			{
				SwitchFace.Panel(dc, r, s);
				Lever(dc, new Rect(r.X + 3, r.Y + 4, 12, r.Height - 8));
				Lever(dc, new Rect(r.Right - 15, r.Y + 4, 12, r.Height - 8));
				SwitchFace.Text(dc, sl.Slot, r.X + 18, r.Y + r.Height / 2 - 10, 15, Brushes.White, _dpi, true, false, 0);
				SwitchFace.Led(dc, new Point(r.X + 24, r.Bottom - 12), 2.3, Frz("#43A047"), s);
				SwitchFace.Text(dc, sl.Title + (sl.Guessed ? Lang.T("  (Modul aus den Ports geschätzt)") : ""), r.X + SlotLetterW + SlotGap, r.Y + 3, 8, s.SilkBrush, _dpi, false, false, r.Width - SlotLetterW - 24);
			}
		}
	}

	/// <summary>
	/// Draws an ejector lever: a gradient bar with a dark square in its middle 40 %.
	/// </summary>
	static void Lever(DrawingContext dc, Rect r)
	{
		var fill = new LinearGradientBrush(SwitchFace.C("#7D868D"), SwitchFace.C("#3E454B"), 0);
		fill.Freeze();
		dc.DrawRoundedRectangle(fill, new Pen(Frz("#1A1D20"), 0.7), r, 2, 2);
		dc.DrawRectangle(Frz("#23282C"), null, new Rect(r.X + r.Width * 0.3, r.Y + r.Height * 0.3, r.Width * 0.4, r.Height * 0.4));
	}

	/// <summary>Port states over the static front: link/activity LEDs, mode colours, missing
	/// ports, filter veil, selection and hover outlines.</summary>
	void RenderDynamic(DrawingContext dc)
	{
		var s = _style;
		var errPen = new Pen(Theme.Brush("#FF1744"), 2);
		var logPen = new Pen(Theme.Brush("#FF9100"), 1.6);
		var selPen = new Pen(Theme.Brush("#FFEB3B"), 2.5);
		// The hover outline is black only on a light drawn face, and white on photos and dark
		// faces.
		var hoverPen = new Pen(s.Light && _view == "drawn" ? Brushes.Black : Brushes.White, 1.6);
		var missingPen = new Pen(Frz("#9AA3AA"), 1) { DashStyle = DashStyles.Dash };
		var missingPhotoPen = new Pen(Frz(s.Light ? "#37474F" : "#ECEFF1"), 1.3) { DashStyle = DashStyles.Dash };
		var veil = Frz(SwitchFace.C(s.Light ? "#E6E8EA" : "#2B3034"), 190);
		var photoVeil = Frz(s.Light ? Colors.White : Colors.Black, 150);
		var ledOff = Frz(s.Light ? "#B8BDC1" : "#2E3438");

		foreach (var p in _frontPorts)
		{
			if (p.Rect.Width <= 0) continue;
			bool top = _topRow.Contains(p);
			bool onPhoto = _onPhoto.Contains(p);
			bool cage = _sfp.Contains(p);
			var r = p.Rect;

			// Placeholders get a veil (except on photos in plain photo view) and a dashed outline.
			// In plain photo view photo ports get neither, so the picture stays unmarked. They
			// skip all state drawing.
			if (p.Missing)
			{
				if (!onPhoto || _view == "photoPorts")
					dc.DrawRoundedRectangle(onPhoto ? photoVeil : veil, null, new Rect(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), 2, 2);
				if (_view != "photo" || !onPhoto)
					dc.DrawRoundedRectangle(null, p == _hover ? hoverPen : onPhoto ? missingPhotoPen : missingPen, new Rect(r.X - 1.5, r.Y - 1.5, r.Width + 3, r.Height + 3), 3, 3);
				continue;
			}

			bool match = Matches(p);
			Brush fill = p.Colors.TryGetValue(_mode, out var c) ? c : Theme.Brush("#90A4AE");
			// In status mode a port is lit when its link is up. In every other mode it is lit when
			// the port is enabled.
			bool lit = _mode != "status" ? p.Enabled : p.Up;

			if (onPhoto)
			{
				// On photos only the photoPorts view shows state: a half-transparent fill and
				// outline when lit, and an auth bar in status mode.
				if (_view == "photoPorts" && lit)
				{
					dc.PushOpacity(0.5);
					dc.DrawRoundedRectangle(fill, null, r, 2, 2);
					dc.Pop();
					dc.DrawRoundedRectangle(null, new Pen(fill, 1.2), r, 2, 2);
				}
				if (_view == "photoPorts" && p.Auth && _mode == "status")
					dc.DrawRectangle(Theme.Brush("#E040FB"), null, new Rect(r.X + 1, top ? r.Y + 1 : r.Bottom - 3, Math.Min(8, r.Width / 3), 2));
			}
			else if (cage)
			{
				if (lit)
				{
					dc.PushOpacity(0.55);
					dc.DrawRectangle(fill, null, new Rect(r.X + 2.6, r.Y + 2.8, r.Width - 5.2, r.Height - 5.6));
					dc.Pop();
				}
				var led = new Rect(r.X + 1, top ? r.Y - 4.5 : r.Bottom + 1.5, 7, 3);
				dc.DrawRoundedRectangle(lit ? fill : ledOff, null, led, 1, 1);
				if (p.Auth && _mode == "status")
					dc.DrawRoundedRectangle(Theme.Brush("#E040FB"), null, new Rect(led.Right + 2, led.Y, 5, 3), 1, 1);
				if (p.XcvrStatus == "alarm" || p.XcvrStatus == "warn")
					dc.DrawEllipse(p.XcvrStatus == "alarm" ? Frz("#FF1744") : Frz("#FF9100"), null, new Point(r.X + 6, r.Y + r.Height / 2), 2.4, 2.4);
			}
			else
			{
				if (lit)
				{
					dc.PushOpacity(0.55);
					dc.DrawGeometry(fill, null, SwitchFace.JackHole(r, top));
					dc.Pop();
				}
				dc.DrawRoundedRectangle(lit ? fill : ledOff, null, SwitchFace.JackLed(r, top), 0.8, 0.8);
				// The second jack LED is magenta for auth in status mode and off when the link is
				// down. Speeds of "10M", "100M", "10" or "100" give amber. Any other speed, such
				// as "1G", gives green.
				var speed = (p.Speed ?? "").ToUpperInvariant();
				Brush? link = p.Auth && _mode == "status" ? Theme.Brush("#E040FB")
					: !p.Up ? null
					: speed.Contains("10M") || speed.Contains("100M") || speed == "10" || speed == "100" ? Frz("#FFA000") : Frz("#43A047");
				dc.DrawRoundedRectangle(link ?? ledOff, null, SwitchFace.JackLed2(r, top), 0.8, 0.8);
				if (p.PlanMedia == "rj45-10g")
					dc.DrawRectangle(Frz("#4FC3F7"), null, new Rect(r.X + 2, top ? r.Bottom - 2.2 : r.Y + 0.4, r.Width - 4, 1.8));
			}

			if (p.Uplink && _view != "photo")
			{
				var arrow = new StreamGeometry();
				using (var g = arrow.Open())
				{
					g.BeginFigure(new Point(r.Right - 2, r.Y + (top ? r.Height - 9 : 2)), true, true);
					g.LineTo(new Point(r.Right - 8, r.Y + (top ? r.Height - 2 : 2)), false, false);
					g.LineTo(new Point(r.Right - 2, r.Y + (top ? r.Height - 2 : 9)), false, false);
				}
				dc.DrawGeometry(Theme.Brush("#4FC3F7"), null, arrow);
			}

			// The veil over a non-matching drawn port extends 6 px above and below, to cover its
			// LEDs too.
			if (!match)
				dc.DrawRoundedRectangle(onPhoto ? photoVeil : veil, null, new Rect(r.X - 1.5, r.Y - (onPhoto ? 1.5 : 6), r.Width + 3, r.Height + (onPhoto ? 3 : 12)), 2, 2);

			Pen? border = p.Port == _selected ? selPen : p == _hover ? hoverPen : _view == "photo" ? null : p.Errors > 0 ? errPen : p.Log ? logPen : null;
			if (border != null)
				dc.DrawRoundedRectangle(null, border, new Rect(r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4), 3, 3);
		}
	}

	/// <summary>
	/// Keeps the text after the last '/', so "1/1/24" gives "24". Names without a slash, or ending
	/// in one, are returned whole.
	/// </summary>
	static string ShortPort(string port)
	{
		int i = port.LastIndexOf('/');
		if (i < 0 || i >= port.Length - 1) return port;
		return port.Substring(i + 1);
	}

	/// <summary>
	/// Takes the first model-number token, 3–4 digits with an optional letter and one or more dash
	/// parts, such as "1234X-48G-4SFP". A FlexFabric/FF form is rewritten as "FlexFabric", the
	/// four-digit number and the next token. The result is cut to 26 characters plus an ellipsis.
	/// </summary>
	static string ShortModel(string? model)
	{
		var m = Regex.Match(model ?? "", @"\b(\d{3,4}[A-Z]?(?:-[\w+]+)+)");
		var text = m.Success ? m.Groups[1].Value : model ?? "";
		var ff = Regex.Match(model ?? "", @"(FlexFabric|FF)\s+(\d{4})\s+(\S+)");
		if (ff.Success) text = "FlexFabric " + ff.Groups[2].Value + " " + ff.Groups[3].Value;
		return text.Length <= 26 ? text : text.Substring(0, 26) + "…";
	}

	/// <summary>
	/// The front view takes over whenever it is on and there are ports. Otherwise the tile
	/// background is at least 100 × 40, so the empty-state text has room.
	/// </summary>
	protected override void OnRender(DrawingContext dc)
	{
		_dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		if (_front && _ports.Count > 0) { RenderFront(dc); return; }
		var bg = new Rect(0, 0, Math.Max(_natural.Width, 100), Math.Max(_natural.Height, 40));
		dc.DrawRoundedRectangle(Theme.Brush("#263238"), new Pen(Theme.Brush("#455A64"), 1), bg, 8, 8);

		if (_ports.Count == 0)
		{
			dc.DrawText(GfxUi.Text(Lang.T("Keine Portdaten (Switch nicht gelesen)."), 13, Theme.Brush("#ECEFF1"), false, _dpi), new Point(14, 18));
			return;
		}

		foreach (var (text, pos) in _groupLabels)
			dc.DrawText(GfxUi.Text(text, 10.5, Theme.Brush("#B0BEC5"), true, _dpi), pos);

		var errPen = new Pen(Theme.Brush("#FF1744"), 2.5);
		var logPen = new Pen(Theme.Brush("#FF9100"), 2);
		var plainPen = new Pen(Theme.Brush("#546E7A"), 1);
		var selPen = new Pen(Theme.Brush("#FFEB3B"), 3);
		var hoverPen = new Pen(Theme.Brush("#FFFFFF"), 2);
		var authBrush = Theme.Brush("#E040FB");

		foreach (var pt in _ports)
		{
			Brush fill = pt.Colors.TryGetValue(_mode, out var c) ? c : Theme.Brush("#90A4AE");
			bool match = Matches(pt);
			// Non-matching tiles are drawn at 22 % opacity. The Pop at the end of the loop must
			// pair with this push.
			if (!match) dc.PushOpacity(0.22);

			// Selected beats hover, hover beats errors, errors beat log, and otherwise the plain
			// border is used.
			Pen border = (pt.Port == _selected) ? selPen : (pt == _hover) ? hoverPen : pt.Errors > 0 ? errPen : pt.Log ? logPen : plainPen;
			dc.DrawRoundedRectangle(fill, border, pt.Rect, 4, 4);

			if (pt.Auth && _mode == "status")
				dc.DrawRoundedRectangle(authBrush, null, new Rect(pt.Rect.X + 2, pt.Rect.Y + 1.5, pt.Rect.Width - 4, 4), 2, 2);

			var txt = GfxUi.TextOn(fill);
			var sub = GfxUi.SubOn(fill);
			dc.DrawText(GfxUi.Text(pt.Port, 11.5, txt, true, _dpi), new Point(pt.Rect.X + 4, pt.Rect.Y + 3));
			if (!string.IsNullOrEmpty(pt.Speed))
			{
				var t = GfxUi.Text(pt.Speed, 8.5, sub, false, _dpi);
				dc.DrawText(t, new Point(pt.Rect.Right - t.Width - 4, pt.Rect.Y + 5));
			}
			if (!string.IsNullOrEmpty(pt.Label))
				dc.DrawText(GfxUi.Text(pt.Label, 9.5, txt, false, _dpi, pt.Rect.Width - 7), new Point(pt.Rect.X + 4, pt.Rect.Bottom - 16));

			if (pt.Uplink)
			{
				var arrow = new StreamGeometry();
				using (var g = arrow.Open())
				{
					g.BeginFigure(new Point(pt.Rect.Right - 4, pt.Rect.Bottom - 12), true, true);
					g.LineTo(new Point(pt.Rect.Right - 10, pt.Rect.Bottom - 4), false, false);
					g.LineTo(new Point(pt.Rect.Right - 4, pt.Rect.Bottom - 4), false, false);
				}
				dc.DrawGeometry(txt, null, arrow);
			}

			if (!match) dc.Pop();
		}
	}

	/// <summary>
	/// Front-view points are divided by the scale to return to layout coordinates. Rects are
	/// inflated 2 px sideways and 6 px vertically, so LEDs and labels count as hits. The first
	/// matching port in list order wins, and empty rects never match.
	/// </summary>
	PortVm? Hit(Point pt)
	{
		if (_front && _scale > 0) pt = new Point(pt.X / _scale, pt.Y / _scale);
		return (_front ? _frontPorts : _ports).FirstOrDefault(p => { var r = p.Rect; if (r.IsEmpty) return false; if (_front) r.Inflate(2, 6); return r.Contains(pt); });
	}

	/// <summary>
	/// A redraw happens only when the hovered port changes. The tooltip is updated on every move
	/// and hidden when no port is under the cursor.
	/// </summary>
	protected override void OnMouseMove(MouseEventArgs e)
	{
		var pt = e.GetPosition(this);
		var hit = Hit(pt);
		if (hit != _hover)
		{
			_hover = hit;
			Cursor = hit != null ? Cursors.Hand : null;
			InvalidateVisual();
		}
		_tip.Show(hit?.Tip, pt);
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		_tip.Hide();
		if (_hover != null)
		{
			_hover = null;
			InvalidateVisual();
		}
	}

	/// <summary>
	/// Clicks on empty space or placeholders are ignored. A real port becomes selected by name
	/// before PortClicked is raised.
	/// </summary>
	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		var pt = e.GetPosition(this);
		var port = Hit(pt);
		if (port == null || port.Missing) return;
		_selected = port.Port;
		InvalidateVisual();
		_tip.Hide();
		PortClicked?.Invoke(port);
	}

	/// <summary>
	/// One face box in the front view, drawn or photo-based. StripRect and UplinkBox stay empty
	/// unless the layout sets them, and drawing checks IsEmpty.
	/// </summary>
	sealed class FrontUnit
	{
		public Rect Box;
		public bool Poe;
		public bool Fault;
		public BitmapSource? Photo;
		public Rect PhotoRect;
		public bool UplinkEmpty;
		public string Title = "";
		public string Sku = "";
		public string Model = "";
		public Rect StripRect = Rect.Empty;
		public Rect UplinkBox = Rect.Empty;
		public string UplinkTitle = "";
	}

	/// <summary>
	/// One chassis slot box. Photo and PhotoRect are set when a module image or management crop
	/// covers it, and Drawn marks composite-chassis slots that are drawn instead.
	/// </summary>
	sealed class FrontSlot
	{
		public Rect Box;
		public bool Empty;
		public bool Mm;
		public bool Guessed;
		public BitmapSource? Photo;
		public Rect PhotoRect;
		public bool Drawn;
		public string Slot = "";
		public string Title = "";
	}
}
