using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using T = ValsaNex.Core.Theme;

namespace ValsaNex.Features.Scan;

/// <summary>Gemeinsame Bausteine der Scan-Dialoge: Titel, Felder, Knöpfe, Fehlerzeile, Tresor-Hinweis.</summary>
public static class ScanUi
{
    /// <summary>Dialog in den Farben des aktuellen Themas.</summary>
    public static void Theme(Window w)
    {
        w.Background = T.Back;
        w.Foreground = T.Fore;
    }

    public static TextBlock Title(string text) =>
        new() { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

    public static TextBlock Muted(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new Thickness(0, 0, 0, 12) };

    public static TextBlock Label(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };

    /// <summary>Beschriftung über dem Eingabeelement.</summary>
    public static StackPanel Field(string label, FrameworkElement input, double bottom = 10)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, bottom) };
        p.Children.Add(Label(label));
        p.Children.Add(input);
        return p;
    }

    /// <summary>Knopf; der Hauptknopf trägt die Akzentfarbe. Eine Breite von 0 richtet sich nach dem Text.</summary>
    public static Button Button(string text, bool primary = false, double width = 0)
    {
        var b = new Button { Content = text, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
        if (width > 0) b.MinWidth = width;
        if (primary && Application.Current.TryFindResource("AccentButtonStyle") is Style accent) b.Style = accent;
        return b;
    }

    /// <summary>Öffnet eine Anleitung aus dem Ordner „Hilfe“ neben dem Programm.</summary>
    public static Button HelpButton(string file, string text)
    {
        var b = Button("? " + text);
        b.Click += (_, _) => OpenFile(Path.Combine(AppContext.BaseDirectory, "Hilfe", file));
        return b;
    }

    /// <summary>Hinweiskasten mit Text und Knopf rechts (z. B. Modul fehlt → installieren).</summary>
    public static Border InfoBox(TextBlock text, Button button)
    {
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        var dp = new DockPanel();
        DockPanel.SetDock(button, Dock.Right);
        dp.Children.Add(button);
        dp.Children.Add(text);
        return new Border
        {
            Child = dp, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 12), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1), BorderBrush = T.Line, Background = T.Card,
        };
    }

    /// <summary>Fehlerzeile, verborgen bis <see cref="ShowError"/> einen Text setzt.</summary>
    public static TextBlock Error() =>
        new() { Foreground = T.Crit, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };

    public static TextBlock Err() => Error();

    /// <summary>Zeigt den Fehlertext; leer oder null blendet die Zeile aus.</summary>
    public static void ShowError(TextBlock err, string? message = null)
    {
        err.Text = message ?? "";
        err.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Meldung einer Engine-Ausnahme, mit der Stelle, wenn die Engine sie nennt.</summary>
    public static string EngineError(Exception ex) =>
        ex is EngineException { Where.Length: > 0 } e ? $"{e.Message} ({e.Where})" : ex.Message;

    /// <summary>Öffnet Datei oder Ordner mit dem zugeordneten Programm.</summary>
    public static void OpenFile(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write($"Öffnen {path}: {ex.Message}"); }
    }

    /// <summary>Scan-Ordner aus den Einstellungen; außerhalb des aktiven Profils der Ordner „Scans“ des Profils.</summary>
    public static string ScanDir()
    {
        var d = J.S(AppState.Hello, "scanDir");
        return d.Length > 0 && ProfileGate.IsInProfile(d) ? d : Path.Combine(ProfileGate.ProfileDir, "Scans");
    }

    /// <summary>Liste aus Komma, Semikolon, Zeilen oder Leerraum.</summary>
    public static string[] SplitList(string text) =>
        (text ?? "").Split([',', ';', '\r', '\n', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Hinweis „Kennwort liegt im Tresor“, verborgen bis <see cref="BindVaultHint"/> ihn zeigt.</summary>
    public static TextBlock VaultHint() =>
        new() { Foreground = T.Ok, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };

    /// <summary>Zeigt den Hinweis, solange der Benutzer dem im Tresor entspricht.</summary>
    public static void BindVaultHint(TextBlock hint, TextBox user, string vaultUser)
    {
        hint.Text = Lang.F("Für {0} liegt ein Kennwort im Tresor – Kennwortfeld leer lassen, um es zu verwenden.", vaultUser);
        void Update() => hint.Visibility = vaultUser.Length > 0 && string.Equals(user.Text.Trim(), vaultUser, StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        user.TextChanged += (_, _) => Update();
        Update();
    }
}
