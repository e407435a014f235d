/*
 * Checks that scanning stays locked whenever no valid licence exists. The engine client refuses a
 * scan call, and activation and trial fail on a refusing, forged or faulty server. A saved licence
 * signed with a foreign key is ignored on load. The server address and data directory are
 * redirected through environment variables that the finally blocks clear again. The core
 * collection keeps these tests from running alongside the other tests in that collection.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.License;
using Xunit;

namespace Program.Tests.Core;

[Collection("core")]
public sealed class LicenseTests
{
    [Fact]
    public async Task ScanCommandIsRefusedWithoutLicence()
    {
        // No engine process is started; instead a sleep process is put into the private field by
        // reflection.
        var engine = new EngineClient();
        // A running process stands in for the engine, so Call gets past its "not running" check.
        using var p = Process.Start("sleep", "30");
        // This depends on the field name _p: if the field is renamed, GetField returns null and
        // SetValue throws a NullReferenceException.
        typeof(EngineClient).GetField("_p", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(engine, p);
        try
        {
            var ex = await Assert.ThrowsAsync<EngineException>(() => engine.Call("discoveryScan"));
            Assert.StartsWith("Scannen ist ohne gültige Lizenz gesperrt", ex.Message);
            Assert.True(LicenseCore.Restricted);
        }
        finally { p.Kill(); }
    }

    /// <summary>A refusal, a licence signed with another key and a server fault all leave scans locked.</summary>
    [Theory]
    [InlineData(403, "{\"error\":\"Schlüssel unbekannt\"}", "Schlüssel unbekannt")]
    [InlineData(200, "forged", "Lizenz ungültig: Signatur ungültig")]
    [InlineData(500, "", "Unerwartete Antwort des Lizenzservers (HTTP 500).")]
    public async Task RefusingServerLeavesScansLocked(int status, string body, string error)
    {
        // The forged body is built at run time because its signature depends on a freshly
        // generated key.
        if (body == "forged") body = Forged();
        using var server = new Loopback(status, body);
        Environment.SetEnvironmentVariable("VALSANEX_LICENSE_SERVER", server.Url);
        try
        {
            // The activation key is passed in lower case on purpose; see the check on the request
            // body below.
            var a = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseCore.ActivateAsync("abcde-12345-abcde-12345-abcde", true));
            var t = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseCore.StartTrialAsync("it@firma.example", true));
            Assert.Equal(error, a.Message);
            Assert.Equal(error, t.Message);
            // Both failures leave Restricted true, whatever the status code or body.
            Assert.True(LicenseCore.Restricted);
            // Exactly two requests are expected, activation first and then the trial, so neither
            // call sends a second request.
            Assert.Equal(["/api/activate.php", "/api/trial.php"], server.Requests.Select(r => r.Path));
            // The key was passed in lower case, so this shows it is upper-cased before it is sent.
            Assert.Contains("ABCDE-12345", server.Requests[0].Body);
        }
        finally { Environment.SetEnvironmentVariable("VALSANEX_LICENSE_SERVER", null); }
    }

    [Fact]
    public void SavedLicenceWithForeignSignatureIsIgnoredAtStart()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var saved = JsonNode.Parse(Forged())!;
        // A key field is added so that the foreign signature is what remains wrong with the saved
        // licence.
        saved["key"] = "ABCDE-12345-ABCDE-12345-ABCDE";
        // The licence is written as license.json under the directory that VALSANEX_DATADIR points
        // to.
        File.WriteAllText(Path.Combine(dir, "license.json"), saved.ToJsonString());
        Environment.SetEnvironmentVariable("VALSANEX_DATADIR", dir);
        try
        {
            LicenseCore.Load();
            Assert.True(LicenseCore.Restricted);
        }
        finally { Environment.SetEnvironmentVariable("VALSANEX_DATADIR", null); Directory.Delete(dir, true); }
    }

    // A well-formed licence for this product, signed with a key that is not the product's.
    static string Forged()
    {
        // A new P-256 key is made on every call, so the signature cannot come from the product's
        // key.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The payload names the product and the kind license, so only the signature check is left
        // to reject it.
        var data = Encoding.UTF8.GetBytes(new JsonObject { ["product"] = AppBrand.LicenseProduct, ["kind"] = "license", ["customer"] = "X" }.ToJsonString());
        // data holds the base64 of the exact JSON bytes that were signed, and sig holds the base64
        // ECDSA signature over their SHA-256 hash.
        return new JsonObject { ["data"] = Convert.ToBase64String(data), ["sig"] = Convert.ToBase64String(ec.SignData(data, HashAlgorithmName.SHA256)) }.ToJsonString();
    }
}
