using System.Text.RegularExpressions;
using Microsoft.Identity.Client;
using ValsaNex.Core;

namespace ValsaNex.Features.Entra;

/// <summary>Anmeldung an Entra ID über MSAL (öffentlicher Client): erst still aus dieser Sitzung, sonst im Browser
/// bzw. per Device Code. Das Token bleibt nur im Arbeitsspeicher.</summary>
internal static class EntraAuth
{
    /// <summary>Microsoft-App „Microsoft Graph Command Line Tools“ (Grundumfang ohne eigene App).</summary>
    private const string GraphCliAppId = "14d82eec-204b-4c2f-b7e8-296a70dab67e";

    /// <summary>Alle Rechte, denen für die eigene App zugestimmt wurde.</summary>
    public static readonly string[] DefaultScope = ["https://graph.microsoft.com/.default"];

    /// <summary>Leserechte, die über den Grundumfang hinaus eine erneute Admin-Zustimmung brauchen
    /// (Intune-Konfiguration, Protokolle, Risiken, Warnungen).</summary>
    private static readonly string[] Extended =
    [
        "DeviceManagementConfiguration.Read.All", "AuditLog.Read.All", "IdentityRiskEvent.Read.All", "IdentityRiskyUser.Read.All",
        "IdentityRiskyServicePrincipal.Read.All", "SecurityEvents.Read.All", "SecurityAlert.Read.All",
    ];

    /// <summary>Die Leserechte als Graph-URIs für die Microsoft-App; ohne <paramref name="extended"/> nur der Grundumfang.</summary>
    public static string[] ScopeUris(bool extended) =>
        EntraAppSetup.ReadScopes.Where(s => extended || !Extended.Contains(s)).Select(s => "https://graph.microsoft.com/" + s).ToArray();

    public sealed class Result
    {
        public string Token, Account, TenantId;
        public bool ViaDeviceCode;
    }

    public sealed class DeviceCodeInfo
    {
        public string UserCode, Url, Message;
        public DateTimeOffset ExpiresOn;
    }

    // One client per app and tenant for the whole session, so its token cache allows the silent sign-in.
    private static readonly Dictionary<string, IPublicClientApplication> Apps = new();

    /// <summary>Meldet an: still mit dem Konto dieser Sitzung, sonst interaktiv im Browser (über dem Fenster
    /// <paramref name="owner"/>) oder per Device Code. Ohne <paramref name="clientId"/> über die Microsoft-App.</summary>
    public static async Task<Result> SignInAsync(IntPtr owner, string tenant, string clientId, string[] scopes, bool forceDeviceCode,
        Func<DeviceCodeInfo, Task> showCode, Action<string> status, CancellationToken ct)
    {
        bool own = !string.IsNullOrEmpty(clientId);
        clientId = own ? clientId : GraphCliAppId;
        string authority = "https://login.microsoftonline.com/" + (string.IsNullOrWhiteSpace(tenant) ? "organizations" : tenant.Trim());
        IPublicClientApplication app;
        lock (Apps)
            if (!Apps.TryGetValue(clientId + " " + authority, out app))
                Apps[clientId + " " + authority] = app = PublicClientApplicationBuilder.Create(clientId).WithAuthority(authority)
                    .WithRedirectUri("http://localhost").Build();
        try
        {
            if (!forceDeviceCode)
            {
                AuthenticationResult r = null;
                var account = (await app.GetAccountsAsync()).FirstOrDefault();
                if (account != null)
                    try { r = await app.AcquireTokenSilent(scopes, account).ExecuteAsync(ct); }
                    catch (MsalUiRequiredException) { }
                if (r == null)
                {
                    status?.Invoke(Lang.T("Windows-Anmeldung nicht verfügbar – Anmeldung im Browser …"));
                    r = await app.AcquireTokenInteractive(scopes).WithParentActivityOrWindow(owner).ExecuteAsync(ct);
                }
                return new Result { Token = r.AccessToken, Account = r.Account?.Username, TenantId = r.TenantId };
            }
            status?.Invoke(Lang.T("Anmeldung per Device Code …"));
            var dr = await app.AcquireTokenWithDeviceCode(scopes, dc => showCode?.Invoke(new DeviceCodeInfo
                { UserCode = dc.UserCode, Url = dc.VerificationUrl, Message = dc.Message, ExpiresOn = dc.ExpiresOn }) ?? Task.CompletedTask)
                .ExecuteAsync(ct);
            return new Result { Token = dr.AccessToken, Account = dr.Account?.Username, TenantId = dr.TenantId, ViaDeviceCode = true };
        }
        catch (MsalClientException e) when (e.ErrorCode == MsalError.AuthenticationCanceledError)
        {
            throw new OperationCanceledException(Lang.T("Die Anmeldung wurde abgebrochen."), e);
        }
        catch (MsalServiceException e)
        {
            Log.Write("Entra-Anmeldung: " + e.Message);
            throw new InvalidOperationException(Explain(e, own) ?? e.Message, e);
        }
    }

    /// <summary>Verständliche Meldung zu den häufigen AADSTS-Fehlern; null = Originalmeldung.</summary>
    private static string Explain(MsalServiceException e, bool own)
    {
        if (e.ErrorCode == MsalError.CodeExpired) return Lang.T("Der Code ist abgelaufen bzw. die Anmeldung zu lange offen – bitte erneut starten.");
        return Regex.Match(e.Message, @"AADSTS(\d+)").Groups[1].Value switch
        {
            "700016" when own => Lang.T("Die gespeicherte App-Registrierung existiert in diesem Tenant nicht mehr (gelöscht oder anderer Tenant).\n\nBitte mit „App einrichten …“ neu anlegen oder „App löschen …“ wählen, um die gespeicherten Angaben zu entfernen."),
            "65001" when own => Lang.T("Für die eigene App fehlt die Zustimmung zu den Leseberechtigungen (sie wurde vermutlich im Portal entzogen).\n\nMit „App einrichten …“ erneut einrichten – die vorhandene App wird wiederverwendet und die Zustimmung neu erteilt."),
            "65001" => Lang.T("Für die App „Microsoft Graph Command Line Tools“ fehlt die Zustimmung zu den Leseberechtigungen.\n\nEmpfohlen: „App einrichten …“ – ein Administrator legt einmalig eine eigene, nur lesende App für dieses Tool an. Alternativ meldet sich ein Globaler Administrator hier an und wählt „Im Namen Ihrer Organisation zustimmen“. Danach genügt für den Scan ein Konto mit der Rolle „Globaler Leser“."),
            "50020" or "50034" or "50105" => Lang.T("Das Konto ist in diesem Tenant nicht berechtigt bzw. nicht vorhanden. Bitte mit einem Konto des zu prüfenden Tenants anmelden (Tenant-Domäne im Feld angeben)."),
            "53000" or "53001" or "53003" => Lang.T("Bedingter Zugriff verhindert die Anmeldung (z. B. konformes Gerät, bestimmter Standort oder gesperrter Gerätecodefluss). Von einem zugelassenen Gerät anmelden bzw. die interaktive Anmeldung statt Device Code wählen."),
            "7000112" when !own => Lang.T("Die Erstanbieter-App „Microsoft Graph Command Line Tools“ ist in diesem Tenant deaktiviert oder gesperrt (Unternehmensanwendungen → Aktiviert für Anmeldung). Alternativ eine eigene App einrichten."),
            "90002" or "900023" => Lang.T("Der angegebene Tenant wurde nicht gefunden – Tenant-Domäne bzw. -ID prüfen oder das Feld leer lassen."),
            "70020" => Lang.T("Der Code ist abgelaufen bzw. die Anmeldung zu lange offen – bitte erneut starten."),
            _ => null,
        };
    }
}
