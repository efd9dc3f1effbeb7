using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using PrileLia.Core.Pdfium;
using static PrileLia.Core.Pdfium.Native;

namespace PrileLia.Core.Text;

/// <summary>Editable view of a page's own text — existing blocks read from text
/// objects, and the object-level edit operations that keep a page's content the
/// page's. Used by the layout editor to modify what's *there* instead of
/// burying it under an overlay and an editable copy of the same words.</summary>
public static class PageObjects
{
    /// <summary>One run of text: paragraphs are runs of lines that share a style,
    /// a left edge and a baseline pitch; everything else starts its own run.</summary>
    public static IReadOnlyList<TextBlock> GetTextBlocks(PdfDocument doc, int pageIndex)
    {
        var lines = PageText.Read(doc, pageIndex).Where(l => !l.Invisible).ToList();
        var wanted = lines.SelectMany(l => l.Visual.Where(u => !u.IsSpace && u.Object >= 0).Select(u => u.Object)).ToHashSet();
        var styles = doc.WithPage(pageIndex, page =>
        {
            var map = new Dictionary<int, Style>();
            foreach (var idx in wanted)
            {
                var obj = FPDFPage_GetObject(page, idx);
                if (obj == nint.Zero) continue;
                FPDFPageObj_GetMatrix(obj, out var m);
                FPDFTextObj_GetFontSize(obj, out var pdfFont);
                // The effective size is the font size scaled by the square root of the matrix
                // determinant. A matrix with a=2 and d=2 gives a scale of 2, so a 6 pt font reads
                // as 12 pt. A degenerate matrix gives 0 and falls back to a scale of 1.
                double scale = Math.Sqrt(Math.Abs(m.a * m.d - m.b * m.c));
                var font = FPDFTextObj_GetFont(obj);
                var name = FontName(font);
                int weight = FPDFFont_GetWeight(font);
                int flags = FPDFFont_GetFlags(font);
                FPDFPageObj_GetFillColor(obj, out uint r, out uint g, out uint b, out uint alpha);
                // Bit value 64 is the Italic flag of a PDF font descriptor. Names containing
                // Italic or Oblique also count as italic, because the flag is often unset.
                map[idx] = new Style(name, IsBold(name, weight), (flags & (1 << 6)) != 0
                        || name.Contains("Italic", System.StringComparison.OrdinalIgnoreCase)
                        || name.Contains("Oblique", System.StringComparison.OrdinalIgnoreCase),
                    new Rgba((byte)r, (byte)g, (byte)b, (byte)alpha),
                    Math.Max(1, pdfFont * (scale > 0 ? scale : 1)));
            }
            return map;
        });

        Style StyleOf(IEnumerable<TextLine> ls, double size)
        {
            var counts = new Dictionary<Style, int>();
            foreach (var u in ls.SelectMany(l => l.Visual).Where(u => !u.IsSpace && u.Object >= 0))
                if (styles.TryGetValue(u.Object, out var s)) counts[s] = counts.GetValueOrDefault(s) + u.Text.Length;
            // The style covering the most characters wins. With no styled glyphs, the fallback is
            // black Arial at the line's size.
            return counts.Count > 0 ? counts.MaxBy(kv => kv.Value).Key : new Style("Arial", false, false, Rgba.Black, size);
        }
        var lineStyle = lines.ToDictionary(l => l, l => StyleOf(new[] { l }, l.Size));

        var runs = new List<List<TextLine>>();
        // Lines go top to bottom, and each joins the latest run whose last line fits. A run that
        // is not the most recent can still take the line, so interleaved columns stay apart.
        foreach (var line in lines.OrderBy(l => l.Baseline))
        {
            var st = lineStyle[line];
            var cand = StartsItem(line.Text) ? null : runs.LastOrDefault(b =>
            {
                var prev = b[^1]; var ps = lineStyle[prev];
                double pitch = line.Baseline - prev.Baseline;
                // All must hold. The sizes differ by under 12%, and the style matches. The pitch
                // lies between 0.5 and 2 sizes (5 to 20 at size 10). The horizontal gap is at most
                // half a size. Once a run has two lines, the pitch stays within 0.25 size of the
                // previous one.
                return Math.Abs(prev.Size - line.Size) < 0.12 * line.Size
                    && ps.Bold == st.Bold && ps.Italic == st.Italic && ps.Font == st.Font
                    && pitch > 0.5 * line.Size && pitch < 2.0 * line.Size
                    && prev.RightToLeft == line.RightToLeft
                    && Math.Min(prev.Right, line.Right) - Math.Max(prev.Left, line.Left) > -0.5 * line.Size
                    && (b.Count < 2 || Math.Abs(pitch - (b[^1].Baseline - b[^2].Baseline)) < 0.25 * line.Size);
            });
            if (cand != null) cand.Add(line); else runs.Add([line]);
        }

        var blocks = new List<TextBlock>();
        foreach (var run in runs)
        {
            var st = StyleOf(run, run[0].Size);
            bool rtl = run[0].RightToLeft;
            // The anchor is the edge where full lines end: the furthest right edge for
            // left-to-right text, and the furthest left edge for right-to-left text.
            double anchor = rtl ? run.Min(l => l.Left) : run.Max(l => l.Right);
            var sb = new StringBuilder();
            for (int i = 0; i < run.Count; i++)
            {
                if (i > 0)
                {
                    var prev = run[i - 1];
                    // A previous line ending more than 2.5 sizes short of the anchor is taken as a
                    // paragraph end. At size 10, an anchor of 500 and a right edge of 470 leave a
                    // gap of 30, which is over 25 and gives a newline.
                    bool indent = rtl ? prev.Left - anchor > 2.5 * prev.Size : anchor - prev.Right > 2.5 * prev.Size;
                    sb.Append(indent ? '\n' : ' ');
                }
                sb.Append(run[i].Text.Trim());
            }
            // The box spans both the line box and the ink, so ascenders and descenders poking out
            // of the line stay inside.
            var box = PageText.Union(run.Select(l => new DisplayRect(l.Left, Math.Min(l.Top, l.Ink.Y), l.Right - l.Left,
                Math.Max(l.Bottom, l.Ink.Bottom) - Math.Min(l.Top, l.Ink.Y))));
            // The average baseline pitch: baselines 100, 114 and 128 give 28 / 2 = 14. A single
            // line has none.
            double? leading = run.Count < 2 ? null : (run[^1].Baseline - run[0].Baseline) / (run.Count - 1);
            blocks.Add(new TextBlock
            {
                Page = pageIndex,
                ObjectIndices = run.SelectMany(l => l.Objects).Distinct().ToList(),
                Box = box,
                FirstBaseline = run[0].Baseline,
                Text = sb.ToString().Trim(),
                FontFamily = MapFamily(st.Font, rtl),
                FontSize = Math.Round(st.Size * 2) / 2,
                Bold = st.Bold,
                Italic = st.Italic,
                Color = st.Color,
                RightToLeft = rtl,
                Align = TextAlign.Start,
                Lines = run.Count,
                LineHeight = leading,
            });
        }
        return blocks;
    }

    /// <summary>
    /// A line starting a list item never joins the run above. Such a line starts with up to three
    /// Latin or Arabic-Indic digits followed by ".", ")" or "-", a bullet or dash followed by a
    /// space, or a letter marker like "a) ".
    /// </summary>
    private static bool StartsItem(string text) => Regex.IsMatch(text.TrimStart(),
        @"^([0-9٠-٩]{1,3}[.)\-]|[•▪●◦\-–]\s|\(?[a-zA-Zأ-ي]\)\s)");


    private static bool IsBold(string name, int weight)
    {
        string n = name.ToLowerInvariant();
        // Name keywords win over the numeric weight. The weight of 600 or more decides only when
        // the name says neither.
        if (n.Contains("bold") || n.Contains("black") || n.Contains("heavy") || n.Contains("semibold") || n.Contains("demi")) return true;
        if (n.Contains("regular") || n.Contains("light") || n.Contains("book") || n.Contains("roman")
            || n.Contains("medium") || n.Contains("thin")) return false;
        return weight >= 600;
    }


    private static string FontName(nint font)
    {
        // The first call returns the buffer size including the terminating NUL, so a size of 1 or
        // less means an empty name.
        nuint need = FPDFFont_GetBaseFontName(font, null, 0);
        if (need <= 1) return "";
        var buf = new byte[need];
        FPDFFont_GetBaseFontName(font, buf, need);
        // Drops the terminating NUL.
        return Encoding.UTF8.GetString(buf, 0, (int)need - 1);
    }


    /// <summary>A PDF font's designer name mapped to a Windows family — by matching
    /// the real family list (PDF names come padded with foundry words) and
    /// by the usual metric clones, with a script fallback for the rest.</summary>
    public static string MapFamily(string pdfName, bool arabic = false)
    {
        string n = pdfName;
        int plus = n.IndexOf('+');
        if (plus > 0 && plus <= 7) n = n[(plus + 1)..]; // six-letter subset tag
        // Keeps only the family part, so "Arial-BoldMT" and "Arial,Bold" both become "Arial".
        foreach (char sep in new[] { '-', ',' })
        {
            int cut = n.IndexOf(sep);
            if (cut > 0) n = n[..cut];
        }
        // Removes these markers anywhere in the name, so "TimesNewRomanPSMT" becomes
        // "TimesNewRoman".
        n = n.Replace("MT", "").Replace("PS", "").Trim();

        var installed = Fonts.SystemFontFamilies.Select(f => f.Source)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // Returns the installed family with its own casing, not the casing of the requested name.
        string? Pick(params string[] names) =>
            names.FirstOrDefault(n2 => installed.Contains(n2))
            is { } hit ? installed.First(f => f.Equals(hit, System.StringComparison.OrdinalIgnoreCase)) : null;

        // Splits camel case, so "TimesNewRoman" also matches "Times New Roman".
        string spaced = Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ");
        if (Pick(n, spaced) is { } exact) return exact;
        string low = n.ToLowerInvariant();
        if (arabic)
        {
            if (low.Contains("naskh") || low.Contains("amiri") || low.Contains("traditional")
                || low.Contains("lotus") || low.Contains("mudir"))
                return Pick("Simplified Arabic", "Traditional Arabic", "Arial") ?? "Arial";
            if (low.Contains("kufi") || low.Contains("cairo") || low.Contains("tajawal") || low.Contains("sans"))
                return Pick("Dubai", "Segoe UI", "Arial") ?? "Arial";
            if (low.Contains("tahoma")) return "Tahoma";
        }
        // Latin metric families: clones for the PDF-14 names
        if (low.Contains("liberationserif") || low.Contains("timesnewroman") || low is "times" or "times-roman" || low.Contains("tinos"))
            return Pick("Times New Roman") ?? "Arial";
        if (low.Contains("liberationmono") || low.Contains("courier") || low.Contains("cousine")) return Pick("Courier New") ?? "Arial";
        if (low.Contains("calibri") || low.Contains("carlito")) return Pick("Calibri") ?? "Arial";
        if (low.Contains("cambria") || low.Contains("caladea")) return Pick("Cambria") ?? "Times New Roman";
        // Any unrecognised or uninstalled name ends up as Arial.
        return "Arial";
    }


    private sealed record Style(string Font, bool Bold, bool Italic, Rgba Color, double Size);

    /// <summary><paramref name="newBox"/>: where the block should land. Resizing
    /// the frame re-wraps the words into it; a plain move keeps the wrapping.
    /// <paramref name="boxId"/> is passed on to <see cref="PdfTextWriter.Add"/>.</summary>
    public static void ReplaceBlock(PdfDocument doc, TextBlock block, TextSpec spec,
        DisplayRect? newBox = null, string? boxId = null)
    {
        // The old objects are removed first. Blank replacement text therefore just deletes the
        // block.
        RemoveObjects(doc, block.Page, block.ObjectIndices);
        if (string.IsNullOrWhiteSpace(spec.Text)) return;
        bool rtl = spec.RightToLeft ?? TextLayout.IsRtl(spec.Text);
        // Carries the source leading only when the spacing is still the default 1.0 and the
        // leading is plausible. At size 10 with a leading of 14, the spacing becomes 14 / 12 ≈
        // 1.167.
        if (block.LineHeight is { } leading && Math.Abs(spec.LineSpacing - 1.0) < 0.001
            && leading > spec.Size * 0.8)
            spec = spec with { LineSpacing = leading / (spec.Size * 1.2) };

        var box = newBox ?? block.Box;
        // A width change of over half a unit counts as a resize, and the text re-wraps with a
        // width of at least two font sizes. A pure move keeps the wrapping.
        if (newBox is { } nb && Math.Abs(nb.W - block.Box.W) > 0.5)
            spec = spec with { MaxWidth = Math.Max(nb.W, spec.Size * 2) }; // wrap to the new frame

        var single = block.Lines <= 1 && !spec.Text.Contains('\n');
        TextLayoutResult res = TextLayout.Layout(
            single && spec.MaxWidth is null ? spec : spec with { MaxWidth = spec.MaxWidth ?? Math.Max(box.W, spec.Size * 2) });
        // single-line blocks keep the source's own anchor edge and pitch;
        // wrapped text keeps its left edge
        double x0 = single && spec.MaxWidth is null ? (rtl ? box.Right - res.Width : box.X) : box.X;
        // Keeps the first baseline's distance from the block top. With an old box top of 100 and a
        // baseline of 112, a new top of 200 puts the baseline at 212, minus the layout's own
        // baseline offset.
        double y0 = block.FirstBaseline - block.Box.Y + box.Y - res.Baseline;
        var writer = new PdfTextWriter(doc, block.Page);
        writer.Add(res, x0, y0, 1, false, id: boxId);
        writer.Commit();
    }

    /// <summary>Deletes page objects by index, highest index first.</summary>
    public static void RemoveObjects(PdfDocument doc, int pageIndex, IEnumerable<int> indices)
        => doc.WithPage(pageIndex, page =>
        {
            // Handles are looked up and collected before any removal, and removal runs from the
            // highest index down, because removing an object shifts the indices of every object
            // after it. Duplicates are dropped first, and an object is destroyed only when the
            // page actually gave it up.
            foreach (nint h in indices.Distinct().OrderByDescending(i => i).Select(i => FPDFPage_GetObject(page, i)).Where(h => h != nint.Zero).ToList())
                if (FPDFPage_RemoveObject(page, h) != 0) FPDFPageObj_Destroy(h);
            FPDFPage_GenerateContent(page);
        });

    /// <summary>Every editable unit of the page: placed images, Form XObjects and
    /// vector paths in content order, skipping page-sized and tiny objects,
    /// followed by the text runs.</summary>
    public static IReadOnlyList<PageItem> GetItems(PdfDocument doc, int pageIndex)
    {
        var textBlocks = GetTextBlocks(doc, pageIndex);
        var inText = textBlocks.SelectMany(b => b.ObjectIndices).ToHashSet();
        var items = new List<PageItem>();
        doc.WithPage(pageIndex, page =>
        {
            var geo = PdfDocument.PageGeometryOf(page);
            int count = FPDFPage_CountObjects(page);
            for (int i = 0; i < count; i++)
            {
                if (inText.Contains(i)) continue;
                nint obj = FPDFPage_GetObject(page, i);
                int type = FPDFPageObj_GetType(obj);
                PageItemKind? kind = type switch
                {
                    FPDF_PAGEOBJ_IMAGE => PageItemKind.Image,
                    FPDF_PAGEOBJ_FORM => FormHasImage(obj) ? PageItemKind.Group : PageItemKind.Shape,
                    FPDF_PAGEOBJ_PATH => PageItemKind.Shape,
                    _ => null,
                };
                if (kind is null) continue;
                FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t);
                var box = geo.ToDisplay(l, b, r, t);
                // Objects covering at least 97% of the page in both directions are taken as
                // backgrounds and skipped.
                if (box.W >= geo.Width * 0.97 && box.H >= geo.Height * 0.97) continue;
                // Only objects tiny in both directions are skipped, so a hairline rule stays
                // selectable.
                if (box.W < 0.5 && box.H < 0.5) continue;
                bool filled = true;
                // If the draw mode cannot be read, the path is treated as filled.
                if (type == FPDF_PAGEOBJ_PATH && FPDFPath_GetDrawMode(obj, out int fillMode, out _) != 0)
                    filled = fillMode != FPDF_FILLMODE_NONE;
                items.Add(new PageItem(pageIndex, kind.Value, [i], box, null, filled));
            }
        });
        // text runs follow the page's other objects
        items.AddRange(textBlocks.Select(b => new PageItem(pageIndex, PageItemKind.Text, b.ObjectIndices, b.Box, b, true)));
        return items;
    }

    internal static int Rank(PageItem i) => i.Kind switch { PageItemKind.Text => 0, PageItemKind.Image => 1, PageItemKind.Group => 2, _ => 3 };

    private static bool FormHasImage(nint form)
    {
        int count = FPDFFormObj_CountObjects(form);
        for (uint i = 0; i < count; i++)
        {
            nint o = FPDFFormObj_GetObject(form, i);
            int t = FPDFPageObj_GetType(o);
            if (t == FPDF_PAGEOBJ_IMAGE) return true;
            if (t == FPDF_PAGEOBJ_FORM && FormHasImage(o)) return true;
        }
        return false;
    }

    /// <summary>The first item under a point, in the order of <see cref="ItemsAt"/>.</summary>
    public static PageItem? HitItem(IReadOnlyList<PageItem> items, double x, double y, double tolerance = 2)
        => ItemsAt(items, x, y, tolerance).FirstOrDefault();

    /// <summary>Every item under a click point: text first, then images, groups
    /// and shapes; within a kind smaller before larger and later-drawn before
    /// earlier. Callers step down the stack as the top item is deleted.</summary>
    public static IReadOnlyList<PageItem> ItemsAt(IReadOnlyList<PageItem> items, double x, double y, double tolerance = 2)
    {
        var hits = new List<(PageItem item, int order)>();
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // Shapes get at least 3 units of slack so thin lines can be clicked.
            double tol = it.Kind == PageItemKind.Shape ? Math.Max(tolerance, 3) : tolerance;
            if (!it.Box.Inflate(tol).Contains(x, y)) continue;
            // an unfilled big box is a table grid — clicking its inside means
            // "not in this grid", not this outline; its own borders stay clickable
            if (it.Kind == PageItemKind.Shape && !it.Filled && it.Box.W > 2 * tol && it.Box.H > 2 * tol
                && Math.Min(Math.Min(Math.Abs(x - it.Box.X), Math.Abs(x - it.Box.Right)),
                    Math.Min(Math.Abs(y - it.Box.Y), Math.Abs(y - it.Box.Bottom))) > tol)
                continue;
            hits.Add((it, i));
        }
        // Kind rank first, then the smaller area, then the later content index.
        return hits.OrderBy(u => Rank(u.item)).ThenBy(u => u.item.Box.W * u.item.Box.H).ThenByDescending(u => u.order)
            .Select(u => u.item).ToList();
    }

    /// <summary>Transforms objects so the region <paramref name="from"/> lands on
    /// <paramref name="to"/> — scaled by the ratio of the two boxes and moved by
    /// their offset, so a move/resize of an item is one call.</summary>
    public static void TransformObjects(PdfDocument doc, int pageIndex, IReadOnlyList<int> indices,
        DisplayRect from, DisplayRect to)
        => doc.WithPage(pageIndex, page =>
        {
            var geo = PdfDocument.PageGeometryOf(page);
            var (fl, fb, fr, ft) = geo.ToPage(from);
            var (tl, tb, tr, tt) = geo.ToPage(to);
            // The matrix maps the from box onto the to box. From 100..200 to 150..350 gives sx = 2
            // and an offset of 150 - 200 = -50, so 100 lands on 150 and 200 lands on 350.
            double sx = (tr - tl) / Math.Max(1e-6, fr - fl);
            double sy = (tt - tb) / Math.Max(1e-6, ft - fb);
            // A zero-width or zero-height source would make the ratio meaningless, so that axis
            // keeps a scale of 1 and is only moved.
            if (!double.IsFinite(sx) || Math.Abs(fr - fl) < 1e-6) sx = 1;
            if (!double.IsFinite(sy) || Math.Abs(ft - fb) < 1e-6) sy = 1;
            foreach (int i in indices.Distinct())
            {
                nint obj = FPDFPage_GetObject(page, i);
                if (obj != nint.Zero) FPDFPageObj_Transform(obj, sx, 0, 0, sy, tl - fl * sx, tb - fb * sy);
            }
            FPDFPage_GenerateContent(page);
        });

    /// <summary>Every image placed directly on the page, with its display bounds.</summary>
    public static IReadOnlyList<PageImage> GetImages(PdfDocument doc, int pageIndex)
        => doc.WithPage(pageIndex, page =>
        {
            var geo = PdfDocument.PageGeometryOf(page);
            var list = new List<PageImage>();
            // Only top-level objects are checked, so images nested in forms are not listed.
            void Walk(nint obj, int index)
            {
                if (FPDFPageObj_GetType(obj) == FPDF_PAGEOBJ_IMAGE)
                {
                    FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t);
                    list.Add(new PageImage(pageIndex, index, geo.ToDisplay(l, b, r, t)));
                }
            }
            int count = FPDFPage_CountObjects(page);
            for (int i = 0; i < count; i++) Walk(FPDFPage_GetObject(page, i), i);
            return list;
        });

    /// <summary>Moves and stretches one object from its current display rect to
    /// a target one. Only the matrix changes; the object's data stays as it is.</summary>
    public static void SetBounds(PdfDocument doc, int pageIndex, int objectIndex, DisplayRect current, DisplayRect target)
        => doc.WithPage(pageIndex, page =>
        {
            var geo = PdfDocument.PageGeometryOf(page);
            nint obj = FPDFPage_GetObject(page, objectIndex);
            if (obj == nint.Zero) return;
            var (cl, cb, cr, ct) = geo.ToPage(current);
            var (tl, tb, tr, tt) = geo.ToPage(target);
            // An axis with no extent, such as a hairline rule's height, is moved but not scaled.
            double sx = cr - cl > 1e-6 ? (tr - tl) / (cr - cl) : 1;
            double sy = ct - cb > 1e-6 ? (tt - tb) / (ct - cb) : 1;
            FPDFPageObj_Transform(obj, sx, 0, 0, sy, tl - cl * sx, tb - cb * sy);
            FPDFPage_GenerateContent(page);
        });

    public static bool IsBlank(PdfDocument doc, int pageIndex)
        => doc.WithPage(pageIndex, page => FPDFPage_CountObjects(page) == 0);
}
