using System.Text.RegularExpressions;

namespace ValsaNex.Technik.Visio.Sources;

/// <summary>VisioCafe: offizielle HPE/Aruba-Schablonenpakete (Zip mit VSSX).</summary>
public static class VisioCafe
{
    /// <summary>Download-Ordner; im Testmodus ein lokaler Server.</summary>
    public static string Base => Environment.GetEnvironmentVariable("VALSANEX_DEVIMG_VISIOCAFE_BASE") ?? "https://www.visiocafe.com/downloads/hp/";

    public static readonly string[] HpePacks = ["HPE-Aruba-Networking.zip", "HPE-Networking.zip"];

    static readonly Regex Rear = new(@"\b(rear|back)\b", RegexOptions.IgnoreCase);
    static readonly Regex Part = new(@"\b(kit|mount|rail|bracket|transceiver|cable|fan|power supply|psu)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Front- und Rückseiten-Master einer Artikelnummer: der Name beginnt bzw. enthält die SKU;
    /// Zubehör (Montagesatz, Transceiver, Netzteil …) zählt nicht.
    /// </summary>
    public static (string? Front, string? Rear) Pick(IEnumerable<string> masters, string sku)
    {
        var own = masters.Where(m => Regex.IsMatch(m, @"\b" + Regex.Escape(sku) + @"\b", RegexOptions.IgnoreCase) && !Part.IsMatch(m)).ToList();
        return (own.FirstOrDefault(m => !Rear.IsMatch(m)), own.FirstOrDefault(m => Rear.IsMatch(m)));
    }
}
