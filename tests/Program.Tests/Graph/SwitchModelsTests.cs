/*
 * Checks how SwitchModels turns a model, its module list and the port names a switch reports into
 * a port plan. Fixed switches get one unit with ports named in the switch's own style. Chassis get
 * slot rows with known, guessed, empty and management slots, and a fixed switch's module slot
 * takes the module's layout. ParseShowModules is checked for reading slot and chassis lines from
 * command output.
 */
using ValsaNex.Features.Graph;
using Xunit;

namespace Program.Tests.Graph;

/// <summary>Port-plan rules the switch panel draws from.</summary>
public class SwitchModelsTests
{
    /// <summary>
    /// Flattens all blocks of a unit into its port names in drawing order.
    /// </summary>
    static string[] Names(SwitchModels.PlanUnit u) => u.Blocks.SelectMany(b => b.Ports).Select(p => p.Name).ToArray();

    /// <summary>
    /// The reported names set only the naming style, so the expected port need not be among them.
    /// In the third row XGE1/0/25 is expected although the report lists XGE1/0/26.
    /// </summary>
    [Theory]
    [InlineData("JL256A", new[] { "1", "49" }, "49", "1")]                       // plain numbers
    [InlineData("JL675A", new[] { "1/1/1", "1/1/49" }, "1/1/1", "1/1/49")]       // CX member prefix
    [InlineData("JG932A", new[] { "GE1/0/1", "XGE1/0/26" }, "GE1/0/1", "XGE1/0/25")] // Comware names from media
    public void Build_FixedModel_NamesPortsLikeTheSwitch(string model, string[] reported, string first, string sfp)
    {
        var u = Assert.Single(SwitchModels.Build(model, null, reported)!.Units);
        Assert.False(u.Chassis);
        Assert.Equal("", u.Title);
        Assert.Equal(first, Names(u)[0]);
        Assert.Contains(sfp, Names(u));
        // The port count equals the sum of the fixed model's block counts, so renaming neither
        // adds nor drops a port.
        Assert.Equal(SwitchModels.FindFixed(model)!.Blocks.Sum(b => b.Count), Names(u).Length);
    }

    /// <summary>
    /// A chassis SKU whose reported ports carry no slot letter yields null instead of a chassis
    /// plan.
    /// </summary>
    [Fact]
    public void Build_ChassisSkuWithPlainPorts_FallsThroughToFixedLookup()
        => Assert.Null(SwitchModels.Build("J9850A", null, new[] { "1", "2" }));

    [Fact]
    public void FindChassis_SixCharacterCxSku()
        => Assert.Equal("Aruba CX 6405", SwitchModels.FindChassis("R0X26A")?.Name);

    [Fact]
    public void Build_Chassis_KnownModuleGuessedAndEmptySlots()
    {
        // Slot A has a full module text, MM1 and MM2 hold a module SKU, and B has no entry but
        // appears in the reported ports B1 and B3.
        var mods = new Dictionary<string, string> { ["A"] = "J9990A 20p 1G PoE+ / 4p SFP+ v3 zl2", ["MM1"] = "J9827A", ["MM2"] = "J9827A" };
        var u = Assert.Single(SwitchModels.Build("HP J9850A Switch 5406Rzl2", mods, new[] { "A1", "B3", "B1" })!.Units);
        Assert.True(u.Chassis);
        var slots = u.SlotRows!.SelectMany(r => r).ToDictionary(s => s.Slot);
        // Slot A's ports run from A1 in its first block to A24 at the end of its second, matching
        // the 20 plus 4 ports in its module text.
        Assert.Equal(new[] { "A1", "A24" }, new[] { slots["A"].Blocks[0].Ports[0].Name, slots["A"].Blocks[1].Ports[^1].Name });
        // B is known only from reported ports, so it is marked Guessed and lists just B1 and B3,
        // in sorted order although B3 was reported first.
        Assert.True(slots["B"].Guessed);
        Assert.Equal(new[] { "B1", "B3" }, slots["B"].Blocks[0].Ports.Select(p => p.Name));
        // C has neither a module nor reported ports, so it is Empty.
        Assert.True(slots["C"].Empty);
        Assert.True(slots["MM1"].Management);
    }

    [Fact]
    public void Build_ModuleSlotOfFixedSwitch_TakesModuleLayout()
    {
        // Module JL083A in slot A of a fixed switch becomes the Uplink, with four ports A1 to A4.
        var u = Assert.Single(SwitchModels.Build("JL319A", new Dictionary<string, string> { ["A"] = "JL083A" }, new[] { "1", "A1" })!.Units);
        Assert.Equal("JL083A", u.Uplink!.ModuleSku);
        Assert.Equal(new[] { "A1", "A2", "A3", "A4" }, u.Uplink.Blocks.SelectMany(b => b.Ports).Select(p => p.Name));
    }

    [Fact]
    public void ParseShowModules_SlotToModuleAndChassis()
    {
        // The chassis value keeps model and SKU but drops the serial. The slot A description loses
        // its first word and the serial but keeps its trailing Mod.
        var d = SwitchModels.ParseShowModules(
            " Chassis: 5406Rzl2 J9850A     Serial Number:   SG00000000\n  A     HP J9990A 20p PoE+ / 4p SFP+ v3 zl2 Mod  SG11111111\n", out var chassis);
        Assert.Equal("5406Rzl2 J9850A", chassis);
        Assert.Equal("J9990A 20p PoE+ / 4p SFP+ v3 zl2 Mod", d["A"]);
    }
}
