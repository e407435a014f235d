using ValsaNex.Core.Search;
using Xunit;

namespace Program.Tests.Lists;

// The index's entries as the advanced search counts and builds them; the queries themselves
// (SearchMatcher.All) are in Search/SearchTests.
public class SearchIndexTests
{
    // Built as SearchIndexService.Convert builds a core row: fields in one U+001F-separated string.
    static SearchEntry E(string g, string title, string sub, string fields = "") =>
        new SearchEntry { Group = g, Title = title, Sub = sub, Nav = g + ":" + title, Fields = SearchEntry.ParseFields(fields) }.Prepare();

    static readonly List<SearchEntry> Index =
    [
        E("user", "Müller Hans", "hmueller"),
        E("user", "Müller Anna", "amueller"),
    ];

    [Fact]
    public void TotalCountsHitsBeyondTheLimit()
    {
        var hits = SearchMatcher.All(Index, "müller", 1, out int total);
        Assert.Equal(("Müller Anna", 2), (hits.Single().Title, total));
    }

    [Theory]
    [InlineData("os=Windows\u001Fip=10.1.0.10", "ip=10.1.0.10;os=Windows")]
    [InlineData("url=a=b", "url=a=b")]                         // split at the first '='
    [InlineData("=x\u001Fnoeq\u001F", "")]                     // no key or no '=': dropped
    [InlineData("Os=1\u001FOS=2", "Os=2")]                     // keys ignore case, last wins
    public void CoreFieldStringBecomesFields(string raw, string expect) =>
        Assert.Equal(expect, string.Join(";", SearchEntry.ParseFields(raw).OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value)));
}
