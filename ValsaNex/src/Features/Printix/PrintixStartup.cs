/*
 * Connects Printix to the application at startup. InitAsync stores the shell, publishes ShowAsync
 * as the static Open delegate and as the "printix" job opener, and registers three vault kinds.
 * The Cloud Print API kind and the workstation kind share TestAsync, told apart by its ws flag,
 * while the SQL kind uses SqlTestAsync. Both tests send the stored credentials in a JsonObject to
 * an engine service and clear the secret fields again in a finally block. ShowAsync reads _shell,
 * so it relies on InitAsync having run first.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Printix;

/// <summary>
/// Anschluss der Printix-Funktionen: Öffnen des Datensammlungs-Fensters sowie die drei
/// Arten von Zugangsdaten im Tresor (Cloud Print API, Workstation-Überwachung und
/// Analytics-Datenbank) mit ihrem Verbindungstest.
/// </summary>
public sealed class PrintixStartup : IStartup
{
    /// <summary>Platz 19 in der Startreihenfolge.</summary>
    public int Order => 19;

    /// <summary>
    /// Stays null until InitAsync assigns it, and ShowAsync dereferences it for the dialog owner
    /// and the status line.
    /// </summary>
    private IShell _shell = null!;

    /// <summary>Öffnet das Printix-Fenster von anderer Stelle aus.</summary>
    public static Func<Task>? Open;

    public Task InitAsync(IShell shell)
    {
        _shell = shell;
        // Open is static, so each call to InitAsync replaces the delegate with this instance's
        // ShowAsync.
        Open = ShowAsync;
        Jobs.RegisterOpener("printix", ShowAsync);

        // The three kinds differ only in key function, labels and test; Order 70, 71 and 72 gives
        // each its own place.
        VaultKinds.Register(new VaultKind
        {
            Id = "printix",
            Name = "Printix (Cloud Print API)",
            Glyph = Icons.For(Lang.T("Druck")),
            Order = 70,
            Area = "Printix (Cloud Print API)",
            TargetLabel = "Tenant-ID",
            TargetEditable = false,
            TargetHint = Lang.T("Die Tenant-ID ist Teil des Tresor-Schlüssels – für einen anderen Tenant einen neuen Zugang anlegen."),
            UserLabel = "Client-ID",
            SecretLabel = "Client Secret",
            KeyFor = target => VaultService.PrintixKey(target, false),
            Test = entry => TestAsync(entry, false)
        });
        // PrintixKey with true keeps this entry under a different key from the API entry of the
        // same tenant, so both can be stored and TestAsync can look up the API entry separately.
        VaultKinds.Register(new VaultKind
        {
            Id = "printix-ws",
            Name = "Printix (Workstation monitoring)",
            Glyph = Icons.For(Lang.T("Druck")),
            Order = 71,
            Area = "Printix (Workstation monitoring)",
            TargetLabel = "Tenant-ID",
            TargetEditable = false,
            TargetHint = Lang.T("Optionale zweite Anwendung für die Liste der Workstations."),
            UserLabel = "Client-ID",
            SecretLabel = "Client Secret",
            KeyFor = target => VaultService.PrintixKey(target, true),
            Test = entry => TestAsync(entry, true)
        });
        VaultKinds.Register(new VaultKind
        {
            Id = "printix-sql",
            Name = "Printix Analytics (SQL)",
            Glyph = Icons.For(Lang.T("Druck")),
            Order = 72,
            Area = "Printix Analytics (SQL)",
            TargetLabel = "Tenant-ID",
            TargetEditable = false,
            TargetHint = Lang.T("Datenbank der Printix-Auswertung (Printix Administrator → Einstellungen → Analytics). Server und Datenbank stehen im Printix-Dialog."),
            UserLabel = Lang.T("SQL-Benutzer"),
            SecretLabel = Lang.T("Kennwort"),
            KeyFor = target => VaultService.PrintixSqlKey(target),
            Test = SqlTestAsync
        });
        return Task.CompletedTask;
    }

    /// <summary>Prüft die Anmeldung über den Dienst "printixTest" und meldet die Zahl der
    /// Warteschlangen bzw. die Lesbarkeit der Workstations.</summary>
    private static async Task<VaultTestResult> TestAsync(VaultEntry e, bool ws)
    {
        // A null outcome, not false, marks that no test ran, unlike the true or false of a
        // completed call.
        if (string.IsNullOrEmpty(e.Password))
            return new VaultTestResult(null, Lang.T("Für diesen Zugang ist kein Client Secret gespeichert."));

        var p = new JsonObject { ["tenantId"] = e.Target ?? "" };
        if (ws)
        {
            // Der Workstation-Zugang wird zusammen mit dem Zugang der Hauptanwendung
            // desselben Tenants getestet.
            var provider = CredentialVault.Get(VaultService.PrintixKey(e.Target ?? "", false));
            // The workstation test cannot run alone: it needs the secret of the API entry stored
            // under PrintixKey(tenant, false).
            if (provider == null || string.IsNullOrEmpty(provider.Password))
                return new VaultTestResult(null, Lang.T("Zum Testen wird auch der Zugang der Hauptanwendung (Cloud Print API) dieses Tenants im Tresor gebraucht."));
            p["clientId"] = provider.User;
            p["secret"] = provider.Password;
            p["wsClientId"] = e.User;
            p["wsSecret"] = e.Password;
        }
        else
        {
            p["clientId"] = e.User;
            p["secret"] = e.Password;
        }
        JsonNode r;
        try
        {
            r = await AppState.Engine.Call("printixTest", p);
        }
        finally
        {
            // Runs even when Call throws. The request object has held the plain secrets and is
            // emptied before it goes out of scope.
            p["secret"] = null;          // im Aufbewahrungsbereich nicht stehen lassen
            p["wsSecret"] = null;
        }

        var perms = J.A(r, "permissions");
        // Collects the area names of permissions whose "ok" is false or missing, because missing
        // counts as false by the default.
        var unreadable = perms.Where(pp => !J.B(pp, "ok", false)).Select(pp => J.S(pp, "area")).ToList();
        // The tenant name is preferred; if it is empty the ID is shown, for example "T1: Anmeldung
        // erfolgreich, 3 Warteschlange(n).".
        var label = J.S(r, "tenantName").Length > 0 ? J.S(r, "tenantName") : J.S(r, "tenantId");
        if (ws)
        {
            // Only the first permission whose area starts with "Workstations" decides the result;
            // echt is true only if its "ok" is true.
            var p1 = perms.FirstOrDefault(pp => J.S(pp, "area").StartsWith("Workstations"));
            var echt = J.B(p1, "ok", false);
            return new VaultTestResult(echt,
                label + ": Workstations " + (echt ? "lesbar" : Lang.F("nicht lesbar – {0}", J.S(p1, "reason")))
                + ".");
        }
        // Once the call has returned, the API test counts as passed even when some areas are
        // unreadable; those are only appended to the message.
        return new VaultTestResult(true,
            Lang.F("{0}: Anmeldung erfolgreich, {1} Warteschlange(n){2}.", label, J.S(r, "queues"),
                   unreadable.Count > 0 ? Lang.F("; nicht lesbar: {0}", string.Join(", ", unreadable)) : ""));
    }

    /// <summary>Testet den Datenbankzugang über den Dienst "printixSqlTest".</summary>
    private static async Task<VaultTestResult> SqlTestAsync(VaultEntry e)
    {
        if (string.IsNullOrEmpty(e.Password))
            return new VaultTestResult(null, Lang.T("Für diesen Zugang ist kein Kennwort gespeichert."));
        var p = new JsonObject
        {
            ["tenantId"] = e.Target ?? "",
            ["sqlUser"] = e.User,
            ["sqlPassword"] = e.Password
        };
        JsonNode r;
        try
        {
            r = await AppState.Engine.Call("printixSqlTest", p);
        }
        finally
        {
            p["sqlPassword"] = null;     // im Aufbewahrungsbereich nicht stehen lassen
        }
        // Any tenantMatch value other than "missing" counts as a pass, the empty string included.
        return new VaultTestResult(J.S(r, "tenantMatch") != "missing", PrintixScanWindow.SqlSummary(r));
    }

    /// <summary>Holt den Stand der Printix-Sammlung, hängt sich an einen laufenden Lauf an
    /// und öffnet das Fenster.</summary>
    private async Task ShowAsync()
    {
        try
        {
            // A null result ends the method without opening the window or giving a message.
            var info = await AppState.TryCall("printixScanInfo", null, false);
            if (info == null)
                return;
            var window = new PrintixScanWindow(info) { Owner = _shell.Window };
            // If a collection run is active, the job list is refreshed before the window attaches
            // to that run.
            if (J.B(info, "running", false))
            {
                await Jobs.RefreshAsync();
                window.AttachRunning();
            }
            // Modal. The status line changes only after the window closes, and only when it left a
            // message.
            window.ShowDialog();
            if (!string.IsNullOrEmpty(window.ResultMessage))
                _shell.SetStatus(window.ResultMessage);
        }
        catch (Exception e)
        {
            // Failures are only logged here; the user sees no message.
            Log.Write("Printix-Scan: " + e.Message);
        }
    }
}
