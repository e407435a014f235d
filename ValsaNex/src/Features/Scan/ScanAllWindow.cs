using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Core;

namespace ValsaNex.Features.Scan;

/// <summary>Bestätigung für „Alles neu scannen“: jeder Bereich mit Zustand, die bereiten vorausgewählt.</summary>
public sealed class ScanAllWindow : Window
{
    /// <summary>
    /// One row per shown area, in the order the areas were passed in.
    /// </summary>
    readonly List<(ScanCenter.Area Area, CheckBox Box)> _rows = [];

    /// <summary>Die gewählten Bereiche in der Reihenfolge des Scan-Centers.</summary>
    public List<string> Selected => _rows.Where(r => r.Box.IsChecked == true).Select(r => r.Area.Key).ToList();

    internal ScanAllWindow(List<ScanCenter.Area> areas)
    {
        ScanUi.Theme(this);
        Title = Lang.T("Alles neu scannen"); Width = 620; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(ScanUi.Title(Lang.T("Alles neu scannen")));
        root.Children.Add(ScanUi.Muted(Lang.T("Zuerst wird das AD gelesen, danach laufen die übrigen Bereiche nebeneinander mit den gespeicherten Einstellungen und Zugängen. Alle Scans lesen nur.")));
        var list = new StackPanel();
        // Areas that play no role in this setup are left out.
        foreach (var a in areas.Where(a => a.Configured || a.Ready))
        {
            // Areas that are not ready are listed but disabled and unchecked, so they cannot be
            // selected here.
            var box = new CheckBox { IsChecked = a.Ready, IsEnabled = a.Ready, VerticalAlignment = VerticalAlignment.Center };
            var text = new StackPanel { Margin = new Thickness(6, 0, 8, 0) };
            text.Children.Add(new TextBlock { Text = a.Title, FontWeight = FontWeights.SemiBold });
            // Ready areas show their last run and the others show why they cannot run. An empty
            // text adds no line.
            var sub = a.Ready ? a.Last : a.Reason;
            if (sub.Length > 0) text.Children.Add(new TextBlock { Text = sub, FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
            var chip = ChipOf(a);
            chip.VerticalAlignment = VerticalAlignment.Center;
            var dp = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(box, Dock.Left); DockPanel.SetDock(chip, Dock.Right);
            // The order matters because the DockPanel stretches its last child, so the text takes
            // the width left between box and chip.
            dp.Children.Add(box); dp.Children.Add(chip); dp.Children.Add(text);
            list.Children.Add(dp);
            _rows.Add((a, box));
        }
        root.Children.Add(new ScrollViewer { Content = list, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12) });
        var go = ScanUi.Button(Lang.T("Scannen"), true, 110);
        var cancel = ScanUi.Button(Lang.T("Abbrechen"), false, 110);
        go.IsDefault = true; cancel.IsCancel = true;
        go.Click += (_, _) => DialogResult = true;
        // Scan is enabled only while at least one box is checked. With no rows it stays disabled.
        void Upd() => go.IsEnabled = _rows.Any(r => r.Box.IsChecked == true);
        foreach (var (_, b) in _rows) b.Click += (_, _) => Upd();
        Upd();
        root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { go, cancel } });
        Content = root;
    }

    /// <summary>Wählt alle bereiten Bereiche (Selbsttest).</summary>
    internal void TestSelectReady()
    {
        // Sets every box back to its area's readiness, which also unchecks the areas that are not
        // ready.
        foreach (var (a, b) in _rows) b.IsChecked = a.Ready;
    }

    /// <summary>Zustands-Chip eines Bereichs in der Farbe seiner Art (ok, warn, locked, info, off).</summary>
    internal static Border ChipOf(ScanCenter.Area a)
    {
        // Any unlisted kind falls back to the muted colour.
        Brush b = a.ChipKind switch { "ok" => Theme.Ok, "warn" => Theme.High, "locked" => Theme.Med, "info" => Theme.Info, _ => Theme.ForeMuted };
        return new Border
        {
            CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), BorderBrush = b, Padding = new Thickness(8, 1, 8, 2),
            Child = new TextBlock { Text = a.Chip, Foreground = b, FontSize = 11.5 },
        };
    }
}
