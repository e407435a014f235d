/*
 * Shows the details of one selected system: a header card, a bar of fixed sections, and a content
 * host below them. ShowLoading paints the header from the inventory row straight away. Show then
 * takes the header JSON, the scan tabs and the row, fills the facts and reason lines, builds the
 * action buttons and metric tiles, and calls Rebuild. Rebuild sorts the visible tabs into sections
 * by title through SectionOf and opens the section last chosen for this kind, or the overview.
 * ShowSection builds a section's content lazily and caches one view per section; _fresh records
 * which sections have been filled since the last Rebuild. Width changes swap the bar between
 * labelled and icon-only, and the empty-tab link toggles hiding of empty tabs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Text.Json.Nodes;
using ValsaNex.Core;

namespace ValsaNex.Features.Systems;

/// <summary>
/// Detailansicht eines Systems: Kopf mit Zustand, Fakten, Kennzahl-Kacheln und Aktionen, darunter feste Bereiche
/// (Überblick, Probleme, Rollen, System, Netzwerk, Sicherheit, Module, Erfassung), in die die Reiter des Scan-Ergebnisses einsortiert werden.
/// </summary>
public sealed class SystemDetailsView : DockPanel
{
    /// <summary>
    /// Header card docked at the top; its only child is the column holding the title row, role
    /// chips, facts line and reason line.
    /// </summary>
    private readonly Border _card;
    /// <summary>
    /// Its content is swapped between a vendor logo and a kind glyph each time a system is shown.
    /// </summary>
    private readonly ContentControl _kindIcon;
    /// <summary>
    /// Status dot, filled from the row colour, or from the header's "color" when there is no row.
    /// </summary>
    private readonly Ellipse _dot;
    private readonly TextBlock _title;
    /// <summary>
    /// _chips holds one pill per detected role, _tiles the metric tiles, which are placed into the
    /// overview content rather than the card, and _actions the jump and tool buttons.
    /// </summary>
    private readonly WrapPanel _chips, _tiles, _actions;
    /// <summary>
    /// _facts is the single facts line under the title; _reason shows problem or pending reasons
    /// and stays collapsed otherwise.
    /// </summary>
    private readonly TextBlock _facts, _reason;
    /// <summary>
    /// Device picture frame; ShowDeviceImage collapses it and clears its child before every lookup.
    /// </summary>
    private readonly Border _devImg;

    // Titelzeile: Gerätebild, Art-Symbol, Name, Art und Zustand
    private readonly WrapPanel _titleRow;
    /// <summary>
    /// Kind and status pills, repainted in place through PaintChip rather than recreated.
    /// </summary>
    private readonly Border _kindChip, _statusChip;
    /// <summary>
    /// Wrap panel holding the title row and the actions, so the buttons drop to a new line when
    /// space runs short.
    /// </summary>
    private readonly WrapPanel _top;

    /// <summary>
    /// Replaced with a new instance whenever the compact mode flips, so the selection and the
    /// Selected handler live on whichever instance is current.
    /// </summary>
    private SectionNav? _nav;
    /// <summary>
    /// Fixed slot in the layout that receives each new SectionNav instance.
    /// </summary>
    private readonly ContentControl _navHost;
    /// <summary>
    /// Clickable hint under the bar; shown only when empty tabs are hidden, and it toggles
    /// _showEmpty.
    /// </summary>
    private readonly TextBlock _emptyLink;
    /// <summary>
    /// Receives the content of the current section: the overview scroll viewer, a DockPanel, or a
    /// cached SectionsView.
    /// </summary>
    private readonly ContentControl _host;
    /// <summary>
    /// One SectionsView per section key, kept across Show calls; the content is refilled through
    /// SetTabs whenever the key is missing from _fresh.
    /// </summary>
    private readonly Dictionary<string, SectionsView> _views = new();
    private readonly HashSet<string> _fresh = new();   // Oberflächen-Bereiche, deren Inhalt schon einmal aufgebaut wurde
    private ScrollViewer? _ovScroll;                   // Steckbrief-Ansicht bleibt beim Umschalten erhalten (Scroll)
    private readonly Border _glance;                   // „Auf einen Blick“: wichtigste Fakten je Art + Dringendste Probleme

    /// <summary>
    /// Scan tabs of the current system. KvValue, FindSection, BuildTiles, BuildGlance and Rebuild
    /// all read this list, so it must be set before any of them runs.
    /// </summary>
    private List<UiTab> _tabs = new();
    private Dictionary<string, List<UiTab>> _bySection = new();   // Bereichsschlüssel → Seiten (sichtbare)
    /// <summary>
    /// _kind defaults to "Windows" and is the key under which the last chosen section is
    /// remembered; _fqdn is the RDP target.
    /// </summary>
    private string? _name, _kind = "Windows", _fqdn;
    /// <summary>
    /// Inventory row of the current system; it may be null, and every read of it falls back to
    /// zero, empty or null.
    /// </summary>
    private ServerRowVm? _row;
    /// <summary>
    /// When true, Rebuild keeps tabs with no rows instead of filtering them out.
    /// </summary>
    private bool _showEmpty;
    /// <summary>
    /// Number of tabs filtered out by the last full Rebuild; it drives the text and visibility of
    /// the empty-tab link.
    /// </summary>
    private int _hiddenEmpty;
    /// <summary>
    /// True only while the bar's Selected handler runs, so only clicks by the user are saved as the
    /// remembered section, never programmatic selection.
    /// </summary>
    private bool _userPick;

    public SystemDetailsView()
    {
        // The host is added last, so with LastChildFill it takes all the space left below the
        // docked card and bar area.
        LastChildFill = true;
        _card = new Border { Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 8) };
        // Stabiler Einhängepunkt: der Inhalt wechselt zwischen Art-Symbol und Herstellerlogo
        _kindIcon = new ContentControl { Focusable = false, IsTabStop = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0) };
        // Dot size and margin match the chips' vertical centring in the title row.
        _dot = new Ellipse { Width = 12, Height = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // FindResource throws if the "PageTitle" style is not in the application resources.
        _title = new TextBlock { Style = (Style)Application.Current.FindResource("PageTitle"), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center };
        // The role chips sit on their own line under the title row.
        _chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        _facts = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(0, 4, 0, 0) };
        // Starts collapsed; only Show makes it visible, and only for problem or pending systems.
        _reason = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        // Top margin applies only until ShowSection moves the tiles into the overview, where the
        // margin is reset.
        _tiles = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        _actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        // Gerätebild oben links: ausgeblendet, solange keins gefunden ist
        _devImg = new Border { Width = 150, Height = 48, Margin = new Thickness(0, 0, 12, 0), Padding = new Thickness(4),
            CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // The right margin keeps a gap between the title row and the action buttons when both fit
        // on one line.
        _titleRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0) };
        _top = new WrapPanel();
        // Both pills start with empty text and neutral colours, and stay collapsed until a row
        // fills them.
        _kindChip = Chip("");
        _statusChip = Chip("");

        // Not focusable, so keyboard focus goes to the bar's own items rather than to this
        // wrapper.
        _navHost = new ContentControl { Focusable = false };
        // Glance box; BuildGlance sets its child, or null when there is nothing to show.
        _glance = new Border { Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 8) };
        // Uses the accent colour and a hand cursor so it reads as a link, although it is a plain
        // TextBlock with a mouse handler.
        _emptyLink = new TextBlock { Foreground = Theme.Accent, Cursor = Cursors.Hand, FontSize = 11.5, Margin = new Thickness(4, 0, 0, 6),
            Visibility = Visibility.Collapsed };
        // Content slot for the current section; not focusable, like the bar host.
        _host = new ContentControl { Focusable = false };

        // Brushes are set after construction from the theme, for the card and the glance box
        // alike.
        _card.Background = Theme.Card; _card.BorderBrush = Theme.Line; _glance.Background = Theme.Card; _glance.BorderBrush = Theme.Line;
        // Everything stacks vertically under the title, so long names never push the facts line
        // sideways.
        StackPanel titleCol = new();   // Namenszeile + Zeile(n) unter dem Namen + Gründe: alles unter dem Titel, nichts hinter ihm
        // Standardsymbol, bis ein System gewählt ist
        _kindIcon.Content = Icons.Glyph("\uE7F4", 20);
        // The device picture comes first and stays collapsed until a model resolves to a picture.
        _titleRow.Children.Add(_devImg);     // links: Gerätebild
        _titleRow.Children.Add(_kindIcon);
        // Reihenfolge von links nach rechts: Gerätebild → Art-Symbol → Zustandspunkt → Name → Art → Zustand
        _titleRow.Children.Add(_dot); _titleRow.Children.Add(_title);
        // The left margin separates the kind pill from the name.
        _kindChip.Margin = new Thickness(12, 0, 4, 0); _kindChip.VerticalAlignment = VerticalAlignment.Center;
        // The status pill follows the kind pill with only a small gap.
        _statusChip.Margin = new Thickness(0, 0, 4, 0); _statusChip.VerticalAlignment = VerticalAlignment.Center;
        // Both pills are added once here and later only repainted.
        _titleRow.Children.Add(_kindChip); _titleRow.Children.Add(_statusChip);
        // The title row shares the top wrap panel with the actions.
        _top.Children.Add(_titleRow);
        _top.Children.Add(_actions);
        // Order in the column: top row, role chips, facts, reason.
        titleCol.Children.Add(_top);
        titleCol.Children.Add(_chips);
        titleCol.Children.Add(_facts);
        titleCol.Children.Add(_reason);
        // The card gets its single child here.
        _card.Child = titleCol;
        // Docked first, so it sits above the bar area.
        SetDock(_card, Dock.Top);
        // Added before the bar area, which fixes the top-to-bottom order.
        Children.Add(_card);

        // The bar and the empty-tab hint are docked together under the card.
        StackPanel navArea = new();   // Leiste + Hinweiszeile
        navArea.Children.Add(_navHost);
        navArea.Children.Add(_emptyLink);
        // Docked at the top under the card; the content host is added after it and fills the rest.
        SetDock(navArea, Dock.Top);
        Children.Add(navArea);
        // Added last and undocked, so LastChildFill gives it the remaining space.
        Children.Add(_host);

        // Starts with the wide bar, because ActualWidth is still 0 before the first layout pass.
        EnsureNav(false);
        // Width changes are handled in OnSizeChanged, which rebuilds only the bar.
        SizeChanged += OnSizeChanged;
        _emptyLink.MouseLeftButtonUp += OnEmptyLinkClick;

        // Placeholder state until ShowLoading or Show is called; actions and pills stay hidden.
        _title.Text = Lang.T("Kein System gewählt");
        _facts.Text = Lang.T("Links ein System auswählen.");
        _card.Visibility = Visibility.Visible;
        _actions.Visibility = Visibility.Collapsed;
        _kindChip.Visibility = Visibility.Collapsed;
        _statusChip.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Creates a rounded pill and paints it through PaintChip, the same routine used later to
    /// repaint the kind and status pills.
    /// </summary>
    private static Border Chip(string text, Brush? color = null, string? tip = null)
    {
        // Rounded border with small padding; the colours come from PaintChip.
        Border border = new()
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 2), Margin = new Thickness(0, 0, 4, 4),
            BorderThickness = new Thickness(1)
        };
        // PaintChip casts Child to TextBlock, so the child must stay a TextBlock.
        border.Child = new TextBlock { Text = text, FontSize = 11.5 };
        // A null tip leaves the pill without a tooltip.
        border.ToolTip = tip;
        // A null colour gives the neutral look.
        PaintChip(border, text, color);
        // The caller places the pill and may change its margin.
        return border;
    }

    /// <summary>
    /// Only a SolidColorBrush gives a tinted pill; for example a colour of (200,0,0) becomes fill
    /// ARGB(40,200,0,0) and border ARGB(144,200,0,0). Null or any other brush type falls back to
    /// the neutral card look.
    /// </summary>
    private static void PaintChip(Border b, string text, Brush? color)
    {
        ((TextBlock)b.Child).Text = text;
        // Only a SolidColorBrush exposes a single colour that can be tinted.
        if (color is SolidColorBrush sc)
        {
            // Low alpha fill and stronger alpha border keep the text readable on the tint.
            b.Background = new SolidColorBrush(Color.FromArgb(40, sc.Color.R, sc.Color.G, sc.Color.B));
            // The border uses the same colour at about half opacity.
            b.BorderBrush = new SolidColorBrush(Color.FromArgb(144, sc.Color.R, sc.Color.G, sc.Color.B));
            ((TextBlock)b.Child).Foreground = Theme.IsDark ? Theme.Fore : color;   // 0.6-Tönung auf dunkler Fläche zu leise
            ((TextBlock)b.Child).FontWeight = FontWeights.SemiBold;
        }
        else
        {
            // Neutral look; the font weight is reset as well, because the same pill may have been
            // coloured before.
            b.Background = Theme.Card; b.BorderBrush = Theme.Line; ((TextBlock)b.Child).Foreground = Theme.Fore;
            ((TextBlock)b.Child).FontWeight = FontWeights.Normal;
        }
    }

    /// <summary>
    /// Reads _nav.Compact when the button is built, so the buttons must be rebuilt after a mode
    /// change; Rebuild does this through BuildActions.
    /// </summary>
    private Button Action(string text, string glyph, string tip, Action a)
    {
        // Schmale Leiste: nur Symbol, die Beschriftung wandert in den Tooltip
        bool small = _nav != null && _nav.Compact;
        // Compact mode shows only the icon and puts the label in front of the tooltip.
        Button b = new()
        {
            Content = small ? Icons.Glyph(glyph, 14) : Icons.WithText(glyph, text, 13, null, 6, null, 0.85),
            Padding = small ? new Thickness(7, 4, 7, 4) : new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 4), ToolTip = small ? text + " – " + tip : tip
        };
        // The action runs on each click; the caller decides what it captures.
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>Kennzahl-Kachel mit farbigem Akzentstreifen – Farbe als Zustandslicht, nicht als Fläche.</summary>
    private FrameworkElement Tile(string value, string label, Brush? accent, string tip, Action? click)
        => Tile(new TextBlock { Text = value, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = accent ?? Theme.Fore }, label, accent, tip, click);

    /// <summary>
    /// Value on top and label underneath, with a 3-pixel bar on the left that uses the accent
    /// colour, or the neutral line colour when accent is null.
    /// </summary>
    private FrameworkElement Tile(TextBlock valueText, string label, Brush? accent, string tip, Action? click)
    {
        // Value and label stacked vertically.
        StackPanel col = new();
        col.Children.Add(valueText);
        // The label wraps within 150 pixels, so long labels make a tile taller rather than wider.
        col.Children.Add(new TextBlock { Text = label, FontSize = 11, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, MaxWidth = 150 });
        // Akzentstreifen links + Zahl/Label rechts: Zustand aus drei Metern lesbar, Kachelrand bleibt neutral
        Border bar = new() { Width = 3, CornerRadius = new CornerRadius(2), Background = accent ?? Theme.Line,
            Margin = new Thickness(0, 0, 8, 0) };
        // The DockPanel keeps the bar at the full height of the value and label column.
        DockPanel wrap = new();
        // The bar is docked left; the column fills the rest.
        DockPanel.SetDock(bar, Dock.Left);
        // The bar is added first, so it docks left.
        wrap.Children.Add(bar);
        // The column fills the rest of the DockPanel.
        wrap.Children.Add(col);
        // Neutral frame and background, with MinWidth 84 so short values still make even tiles.
        Border b = new()
        {
            Child = wrap, Padding = new Thickness(7, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
            BorderBrush = Theme.Line, Background = Theme.Back, MinWidth = 84, ToolTip = tip
        };
        // Only clickable tiles get a hand cursor, hover highlight and click handler.
        if (click != null)
        {
            // The cursor signals that the tile can be clicked.
            b.Cursor = Cursors.Hand;
            // Hover highlight uses the accent colour.
            b.MouseEnter += (_, _) => b.BorderBrush = Theme.Accent;
            // The border returns to the neutral line colour on leave.
            b.MouseLeave += (_, _) => b.BorderBrush = Theme.Line;
            // The click runs on mouse-up over the tile.
            b.MouseLeftButtonUp += (_, _) => click();
        }
        // The caller adds the tile to _tiles.
        return b;
    }

    /// <summary>
    /// Updates only the name, title and header; tabs, bar and content still show the previous
    /// system until Show is called.
    /// </summary>
    public void ShowLoading(string name, ServerRowVm? row)
    {
        // Stored so later calls work on the system that is loading.
        _name = name; _row = row;
        // The name appears at once.
        _title.Text = name;
        // Placeholder until Show replaces the facts line.
        _facts.Text = Lang.T("Lade Details …");
        // Kopfdaten kommen jetzt – nicht erst, wenn die Details geladen sind
        if (row != null)
            FillHeaderFromRow(row);
    }

    /// <summary>
    /// Replaces only the facts line; the title and content stay as they were.
    /// </summary>
    public void ShowError(string name) => _facts.Text = Lang.T("Details konnten nicht geladen werden.");

    /// <summary>Steckbriefkopf aus der Bestandszeile (sofortige Anzeige).</summary>
    private void FillHeaderFromRow(ServerRowVm r)
    {
        // Row colour for the status dot.
        _dot.Fill = r.Color;

        // Herstellerlogo, sonst Symbol der Art
        Brand? brand = BrandIcons.ForSystem(r.Kind, r.OS, r.OS);
        // A vendor logo is used when BrandIcons knows the kind or OS; otherwise the kind glyph,
        // which also depends on the roles.
        _kindIcon.Content = brand != null ? BrandIcons.Element(brand, 22, null) : (object)Icons.Glyph(Icons.Kind(r.Kind, r.Roles), 20);

        // The kind pill shows the row's KindTip with neutral colours.
        PaintChip(_kindChip, r.KindTip, null);

        // Status class "ok" shows "gescannt"; any other class shows the row status text, or "nicht
        // gescannt" when that is empty. The colour follows the class: ok, problem, running, or
        // grey for anything else.
        PaintChip(_statusChip, r.StatusClass == "ok" ? "gescannt" : r.Status.Length > 0 ? r.Status : Lang.T("nicht gescannt"),
            r.StatusClass switch
            {
                "ok" => Theme.Ok,
                "problem" => Theme.High,
                "running" => Theme.Info,
                _ => Theme.Grey
            });
        // The full status explanation stays available as a tooltip.
        _statusChip.ToolTip = r.StatusTip;
        // The pills are shown only once a row has filled them.
        _kindChip.Visibility = Visibility.Visible;
        _statusChip.Visibility = Visibility.Visible;

        // Role chips are rebuilt from scratch for each row; with no roles the chip line collapses.
        _chips.Children.Clear();
        foreach (string role in r.RoleList)
            _chips.Children.Add(Chip(role, null, Lang.T("Erkannte Rolle")));
        _chips.Visibility = _chips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Gerätebild links oben im Kopf, aufgelöst aus dem Gerätemodell. Kein Treffer → Kachel bleibt aus.
    /// </summary>
    private void ShowDeviceImage(string? model)
    {
        // Resets first, so a picture from the previous system never stays when the new model gives
        // no match.
        _devImg.Visibility = Visibility.Collapsed;
        _devImg.Child = null;
        // Blank or missing model: nothing more to do.
        if (string.IsNullOrWhiteSpace(model)) return;

        // A lookup that throws is logged and treated like no match.
        ValsaNex.Features.Graph.DeviceImageInfo? info = null;
        try { info = Graph.DeviceImages.Resolve(model, out _); }
        catch (Exception ex) { Log.Write("Gerätebild: " + ex.Message); }

        // Without info there is no picture; a null bitmap also ends here with the frame collapsed.
        BitmapSource? bitmap = info != null ? Graph.DeviceImages.Bitmap(info) : null;
        if (bitmap == null) return;

        // The background is set only when a picture is shown.
        _devImg.Background = Theme.Back;
        _devImg.Child = new System.Windows.Controls.Image { Source = bitmap, Stretch = Stretch.Uniform };
        // info is not null here, because a bitmap is only produced from a non-null info.
        _devImg.ToolTip = Lang.F("{0}\nBild: {1}", model, info!.Source);
        // Made visible last, after child and tooltip are set.
        _devImg.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The order of steps matters: _tabs is set before KvValue reads the FQDN, before BuildTiles
    /// and BuildGlance read the tabs, and before Rebuild groups them; BuildActions needs _name,
    /// _kind and _fqdn.
    /// </summary>
    public void Show(string name, JsonNode? header, List<UiTab> tabs, ServerRowVm? row)
    {
        // Header values win over the passed name; J.S falls back to the given default.
        _name = J.S(header, "name", name);
        // The row may be null; then the header supplies dot colour and glyph.
        _row = row;
        // The kind falls back to the row's kind, then to "Windows".
        _kind = J.S(header, "kind", row?.Kind ?? "Windows");
        // Title text is the resolved name.
        _title.Text = _name;

        // A row gives logo, pills and role chips; without one only dot and glyph are taken from
        // the header.
        if (row != null)
            FillHeaderFromRow(row);
        else
        {
            // The header colour string becomes the dot brush.
            _dot.Fill = Theme.Brush(J.S(header, "color", ""));
            // Kind glyph from the header's kind and roles.
            _kindIcon.Content = Icons.Glyph(Icons.Kind(_kind, J.S(header, "roles", "")), 20);
        }

        // A null list becomes empty, so every later tab lookup works on an empty list.
        _tabs = tabs ?? new();
        // The device model comes only from the header.
        ShowDeviceImage(J.S(header, "deviceModel", ""));   // Gerätemodell aus den Kopfdaten
        // RDP target: "FQDN" from the overview key/value section, else "Hostname", else the
        // display name.
        _fqdn = KvValue("FQDN") ?? KvValue("Hostname") ?? _name;

        // Fakten in einer Zeile: Betriebssystem · Support · Adressen · OU · Scan · Anmeldung
        List<string> facts = new();
        // An empty OS is left out of the facts.
        string os = row?.OS ?? "";
        // OS first in the facts line.
        if (os.Length > 0) facts.Add(os);
        // Support end: EolDays -10 gives "Support abgelaufen seit …"; 120 gives "Support bis …
        // (noch 120 T)"; 400 gives only the date.
        if (row != null && row.Eol.Length > 0)
            facts.Add(row.EolDays < 0 ? Lang.F("Support abgelaufen seit {0}", row.Eol) : Lang.F("Support bis {0}{1}", row.Eol, row.EolDays < 365 ? Lang.F(" (noch {0} T)", row.EolDays) : ""));
        // IP list as the row formats it.
        if (row != null && row.IPs.Length > 0) facts.Add(row.IPs);
        // OU values starting with "(" are left out of the facts.
        if (row != null && row.OU.Length > 0 && !row.OU.StartsWith("(")) facts.Add("OU " + row.OU);
        // Time of the last scan.
        if (row != null && row.ScannedAt.Length > 0) facts.Add("Scan " + row.ScannedAt);
        // Only values below 99999 are shown as days since the last AD logon.
        if (row != null && row.LastLogon < 99999) facts.Add(Lang.F("AD-Anmeldung vor {0} T", row.LastLogon));
        // Facts are joined with spaced dots; with none, the header's "sub" text is used instead.
        _facts.Text = facts.Count > 0 ? string.Join("   ·   ", facts) : J.S(header, "sub", "");
        // The whole facts line turns critical when support has already ended.
        _facts.Foreground = row != null && row.EolDays < 0 ? Theme.Crit : Theme.Fore;

        // Warum Problem bzw. ausstehend: Gründe direkt anzeigen, ohne erst im Reiter „Überblick“ suchen zu müssen
        if (row != null && (row.StatusClass is "problem" or "pending"))
        {
            // Multi-line reasons become one line; a text longer than 170 characters is cut to its
            // first 169 and followed by a pointer to the overview tab.
            string reasons = row.StatusTip.Replace("\n", "  ·  ");
            // Pending gets an info mark, problem a warning mark.
            _reason.Text = (row.StatusClass == "pending" ? "ⓘ " : "⚠ ") + (reasons.Length > 170 ? Lang.F("{0} … (Details im Reiter „Überblick“)", reasons[..169]) : reasons);
            // The tooltip keeps the full, unshortened reasons.
            _reason.ToolTip = row.StatusTip;
            // Pending is shown in muted colour, problems in the high-severity colour.
            _reason.Foreground = row.StatusClass == "pending" ? Theme.ForeMuted : Theme.High;   // noch nicht gescannt: neutral, nicht warnend
            // Visible only for these two classes; otherwise the else branch collapses it.
            _reason.Visibility = Visibility.Visible;
        }
        else
            _reason.Visibility = Visibility.Collapsed;

        // Buttons depend on kind, row and FQDN, so they are rebuilt for every system.
        BuildActions();
        // Tiles read the row counts and the current tabs.
        BuildTiles();
        // Opens the section last chosen for this kind, or "ov"; Rebuild falls back further when
        // that section has no tabs.
        Rebuild(Settings.LastSection.TryGetValue(_kind, out string? remembered) ? remembered : "ov");
    }

    /// <summary>
    /// The settings object is shared with SystemsPage; LastSection maps a kind to a section key.
    /// </summary>
    private static SystemsViewSettings Settings => SystemsPage.Settings;

    /// <summary>
    /// Clears and refills the buttons; Rebuild calls this again after a compact-mode switch, so
    /// every button is built in the current style.
    /// </summary>
    private void BuildActions()
    {
        // Clears first, because this runs again after compact-mode switches.
        _actions.Children.Clear();

        // Sprünge auf die anderen Seiten
        string sys = _name!;
        // Jumps to other pages, passing the system name.
        _actions.Children.Add(Action(Lang.T("Spurensuche"), "\uE721", Lang.T("Alles zu diesem System: Anschluss, Zeitachse, Verbindungen, Verweise"), () => Nav.Go("trace", sys)));
        _actions.Children.Add(Action(Lang.T("Kette"), "\uF22C", Lang.T("Abhängigkeiten (Kette): wer nutzt es, was braucht es, Netz, Virtualisierung, Physik"), () => Nav.Go("chain", sys)));
        _actions.Children.Add(Action(Lang.T("Diagramm"), "\uE9D2", Lang.T("Im Abhängigkeitsdiagramm zeigen"), () => Nav.Go("deps", sys)));
        // The network plan is reached by a target string with a "netplan:" prefix.
        _actions.Children.Add(Action(Lang.T("Netzwerkplan"), "\uE968", Lang.T("Im physischen Netzwerkplan zeigen"), () => Nav.GoTarget("netplan:" + sys)));
        // The prompt is built here and passed to the assistant page.
        _actions.Children.Add(Action(Lang.T("Mit KI analysieren"), "\uE8F2", Lang.T("KI-Assistent: Zustand, Probleme mit Ursache, Abhängigkeiten und konkrete Massnahmen – nur lesend, vorher Bestätigung, was gesendet wird"),
            () => ValsaNex.Features.Assistant.AssistantPage.Ask(Lang.F("Analysiere das System „{0}“: aktueller Zustand, wichtigste Probleme mit Ursache und Auswirkung, Abhängigkeiten (Diagramm), und konkrete Massnahmen in sinnvoller Reihenfolge – Skripte nur zum manuellen Ausführen.", sys), null)));
        // Kind-specific buttons follow; the kind values are compared exactly.
        if (_kind == "Switch")
            _actions.Children.Add(Action(Lang.T("Switch-Ansicht"), "\uE8CE", Lang.T("Frontansicht mit Ports"), () => Nav.Go("switches", sys)));
        // ESXi and vCenter use the bare name; Proxmox and Hyper-V get "px:" or "hv:" prefixes on
        // the same page.
        if (_kind is "ESXi" or "vCenter")
            _actions.Children.Add(Action("Virtualisierung", "\uE964", Lang.T("Seite „Virtualisierung“: VMware-Baum mit Hosts, VMs und Datastores"), () => Nav.Go("vmware", sys)));
        if (_kind == "ProxmoxNode")
            _actions.Children.Add(Action("Virtualisierung", "\uE964", Lang.T("Seite „Virtualisierung“: Proxmox-Knoten mit Gästen, Storage und Cluster"), () => Nav.Go("vmware", "px:" + sys)));
        // A Windows system counts as a Hyper-V host when a server row with the same name has
        // "Hyper-V" in its roles text.
        if (_kind == "Windows" && ValsaNex.Core.AppState.ServerRows.Any(r => J.S(r, "name", "") == sys && J.S(r, "roles", "").Contains("Hyper-V")))
            _actions.Children.Add(Action("Virtualisierung", "\uE964", Lang.T("Seite „Virtualisierung“: Hyper-V-Host mit VMs, Prüfpunkten und Datenträgern"), () => Nav.Go("vmware", "hv:" + sys)));
        // The firewall page is reached by a "firewall:" target.
        if (_kind == "Firewall")
            _actions.Children.Add(Action(Lang.T("Firewall-Seite"), "\uE83D", Lang.T("Regeln, NAT, VPN, Schnittstellen"), () => Nav.GoTarget("firewall:" + sys)));

        // Linux-Server erneut scannen / SSH-Zugang einrichten
        if (_kind == "Linux")
        {
            _actions.Children.Add(Action("Linux-Scan …", "\uE7F4", Lang.T("Linux-Server erneut lesen (Server-Liste, Schlüssel, Hostschlüssel)"),
                () => Linux.LinuxStartup.Open?.Invoke()));
            _actions.Children.Add(Action(Lang.T("SSH-Zugang …"), "", Lang.T("Scan-Schlüssel und Befehle zum Eintragen auf dem Server (PuTTY)"),
                () => Linux.LinuxStartup.OpenSetup?.Invoke()));
        }

        // Server-Bestand (Anmeldung, Typ, Notiz) – nur für von Hand angelegte Systeme
        if (_row?.IsManual == true)
            _actions.Children.Add(Action(Lang.T("Server-Bestand …"), "", Lang.F("Herkunft {0}: Anmeldung, Typ und Notiz bearbeiten bzw. entfernen", _row.Source),
                () => Inventory.InventoryStartup.OpenEdit?.Invoke(_row.Name)));

        // RDP button: its own action is empty; a click opens a menu to start mstsc with /v:host or
        // to copy that command.
        if (_kind == "Windows")
        {
            // Captured before the menu items are built, so they use this system's target.
            string host = _fqdn!;
            // The empty action means the button's Click only opens the menu.
            Button b = Action("RDP …", "\uE7F4", Lang.F("Remotedesktop zu {0}", host), () => { });
            // The menu offers two choices.
            ContextMenu m = new();
            // RDP starten oder nur den Befehl kopieren – Klick zeigt die Wahl
            MenuItem open = new() { Header = Lang.F("Verbindung öffnen (mstsc /v:{0})", host) };
            // Starts mstsc with the host as a separate argument.
            open.Click += (_, _) =>
            {
                // A failed start is caught and written to the log.
                try
                {
                    // UseShellExecute starts the program through the shell.
                    System.Diagnostics.ProcessStartInfo psi = new("mstsc.exe") { UseShellExecute = true };
                    // ArgumentList passes the value as one argument.
                    psi.ArgumentList.Add("/v:" + host);
                    // The process is started and not awaited.
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex) { Log.Write("RDP: " + ex.Message); }
            };
            // Copy alternative.
            MenuItem copy = new() { Header = Lang.T("Befehl kopieren") };
            // Copies the same command text the open item runs.
            copy.Click += (_, _) => CopyText.Copy("mstsc /v:" + host);
            // Open comes first in the menu.
            m.Items.Add(open);
            // Copy follows.
            m.Items.Add(copy);
            // Attached to the button as its context menu.
            b.ContextMenu = m;
            // PlacementTarget is set so the menu opens at the button on a left click as well.
            b.Click += (_, _) => { m.PlacementTarget = b; m.IsOpen = true; };
            // Added last, after the kind-specific buttons.
            _actions.Children.Add(b);
        }

        // Set visible here; the constructor hid the actions while no system was shown.
        _actions.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Looks in the first tab whose base title is "Übersicht", takes its first key/value section,
    /// and returns the second cell of the first row whose first cell equals the key, ignoring case.
    /// An empty value returns null, just like a missing key.
    /// </summary>
    private string? KvValue(string key)
    {
        // Matched on the base title, so a decorated tab title still counts.
        UiTab? t = _tabs.FirstOrDefault(t => SectionsView.BaseTitle(t.Title).Equals("Übersicht", StringComparison.OrdinalIgnoreCase));
        // Only the first key/value section is searched.
        UiSection? s = t?.Sections.FirstOrDefault(x => x.IsKv);
        // No overview tab or no key/value section gives null.
        if (s == null) return null;
        // Short rows are tolerated: a missing cell counts as empty text.
        foreach (object[] r in s.Rows)
        {
            if (UiSection.CellText(r.Length > 0 ? r[0] : null).Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // The value is the second cell.
                string v = UiSection.CellText(r.Length > 1 ? r[1] : null);
                // An empty value is reported as missing.
                return v.Length > 0 ? v : null;
            }
        }
        // The key was not found in any row.
        return null;
    }

    /// <summary>Erster Abschnitt, dessen Reiter- und Abschnittstitel auf die Muster passen.</summary>
    private UiSection? FindSection(string tabRx, string secRx)
    {
        // The tab title pattern is applied to the base title.
        foreach (UiTab t in _tabs.Where(t => System.Text.RegularExpressions.Regex.IsMatch(SectionsView.BaseTitle(t.Title), tabRx, System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
            foreach (UiSection s in t.Sections)
                if (System.Text.RegularExpressions.Regex.IsMatch(s.Title ?? "", secRx, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return s;
        // No pair matched.
        return null;
    }

    /// <summary>Zahlenwert einer Zelle – JSON liefert Zahlen als JsonValue, Zeichenketten müssen geparst werden.</summary>
    private static double? Num(object? o)
    {
        if (o is JsonValue jv && jv.TryGetValue(out double d)) return d;
        // Parsing uses the invariant culture and float style.
        return double.TryParse(UiSection.CellText(o).Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double n) ? n : null;
    }

    /// <summary>
    /// Adds a tile per topic only when its data exists: problems, stopped services, certificates,
    /// updates, lowest free disk space. The panel collapses when no tile was added.
    /// </summary>
    private void BuildTiles()
    {
        // Tiles from the previous system are removed first.
        _tiles.Children.Clear();
        // Probleme: kritisch · hoch · mittel
        int crit = _row?.Crit ?? 0, high = _row?.High ?? 0, med = _row?.Med ?? 0;
        // The problem tile shows when a problems tab exists, even if every count is zero, in which
        // case its accent is Ok.
        if (_tabs.FirstOrDefault(t => t.Title.StartsWith("Probleme", StringComparison.OrdinalIgnoreCase)) != null || crit + high + med > 0)
        {
            // One text block holds three coloured runs.
            TextBlock nums = new() { FontSize = 17, FontWeight = FontWeights.SemiBold };
            // Appends one count, muted when it is zero, with an optional muted separator before
            // it.
            void Part(int n, Brush c, bool sep)
            {
                // The separator goes before every part except the first.
                if (sep) nums.Inlines.Add(new Run(" · ") { Foreground = Theme.ForeMuted, FontWeight = FontWeights.Normal });
                // A zero count is muted, whatever its severity colour.
                nums.Inlines.Add(new Run(n.ToString()) { Foreground = n > 0 ? c : Theme.ForeMuted });
            }
            // Critical first, without a separator.
            Part(crit, Theme.Crit, false);
            // High follows.
            Part(high, Theme.High, true);
            // Medium last.
            Part(med, Theme.MedText, true);
            // The accent is taken from the most severe non-zero count.
            _tiles.Children.Add(Tile(nums, Lang.T("kritisch · hoch · mittel"), crit > 0 ? Theme.Crit : high > 0 ? Theme.High : med > 0 ? Theme.MedText : Theme.Ok,
                Lang.T("Probleme nach Schweregrad – Klick öffnet „Probleme“"), () => SelectSection("prob")));
        }
        // Dienste gestoppt (Automatisch, aber nicht laufend)
        UiSection? dienste = FindSection("^Dienste$", "^Alle Dienste");
        // Needs the "Alle Dienste…" section of the "Dienste" tab, with both a Status and a
        // Starttyp column.
        if (dienste != null)
        {
            // IndexOf returns a negative value for a missing column.
            int cs = dienste.IndexOf("Status"), ca = dienste.IndexOf("Starttyp");
            // Both columns are needed, otherwise no tile is added.
            if (cs >= 0 && ca >= 0)
            {
                // A service counts as stopped when its start type begins with "auto" and its
                // status matches none of running, läuft or gestartet.
                int stopped = dienste.Rows.Count(r =>
                    System.Text.RegularExpressions.Regex.IsMatch(UiSection.CellText(r[ca]), "(?i)^auto")
                    && !System.Text.RegularExpressions.Regex.IsMatch(UiSection.CellText(r[cs]), "(?i)running|läuft|gestartet"));
                // A value of 0 gets a neutral bar.
                _tiles.Children.Add(Tile(stopped.ToString(), Lang.T("Dienste gestoppt"), stopped > 0 ? Theme.High : null,
                    Lang.T("Dienste mit Starttyp „Automatisch“, die nicht laufen – Klick öffnet „Dienste“"), () => SelectTab("Dienste")));
            }
        }
        // Zertifikate: abgelaufen / in 30 Tagen ablaufend
        UiSection? zert = FindSection("^Zertifikate$", "zertifikate");
        // Certificates need a Tage column; cells that do not parse are dropped.
        if (zert != null)
        {
            // Column index of the days value.
            int ct = zert.IndexOf("Tage");
            // Without that column, no tile.
            if (ct >= 0)
            {
                // Only the numeric day values are kept.
                List<double> tage = zert.Rows.Select(r => Num(r[ct])).Where(d => d.HasValue).Select(d => d!.Value).ToList();
                // With days [-3, 10, 45], expired is 1 and soon is 1, so the tile shows "1 / 1" in
                // critical colour.
                int expired = tage.Count(d => d < 0), soon = tage.Count(d => d >= 0 && d <= 30);
                // With nothing expired, only the soon count is shown.
                _tiles.Children.Add(Tile(expired > 0 ? $"{expired} / {soon}" : soon.ToString(), expired > 0 ? Lang.T("Zert. abgelaufen / ≤ 30 T") : Lang.T("Zertifikate ≤ 30 T"),
                    expired > 0 ? Theme.Crit : soon > 0 ? Theme.High : null,
                    Lang.F("{0} Computerzertifikate – Klick öffnet „Zertifikate“", tage.Count), () => SelectTab("Zertifikate")));
            }
        }
        // Updates – ausstehend, hilfsweise seit dem letzten Update
        UiSection? upd = FindSection("^Updates$", "^Ausstehende Updates");
        // The last-update text is read from the overview key/value section.
        string? lastUpd = KvValue("Letztes Update");
        // Shown when either a pending-updates section or a last-update value exists.
        if (upd != null || lastUpd != null)
        {
            // Each row of the pending-updates section counts as one pending update.
            int pending = upd != null ? upd.Rows.Count : 0;
            // Days are read from a "vor N Tag" phrase; no match gives -1.
            System.Text.RegularExpressions.Match m = lastUpd != null ? System.Text.RegularExpressions.Regex.Match(lastUpd, @"vor (\d+) Tag") : System.Text.RegularExpressions.Match.Empty;
            // -1 marks the age as unknown.
            int days = m.Success ? int.Parse(m.Groups[1].Value) : -1;
            // Pending updates, or an unknown age, give the pending tile; otherwise the tile shows
            // the age, for example "vor 60 Tagen" gives "60 T" in high colour because it is over
            // 45.
            if (pending > 0 || days < 0)
                _tiles.Children.Add(Tile(pending.ToString(), Lang.T("Updates ausstehend"), pending > 0 ? Theme.High : null,
                    Lang.F("Letztes Update: {0} – Klick öffnet „Updates“", lastUpd ?? "unbekannt"), () => SelectTab("Updates")));
            else
                _tiles.Children.Add(Tile($"{days} T", Lang.T("seit Update"), days > 45 ? Theme.High : null,
                    Lang.F("Letztes Update: {0} – Klick öffnet „Updates“", lastUpd), () => SelectTab("Updates")));
        }
        // Datenträger mit dem wenigsten freien Platz
        UiSection? disks = FindSection("^Übersicht$", "^Datenträger");
        // The disk tile takes the overview tab's "Datenträger…" section.
        if (disks != null)
        {
            // Without a Laufwerk column the label is just "frei".
            int cp = disks.IndexOf("Frei_Pct"), cl = disks.IndexOf("Laufwerk");
            // Needs the free-percent column and at least one row.
            if (cp >= 0 && disks.Rows.Count > 0)
            {
                // Rows without a numeric free value are skipped; the smallest value wins. For
                // example 15 gives a high accent and below 10 a critical one.
                var worst = disks.Rows.Select(r => new { Free = Num(r[cp]), L = cl >= 0 ? UiSection.CellText(r[cl]) : "" })
                    .Where(x => x.Free.HasValue).OrderBy(x => x.Free).FirstOrDefault();
                // worst is null when no row had a number.
                if (worst?.Free != null)
                    _tiles.Children.Add(Tile($"{worst.Free:0.#} %", ("frei " + worst.L).Trim(),
                        worst.Free < 10 ? Theme.Crit : worst.Free < 20 ? Theme.High : null,
                        Lang.T("Datenträger mit dem wenigsten freien Platz – Klick öffnet „Übersicht“"), () => SelectTab("Übersicht")));
            }
        }
        // An empty tile panel takes no space.
        _tiles.Visibility = _tiles.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Leerer Reiter: kein Abschnitt hat Zeilen; Probleme und Überblick gelten nie als leer.</summary>
    private static bool IsEmpty(UiTab t)
        => !t.Title.StartsWith("Probleme", StringComparison.OrdinalIgnoreCase)
           && !_rxOv.IsMatch(SectionsView.BaseTitle(t.Title))
           && t.Sections.All(s => s.Rows.Count == 0);

    // ---------- Bereiche & Navigation ----------

    /// <summary>Fester Bereich der Detailansicht: Schlüssel, Titel, Symbol und Beschreibung für die Leiste.
    /// Bereiche ohne Reiter werden nicht angezeigt.</summary>
    private sealed record SectionDef(string Key, string Title, string Glyph, string Description);

    /// <summary>
    /// The array order is the order of the bar entries.
    /// </summary>
    private static readonly SectionDef[] _sections =
    {
        new("ov", Lang.T("Überblick"), "\uE80F", Lang.T("Steckbrief: Kennzahlen, wichtigste Probleme, Eigenschaften und Datenträger.")),
        new("prob", "Probleme", "\uE7BA", Lang.T("Alle Probleme dieses Systems mit Details und Empfehlung.")),
        new("roles", Lang.T("Rollen & Anwendungen"), "\uE74C", Lang.T("Erkannte Rollen (je Rolle eigener Reiter), installierte Software, Webseiten, Datenbanken und Fachanwendungen.")),
        new("sys", "System", "\uE7F4", Lang.T("Dienste, geplante Tasks, Updates, Konfiguration, Ereignisse, Stabilität und Hardware.")),
        new("net", Lang.T("Netzwerk"), "\uE968", Lang.T("Netzwerkkarten, offene Ports, Verbindungen, Abhängigkeiten und – bei Switches – Ports, VLANs, LLDP, MAC-Tabelle.")),
        new("sec", "Sicherheit", "\uE72E", Lang.T("Sicherheitseinstellungen, Zertifikate, Freigaben & Konten, LAPS, BitLocker, MFA, Tier-Modell, Logweiterleitung, 802.1X.")),
        new("mods", "Module", "\uE9F9", Lang.T("Weitere Prüfmodule (je erkanntem Produkt bzw. Hersteller).")),
        new("raw", "Erfassung", "\uE81C", Lang.T("Erfassungsprotokoll und Rohausgaben (für die Fehlersuche)."))
    };

    /// <summary>Zuordnung der Oberflächen-Reiter (Skript) auf die festen Bereiche. Unbekanntes fällt in „Module“.</summary>
    private static readonly System.Text.RegularExpressions.Regex _rxOv = new System.Text.RegularExpressions.Regex("^(Übersicht|Auf einen Blick|Clustername)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// All patterns are anchored at the start of the base title; some are prefixes, for example
    /// "Zertifikat" also matches "Zertifikate".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _rxRoles = new System.Text.RegularExpressions.Regex(@"^(Rollen|Rolle:|Anwendungen|Web|IIS|RDS|SQL|Exchange|Hyper-V|Backup \(Konfig\)|Dateidienste|Fachanwendung|VMs|Datenbank|Druck|Entra Connect|Failover-Cluster|Cluster$|Software|Container)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// System pattern; "Hosts?$" matches only "Host" or "Hosts" exactly.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _rxSys = new System.Text.RegularExpressions.Regex("^(Dienste|Geplante Tasks|Updates|System-Konfiguration|Ereignisse|Stabilität|Hardware|Virtuelle Maschine|Zeitquelle|Monitoring|Log & Hardware|Datastores|Speicher|Hosts?$|Lizenzen|Alarme|Fehlerereignisse|Einstellungen & Funde|Dienste & Einstellungen|Comware|IRF|Stack)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Network pattern.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _rxNet = new System.Text.RegularExpressions.Regex("^(Netzwerk|Abhängigkeiten|Ports|VLANs|LLDP|Spanning Tree|MAC-Tabelle|Verknüpfungen|DNS|Routing|Schnittstellen|Interfaces|WLAN|Uplinks?|Zonen)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Security pattern.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _rxSec = new System.Text.RegularExpressions.Regex(@"^(Sicherheit|Zertifikat|Freigaben|LAPS|BitLocker|Tier-Modell|MFA|KnowBe4|Logweiterleitung|802\.1X|Passwort|Kennwort|Defender|Virenschutz|Konten|Lokale Admins|Firewall-Regeln|Switch-Best-Practice|Best Practice)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Raw capture and raw output pattern.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _rxRaw = new System.Text.RegularExpressions.Regex("^(Erfassung|Rohausgaben|Rohdaten)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Tests run in a fixed order and the first match wins: overview, problems, raw, security,
    /// network, roles, system. "Firewall-Regeln" gives "sec", and an unknown title gives "mods".
    /// </summary>
    private static string SectionOf(string title)
    {
        // Works on the base title, like the other tab lookups.
        string t = SectionsView.BaseTitle(title);
        // The overview check comes first.
        if (_rxOv.IsMatch(t)) return "ov";
        if (t.StartsWith("Probleme", StringComparison.OrdinalIgnoreCase)) return "prob";
        if (_rxRaw.IsMatch(t)) return "raw";
        if (_rxSec.IsMatch(t)) return "sec";
        if (_rxNet.IsMatch(t)) return "net";
        if (_rxRoles.IsMatch(t)) return "roles";
        if (_rxSys.IsMatch(t)) return "sys";
        // Anything unrecognised ends up under modules.
        return "mods";
    }

    /// <summary>
    /// Width in pixels below which the bar shows only icons.
    /// </summary>
    private const double NarrowWidth = 820;

    /// <summary>Hängt die Leiste neu ein, wenn sich breit/schmal geändert hat (schmal: nur Symbole).</summary>
    private void EnsureNav(bool compact)
    {
        // Avoids recreating the bar when the mode is unchanged.
        if (_nav != null && _nav.Compact == compact) return;
        // Each new instance starts empty; Rebuild fills it.
        _nav = new SectionNav { Compact = compact, Margin = new Thickness(0, 0, 0, 2) };
        // _userPick wraps only this call, so only user clicks are saved.
        _nav.Selected += k => { _userPick = true; ShowSection(k); _userPick = false; };
        // Replaces the old bar in the host.
        _navHost.Content = _nav;
    }

    /// <summary>Baut Leiste und Inhalt neu auf. contentToo=false: nur die Leiste (nach Breitenwechsel) – der Inhalt bleibt.</summary>
    private void Rebuild(string want, bool contentToo = true)
    {
        // unter NarrowWidth schmale Leiste
        bool narrow = ActualWidth > 0 && ActualWidth < NarrowWidth;
        // The mode changed, or no bar exists yet.
        if (_nav == null || _nav.Compact != narrow)
        {
            // Creates a bar in the new mode.
            EnsureNav(narrow);
            // Buttons are rebuilt only after a system has been shown.
            if (_name != null) BuildActions();   // die Schaltflächen schwenken mit: beschriftet oder nur Symbol
        }
        // With contentToo=false only the bar is refilled from the existing grouping.
        if (contentToo)
        {
            // Empty tabs are filtered out unless showing them is switched on, and the hidden count
            // drives the link text.
            List<UiTab> visible = _tabs.Where(t => _showEmpty || !IsEmpty(t)).ToList();
            // Hidden tab count.
            _hiddenEmpty = _tabs.Count - visible.Count;
            // Sections keep the tab order of the scan within each group.
            _bySection = visible.GroupBy(t => SectionOf(t.Title)).ToDictionary(g => g.Key, g => g.ToList());
            // Clearing _fresh makes every cached SectionsView and the overview load the new tabs
            // on next display.
            _fresh.Clear();   // die Bereiche neu aufbauen, sobald sie angezeigt werden
        }

        // The bar is refilled in _sections order; sections without tabs are skipped.
        _nav!.Clear();
        // Each defined section is visited in order.
        foreach (SectionDef def in _sections)
        {
            // A section with no visible tabs gets no bar entry.
            if (!_bySection.TryGetValue(def.Key, out var group)) continue;
            // Each entry starts its own unnamed group.
            _nav.Group(null);
            // Compact mode drops the descriptions.
            _nav.Add(def.Key, def.Title, def.Glyph, _nav.Compact ? null : def.Description);
            // The problems badge is the trailing number of the first problems tab title: "Probleme
            // (7)" gives "7", critical-coloured when the row has critical issues. A count of 0 or
            // no number gives no badge.
            if (def.Key == "prob")
            {
                int crit = _row?.Crit ?? 0, high = _row?.High ?? 0;
                // The number must be in parentheses at the very end of the title.
                var m = System.Text.RegularExpressions.Regex.Match(group[0].Title, @"\((\d+)\)\s*$");
                string? n = m.Success ? m.Groups[1].Value : null;
                // No badge for "0" or when there is no number.
                if (n != null && n != "0")
                    _nav.SetBadge(def.Key, n, crit > 0 ? Theme.Crit : high > 0 ? Theme.High : null);
            }
            else if (group.Count > 1)
                _nav.SetBadge(def.Key, group.Count.ToString(), null);
        }

        // Singular and plural texts, or the hide text while empty tabs are shown.
        _emptyLink.Text = _showEmpty ? Lang.T("Leere Reiter wieder ausblenden")
            : _hiddenEmpty == 1 ? Lang.T("1 leerer Reiter ausgeblendet – einblenden")
            : Lang.F("{0} leere Reiter ausgeblendet – einblenden", _hiddenEmpty);
        // The link shows only when something is hidden.
        _emptyLink.Visibility = _hiddenEmpty > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The requested key if visible, else the overview, else the first key of the grouping.
        string? first = want != null && _bySection.ContainsKey(want) ? want
            : _bySection.ContainsKey("ov") ? "ov"
            : _bySection.Keys.FirstOrDefault();
        // With no visible tab at all, the content is cleared.
        if (first == null) { _host.Content = null; return; }
        // The bar marks the section as selected.
        _nav.Select(first, false);
        // A width-only rebuild keeps the current content unless the host is empty.
        if (contentToo || _host.Content == null) ShowSection(first);
    }

    /// <summary>Zeigt einen festen Bereich: den Überblick mit genau einem Reiter als Steckbrief, sonst die Reiter als Unter-Reiter.</summary>
    private void ShowSection(string key)
    {
        // Unknown or hidden keys are ignored.
        if (!_bySection.TryGetValue(key, out List<UiTab>? tabs)) return;
        if (_userPick && _kind != null)
        {
            // The choice is remembered per kind.
            Settings.LastSection[_kind] = key;
            // Saved right away.
            Settings.Save();
        }
        // „Auf einen Blick“ + Dringendste Probleme über den Sektionen – bleibt beim Umschalten der Bereiche stehen
        if (key == "ov" && tabs.Count == 1)
        {
            // Built once after each full Rebuild and then reused, so the scroll position survives
            // switching sections.
            if (!_fresh.Contains(key) || _ovScroll == null)
            {
                // The glance box is refilled before it is placed.
                BuildGlance();
                _ovScroll = SectionsView.BuildScroll(tabs[0].Sections, 480);
                // Tiles and glance are inserted only when the scroll content is a StackPanel.
                if ((_ovScroll.Content as StackPanel) is { } ovHost)
                {
                    // Tiles and glance are detached from any earlier parent first, because a WPF
                    // element can have only one parent.
                    if (_tiles.Parent is Panel p0) p0.Children.Remove(_tiles);
                    if (_glance.Parent is Panel p) p.Children.Remove(_glance);

                    // Smaller top spacing inside the scroll.
                    _tiles.Margin = new Thickness(0, 0, 0, 4);                 // Kacheln oben
                    // Tiles go at index 0.
                    ovHost.Children.Insert(0, _tiles);                        // zuerst die Kacheln ...
                    // Index 1 is used only when the glance has content.
                    if (_glance.Child != null) ovHost.Children.Insert(1, _glance);   // „Auf einen Blick“ danach; leer → keinen Platz belegen
                }
                // Marked as built until the next full Rebuild.
                _fresh.Add(key);
            }
            // Reused on later visits.
            _host.Content = _ovScroll;
            return;
        }
        // Creates the cached view for this key on first use.
        if (!_views.TryGetValue(key, out SectionsView? view))
        {
            // Die feste obere Ebene bleibt immer gleich; die Reiter darunter kommen als Unter-Reiter
            view = new SectionsView { ListThreshold = int.MaxValue, HideSingleNav = true, WrapPills = true };
            // Kept for later calls.
            _views[key] = view;
        }
        // New tabs are loaded only once per Rebuild.
        if (!_fresh.Contains(key))
        {
            // Loads the tabs of this section into the view.
            view.SetTabs(tabs, null);
            // Marked as loaded until the next full Rebuild.
            _fresh.Add(key);
        }
        FrameworkElement hostEl = view;
        // An overview with several tabs gets a new DockPanel on every visit: tiles and glance on
        // top, the view filling the rest. All three are detached from their old parents first.
        if (key == "ov")
        {
            // Kacheln und „Auf einen Blick“ oben, darunter die Reiter des Überblicks
            BuildGlance();
            DockPanel dp = new();
            if (_tiles.Parent is Panel p0) p0.Children.Remove(_tiles);
            if (_glance.Parent is Panel p) p.Children.Remove(_glance);
            if (view.Parent is Panel p1) p1.Children.Remove(view);
            // Tiles are docked at the top.
            DockPanel.SetDock(_tiles, Dock.Top);
            dp.Children.Add(_tiles);
            if (_glance.Child != null)
            {
                // The glance is docked under the tiles.
                DockPanel.SetDock(_glance, Dock.Top);
                dp.Children.Add(_glance);
            }
            // The view, added last, fills the rest of the DockPanel.
            dp.Children.Add(view);
            // The DockPanel, not the view, becomes the content.
            hostEl = dp;
        }
        else if (view.Parent is Panel p0) p0.Children.Remove(view);   // aus dem Überblick-Rahmen lösen, sonst doppelter Elternteil
        // Replaces the previous content.
        _host.Content = hostEl;
    }

    /// <summary>Öffnet einen festen Bereich (Vorwahl, Sätze, Suchtreffer).</summary>
    public void SelectSection(string keyOrTitle)
    {
        // The title comparison ignores case.
        SectionDef? def = _sections.FirstOrDefault(x => x.Key == keyOrTitle || x.Title.Equals(keyOrTitle, StringComparison.OrdinalIgnoreCase));
        // Falls back to a tab lookup.
        if (def == null) { SelectTab(keyOrTitle); return; }
        // Hidden sections are left alone.
        if (!_bySection.ContainsKey(def.Key)) return;
        // The bar is kept in step with the content.
        _nav!.Select(def.Key, false);
        // Programmatic, so not saved as the remembered section.
        ShowSection(def.Key);
    }

    /// <summary>Öffnet einen Reiter unter seinem Namen; false, wenn er in keinem sichtbaren Bereich liegt.</summary>
    public bool SelectTab(string title)
    {
        // Decorations are stripped from the title before comparing.
        string want = SectionsView.BaseTitle(title);
        // The first section that holds the tab wins.
        foreach (KeyValuePair<string, List<UiTab>> kv in _bySection)   // sichtbare Bereiche
        {
            // Skips sections without the tab.
            if (!kv.Value.Any(t => SectionsView.BaseTitle(t.Title).Equals(want, StringComparison.OrdinalIgnoreCase))) continue;
            // Bar and content switch to that section.
            _nav!.Select(kv.Key, false);
            ShowSection(kv.Key);
            // Without a cached view for that key the result is false.
            return _views.TryGetValue(kv.Key, out SectionsView? v) && v.SelectTab(want);
        }
        return false;   // ausgeblendete leere Reiter holt erst der Schalter „einblenden“ herein
    }

    // ---------- „Auf einen Blick" ----------

    /// <summary>Wichtigste Fakten aus den Überblick-Feldern: Schlüssel, Beschriftung, Symbol.
    /// Was das Skript hier nennt, wird gezeigt; was es nicht nennt, bleibt leer.</summary>
    private static readonly (string Key, string Label, string Glyph)[] _glanceFacts =
    {
        ("Letzter Start", "Letzter Start", "\uE7E8"), ("Neustart ausstehend", "Neustart ausstehend", "\uE72C"),
        ("Letztes Update", "Letztes Update", "\uE896"), ("Virenschutz", "Virenschutz", "\uEA18"),
        ("Backup-Agent", "Backup", "\uEBC4"), ("Fernwartung/Monitoring/Verwaltung", "Monitoring/Verwaltung", "\uE9D9"),
        ("Modell", "Modell", "\uE950"), ("Firmware", "Firmware", "\uE896"), ("Version", "Version", "\uE946"), ("Laufzeit", "Laufzeit", "\uE823")
    };

    /// <summary>
    /// Builds a new glance content on each call. Facts come from overview keys, with problem-like
    /// values highlighted, plus monitoring and log-forwarding lines, followed by up to three
    /// critical or high problems.
    /// </summary>
    private void BuildGlance()
    {
        // Matches the raw tab title, ignoring case.
        bool HasTab(string rx) => _tabs.Any(t => System.Text.RegularExpressions.Regex.IsMatch(t.Title, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        StackPanel stack = new();
        WrapPanel facts = new() { Orientation = Orientation.Horizontal };
        // Counts the facts added from the table.
        int n = 0;
        foreach (var (key, label, glyph) in _glanceFacts)
        {
            // Missing keys are skipped.
            string? v = KvValue(key);
            if (v == null) continue;
            // Values that read like missing, ended, pending or "ja" are highlighted; "Neustart
            // ausstehend" is always highlighted unless it starts with "nein", in which case it is
            // skipped.
            bool bad = System.Text.RegularExpressions.Regex.IsMatch(v, @"(?i)keine?r? erkannt|nicht erkannt|ohne support|abgelaufen|^ja\b|ausstehend") || key == "Neustart ausstehend";
            if (key == "Neustart ausstehend" && System.Text.RegularExpressions.Regex.IsMatch(v, @"(?i)^nein")) continue;
            // Values over 70 characters are cut to 69 plus an ellipsis; the tooltip keeps the full
            // value.
            facts.Children.Add(Fact(glyph, label, v.Length > 70 ? v[..69] + "…" : v, bad ? Theme.High : null, v));
            // Stops after 8 facts from the table; the two facts added below can go beyond that.
            if (++n >= 8) break;
        }
        // Monitoring/Verwaltung: kommt im Skript auch als eigener Reiter
        if (KvValue("Fernwartung/Monitoring/Verwaltung") == null && HasTab("^Monitoring"))
            facts.Children.Add(Fact("\uE9D9", "Monitoring", "Agent erkannt", null));
        // Logweiterleitung: nur bei gescannten Windows-Systemen
        if (_kind == "Windows" && _row?.StatusClass == "ok")
            facts.Children.Add(Fact("\uE7C3", Lang.T("Logweiterleitung"), HasTab("^Logweiterleitung") ? "erkannt" : "keine erkannt",
                HasTab("^Logweiterleitung") ? null : Theme.MedText));
        // The fact row is added only when it has something in it.
        if (facts.Children.Count > 0) stack.Children.Add(facts);

        // wichtigste Probleme direkt mit Befund; Klick springt zum Problembereich
        UiTab? problems = _tabs.FirstOrDefault(t => t.Title.StartsWith("Probleme", StringComparison.OrdinalIgnoreCase));
        // A section with no rows is passed over.
        UiSection? pr = problems?.Sections.FirstOrDefault(x => x.Rows.Count > 0);
        if (pr != null)
        {
            // Missing columns give negative indexes; text and category then fall back to empty.
            int cs = pr.IndexOf("Schweregrad"), cp = pr.IndexOf("Problem"), co = pr.IndexOf("Kategorie");
            // Keeps only "Kritisch" and "Hoch", sorted by SevRank; the sort is stable, so equal
            // ranks keep their table order. At most three are shown.
            var top = pr.Rows.Where(r => cs >= 0 && r[cs] is string s0 && (s0 == "Kritisch" || s0 == "Hoch"))
                .OrderBy(r => Theme.SevRank(r[cs] as string)).Take(3).ToList();
            if (top.Count > 0)
            {
                // The top margin is added only when facts are above.
                StackPanel box = new() { Margin = new Thickness(0, facts.Children.Count > 0 ? 6 : 0, 0, 0) };
                // Small muted heading.
                box.Children.Add(new TextBlock { Text = Lang.T("DRINGENDSTE PROBLEME"), FontSize = 10.5, FontWeight = FontWeights.SemiBold, Opacity = 0.55, Margin = new Thickness(0, 0, 0, 2) });
                // One clickable row per problem.
                foreach (object?[] r in top)
                {
                    // Severity text, or empty.
                    string sev = r[cs] as string ?? "";
                    // Problem text, or empty when the column is missing.
                    string text = cp >= 0 ? UiSection.CellText(r[cp]) : "";
                    // Category text, or empty.
                    string cat = co >= 0 ? UiSection.CellText(r[co]) : "";
                    // The transparent background makes the whole row react to clicks, not only its
                    // text.
                    DockPanel row = new() { Cursor = Cursors.Hand, Background = Brushes.Transparent, Margin = new Thickness(0, 1, 0, 1), ToolTip = Lang.F("{0} · {1}\n{2}\nKlick öffnet „Probleme“.", sev, cat, text) };
                    // Symbole für Schweregrad und Kategorie links; der Text behält die restliche Breite
                    TextBlock svIcon = Icons.Glyph(Icons.Sev(sev), 13, Theme.SevText(sev));
                    // Space between the icon and the next element.
                    svIcon.Margin = new Thickness(0, 0, 8, 0);
                    // Severity icon at the far left.
                    DockPanel.SetDock(svIcon, Dock.Left);
                    row.Children.Add(svIcon);
                    // Category icon next to it.
                    TextBlock catIcon = Icons.Glyph(Icons.For(cat), 12);
                    // Muted, with a tooltip naming the category.
                    catIcon.Opacity = 0.55; catIcon.Margin = new Thickness(0, 0, 8, 0);
                    catIcon.ToolTip = cat;
                    // Also docked left.
                    DockPanel.SetDock(catIcon, Dock.Left);
                    row.Children.Add(catIcon);
                    // The text fills the rest and is trimmed.
                    row.Children.Add(new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                    // A click opens the problems section.
                    row.MouseLeftButtonUp += (_, _) => SelectSection("prob");
                    // Appended in severity order.
                    box.Children.Add(row);
                }
                // Counts all critical and high rows and subtracts those shown; 5 such rows gives
                // three lines and "… und 2 weitere".
                int more = pr.Rows.Count(r => cs >= 0 && r[cs] is string s0 && (s0 == "Kritisch" || s0 == "Hoch")) - top.Count;
                // The hint is indented under the problem texts.
                if (more > 0) box.Children.Add(new TextBlock { Text = Lang.F("… und {0} weitere kritische/hohe – Bereich „Probleme“", more), Opacity = 0.6, FontSize = 11.5, Margin = new Thickness(21, 1, 0, 0) });
                // The problem box goes under the facts.
                stack.Children.Add(box);
            }
        }
        // Nichts zu zeigen → der Bereich bleibt leer und belegt keinen Platz
        _glance.Child = stack.Children.Count > 0 ? stack : null;
    }

    /// <summary>
    /// One line of icon, muted label and value; a brush makes the value coloured and semi-bold, and
    /// without a tip the tooltip is "label: value".
    /// </summary>
    private static FrameworkElement Fact(string glyph, string label, string value, Brush? valueBrush, string? tip = null)
    {
        // The default tooltip is "label: value".
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 18, 2), ToolTip = tip ?? label + ": " + value };
        // The icon is muted.
        TextBlock g = Icons.Glyph(glyph, 13);
        // The icon is followed by a small gap.
        g.Opacity = 0.6; g.Margin = new Thickness(0, 0, 6, 0);
        row.Children.Add(g);
        // The label ends with a colon and is muted.
        row.Children.Add(new TextBlock { Text = label + ": ", Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center });
        // Long values are trimmed at 360 pixels.
        TextBlock t = new()
        { Text = value, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 360, TextTrimming = TextTrimming.CharacterEllipsis };
        // The colour and bold weight mark a value that needs attention.
        if (valueBrush != null) { t.Foreground = valueBrush; t.FontWeight = FontWeights.SemiBold; }
        // The value is added last.
        row.Children.Add(t);
        // The caller places the line.
        return row;
    }

    /// <summary>
    /// Reacts only when the width crosses NarrowWidth in either direction and a system with tabs is
    /// shown, then rebuilds only the bar and keeps the current section.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Compares the new width against the current mode.
        if (e.WidthChanged && _nav != null && (e.NewSize.Width < NarrowWidth) != _nav.Compact && _tabs.Count > 0)
            Rebuild(_nav.Current, false);   // Breite-Schwelle: Leiste auf schmal (Symbolleiste) umbauen
    }

    /// <summary>
    /// Toggles hiding of empty tabs and does a full rebuild; the current section stays open if it
    /// is still visible, else Rebuild picks a fallback.
    /// </summary>
    private void OnEmptyLinkClick(object sender, MouseButtonEventArgs e)
    {
        // Flips the filter.
        _showEmpty = !_showEmpty;
        // A full rebuild so the grouping is recomputed.
        Rebuild(_nav!.Current, true);
    }
}
