/*
 * Checks how a storage login's vault key is built from a vendor and an address, and how a key is
 * mapped back to its vendor.
 */
using ValsaNex.Features.Storage;
using Xunit;

namespace Program.Tests.Modules;

public sealed class StorageVendorsTests
{
    // The vault key of a storage login: vendor plus address with scheme and port, lower case.
    [Theory]
    [InlineData("synology", "NAS01.firma.local", "synology:https://nas01.firma.local:5001")]
    [InlineData("synology", "http://192.0.2.20:5000/webapi/entry.cgi", "synology:http://192.0.2.20:5000")]
    [InlineData("other", "array01", "other:https://array01:443")]
    [InlineData("synology", "  ", "synology:")]
    public void KeyNormalisesTheAddress(string vendor, string url, string key) =>
        Assert.Equal(key, StorageVendors.Key(vendor, url));

    /// <summary>
    /// A key whose vendor part is empty maps to no vendor, so OfKey returns null and the
    /// null-conditional passes null on.
    /// </summary>
    [Theory]
    [InlineData("alletra:https://192.0.2.30:5392", "alletra")]
    [InlineData(":https://nas:5001", null)]
    public void OfKeyFindsTheVendor(string key, string? vendor) =>
        Assert.Equal(vendor, StorageVendors.OfKey(key)?.Key);
}
