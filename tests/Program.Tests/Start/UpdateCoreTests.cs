using Program.Tests.Core;
using ValsaNex.Features.Update;
using Xunit;

namespace Program.Tests.Start;

// The source setting lives in the data folder, which other tests of this collection move.
[Collection("core")]
public class UpdateCoreTests
{
    [Theory]
    [InlineData("1.2.1", "1.2.0", true)]
    [InlineData("1.10", "1.9.9", true)]
    [InlineData("v2.0.0+abc", "1.9", true)]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.2.0-beta", "1.2.0", false)]
    [InlineData("1.1.9", "1.2.0", false)]
    public void IsNewer_ComparesPartsNumerically(string offered, string current, bool newer) =>
        Assert.Equal(newer, UpdateCore.IsNewer(offered, current));

    [Theory]
    [InlineData("2026-03-01", "2026-03-01", true)]
    [InlineData("2026-03-02", "2026-03-01", false)]
    [InlineData("2026-03-02", null, true)]
    [InlineData("", "2026-03-01", true)]
    public void CoveredByMaintenance_OfferDateUpToMaintenanceEnd(string date, string? until, bool covered) =>
        Assert.Equal(covered, UpdateCore.CoveredByMaintenance(new UpdateOffer { Version = "9.0", Date = date },
            until == null ? null : DateTime.Parse(until)));

    [Theory]
    [InlineData("2.0.0", true)]
    [InlineData("1.5.0", false)]
    [InlineData("1.4.9", false)]
    public async Task Check_ReadsOfferFromSourceUrl_NewerOnlyWhenHigher(string served, bool offered)
    {
        using var server = new Loopback(200, $"{{\"version\":\"{served}\",\"date\":\"2026-01-15\",\"notes\":\"Neu\"}}");
        try
        {
            UpdateCore.SaveSource(server.Url + "upd");
            var offer = await UpdateCore.CheckAsync(UpdateCore.Source);
            Assert.Equal("/upd/version.json", Assert.Single(server.Requests).Path);
            Assert.Equal((served, "2026-01-15", "Neu"), (offer!.Version, offer.Date, offer.Notes));
            Assert.Equal(offered, UpdateCore.IsNewer(offer.Version, "1.5.0"));
        }
        finally { File.Delete(Path.Combine(UpdateCore.DataDir, "update.json")); }
    }
}
