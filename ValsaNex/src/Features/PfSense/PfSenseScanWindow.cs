/*
 * Sets up a read-only pfSense scan from two sources that can be combined: a config.xml file,
 * optionally with its backup password, and SSH targets that all share one vault key and one sudo
 * setting. The constructor builds the inputs and refills them from the saved settings. StartAsync
 * then validates them, completes each parsed target with user, key and sudo, pushes the chosen key
 * and hands a single argument object to RunAsync. The per-target hooks return neutral values
 * because that whole object is assembled in StartAsync.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Core.UI;
using ValsaNex.Features.Linux;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.PfSense;

/// <summary>pfSense / Netgate: config.xml (auch verschlüsselt) einlesen bzw. live per SSH-Schlüssel aus dem Tresor – nur lesend.</summary>
public sealed class PfSenseScanWindow : ApiScanWindow
{
    readonly TextBox _file = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly RevealPasswordBox _filePw = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly TextBox _hosts = new() { AcceptsReturn = true, Height = 58, Padding = new Thickness(6, 4, 6, 4) };
    readonly CheckBox _sudo = Check(Lang.T("Über sudo lesen (eigener Benutzer mit Paket „sudo“ und der Regel aus der Anleitung – nicht nötig mit admin)"));

    public PfSenseScanWindow(JsonNode info) : base(info, "pfsense", "pfsenseScan", "pfsenseTest",
        Lang.T("pfSense / Netgate (nur lesend)"), Lang.T("pfSense CE / Netgate pfSense Plus lesen"),
        Lang.T("Liest Schnittstellen, Regeln (Floating, Gruppen, je Schnittstelle), Aliase, NAT, Gateways und Gateway-Gruppen, IPsec/OpenVPN/WireGuard, CARP, Pakete und Zertifikate – aus der config.xml (ohne Zugriff auf die Firewall) oder live per SSH mit einer festen Liste lesender Befehle."))
    {
        Starting = Lang.T("Starte den pfSense-Scan …");
        Run.DoneNote = Lang.T("Je pfSense erscheint ein System „Firewall“ unter „Systeme“ und auf der Seite „Firewalls“ (Regeln, NAT, VPN, Zonen, Regelgrafik, Regeltest, Bereich „pfSense“).");
        Run.RunningNote = Lang.T("Je Firewall wenige Sekunden. Du kannst dieses Fenster schliessen – der Scan läuft im Hintergrund weiter (Fortschritt in der Statusleiste). „Scan abbrechen“ beendet ihn ohne Ergebnis.");
        ((TextBlock)Capture.Content).Text = Lang.T("Rohdaten mitschreiben (Testmodus) – config.xml und Befehlsausgaben maskiert (ohne Kennwort-Hashes, Schlüssel, PSKs), landen im Log-Paket");
        // Lists SSH keys from the vault under LinuxKeys.Kind; when nothing is picked in test mode,
        // StartAsync uses that kind name as the key.
        Pick = new VaultPicker(LinuxKeys.Kind, null!, null, Lang.T("SSH-Schlüssel (Tresor)")) { NewText = Lang.T("– kein Schlüssel gewählt –") };
        var browse = ScanUi.Button(Lang.T("Datei wählen …"));
        browse.Click += (_, _) =>
        {
            var d = new Microsoft.Win32.OpenFileDialog { Title = Lang.T("pfSense-Konfiguration wählen"), Filter = Lang.T("pfSense-Konfiguration (*.xml)|*.xml|Alle Dateien (*.*)|*.*") };
            // ShowDialog returns a nullable bool; only true replaces the path, so cancelling keeps
            // the current one.
            if (d.ShowDialog(this) == true) _file.Text = d.FileName;
        };
        var gen = ScanUi.Button(Lang.T("Schlüssel erzeugen …"));
        gen.HorizontalAlignment = HorizontalAlignment.Left; gen.Margin = new Thickness(0, 0, 0, 8);
        // After the list is reloaded, a freshly generated key is selected right away; a null
        // result leaves the selection unchanged.
        gen.Click += async (_, _) => { if (await LinuxKeys.GenerateAsync(this) is { } e) { Pick.Refresh(); Pick.SelectKey(e.Key); } };
        var fileRow = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right); fileRow.Children.Add(browse); fileRow.Children.Add(_file);
        Inputs.Children.Add(ScanUi.HelpButton("pfSense-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (Export, SSH-Schlüssel, sudo)")));
        Inputs.Children.Add(ScanUi.Label(Lang.T("1. Konfigurationsdatei (empfohlen, ohne Zugriff auf die Firewall)")));
        Inputs.Children.Add(ScanUi.Field(Lang.T("config.xml (Diagnostics → Backup & Restore → „Download configuration as XML“) – Datei wählen oder ins Fenster ziehen"), fileRow));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Kennwort der Sicherung – nur bei „Encrypt this configuration file“ (wird nur zum Entschlüsseln verwendet, nie gespeichert)"), _filePw));
        Inputs.Children.Add(ScanUi.Label(Lang.T("2. Live per SSH-Schlüssel (optional: Version, Gateway-Status, Pakete, IPsec-Tunnel)")));
        Inputs.Children.Add(ScanUi.Field(Lang.T("pfSense – je Zeile: adresse[:port] [anmeldename]  (ohne Anmeldename: admin)"), _hosts));
        Inputs.Children.Add(Pick); Inputs.Children.Add(gen);
        Inputs.Children.Add(_sudo); Inputs.Children.Add(Capture);
        // A config.xml dropped on the window is taken as the file.
        AllowDrop = true;
        // Only the first file of a multi-file drop is used; drops that carry no file list are
        // ignored.
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } f) _file.Text = f[0]; };

        var s = info?["settings"];
        // Of the saved files, only the last one's path is restored.
        _file.Text = J.S(J.A(s, "files").LastOrDefault(), "path");
        _hosts.Text = string.Join("\n", J.A(s, "targets").Select(t => J.S(t, "host") + (J.I(t, "port", 22) != 22 ? ":" + J.I(t, "port", 22) : "") + " " + J.S(t, "user")));
        // Targets are saved with their own sudo flags, but the window has one checkbox, so it is
        // ticked if any saved target used sudo.
        _sudo.IsChecked = J.A(s, "targets").Any(t => J.B(t, "sudo"));
        Capture.IsChecked = J.B(s, "capture");
        // Only the first target's key is restored, since StartAsync gives every target the same
        // key.
        if (J.A(s, "targets").FirstOrDefault() is { } t0 && J.S(t0, "key").Length > 0) Pick.SelectKey(J.S(t0, "key"));
        if (TestMode) Status.Text = Lang.T("Testmodus (VALSANEX_PFSENSE_TEST): keine Verbindung, die Engine liest die Testdatei.");
    }

    /// <summary>
    /// The scan arguments for all targets are built as one object in StartAsync, so these
    /// per-target hooks return neutral values.
    /// </summary>
    protected override JsonObject Args(string target) => new();
    protected override string VaultKey(string target) => target;
    protected override string Describe(JsonNode? r) => "";

    /// <summary>Datei und SSH-Ziele prüfen, den Schlüssel an die Engine geben und den Scan starten.</summary>
    protected override async Task StartAsync()
    {
        ScanUi.ShowError(Err, null);
        // Parses the hosts box with the Linux scan's parser; any parse error stops the start
        // before the file and key checks.
        var targets = LinuxScanWindow.ParseTargets(_hosts.Text, out var errors);
        if (errors.Count > 0) { ScanUi.ShowError(Err, string.Join("\n", errors)); return; }
        string path = _file.Text.Trim();
        // At least one source is needed: a file path or an SSH target.
        if (path.Length == 0 && targets.Count == 0) { ScanUi.ShowError(Err, Lang.T("Bitte eine config.xml einlesen bzw. eine pfSense für SSH eintragen.")); return; }
        // SSH needs a vault key, except in test mode, where the engine reads the test file.
        if (targets.Count > 0 && Pick.Selected == null && !TestMode) { ScanUi.ShowError(Err, Lang.T("Bitte einen SSH-Schlüssel wählen bzw. „Schlüssel erzeugen …“.")); return; }
        foreach (var t in targets)
        {
            // An empty login name becomes admin, as the hosts label states.
            if (J.S(t, "user").Length == 0) t!["user"] = "admin";
            // Every target gets the same key and sudo flag. Targets without a selection only get
            // this far in test mode, because of the check above, and then the key falls back to
            // the LinuxKeys.Kind name.
            t!["key"] = Pick.Selected?.Key ?? LinuxKeys.Kind; t["sudo"] = _sudo.IsChecked == true;
        }
        var file = new JsonObject { ["path"] = path };
        // The backup password is added only when one was typed.
        if (_filePw.Password.Length > 0) file["password"] = _filePw.Password;
        // The chosen key is pushed before RunAsync is awaited, so the push has finished when the
        // scan starts.
        if (Pick.Selected != null) await VaultService.PushAsync(Pick.Selected);
        // Without a path, files is an empty array, so an SSH-only scan sends no file entry.
        var args = new JsonObject { ["targets"] = targets, ["files"] = path.Length > 0 ? new JsonArray(file) : new JsonArray(), ["capture"] = Capture.IsChecked == true };
        await RunAsync(args);
        // The backup password is used only for decryption and never kept.
        file["password"] = null; _filePw.Clear();
    }
}
