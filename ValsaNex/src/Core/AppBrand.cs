/*
 * Compile-time branding, licensing, update and error-report settings for one product, gathered as
 * constants in a static class. Being const, every value is copied into calling assemblies when
 * they compile, so edits need those assemblies rebuilt.
 */
namespace ValsaNex.Core;

public static class AppBrand
{
    public const string Id = "alnolia";
    public const string Product = "Contoso System Health Checker";
    public const string Company = "Contoso Support";
    /// <summary>
    /// As a const bool, code branching on this flag can be compiled down to a single branch.
    /// </summary>
    public const bool LicenseRequired = true;
    public const string LicenseServer = "https://license.contoso.example";
    public const string LicenseProduct = "alnolia-shc";
    /// <summary>
    /// PEM text with escaped newlines; PEM parsers need the header, footer and line breaks kept
    /// exactly as written.
    /// </summary>
    public const string LicensePublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBy22MguCWp3cn8J0c2k/BO18GJ5w\nTy4K72TFG9XilYDpOSZfr+jS1oFv3XQFi+tLnkEJkQ2QtVvwf9ooq254QA==\n-----END PUBLIC KEY-----";
    public const string LicenseContact = "support@contoso.example · www.contoso.example";
    public const string TermsUrl = "https://www.contoso.example/agb.html";
    /// <summary>
    /// Each En constant matches the one above it apart from an added /en/ path segment.
    /// </summary>
    public const string TermsUrlEn = "https://www.contoso.example/en/agb.html";
    public const string BuyUrl = "https://www.contoso.example/kaufen.html?app=alnolia-shc";
    public const string BuyUrlEn = "https://www.contoso.example/en/kaufen.html?app=alnolia-shc";
    public const string MaintenanceUrl = "https://www.contoso.example/wartung.html";
    public const string MaintenanceUrlEn = "https://www.contoso.example/en/wartung.html";
    public const string UpdateSource = "https://updates.contoso.example/alnolia-shc";
    public const string UpdateChannel = "alnolia-shc";
    public const string ErrorReportUrl = "https://license.contoso.example/api/report.php";
    public const string ErrorReportApp = "alnolia-shc";
    /// <summary>
    /// A second PEM public key, separate from the licensing key above.
    /// </summary>
    public const string UpdatePublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/Xsk2Q8LUMAYDJpc3b3t7bgZMwj3\nL5JsOopWBe30OShS937HR1yhy+ZFxVc5Zyo5E6a3BeD9wX8sHCZF8YoUbA==\n-----END PUBLIC KEY-----";
}
