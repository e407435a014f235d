using System.IO;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.ProfileUi;

/// <summary>
/// Profil zurücksetzen: zeigt, was gelöscht wird und was bleibt; ausgeführt wird erst, wenn der
/// Profilname eingetippt ist. Auf Wunsch vorher eine ZIP-Sicherung.
/// </summary>
public sealed class ProfileResetWindow : Window
{
    readonly TextBox _name = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly TextBox _zip = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly CheckBox _keepConn = new() { Content = Lang.T("Verbindungseinstellungen behalten (Adressen, Entra-App)"), IsChecked = true, Margin = new Thickness(0, 0, 0, 8) };
    readonly TextBlock _plan = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    readonly TextBlock _err = ScanUi.Error();
    readonly Button _run = ScanUi.Button(Lang.T("Zurücksetzen"), true, 140);

    /// <summary>Plan zur aktuellen Auswahl.</summary>
    public ProfileReset.Plan CurrentPlan { get; private set; }
    /// <summary>Zusammenfassung nach dem Ausführen; null = nicht ausgeführt.</summary>
    public string? Result { get; private set; }

    public ProfileResetWindow()
    {
        ScanUi.Theme(this);
        Title = Lang.T("Profil zurücksetzen");
        Width = 620; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var p = Profiles.Active!;
        _zip.Text = Path.Combine(Profiles.DataDir, "Sicherung", $"Profil-{p.Id}-{DateTime.Now:yyyyMMdd-HHmm}.zip");

        var content = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        content.Children.Add(ScanUi.Title(Lang.F("Profil „{0}“ zurücksetzen", p.Name)));
        content.Children.Add(_keepConn);
        content.Children.Add(_plan);
        content.Children.Add(ScanUi.Field(Lang.T("Vorher sichern nach (leer = ohne Sicherung)"), _zip));
        content.Children.Add(ScanUi.Field(Lang.F("Zur Bestätigung den Profilnamen „{0}“ eingeben", p.Name), _name));
        content.Children.Add(_err);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = ScanUi.Button(Lang.T("Abbrechen"), false, 120);
        cancel.IsCancel = true;
        right.Children.Add(_run); right.Children.Add(cancel);
        content.Children.Add(right);
        Content = content;

        _keepConn.Click += (_, _) => Replan();
        _name.TextChanged += (_, _) => _run.IsEnabled = _name.Text.Trim() == p.Name;
        _run.Click += async (_, _) =>
        {
            _run.IsEnabled = false;
            try { Result = await ProfileReset.ExecuteAsync(CurrentPlan, _zip.Text.Trim()); DialogResult = true; }
            catch (Exception ex) { ScanUi.ShowError(_err, ex.Message); _run.IsEnabled = true; }
        };
        _run.IsEnabled = false;
        Replan();
    }

    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CurrentPlan))]
    void Replan()
    {
        CurrentPlan = ProfileReset.Build(_keepConn.IsChecked == true);
        _plan.Text = Lang.F("Wird gelöscht: {0} Datei(en), {1}\n", CurrentPlan.Delete.Count, ProfileReset.Size(CurrentPlan.Delete.Sum(i => i.Size)))
            + string.Join("\n", CurrentPlan.Delete.GroupBy(i => i.Group).Select(g => $"  • {g.Key}: {g.Count()}"))
            + "\n" + Lang.T("Bleibt erhalten:") + "\n" + string.Join("\n", CurrentPlan.Keep.Select(k => "  • " + k));
    }

    /// <summary>Test-Zugang: Name, „Verbindungen behalten“ und Sicherungsdatei vorbelegen.</summary>
    internal void TestFill(string name, bool keepConnections, string zip)
    {
        _keepConn.IsChecked = keepConnections;
        _zip.Text = zip;
        _name.Text = name;
        Replan();
    }
}
