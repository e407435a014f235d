/*
 * Builds a wrapping strip of clickable chips, grouped under optional captions, with a description
 * line below it. Group opens the row that later Add calls fill, and Add builds each chip and
 * records it in an ordered list. Select sets Current, repaints every chip and shows the chosen
 * chip's description; it raises Selected only when asked, which clicks and keys do. Paint derives
 * colours from Current, hover or focus and any badge brush, so it runs after each state change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValsaNex.Core;

/// <summary>
/// Windows 11-Settings-style navigation: groups of uppercase section labels, each a pill button
/// with an icon + title (accent fill when selected) and an optional count badge. Click
/// raises <see cref="Selected"/>; the caller owns page/tab switching (set Current, then adjust its
/// own holder's visibility, then SetBadge / update the description line).
/// </summary>
public sealed class SectionNav : StackPanel
{
    /// <summary>
    /// Holds one vertical StackPanel per group and wraps them onto new lines when the width runs
    /// out.
    /// </summary>
    private readonly WrapPanel _bar;
    private readonly TextBlock _desc;
    /// <summary>
    /// Every chip in insertion order across all groups; arrow-key navigation steps by index here,
    /// so it crosses group boundaries.
    /// </summary>
    private readonly List<Entry> _items;
    /// <summary>
    /// The row that receives new chips; it is null before the first Group call and after Clear,
    /// which makes Add open an uncaptioned group.
    /// </summary>
    private StackPanel? _groupRow;
    public string? Current { get; private set; }
    public event Action<string>? Selected;
    /// <summary>Smaller chip padding for dense contexts (one row of module tabs).</summary>
    public bool Compact { get; init; }

    public SectionNav()
    {
        _bar = new WrapPanel { Orientation = Orientation.Horizontal };
        _desc = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(2, 2, 0, 0) };
        _items = new List<Entry>();
        Children.Add(_bar);
        Children.Add(_desc);
        // The line stays hidden until a selection whose description is non-empty.
        _desc.Visibility = Visibility.Collapsed;
        Margin = new Thickness(0, 6, 0, 10);
    }

    public void Clear()
    {
        _bar.Children.Clear();
        _items.Clear();
        // Resetting this makes the next Add start a new group instead of appending to a row no
        // longer in _bar.
        _groupRow = null;
        Current = null;
        _desc.Text = "";
        _desc.Visibility = Visibility.Collapsed;
    }

    /// <summary>Start a new group with an optional uppercase caption; chips added after go there.</summary>
    public void Group(string? caption)
    {
        // The right margin separates groups side by side, and the bottom margin spaces wrapped
        // lines.
        var g = new StackPanel { Margin = new Thickness(0, 0, Compact ? 10 : 14, 6) };
        // The caption goes through Lang.D and is then uppercased with the invariant culture; a
        // null or empty caption adds no label at all.
        if (!string.IsNullOrEmpty(caption))
            g.Children.Add(new TextBlock
            {
                Text = Lang.D(caption!).ToUpperInvariant(),
                FontSize = 10.5, FontWeight = FontWeights.SemiBold, Opacity = 0.55,
                Margin = new Thickness(4, 0, 0, 3)
            });
        _groupRow = new StackPanel { Orientation = Orientation.Horizontal };
        g.Children.Add(_groupRow);
        _bar.Children.Add(g);
    }

    /// <param name="description">Shown under the bar when this section is selected.</param>
    public void Add(string key, string title, string glyph, string? description)
    {
        // Lets callers add chips without ever calling Group.
        if (_groupRow == null) Group(null);
        var e = new Entry
        {
            Key = key, Title = title, Description = description,
            Icon = Icons.Glyph(glyph, Compact ? 13 : 15),
            Label = new TextBlock { Text = title, FontSize = Compact ? 12.5 : 13, VerticalAlignment = VerticalAlignment.Center },
            BadgeText = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center }
        };
        e.Icon.Margin = new Thickness(0, 0, 7, 0);
        e.Icon.VerticalAlignment = VerticalAlignment.Center;
        e.Badge = new Border
        {
            Child = e.BadgeText, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(8, 0, 0, 0),
            Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center
        };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(e.Icon);
        sp.Children.Add(e.Label);
        sp.Children.Add(e.Badge);
        e.Box = new Border
        {
            Child = sp, CornerRadius = new CornerRadius(Compact ? 6 : 18), BorderThickness = new Thickness(1),
            Padding = Compact ? new Thickness(10, 4, 10, 4) : new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 5, 0), Cursor = Cursors.Hand, Focusable = true,
            FocusVisualStyle = null, ToolTip = description
        };
        System.Windows.Automation.AutomationProperties.SetName(e.Box, title);
        // Clicks raise Selected, while a direct Select call stays silent by default.
        e.Box.MouseLeftButtonUp += (_, _) => Select(e.Key, true);
        // Hover and focus changes repaint only this chip, since they never change Current.
        e.Box.MouseEnter += (_, _) => Paint(e);
        e.Box.MouseLeave += (_, _) => Paint(e);
        e.Box.GotKeyboardFocus += (_, _) => Paint(e);
        e.Box.LostKeyboardFocus += (_, _) => Paint(e);
        e.Box.KeyDown += (_, k) =>
        {
            if (k.Key == Key.Enter || k.Key == Key.Space)
            {
                Select(e.Key, true);
                k.Handled = true;
            }
            else if (k.Key == Key.Left || k.Key == Key.Right)
            {
                // With three chips, Right on index 2 gives 3, which is out of range, so nothing
                // moves but the key is still marked handled.
                int i = _items.IndexOf(e) + (k.Key == Key.Right ? 1 : -1);
                // Moving focus also selects and raises Selected, so arrows act like clicks.
                if (i >= 0 && i < _items.Count) { _items[i].Box.Focus(); Select(_items[i].Key, true); }
                k.Handled = true;
            }
        };
        _items.Add(e);
        _groupRow.Children.Add(e.Box);
        Paint(e);
    }

    /// <summary>Empty text = no badge; <paramref name="color"/> null = neutral grey.</summary>
    public void SetBadge(string key, string? text, Brush? color = null)
    {
        // With duplicate keys only the first entry's badge is updated.
        var e = _items.FirstOrDefault(x => x.Key == key);
        if (e == null) return;
        e.BadgeText.Text = text ?? "";
        e.BadgeBrush = color;
        // Both null and empty text hide the badge.
        e.Badge.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        Paint(e);
    }

    public void Select(string key, bool raise = false)
    {
        // An unknown key is ignored: Current stays as it was and no event fires.
        if (!_items.Any(x => x.Key == key)) return;
        Current = key;
        // Repainting all chips clears the accent from the one selected before.
        foreach (var e in _items) Paint(e);
        // With duplicate keys every match paints as selected, but the description comes from the
        // first.
        var cur = _items.First(x => x.Key == key);
        _desc.Text = cur.Description ?? "";
        _desc.Visibility = string.IsNullOrEmpty(_desc.Text) ? Visibility.Collapsed : Visibility.Visible;
        if (raise) Selected?.Invoke(key);
    }

    /// <summary>
    /// Keeps a solid brush's RGB and replaces its alpha with a; any other brush falls back to grey,
    /// so a = 34 gives roughly 13% opacity.
    /// </summary>
    private static SolidColorBrush Tint(Brush b, byte a)
    {
        var c = (b as SolidColorBrush)?.Color ?? Color.FromArgb(0, 128, 128, 128);
        return new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
    }

    private void Paint(Entry e)
    {
        // Keyboard focus counts as hover, so keyboard users get the same highlight as the mouse.
        bool sel = e.Key == Current, hov = e.Box.IsMouseOver || e.Box.IsKeyboardFocused;
        var accent = Theme.Accent;
        if (sel)
        {
            e.Box.Background = accent; e.Box.BorderBrush = accent;
            e.Label.Foreground = Brushes.White; e.Icon.Foreground = Brushes.White;
            e.Label.FontWeight = FontWeights.SemiBold;
            // A selected chip's badge is always translucent white on the accent, ignoring
            // BadgeBrush.
            e.Badge.Background = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            e.BadgeText.Foreground = Brushes.White;
        }
        else
        {
            e.Box.Background = hov ? Tint(accent, 34) : Theme.Card;
            e.Box.BorderBrush = hov ? accent : Theme.Line;
            e.Label.Foreground = Theme.Fore; e.Icon.Foreground = Theme.Fore;
            e.Label.FontWeight = FontWeights.Normal;
            // Without a custom brush the badge is a faint tint of the foreground with foreground
            // text; a custom brush gets white text.
            e.Badge.Background = e.BadgeBrush ?? Tint(Theme.Fore, 34);
            e.BadgeText.Foreground = e.BadgeBrush != null ? Brushes.White : Theme.Fore;
        }
    }

    private sealed class Entry
    {
        public string Key = "";
        public string Title = "";
        public string? Description;
        /// <summary>
        /// These placeholders are replaced in Add right after the Entry is created.
        /// </summary>
        public Border Box = null!;
        public TextBlock Icon = null!;
        public TextBlock Label = null!;
        public TextBlock BadgeText = null!;
        public Border Badge = null!;
        public Brush? BadgeBrush;
    }
}
