using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Features.Scan;

namespace ValsaNex.Features.ProfileUi;

/// <summary>Profile wählen und verwalten: anlegen, umbenennen, löschen, Startverhalten.</summary>
public sealed class ProfileWindow : Window
{
    readonly ListBox _list = new() { MinHeight = 160, Margin = new Thickness(0, 0, 0, 10) };
    readonly TextBox _name = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly TextBox _domain = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly CheckBox _ask = new() { Content = Lang.T("Beim Start nach dem Profil fragen"), Margin = new Thickness(0, 0, 0, 6) };
    readonly CheckBox _none = new() { Content = Lang.T("Beim Start keinen Scan laden"), Margin = new Thickness(0, 0, 0, 10) };
    readonly TextBlock _err = ScanUi.Error();

    /// <summary>Gewähltes Profil (nach OK).</summary>
    public ProfileInfo? Selected => _list.SelectedItem as ProfileInfo;

    public ProfileWindow()
    {
        ScanUi.Theme(this);
        Title = Lang.T("Profile");
        Width = 560; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;

        var content = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        content.Children.Add(ScanUi.Title(Lang.T("Profil wechseln / verwalten")));
        content.Children.Add(ScanUi.Muted(Lang.T("Jedes Profil hat eigene Einstellungen, Scans und Zugänge im Tresor. Ein Wechsel startet das Programm neu.")));
        content.Children.Add(_list);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var rename = ScanUi.Button(Lang.T("Umbenennen"), false, 120);
        var delete = ScanUi.Button(Lang.T("Löschen …"), false, 120);
        row.Children.Add(rename); row.Children.Add(delete);
        content.Children.Add(row);
        content.Children.Add(ScanUi.Field(Lang.T("Name (neues Profil bzw. neuer Name)"), _name));
        content.Children.Add(ScanUi.Field(Lang.T("Domäne (optional, z. B. firma.local)"), _domain));
        var create = ScanUi.Button(Lang.T("Profil anlegen"), false, 140);
        create.HorizontalAlignment = HorizontalAlignment.Left;
        create.Margin = new Thickness(0, 0, 0, 12);
        content.Children.Add(create);
        content.Children.Add(_ask);
        content.Children.Add(_none);
        content.Children.Add(_err);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = ScanUi.Button(Lang.T("Öffnen"), true, 120);
        var cancel = ScanUi.Button(Lang.T("Abbrechen"), false, 120);
        ok.IsDefault = true; cancel.IsCancel = true;
        right.Children.Add(ok); right.Children.Add(cancel);
        content.Children.Add(right);
        Content = content;

        _ask.IsChecked = Profiles.AskAtStart;
        _ask.Click += (_, _) => Profiles.AskAtStart = _ask.IsChecked == true;
        // A profile counts as "no scan at start" only when its StartLoad is exactly "none"; any
        // other value leaves the box unchecked.
        _list.SelectionChanged += (_, _) => _none.IsChecked = Selected?.StartLoad == "none";
        // This only ever writes "none" or "last". Do runs the action only while a profile is
        // selected, which is what the null-forgiving Selected relies on.
        _none.Click += (_, _) => Do(() => Profiles.SetStartLoad(Selected!.Id, _none.IsChecked == true ? "none" : "last"));
        // Like the other actions this goes through Do, so creating also needs some profile
        // selected in the list, even though it does not use it.
        create.Click += (_, _) => Do(() =>
        {
            var p = Profiles.Create(_name.Text, _domain.Text);
            ProfileGate.CreateFor(p);
            // Refills the list and selects the new profile by its id.
            Fill(p.Id);
        });
        // Selected.Id is evaluated before Fill clears the list, so the renamed profile stays
        // selected.
        rename.Click += (_, _) => Do(() => { Profiles.Rename(Selected!.Id, _name.Text); Fill(Selected.Id); });
        delete.Click += (_, _) => Do(() =>
        {
            var p = Selected!;
            // Anything but a confirmed dialog, such as cancel or closing it, leaves the profile
            // untouched.
            if (new AskWindow(Lang.T("Profil löschen"), Lang.F("Profil „{0}“ samt Ordner {1} löschen? Scans und Einstellungen darin gehen verloren.", p.Name, Profiles.DirOf(p)),
                    Lang.T("Löschen"), Lang.T("Abbrechen")) { Owner = this }.ShowDialog() != true) return;
            Profiles.Delete(p.Id, true);
            // Reselects the active profile, or the first one when no active profile matches.
            Fill(Profiles.Active?.Id);
        });
        // Without a selection the dialog stays open.
        ok.Click += (_, _) => { if (Selected is not null) DialogResult = true; };
        Fill(Profiles.Active?.Id);
    }

    void Fill(string? id)
    {
        _list.Items.Clear();
        foreach (var p in Profiles.All) _list.Items.Add(p);
        // Falls back to the first profile for a null or unknown id. At least one profile must
        // exist, since [0] throws on an empty list.
        _list.SelectedItem = Profiles.All.FirstOrDefault(p => p.Id == id) ?? Profiles.All[0];
    }

    void Do(Action a)
    {
        // Clears the previous error before each action. An exception's message is shown instead of
        // propagating.
        ScanUi.ShowError(_err);
        try { if (Selected is not null) a(); }
        catch (Exception ex) { ScanUi.ShowError(_err, ex.Message); }
    }
}
