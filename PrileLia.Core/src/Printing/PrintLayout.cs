using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Printing;

/// <summary>Where one source page lands on a paper sheet.</summary>
public sealed record PlacedPage(int PageIndex, DisplayRect Box, bool Rotated, double Scale);

/// <summary>One printed sheet: its pages and which side of the paper.</summary>
public sealed record Sheet(IReadOnlyList<PlacedPage> Pages, bool BackSide);

/// <summary>
/// Multi-page sheet imposition and booklet ordering — drivers print
/// physical paper, they do not rearrange a PDF's pages, so this module
/// decides *where* each page lands. Coordinates are in the print-ready
/// (view-up) space the renderer already works in, so pages never need
/// their own rotation surgery.
/// </summary>
public static class PrintLayout
{
    /// <summary>
    /// Page indices grouped into sheets, in print order. <paramref name="paperW"/>
    /// and <paramref name="paperH"/> describe the *chosen* paper orientation;
    /// <paramref name="printable"/> is the area of that paper inside its
    /// margins.
    /// </summary>
    public static IReadOnlyList<Sheet> Arrange(
        IReadOnlyList<(double W, double H)> pageSizes,
        double paperW, double paperH, DisplayRect printable, PrintOptions o)
    {
        // A null page list means every page. Indices outside the document are dropped silently,
        // while duplicates and the given order are kept.
        var pages = (o.Pages ?? Enumerable.Range(0, pageSizes.Count).ToList())
            .Where(p => p >= 0 && p < pageSizes.Count).ToList();
        var sheets = new List<Sheet>();
        // With nothing to print, callers get an empty list rather than a blank sheet.
        if (pages.Count == 0) return sheets;

        if (o.Booklet)
        {
            // 2-up imposition, front and back: each step k (k = 0, 2, 4, ...)
            // shows pages [N-1-k, k] on a front and [k+1, N-2-k] on the back,
            // so folding the stack in half yields reading order. The page
            // list pads with blanks (-1) to a multiple of 4.
            var src = pages.ToList();
            while (src.Count % 4 != 0) src.Add(-1);
            int n = src.Count;
            // Each step adds two sheets, so n padded pages give n/2 sheets. For 6 pages, n=8:
            // (7,0)/(1,6), then (5,2)/(3,4).
            for (int k = 0; k < n / 2; k += 2)
            {
                var left = (front: src[n - 1 - k], back: src[k]);
                var right = (front: src[k + 1], back: src[n - 2 - k]);
                if (o.RightToLeft)
                {
                    // Right-to-left is applied here by swapping the two cells of each side. That
                    // is why Cells skips its own mirroring when booklet is set.
                    left = (left.back, left.front);
                    right = (right.back, right.front);
                }
                // A booklet forces fit scaling in Cells. Blank -1 slots are skipped there but
                // keep their cell position.
                sheets.Add(new Sheet(Cells([left.front, left.back], 2, 1, pageSizes, printable, o,
                    booklet: true), BackSide: false));
                sheets.Add(new Sheet(Cells([right.front, right.back], 2, 1, pageSizes, printable, o,
                    booklet: true), BackSide: true));
            }
            return sheets;
        }

        // Unsupported counts fall back to one page per sheet. Orientation is taken from the
        // printable area, not from paperW and paperH.
        var (cols, rows) = Grid(o.PagesPerSheet is 2 or 4 or 6 or 9 or 16 ? o.PagesPerSheet : 1,
            printable.W >= printable.H);
        int per = cols * rows;
        for (int i = 0; i < pages.Count; i += per)
            sheets.Add(new Sheet(Cells(pages.Skip(i).Take(per).ToArray(), cols, rows,
                pageSizes, printable, o, false), false));
        return sheets;
    }

    /// <summary>
    /// N-up grids put more cells along the long side of the paper — 2-up on
    /// portrait paper stacks top and bottom, on landscape paper side by side.
    /// </summary>
    public static (int Cols, int Rows) Grid(int per, bool landscapePaper) => per switch
    {
        2 => landscapePaper ? (2, 1) : (1, 2),
        4 => (2, 2),
        6 => landscapePaper ? (3, 2) : (2, 3),
        9 => (3, 3),
        16 => (4, 4),
        _ => (1, 1),
    };

    private static List<PlacedPage> Cells(IReadOnlyList<int> chunk, int cols, int rows,
        IReadOnlyList<(double W, double H)> sizes, DisplayRect area, PrintOptions o, bool booklet)
    {
        var result = new List<PlacedPage>();
        // The 6-unit gutter is used only when there is more than one cell. Two columns over 540
        // wide give cells of (540 - 6) / 2 = 267.
        double gap = cols * rows > 1 ? 6 : 0;
        double cellW = (area.W - gap * (cols - 1)) / cols;
        double cellH = (area.H - gap * (rows - 1)) / rows;
        for (int i = 0; i < chunk.Count; i++)
        {
            int page = chunk[i];
            if (page < 0) continue;
            // Cells fill row by row: with 3 columns, index 4 lands in row 1, column 1.
            int row = i / cols, inRow = i % cols;
            if (o.RightToLeft && !booklet) inRow = cols - 1 - inRow;
            var cellBox = new DisplayRect(area.X + inRow * (cellW + gap), area.Y + row * (cellH + gap), cellW, cellH);
            var (w, h) = sizes[page];
            // Pages with sides within 1 unit of each other never rotate, so near-square pages are
            // not turned sideways over rounding noise.
            bool rotate = o.AutoRotate && (w > h) != (cellBox.W > cellBox.H) && Math.Abs(w - h) > 1;
            double nw = rotate ? h : w, nh = rotate ? w : h;
            double scale;
            // The scaling option only affects one page per sheet. N-up and booklet cells always
            // fit.
            if (cols * rows > 1 || booklet)
                scale = Math.Min(cellBox.W / nw, cellBox.H / nh);
            else
                scale = o.Scaling switch
                {
                    PrintScaling.Fit => Math.Min(cellBox.W / nw, cellBox.H / nh),
                    PrintScaling.ActualSize => 1,
                    PrintScaling.Custom => Math.Clamp(o.CustomPercent, 10, 400) / 100.0,
                    _ => Math.Min(1, Math.Min(cellBox.W / nw, cellBox.H / nh)),
                };
            // The page is centred in its cell. At actual or custom size, a page larger than the
            // cell gets negative offsets and spills past it.
            double rw = nw * scale, rh = nh * scale;
            result.Add(new PlacedPage(page,
                new DisplayRect(cellBox.X + (cellBox.W - rw) / 2, cellBox.Y + (cellBox.H - rh) / 2, rw, rh),
                rotate, scale));
        }
        return result;
    }
}
