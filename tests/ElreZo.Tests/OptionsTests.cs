using System;
using System.IO;
using ElreZo;
using Xunit;

// Mono runs these: the setup's install and uninstall paths call Lang, whose WPF-typed fields Mono cannot load.
public class OptionsTests
{
    [Fact]
    public void ParseSetsEveryKnownSwitch()
    {
        var o = Options.Parse(new[] { "/silent", "/uninstall", "/dir=/tmp/inst", "/data=\"/tmp/data\"", "/nodesktop", "/nostartmenu",
            "/shortcutdir=/tmp/lnk", "/noregistry", "/source=https://upd", "/migrate=/old", "/nolaunch", "/restartargs=--open x", "/purge", "/wait=7", "/powercli" }, out var unknown);
        Assert.Empty(unknown);
        Assert.True(o.Silent && o.Uninstall && o.InstallPowerCli);
        Assert.False(o.Update || o.Desktop || o.StartMenu || o.Registry || o.Launch || o.KeepData);
        Assert.Equal(("/tmp/inst", "/tmp/data", "/tmp/lnk", "https://upd", "/old", "--open x", 7),
            (o.Dir, o.DataDir, o.ShortcutDir, o.Source, o.MigrateFrom, o.RestartArgs, o.WaitSeconds));
    }

    [Fact]
    public void UpdateImpliesSilentAndUnknownSwitchesAreKept()
    {
        var o = Options.Parse(new[] { "/UPDATE", "/bogus", "=x", "/wait=soon" }, out var unknown);
        Assert.True(o.Update && o.Silent);
        Assert.Equal(new[] { "/bogus", "=x" }, unknown);
        Assert.Equal(0, o.WaitSeconds);
        Assert.Equal("", o.DataDir);
    }

    [Fact]
    public void DirIsMadeAbsoluteWithEnvironmentVariables()
    {
        Environment.SetEnvironmentVariable("ELREZO_T", "/tmp/env");
        Assert.Equal("/tmp/env/sub", Options.Parse(new[] { "/dir=%ELREZO_T%/sub" }, out _).Dir);
        Assert.Equal(Path.GetFullPath("rel"), Options.Parse(new[] { "/dir=rel" }, out _).Dir);
    }
}
