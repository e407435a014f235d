/*
 * Registers a read-only public-client application in the signed-in administrator's own tenant
 * through Microsoft Graph, grants it tenant-wide delegated consent, and can remove it again.
 * AdminSignInAsync gets a token with the two admin scopes. CreateAsync then reads the tenant and
 * maps each wanted read permission to its id on the Graph service principal, adding
 * Exchange.Manage if available. It reuses or creates the tagged application, sets its redirect
 * URIs, ensures a service principal and creates or updates the AllPrincipals grants. SaveArgs
 * turns the resulting AppInfo into JSON, and IsOwnAsync and DeleteAsync later match the app by tag
 * and ids before removing it. Apart from the sign-in, every request goes through Client and Send;
 * with VALSANEX_ENTRA_APP_TEST=1 the FakeGraph handler answers instead of the network, which
 * SelfTestAsync uses to run the whole chain.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValsaNex.Core;

namespace ValsaNex.Features.Entra;

/// <summary>Legt die App-Registrierung (nur Lesen) im eigenen Kundenmandanten an – einmalig mit Bestätigung,
/// gleiches Muster wie der Fernwartung-Abruf-Test.</summary>
internal static class EntraAppSetup
{
    /// <summary>
    /// appId of the Graph resource: it selects the service principal whose permission ids are read,
    /// and it is the resourceAppId of the first requiredResourceAccess entry.
    /// </summary>
    public const string GraphAppId = "00000003-0000-0000-c000-000000000000";
    /// <summary>
    /// resourceAppId written for the optional Exchange entry in requiredResourceAccess.
    /// </summary>
    public const string ExoAppId = "00000002-0000-0ff1-ce00-000000000000";
    /// <summary>
    /// Only this permission value is looked up on the Exchange service principal; it is also the
    /// exact scope string of the Exchange grant.
    /// </summary>
    public const string ExoScope = "Exchange.Manage";

    public const string AppDisplayName = "ALNOLIA System Health Checker (nur Lesen)";
    /// <summary>
    /// Marker stored in the application's tags; IsOwnAsync filters on it to recognise the tool's
    /// own registration.
    /// </summary>
    public const string AppTag = "SolriDex-ReadOnly";
    /// <summary>
    /// Used as the description of a new application and as the notes of a new service principal;
    /// the application's own notes repeat this text and add account and UTC time.
    /// </summary>
    public const string AppNote =
        "Vom ALNOLIA System Health Checker angelegt: nur delegierte Leserechte auf Microsoft Graph (dazu " +
        "Exchange.Manage, nur zum Lesen der Postfach-Rechte), öffentlicher Client ohne Geheimnis. Löschen über " +
        "das Tool (Entra-ID-Scan → App löschen) oder hier im Portal.";

    /// <summary>
    /// Read on every access and true only for the exact value "1", so changing the variable takes
    /// effect without a restart.
    /// </summary>
    private static bool TestMode => Environment.GetEnvironmentVariable("VALSANEX_ENTRA_APP_TEST") == "1";

    /// <summary>Anmeldung als Admin: Admin-Zustimmung (Anwendung anlegen + mandantenweite Zustimmung) und
    /// Statusmeldungen. Testmodus ohne Dialog.</summary>
    public static async Task<EntraAuth.Result> AdminSignInAsync(string tenant, Func<EntraAuth.DeviceCodeInfo, Task> showCode,
        Action<string> status, CancellationToken ct)
    {
        // Test mode skips the real sign-in completely and returns a fixed result that CreateAsync
        // accepts only because Client then routes requests to FakeGraph.
        if (TestMode)
        {
            // A null showCode callback yields a completed task, so the await never dereferences
            // null.
            await (showCode?.Invoke(new EntraAuth.DeviceCodeInfo
                { UserCode = "TEST-CODE", Url = "https://microsoft.com/devicelogin",
                  Message = Lang.T("Testmodus"), ExpiresOn = DateTimeOffset.Now.AddMinutes(15) }) ?? Task.CompletedTask);
            // Short delay so the code display is visible; it still honours cancellation.
            await Task.Delay(400, ct);
            // Token "TEST" is never checked by FakeGraph; ViaDeviceCode mirrors the forced
            // device-code path of the real branch.
            return new EntraAuth.Result { Token = "TEST", Account = "admin@tenant.example", TenantId = "11111111-1111-1111-1111-111111111111",
                ViaDeviceCode = true };
        }
        // Requests only AdminScopes (creating applications and granting consent), not the read
        // scopes; those are granted to the new app later by CreateAsync.
        return await EntraAuth.SignInAsync(IntPtr.Zero, tenant, "14d82eec-204b-4c2f-b7e8-296a70dab67e", AdminScopes,
            forceDeviceCode: true, showCode: showCode, status: status, ct: ct);
    }

    /// <summary>Token-Bereich für Exchange Online.</summary>
    public static readonly string[] ExoTokenScopes =
    [
        "https://outlook.office365.com/.default",
    ];

    /// <summary>Der/die Admin-Zustimmung reichende Bereich: dynamische Rechte anlegen SOWIE eine mandantenweite
    /// Zustimmung erteilen (genau diese beiden Rechte).</summary>
    public static readonly string[] AdminScopes =
    [
        "https://graph.microsoft.com/Application.ReadWrite.All",
        "https://graph.microsoft.com/DelegatedPermissionGrant.ReadWrite.All",
    ];

    /// <summary>Benötigte Leserechte (Microsoft Graph, delegiert). Sites.Read.All = SharePoint; die Teams-Rechte
    /// sind in der Festnetz-Erfassung (voip.Teams) eingeplant. DeviceLocalCredential/Channel/ChannelMember: Teams-Sicherheit → Microsoft LAPS aus der Entra-ID/Intune-Sicht.</summary>
    public static readonly string[] ReadScopes =
    [
        "User.Read", "User.Read.All", "Group.Read.All", "Directory.Read.All", "Device.Read.All", "AuditLog.Read.All",
        "Policy.Read.All", "Policy.Read.DeviceConfiguration", "RoleManagement.Read.Directory",
        "RoleManagementPolicy.Read.Directory", "RoleEligibilitySchedule.Read.Directory", "RoleAssignmentSchedule.Read.Directory",
        "Application.Read.All", "Organization.Read.All", "Domain.Read.All", "OnPremDirectorySynchronization.Read.All",
        "UserAuthenticationMethod.Read.All", "Reports.Read.All", "IdentityRiskEvent.Read.All", "IdentityRiskyUser.Read.All",
        "IdentityRiskyServicePrincipal.Read.All", "SecurityEvents.Read.All", "SecurityAlert.Read.All",
        "DeviceManagementConfiguration.Read.All", "DeviceManagementManagedDevices.Read.All", "DeviceManagementApps.Read.All",
        "DeviceManagementServiceConfig.Read.All", "DeviceManagementRBAC.Read.All", "DeviceLocalCredential.ReadBasic.All",
        "Sites.Read.All", "Channel.ReadBasic.All", "ChannelMember.Read.All",
    ];

    /// <summary>Ergebnis der Einrichtung (persistiert, kein Geheimnis). MissingScopes = Leserechte, die der
    /// Mandant nicht anbietet (z. B. PremiumP2-Listen ohne Lizenz); TenantName = erster verifizierter Domänenname.</summary>
    public sealed class AppInfo
    {
        /// <summary>
        /// Only TenantId through CreatedBy are strings; fields left unset stay null and SaveArgs
        /// writes them as JSON null.
        /// </summary>
        public string TenantId, TenantName, AppId, ObjectId, SpId,
            DisplayName, Created, CreatedBy;
        /// <summary>
        /// Defaults to empty arrays because SaveArgs calls Select on both without a null check.
        /// </summary>
        public string[] Scopes = Array.Empty<string>();
        public string[] MissingScopes = Array.Empty<string>();
        /// <summary>
        /// True when an application with the tag already existed and was patched instead of
        /// created.
        /// </summary>
        public bool Reused;
        /// <summary>
        /// True only when both the Exchange service principal id and the Exchange.Manage scope id
        /// were found.
        /// </summary>
        public bool Exchange;
    }

    /// <summary>Admin-API-Fehler mit HTTP-Statuscode (u. a. 404 während der Replikationsverzögerung direkt nach dem Anlegen).</summary>
    private sealed class GraphError(HttpStatusCode s, string m) : Exception(m)
    {
        /// <summary>
        /// Read by the exception filters in Retry and DeleteAsync to decide between retrying,
        /// ignoring and rethrowing.
        /// </summary>
        public HttpStatusCode Status = s;
    }

    /// <summary>
    /// Builds a new client per operation; the caller owns it and disposes it (finally in
    /// CreateAsync and DeleteAsync, using in IsOwnAsync).
    /// </summary>
    private static HttpClient Client(string token)
    {
        // In test mode the FakeGraph handler answers every request, so no network call leaves the
        // process.
        var c = TestMode ? new HttpClient(new FakeGraph()) : new HttpClient();
        // All paths passed to Send are relative (such as v1.0/organization) and resolve against
        // this base.
        c.BaseAddress = new Uri("https://graph.microsoft.com/");
        // Limit applies to each single request; a retried step in Retry gets a fresh 60 seconds
        // per attempt.
        c.Timeout = TimeSpan.FromSeconds(60);
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return c;
    }

    /// <summary>
    /// Central request helper: serialises an optional JSON body, returns the parsed response or
    /// null, and turns every non-success status into GraphError.
    /// </summary>
    private static async Task<JsonNode> Send(HttpClient c, HttpMethod m, string path, JsonNode body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(m, path);
        // GET and DELETE pass null and send no content at all.
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await c.SendAsync(req, ct);
        // The body is read before the status check so the error text can be included in the
        // exception.
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            string detail = text;
            // Prefers "code: message" from a Graph error object; if the body is not JSON, the
            // parse exception is swallowed and the raw text stays as detail.
            try { detail = JsonNode.Parse(text)?["error"] is { } e ? $"{e["code"]}: {e["message"]}" : text; } catch { }
            // Split('?')[0] drops the query, so filter expressions do not appear in the error
            // message.
            throw new GraphError(resp.StatusCode, $"{m} {path.Split('?')[0]} → {(int)resp.StatusCode}: {detail}");
        }
        // Empty bodies, such as 204 No Content from PATCH or DELETE, return null; callers passing
        // that to S get empty strings.
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    /// <summary>Wiederholt einen Schritt, solange Graph einen neu angelegten Verweis noch nicht kennt
    /// (404, verzögerte Replikation); bei Drosselung (429) wie im Exchange-Modul langsamer.</summary>
    private static async Task<JsonNode> Retry(Func<Task<JsonNode>> f, Action<string> status, string what, CancellationToken ct)
    {
        // At most 8 attempts: the filter needs i < 8, so the eighth failure propagates. With 4000
        // ms pauses that is 7 waits, about 28 seconds plus request time.
        for (int i = 1; ; i++)
        {
            // Only GraphError is caught; network errors, timeouts and cancellation end the loop at
            // once.
            try { return await f(); }
            catch (GraphError e) when (i < 8 && (e.Status == HttpStatusCode.NotFound || e.Status == HttpStatusCode.BadRequest
                || e.Status == HttpStatusCode.TooManyRequests || (int)e.Status >= 500))
            {
                // The same waiting message is shown for 400, 404, 429 and 5xx, with the attempt
                // number.
                status?.Invoke(Lang.F("{0}: warte auf Replikation ({1}) …", what, i));
                // Test mode waits only 50 ms; the delay is cancellable, so cancelling aborts the
                // retry loop with an exception.
                await Task.Delay(TestMode ? 50 : 4000, ct);
            }
        }
    }

    /// <summary>
    /// Null-tolerant property read: missing node or key gives "" instead of null, which is why
    /// later checks use Length or IsNullOrEmpty.
    /// </summary>
    private static string S(JsonNode n, string k) => n?[k]?.ToString() ?? "";

    public static async Task<AppInfo> CreateAsync(string token, string account, Action<string> status, CancellationToken ct)
    {
        var c = Client(token);
        try
        {
            // All status texts go through Lang.T, and status may be null, hence the ?.Invoke
            // everywhere.
            status?.Invoke(Lang.T("Lese Tenant …"));
            // Takes the first organization entry of the token's tenant; its id becomes
            // AppInfo.TenantId.
            var org = (await Send(c, HttpMethod.Get, "v1.0/organization?$select=id,displayName,verifiedDomains", null, ct))?["value"]?[0];
            string tenantId = S(org, "id");
            // Picks the verified domain flagged isDefault; if none is flagged, the tenant's
            // display name is used. With the test data this gives tenant.example.
            string tenantName = org?["verifiedDomains"]?.AsArray().FirstOrDefault(d => d?["isDefault"]?.GetValue<bool>() == true)?["name"]?.ToString()
                                ?? S(org, "displayName");

            status?.Invoke(Lang.T("Lese die Berechtigungen von Microsoft Graph …"));
            // Fetches the Graph service principal to translate permission names such as
            // User.Read.All into the ids that requiredResourceAccess and later checks need.
            var graphSp = await Send(c, HttpMethod.Get,
                $"v1.0/servicePrincipals(appId='{GraphAppId}')?$select=id,oauth2PermissionScopes", null, ct);
            string graphSpId = S(graphSp, "id");
            // Case-insensitive, so a ReadScopes entry matches a published value that differs only
            // in case; a duplicate value keeps the last id.
            var scopeIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in graphSp?["oauth2PermissionScopes"]?.AsArray() ?? new JsonArray())
                if (s != null) scopeIds[S(s, "value")] = S(s, "id");
            // Both lists keep the order of ReadScopes. In test mode FakeGraph leaves out
            // SecurityAlert.Read.All, so 31 of the 32 entries land in scopes and one in missing.
            var scopes = ReadScopes.Where(scopeIds.ContainsKey).ToArray();
            var missing = ReadScopes.Where(x => !scopeIds.ContainsKey(x)).ToArray();   // z. B. Mandant ohne Lizenz
            if (missing.Length > 0) Log.Write("Entra-App: in diesem Tenant nicht vorhandene Berechtigungen übersprungen: " + string.Join(", ", missing));
            // Without any matching permission there would be nothing to consent to, so creation
            // stops before any application is written.
            if (scopes.Length == 0)
                throw new InvalidOperationException(Lang.T("Microsoft Graph liefert keine passenden Berechtigungen – Anlage abgebrochen."));

            // type "Scope" marks delegated permissions, matching the read-only, signed-in-user
            // design.
            var graphAccess = new JsonArray();
            foreach (var s in scopes)
                graphAccess.Add(new JsonObject { ["id"] = scopeIds[s], ["type"] = "Scope" });
            var required = new JsonArray
            {
                new JsonObject { ["resourceAppId"] = GraphAppId, ["resourceAccess"] = graphAccess },
            };

            // Exchange Online: nur als Option, falls der Tenant diese Anwendung hat.
            status?.Invoke(Lang.T("Lese die Berechtigungen von Exchange Online …"));
            // Both ids start empty so a failed or incomplete Exchange lookup simply leaves
            // Exchange out.
            string exoSpId = "", exoScopeId = "";
            try
            {
                // Graph errors here, for example a tenant without Exchange, are only logged; other
                // exceptions still abort CreateAsync.
                var exoSp = await Send(c, HttpMethod.Get,
                    "v1.0/servicePrincipals(appId='00000002-0000-0ff1-ce00-000000000000')?$select=id,oauth2PermissionScopes", null, ct);
                exoSpId = S(exoSp, "id");
                // If Exchange.Manage is not published, FirstOrDefault yields null and S returns
                // "", so withExo becomes false.
                exoScopeId = S((exoSp?["oauth2PermissionScopes"]?.AsArray() ?? new JsonArray()).FirstOrDefault(s => S(s, "value") == ExoScope), "id");
            }
            catch (GraphError e)
            {
                Log.Write($"Entra-App: Exchange Online nicht verfügbar ({e.Message}) – ohne Postfach-Rechte.");
            }
            bool withExo = exoSpId.Length > 0 && exoScopeId.Length > 0;
            if (withExo)
                required.Add(new JsonObject
                {
                    ["resourceAppId"] = ExoAppId,
                    ["resourceAccess"] = new JsonArray { new JsonObject { ["id"] = exoScopeId, ["type"] = "Scope" } },
                });

            // Vorhandene App (per Stichwort-Tag) gefunden? Dann wird sie wiederverwendet und aktualisiert –
            // z. B. wenn die erste Anmeldung an der Bestätigung scheiterte und die App bereits in diesem Tenant ist.
            status?.Invoke(Lang.T("Prüfe, ob die App bereits existiert …"));
            // Stays null when the search fails, which leads to creating a new application.
            JsonArray existing = null;
            try
            {
                // Looks for earlier registrations by tag so that a second run after a failed
                // consent reuses the same app instead of creating a duplicate.
                var found = await Send(c, HttpMethod.Get,
                    "v1.0/applications?$filter=tags/any(t:t eq 'SolriDex-ReadOnly')&$select=id,appId,displayName,createdDateTime", null, ct);
                existing = found?["value"]?.AsArray();
            }
            catch (GraphError e)
            {
                Log.Write($"Entra-App: Suche nach vorhandener App nicht möglich ({e.Message}) – lege neu an.");
            }
            string objId, appId;
            string created;
            bool reused = false;
            // With several tagged applications only the first returned one is reused.
            if (existing != null && existing.Count > 0)
            {
                objId = S(existing[0], "id");
                appId = S(existing[0], "appId");
                created = S(existing[0], "createdDateTime");
                reused = true;
                status?.Invoke(Lang.T("Vorhandene App wird wiederverwendet und aktualisiert …"));
                // The PATCH sets only requiredResourceAccess and the public-client flag; name,
                // notes and tags of the existing app stay as they are. DeepClone attaches a copy,
                // so required itself stays free of a parent.
                await Send(c, HttpMethod.Patch, $"v1.0/applications/{objId}", new JsonObject
                {
                    ["requiredResourceAccess"] = required.DeepClone(),
                    ["isFallbackPublicClient"] = true,       // öffentlicher Client (Code-/Broker-Anmeldung)
                }, ct);
            }
            else
            {
                status?.Invoke(Lang.T("Lege App-Registrierung an (öffentlicher Client, ohne Geheimnis) …"));
                // New registration with tag, description and dated notes; the broker redirect URI
                // cannot be part of it because it needs the appId that only this response returns.
                var app = await Send(c, HttpMethod.Post, "v1.0/applications", new JsonObject
                {
                    ["displayName"] = AppDisplayName,
                    ["description"] = AppNote,
                    ["notes"] = $"Vom ALNOLIA System Health Checker angelegt: nur delegierte Leserechte auf Microsoft Graph " +
                                $"(dazu Exchange.Manage, nur zum Lesen der Postfach-Rechte), öffentlicher Client ohne Geheimnis. Löschen über das Tool " +
                                $"(Entra-ID-Scan → App löschen) oder hier im Portal. Angelegt von {account} am " +
                                $"{DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC.",
                    ["signInAudience"] = "AzureADMyOrg",
                    ["isFallbackPublicClient"] = true,       // öffentlicher Client (Code-/Broker-Anmeldung), ohne Geheimnis
                    ["tags"] = new JsonArray { AppTag },
                    ["publicClient"] = new JsonObject
                    {
                        ["redirectUris"] = new JsonArray(
                            "http://localhost",                                   // interaktive Anmeldung im Browser (Fallback)
                            "https://login.microsoftonline.com/common/oauth2/nativeclient"),
                    },
                    ["requiredResourceAccess"] = required.DeepClone(),
                }, ct);
                // id is the object id used in later application URLs; appId is the client id used
                // for the service principal and redirect URI.
                objId = S(app, "id");
                appId = S(app, "appId");
                created = S(app, "createdDateTime");
            }

            // Anmelde-Umleitungen SEPARAT setzen (nach dem Anlegen): in einem Schritt mit PATCH kam ein 404 zurück,
            // obwohl die Anwendung existiert. Der Windows-Broker braucht diese Umleitung (sonst AADSTS50011).
            status?.Invoke(Lang.T("Setze Anmelde-Umleitungen (Windows-Broker, Browser) …"));
            // Runs for both new and reused apps. redirectUris is replaced as a whole, so the two
            // earlier URIs must be listed again next to the appId-specific broker URI; Retry
            // covers the delay until a fresh object id is known.
            await Retry(() => Send(c, HttpMethod.Patch, $"v1.0/applications/{objId}", new JsonObject
            {
                ["publicClient"] = new JsonObject
                {
                    ["redirectUris"] = new JsonArray(
                        "http://localhost",
                        "https://login.microsoftonline.com/common/oauth2/nativeclient",
                        "ms-appx-web://microsoft.aad.brokerplugin/" + appId),
                },
            }, ct), status, "Umleitungen", ct);

            status?.Invoke(Lang.T("Lege Dienstprinzipal (Unternehmensanwendung) an …"));
            // A reused app may already have a service principal; a list query returns an empty
            // array rather than 404, so this GET needs no Retry.
            var sps = await Send(c, HttpMethod.Get, $"v1.0/servicePrincipals?$filter=appId eq '{appId}'&$select=id", null, ct);
            string spId;
            var have = sps?["value"]?.AsArray();
            if (have != null && have.Count > 0)
                spId = S(have[0], "id");   // vorhandener Dienstprinzipal wird wiederverwendet
            else
            {
                // Retried because creating the principal for a brand-new appId can fail with 404
                // or 400 until replication catches up.
                var sp = await Retry(() => Send(c, HttpMethod.Post, "v1.0/servicePrincipals",
                    new JsonObject { ["appId"] = appId, ["notes"] = AppNote }, ct), status, Lang.T("Dienstprinzipal"), ct);
                spId = S(sp, "id");
            }

            // Local function using the client, spId, status and token captured from CreateAsync;
            // it must run after spId is known.
            async Task Consent(string resourceId, string scopeText)
            {
                // Vorhandene Zustimmung (mandantenweit) aktualisieren/erweitern statt ein zweites Mal anzulegen.
                var grants = (await Send(c, HttpMethod.Get,
                    $"v1.0/oauth2PermissionGrants?$filter=clientId eq '{spId}' and resourceId eq '{resourceId}'", null, ct))?["value"]?.AsArray();
                // Only a tenant-wide (AllPrincipals) grant is reused; per-user grants for the same
                // pair are ignored and a new tenant-wide one is posted.
                var g = grants?.FirstOrDefault(x => S(x, "consentType") == "AllPrincipals");
                // The PATCH replaces the grant's scope string entirely, so permissions no longer
                // in scopeText are dropped on a rerun.
                if (g != null)
                    await Send(c, HttpMethod.Patch, "v1.0/oauth2PermissionGrants/" + S(g, "id"),
                        new JsonObject { ["scope"] = scopeText }, ct);
                else
                    await Retry(() => Send(c, HttpMethod.Post, "v1.0/oauth2PermissionGrants", new JsonObject
                    {
                        ["clientId"] = spId,
                        ["consentType"] = "AllPrincipals",           // mandantenweit (Admin-Zustimmung)
                        ["resourceId"] = resourceId,
                        ["scope"] = scopeText,                        // genau die nötigen Leserechte
                    }, ct), status, Lang.T("Zustimmung"), ct);
            }

            status?.Invoke(Lang.T("Erteile mandantenweite Zustimmung (nur Leserechte) …"));
            // Graph grant scopes are one space-separated string, for example "User.Read
            // User.Read.All …".
            await Consent(graphSpId, string.Join(" ", scopes));
            // The Exchange grant is made only when the Exchange entry was also added to
            // requiredResourceAccess.
            if (withExo)
            {
                status?.Invoke(Lang.T("Erteile Zustimmung für Exchange Online (Postfach-Rechte) …"));
                await Consent(exoSpId, ExoScope);
            }

            // Scopes and MissingScopes reflect this tenant's actual permission catalogue, not
            // ReadScopes as written.
            return new AppInfo
            {
                TenantId = tenantId, TenantName = tenantName, AppId = appId, ObjectId = objId, SpId = spId,
                DisplayName = AppDisplayName,
                Created = string.IsNullOrEmpty(created) ? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") : created,
                CreatedBy = account, Scopes = scopes, MissingScopes = missing, Reused = reused, Exchange = withExo,
            };
        }
        finally { c.Dispose(); }
    }

    /// <summary>Speichert die Einrichtung (ohne Geheimnis).</summary>
    public static JsonObject SaveArgs(AppInfo info) => new()
    {
        ["tenantId"] = info.TenantId,
        ["tenantName"] = info.TenantName,
        ["appId"] = info.AppId,
        ["objectId"] = info.ObjectId,
        ["spId"] = info.SpId,
        ["displayName"] = info.DisplayName,
        ["created"] = info.Created,
        ["createdBy"] = info.CreatedBy,
        ["scopes"] = new JsonArray(info.Scopes.Select(s => (JsonNode)s).ToArray()),
        ["missingScopes"] = new JsonArray(info.MissingScopes.Select(s => (JsonNode)s).ToArray()),
        ["exchange"] = info.Exchange,
    };

    /// <summary>Prüft die gesamte Kette ohne Microsoft-Anmeldung (VALSANEX_ENTRA_APP_TEST=1): Anlegen im Testmodus →
    /// Speichern über die Verdrahtung → Lesen → Löschen (Tag + geprüfte App-Id) → Neu-Lesen muss leer ergeben.
    /// Ergebnis im Protokoll.</summary>
    internal static async Task SelfTestAsync()
    {
        // Every failure, including one from the engine calls, is only written to the log; the
        // method never throws.
        try
        {
            // Token "TEST" gets realistic answers only when the variable routes Client to
            // FakeGraph; the status callback sends each step into the log.
            var info = await CreateAsync("TEST", "admin@tenant.example", s => Log.Write("Entra-App-Test Status: " + s), CancellationToken.None);
            Log.Write($"Entra-App-Test: angelegt AppId={info.AppId} Objekt={info.ObjectId} SP={info.SpId} Tenant={info.TenantName} Rechte={info.Scopes.Length} fehlend={string.Join(",", info.MissingScopes)} Exchange={info.Exchange}");
            // Stores the result through the engine's entraAppSave call with the same JSON that
            // SaveArgs produces for normal use.
            await AppState.Engine.Call("entraAppSave", SaveArgs(info));
            var got = await AppState.Engine.Call("entraAppGet", null);
            Log.Write("Entra-App-Test: gelesen " + got?.ToJsonString());
            // Deletes with the ids returned by the fake create, then forgets the stored record;
            // the final entraAppGet read is expected to come back empty.
            await DeleteAsync("TEST", info.AppId, info.ObjectId, info.SpId, s => Log.Write("Entra-App-Test Status: " + s), CancellationToken.None);
            await AppState.Engine.Call("entraAppForget", null);
            got = await AppState.Engine.Call("entraAppGet", null);
            Log.Write("Entra-App-Test: nach Löschen " + got?.ToJsonString());
        }
        catch (Exception e) { Log.Write("Entra-App-Test FEHLER: " + e); }
    }

    /// <summary>Trägt die App im Tenant das Stichwort-Tag des Tools und gehört sie zur gespeicherten AppId (und Objekt-Id)?</summary>
    public static async Task<bool> IsOwnAsync(string token, string appId, string objectId, CancellationToken ct)
    {
        // The filter uses AppTag, so only tagged applications are candidates at all.
        using var c = Client(token);
        var found = (await Send(c, HttpMethod.Get, $"v1.0/applications?$filter=tags/any(t:t eq '{AppTag}')&$select=id,appId", null, ct))?["value"]?.AsArray();
        // Ownership needs a matching appId, and the object id too when one is given; an empty
        // objectId checks appId alone. A missing result list gives false.
        return found?.Any(a => S(a, "appId") == appId && (string.IsNullOrEmpty(objectId) || S(a, "id") == objectId)) == true;
    }

    /// <summary>Löscht die App-Registrierung komplett (mit ihrem Dienstprinzipal) – Rücknahme des Abrufs. Der
    /// Aufrufer hat zuvor geprüft, dass die App IHR Stichwort-Tag trägt und die Objekt-Id der gespeicherten
    /// AppId gehört (sonst löscht das Tool nur die eigene Zeile).</summary>
    public static async Task DeleteAsync(string token, string appId, string objectId, string spId,
        Action<string> status, CancellationToken ct)
    {
        // The client is created outside the try, so a failure here has nothing to dispose.
        var c = Client(token);
        try
        {
            // Without a stored service principal id, it is looked up by appId; if none is found,
            // that step is skipped without error.
            if (string.IsNullOrEmpty(spId))
            {
                var f = (await Send(c, HttpMethod.Get, $"v1.0/servicePrincipals?$filter=appId eq '{appId}'&$select=id", null, ct))?["value"]?.AsArray();
                if (f != null && f.Count > 0) spId = S(f[0], "id");
            }
            if (!string.IsNullOrEmpty(spId))
            {
                status?.Invoke(Lang.T("Lösche Dienstprinzipal (inkl. Zustimmung) …"));
                // The service principal goes first; a 404 counts as already gone, so repeated
                // deletion succeeds.
                try { await Send(c, HttpMethod.Delete, "v1.0/servicePrincipals/" + spId, null, ct); }
                catch (GraphError e) when (e.Status == HttpStatusCode.NotFound) { }
            }
            // Same fallback for the object id: looked up by appId, skipped if not found.
            if (string.IsNullOrEmpty(objectId))
            {
                var f = (await Send(c, HttpMethod.Get, $"v1.0/applications?$filter=appId eq '{appId}'&$select=id", null, ct))?["value"]?.AsArray();
                if (f != null && f.Count > 0) objectId = S(f[0], "id");
            }
            if (!string.IsNullOrEmpty(objectId))
            {
                status?.Invoke(Lang.T("Lösche App-Registrierung …"));
                // The application itself is deleted last, again treating 404 as already deleted.
                try { await Send(c, HttpMethod.Delete, "v1.0/applications/" + objectId, null, ct); }
                catch (GraphError e) when (e.Status == HttpStatusCode.NotFound) { }
            }
        }
        finally { c.Dispose(); }
    }

    /// <summary>Testgegenstelle für Microsoft Graph: akzeptiert alles und liefert plausible Antworten
    /// (noch keine App unter dem Stichwort, Anlegen, Zustimmung).</summary>
    private sealed class FakeGraph : HttpMessageHandler
    {
        /// <summary>
        /// Answers by matching the request path and method in a fixed order, and logs every request
        /// with its body so the self-test can be followed in the log.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            string body = req.Content != null ? await req.Content.ReadAsStringAsync(ct) : "";
            string path = req.RequestUri.PathAndQuery;
            // The path is unescaped only for the log; matching below uses the raw PathAndQuery.
            Log.Write($"Entra-App-Test: {req.Method} {Uri.UnescapeDataString(path)} {(body.Length > 0 ? body : "")}");

            JsonNode json = null;
            var status = HttpStatusCode.OK;
            // Order matters: the Exchange service principal must be matched before the general
            // servicePrincipals(appId= case, or it would get the Graph permission list.
            if (path.Contains("/organization"))
                json = JsonNode.Parse("{\"value\":[{\"id\":\"11111111-1111-1111-1111-111111111111\",\"displayName\":\"Testfirma\",\"verifiedDomains\":[{\"name\":\"tenant.example\",\"isDefault\":true}]}]}");
            else if (path.Contains("servicePrincipals(appId='00000002-0000-0ff1-ce00-000000000000')"))
                json = JsonNode.Parse("{\"id\":\"66666666-6666-6666-6666-666666666666\",\"oauth2PermissionScopes\":[{\"value\":\"Exchange.Manage\",\"id\":\"77777777-7777-7777-7777-777777777777\"}]}");
            else if (path.Contains("servicePrincipals(appId="))
            {
                var scopesArr = new JsonArray();
                int n = 0;
                // Generated ids count up, so the first permission gets an id ending in
                // 000000000001; leaving one entry out exercises the MissingScopes path.
                foreach (var s in ReadScopes.Where(x => x != "SecurityAlert.Read.All"))   // ein Recht „fehlt" im Tenant
                    scopesArr.Add(new JsonObject { ["value"] = s, ["id"] = "00000000-0000-0000-0000-" + (++n).ToString("D12") });
                json = new JsonObject { ["id"] = "22222222-2222-2222-2222-222222222222", ["oauth2PermissionScopes"] = scopesArr };
            }
            else if (req.Method == HttpMethod.Get && path.Contains("/applications"))
                json = JsonNode.Parse("{\"value\":[]}");              // noch keine Vorgängeranlage
            else if (req.Method == HttpMethod.Post && path.EndsWith("/applications"))
            {
                json = JsonNode.Parse("{\"id\":\"33333333-3333-3333-3333-333333333333\",\"appId\":\"44444444-4444-4444-4444-444444444444\",\"createdDateTime\":\"2026-01-01T00:00:00Z\"}");
                status = HttpStatusCode.Created;
            }
            else if (req.Method == HttpMethod.Get && path.Contains("/servicePrincipals"))
                json = JsonNode.Parse("{\"value\":[]}");              // noch kein Dienstprinzipal
            else if (req.Method == HttpMethod.Post && path.EndsWith("/servicePrincipals"))
            {
                json = JsonNode.Parse("{\"id\":\"55555555-5555-5555-5555-555555555555\"}");
                status = HttpStatusCode.Created;
            }
            else if (req.Method == HttpMethod.Get && path.Contains("/oauth2PermissionGrants"))
                json = JsonNode.Parse("{\"value\":[]}");              // noch keine Zustimmung
            else if (req.Method == HttpMethod.Post && path.EndsWith("/oauth2PermissionGrants"))
            {
                json = JsonNode.Parse("{\"id\":\"grant-1\"}");
                status = HttpStatusCode.Created;
            }
            else
                status = HttpStatusCode.NoContent;                    // PATCH/DELETE o. ä.

            var resp = new HttpResponseMessage(status);
            if (json != null) resp.Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json");
            return resp;
        }
    }
}
