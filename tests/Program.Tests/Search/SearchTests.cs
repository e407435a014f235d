/*
 * Checks SearchQuery parsing and SearchMatcher's All and Suggest against four fixed entries. It
 * covers term and phrase filters, umlaut and ß folding, field globs and comparisons, title
 * ranking, and the preference for recently chosen entries.
 */
using ValsaNex.Core.Search;
using Xunit;

namespace Program.Tests.Search;

public class SearchTests
{
    /// <summary>
    /// Fields are written with '|' and turned into the U+001F separator that ParseFields splits on.
    /// Nav is "nav:" plus the title, which the recent set later refers to.
    /// </summary>
    static SearchEntry E(string group, string title, string fields = "") =>
        new SearchEntry { Group = group, Title = title, Nav = "nav:" + title, Fields = SearchEntry.ParseFields(fields.Replace('|', '\u001F')) }.Prepare();

    /// <summary>
    /// Anna Weiss mentions SRV-DC01 only in a field, so "srv" queries reach her through the body.
    /// </summary>
    static readonly SearchEntry[] Entries =
    [
        E("sys", "SRV-DC01", "typ=Server|ip=10.1.0.5|vlan=120"),
        E("sys", "SRV-FILE", "typ=Server|ip=10.2.0.9|vlan=80"),
        E("user", "Max Müller", "typ=Benutzer"),
        E("user", "Anna Weiss", "typ=Benutzer|info=Backup SRV-DC01"),
    ];

    /// <summary>
    /// A limit of 10 exceeds the four entries, so no hit is cut off.
    /// </summary>
    static string[] Hits(string q) => SearchMatcher.All(Entries, q, 10, out _).Select(e => e.Title).ToArray();

    [Theory]
    [InlineData("srv file", new[] { "SRV-FILE" })]                   // plain terms: every word must occur
    [InlineData("\"max muller\"", new[] { "Max Müller" })]            // quoted phrase, umlauts folded
    [InlineData("mueller", new[] { "Max Müller" })]                    // ue folds to the umlaut
    [InlineData("weiß", new[] { "Anna Weiss" })]                       // ß folds to ss
    [InlineData("srv -file", new[] { "SRV-DC01", "Anna Weiss" })]     // negation makes a filter, terms then only rank
    [InlineData("ip:10.1.*", new[] { "SRV-DC01" })]                    // field glob
    [InlineData("vlan>=100", new[] { "SRV-DC01" })]                    // numeric field comparison
    [InlineData("typ:user", new[] { "Anna Weiss", "Max Müller" })]     // type filter by group alias
    [InlineData("ip:10.2.* OR weiss", new[] { "SRV-FILE", "Anna Weiss" })]
    public void QueriesFilterEntries(string query, string[] expected) =>
        Assert.Equal(expected.OrderBy(x => x), Hits(query).OrderBy(x => x));

    [Fact]
    public void ParseKeepsPhrasesAndDropsNegatedTermsFromHighlighting()
    {
        // The negated term and name:x leave only the phrase in Terms, yet HasFilter holds.
        var r = SearchQuery.Parse("\"srv dc\" -file name:x");
        Assert.Equal("", r.Error);
        Assert.Equal(["srv dc"], r.Terms);
        Assert.True(r.HasFilter);
    }

    [Fact]
    public void TitleHitsRankAboveBodyHitsAndOneLetterNeedsATitleStart()
    {
        // Exact title beats the entry that only mentions it in a field.
        Assert.Equal(["SRV-DC01", "Anna Weiss"], Hits("srv-dc01"));
        // Max Müller also contains an a, but inside a word, so only Anna Weiss is suggested.
        var one = SearchMatcher.Suggest(Entries, "a", null!, 5);
        Assert.Equal(["Anna Weiss"], one.SelectMany(g => g.Items).Select(i => i.E.Title));
    }

    [Fact]
    public void RecentlyChosenEntriesComeFirst()
    {
        // Anna Weiss matches "srv" only through a field, yet being recent puts her group and entry
        // first.
        var groups = SearchMatcher.Suggest(Entries, "srv", new HashSet<string> { "nav:Anna Weiss" }, 5);
        Assert.Equal("user", groups[0].Info.Key);
        Assert.Equal("Anna Weiss", groups[0].Items[0].E.Title);
    }
}
