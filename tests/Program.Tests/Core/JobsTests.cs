/*
 * Checks that OpenAsync runs the opener registered for a kind, and returns false without running
 * anything for a kind that has no opener.
 */
using ValsaNex.Core;
using Xunit;

namespace Program.Tests.Core;

[Collection("core")]
public sealed class JobsTests
{
    [Fact]
    public async Task OpenAsyncRunsTheRegisteredOpenerAndRefusesUnknownKinds()
    {
        int opened = 0;
        Jobs.RegisterOpener("test-kind", () => { opened++; return Task.CompletedTask; });
        Assert.True(Jobs.HasOpener("test-kind"));
        Assert.True(await Jobs.OpenAsync("test-kind"));
        Assert.False(await Jobs.OpenAsync("no-such-kind"));
        // The count is still 1 because the unknown kind called no opener.
        Assert.Equal(1, opened);
    }
}
