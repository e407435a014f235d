/*
 * Checks the Microsoft Graph scope URIs requested at sign-in. It also runs sign-in, app creation
 * and deletion end to end in the test mode switched on by VALSANEX_ENTRA_APP_TEST.
 */
using ValsaNex.Features.Entra;
using Xunit;

namespace Program.Tests.Entra;

/// <summary>The Graph scope URIs of the Microsoft app, and the app setup in its own test mode (FakeGraph).</summary>
public sealed class EntraTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ScopeUrisAreGraphUrisOfTheReadScopesWithExtendedOnlyOnRequest(bool extended)
    {
        var uris = EntraAuth.ScopeUris(extended);
        // Each URI with the Graph prefix stripped must be one of the read scopes, so nothing
        // outside that list is ever requested.
        Assert.All(uris, u => Assert.Contains(u["https://graph.microsoft.com/".Length..], EntraAppSetup.ReadScopes));
        Assert.Contains("https://graph.microsoft.com/User.Read.All", uris);
        // AuditLog.Read.All appears only when extended scopes are asked for.
        Assert.Equal(extended, uris.Contains("https://graph.microsoft.com/AuditLog.Read.All"));
        // Only the extended request covers every read scope; the plain request is shorter.
        Assert.Equal(extended, uris.Length == EntraAppSetup.ReadScopes.Length);
    }

    [Fact]
    public async Task TestModeSignsInWithoutMicrosoftCreatesTheAppWithTheOfferedScopesAndDeletesIt()
    {
        // The variable is cleared in finally so the test mode cannot reach later tests.
        Environment.SetEnvironmentVariable("VALSANEX_ENTRA_APP_TEST", "1");
        try
        {
            EntraAuth.DeviceCodeInfo? shown = null;
            // The device-code callback stores the code shown to the user, so the test can check
            // it.
            var r = await EntraAppSetup.AdminSignInAsync("", dc => { shown = dc; return Task.CompletedTask; }, _ => { }, CancellationToken.None);
            Assert.Equal(("TEST", "TEST-CODE", true), (r.Token, shown?.UserCode, r.ViaDeviceCode));

            var info = await EntraAppSetup.CreateAsync(r.Token, r.Account, _ => { }, CancellationToken.None);
            // The fake tenant lacks SecurityAlert.Read.All: it is skipped, everything else is consented.
            Assert.Equal(["SecurityAlert.Read.All"], info.MissingScopes);
            // Assert.Equal compares element by element, so Scopes must keep the order of
            // ReadScopes with only the missing scope removed.
            Assert.Equal(EntraAppSetup.ReadScopes.Except(info.MissingScopes), info.Scopes);
            Assert.Equal(("tenant.example", "44444444-4444-4444-4444-444444444444", "55555555-5555-5555-5555-555555555555", true, false),
                (info.TenantName, info.AppId, info.SpId, info.Exchange, info.Reused));
            // SaveArgs stores one entry per consented scope, not one per requested scope.
            Assert.Equal(info.Scopes.Length, EntraAppSetup.SaveArgs(info)["scopes"]!.AsArray().Count);

            // Deleting receives the ids of the app that CreateAsync made.
            await EntraAppSetup.DeleteAsync(r.Token, info.AppId, info.ObjectId, info.SpId, _ => { }, CancellationToken.None);
        }
        finally { Environment.SetEnvironmentVariable("VALSANEX_ENTRA_APP_TEST", null); }
    }
}
