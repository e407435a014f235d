using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ValsaNex.Core;

/// <summary>
/// Brand mark lookup for Uninstall DisplayIcon paths and free text.
/// Paths and hex fills come from Simple Icons.
/// </summary>
public static partial class BrandIcons
{
    /// <summary>
    /// Windows' four-square tile logo, drawn as four squares. Simple Icons has no
    /// Windows entry of its own.
    /// </summary>
    private const string WinTiles =
        "M0 0h11.4v11.4H0zM12.6 0H24v11.4H12.6zM0 12.6h11.4V24H0zM12.6 12.6H24V24H12.6z";

    /// <summary>Tile colours in reading order; declared before Extra, which copies them.</summary>
    private static readonly string[] WinHex = { "#F25022", "#7FBA00", "#00A4EF", "#FFB900" };

    /// <summary>
    /// Built lazily on first use by ByKeyMap; the ??= is not guarded, so concurrent first calls may
    /// each build a map, and the last assignment wins.
    /// </summary>
    private static Dictionary<string, Brand> _byKey;

    /// <summary>Brands the Simple Icons data does not provide.</summary>
    private static readonly Brand[] Extra =
    {
        new Brand { Key = "windows", Title = "Windows", Hex = "#0078D4", Path = WinTiles, Tiles = (string[])WinHex.Clone() },
        new() { Key = "hpe",    Title = "Hewlett Packard Enterprise", Hex = "#01A982", GlyphKeyword = "HP" },
        new() { Key = "printix", Title = "Printix", Hex = "#2563EB", GlyphKeyword = "Printer", Path = "M6 2h12v5H6zM3 9h18v8h-3v5H6v-5H3z" },
    };

    private static Dictionary<string, Brand> ByKeyMap => _byKey ??= BuildMap();

    /// <summary>Everything the application matches for itself, used by the picker.
    /// Ordered by title rather than by key, which carries no meaning a person can
    /// search by.</summary>
    public static IEnumerable<Brand> All => ByKeyMap.Values.OrderBy(b => b.Title, StringComparer.CurrentCultureIgnoreCase);

    private static Dictionary<string, Brand> BuildMap()
    {
        // Keys compare case-insensitively, so "VMware" and "vmware" reach the same brand in ByKey.
        var m = new Dictionary<string, Brand>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, title, hex, path) in SimpleIcons)
            m[key] = new Brand { Key = key, Title = title, Hex = hex, Path = path };
        // Extra entries are added after the Simple Icons data, so a key present in both takes the
        // Extra definition.
        foreach (var b in Extra)
            m[b.Key] = b;
        return m;
    }

    /// <summary>The brand behind a stored marker (an <c>Asset.Icon</c> value or a
    /// folder icon), or null.</summary>
    public static Brand ByKey(string key)
        => key is not null && ByKeyMap.TryGetValue(key, out var b) ? b : null;

    /// <summary>Ordered heuristics: first match wins.</summary>
    private static readonly (Regex Re, string Key)[] Rules;

    /// <summary>
    /// Keyed by the exact text (ordinal), so differently cased copies of the same string are
    /// computed and cached separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Brand> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Sentinel for "no brand": ConcurrentDictionary cannot hold null values, so misses are cached
    /// as None and turned back into null by Match.
    /// </summary>
    private static readonly Brand None = new() { Key = "", Title = "" };

    private static readonly ConcurrentDictionary<string, Geometry> _geo = new();
    private static readonly ConcurrentDictionary<string, SolidColorBrush> _brushes = new(StringComparer.Ordinal);

    private static readonly Dictionary<string, string> Monograms;
    private static readonly (string Key, string Title, string Hex, string Path)[] SimpleIcons;

    private static (Regex, string)[] Build((string Pat, string Key)[] src)
        => src.Select(r => (new Regex(r.Pat,
              RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
            r.Key)).ToArray();

    /// <summary>The brand a free-text uninstall entry or model string refers to,
    /// else null.</summary>
    public static Brand Match(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Production text is low-cardinality (same uninstall/model strings repeat).
        var hit = _cache.GetOrAdd(text, Compute);
        // Reference comparison against the sentinel; a real brand with an empty key is never None.
        return hit == None ? null : hit;
    }

    /// <summary>
    /// The mark for a whole appliance — the same rules a device name goes through,
    /// plus the structural knowledge the scanner already has: an ESXi inventory is
    /// VMware, a Veeam one is Veeam, a BMC is judged by the OS or model it carries.
    /// This changes which *vendor* appears; it does not choose the abstract icon.
    /// </summary>
    public static Brand ForSystem(string kind, string os = null, string model = null)
    {
        // Tenant and hypervisor kinds map straight to a vendor; device kinds try their text first,
        // checking model before OS where the hardware maker matters more than the software it
        // runs.
        return kind switch
        {
            "ESXi" or "vCenter"          => ByKey("vmware"),
            "EntraTenant"                => ByKey("entra"),
            "VeeamServer"                => ByKey("veeam"),
            "ProxmoxNode"                => ByKey("proxmox"),
            "DuoTenant"                  => ByKey("duo"),
            "PrintixTenant"              => ByKey("printix"),
            "Bmc"                        => Match(os) ?? Match(model),
            "Storage"                    => Match(model) ?? Match(os),
            "UniFi"                      => ByKey("ubiquiti"),
            "Firewall"                   => Match(model) ?? Match(os) ?? ByKey("cisco"),
            "Switch"                     => Match(model) ?? Match(os),
            "Linux"                      => Match(os) ?? ByKey("linux"),
            _                            => Match(os) ?? (kind != "Windows" && !string.IsNullOrEmpty(kind)
                                                ? Match(model)
                                                : ByKey("windows")),
        };
    }

    /// <summary>
    /// Rules are tried in order and the first matching pattern decides; a rule whose key is absent
    /// from the map yields None and stops the search rather than trying later rules.
    /// </summary>
    private static Brand Compute(string t)
    {
        foreach (var (re, key) in Rules)
            if (re.IsMatch(t)) return ByKey(key) ?? None;
        return None;
    }

    private static Geometry Geo(string path)
        => _geo.GetOrAdd(path, p => { var g = Geometry.Parse(p); g.Freeze(); return g; });

    private static SolidColorBrush BrushOf(string hex)
        => _brushes.GetOrAdd(hex, h =>
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
            b.Freeze(); return b;
        });

    // Simple Icons palettes are tuned for white backgrounds; pure black or
    // near-black brands vanish in a dark theme. The theme is checked on each
    // build so system theme switches are handled without restart.
    private static double Lum(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    /// <summary>
    /// Without a running Application or the resource, the theme counts as light.
    /// </summary>
    private static bool IsDark()
        => Application.Current?.TryFindResource("ApplicationBackgroundBrush") is SolidColorBrush ab
           && Lum(ab.Color) < 0.5;

    private static Brush Readable(string hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        double lum = Lum(c);
        bool dark = IsDark();
        // Only dark marks on a dark background are lightened, and darker ones more: lum 0.1 mixes
        // 40% white, lum 0.3 only 20%.
        if (dark && lum < 0.32)
            c = Mix(c, Colors.White, 0.5 - lum);
        else if (!dark && lum > 0.82)
            c = Mix(c, Colors.Black, 0.45);
        // Going through the hex string lets the adjusted colour share the frozen brush cache.
        return BrushOf(c.ToString());
    }

    private static Color Mix(Color a, Color b, double t)
        => Color.FromRgb((byte)(a.R + (b.R - a.R) * t),
                         (byte)(a.G + (b.G - a.G) * t),
                         (byte)(a.B + (b.B - a.B) * t));

    /// <summary>A small brand mark, or null when there is no brand (the caller then
    /// falls back to its generic symbol). Path rendering stretches the 24-unit mark
    /// uniformly into a square.</summary>
    public static FrameworkElement Element(Brand b, double size = 16, string tip = null)
    {
        if (b is null) return null;

        FrameworkElement mark;
        if (b.Tiles is { Length: 4 } quad)
        {
            // Four squares instead of one path, each in its own colour.
            var grid = new Grid { Width = size, Height = size };
            // Gap is size/16 with a floor of one unit: 1 at 16, 2 at 32; each tile is then (16 -
            // 1) / 2 = 7.5 wide.
            var gap = Math.Max(1.0, size / 16.0);    // gap between tiles, scales with the mark
            double edge = (size - gap) / 2.0;
            for (int i = 0; i < 4; i++)
            {
                // Tiles fill in reading order: 0 top-left, 1 top-right, 2 bottom-left, 3
                // bottom-right.
                var sq = new Rectangle
                {
                    Width = edge, Height = edge,
                    Fill = BrushOf(b.Tiles[i]),
                    HorizontalAlignment = i % 2 == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    VerticalAlignment   = i < 2      ? VerticalAlignment.Top   : VerticalAlignment.Bottom,
                };
                grid.Children.Add(sq);
            }
            mark = grid;
        }
        else if (Monograms.TryGetValue(b.Key, out var mono))
        {
            // A brand without usable artwork: its letters in white on a block of its
            // own colour, darkened when too light and replaced when too dark.
            var bg = (Color)ColorConverter.ConvertFromString(b.Hex);
            // Lum is 0..1; above 0.7 white letters would be hard to read, so the block is darkened
            // by 35%; below 0.06 a fixed slate grey replaces it.
            if (Lum(bg) > 0.7)
                bg = Mix(bg, Colors.Black, 0.35);
            else if (Lum(bg) < 0.06)
                bg = Color.FromRgb(0x45, 0x4F, 0x5A);

            mark = new Border
            {
                Width = size, Height = size,
                CornerRadius = new CornerRadius(size * 0.22),
                Background = BrushOf(bg.ToString()),
                Child = new TextBlock
                {
                    Text = mono, Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = size * (mono.Length > 2 ? 0.36 : mono.Length == 2 ? 0.46 : 0.62),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                },
            };
        }
        else if (!string.IsNullOrEmpty(b.Path))
        {
            // Geometry is parsed once per path string and frozen, so marks for the same brand
            // share it.
            var p = new Path { Data = Geo(b.Path), Width = size, Height = size };
            p.Stretch = System.Windows.Media.Stretch.Uniform;
            // Snapping is turned off so a small stretched mark keeps its anti-aliased edges.
            p.SnapsToDevicePixels = false;
            var bg = (Color)ColorConverter.ConvertFromString(b.Hex);
            // Near-black and near-white marks take the theme's primary text colour,
            // so they stay visible in both themes.
            if (Lum(bg) < 0.06 || Lum(bg) > 0.95)
                p.SetResourceReference(Path.FillProperty, "TextFillColorPrimaryBrush");
            else
                p.Fill = Readable(b.Hex);
            mark = p;
        }
        else
        {
            // Brand with no path (e.g. HPE): reuse a generic Fluent glyph and
            // tint it with the brand hex.
            mark = Icons.Glyph(Icons.For(b.GlyphKeyword ?? b.Title),
                               size, Readable(b.Hex), null, 0);
            // Glyph width is set explicitly so the fallback mark occupies the same square as the
            // other mark kinds.
            mark.Width = size;
        }
        mark.VerticalAlignment = VerticalAlignment.Center;
        // An explicit tip overrides the brand title.
        mark.ToolTip = tip ?? b.Title;
        return mark;
    }

    /// <summary>Resolve a brand mark from free text, falling back to a generic Fluent
    /// glyph so hardware/server rows stay visually aligned when the manufacturer is
    /// not in the catalog. Returns null only when neither applies.</summary>
    public static FrameworkElement ElementFor(string text, double size = 16,
        string fallbackGlyph = null, Brush fallbackFg = null)
    {
        var brand = Match(text);
        if (brand is not null)
            return Element(brand, size);
        if (fallbackGlyph is not null)
            return Icons.Glyph(fallbackGlyph, size, fallbackFg, null, size);
        return null;
    }

}
