using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>Symbole aus der Windows-Symbolschrift (Segoe Fluent Icons, ersatzweise MDL2) und die Bausteine mit ihnen.</summary>
public static class Icons
{
    // Made on first use, so the glyph tables below stay usable where WPF is not loaded (search index).
    private static FontFamily? _font;
    private static Typeface? _face;
    public static FontFamily Font => _font ??= new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static Typeface Face => _face ??= new(Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>Stichwort (deutsch oder englisch, im Titel enthalten) → Symbol; der erste Treffer gilt.</summary>
    private static readonly (Regex Re, string Glyph)[] Words = new (string, string)[]
    {
        ("firewall", "\uE83D"),
        ("unifi|wlan|wifi|wireless", "\uE701"),
        ("zertifikat|certificate|\\bpki\\b", "\uEB95"),
        ("sicherheit|security|defender|bitlocker", "\uEA18"),
        ("update|patch", "\uE895"),
        ("\\bdns\\b|dhcp", "\uE774"),
        ("hardware|\\bilo\\b|idrac|\\bbmc\\b|redfish", "\uE950"),
        ("\\bip\\b|ip-ad|vlan|netz|network|switch", "\uE839"),
        ("vmware|vcenter|esxi|hyper-v|proxmox|virtu", "\uE7F8"),
        ("entra|azure|m365|microsoft 365|intune|cloud", "\uE753"),
        ("\\bduo\\b|\\bmfa\\b", "\uE8D7"),
        ("druck|print", "\uE749"),
        ("backup|sicherung|veeam", "\uE777"),
        ("storage|speicher|datenträger|laufwerk|\\bdisk", "\uEDA2"),
        ("gpo|richtlinie|polic", "\uE7C3"),
        ("freigabe|share", Symbols.Share),
        ("dienst|service", "\uE713"),
        ("software|anwendung|application|programm", "\uECAA"),
        ("berechtigung|permission|rechte", "\uE8D7"),
        ("gruppe|group", Symbols.Groups),
        ("benutzer|user|konto|konten|account|\\bad\\b|active directory|domäne|domain", Symbols.User),
        ("suche|search", "\uE721"),
        ("ordner|folder", "\uE8B7"),
        ("abhängigkeit|dependenc|kette|chain", "\uE71B"),
        ("zeit|\\btime|\\bntp\\b", "\uE823"),
        ("ereignis|event|protokoll|\\blogs?\\b", "\uE7C3"),
        ("system|server|windows|computer|linux", Symbols.Server),
        ("liste|\\blist", "\uE8FD"),
    }.Select(w => (new Regex(w.Item1, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), w.Item2)).ToArray();

    /// <summary>Symbol zu einem Titel oder Stichwort, sonst null.</summary>
    public static string? TryFor(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (var (re, glyph) in Words)
            if (re.IsMatch(text)) return glyph;
        return null;
    }

    /// <summary>Symbol zu einem Titel; ohne Treffer das Listensymbol.</summary>
    public static string For(string? text) => TryFor(text) ?? "\uE8FD";

    /// <summary>Symbol für eine Systemart (Windows, Switch, ESXi …); Domänencontroller nach Rolle.</summary>
    public static string Kind(string? kind, string? roles = null) => kind switch
    {
        "Switch" => "\uE839",
        "Firewall" => "\uE83D",
        "UniFi" => "\uE701",
        "ESXi" or "vCenter" or "ProxmoxNode" or "HyperV" => "\uE7F8",
        "ClusterName" => Symbols.Groups,
        "EntraTenant" => "\uE753",
        "DuoTenant" => "\uE8D7",
        "PrintixTenant" => "\uE749",
        "Linux" => "\uE756",
        "VeeamServer" => "\uE777",
        "Bmc" => "\uE950",
        "Storage" => "\uEDA2",
        _ => Regex.IsMatch(roles ?? "", @"\bDC\b") ? Symbols.User : Symbols.Server,
    };

    /// <summary>Symbol für einen Schweregrad (Kritisch, Hoch, Mittel, Info …).</summary>
    public static string Sev(string? sev) => Theme.SevRank(sev) switch
    {
        0 => "\uE783",
        1 => "\uE7BA",
        2 => "\uE7C1",
        3 or 4 => "\uE946",
        _ => "\uE9CE",
    };

    /// <param name="width">Feste Breite, 0 = so breit wie das Zeichen.</param>
    public static TextBlock Glyph(string glyph, double size = 14, Brush? fg = null, string? tip = null, double width = 0)
    {
        var t = new TextBlock { Text = glyph, FontFamily = Font, FontSize = size, VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
        if (fg != null) t.Foreground = fg;
        if (width > 0) { t.Width = width; t.TextAlignment = TextAlignment.Center; }
        return t;
    }

    /// <summary>Symbol und Text nebeneinander; Children[0] ist das Symbol, Children[1] der Text.</summary>
    /// <param name="pad">Abstand zwischen Symbol und Text.</param>
    /// <param name="opacity">Deckkraft des Symbols.</param>
    public static StackPanel WithText(string glyph, string text, double size = 14, Brush? fg = null, double pad = 6,
        FontWeight? weight = null, double opacity = 1)
    {
        var g = Glyph(glyph, size, fg);
        g.Margin = new Thickness(0, 0, pad, 0);
        g.Opacity = opacity;
        var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center, FontWeight = weight ?? FontWeights.Normal };
        if (fg != null) t.Foreground = fg;
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { g, t } };
    }

    /// <summary>Seitentitel mit vorangestelltem Symbol in Titelgröße.</summary>
    public static StackPanel Titled(string glyph, TextBlock title)
    {
        var g = Glyph(glyph, title.FontSize);
        g.Margin = new Thickness(0, 0, 10, 0);
        g.Opacity = 0.85;
        title.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { g, title } };
    }
}

/// <summary>Feste Symbole der Auswertungsseiten.</summary>
public static class Symbols
{
    public const string Dashboard = "\uF246", User = "\uE77B", Contact = "\uE779", Groups = "\uE902",
        Server = "\uE7F4", Share = "\uE72D";
}

/// <summary>Tabellenzelle Text → Symbol (Spalten „Kategorie“/„Bereich“).</summary>
public sealed class IconConverter : IValueConverter
{
    public static readonly IconConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s && s.Length > 0 ? Icons.For(s) : "";
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Tabellenzelle Hersteller-/Produkttext → Markenzeichen, ohne bekannte Marke nichts.</summary>
public sealed class BrandElementConverter : IValueConverter
{
    public static readonly BrandElementConverter Instance = new();
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s ? BrandIcons.ElementFor(s, 16) : null;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
