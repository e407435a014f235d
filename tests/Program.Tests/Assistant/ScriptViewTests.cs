using ALNOLIA.HealthAgent;
using ValsaNex.Features.Assistant;
using Xunit;

namespace Program.Tests.Assistant;

public sealed class ScriptViewTests
{
    [Fact]
    public void Lines_are_classified_and_hidden_characters_and_credentials_flagged()
    {
        const string script = "# Dienst prüfen\n\nGet-Service Spooler\nSet-Service Spooler -StartupType Disabled\n$c = Get-Credential\nInvoke-Command -ComputerName DC01 { hostname }\nWrite-Output \"ok\u200B\u202E\"";
        var lines = ScriptView.Analyze(TextSafety.Reveal(script, out var hidden), "powershell", "PC1");

        Assert.Equal(2, hidden);
        Assert.Equal([ScriptLineKind.Comment, ScriptLineKind.Blank, ScriptLineKind.Read, ScriptLineKind.Change, ScriptLineKind.Read, ScriptLineKind.Remote, ScriptLineKind.Read],
            lines.Select(l => l.Kind));
        Assert.Equal([7], lines.Where(l => l.Hidden).Select(l => l.No));
        Assert.Equal([5], lines.Where(l => l.Credential).Select(l => l.No));
    }

    [Theory]
    [InlineData("cat /etc/os-release", ScriptLineKind.Read)]
    [InlineData("systemctl restart nginx", ScriptLineKind.Change)]
    [InlineData("echo x > /etc/motd", ScriptLineKind.Change)]
    [InlineData("ls 2>/dev/null", ScriptLineKind.Read)]
    public void Bash_lines(string line, ScriptLineKind kind) => Assert.Equal(kind, ScriptView.Analyze(line, "bash", "srv").Single().Kind);

    [Fact]
    public void Vetted_queries_change_nothing() =>
        Assert.All(AgentQueries.All, q => Assert.DoesNotContain(ScriptView.Analyze(q.Script, "powershell", "x"), l => l.Kind == ScriptLineKind.Change));
}
