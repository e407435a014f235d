/*
 * Checks the shell command strings that LinuxCommands builds to install or remove an SSH public
 * key in authorized_keys, either as the current account or through sudo for another account, plus
 * sudoers rules and deleting that account. The cases cover key-line options, rejected input,
 * appends that don't repeat, quoting, and refusal of bad account names. One test sets the global
 * Lang.Code, so the class shares the "core" collection and its tests don't run in parallel with
 * others in that collection.
 */
using ValsaNex.Core;
using ValsaNex.Features.Linux;
using Xunit;

namespace Program.Tests.Modules;

[Collection("core")] // switches Lang.Code like LangTests
public sealed class LinuxCommandsTests
{
    const string Pub = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOMqqnkVzrm0SdG6UOoqKLsabgH5C9okWi0dh2l9GKJl hc@test";
    /// <summary>
    /// B64 is the second field of Pub; the generated scripts find and filter a key by this part
    /// alone.
    /// </summary>
    const string B64 = "AAAAC3NzaC1lZDI1NTE5AAAAIOMqqnkVzrm0SdG6UOoqKLsabgH5C9okWi0dh2l9GKJl";

    /// <summary>
    /// The from list loses its spaces. An empty or blank from leaves out from=, and restrict adds
    /// the three no-* options after it, so " " with false yields the bare key.
    /// </summary>
    [Theory]
    [InlineData("10.1.2.3, 10.0.0.0/24", true, "from=\"10.1.2.3,10.0.0.0/24\",no-port-forwarding,no-agent-forwarding,no-X11-forwarding " + Pub)]
    [InlineData("", true, "no-port-forwarding,no-agent-forwarding,no-X11-forwarding " + Pub)]
    [InlineData("fd00::5", false, "from=\"fd00::5\" " + Pub)]
    [InlineData(" ", false, Pub)]
    public void KeyLineCarriesFromAndRestrictions(string from, bool restrict, string expected) =>
        Assert.Equal(expected, LinuxCommands.KeyLine(Pub, from, restrict));

    /// <summary>
    /// Shell text in the from list, a quote inside the key body and an ssh-dss key each make
    /// KeyLine throw FormatException.
    /// </summary>
    [Theory]
    [InlineData(Pub, "10.0.0.1; rm")]
    [InlineData("ssh-ed25519 AAAA'; rm -rf / #", "")]
    [InlineData("ssh-dss " + B64, "")]
    public void KeyLineRejectsForeignInput(string key, string from) =>
        Assert.Throws<FormatException>(() => LinuxCommands.KeyLine(key, from));

    [Fact]
    public void AsUserAppendsTheKeyOnlyOnce()
    {
        var c = LinuxCommands.AsUser(Pub, "10.20.30.5");
        Assert.StartsWith("umask 077; mkdir -p ~/.ssh", c);
        // grep -qF runs the printf append only when the base64 part is not already in the file, so
        // running the command again adds no duplicate.
        Assert.Contains("grep -qF '" + B64 + "' ~/.ssh/authorized_keys || printf '%s\\n' 'from=\"10.20.30.5\",no-port-forwarding", c);
        Assert.EndsWith("echo OK", c);
    }

    [Fact]
    public void ViaSudoPipesTheKeyLineAndQuotesTheScript()
    {
        var c = LinuxCommands.ViaSudo("healthcheck", Pub, "");
        // The key line goes to stdin before sudo; the script only greps its base64 part.
        Assert.StartsWith("printf '%s\\n' 'no-port-forwarding,no-agent-forwarding,no-X11-forwarding " + Pub + "' | sudo sh -c 'u=\"healthcheck\";", c);
        Assert.Contains("grep -qF \"" + B64 + "\"", c);
        Assert.Contains("chown \"$u\": ", c);
        // Q wraps text in single quotes and turns each inner quote into '\''.
        Assert.Equal("'it'\\''s'", LinuxCommands.Q("it's"));
        // The English script keeps the shell's single braces.
        Lang.Code = "en";
        // The finally block puts Lang.Code back to "de", so later tests in the collection still
        // see German.
        try { Assert.Contains("[ -n \"$h\" ] || { echo \"User $u not found\" >&2; exit 1; }; umask", LinuxCommands.ViaSudo("healthcheck", Pub, "")); }
        finally { Lang.Code = "de"; }
    }

    [Theory]
    [InlineData("")]
    [InlineData("root")]
    [InlineData("Root!")]
    public void CommandsForAnAccountRefuseBadNames(string user)
    {
        // For each of these names, UserError reports an error and every builder for an account
        // throws ArgumentException.
        Assert.NotNull(LinuxCommands.UserError(user));
        Assert.Throws<ArgumentException>(() => LinuxCommands.ViaSudo(user, Pub, ""));
        Assert.Throws<ArgumentException>(() => LinuxCommands.CreateUser(user));
        Assert.Throws<ArgumentException>(() => LinuxCommands.Sudoers(user));
        Assert.Throws<ArgumentException>(() => LinuxCommands.RemoveViaSudo(user, Pub));
        Assert.Throws<ArgumentException>(() => LinuxCommands.DeleteUser(user));
    }

    [Fact]
    public void SudoersListsEachReadCommandUnderFourPaths()
    {
        var l = LinuxCommands.SudoersLines("healthcheck");
        Assert.Equal(3, l.Length);
        // Splitting on ", /" counts the listed paths, so each SudoCommands entry must appear
        // exactly four times.
        Assert.Equal(LinuxCommands.SudoCommands.Length * 4, l[1].Split(", /").Length);
        Assert.Contains("/usr/sbin/sshd -T", l[1]);
        Assert.Equal("healthcheck ALL=(root) NOPASSWD: ALNOLIA_HEALTHCHECK_RO", l[2]);
        // SudoEsc escapes comma, colon, equals and backslash with a backslash.
        Assert.Equal("a\\,b\\:c\\=d\\\\e", LinuxCommands.SudoEsc("a,b:c=d\\e"));
        var s = LinuxCommands.Sudoers("healthcheck");
        // visudo checks the temporary file before install places it with mode 0440, and the
        // installed file is checked again at the end.
        Assert.Contains("sudo visudo -cf \"$t\" && sudo install -m 0440", s);
        Assert.EndsWith("sudo visudo -cf " + LinuxCommands.SudoersFile + " && echo OK", s);
    }

    [Fact]
    public void RemovalKeepsOtherKeysAndDropsTheSudoRule()
    {
        // Writing the filtered lines back with cat rewrites the original file in place, so its
        // owner and mode stay as they were.
        Assert.Contains("grep -vF '" + B64 + "' \"$f\" > \"$f.alvarel\"; cat \"$f.alvarel\" > \"$f\"", LinuxCommands.RemoveAsUser(Pub));
        var r = LinuxCommands.RemoveViaSudo("healthcheck", Pub);
        Assert.StartsWith("sudo sh -c '", r);
        Assert.Contains("rm -f " + LinuxCommands.SudoersFile, r);
        // The sudoers file is removed before userdel -r, and OK is echoed only if userdel
        // succeeds.
        Assert.Equal("sudo rm -f " + LinuxCommands.SudoersFile + "; sudo userdel -r healthcheck && echo OK", LinuxCommands.DeleteUser("healthcheck"));
    }
}
