/*
 * Sets up a read-only Printix scan through the Cloud Print API, with an optional Printix Analytics
 * SQL source. The base window drives the connection test and the scan, using the names set in the
 * constructor and the Args, VaultKey and Describe hooks. Args adds the workstation client ID, the
 * job-statistics day count and the SQL settings to every tenant. SqlTestAsync checks the Analytics
 * database separately through the engine call printixSqlTest, shows the result via SqlSummary and
 * stores a newly typed SQL password in the vault. The fields are refilled from the saved tenants,
 * and the extra fields from the first one.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ValsaNex.Core;
using ValsaNex.Core.UI;
using ValsaNex.Features.Scan;
using ValsaNex.Features.Vault;

namespace ValsaNex.Features.Printix;

/// <summary>Printix über die Cloud Print API (Tenant, API-Anwendung, optional Workstation monitoring) und Printix Analytics (SQL) – nur lesend.</summary>
public sealed class PrintixScanWindow : ApiScanWindow
{
    /// <summary>
    /// _jobDays holds the day count for the job statistics as free text; Args parses it and falls
    /// back to 30.
    /// </summary>
    readonly TextBox _ws = new() { Padding = new Thickness(6, 5, 6, 5) }, _sqlServer = new() { Padding = new Thickness(6, 5, 6, 5) },
        _sqlDb = new() { Padding = new Thickness(6, 5, 6, 5) }, _sqlUser = new() { Padding = new Thickness(6, 5, 6, 5) }, _jobDays = new() { Padding = new Thickness(6, 5, 6, 5), Width = 80, HorizontalAlignment = HorizontalAlignment.Left };
    readonly RevealPasswordBox _sqlPw = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly CheckBox _sqlOn = Check(Lang.T("Beim Scan auch Printix Analytics lesen (Druckvolumen je Drucker, Benutzer, Abteilung, Tag und Stunde)"));
    /// <summary>
    /// A second vault picker for the Analytics login, bound to _sqlPw and _sqlUser and kept apart
    /// from the API credentials in Pick.
    /// </summary>
    readonly VaultPicker _sqlPick;
    readonly TextBlock _sqlState = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

    public PrintixScanWindow(JsonNode info) : base(info, "printix", "printixScan", "printixTest",
        Lang.T("Printix (Cloud Print API, nur lesend)"), Lang.T("Printix über die Cloud Print API lesen"),
        Lang.T("Liest Drucker und Warteschlangen (Status, Modell, Seriennummer, Standort, „Print later“), Netzwerke und Standorte, SNMP-Konfigurationen, Benutzer und Gastbenutzer, Gruppen, Workstations (optional) sowie eine Auftragsstatistik ohne Dokumentnamen – ausschliesslich lesend (Anmeldung, danach nur GET)."))
    {
        Connecting = Lang.T("Verbindung …");
        Starting = Lang.T("Starte den Printix-Scan …");
        // The base window's user, secret and target values are named clientId, secret and tenantId
        // here; Args also writes tenantId and clientId directly.
        Area = "Printix (Cloud Print API)"; UserArg = "clientId"; SecretArg = "secret"; TargetArg = "tenantId";
        Run.DoneNote = Lang.T("Der Printix-Tenant erscheint als System „Cloud (Printix)“ unter „Systeme“ (Reiter Drucker, Druckvolumen, Netzwerke & SNMP, Benutzer & Gruppen, Workstations, Aufträge) und in den Prüfberichten „Printix“ und „Drucken“.");
        ((TextBlock)Capture.Content).Text = Lang.T("Rohantworten mitschreiben (Testmodus) – maskierte JSON-Antworten je Bereich, landen im Log-Paket");
        // The API picker is bound to the base window's Secret and User fields.
        Pick = NewPicker("printix", Secret, User);
        VaultList = "vaultTenants";
        VaultHint.Text = Lang.T("✓  Zugang für diesen Tenant ist aus dem Tresor für diese Sitzung bekannt – Client Secret leer lassen.");
        // Target is evaluated each time it is needed: Tested when that is set, otherwise the typed
        // tenant ID, which is the same choice SqlTestAsync makes.
        _sqlPick = new VaultPicker("printix-sql", _sqlPw, _sqlUser, Lang.T("Gespeicherter Zugang")) { Target = () => Tested ?? Url.Text.Trim() };
        var sqlTest = ScanUi.Button(Lang.T("Datenbank testen"), false, 150);
        sqlTest.HorizontalAlignment = HorizontalAlignment.Left; sqlTest.Margin = new Thickness(0, 0, 0, 8);
        sqlTest.Click += async (_, _) => await SqlTestAsync();
        Inputs.Children.Add(Requirements(Lang.T("Was muss im Printix Administrator eingerichtet sein?"),
            Lang.T("1. Printix Administrator (Systemadministrator) → Anwendungen → „Hinzufügen“ (englisch: Applications → Add).\n"),
            Lang.T("2. Art „Cloud Print API“, Name z. B. „ALNOLIA Health Checker (nur lesen)“ → Client-ID, Client Secret und Tenant-ID werden angezeigt.\n"),
            Lang.T("3. Printix kennt keine reine Leserolle – das Tool sendet trotzdem nur GET (nach der Anmeldung) und lehnt alles andere ab. Secret nur im Tresor speichern.\n"),
            Lang.T("4. Optional: zweite Anwendung „Workstation monitoring“ für die Liste der Workstations.\n"),
            Lang.T("5. Netzwerk: HTTPS (443) zu auth.printix.net und api.printix.net.")));
        Inputs.Children.Add(ScanUi.HelpButton("Printix-Einrichtung.html", Lang.T("Schritt-für-Schritt-Anleitung (API-Anwendung im Printix Administrator)")));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Tenant-ID (Printix Administrator; leer = aus der Anwendung ermitteln)"), Url));
        Inputs.Children.Add(Pick);
        Inputs.Children.Add(ScanUi.Field(Lang.T("Client-ID der API-Anwendung"), User));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Client Secret – wird nur im Tresor gespeichert"), Pick.SecretField));
        Inputs.Children.Add(VaultHint);
        Inputs.Children.Add(ScanUi.Field(Lang.T("Workstations (optional, zweite API-Anwendung)"), _ws));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Auftragsstatistik (nur Zählungen, keine Dokumentnamen)"), _jobDays));
        Inputs.Children.Add(Capture); Inputs.Children.Add(Save); Inputs.Children.Add(TestButton);
        Inputs.Children.Add(ScanUi.Label(Lang.T("Printix Analytics – Druckvolumen aus der SQL-Datenbank (optional)")));
        Inputs.Children.Add(_sqlOn);
        Inputs.Children.Add(ScanUi.Field(Lang.T("Datenbankserver (z. B. …database.windows.net)"), _sqlServer));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Datenbankname"), _sqlDb));
        Inputs.Children.Add(_sqlPick);
        Inputs.Children.Add(ScanUi.Field(Lang.T("Benutzername"), _sqlUser));
        Inputs.Children.Add(ScanUi.Field(Lang.T("Kennwort – wird nur im Tresor gespeichert"), _sqlPick.SecretField));
        Inputs.Children.Add(sqlTest); Inputs.Children.Add(_sqlState);
        // The tenant list goes to FillTargets; the workstation, job-day and SQL fields below come
        // from the first saved tenant only, with 30 days when nothing is saved.
        var tenants = J.A(info?["settings"], "tenants").ToList();
        FillTargets(tenants, "tenantId");
        var t = tenants.FirstOrDefault();
        _ws.Text = J.S(t, "wsClientId"); _jobDays.Text = J.I(t, "jobDays", 30).ToString();
        _sqlOn.IsChecked = J.B(t, "sqlEnabled"); _sqlServer.Text = J.S(t, "sqlServer"); _sqlDb.Text = J.S(t, "sqlDatabase"); _sqlUser.Text = J.S(t, "sqlUser");
        // In test mode, the status lists the test tenants taken from info.
        if (TestMode) Status.Text = Lang.F("Testmodus (VALSANEX_PRINTIX_TEST): keine Verbindung, die Engine liest die Testdatei. Tenants: {0}.", string.Join(", ", J.Strings(info, "testHosts")));
    }

    /// <summary>
    /// Built per tenant, so each tenant gets the same workstation, job and SQL values. A job-day
    /// text of "14" gives 14, while an empty or non-numeric one gives 30. The SQL password is not
    /// part of these arguments; only SqlTestAsync sends it.
    /// </summary>
    protected override JsonObject Args(string target) => new()
    {
        ["tenantId"] = target, ["clientId"] = User.Text.Trim(), ["wsClientId"] = _ws.Text.Trim(), ["capture"] = Capture.IsChecked == true,
        ["jobDays"] = int.TryParse(_jobDays.Text, out var d) ? d : 30,
        ["sqlEnabled"] = _sqlOn.IsChecked == true, ["sqlServer"] = _sqlServer.Text.Trim(), ["sqlDatabase"] = _sqlDb.Text.Trim(), ["sqlUser"] = _sqlUser.Text.Trim()
    };

    /// <summary>
    /// Vault entries for API access are keyed per tenant through VaultService.PrintixKey, while the
    /// SQL login uses PrintixSqlKey.
    /// </summary>
    protected override string VaultKey(string target) => VaultService.PrintixKey(target);

    /// <summary>
    /// Uses the tenant name when the result has one, otherwise its ID. Example: an empty
    /// tenantName, tenantId t1, queues 4 and users 12 give "t1 · 4 Warteschlange(n) · 12 Benutzer".
    /// The workstation note is appended when a workstation client ID is entered.
    /// </summary>
    protected override string Describe(JsonNode? r) =>
        Lang.F("{0} · {1} Warteschlange(n) · {2} Benutzer{3}", J.S(r, "tenantName").Length > 0 ? J.S(r, "tenantName") : J.S(r, "tenantId"),
            J.S(r, "queues"), J.S(r, "users"), _ws.Text.Trim().Length > 0 ? Lang.T(" · Workstation monitoring eingetragen") : "");

    /// <summary>Kurzfassung der Antwort von „printixSqlTest“ (auch für den Tresor-Test).</summary>
    public static string SqlSummary(JsonNode? r) => J.S(r, "tenantMatch") == "missing"
        ? Lang.F("Verbunden, aber keine Daten dieses Tenants. {0}", J.S(r, "hint"))
        : Lang.F("Verbunden ({0} / {1}): {2} Drucker, {3} Aufträge{4}. Tabellen: {5}.", J.S(r, "server"), J.S(r, "database"), J.S(r, "printers"), J.S(r, "jobs"),
            J.S(r, "from").Length > 0 ? Lang.F(" von {0} bis {1}", J.S(r, "from"), J.S(r, "to")) : "", string.Join(", ", J.Strings(r, "tables")));

    /// <summary>Analytics-Datenbank testen; ein neu eingegebenes Kennwort kommt in den Tresor.</summary>
    async Task SqlTestAsync()
    {
        // Clears an earlier error before validating.
        ScanUi.ShowError(Err, null);
        // The password is read once here, so the checks, the request and the vault save below all
        // see the same typed value.
        string tenant = Tested ?? Url.Text.Trim(), pw = _sqlPw.Password;
        // A tenant is required because both the vault key and the engine request are per tenant.
        if (tenant.Length == 0) { ScanUi.ShowError(Err, Lang.T("Bitte zuerst die Tenant-ID angeben bzw. „Verbindung testen“ (Cloud Print API).")); return; }
        // Server and database are checked before any connection attempt; the SQL user is not
        // required here.
        if (_sqlServer.Text.Trim().Length == 0 || _sqlDb.Text.Trim().Length == 0) { ScanUi.ShowError(Err, Lang.T("Bitte Datenbankserver und Datenbankname angeben (Printix Administrator → Einstellungen → Analytics).")); return; }
        _sqlState.Text = Lang.T("Verbindung zur Analytics-Datenbank …");
        try
        {
            // Because of the &&, the vault picker is asked only when no password was typed;
            // fromVault is true only if PrepareAsync returns true.
            bool fromVault = pw.Length == 0 && await _sqlPick.PrepareAsync();
            // Continues only with a typed password, a vault credential or the sqlTestMode flag in
            // Info; otherwise the pending status text is cleared.
            if (pw.Length == 0 && !fromVault && !J.B(Info, "sqlTestMode")) { _sqlState.Text = ""; ScanUi.ShowError(Err, Lang.T("Bitte Benutzername und Kennwort der Analytics-Datenbank angeben.")); return; }
            var p = new JsonObject { ["tenantId"] = tenant, ["sqlServer"] = _sqlServer.Text.Trim(), ["sqlDatabase"] = _sqlDb.Text.Trim(), ["sqlUser"] = _sqlUser.Text.Trim() };
            // A typed password goes into the request; otherwise no password is sent from here.
            if (pw.Length > 0) p["sqlPassword"] = pw;
            JsonNode? r;
            // The finally block removes the password from the request object even when the call
            // throws.
            try { r = await AppState.Engine.Call("printixSqlTest", p); }
            finally { p["sqlPassword"] = null; }
            // SqlSummary reports a tenant with no data separately from the connection counts.
            _sqlState.Text = SqlSummary(r);
            // Only a newly typed password is saved, and never in test mode; a password taken from
            // the vault is not written back.
            if (pw.Length > 0 && !TestMode)
                await VaultService.SaveAsync(this, new VaultEntry { Key = VaultService.PrintixSqlKey(tenant), Area = "Printix Analytics (SQL)", Target = tenant, User = _sqlUser.Text.Trim(), Password = pw }, _sqlPick.ReplaceKey);
            // Reached only after success; on an exception, the catch clears the status and the
            // typed password stays in the field.
            _sqlPw.Clear();
        }
        catch (Exception ex) { _sqlState.Text = ""; ScanUi.ShowError(Err, ScanUi.EngineError(ex)); }
    }
}
