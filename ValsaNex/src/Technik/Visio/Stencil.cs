using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;

namespace ValsaNex.Technik.Visio;

/// <summary>
/// Visio-Schablone (VSSX, ein OPC-Zip): Master-Namen und das eingebettete Bild je Master
/// (EMF oder PNG/JPEG aus visio/media).
/// </summary>
public sealed class Stencil : IDisposable
{
    readonly ZipArchive _zip;
    readonly Dictionary<string, string> _parts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Pfad der Schablone im Paket.</summary>
    public string Name { get; }
    public IReadOnlyCollection<string> Masters => _parts.Keys;

    public Stencil(string name, Stream vssx)
    {
        Name = name;
        _zip = new ZipArchive(vssx, ZipArchiveMode.Read);
        var rels = Rels("visio/masters/_rels/masters.xml.rels", "visio/masters/");
        // Masters are reached through their relationship, not their ID; a repeated name keeps
        // the first master.
        foreach (Match m in Regex.Matches(Text("visio/masters/masters.xml") ?? "", @"<Master\b([^>]*)>(.*?)</Master>", RegexOptions.Singleline))
        {
            var nm = Regex.Match(m.Groups[1].Value, @"\bNameU=['""]([^'""]*)['""]");
            var rel = Regex.Match(m.Groups[2].Value, @"<Rel\s+r:id=['""]([^'""]+)['""]");
            if (nm.Success && rel.Success && rels.TryGetValue(rel.Groups[1].Value, out var part))
                _parts.TryAdd(WebUtility.HtmlDecode(nm.Groups[1].Value), part);
        }
    }

    /// <summary>Alle Schablonen (*.vssx) eines heruntergeladenen Pakets (Zip).</summary>
    public static List<Stencil> InPackage(string zipFile)
    {
        using var pack = ZipFile.OpenRead(zipFile);
        var list = new List<Stencil>();
        foreach (var e in pack.Entries.Where(e => e.FullName.EndsWith(".vssx", StringComparison.OrdinalIgnoreCase)))
        {
            // Each stencil is copied out, so it stays readable after the package is closed.
            var ms = new MemoryStream();
            using (var s = e.Open()) s.CopyTo(ms);
            ms.Position = 0;
            list.Add(new Stencil(e.FullName, ms));
        }
        return list;
    }

    /// <summary>Bild des ersten Fremdobjekts (ForeignData) im Master, sonst null.</summary>
    public byte[]? Image(string master)
    {
        if (!_parts.TryGetValue(master, out var part)) return null;
        // Master parts may use the r: prefix without declaring it, so they are read as text.
        var rel = Regex.Match(Text(part) ?? "", @"<ForeignData\b[^>]*>.*?<Rel\s+r:id=['""]([^'""]+)['""]", RegexOptions.Singleline);
        if (!rel.Success) return null;
        var dir = part[..(part.LastIndexOf('/') + 1)];
        var rels = Rels(dir + "_rels/" + part[dir.Length..] + ".rels", dir);
        if (!rels.TryGetValue(rel.Groups[1].Value, out var media)) return null;
        var entry = _zip.GetEntry(media);
        if (entry is null) return null;
        using var s = entry.Open();
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    public void Dispose() => _zip.Dispose();

    string? Text(string part)
    {
        var e = _zip.GetEntry(part);
        if (e is null) return null;
        using var r = new StreamReader(e.Open());
        return r.ReadToEnd();
    }

    /// <summary>Relationship-Id → Teilpfad im Paket; Ziele sind relativ zu dir.</summary>
    Dictionary<string, string> Rels(string relsPart, string dir)
    {
        var d = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(Text(relsPart) ?? "", @"<Relationship\b[^>]*>"))
        {
            var id = Regex.Match(m.Value, @"\bId=['""]([^'""]+)['""]");
            var target = Regex.Match(m.Value, @"\bTarget=['""]([^'""]+)['""]");
            if (!id.Success || !target.Success) continue;
            // "../media/image1.emf" from visio/masters/ resolves to visio/media/image1.emf.
            var t = target.Groups[1].Value;
            d[id.Groups[1].Value] = t.StartsWith('/') ? t[1..] : Uri.UnescapeDataString(new Uri(new Uri("http://p/" + dir), t).AbsolutePath[1..]);
        }
        return d;
    }
}
