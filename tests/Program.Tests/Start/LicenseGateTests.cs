/*
 * Checks that activating a licence or starting a trial rejects a malformed key or e-mail address
 * before any network request is made, and that the licence stays restricted afterwards.
 */
using Program.Tests.Core;
using ValsaNex.Features.License;
using Xunit;

namespace Program.Tests.Start;

[Collection("core")]
public class LicenseGateTests
{
    // The gate's activate and trial buttons with a malformed entry: refused before the licence server is asked.
    [Theory]
    [InlineData("key", "ABCDE-12345", "Bitte den Lizenzschlüssel eingeben (5 Gruppen à 5 Zeichen).")]
    [InlineData("mail", "it@firma", "Bitte eine gültige E-Mail-Adresse angeben – die Testversion ist einmal je Gerät und je E-Mail-Adresse möglich.")]
    public async Task Gate_MalformedEntry_IsRefusedWithoutAskingTheServer(string field, string value, string error)
    {
        // The licence server address points at a loopback listener, so any request would show up
        // in Requests. The variable is cleared afterwards for the other core tests.
        using var server = new Loopback(200, "{}");
        Environment.SetEnvironmentVariable("VALSANEX_LICENSE_SERVER", server.Url);
        try
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                field == "key" ? LicenseCore.ActivateAsync(value, true) : LicenseCore.StartTrialAsync(value, true));
            Assert.Equal(error, ex.Message);
            Assert.Empty(server.Requests);
            Assert.True(LicenseCore.Restricted);
        }
        finally { Environment.SetEnvironmentVariable("VALSANEX_LICENSE_SERVER", null); }
    }
}
