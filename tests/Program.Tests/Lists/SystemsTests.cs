using ValsaNex.Features.Systems;
using Xunit;

namespace Program.Tests.Lists;

// The systems list grouped by kind sorts groups by this rank ("00 Domänencontroller" …); rows are WPF.
public class SystemsTests
{
    [Theory]
    [InlineData("Domänencontroller", 0)]
    [InlineData("Backup (Veeam)", 50)]   // not in the kind order: after every listed kind
    public void KindGroupsSortByTheScannerOrder(string label, int rank) =>
        Assert.Equal(rank, ServerRowVm.KindRank(label));
}
