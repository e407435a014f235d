/*
 * Tests update handling: version comparison, maintenance coverage of an offer, and the path from a
 * signed version.json to a fetched setup. The signed test writes the manifest itself with a fresh
 * P-256 key and serves it from a folder and over loopback HTTP. It then expects a changed setup or
 * a foreign signature to be rejected.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ValsaNex.Core;
using ValsaNex.Features.Update;
using Xunit;

namespace Program.Tests.Start;

public class UpdateCoreTests
{
    /// <summary>
    /// Parts compare as numbers, so 1.10 beats 1.9.9. A leading v and a +build suffix are ignored,
    /// a trailing zero part adds nothing, and a pre-release of the same version is not newer.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9.9", true)]
    [InlineData("v2.0.0+abc", "1.9", true)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.2.0-beta", "1.2.0", false)]
    [InlineData("1.1.9", "1.2.0", false)]
    public void IsNewer_ComparesPartsNumerically(string offered, string current, bool newer) =>
        Assert.Equal(newer, UpdateCore.IsNewer(offered, current));

    /// <summary>
    /// An offer dated on the last maintenance day is covered and one a day later is not. A missing
    /// end date or an empty offer date counts as covered.
    /// </summary>
    [Theory]
    [InlineData("2026-03-01", "2026-03-01", true)]
    [InlineData("2026-03-02", "2026-03-01", false)]
    [InlineData("2026-03-02", null, true)]
    [InlineData("", "2026-03-01", true)]
    public void CoveredByMaintenance_OfferDateUpToMaintenanceEnd(string date, string? until, bool covered) =>
        Assert.Equal(covered, UpdateCore.CoveredByMaintenance(new UpdateOffer { Version = "9.0", Date = date },
            until == null ? null : DateTime.Parse(until)));

    [Fact]
    public async Task Update_OffersSignedVersion_FetchesSetupOnlyWithMatchingChecksum()
    {
        var dir = Directory.CreateTempSubdirectory("upd-test-").FullName;
        try
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var setup = Path.Combine(dir, "setup.exe");
            File.WriteAllText(setup, "Setup 9.0");
            // Writes version.json as base64 data plus an ECDSA SHA-256 signature over exactly
            // those bytes. The data carries the SHA-256 of the setup file as it is at call time.
            void Offer(ECDsa by, string name = "setup.exe")
            {
                var data = Encoding.UTF8.GetBytes(new JsonObject { ["channel"] = AppBrand.UpdateChannel, ["version"] = "9.0",
                    ["setup"] = name, ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setup))) }.ToJsonString());
                File.WriteAllText(Path.Combine(dir, "version.json"), new JsonObject { ["data"] = Convert.ToBase64String(data),
                    ["sig"] = Convert.ToBase64String(by.SignData(data, HashAlgorithmName.SHA256)) }.ToJsonString());
            }
            Offer(key);
            var offer = await UpdateCore.CheckAsync(dir, key.ExportSubjectPublicKeyInfoPem());
            Assert.Equal("9.0", offer!.Version);
            var fetched = await UpdateCore.FetchSetupAsync(offer, dir, _ => { });
            Assert.Equal("Setup 9.0", File.ReadAllText(fetched));
            Directory.Delete(Path.GetDirectoryName(fetched)!, true);

            // Over http: version.json from one address names the setup at another.
            using (var setupWeb = new Loopback(200, "Setup 9.0"))
            {
                Offer(key, setupWeb.Url + "setup.exe");
                using var web = new Loopback(200, File.ReadAllText(Path.Combine(dir, "version.json")));
                var webOffer = await UpdateCore.CheckAsync(web.Url, key.ExportSubjectPublicKeyInfoPem());
                fetched = await UpdateCore.FetchSetupAsync(webOffer!, web.Url, _ => { });
                Assert.Equal("Setup 9.0", File.ReadAllText(fetched));
                // Each listener got exactly one request: the manifest from the first, and the
                // setup from the address named inside it.
                Assert.Equal(("/version.json", "/setup.exe"), (web.Requests.Single().Path, setupWeb.Requests.Single().Path));
                Directory.Delete(Path.GetDirectoryName(fetched)!, true);
            }

            // Changing the setup after the offer was read makes its checksum differ from the
            // signed one, so the fetch fails.
            File.WriteAllText(setup, "Setup 9.0 geändert");
            await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateCore.FetchSetupAsync(offer, dir, _ => { }));

            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Signing with another key makes the check against the original public key fail.
            Offer(other);
            await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateCore.CheckAsync(dir, key.ExportSubjectPublicKeyInfoPem()));
        }
        finally { Directory.Delete(dir, true); }
    }
}
