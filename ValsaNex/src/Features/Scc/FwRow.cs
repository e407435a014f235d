using System.Windows.Media;

namespace ValsaNex.Features.Scc;

/// <summary>Zeile der Firewall-Liste: Gerät, Befunde (kritisch/hoch), Version, Regeln, HA, Ampelfarbe.</summary>
public sealed class FwRow
{
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Version { get; set; } = "";
    public string Ha { get; set; } = "";
    public int Crit { get; set; }
    public int High { get; set; }
    public int Rules { get; set; }
    public Brush Color { get; set; } = Brushes.Transparent;
    // Zero counts stay empty so the columns show only devices with findings.
    public string CritText => Crit > 0 ? Crit.ToString() : "";
    public string HighText => High > 0 ? High.ToString() : "";
}
