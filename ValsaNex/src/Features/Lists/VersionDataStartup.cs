/*
 * Adds version-data controls for the web server and PHP overview at startup. InitAsync stores the
 * shell, registers BuildHeader as the header factory for that overview and adds a palette command
 * that triggers a refresh. Each built header keeps its own check box, button and info text, which
 * a local Load fills from the core "versionDataInfo" reply. RefreshAsync requests a fetch, then
 * polls until the fetch ends and reports through the shell's status bar; it needs InitAsync to
 * have stored the shell first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ValsaNex.Core;

namespace ValsaNex.Features.Lists;

/// <summary>
/// Versionsdaten der Webserver-&amp;-PHP-Übersicht (Core "versionData*"):
/// Kopf-Leiste mit Stand / Quelle / Online-Abruf am Seitenkopf, Aktualisieren-Knopf und
/// Befehl in der Befehlsleiste.
/// </summary>
public sealed class VersionDataStartup : IStartup
{
    private IShell _shell;

    public int Order => 61;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;

        OverviewsPage.HeaderActions["Webserver & PHP"] = BuildHeader;

        MainWindow.PaletteCommands.Add(new PaletteItem
        {
            Glyph = "\uE895",
            Title = Lang.T("Webserver & PHP: Versionsdaten jetzt aktualisieren"),
            Sub = Lang.T("Befehl · öffentliche Versionslisten von php.net und endoflife.date abrufen"),
            Group = "Befehle",
            Run = () => RefreshAsync()
        });
        return Task.CompletedTask;
    }

    private FrameworkElement BuildHeader()
    {
        // Blocks the check box handler until the first successful Load and while Load sets
        // IsChecked. A click made before the current state is known therefore changes nothing on
        // the core.
        bool loading = true;
        var online = new CheckBox
        {
            Content = Lang.T("Online aktualisieren (höchstens alle 12 h)"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 4),
            ToolTip = Lang.T("Ruft nur öffentliche Versionslisten von php.net, windows.php.net und endoflife.date ab (nur lesend). Es werden keine Daten über Ihre Systeme gesendet. Aus = mitgelieferter bzw. zuletzt geladener Stand.")
        };
        var btn = new Button
        {
            Content = Icons.WithText("\uE895", Lang.T("Jetzt aktualisieren"), 13,
                null, 6, null, 0.85),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 0, 4)
        };
        var info = new TextBlock
        {
            Text = Lang.T("Versionsdaten: …"),
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 4),
            TextWrapping = TextWrapping.Wrap
        };
        async Task Load()
        {
            var res = await AppState.TryCall("versionDataInfo", null, false);
            // If the call fails, all controls keep their previous state, and before the first
            // success the check box stays inert.
            if (res == null) return;
            loading = true;
            online.IsChecked = J.B(res, "online", false);
            loading = false;
            string fetched = J.S(res, "fetched", "");
            info.Text = Lang.F("Versionsstand: {0}{1} · Quelle {2}{3}{4}",
                fetched.Length > 0 ? fetched : "unbekannt",
                J.B(res, "isSnapshot", false) ? " (mitgelieferter Stand)" : "",
                J.S(res, "source", ""),
                J.B(res, "running", false) ? Lang.T(" · Abruf läuft …") : "",
                J.S(res, "lastError", "").Length > 0 ? Lang.F(" · Hinweis: {0}", J.S(res, "lastError", "")) : "");
            // The refresh button is usable only when online fetching is enabled and no fetch is
            // already running.
            btn.IsEnabled = J.B(res, "online", false) && !J.B(res, "running", false);
        }
        online.Click += async (_, _) =>
        {
            if (loading) return;
            // Stores the new setting, then reloads so the label and button reflect what the core
            // now reports.
            await AppState.TryCall("versionDataSet", new { enabled = online.IsChecked == true }, true);
            await Load();
        };
        btn.Click += async (_, _) =>
        {
            // Waits for the polling in RefreshAsync to finish or give up, so the following Load
            // shows the newest state it could see.
            await RefreshAsync();
            await Load();
        };

        var bar = new WrapPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(info);
        bar.Children.Add(online);
        bar.Children.Add(btn);
        // Loaded can fire again when the header is shown again, and each time the state is re-read
        // from the core.
        bar.Loaded += async (_, _) => await Load();
        return bar;
    }

    /// <summary>Fordert einen Abruf an, meldet sich in der Statusleiste und wartet
    /// höchstens 40 s auf das Ende des Abrufs.</summary>
    private async Task RefreshAsync()
    {
        // A failed request stops here, with no status message and no polling.
        if (await AppState.TryCall("versionDataRefresh", null, true) == null) return;
        _shell.SetStatus(Lang.T("Versionsdaten werden im Hintergrund abgerufen (php.net, endoflife.date) – danach wird neu bewertet."));
        // Polls once a second, up to 40 times. A failed poll still counts as an attempt, and
        // polling goes on. If the fetch is still running after about 40 s, the method returns
        // silently and the earlier status message stays.
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(1000);
            var info = await AppState.TryCall("versionDataInfo", null, false);
            if (info != null && !J.B(info, "running", false))
            {
                // Reports the fetched stamp and, when the core has one, the last error after a
                // dash.
                _shell.SetStatus(Lang.F("Versionsdaten: Stand {0}{1}.",
                    J.S(info, "fetched", ""),
                    J.S(info, "lastError", "").Length > 0 ? " – " + J.S(info, "lastError", "") : ""));
                return;
            }
        }
    }
}
