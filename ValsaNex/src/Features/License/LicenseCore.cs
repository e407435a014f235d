/*
 * Holds the program's licence state and changes it only through a server answer that passes
 * Confirm. ActivateAsync, StartTrialAsync, RefreshAsync and ReleaseAsync post to the licence
 * server through AskAsync, which adds product, device id and device name to each body. Confirm
 * checks the returned data against the ECDsa signature, product and device before it becomes
 * Current, and Save writes that answer with the key or e-mail. At start, Load runs the saved
 * answer through the same check. Callers use Restricted and ScanCommands to block scanning while
 * no valid state exists.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValsaNex.Core;

namespace ValsaNex.Features.License;

/// <summary>
/// Lizenzstand des Programms. Gültig wird er nur durch eine vom Lizenzserver signierte Antwort
/// (geprüft mit dem öffentlichen Schlüssel aus <see cref="AppBrand"/>); ohne sie bleiben Scans gesperrt.
/// Der Server steht in der Einstellung VALSANEX_LICENSE_SERVER (sonst <see cref="AppBrand.LicenseServer"/>).
/// </summary>
public static class LicenseCore
{
    /// <summary>
    /// None is the default; Confirm only ever produces Trial or License.
    /// </summary>
    public enum Kind { None, Trial, License }

    /// <summary>Ein Lizenzstand; Texte für Dialog, Hinweisleiste und Update-Fenster.</summary>
    public sealed class State
    {
        public Kind Kind { get; init; }
        public string Customer { get; init; } = "";
        public string Email { get; init; } = "";
        public string KeyHint { get; init; } = "";
        public int MaxDevices { get; init; }
        public DateTime? Expires { get; init; }
        public DateTime? UpdatesUntil { get; init; }

        /// <summary>
        /// A missing Expires means unlimited. The expiry day itself still counts: with Expires on
        /// the 10th and today the 10th, Valid is true and DaysLeft is 0.
        /// </summary>
        public bool Valid => Kind != Kind.None && (Expires is not DateTime e || e >= DateTime.Today);
        /// <summary>
        /// After expiry the difference is negative and is clamped to 0.
        /// </summary>
        public int DaysLeft => Expires is DateTime e ? Math.Max(0, (e - DateTime.Today).Days) : 0;

        /// <summary>
        /// The non-Valid Trial and License branches can use Expires! because a non-None kind is
        /// only invalid when Expires is set and already past.
        /// </summary>
        public string Text => Kind switch
        {
            Kind.Trial when Valid => Lang.F("Testversion – noch {0} Tag(e) (bis {1:dd.MM.yyyy}).", DaysLeft, Expires!),
            Kind.Trial => Lang.F("Testversion abgelaufen am {0:dd.MM.yyyy}.", Expires!),
            Kind.License when Valid => Lang.F("Lizenziert für {0}{1}.", Customer,
                Expires is DateTime e ? Lang.F(" – gültig bis {0:dd.MM.yyyy}", e) : Lang.T(" – unbefristet")),
            Kind.License => Lang.F("Lizenz für {0} abgelaufen am {1:dd.MM.yyyy}.", Customer, Expires!),
            _ => Lang.T("Keine Lizenz aktiviert."),
        };

        /// <summary>
        /// Strictly before today, so updates dated today are still covered.
        /// </summary>
        public bool MaintenanceExpired => UpdatesUntil is DateTime u && u < DateTime.Today;
        /// <summary>
        /// Window is today through today+30. With today the 1st, an UpdatesUntil of the 31st is
        /// expiring, and the 1st of the next month plus one day is not.
        /// </summary>
        public bool MaintenanceExpiring => UpdatesUntil is DateTime u && !MaintenanceExpired && u <= DateTime.Today.AddDays(30);

        /// <summary>
        /// Expired is tested before Expiring, and Expiring already excludes expired dates, so only
        /// one message applies.
        /// </summary>
        public string MaintenanceText =>
            MaintenanceExpired ? Lang.F("Wartung abgelaufen am {0:dd.MM.yyyy} – neue Versionen sind nicht mehr enthalten.", UpdatesUntil!)
            : MaintenanceExpiring ? Lang.F("Wartung läuft bald ab: Updates bis {0:dd.MM.yyyy} (noch {1} Tag(e)).", UpdatesUntil!, (UpdatesUntil!.Value - DateTime.Today).Days)
            : UpdatesUntil is DateTime u ? Lang.F("Updates bis {0:dd.MM.yyyy}", u) : "";
    }

    /// <summary>Nur eine bestätigte Serverantwort ändert ihn, neu vom Server oder beim Start aus <see cref="SavedFile"/> geladen.</summary>
    public static State Current { get; private set; } = new();

    /// <summary>
    /// True both without any licence and with an expired one.
    /// </summary>
    public static bool Restricted => !Current.Valid;

    /// <summary>Engine-Befehle, die ohne gültige Lizenz gesperrt sind (alles, was scannt).</summary>
    public static readonly HashSet<string> ScanCommands = new(StringComparer.Ordinal)
    {
        "scan", "loadAD", "netScan", "vmScan", "linuxScan", "proxmoxScan", "hypervScan", "unifiScan",
        "unifiCloudScan", "sccScan", "sophosScan", "pfsenseScan", "veeamRestScan", "bmcScan",
        "storageScan", "entraScan", "duoScan", "printixScan", "discoveryScan",
    };

    /// <summary>
    /// Sent with check and release requests; filled only after a confirmed activation or trial, or
    /// from the saved file.
    /// </summary>
    private static string _key = "", _mail = "";
    /// <summary>
    /// One shared client. A 20-second timeout surfaces as TaskCanceledException, which AskAsync
    /// turns into its "not reachable" message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Letzte bestätigte Serverantwort (data, sig) mit Schlüssel bzw. E-Mail-Adresse.</summary>
    private static string SavedFile => Path.Combine(Profiles.DataDir, "license.json");
    /// <summary>
    /// If this resolves to an empty string, AskAsync stops before building any request.
    /// </summary>
    private static string Server => Environment.GetEnvironmentVariable("VALSANEX_LICENSE_SERVER") ?? AppBrand.LicenseServer;
    public static string DeviceName => Environment.MachineName;
    // The id is a hash, but the machine name itself is sent too (deviceName), as the licence dialog says.
    private static string DeviceId => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppBrand.LicenseProduct + "/" + DeviceName)))[..32];

    /// <summary>
    /// Terms only have to be accepted when a terms URL is configured.
    /// </summary>
    public static bool TermsRequired => AppBrand.TermsUrl.Length > 0;
    public static bool TermsAccepted { get; private set; }
    public static void AcceptTerms(bool accepted) => TermsAccepted = accepted;
    public static string TermsUrl => Lang.IsEn ? AppBrand.TermsUrlEn : AppBrand.TermsUrl;

    /// <summary>Wartung verlängern, solange sie läuft; sonst neue Lizenz kaufen.</summary>
    private static bool Renew => Current.Kind == Kind.License && !Current.MaintenanceExpired;
    /// <summary>
    /// A licence whose maintenance has not lapsed points to renewal. Trials, no licence and lapsed
    /// maintenance point to buying.
    /// </summary>
    public static string ActionText => Renew ? Lang.T("Wartung verlängern …") : Lang.T("Neue Lizenz kaufen …");
    public static string ActionUrl => Renew ? (Lang.IsEn ? AppBrand.MaintenanceUrlEn : AppBrand.MaintenanceUrl)
                                            : (Lang.IsEn ? AppBrand.BuyUrlEn : AppBrand.BuyUrl);

    public static void OpenActionPage()
    {
        // UseShellExecute lets the URL open in the default browser; failures are only logged.
        try { Process.Start(new ProcessStartInfo(ActionUrl) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("Lizenz-Link öffnen: " + ex.Message); }
    }

    /// <summary>
    /// The Today fallback only feeds the date format when no updates date exists.
    /// </summary>
    public static string NotCoveredText(string version) => Current.MaintenanceExpired
        ? Lang.F("Neue Version {0} verfügbar – Ihre Wartung ist am {1:dd.MM.yyyy} abgelaufen. Die Wartung lässt sich nur vor Ablauf verlängern; für Updates bitte eine neue Lizenz kaufen.", version, Current.UpdatesUntil!)
        : Lang.F("Neue Version {0} verfügbar – sie ist nicht durch Ihre Wartung gedeckt (Updates bis {1:dd.MM.yyyy}). Wartung verlängern (20 % des Kaufpreises pro Jahr, nur vor Ablauf möglich) bzw. neue Lizenz kaufen.", version, Current.UpdatesUntil ?? DateTime.Today);

    public static async Task<State> ActivateAsync(string key, bool terms)
    {
        // Normalised before checking, so lower-case input passes. The pattern is five groups of
        // five letters or digits joined by hyphens, 29 characters in all.
        key = key.Trim().ToUpperInvariant();
        if (!Regex.IsMatch(key, @"^[A-Z0-9]{5}(-[A-Z0-9]{5}){4}$"))
            throw new InvalidOperationException(Lang.T("Bitte den Lizenzschlüssel eingeben (5 Gruppen à 5 Zeichen)."));
        // If the server refuses or Confirm throws, Current, the key and the saved file all stay as
        // they were.
        var j = await AskAsync("activate", new JsonObject { ["key"] = key, ["terms"] = terms });
        Current = Confirm(j);
        // The key is stored before Save so that the file carries it.
        _key = key;
        Save(j);
        return Current;
    }

    public static async Task<State> StartTrialAsync(string mail, bool terms)
    {
        mail = mail.Trim();
        // Accepts text with a single @, no whitespace and at least one dot after the @.
        if (!Regex.IsMatch(mail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            throw new InvalidOperationException(Lang.T("Bitte eine gültige E-Mail-Adresse angeben – die Testversion ist einmal je Gerät und je E-Mail-Adresse möglich."));
        var j = await AskAsync("trial", new JsonObject { ["email"] = mail, ["terms"] = terms });
        Current = Confirm(j);
        _mail = mail;
        Save(j);
        return Current;
    }

    /// <summary>Aktivierung neu vom Server holen (z. B. nach einer Verlängerung).</summary>
    public static async Task<State> RefreshAsync()
    {
        // Activation throws when no licence is active, so a refresh needs a prior activation or
        // trial.
        var j = await AskAsync("check", Activation());
        Current = Confirm(j);
        Save(j);
        return Current;
    }

    /// <summary>
    /// Beim Start, vor dem Lizenzdialog: die gespeicherte Antwort wie eine neue prüfen. Eine Datei,
    /// die nicht verifiziert, nicht zu Produkt/Gerät passt oder abgelaufen ist, bleibt unbeachtet.
    /// </summary>
    public static void Load()
    {
        try
        {
            // Without a file, Current keeps its default None state.
            if (!File.Exists(SavedFile)) return;
            var j = JsonNode.Parse(File.ReadAllText(SavedFile));
            // Throws on a bad signature, wrong product or wrong device; the catch below only logs
            // it.
            var s = Confirm(j);
            // An expired saved answer is ignored rather than installed.
            if (!s.Valid) return;
            Current = s;
            _key = J.S(j, "key");
            _mail = J.S(j, "email");
        }
        catch (Exception ex) { Log.Write("Lizenz: " + ex.Message); }
    }

    // Keeps data and sig exactly as received, so Load checks the same signed bytes.
    private static void Save(JsonNode? j)
    {
        try
        {
            Directory.CreateDirectory(Profiles.DataDir);
            // The base64 strings are stored unchanged, so the signature still matches on the next
            // Load.
            File.WriteAllText(SavedFile, new JsonObject
            {
                ["data"] = J.S(j, "data"), ["sig"] = J.S(j, "sig"), ["key"] = _key, ["email"] = _mail,
            }.ToJsonString());
        }
        catch (Exception ex) { Log.Write("Lizenz: " + ex.Message); }
    }

    /// <summary>Gerät freigeben; danach sind Scans bis zur erneuten Aktivierung gesperrt.</summary>
    public static async Task ReleaseAsync()
    {
        // The server is asked first. If it fails, the exception propagates and the local state and
        // file stay.
        await AskAsync("release", Activation());
        Current = new();
        _key = _mail = "";
        try { File.Delete(SavedFile); } catch (Exception ex) { Log.Write("Lizenz: " + ex.Message); }
    }

    /// <summary>
    /// Used by check and release; both need the key or e-mail from the last confirmed activation.
    /// </summary>
    private static JsonObject Activation() => Current.Kind == Kind.None
        ? throw new InvalidOperationException(Lang.T("Auf diesem Gerät ist keine Lizenz aktiviert."))
        : new JsonObject { ["key"] = _key, ["email"] = _mail };

    private static async Task<JsonNode?> AskAsync(string action, JsonObject body)
    {
        if (Server.Length == 0) throw new InvalidOperationException(Lang.T("Kein Lizenzserver konfiguriert."));
        // The action name becomes a path under the server base, e.g. "check" becomes
        // /api/check.php. A trailing slash on the base is trimmed first.
        var uri = new Uri(Server.TrimEnd('/') + "/api/" + action + ".php");
        // Plain HTTP only reaches a server on this machine.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new InvalidOperationException(Lang.T("Der Lizenzserver muss über HTTPS erreichbar sein."));
        // These fields overwrite any of the same name the caller put in the body.
        body["product"] = AppBrand.LicenseProduct;
        body["device"] = DeviceId;
        body["deviceName"] = DeviceName;
        HttpResponseMessage res;
        // Only network errors and timeouts are rewrapped; any other exception propagates as is.
        try { res = await Http.PostAsync(uri, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException(Lang.F("Der Lizenzserver ist nicht erreichbar ({0}). Internetverbindung bzw. Proxy prüfen.", ex.Message));
        }
        using (res)
        {
            int code = (int)res.StatusCode;
            JsonNode? j = null;
            // A body that is not JSON leaves j null instead of failing.
            try { j = JsonNode.Parse(await res.Content.ReadAsStringAsync()); } catch (System.Text.Json.JsonException) { }
            // Client errors show the server's own "error" text when it is non-empty, otherwise the
            // HTTP code.
            if (code is >= 400 and < 500)
                throw new InvalidOperationException(J.S(j, "error") is { Length: > 0 } e ? e : Lang.F("Abgelehnt (HTTP {0}).", code));
            // Any other non-success code gets a generic message.
            if (!res.IsSuccessStatusCode)
                throw new InvalidOperationException(Lang.F("Unerwartete Antwort des Lizenzservers (HTTP {0}).", code));
            // A success with an unparsable body returns null, and the caller's Confirm then
            // decides.
            return j;
        }
    }

    /// <summary>
    /// Prüft die Serverantwort {data, sig}: data (Base64-JSON) muss mit dem öffentlichen Schlüssel
    /// signiert sein und zu diesem Produkt und Gerät gehören.
    /// </summary>
    private static State Confirm(JsonNode? j)
    {
        byte[] data, sig;
        // A malformed base64 field in either data or sig ends up as a single "invalid answer"
        // message.
        try { data = Convert.FromBase64String(J.S(j, "data")); sig = Convert.FromBase64String(J.S(j, "sig")); }
        catch (FormatException ex) { throw new InvalidOperationException(Lang.F("Die Antwort des Lizenzservers ist ungültig: {0}", ex.Message)); }
        // The key is imported from the PEM on each call and disposed afterwards.
        using var ec = ECDsa.Create();
        ec.ImportFromPem(AppBrand.LicensePublicKeyPem);
        // The signature covers the raw decoded data bytes, hashed with SHA-256.
        string? why = !ec.VerifyData(data, sig, HashAlgorithmName.SHA256) ? "Signatur ungültig" : null;
        // The payload is parsed only once the signature holds.
        var l = why is null ? JsonNode.Parse(data) : null;
        // Product is checked before device, so the first mismatch found gives the reason.
        why ??= J.S(l, "product") != AppBrand.LicenseProduct ? "für ein anderes Produkt"
              : J.S(l, "device") != DeviceId ? "für ein anderes Gerät aktiviert" : null;
        if (why is not null) throw new InvalidOperationException(Lang.F("Lizenz ungültig: {0}", Lang.T(why)));
        // Only the two active kinds unlock; a refused, revoked or expired check carries another kind.
        var kind = J.S(l, "kind") switch
        {
            "trial" => Kind.Trial,
            "license" => Kind.License,
            var k => throw new InvalidOperationException(Lang.F("Lizenz ungültig: {0}", k)),
        };
        // Dates are cut to the day. A missing or unparsable value becomes null, which for Expires
        // means no expiry.
        return new State
        {
            Kind = kind,
            Customer = J.S(l, "customer"),
            Email = J.S(l, "email"),
            KeyHint = J.S(l, "keyHint"),
            MaxDevices = J.I(l, "maxDevices"),
            Expires = DateTime.TryParse(J.S(l, "expires"), out var exp) ? exp.Date : null,
            UpdatesUntil = DateTime.TryParse(J.S(l, "updatesUntil"), out var up) ? up.Date : null,
        };
    }
}
