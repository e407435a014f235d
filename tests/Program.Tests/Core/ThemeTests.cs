using ValsaNex.Core;
using Xunit;

namespace Program.Tests.Core;

public class ThemeTests
{
    // Severity order drives sorting of findings and palette hits; both languages and stray case/space count.
    [Theory]
    [InlineData("Kritisch", 0)]
    [InlineData(" HIGH ", 1)]
    [InlineData("Info", 4)]
    [InlineData(null, 5)]
    public void SevRankOrdersSeverities(string? sev, int rank) => Assert.Equal(rank, Theme.SevRank(sev));
}
