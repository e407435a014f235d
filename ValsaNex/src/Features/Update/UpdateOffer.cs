namespace ValsaNex.Features.Update;

/// <summary>Angebot der Update-Quelle (version.json).</summary>
public sealed class UpdateOffer
{
    public string Version = "", Date = "", Notes = "", Setup = "", Sha256 = "";
}
