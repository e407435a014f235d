/*
 * Checks that the detected language switches Lang.T and Lang.F between German and English. An
 * argument of /lang=fr also yields English.
 */
using ValsaNex.Core;
using Xunit;

namespace Program.Tests.Core;

[Collection("core")]
public sealed class LangTests
{
    [Theory]
    [InlineData("--lang=en", "No license activated.", "3 years")]
    [InlineData("--lang=de", "Keine Lizenz aktiviert.", "3 Jahre")]
    [InlineData("/lang=fr", "No license activated.", "3 years")]
    public void GermanTextFollowsTheLanguage(string arg, string t, string f)
    {
        // Lang.Code is shared static state, so the finally block puts it back to German for the
        // other tests in the core collection.
        Lang.Code = Lang.Detect([arg]);
        try
        {
            Assert.Equal(t, Lang.T("Keine Lizenz aktiviert."));
            // The German ending argument becomes the English plural s.
            Assert.Equal(f, Lang.F("{0} Jahr{1}", 3, "e"));
        }
        finally { Lang.Code = "de"; }
    }
}
