/*
 * Turns markdown-like text, such as assistant replies, into a WPF element tree for reading. Render
 * splits the input into lines and walks them once by index, testing each line in a fixed order:
 * code fence, heading, rule, table, list item, quote, blank line. Any other line is buffered and
 * emitted as one paragraph when a block or blank line follows. Every text-bearing block goes
 * through Text and Inline for bold, italic, code and link runs. Fenced blocks become CodeBlock
 * views, or MermaidBlock diagrams that fall back to CodeBlock; their buttons copy the text or save
 * it or a PNG to disk and never run it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNex.Core;

namespace ValsaNex.Features.Assistant;

/// <summary>Rendert KI-Text als WPF-Leseansicht: Überschriften, Aufzählungen,
/// Codeblöcke (mit Kopieren/Speichern – nichts wird von der App ausgeführt),
/// Tabellen, Inline-Formatierung. Sprache folgt Lang/Kultur (DE/EN).</summary>
public static class MarkdownView
{
    /// <summary>
    /// WPF uses the first installed family in this comma list; inline code, code blocks and their
    /// text boxes share it.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Courier New");

    public static FrameworkElement Render(string md)
    {
        var stack = new StackPanel();
        // A null input renders as an empty panel, and CRLF is normalized so no line keeps a
        // trailing \r in its text.
        var lines = (md ?? "").Replace("\r\n", "\n").Split('\n');
        var para = new List<string>();

        // Trims each buffered line and joins them with single spaces, so soft-wrapped lines form
        // one paragraph: "a " and " b" become "a b". Every block branch calls this first so
        // paragraph text keeps its place before the block.
        void FlushPara()
        {
            if (para.Count == 0) return;
            stack.Children.Add(Text(string.Join(" ", para.Select(x => x.Trim())), 0, FontWeights.Normal, new Thickness(0, 2, 0, 6)));
            para.Clear();
        }

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];

            // Group 1 is the fence string (``` or ~~~) and group 2 an optional tag of word chars,
            // '-', '+', '#', '.'; "```PowerShell" yields lang "powershell".
            var fence = System.Text.RegularExpressions.Regex.Match(line, @"^\s*(```|~~~)\s*([\w\-\+#\.]*)\s*$");
            if (fence.Success)
            {
                FlushPara();
                string lang = fence.Groups[2].Value.ToLowerInvariant();
                string closer = fence.Groups[1].Value;
                var code = new List<string>();
                i++;
                // Collects lines until one whose trimmed start begins with the same fence string;
                // an unclosed fence consumes the rest of the input. The loop leaves i on the
                // closing line, so the for increment skips it.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith(closer)) { code.Add(lines[i]); i++; }
                string body = string.Join("\n", code);
                if (lang == "mermaid") stack.Children.Add(MermaidBlock(body));
                else stack.Children.Add(CodeBlock(body, lang));
                continue;
            }

            // One to six '#' followed by whitespace; "#Title" without a space stays paragraph
            // text.
            var h = System.Text.RegularExpressions.Regex.Match(line, @"^(#{1,6})\s+(.*)$");
            if (h.Success)
            {
                FlushPara();
                int level = h.Groups[1].Value.Length;
                // Closing hashes are stripped ("## Ziel ##" becomes "Ziel"); levels 1–3 get
                // 20/17/15 pt and 4–6 share 14 pt, with a larger top gap for levels 1 and 2.
                stack.Children.Add(Text(h.Groups[2].Value.Trim().TrimEnd('#').Trim(),
                    level == 1 ? 20 : level == 2 ? 17 : level == 3 ? 15 : 14,
                    FontWeights.SemiBold, new Thickness(0, level <= 2 ? 10 : 6, 0, 4)));
                continue;
            }

            // Three or more of the same '-', '*' or '_' alone on a line; tested before lists,
            // though "- - -" falls through to the list check.
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*(\-{3,}|\*{3,}|_{3,})\s*$"))
            { FlushPara(); stack.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) }); continue; }

            // A table needs a line starting with '|' and a following delimiter row such as
            // "|---|:--|"; the delimiter row is skipped by i += 2 and never stored.
            if (line.TrimStart().StartsWith("|") && i + 1 < lines.Length &&
                System.Text.RegularExpressions.Regex.IsMatch(lines[i + 1], @"^\s*\|?\s*:?-{2,}"))
            {
                FlushPara();
                var tbl = new List<string> { line };
                i += 2;
                while (i < lines.Length && lines[i].TrimStart().StartsWith("|")) { tbl.Add(lines[i]); i++; }
                // The loop stops on the first non-table line; stepping back lets the for increment
                // land on it instead of skipping it.
                i--;
                stack.Children.Add(Table(tbl));
                continue;
            }

            // Groups are leading indent, marker ("-", "*", "+", "1." or "1)") and item text.
            var li = System.Text.RegularExpressions.Regex.Match(line, @"^(\s*)([\-\*\+]|\d+[\.\)])\s+(.*)$");
            if (li.Success)
            {
                FlushPara();
                // Tabs count as four spaces and every two spaces add one level: "    - x" gives
                // depth 2 and a left margin of 8 + 2·16 = 40.
                int depth = li.Groups[1].Value.Replace("\t", "    ").Length / 2;
                // Numbered markers are shown with a dot ("3)" becomes "3."), bullets as "•"; the
                // marker column is 24 or 14 wide.
                string marker = char.IsDigit(li.Groups[2].Value[0]) ? li.Groups[2].Value.TrimEnd(')', '.') + "." : "•";
                var row = new DockPanel { Margin = new Thickness(8 + depth * 16, 1, 0, 1) };
                var mk = new TextBlock { Text = marker, Width = marker == "•" ? 14 : 24, Foreground = Theme.ForeMuted };
                DockPanel.SetDock(mk, Dock.Left);
                row.Children.Add(mk);
                string item = li.Groups[3].Value;
                // A task item "[x] fertig" renders as "☑ fertig" and "[ ] offen" as "☐ offen".
                // Each item is one line; a following unmarked line becomes paragraph text, not
                // part of the item.
                var chk = System.Text.RegularExpressions.Regex.Match(item, @"^\[( |x|X)\]\s+(.*)$");
                if (chk.Success) item = (chk.Groups[1].Value == " " ? "☐ " : "☑ ") + chk.Groups[2].Value;
                row.Children.Add(Text(item, 0, FontWeights.Normal, new Thickness(0)));
                stack.Children.Add(row);
                continue;
            }

            if (line.TrimStart().StartsWith(">"))
            {
                FlushPara();
                var q = new List<string>();
                // Consecutive quote lines merge into one wrapped text; every leading '>' is
                // trimmed, so ">> a" flattens to "a".
                while (i < lines.Length && lines[i].TrimStart().StartsWith(">"))
                { q.Add(lines[i].TrimStart().TrimStart('>').Trim()); i++; }
                // Same step back as for tables, so the first non-quote line is still processed.
                i--;
                var box = new Border { BorderBrush = Theme.Accent, BorderThickness = new Thickness(3, 0, 0, 0),
                                       Padding = new Thickness(10, 2, 4, 2), Margin = new Thickness(0, 2, 0, 6) };
                box.Child = Text(string.Join(" ", q), 0, FontWeights.Normal, new Thickness(0));
                stack.Children.Add(box);
                continue;
            }

            // A blank line only ends the current paragraph; it adds no element.
            if (string.IsNullOrWhiteSpace(line)) { FlushPara(); continue; }
            para.Add(line);
        }
        FlushPara();
        return stack;
    }

    /// <summary>
    /// A size of 0 keeps the inherited font size, which paragraphs, list items, quotes and cells
    /// use.
    /// </summary>
    private static TextBlock Text(string s, double size, FontWeight weight, Thickness margin)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = weight, Margin = margin };
        if (size > 0) tb.FontSize = size;
        Inline(tb.Inlines, s);
        return tb;
    }

    private static void Inline(InlineCollection target, string s)
    {
        // Alternatives in order: **bold**, __bold__, `code`, [text](http/https URL) with the URL
        // in group 2, *italic* and _italic_. Single markers must not touch word characters
        // outside, so snake_case names stay plain. Matches don't overlap and their inner text is
        // one plain run, so formats don't nest.
        var rx = new System.Text.RegularExpressions.Regex(
            @"(\*\*[^*]+\*\*|__[^_]+__|`[^`]+`|\[[^\]]+\]\((https?://[^)\s]+)\)|(?<![\w*])\*[^*\s][^*]*\*(?!\w)|(?<!\w)_[^_\s][^_]*_(?!\w))");
        int pos = 0;
        foreach (System.Text.RegularExpressions.Match m in rx.Matches(s))
        {
            // Text between matches, and after the last one, is added unformatted.
            if (m.Index > pos) target.Add(new Run(s[pos..m.Index]));
            string v = m.Value;
            if (v.StartsWith("**") || v.StartsWith("__"))
                target.Add(new Bold(new Run(v[2..^2])));
            else if (v.StartsWith("`"))
                target.Add(new Run(v[1..^1]) { FontFamily = Mono, Background = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)) });
            else if (v.StartsWith("["))
            {
                // Link text runs up to the first ']'.
                string text = v[1..v.IndexOf(']')];
                string url = m.Groups[2].Value;
                var link = new Hyperlink(new Run(text)) { ToolTip = Lang.F("{0} – öffnet im Browser", url) };
                // Opens the URL through the shell; a failure is logged instead of thrown into the
                // UI.
                link.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { Log.Write("Link: " + ex.Message); } };
                target.Add(link);
            }
            else
                target.Add(new Italic(new Run(v[1..^1])));
            pos = m.Index + m.Length;
        }
        if (pos < s.Length) target.Add(new Run(s[pos..]));
    }

    private static FrameworkElement Table(List<string> rows)
    {
        var cols = SplitCells(rows[0]);
        var g = new System.Windows.Controls.Grid { Margin = new Thickness(0, 4, 0, 8) };
        // Columns are the widest row, so ragged rows are padded with empty cells: a 2-cell header
        // and a 3-cell row give 3 columns.
        int colCount = Math.Max(cols.Count, rows.Skip(1).Select(r => SplitCells(r).Count).DefaultIfEmpty(0).Max());
        for (int c = 0; c < colCount; c++) g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        for (int r = 0; r < rows.Count; r++)
        {
            g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            var cells = SplitCells(rows[r]);
            for (int c = 0; c < colCount; c++)
            {
                // Row 0 is the header: semibold on a tinted background.
                var tb = Text(c < cells.Count ? cells[c] : "", 0, r == 0 ? FontWeights.SemiBold : FontWeights.Normal, new Thickness(0));
                // Caps cell width so long text wraps instead of widening the table.
                tb.MaxWidth = 420;
                // Cells draw only right and bottom lines; the outer border adds top and left, so
                // no line is doubled.
                var cell = new Border { Child = tb, Padding = new Thickness(8, 3, 8, 3),
                    BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 0, 1, 1),
                    Background = r == 0 ? new SolidColorBrush(Color.FromArgb(30, 128, 128, 128)) : null };
                System.Windows.Controls.Grid.SetRow(cell, r);
                System.Windows.Controls.Grid.SetColumn(cell, c);
                g.Children.Add(cell);
            }
        }
        var outer = new Border { BorderBrush = Theme.Line, BorderThickness = new Thickness(1, 1, 0, 0),
                                 HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                 Child = new ScrollViewer { Content = g, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                                                            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled },
                                 Margin = new Thickness(0, 4, 0, 8) };
        return outer;
    }

    /// <summary>
    /// Strips at most one outer pipe on each side before splitting: "| a | b |" gives ["a", "b"],
    /// while "||" gives one empty cell.
    /// </summary>
    internal static List<string> SplitCells(string r)
    {
        string t = r.Trim();
        if (t.StartsWith("|")) t = t[1..];
        if (t.EndsWith("|")) t = t[..^1];
        return t.Split('|').Select(c => c.Trim()).ToList();
    }

    private static Button SmallButton(string text, string tip, Action a)
    {
        var b = new Button { Content = text, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0),
                             ToolTip = tip, FontSize = 12 };
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>
    /// An empty or unknown tag saves as .txt.
    /// </summary>
    private static string Ext(string lang) => lang switch
    {
        "powershell" or "ps" or "ps1" or "pwsh" => ".ps1",
        "sh" or "bash" or "shell" => ".sh",
        "json" => ".json",
        "yml" or "yaml" => ".yml",
        "sql" => ".sql",
        "xml" => ".xml",
        "cmd" or "bat" => ".cmd",
        "csv" => ".csv",
        _ => ".txt"
    };

    /// <summary>
    /// A given note replaces the script warning in the header line.
    /// </summary>
    public static FrameworkElement CodeBlock(string code, string lang, string? note = null)
    {
        var box = new DockPanel();
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        btns.Children.Add(SmallButton(Lang.T("Kopieren"), Lang.T("Code in die Zwischenablage kopieren"),
            () => CopyText.Copy(code)));
        btns.Children.Add(SmallButton(Lang.T("Speichern …"), Lang.T("Als Datei speichern (wird nicht ausgeführt)"), () =>
        {
            // Save dialog suggests "ki-vorschlag" plus the extension from the tag, e.g. ".ps1" for
            // "pwsh".
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = "ki-vorschlag" + Ext(lang), Filter = "Alle Dateien|*.*" };
            if (dlg.ShowDialog() == true)
                try { System.IO.File.WriteAllText(dlg.FileName, code, new System.Text.UTF8Encoding(Ext(lang) == ".ps1")); }
                catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, Lang.T("Speichern")); }
        }));
        DockPanel.SetDock(btns, Dock.Right);
        bar.Children.Add(btns);
        // Script tags (PowerShell, shell, cmd/bat) add a note that the code is only a suggestion
        // and not run by the app.
        bool exec = Ext(lang) is ".ps1" or ".sh" or ".cmd";
        bar.Children.Add(new TextBlock { Text = (lang.Length > 0 ? lang : "Text") + (note != null ? " · " + note : (exec ? Lang.T(" · Vorschlag – vor dem Ausführen prüfen, wird von der App nicht ausgeführt") : "")),
            Foreground = Theme.ForeMuted, FontSize = 11.5, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        DockPanel.SetDock(bar, Dock.Top);
        box.Children.Add(bar);

        // A read-only TextBox keeps the code selectable; no wrapping, a horizontal scroll bar
        // instead.
        box.Children.Add(new TextBox { Text = code, IsReadOnly = true, FontFamily = Mono, FontSize = 12.5,
                                       TextWrapping = TextWrapping.NoWrap, AcceptsReturn = true,
                                       BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
                                       HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                                       VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                                       Padding = new Thickness(2) });
        var outer = new Border { Child = box, Padding = new Thickness(10, 6, 10, 8), Margin = new Thickness(0, 4, 0, 8),
                                 CornerRadius = new CornerRadius(6), BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                                 Background = new SolidColorBrush(Color.FromArgb(22, 128, 128, 128)) };
        return outer;
    }

    /// <summary>Zeichnet ein unterstütztes Mermaid-Diagramm inkl. „Als Bild speichern“;
    /// nicht unterstützte Diagrammtypen fallen auf den Quelltext zurück.</summary>
    private static FrameworkElement MermaidBlock(string src)
    {
        var g = MermaidGraph.Parse(src);
        // A null graph or one without nodes falls back to the source view with an explanatory
        // note.
        if (g == null || g.Nodes.Count == 0)
            return CodeBlock(src, "mermaid", Lang.T("Diagrammtyp nicht darstellbar – Quelltext (z. B. in mermaid.live einfügen)"));
        // The same canvas instance is shown here and later rendered by SavePng.
        FrameworkElement canvas = MermaidGraph.Draw(g);
        var box = new DockPanel();
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        btns.Children.Add(SmallButton(Lang.T("Quelltext kopieren"), Lang.T("Mermaid-Quelltext kopieren"), () => CopyText.Copy(src)));
        // The button captures the canvas shown in the view, so the PNG matches what is on screen.
        btns.Children.Add(SmallButton(Lang.T("Als Bild …"), Lang.T("Diagramm als PNG speichern"), () => SavePng(canvas)));
        DockPanel.SetDock(btns, Dock.Right);
        bar.Children.Add(btns);
        // The header counts the parsed nodes and edges, filled into the localized format string.
        bar.Children.Add(new TextBlock { Text = Lang.F("Diagramm · {0} Knoten, {1} Verbindungen", g.Nodes.Count, g.Edges.Count),
            Foreground = Theme.ForeMuted, FontSize = 11.5, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        DockPanel.SetDock(bar, Dock.Top);
        box.Children.Add(bar);
        box.Children.Add(new ScrollViewer { Content = canvas,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            MaxHeight = 900 });
        return new Border { Child = box, Padding = new Thickness(10, 6, 10, 8), Margin = new Thickness(0, 4, 0, 8),
            CornerRadius = new CornerRadius(6), BorderBrush = Theme.Line, BorderThickness = new Thickness(1) };
    }

    private static void SavePng(FrameworkElement el)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = "ki-diagramm.png", Filter = "PNG|*.png" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Measuring with unbounded space and arranging at the desired size gives
            // ActualWidth/Height the full diagram size, not the clipped viewer size.
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            el.Arrange(new Rect(el.DesiredSize));
            // Double pixel size at 192 DPI (2 × 96) keeps the layout size but doubles resolution:
            // 300×200 units become 600×400 pixels.
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(el.ActualWidth * 2), (int)Math.Ceiling(el.ActualHeight * 2),
                192, 192, System.Windows.Media.PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The theme background is painted first so transparent areas of the diagram are
                // not transparent in the PNG.
                dc.DrawRectangle(Theme.Back, null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
                // A VisualBrush draws the element's current rendering into the same rectangle.
                dc.DrawRectangle(new VisualBrush(el), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            }
            rtb.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // File.Create overwrites an existing file; the using disposes the stream after the
            // encoder writes it.
            using var fs = System.IO.File.Create(dlg.FileName);
            enc.Save(fs);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, Lang.T("Bild speichern")); }
    }
}
