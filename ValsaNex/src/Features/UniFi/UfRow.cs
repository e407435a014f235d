/*
 * Holds one display row for a UniFi listing, keeping the crit and high counts as numbers beside
 * the brush used to color the row.
 */
using System.Windows.Media;

namespace ValsaNex.Features.UniFi;

public sealed class UfRow
{
    public string Name { get; set; }
    public string Site { get; set; }
    public string Console { get; set; }
    public string Source { get; set; }
    public string Version { get; set; }
    public string Devices { get; set; }
    public string Missing { get; set; }
    public Brush Color { get; set; }
    public int Crit { get; set; }
    public int High { get; set; }
    /// <summary>
    /// A count of zero or below shows as an empty cell, so 0 is blank and 3 shows "3".
    /// </summary>
    public string CritText => Crit <= 0 ? "" : Crit.ToString();
    public string HighText => High <= 0 ? "" : High.ToString();
}
