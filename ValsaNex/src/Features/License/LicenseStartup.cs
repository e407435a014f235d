/*
 * Reads the current license state at startup and shows one notice on the main window for the first
 * matching case: invalid, trial, expiry within 30 days, or expiring maintenance with an action
 * page. Otherwise it hides the notice. Both local functions capture the same window, so the
 * license dialog's button can rerun the check after the dialog closes.
 */
using System;
using System.Threading.Tasks;
using ValsaNex.Features.License;

namespace ValsaNex.Features.License
{
    /// <summary>
    /// Prüft die Lizenz beim Start und zeigt bei Bedarf einen Hinweis an;
    /// die gespeicherten Scans bleiben immer offen.
    /// </summary>
    public sealed class LicenseStartup : ValsaNex.Core.IStartup
    {
        public int Order => 95;

        public Task InitAsync(ValsaNex.Core.IShell shell)
        {
            // Any other window type gets no notice and no check.
            if (shell.Window is not MainWindow main) return Task.CompletedTask;

            Refresh();
            return Task.CompletedTask;

            void Refresh()
            {
                var state = LicenseCore.Current;
                if (!state.Valid)
                {
                    main.ShowNotice(ValsaNex.Core.Lang.F("{0} Scans sind gesperrt – gespeicherte Scans lassen sich öffnen.", state.Text),
                                    ValsaNex.Core.Lang.T("Lizenz …"), OpenLicense);
                }
                else if (state.Kind == LicenseCore.Kind.Trial)
                {
                    main.ShowNotice(ValsaNex.Core.Lang.F("{0} Danach Lizenzschlüssel eingeben – die Daten bleiben erhalten.", state.Text),
                                    ValsaNex.Core.Lang.T("Lizenz …"), OpenLicense);
                }
                else if (state.Expires is DateTime exp && state.DaysLeft <= 30)
                {
                    main.ShowNotice(ValsaNex.Core.Lang.F("Die Lizenz läuft am {0:dd.MM.yyyy} ab (noch {1} Tag(e)). Nach der Verlängerung „Online prüfen“.", exp, state.DaysLeft),
                                    ValsaNex.Core.Lang.T("Lizenz …"), OpenLicense);
                }
                else if (state.MaintenanceExpiring && LicenseCore.ActionUrl.Length > 0)
                {
                    main.ShowNotice(ValsaNex.Core.Lang.F("{0} Wartung verlängern (20 % des Kaufpreises pro Jahr, nur vor Ablauf möglich) – danach gibt es Updates nur mit einer neuen Lizenz.", state.MaintenanceText),
                                    LicenseCore.ActionText, () => { LicenseCore.OpenActionPage(); return Task.CompletedTask; });
                }
                else main.HideNotice();
            }

            Task OpenLicense()
            {
                // ShowDialog blocks until the dialog closes, so Refresh then reads
                // LicenseCore.Current after any change made in it.
                new LicenseWindow(false) { Owner = main }.ShowDialog();
                Refresh();
                return Task.CompletedTask;
            }
        }
    }
}
