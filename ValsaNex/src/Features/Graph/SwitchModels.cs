/*
 * Holds a static catalogue of switch layouts (fixed switches, modular chassis and plug-in
 * modules), each described as blocks of numbered ports. It turns a device's model text, module
 * list and reported port names into a Plan of units, slots, blocks and ports ready for drawing.
 * Lookups first pull article numbers out of free text with SkuRx and look them up in dictionaries,
 * then fall back to regex patterns and, for fixed models, to name matches. Build either fills
 * every slot of a chassis through MakeSlot, or builds one unit per stack member from a fixed
 * model, with an optional module slot. ParseShowModules produces the slot-to-module-text
 * dictionary that Build and BuildChassis read.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace ValsaNex.Features.Graph;


/// <summary>
/// Static readonly fields initialise in textual order at type load, so the tables must stay above
/// the dictionaries and photo layouts built from them; moved below, they would still be null when
/// those initialisers run.
/// </summary>
public static class SwitchModels
{
    /// <summary>
    /// Ports First to First+Count-1, drawn in Rows rows; Media selects drawing and Comware name
    /// prefix.
    /// </summary>
    public sealed record Block(string Media, int First, int Count, int Rows = 2, bool Poe = false);

    /// <summary>
    /// ModuleSlot names the slot letter whose ports belong to a plug-in module; Build then adds an
    /// uplink slot for it. Pattern is a case-insensitive regex that FindFixed tries only when no
    /// SKU or derived key matched.
    /// </summary>
    public sealed record FixedModel(string Sku, string Name, Block[] Blocks, string? ModuleSlot = null, string? Pattern = null);
    /// <summary>
    /// Block numbering restarts at 1 for every module, because MakeSlot puts the slot prefix in
    /// front of each number.
    /// </summary>
    public sealed record ModuleModel(string Sku, string Name, Block[] Blocks);
    /// <summary>
    /// Each inner array is one drawn row of slot names; names starting with "MM" become port-less
    /// management slots in BuildChassis.
    /// </summary>
    public sealed record ChassisModel(string Sku, string Name, string[][] Rows, string? Pattern = null);

    /// <summary>
    /// Lets the catalogue write a block list inline as B(x, y) instead of an array expression.
    /// </summary>
    private static Block[] B(params Block[] b) => b;
    /// <summary>
    /// Copper shorthand: always two rows. The PoE flag exists only here, so PoE blocks of other
    /// media are written with new Block directly.
    /// </summary>
    private static Block R(int first, int n, bool poe = false) => new("rj45", first, n, 2, poe);
    /// <summary>
    /// Non-copper shorthand with PoE off; rows defaults to 2, and single-row uplinks pass 1.
    /// </summary>
    private static Block S(string media, int first, int n, int rows = 2) => new(media, first, n, rows);

    /// <summary>
    /// Yields every SKU-shaped token in order, lazily; null text yields nothing. IgnoreCase plus
    /// ToUpperInvariant turns a lower-case token into the upper-case form the dictionary keys use.
    /// </summary>
    public static IEnumerable<string> Skus(string? text)
        => SkuRx.Matches(text ?? "").Select(m => m.Value.ToUpperInvariant());
    /// <summary>
    /// Matches the SKU shapes used in the catalogue, e.g. "J9850A", "JL253A", "R0X26A"; results are
    /// upper-cased so dictionary lookups need no further normalising.
    /// </summary>
    private static readonly Regex SkuRx = new(@"\b(J[A-Z0-9]\d{3}[A-Z]|JL\d{3}[A-Z]|JH\d{3}[A-Z]|JG\d{3}[A-Z]|JQ\d{3}[A-Z]|R\d[A-Z0-9]\d{2}[A-Z])\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Slots maps slot names to x, y, width and height as fractions of the photo; the lookup
    /// ignores case because PhotoGrid builds it that way.
    /// </summary>
    public sealed record ChassisPhotoLayout(string ImageKey, IReadOnlyDictionary<string, (double x, double y, double w, double h)> Slots,
        double MmLabel);

    /// <summary>
    /// Builds photo slot rectangles as fractions of the image: two fixed columns, with each row's y
    /// and height given per row. A one-entry row uses only the left column.
    /// </summary>
    private static ChassisPhotoLayout PhotoGrid(string key, string[][] names, (double y, double h)[] rows)
    {
        // The left column spans 0.0567 to 0.524 and the right column 0.525 to 0.9923, so the two
        // columns almost touch.
        const double Left = 0.0567, Right = 0.525, Width = 0.4673, Head = 0.0183;
        // A row can hold at most two names, since column c indexes this two-entry array; a third
        // name would throw.
        var cols = new[] { (x: Left, w: Width), (x: Right, w: Width) };
        // A slot name that appears twice keeps the rectangle of its last position.
        var map = new Dictionary<string, (double, double, double, double)>(StringComparer.OrdinalIgnoreCase);
        // rows must have at least as many entries as names has rows, or the lookup of rows[r]
        // throws.
        for (int r = 0; r < names.Length; r++)
            for (int c = 0; c < names[r].Length; c++)
                map[names[r][c]] = (cols[c].x, rows[r].y, cols[c].w, rows[r].h);
        // Head is passed as MmLabel unchanged.
        return new(key, map, Head);
    }

    /// <summary>
    /// Two management slots on top, then lettered slots in pairs; the pairs match the two photo
    /// columns.
    /// </summary>
    private static readonly string[][] Rows5406R =
    [
        ["MM1", "MM2"], ["A", "B"], ["C", "D"], ["E", "F"]
    ];
    private static readonly string[][] Rows5412R =
    [
        ["MM1", "MM2"], ["A", "B"], ["C", "D"], ["E", "F"], ["G", "H"], ["I", "J"], ["K", "L"]
    ];
    /// <summary>
    /// Like the row set above but with a single management slot, so only the left column is used in
    /// that row.
    /// </summary>
    private static readonly string[][] Rows5406 =
    [
        ["MM1"], ["A", "B"], ["C", "D"], ["E", "F"]
    ];
    private static readonly string[][] Rows5412 =
    [
        ["MM1"], ["A", "B"], ["C", "D"], ["E", "F"], ["G", "H"], ["I", "J"], ["K", "L"]
    ];
    /// <summary>
    /// Slot names here are "member/slot" numbers; BuildChassis adds a trailing slash before
    /// matching port names against them.
    /// </summary>
    private static readonly string[][] Rows6405 =
    [
        ["1/1", "1/2"], ["1/3"], ["1/4"], ["1/5"], ["1/6"], ["1/7"]
    ];
    private static readonly string[][] Rows6410 =
    [
        ["1/1", "1/2"], ["1/3"], ["1/4"], ["1/5"], ["1/6"], ["1/7"], ["1/8"], ["1/9"], ["1/10"], ["1/11"], ["1/12"]
    ];

    /// <summary>
    /// Only the first entry of each family carries a Pattern, and FindChassis tests patterns in
    /// array order, so model text without a SKU resolves to that first entry.
    /// </summary>
    public static readonly ChassisModel[] Chassis =
    [
        // ArubaOS 5400R zl2
        new("J9850A", "5406R zl2", Rows5406R, "5406R"), new("J9821A", "5406R zl2", Rows5406R),
        new("JL001A", "5406R 8SFP+ v3 zl2", Rows5406R), new("JL002A", "5406R 8p 10GBASE-T v3 zl2", Rows5406R),
        new("JL003A", "5406R 44GT PoE+ 4SFP+ v3 zl2", Rows5406R), new("JL095A", "5406R 16SFP+ v3 zl2", Rows5406R),
        new("J9851A", "5412R zl2", Rows5412R, "5412R"), new("J9822A", "5412R zl2", Rows5412R),
        new("J9868A", "5412R 92GT PoE+ 4SFP+ v3 zl2", Rows5412R),
        // 5400zl
        new("J8697A", "5406zl", Rows5406, "5406zl"), new("J8699A", "5406zl", Rows5406),
        new("J9642A", "5406zl", Rows5406), new("J9447A", "5406zl", Rows5406), new("J9533A", "5406zl", Rows5406),
        new("J8698A", "5412zl", Rows5412, "5412zl"), new("J8700A", "5412zl", Rows5412),
        new("J9643A", "5412zl", Rows5412), new("J9448A", "5412zl", Rows5412), new("J9532A", "5412zl", Rows5412),
        // Aruba CX
        new("R0X26A", "Aruba CX 6405", Rows6405, @"\b6405\b"),
        new("R0X27A", "Aruba CX 6410", Rows6410, @"\b6410\b"),
    ];

    /// <summary>
    /// Each entry holds one block per port group; MakeSlot turns, for example, a block First 21
    /// Count 4 in slot "A" into ports "A21" to "A24".
    /// </summary>
    public static readonly ModuleModel[] Modules =
    [
        // zl2
        new("J9986A", "24p 1G PoE+ v3 zl2", B(R(1, 24, true))),
        new("J9987A", "24p 1G v3 zl2", B(R(1, 24))),
        new("J9988A", "24p 1G SFP v3 zl2", B(S("sfp", 1, 24))),
        new("J9989A", "12p 1G PoE+ / 12p SFP v3 zl2", B(R(1, 12, true), S("sfp", 13, 12))),
        new("J9990A", "20p 1G PoE+ / 4p SFP+ v3 zl2", B(R(1, 20, true), S("sfp+", 21, 4))),
        new("J9991A", "20p 1G PoE+ / 4p 10GBASE-T v3 zl2", B(R(1, 20, true), new Block("rj45-10g", 21, 4, 2, true))),
        new("J9992A", "20p 1G PoE+ / 1p 40G QSFP+ v3 zl2", B(R(1, 20, true), S("qsfp+", 21, 1, 1))),
        new("J9993A", "8p 1G/10G SFP+ v3 zl2", B(S("sfp+", 1, 8))),
        new("J9995A", "8p Smart Rate PoE+ v3 zl2", B(new Block("rj45-10g", 1, 8, 2, true))),
        new("J9996A", "2p 40G QSFP+ v3 zl2", B(S("qsfp+", 1, 2, 1))),
        // zl (v2)
        new("J9534A", "24p 1G PoE+ v2 zl", B(R(1, 24, true))),
        new("J9535A", "20p PoE+ / 4p SFP v2 zl", B(R(1, 20, true), S("sfp", 21, 4))),
        new("J9536A", "20p PoE+ / 2p SFP+ v2 zl", B(R(1, 20, true), S("sfp+", 21, 2))),
        new("J9537A", "24p SFP v2 zl", B(S("sfp", 1, 24))),
        new("J9538A", "8p 10G SFP+ v2 zl", B(S("sfp+", 1, 8))),
        new("J9546A", "8p 10GBASE-T v2 zl", B(new Block("rj45-10g", 1, 8))),
        new("J9547A", "24p 10/100 PoE+ v2 zl", B(R(1, 24, true))),
        new("J9548A", "20p 1G / 2p SFP+ v2 zl", B(R(1, 20), S("sfp+", 21, 2))),
        new("J9549A", "20p 1G / 4p SFP v2 zl", B(R(1, 20), S("sfp", 21, 4))),
        new("J9550A", "24p 1G v2 zl", B(R(1, 24))),
        // zl klassisch
        new("J8702A", "24p 1G zl", B(R(1, 24))),
        new("J8705A", "20p 1G / 4p SFP zl", B(R(1, 20), S("sfp", 21, 4))),
        new("J8706A", "24p SFP zl", B(S("sfp", 1, 24))),
        new("J8707A", "4p 10G X2 zl", B(S("qsfp+", 1, 4, 1))),
        new("J8708A", "4p 10G CX4 zl", B(S("qsfp+", 1, 4, 1))),
        new("J9309A", "4p 10G SFP+ zl", B(S("sfp+", 1, 4, 1))),
        new("J9307A", "24p 1G PoE+ zl", B(R(1, 24, true))),
        new("J9308A", "20p PoE+ / 4p SFP zl", B(R(1, 20, true), S("sfp", 21, 4))),
        // 3810M-Module
        new("JL078A", "1p 40G QSFP+ Modul", B(S("qsfp+", 1, 1, 1))),
        new("JL079A", "2p 40G QSFP+ Modul", B(S("qsfp+", 1, 2, 1))),
        new("JL081A", "4p SFP+ Modul", B(S("sfp+", 1, 4, 1))),
        new("JL083A", "4p Smart Rate Modul", B(new Block("rj45-10g", 1, 4, 1))),
    ];

    // ---------- KATALOG: Fixgehäuse ----------
    public static readonly FixedModel[] Fixed =
    [
        // Campus L3 2930F
        new("JL253A", "2930F-24G-4SFP+", B(S("sfp+", 25, 4), R(1, 24))),
        new("JL254A", "2930F-48G-4SFP+", B(S("sfp+", 49, 4), R(1, 48))),
        new("JL255A", "2930F-24G-PoE+-4SFP+", B(S("sfp+", 25, 4), R(1, 24, true))),
        new("JL256A", "2930F-48G-PoE+-4SFP+", B(S("sfp+", 49, 4), R(1, 48, true))),
        new("JL258A", "2930F-8G-PoE+-2SFP+", B(R(1, 8, true), S("sfp+", 9, 2, 1))),
        new("JL259A", "2930F-24G-4SFP", B(S("sfp", 25, 4), R(1, 24))),
        new("JL260A", "2930F-48G-4SFP", B(S("sfp", 49, 4), R(1, 48))),
        new("JL261A", "2930F-24G-PoE+-4SFP", B(S("sfp", 25, 4), R(1, 24, true))),
        new("JL262A", "2930F-48G-PoE+-4SFP", B(S("sfp", 49, 4), R(1, 48, true))),
        new("JL263A", "2930F-24G-PoE+-4SFP+ TAA", B(S("sfp+", 25, 4), R(1, 24, true))),
        new("JL264A", "2930F-48G-PoE+-4SFP+ TAA", B(S("sfp+", 49, 4), R(1, 48, true))),
        new("JL557A", "2930F-48G-PoE+-4SFP 740W", B(S("sfp", 49, 4), R(1, 48, true))),
        new("JL558A", "2930F-48G-PoE+-4SFP+ 740W", B(S("sfp+", 49, 4), R(1, 48, true))),
        new("JL559A", "2930F-48G-PoE+-4SFP+ 740W TAA", B(S("sfp+", 49, 4), R(1, 48, true))),
        // Campus 2930M (1-slot)
        new("JL319A", "2930M-24G-1-slot", B(R(1, 20), S("sfp", 21, 4, 1)), ModuleSlot: "A"),
        new("JL320A", "2930M-24G-PoE+-1-slot", B(R(1, 20, true), S("sfp", 21, 4, 1)), ModuleSlot: "A"),
        new("JL321A", "2930M-48G-1-slot", B(R(1, 44), S("sfp", 45, 4, 1)), ModuleSlot: "A"),
        new("JL322A", "2930M-48G-PoE+-1-slot", B(R(1, 44, true), S("sfp", 45, 4, 1)), ModuleSlot: "A"),
        new("JL323A", "2930M-40G-8SR-PoE+-1-slot", B(R(1, 40, true), new Block("rj45-10g", 41, 8, 2, true)), ModuleSlot: "A"),
        new("JL324A", "2930M-24-SR-PoE+-1-slot", B(new Block("rj45-10g", 1, 24, 2, true)), ModuleSlot: "A"),
        // 3810M (1-slot)
        new("JL071A", "3810M-24G-1-slot", B(R(1, 24)), ModuleSlot: "A"),
        new("JL072A", "3810M-48G-1-slot", B(R(1, 48)), ModuleSlot: "A"),
        new("JL073A", "3810M-24G-PoE+-1-slot", B(R(1, 24, true)), ModuleSlot: "A"),
        new("JL074A", "3810M-48G-PoE+-1-slot", B(R(1, 48, true)), ModuleSlot: "A"),
        new("JL075A", "3810M-16SFP+-2-slot", B(S("sfp+", 1, 16)), ModuleSlot: "A"),
        new("JL076A", "3810M-40G-8SR-PoE+-1-slot", B(R(1, 40, true), new Block("rj45-10g", 41, 8, 2, true)), ModuleSlot: "A"),
        // Campus 2540
        new("JL354A", "2540-24G-4SFP+", B(R(1, 24), S("sfp+", 25, 4, 1))),
        new("JL355A", "2540-48G-4SFP+", B(R(1, 48), S("sfp+", 49, 4, 1))),
        new("JL356A", "2540-24G-PoE+-4SFP+", B(R(1, 24, true), S("sfp+", 25, 4, 1))),
        new("JL357A", "2540-48G-PoE+-4SFP+", B(R(1, 48, true), S("sfp+", 49, 4, 1))),
        // 2530
        new("J9772A", "2530-48G-PoE+", B(R(1, 48, true), S("sfp", 49, 4, 1))),
        new("J9773A", "2530-24G-PoE+", B(R(1, 24, true), S("sfp", 25, 4, 1))),
        new("J9774A", "2530-8G-PoE+", B(R(1, 8, true), R(9, 2))),
        new("J9775A", "2530-48G", B(R(1, 48), S("sfp", 49, 4, 1))),
        new("J9776A", "2530-24G", B(R(1, 24), S("sfp", 25, 4, 1))),
        new("J9777A", "2530-8G", B(R(1, 8), R(9, 2))),
        new("J9778A", "2530-48-PoE+", B(R(1, 48, true), R(49, 2), S("sfp", 51, 2, 1))),
        new("J9779A", "2530-24-PoE+", B(R(1, 24, true), R(25, 2), S("sfp", 27, 2, 1))),
        new("J9780A", "2530-8-PoE+", B(R(1, 8, true), R(9, 2))),
        new("J9781A", "2530-48", B(R(1, 48), R(49, 2), S("sfp", 51, 2, 1))),
        new("J9782A", "2530-24", B(R(1, 24), R(25, 2), S("sfp", 27, 2, 1))),
        new("J9783A", "2530-8", B(R(1, 8), R(9, 2))),
        new("J9853A", "2530-48G-PoE+-2SFP+", B(R(1, 48, true), S("sfp+", 49, 2, 1))),
        new("J9854A", "2530-24G-PoE+-2SFP+", B(R(1, 24, true), S("sfp+", 25, 2, 1))),
        new("J9855A", "2530-48G-2SFP+", B(R(1, 48), S("sfp+", 49, 2, 1))),
        new("J9856A", "2530-24G-2SFP+", B(R(1, 24), S("sfp+", 25, 2, 1))),
        // Edge 2920
        new("J9726A", "2920-24G", B(R(1, 20), S("sfp", 21, 4, 1))),
        new("J9727A", "2920-24G-PoE+", B(R(1, 20, true), S("sfp", 21, 4, 1))),
        new("J9728A", "2920-48G", B(R(1, 44), S("sfp", 45, 4, 1))),
        new("J9729A", "2920-48G-PoE+", B(R(1, 44, true), S("sfp", 45, 4, 1))),
        new("J9836A", "2920-48G-PoE+ 740W", B(R(1, 44, true), S("sfp", 45, 4, 1))),
        // J-Serie
        new("J9085A", "2610-24", B(R(1, 24), R(25, 2), S("sfp", 27, 2, 1))),
        new("J9088A", "2610-48", B(R(1, 48), R(49, 2), S("sfp", 51, 2, 1))),
        new("J9087A", "2610-24-PWR", B(R(1, 24, true), R(25, 2), S("sfp", 27, 2, 1))),
        new("J9089A", "2610-48-PWR", B(R(1, 48, true), R(49, 2), S("sfp", 51, 2, 1))),
        new("J9623A", "2620-24", B(R(1, 24), R(25, 2), S("sfp", 27, 2, 1))),
        new("J9626A", "2620-48", B(R(1, 48), R(49, 2), S("sfp", 51, 2, 1))),
        new("J9624A", "2620-24-PoE+", B(R(1, 24, true), R(25, 2), S("sfp", 27, 2, 1))),
        new("J9627A", "2620-48-PoE+", B(R(1, 48, true), R(49, 2), S("sfp", 51, 2, 1))),
        new("J9021A", "2810-24G", B(R(1, 20), S("sfp", 21, 4, 1))),
        new("J9022A", "2810-48G", B(R(1, 44), S("sfp", 45, 4, 1))),
        new("J4903A", "2824", B(R(1, 20), S("sfp", 21, 4, 1))),
        new("J4904A", "2848", B(R(1, 44), S("sfp", 45, 4, 1))),
        new("J9145A", "2910al-24G", B(R(1, 20), S("sfp", 21, 4, 1))),
        new("J9146A", "2910al-24G-PoE+", B(R(1, 20, true), S("sfp", 21, 4, 1))),
        new("J9147A", "2910al-48G", B(R(1, 44), S("sfp", 45, 4, 1))),
        new("J9148A", "2910al-48G-PoE+", B(R(1, 44, true), S("sfp", 45, 4, 1))),
        // AOS-CX campus 6100/6200/6300
        new("JL675A", "6100 48G CL4 4SFP+", B(R(1, 48, true), S("sfp+", 49, 4, 1))),
        new("JL676A", "6100 48G 4SFP+", B(R(1, 48), S("sfp+", 49, 4, 1))),
        new("JL677A", "6100 24G CL4 4SFP+", B(R(1, 24, true), S("sfp+", 25, 4, 1))),
        new("JL678A", "6100 24G 4SFP+", B(R(1, 24), S("sfp+", 25, 4, 1))),
        new("JL679A", "6100 12G CL4 2G 2SFP+", B(R(1, 12, true), R(13, 2), S("sfp+", 15, 2, 1))),
        new("JL724A", "6200F 24G 4SFP+", B(R(1, 24), S("sfp+", 25, 4, 1))),
        new("JL725A", "6200F 24G CL4 4SFP+", B(R(1, 24, true), S("sfp+", 25, 4, 1))),
        new("JL726A", "6200F 48G CL4 4SFP+", B(R(1, 48, true), S("sfp+", 49, 4, 1))),
        new("JL727A", "6200F 48G 4SFP+", B(R(1, 48), S("sfp+", 49, 4, 1))),
        new("JL728A", "6200F 48G CL4 4SFP+ 740W", B(R(1, 48, true), S("sfp+", 49, 4, 1))),
        new("JL658A", "6300M 24SFP+ 4SFP56", B(S("sfp+", 1, 24), S("sfp56", 25, 4, 1))),
        new("JL659A", "6300M 48SR5 CL6 4SFP56", B(new Block("rj45-10g", 1, 48, 2, true), S("sfp56", 49, 4, 1))),
        new("JL660A", "6300M 24SR5 CL6 4SFP56", B(new Block("rj45-10g", 1, 24, 2, true), S("sfp56", 25, 4, 1))),
        new("JL661A", "6300M 48G CL4 4SFP56", B(R(1, 48, true), S("sfp56", 49, 4, 1))),
        new("JL662A", "6300M 24G CL4 4SFP56", B(R(1, 24, true), S("sfp56", 25, 4, 1))),
        new("JL663A", "6300M 48G 4SFP56", B(R(1, 48), S("sfp56", 49, 4, 1))),
        new("JL664A", "6300M 24G 4SFP56", B(R(1, 24), S("sfp56", 25, 4, 1))),
        new("JL665A", "6300F 48G CL4 4SFP56", B(R(1, 48, true), S("sfp56", 49, 4, 1))),
        new("JL666A", "6300F 48G 4SFP56", B(R(1, 48), S("sfp56", 49, 4, 1))),
        new("JL667A", "6300F 48G CL4 4SFP56", B(R(1, 48, true), S("sfp56", 49, 4, 1))),
        new("JL668A", "6300F 24G CL4 4SFP56", B(R(1, 24, true), S("sfp56", 25, 4, 1))),
        new("JL669A", "6300F 24G 4SFP56", B(R(1, 24), S("sfp56", 25, 4, 1))),
        // CX DC
        new("JL479A", "8320 48SFP+ 6QSFP+", B(S("sfp+", 1, 48), S("qsfp+", 49, 6, 1))),
        new("JL579A", "8320 32QSFP+", B(S("qsfp+", 1, 32))),
        new("JL581A", "8320 48 10GBASE-T 6QSFP+", B(new Block("rj45-10g", 1, 48), S("qsfp+", 49, 6, 1))),
        new("JL624A", "8325 48SFP28 8QSFP28", B(S("sfp28", 1, 48), S("qsfp28", 49, 8))),
        new("JL625A", "8325 48SFP28 8QSFP28", B(S("sfp28", 1, 48), S("qsfp28", 49, 8))),
        new("JL626A", "8325 32QSFP28", B(S("qsfp28", 1, 32))),
        new("JL627A", "8325 32QSFP28", B(S("qsfp28", 1, 32))),
        new("JL700A", "8360 32QSFP28", B(S("qsfp28", 1, 32))),
        new("JL701A", "8360 48SFP28 8QSFP28", B(S("sfp28", 1, 48), S("qsfp28", 49, 8))),
        // Comware
        new("JG932A", "5130-24G-4SFP+ EI", B(R(1, 24), S("sfp+", 25, 4, 1))),
        new("JG934A", "5130-48G-4SFP+ EI", B(R(1, 48), S("sfp+", 49, 4, 1))),
        new("JG936A", "5130-24G-PoE+-4SFP+ EI", B(R(1, 24, true), S("sfp+", 25, 4, 1))),
        new("JG937A", "5130-48G-PoE+-4SFP+ EI", B(R(1, 48, true), S("sfp+", 49, 4, 1))),
        new("JH145A", "5510-24G-4SFP+ HI", B(R(1, 24), S("sfp+", 25, 4, 1))),
        new("JH146A", "5510-48G-4SFP+ HI", B(R(1, 48), S("sfp+", 49, 4, 1))),
        new("JH147A", "5510-24G-PoE+-4SFP+ HI", B(R(1, 24, true), S("sfp+", 25, 4, 1))),
        new("JH148A", "5510-48G-PoE+-4SFP+ HI", B(R(1, 48, true), S("sfp+", 49, 4, 1))),
        new("JG894A", "FlexFabric 5700-48G-4XG-2QSFP+", B(R(1, 48), S("sfp+", 49, 4, 2), S("qsfp+", 53, 2, 1))),
        new("JG895A", "FlexFabric 5700-48G-4XG-2QSFP+ TAA", B(R(1, 48), S("sfp+", 49, 4, 2), S("qsfp+", 53, 2, 1))),
        new("JG896A", "FlexFabric 5700-40XG-2QSFP+", B(S("sfp+", 1, 40, 2), S("qsfp+", 41, 2, 1))),
        new("JG897A", "FlexFabric 5700-40XG-2QSFP+ TAA", B(S("sfp+", 1, 40, 2), S("qsfp+", 41, 2, 1))),
        new("JG898A", "FlexFabric 5700-32XGT-8XG-2QSFP+", B(new Block("rj45-10g", 1, 32), S("sfp+", 33, 8, 2), S("qsfp+", 41, 2, 1))),
        new("JG899A", "FlexFabric 5700-32XGT-8XG-2QSFP+ TAA", B(new Block("rj45-10g", 1, 32), S("sfp+", 33, 8, 2), S("qsfp+", 41, 2, 1))),
        new("JL585A", "FlexFabric 5710 48SFP+ 6QS+/2QS28", B(S("sfp+", 1, 48), S("qsfp+", 49, 4, 2), S("qsfp28", 53, 2, 2))),
        new("JL586A", "FlexFabric 5710 24SFP+ 6QS+/2QS28", B(S("sfp+", 1, 24), S("qsfp+", 25, 4, 2), S("qsfp28", 29, 2, 2))),
        new("JL587A", "FlexFabric 5710 48XGT 6QSFP+/2QSFP28", B(new Block("rj45-10g", 1, 48), S("qsfp+", 49, 4, 2), S("qsfp28", 53, 2, 2))),
        new("JL588A", "FlexFabric 5710 24XGT 6QSFP+/2QSFP28", B(new Block("rj45-10g", 1, 24), S("qsfp+", 25, 4, 2), S("qsfp28", 29, 2, 2))),
        new("JH390A", "FlexFabric 5940 48SFP+ 6QSFP+", B(S("sfp+", 1, 48), S("qsfp+", 49, 6, 1))),
        new("JH391A", "FlexFabric 5940 48XGT 6QSFP+", B(new Block("rj45-10g", 1, 48), S("qsfp+", 49, 6, 1))),
        new("JH394A", "FlexFabric 5940 48XGT 6QSFP28", B(new Block("rj45-10g", 1, 48), S("qsfp28", 49, 6, 1))),
        new("JH395A", "FlexFabric 5940 48SFP+ 6QSFP28", B(S("sfp+", 1, 48), S("qsfp28", 49, 6, 1))),
        new("JH396A", "FlexFabric 5940 32QSFP+", B(S("qsfp+", 1, 32))),
        new("JQ075A", "FlexFabric 5945 48SFP28 8QSFP28", B(S("sfp28", 1, 48), S("qsfp28", 49, 8))),
        new("JQ077A", "FlexFabric 5945 32QSFP28", B(S("qsfp28", 1, 32))),
        new("JQ026A", "FlexFabric 5980 48SFP+ 6QSFP28", B(S("sfp+", 1, 48), S("qsfp28", 49, 6, 1))),
        new("JH922A", "FlexFabric 5980 48SFP+ 6QSFP28", B(S("sfp+", 1, 48), S("qsfp28", 49, 6, 1))),
        // Ubiquiti UniFi (Katalog)
        new("USW-24-PoE", "USW-24-PoE", B(R(1, 24, true), S("sfp", 25, 2)), null, @"USW-24-PoE\b"),
        new("USW-48-PoE", "USW-48-PoE", B(R(1, 48, true), S("sfp", 49, 4)), null, @"USW-48-PoE\b"),
        new("USW-24", "USW-24", B(R(1, 24), S("sfp", 25, 2)), null, @"USW-24\b(?!-PoE)"),
        new("USW-48", "USW-48", B(R(1, 48), S("sfp", 49, 4)), null, @"USW-48\b(?!-PoE)"),
        new("USW-16-PoE", "USW-16-PoE", B(R(1, 16, true), S("sfp", 17, 2)), null, @"USW-16-PoE"),
        new("USW-Pro-24-PoE", "USW-Pro-24-PoE", B(R(1, 24, true), S("sfp+", 25, 2)), null, @"USW-Pro-24-PoE"),
        new("USW-Pro-48-PoE", "USW-Pro-48-PoE", B(R(1, 48, true), S("sfp+", 49, 4)), null, @"USW-Pro-48-PoE"),
        new("USW-Pro-24", "USW-Pro-24", B(R(1, 24), S("sfp+", 25, 2)), null, @"USW-Pro-24\b(?!-PoE)"),
        new("USW-Pro-48", "USW-Pro-48", B(R(1, 48), S("sfp+", 49, 4)), null, @"USW-Pro-48\b(?!-PoE)"),
        new("USW-Lite-8-PoE", "USW-Lite-8-PoE", B(new Block("rj45", 1, 8, 1, true)), null, @"USW-Lite-8"),
        new("USW-Lite-16-PoE", "USW-Lite-16-PoE", B(R(1, 16, true)), null, @"USW-Lite-16"),
        new("USW-Aggregation", "USW-Aggregation", B(S("sfp+", 1, 8)), null, @"USW-Aggregation"),
        new("USW-Pro-Aggregation", "USW-Pro-Aggregation", B(S("sfp+", 1, 28), S("sfp28", 29, 4)), null, @"USW-Pro-Aggregation"),
        new("USW-Pro-XG-48-PoE", "USW-Pro-XG-48-PoE", B(new Block("rj45-10g", 1, 16, 2, true), new Block("rj45-10g", 17, 32, 2, true), S("sfp28", 49, 4))),
        new("USW-Pro-XG-24-PoE", "USW-Pro-XG-24-PoE", B(new Block("rj45-10g", 1, 8, 2, true), new Block("rj45-10g", 9, 16, 2, true), S("sfp28", 25, 2))),
        new("USW-Pro-XG-10-PoE", "USW-Pro-XG-10-PoE", B(new Block("rj45-10g", 1, 10, 2, true), S("sfp+", 11, 2))),
        new("USW-Pro-XG-8-PoE", "USW-Pro-XG-8-PoE", B(new Block("rj45-10g", 1, 8, 2, true), S("sfp+", 9, 2))),
        new("ECS-Aggregation", "ECS-Aggregation", B(S("sfp28", 1, 48), S("qsfp28", 49, 6))),
        new("USW-Flex-Mini", "USW-Flex-Mini", B(new Block("rj45", 1, 5, 1))),
        new("UDM-Pro", "UDM-Pro", B(new Block("rj45", 1, 8), new Block("rj45", 9, 1, 1), S("sfp+", 10, 2)), null, @"\bUDM[- ]?Pro\b(?![- ]?(Max|SE))"),
        new("UDM-SE", "UDM-SE", B(new Block("rj45", 1, 8, 2, true), new Block("rj45", 9, 1, 1), S("sfp+", 10, 2)), null, @"\bUDM[- ]?(Pro[- ]?)?SE\b"),
    ];

    /// <summary>
    /// Duplicate SKUs in the catalogue are allowed here; the first entry wins. Modules use
    /// ToDictionary directly, so a duplicate module SKU throws at type load.
    /// </summary>
    private static readonly Dictionary<string, FixedModel> _fixed =
        Fixed.GroupBy(f => f.Sku, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built with ToDictionary, so two module entries with the same SKU, in any letter case, abort
    /// type initialisation.
    /// </summary>
    private static readonly Dictionary<string, ModuleModel> _modules =
        Modules.ToDictionary(m => m.Sku, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Like _fixed, the first chassis entry per SKU wins. The suffix-free family SKUs appear once
    /// each, so no entry is currently lost.
    /// </summary>
    private static readonly Dictionary<string, ChassisModel> _chassis =
        Chassis.GroupBy(c => c.Sku, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Four stages run in fixed order, and each returns on its first hit: SKU tokens, derived keys,
    /// catalogue patterns, then name containment.
    /// </summary>
    public static FixedModel? FindFixed(string? model)
    {
        // A SKU token anywhere in the text beats every later stage, even when the name of another
        // model also appears.
        foreach (var s in Skus(model))
            if (_fixed.TryGetValue(s, out var f)) return f;
        // Falls back to keys derived from the model text, then catalogue patterns, then a plain
        // name match.
        foreach (var k in DeviceKeys.Candidates(model))
            if (_fixed.TryGetValue(k, out var f)) return f;
        // Order in Fixed matters: the first matching pattern wins, which is why the USW patterns
        // for "-PoE" models use negative lookaheads on the plain ones.
        foreach (var f in Fixed)
            if (f.Pattern != null && Regex.IsMatch(model ?? "", f.Pattern, RegexOptions.IgnoreCase)) return f;
        // Names shorter than 10 characters are skipped so short names like "2824" do not match
        // inside unrelated text.
        foreach (var f in Fixed)
            if (f.Name.Length >= 10 && (model ?? "").Contains(f.Name, StringComparison.OrdinalIgnoreCase)) return f;
        // Null or empty text cannot match the pattern or name stages, because every pattern needs
        // characters and every name is non-empty.
        return null;
    }

    /// <summary>
    /// Four (y, height) pairs for the four rows of Rows5406R. Each row after the first is 0.2425
    /// high; for example, 0.2207 + 0.2425 = 0.4632, which leaves a gap of 0.0111 before 0.4743.
    /// </summary>
    private static readonly ChassisPhotoLayout Photo5406R = PhotoGrid("J9850A", Rows5406R, new[] { (0.0253, 0.1828), (0.2207, 0.2425), (0.4743, 0.2425), (0.7304, 0.2425) });
    /// <summary>
    /// Seven pairs for the seven rows of Rows5412R. The last row ends at 0.8463 + 0.1393 = 0.9856
    /// of the image height.
    /// </summary>
    private static readonly ChassisPhotoLayout Photo5412R = PhotoGrid("J9851A", Rows5412R, new[] { (0.0116, 0.1051), (0.1220, 0.1393), (0.2680, 0.1393), (0.4140, 0.1393), (0.5581, 0.1393), (0.7022, 0.1393), (0.8463, 0.1393) });

    /// <summary>
    /// Only 5406R and 5412R variants have a photo layout; every other chassis returns null.
    /// </summary>
    public static ChassisPhotoLayout? PhotoLayoutFor(string? chassisSku) => (chassisSku ?? "").ToUpperInvariant() switch
    {
        "J9850A" or "J9821A" or "JL001A" or "JL002A" or "JL003A" or "JL095A" => Photo5406R,
        "J9851A" or "J9822A" or "J9868A" => Photo5412R,
        _ => null
    };

    /// <summary>
    /// Unlike FindFixed, this has no derived-key or name stage: a SKU token wins first, otherwise
    /// the first chassis Pattern that matches.
    /// </summary>
    public static ChassisModel? FindChassis(string? model)
    {
        foreach (var s in Skus(model))
            if (_chassis.TryGetValue(s, out var c)) return c;
        // Patterns are tested case-insensitively on the whole text, so a family number anywhere in
        // the string is enough.
        foreach (var c in Chassis)
            if (c.Pattern != null && Regex.IsMatch(model ?? "", c.Pattern, RegexOptions.IgnoreCase)) return c;
        return null;
    }
    /// <summary>
    /// Resolves only through a SKU token, so text such as a ParseShowModules value, which starts
    /// with the SKU, finds its module. Text without a catalogue SKU returns null.
    /// </summary>
    public static ModuleModel? FindModule(string? skuOrText)
    {
        foreach (var s in Skus(skuOrText))
            if (_modules.TryGetValue(s, out var m)) return m;
        return null;
    }

    // ---------- renderbarer Plan ----------
    public sealed record PlanPort(string Name, string Media, bool Poe);
    /// <summary>
    /// Rows is how many rows the ports are drawn in; Ports keeps catalogue or sorted order.
    /// </summary>
    public sealed record PlanBlock(string Media, int Rows, List<PlanPort> Ports);
    /// <summary>
    /// Empty marks a slot with neither module nor ports, Management marks a port-less management
    /// slot, and Guessed marks a layout built from reported ports instead of the catalogue.
    /// </summary>
    public sealed record PlanSlot(string Slot, string? ModuleSku, string ModuleName, List<PlanBlock> Blocks,
        bool Empty, bool Management, bool Guessed);
    /// <summary>
    /// Chassis units carry SlotRows and an empty Blocks list; fixed units carry Blocks, a null
    /// SlotRows and, when the model has a module slot, an Uplink.
    /// </summary>
    public sealed record PlanUnit(string Title, string Sku, string Name, bool Chassis, List<PlanBlock> Blocks,
        List<List<PlanSlot>>? SlotRows, PlanSlot? Uplink);
    /// <summary>
    /// Both build paths set FromCatalog to true and leave Note empty.
    /// </summary>
    public sealed class Plan
    {
        public List<PlanUnit> Units = new();
        public string Note = "";
        public bool FromCatalog;
    }

    /// <summary>
    /// Returns null when there are no port names or no catalogue model matches; otherwise it
    /// returns a one-unit chassis plan or one unit per stack member. memberModels is keyed by the
    /// member number as text, for example "2".
    /// </summary>
    public static Plan? Build(string? model, IReadOnlyDictionary<string, string>? modules, IReadOnlyList<string> portNames,
        IReadOnlyDictionary<string, string>? memberModels = null)
    {
        // Null module and port inputs become empty; with no port names at all no plan is built.
        var mods = modules ?? new Dictionary<string, string>();
        // Port names are required: an empty list ends here even when the model is known.
        var names = portNames ?? Array.Empty<string>();
        if (names.Count == 0) return null;
        // Looked up before any port parsing, because the chassis path returns before the fixed
        // lookup runs.
        var ch = FindChassis(model);
        // A name counts as a chassis slot port only with a slot letter and no member prefix, e.g.
        // "A1"; "2/A1" is a stacked fixed switch and "1" has no slot.
        bool slotNames = names.Any(n => { var m = PcRx.Match(n); return m.Success && m.Groups[2].Success && !m.Groups[1].Success; });
        // The chassis plan is used only when the ports or module list show slots; a chassis SKU
        // with plain numbered ports falls through to the fixed-model lookup.
        if (ch != null && (slotNames || names.Any(n => CxRx.IsMatch(n)) || mods.Count > 0))
            return BuildChassis(ch, mods, names);
        // Reached for every non-chassis model and for chassis whose ports and module list show no
        // slots.
        var fm = FindFixed(model);
        if (fm == null) return null;
        var plan = new Plan { FromCatalog = true };
        // cx is true when any name has three numbers, for example "1/1/5"; port names then get a
        // "member/1/" prefix.
        bool cx = names.Any(n => CxRx.IsMatch(n));
        // stack is true when any name has the GE1/0/1 shape; that switches port naming to CwName.
        bool stack = names.Any(n => CwRx.IsMatch(n));
        // The sorted set drops duplicate members and yields units in ascending member order, for
        // example names "2/1/3" and "1/1/7" give units 1 then 2.
        var members = new SortedSet<int>();
        // Each name adds at most one member number; names that match none of the three shapes add
        // nothing.
        foreach (var n in names)
        {
            Match m;
            // Comware names take priority: in "GE2/0/5" group 2 is the member, so members come
            // from the first number.
            if (stack && (m = CwRx.Match(n)).Success) members.Add(int.Parse(m.Groups[2].Value));
            else if (cx && (m = CxRx.Match(n)).Success) members.Add(int.Parse(m.Groups[1].Value));
            else if ((m = PcRx.Match(n)).Success && m.Groups[1].Success) members.Add(int.Parse(m.Groups[1].Value));
        }
        // Member 0 stands for an unstacked switch; prefix() then yields no prefix and the unit
        // gets no title.
        if (members.Count == 0) members.Add(0);
        // Every member gets a full copy of the model's layout, built from catalogue blocks rather
        // than from the reported names.
        foreach (var mem in members)
        {
            // Example: member 2 on CX gives "2/1/", on other stacks "2/", so port 5 becomes
            // "2/1/5" or "2/5".
            string prefix() => mem == 0 ? "" : cx ? $"{mem}/1/" : $"{mem}/";
            // Copied per member so a member-specific model does not leak into the next iteration.
            var f = fm;
            // A member with its own reported model gets that model's layout; an unknown one keeps
            // the stack's model.
            if (memberModels != null && memberModels.TryGetValue(mem.ToString(), out var ms))
                if (FindFixed(ms) is { } fms) f = fms;
            // Blocks keep the catalogue's order, which for some models lists the uplink block
            // before the copper ports.
            var blocks = new List<PlanBlock>();
            foreach (var blk in f.Blocks)
            {
                var ports = new List<PlanPort>();
                for (int i = 0; i < blk.Count; i++)
                {
                    // Port numbers run from First to First+Count-1, for example First 49 Count 4
                    // gives 49 to 52.
                    int num = blk.First + i;
                    // Comware ports keep the reported name when one exists; member 0 is treated as
                    // member 1 because Comware numbering starts at 1.
                    string name = stack ? CwName(names, mem == 0 ? 1 : mem, num, blk.Media)
                        : prefix() + num;
                    // Each port inherits media and PoE from its block, whatever media its reported
                    // name suggests.
                    ports.Add(new PlanPort(name, blk.Media, blk.Poe));
                }
                blocks.Add(new PlanBlock(blk.Media, blk.Rows, ports));
            }
            // Stays null for models without a module slot, so the unit has no Uplink.
            PlanSlot? slot = null;
            if (f.ModuleSlot != null)
            {
                // For example member 2 on a three-number stack with slot "A" gives "2/1/A"; member
                // 0 gives just "A".
                string slotPrefix = prefix() + f.ModuleSlot;
                var reported = names.Where(n =>
                {
                    // The prefix check alone would also accept "A10" style names from other slots
                    // or members, so the rest after the member prefix is parsed again and its slot
                    // letter compared.
                    if (!n.StartsWith(slotPrefix, StringComparison.Ordinal)) return false;
                    // Safe to slice, because the StartsWith check above guarantees the name is at
                    // least as long as the prefix.
                    var x = PcRx.Match(n[prefix().Length..]);
                    return x.Success && x.Groups[2].Value == f.ModuleSlot;
                }).ToList();
                // The module list may key slots per member ("2/A") or plainly ("A"); the member
                // key is tried first, then the plain one.
                string key = mem == 0 ? f.ModuleSlot : $"{mem}/{f.ModuleSlot}";
                // mods may be the empty dictionary created above, and then both lookups leave mod
                // null.
                mods.TryGetValue(key, out var mod);
                mod ??= mods.GetValueOrDefault(f.ModuleSlot);
                // The same prefix becomes the port-name prefix, so module port 1 on member 2 is
                // named "2/A1".
                slot = MakeSlot(f.ModuleSlot, mod, reported, slotPrefix);
            }
            // A single unit gets no title even when its member number is not 0.
            string title = members.Count > 1 ? Core.Lang.F("Mitglied {0}", mem) : "";
            // Fixed units use the member's resolved model, so mixed stacks show each member's own
            // SKU and name.
            plan.Units.Add(new PlanUnit(title, f.Sku, f.Name, false, blocks, null, slot));
        }
        return plan;
    }

    // Comware-Portnamen: "GE1/0/1" "XGE1/0/49" "FGE2/0/53"
    private static readonly Regex CwRx = new(@"^(GE|XGE|WGE|FGE|HGE|MGE)(\d+)/(\d+)/(\d+)$", RegexOptions.Compiled);

    // Gemeldeten Portnamen des Mitglieds übernehmen, sonst aus dem Medium ableiten
    private static string CwName(IReadOnlyList<string> names, int mem, int num, string media)
    {
        // Only the member and port numbers are compared: the middle number and the letter prefix
        // are ignored. A reported "GE1/0/49" is therefore returned for port 49 even if the block
        // is sfp+.
        foreach (var n in names)
        {
            var m = CwRx.Match(n);
            if (m.Success && int.Parse(m.Groups[2].Value) == mem && int.Parse(m.Groups[4].Value) == num) return n;
        }
        // The fallback prefix follows the block media; rj45, sfp and unknown media all fall back
        // to "GE".
        string pre = media switch { "qsfp28" => "HGE", "qsfp+" => "FGE", "sfp28" => "WGE", "sfp+" or "rj45-10g" => "XGE", _ => "GE" };
        // For example member 2, port 49, media sfp+ with no reported name gives "XGE2/0/49".
        return $"{pre}{mem}/0/{num}";
    }

    /// <summary>
    /// Builds one unit whose SlotRows mirror ch.Rows exactly, so the drawing shows every catalogue
    /// slot whether or not anything is reported for it.
    /// </summary>
    private static Plan BuildChassis(ChassisModel ch, IReadOnlyDictionary<string, string> modules, IReadOnlyList<string> names)
    {
        var plan = new Plan { FromCatalog = true };
        var rows = new List<List<PlanSlot>>();
        // In cx mode slots are matched by path prefix; otherwise by the slot letter parsed from
        // PcRx.
        bool cx = names.Any(n => CxRx.IsMatch(n));
        foreach (var row in ch.Rows)
        {
            var line = new List<PlanSlot>();
            foreach (var slot in row)
            {
                // Management slots carry no ports; only MM1 is never shown empty, so a missing MM2
                // module marks that slot empty.
                if (slot.StartsWith("MM", StringComparison.Ordinal))
                {
                    modules.TryGetValue(slot, out var mod);
                    // The display name is the raw module text or, when there is none, a localised
                    // default; FirstSku yields null if the text has no SKU.
                    line.Add(new PlanSlot(slot, FirstSku(mod), mod ?? Core.Lang.T("Management-Modul"), new(), string.IsNullOrEmpty(mod) && slot != "MM1", true, false));
                    continue;
                }
                // CX slot names like "1/3" need a trailing slash so "1/3" does not also match
                // "1/30/...".
                string pre = slot; if (cx && slot.Contains('/')) pre = slot + "/";
                // On CX any name under the slot prefix counts; otherwise only unprefixed names
                // whose slot letter equals this slot.
                var reported = names.Where(n =>
                    cx ? n.StartsWith(pre, StringComparison.Ordinal)
                       : PcRx.Match(n) is { Success: true } x && x.Groups[2].Value == slot && !x.Groups[1].Success).ToList();
                // Keys here are plain slot names such as "A" or "1/3"; per-member keys like "2/A"
                // are not consulted on this path.
                modules.TryGetValue(slot, out var smod);
                // pre doubles as the port-name prefix, so a known module in slot "A" yields "A1"…
                // and in cx slot "1/3" yields "1/3/1"….
                line.Add(MakeSlot(slot, smod, reported, pre));
            }
            // One list per catalogue row keeps the row grouping, including single-slot rows.
            rows.Add(line);
        }
        // The chassis unit has no title, no own blocks and no uplink; all ports live in its slots.
        plan.Units.Add(new PlanUnit("", ch.Sku, ch.Name, true, new(), rows, null));
        return plan;
    }

    /// <summary>
    /// Parses an optional "member/", an optional single upper-case slot letter and a number: "5"
    /// has neither group, "A5" has only the letter, "2/A5" has both and "2/5" has only the member.
    /// Matching is case-sensitive, so "a5" fails.
    /// </summary>
    private static readonly Regex PcRx = new(@"^(?:(\d+)/)?([A-Z])?(\d+)$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the member or chassis number, group 2 the slot and group 3 the port, as in
    /// "1/3/12".
    /// </summary>
    private static readonly Regex CxRx = new(@"^(\d+)/(\d+)/(\d+)$", RegexOptions.Compiled);

    /// <summary>
    /// Returns null when the text is null or holds no SKU token.
    /// </summary>
    private static string? FirstSku(string? text) => Skus(text).FirstOrDefault();

    /// <summary>
    /// A slot is built in one of three ways: from a known module's catalogue blocks, as an empty or
    /// text-only slot when nothing is reported, or from the reported ports as a guessed layout.
    /// </summary>
    private static PlanSlot MakeSlot(string slot, string? modText, List<string> reported, string prefix)
    {
        // A known module gives the exact port layout; the prefix plus number forms each name, e.g.
        // "A" + 1 = "A1".
        var mod = FindModule(modText);
        if (mod != null)
        {
            // For example block First 21 Count 4 with prefix "A" gives "A21" to "A24" with the
            // block's media and PoE.
            var blocks = mod.Blocks.Select(b => new PlanBlock(b.Media, b.Rows,
                Enumerable.Range(b.First, b.Count).Select(n => new PlanPort(prefix + n, b.Media, b.Poe)).ToList())).ToList();
            // The catalogue layout is shown even if no ports were reported for the slot, so such a
            // slot is never marked empty.
            return new PlanSlot(slot, mod.Sku, mod.Name, blocks, false, false, false);
        }
        // With no known module and no reported ports, the slot is empty only when there is no
        // module text either.
        if (reported.Count == 0)
            return new PlanSlot(slot, FirstSku(modText), modText ?? "", new(), string.IsNullOrEmpty(modText), false, false);
        // Unknown modules list the reported ports sorted by their trailing number, so "A10"
        // follows "A9"; the layout is marked guessed and drawn as two rj45 rows.
        var ports = reported.OrderBy(n => int.TryParse(Regex.Match(n, @"(\d+)$").Value, out var i) ? i : 0)
            .Select(n => new PlanPort(n, "rj45", false)).ToList();
        // With no module text the name falls back to the port count, for example six reported
        // names give "6 Ports". Names without a trailing number sort as 0 and, since OrderBy is
        // stable, keep their input order among themselves.
        return new PlanSlot(slot, FirstSku(modText), string.IsNullOrEmpty(modText) ? $"{reported.Count} Ports" : modText!,
            new() { new PlanBlock("rj45", 2, ports) }, false, false, true);
    }

    /// <summary>
    /// Liest "show modules"/"show module" und liefert Slot -> erkannte Modul-Artikelnummer.
    /// Dient dazu, den Chassis-Steckplätzen das reale Modul zuzuordnen.
    /// </summary>
    public static Dictionary<string, string> ParseShowModules(string text, out string chassis)
    {
        // Stays empty when no line carries the chassis header.
        chassis = "";
        // Slot keys ignore case, so "a" and "A" would share an entry, although the module-line
        // pattern only accepts upper-case letters.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in (text ?? "").Split('\n'))
        {
            // Splitting on '\n' alone leaves '\r' from CRLF output, which would end up at the end
            // of the description.
            var l = raw.TrimEnd('\r');
            // The module-line pattern takes a slot token (an optional member prefix plus a letter
            // A to L or "MM" and a digit), an optional vendor word, an SKU-like token, and the
            // description up to a double space or the end of the line. This token pattern is
            // looser than SkuRx, so a slot resolves later only if its stored text contains a SkuRx
            // match.
            Match m;
            // The chassis name ends before a run of two or more spaces followed by "Serial".
            if ((m = Regex.Match(l, @"^\s*Chassis\s*:\s*(.+?)\s{2,}Serial", RegexOptions.IgnoreCase)).Success)
                chassis = m.Groups[1].Value.Trim();
            else if ((m = Regex.Match(l, @"^\s*((?:\d+/)?(?:[A-L]|MM\d))\s+(?:HPE?\s+|Aruba\s+)?((?:J|JL|JH|R)\w{3,5}[A-Z])\s+(.+?)(?:\s{2,}|$)")).Success)
            {
                // Strips a trailing "..." cut-off or a trailing serial-like token so the
                // description holds only the module text.
                string desc = Regex.Replace(m.Groups[3].Value, @"\.\.\.\s*\S*$|\s+[A-Z]{2}[A-Z0-9]{6,10}$", "").Trim();
                // The value starts with the SKU so FindModule and FirstSku can pick it out later;
                // a repeated slot overwrites the earlier line.
                d[m.Groups[1].Value] = (m.Groups[2].Value + " " + desc).Trim();
            }
        }
        // Keys match the plain and "member/slot" forms that Build and BuildChassis look up, for
        // example "A", "2/A" or "MM1".
        return d;
    }
}
