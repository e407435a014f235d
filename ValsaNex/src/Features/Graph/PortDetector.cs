using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNex.Features.Graph;

/// <summary>
/// Erkennt die Ports eines Frontbilds: Flächen, die sich deutlich vom Gehäuse abheben, werden zu
/// Spalten zusammengefasst und von links nach rechts den Portblöcken des Modells zugeordnet.
/// </summary>
public static class PortDetector
{
    /// <summary>Mindestabstand der Helligkeit zur Gehäusefarbe, ab dem ein Pixel als Port zählt.</summary>
    const int Contrast = 60;

    public static DeviceCalibration? Detect(BitmapSource bmp, IReadOnlyList<SwitchModels.PlanBlock> blocks, out string detail)
    {
        var src = bmp.Format == PixelFormats.Bgra32 ? bmp : new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight;
        var px = new byte[w * h * 4];
        src.CopyPixels(px, w * 4, 0);
        return Detect(px, w, h, blocks, out detail);
    }

    /// <summary>Erkennung auf BGRA-Pixeln (4 Byte je Pixel, Zeile für Zeile).</summary>
    public static DeviceCalibration? Detect(byte[] bgra, int w, int h, IReadOnlyList<SwitchModels.PlanBlock> blocks, out string detail)
    {
        // Brightness per pixel; transparent pixels (background, reflections) count as neither
        // body nor port.
        var lum = new int[w * h];
        var hist = new int[256];
        for (int i = 0; i < lum.Length; i++)
        {
            int o = i * 4;
            lum[i] = bgra[o + 3] < 128 ? -1 : (bgra[o + 2] * 299 + bgra[o + 1] * 587 + bgra[o] * 114) / 1000;
            if (lum[i] >= 0) hist[lum[i]]++;
        }
        // The body colour is the median brightness of the opaque pixels.
        int opaque = hist.Sum(), body = 0;
        for (int acc = 0; body < 255 && (acc += hist[body]) * 2 < opaque; body++) { }
        var comps = Components(lum, w, h, body);
        // Port-like: compact, mostly filled boxes; thin strips and stray dots drop out by shape
        // and then by height against the median.
        var cand = comps.Where(c => c.W >= 4 && c.H >= 4 && c.W <= c.H * 3.5 && c.H <= c.W * 2 && c.N >= c.W * c.H / 2).ToList();
        if (cand.Count == 0) { detail = "keine portartigen Flächen"; return null; }
        double hMed = cand.Select(c => c.H).OrderBy(x => x).ElementAt(cand.Count / 2);
        cand = cand.Where(c => c.H >= hMed * 0.6 && c.H <= hMed * 1.6).OrderBy(c => c.X + c.W / 2.0).ToList();
        // A column holds the boxes whose centres lie within half a box width of each other.
        var cols = new List<List<Box>>();
        foreach (var c in cand)
        {
            var last = cols.LastOrDefault();
            if (last != null && Math.Abs(c.X + c.W / 2.0 - (last[0].X + last[0].W / 2.0)) < last[0].W / 2.0) last.Add(c);
            else cols.Add(new List<Box> { c });
        }
        foreach (var col in cols) col.Sort((a, b) => a.Y.CompareTo(b.Y));

        var cal = new DeviceCalibration { Method = "automatisch" };
        int ci = 0, skipped = 0, found = 0;
        bool uneven = false;
        for (int bi = 0; bi < blocks.Count; bi++)
        {
            var b = blocks[bi];
            int n = b.Ports.Count, rows = b.Rows == 2 ? 2 : 1;
            var cb = new DeviceCalBlock { Media = b.Media, Rows = b.Rows };
            Box? first = null;
            while (cb.Ports.Count < n && ci < cols.Count)
            {
                var col = cols[ci++];
                // With two rows the last column of an odd count holds one port.
                bool fits = col.Count == Math.Min(rows, n - cb.Ports.Count) && (first is not { } f || Similar(col[0], f));
                if (!fits)
                {
                    // Columns before a block starts are skipped as stray shapes; inside a block a
                    // misfit ends the block.
                    if (first is null) { skipped++; continue; }
                    break;
                }
                first ??= col[0];
                foreach (var p in col)
                {
                    if (!Similar(p, first.Value)) uneven = true;
                    cb.Ports.Add(new double[] { p.X, p.Y, p.W, p.H });
                }
            }
            found += cb.Ports.Count;
            if (cb.Ports.Count < n)
            {
                detail = $"Block {bi + 1} ({b.Media}): {cb.Ports.Count} von {n} Ports gefunden";
                return null;
            }
            cal.Blocks.Add(cb);
        }
        cal.Confidence = Math.Max(0, 1 - 0.1 * skipped - (uneven ? 0.3 : 0));
        detail = $"{found} Ports in {blocks.Count} Blöcken, Konfidenz {cal.Confidence:P0}" + (skipped > 0 ? $", {skipped} Fremdformen übersprungen" : "");
        return cal;
    }

    readonly record struct Box(int X, int Y, int W, int H, int N);

    static bool Similar(Box a, Box b) => Math.Abs(a.W - b.W) <= b.W * 0.3 && Math.Abs(a.H - b.H) <= b.H * 0.3;

    /// <summary>Zusammenhängende Flächen (4er-Nachbarschaft) mit deutlichem Abstand zur Gehäusefarbe.</summary>
    static List<Box> Components(int[] lum, int w, int h, int body)
    {
        var seen = new bool[lum.Length];
        var list = new List<Box>();
        var stack = new Stack<int>();
        bool Port(int i) => lum[i] >= 0 && Math.Abs(lum[i] - body) > Contrast;
        for (int s = 0; s < lum.Length; s++)
        {
            if (seen[s] || !Port(s)) continue;
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1, n = 0;
            seen[s] = true; stack.Push(s);
            while (stack.Count > 0)
            {
                int i = stack.Pop(), x = i % w, y = i / w;
                n++;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                void Visit(int j) { if (!seen[j] && Port(j)) { seen[j] = true; stack.Push(j); } }
                if (x > 0) Visit(i - 1);
                if (x < w - 1) Visit(i + 1);
                if (y > 0) Visit(i - w);
                if (y < h - 1) Visit(i + w);
            }
            list.Add(new Box(x0, y0, x1 - x0 + 1, y1 - y0 + 1, n));
        }
        return list;
    }
}
