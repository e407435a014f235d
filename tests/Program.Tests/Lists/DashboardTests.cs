/*
 * Checks that BarItem reads the core's chart summary JSON. Bars keep every part and total their
 * values, columns become a single part with the rounded value as text, and a missing array yields
 * no items.
 */
using System.Text.Json.Nodes;
using ValsaNex.Features.Lists;
using Xunit;

namespace Program.Tests.Lists;

// The dashboard's and certificates' charts read the core's summary through BarItem; drawing is WPF.
public class DashboardTests
{
    [Fact]
    public void BarsKeepTheirPartsAndSumThem()
    {
        // The expected total of 7.0 comes from 5 + 2.5 + (-0.5), so a negative part is kept and
        // counted rather than dropped.
        var bars = BarItem.FromBars(JsonNode.Parse("""[{"label":"Sicherheit","text":"7","parts":[{"value":5,"color":"#f00","tip":"Hoch"},{"value":2.5},{"value":-0.5}]}]"""));
        var b = Assert.Single(bars);
        Assert.Equal(("Sicherheit", "7", 3, 7.0, "Hoch"), (b.Label, b.Text, b.Parts.Count, b.Total, b.Parts[0].Tip));
    }

    [Fact]
    public void ColumnsBecomeOnePartWithTheRoundedValueAsText()
    {
        var c = Assert.Single(BarItem.FromCols(JsonNode.Parse("""[{"label":"2027-01","value":12.6,"color":"#0a0"}]""")));
        // 12.6 becomes the text 13, while Total keeps the exact value.
        Assert.Equal(("13", 12.6, "#0a0"), (c.Text, c.Total, c.Parts.Single().Color));
    }

    [Fact]
    public void NoArrayGivesNoBars()
    {
        Assert.Empty(BarItem.FromBars(null));
        Assert.Empty(BarItem.FromCols(null));
    }
}
