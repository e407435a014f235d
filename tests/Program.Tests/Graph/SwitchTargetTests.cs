using ValsaNex.Features.Graph;
using Xunit;

namespace Program.Tests.Graph;

// The switches page gets a switch name, or from a port: target the switch with its port behind the first colon.
public class SwitchTargetTests
{
    [Theory]
    [InlineData("sw-core-01", "sw-core-01", null)]
    [InlineData("sw1:1/1/12", "sw1", "1/1/12")]
    public void SplitsSwitchAndPortAtTheFirstColon(string target, string name, string? port) =>
        Assert.Equal((name, port), SwitchTarget.Split(target));
}
