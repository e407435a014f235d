using ValsaNex.Core;

namespace ValsaNex.Features.Analysis;

/// <summary>AD-Browser: hier nur die Symbolwahl seiner Knoten.</summary>
public static class AdPage
{
    /// <summary>Symbol eines Knotens nach Objektart, sonst nach Art; ohne Treffer ein Ordner (OU, Container).</summary>
    public static string GlyphFor(AdNodeVm n) => Icons.TryFor(n.Type) ?? Icons.TryFor(n.Kind) ?? "\uE8B7";
}
