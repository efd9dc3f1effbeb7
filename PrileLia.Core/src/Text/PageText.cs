using System.Text;
using PrileLia.Core.Pdfium;
using static PrileLia.Core.Pdfium.Native;

namespace PrileLia.Core.Text;

/// <summary>A page's text layer as display-space lines, read through PDFium's text page.</summary>
public static class PageText
{
    /// <summary>
    /// The page's lines, top to bottom (then left to right). PDFium gives the characters in reading
    /// order and ends each of its lines with a generated CR LF; those breaks cut the lines here.
    /// Runs under the engine lock, so any thread may call it.
    /// </summary>
    public static IReadOnlyList<TextLine> Read(PdfDocument doc, int page) => doc.WithPage(page, p =>
    {
        var geo = PdfDocument.PageGeometryOf(p);
        // Handle → page-object index; text inside form XObjects has no top-level index and gets -1.
        var index = new Dictionary<nint, int>();
        for (int i = FPDFPage_CountObjects(p) - 1; i >= 0; i--) index[FPDFPage_GetObject(p, i)] = i;
        var objects = new Dictionary<nint, Run>();
        var lines = new List<TextLine>();
        var cur = new List<(TextUnit Unit, DisplayRect? Ink, Run? Run)>();
        nint tp = FPDFText_LoadPage(p);
        try
        {
            int n = FPDFText_CountChars(tp);
            for (int i = 0; i < n; i++)
            {
                uint u = FPDFText_GetUnicode(tp, i);
                if (u is '\r' or '\n') { Flush(lines, cur); continue; }
                nint o = FPDFText_GetTextObject(tp, i);
                Run? run = null;
                if (o != 0 && !objects.TryGetValue(o, out run))
                    objects[o] = run = Describe(o, geo, index.GetValueOrDefault(o, -1));
                // Visible text and an invisible (OCR) layer never share a line, so callers can drop the layer.
                if (run != null && cur.LastOrDefault(c => c.Run != null).Run is { } last && last.Invisible != run.Invisible)
                    Flush(lines, cur);
                string text = Rune.IsValid(u) ? char.ConvertFromUtf32((int)u) : "\uFFFD";
                FPDFText_GetLooseCharBox(tp, i, out var lb);
                FPDFText_GetCharBox(tp, i, out double l, out double r, out double b, out double t);
                bool space = string.IsNullOrWhiteSpace(text);
                cur.Add((new TextUnit
                {
                    Text = text, IsSpace = space, Object = run?.Index ?? -1,
                    Box = geo.ToDisplay(lb.left, lb.bottom, lb.right, lb.top),
                }, space || r <= l ? null : geo.ToDisplay(l, b, r, t), run));
            }
            Flush(lines, cur);
        }
        finally { FPDFText_ClosePage(tp); }
        return lines.OrderBy(l => l.Baseline).ThenBy(l => l.Left).ToList();
    });

    /// <summary>Bounding box of the rectangles; an empty rectangle when there are none.</summary>
    public static DisplayRect Union(IEnumerable<DisplayRect> rects)
    {
        double l = double.MaxValue, t = double.MaxValue, r = double.MinValue, b = double.MinValue;
        foreach (var x in rects)
        { l = Math.Min(l, x.X); t = Math.Min(t, x.Y); r = Math.Max(r, x.Right); b = Math.Max(b, x.Bottom); }
        return l > r ? default : new DisplayRect(l, t, r - l, b - t);
    }

    /// <summary>What a line needs from one text object: its index, display baseline, size and render mode.</summary>
    private sealed record Run(int Index, double Baseline, double Size, bool Invisible);

    private static Run Describe(nint obj, PageGeometry geo, int index)
    {
        FPDFPageObj_GetMatrix(obj, out var m);
        FPDFTextObj_GetFontSize(obj, out float size);
        // Sized like PageObjects does: font size times the matrix scale. The matrix origin lies on
        // the object's baseline.
        double scale = Math.Sqrt(Math.Abs(m.a * m.d - m.b * m.c));
        return new Run(index, geo.ToDisplay(m.e, m.f).Y, size * (scale > 0 ? scale : 1),
            FPDFTextObj_GetTextRenderMode(obj) == FPDF_TEXTRENDERMODE_INVISIBLE);
    }

    /// <summary>Turns the characters gathered in reading order into a line and starts the next one.</summary>
    private static void Flush(List<TextLine> lines, List<(TextUnit Unit, DisplayRect? Ink, Run? Run)> cur)
    {
        // A line of only spaces carries nothing to select or search.
        if (cur.All(c => c.Unit.IsSpace)) { cur.Clear(); return; }
        // Visual order runs left to right on the page; Logical keeps PDFium's reading order.
        var visual = Enumerable.Range(0, cur.Count).OrderBy(i => cur[i].Unit.Box.X).ToList();
        var logical = new int[cur.Count];
        for (int v = 0; v < visual.Count; v++) logical[visual[v]] = v;
        var sb = new StringBuilder();
        var offsets = new int[cur.Count];
        for (int k = 0; k < cur.Count; k++) { offsets[k] = sb.Length; sb.Append(cur[k].Unit.Text); }
        var text = sb.ToString();
        // The object carrying most of the line sets its baseline and size, so a superscript moves neither.
        var main = cur.Where(c => c.Run != null).GroupBy(c => c.Run!).MaxBy(g => g.Count())?.Key;
        var inks = cur.Where(c => c.Ink != null).Select(c => c.Ink!.Value).ToList();
        var ink = Union(inks.Count > 0 ? inks : cur.Select(c => c.Unit.Box));
        lines.Add(new TextLine
        {
            Visual = visual.Select(i => cur[i].Unit).ToList(),
            Logical = logical,
            Text = text,
            Offsets = offsets,
            Baseline = main?.Baseline ?? ink.Bottom,
            Size = main?.Size ?? ink.H,
            RightToLeft = TextLayout.IsRtl(text),
            Objects = cur.Where(c => c.Unit.Object >= 0).Select(c => c.Unit.Object).Distinct().ToList(),
            Invisible = main?.Invisible ?? false,
            Ink = ink,
        });
        cur.Clear();
    }
}
