using System.Runtime.InteropServices;

namespace PrileLia.Core.Pdfium;

/// <summary>A single vector path: stroke and/or fill in display space.</summary>
/// <param name="Dash">Dash pattern as [on, off, on, off …] in user units, or null for solid.</param>
public sealed record VectorPath(IReadOnlyList<PathOp> Ops, Rgba? Stroke, double StrokeWidth,
    Rgba? Fill, bool EvenOdd = false, float[]? Dash = null);

/// <summary>One decoded image in display space.</summary>
public sealed record PageImageItem(byte[] Bgra, int Width, int Height, DisplayRect Rect);

/// <summary>Vector paths and decoded images extracted from a page, in display space.</summary>
public sealed record PageDrawing(double Width, double Height,
    IReadOnlyList<VectorPath> Paths, IReadOnlyList<PageImageItem> Images, bool HasText);

public sealed partial class PdfDocument
{
    // --- Page extraction, import, rotation ---------------------------------

    /// <summary>Reads the page's vector artwork and decoded images, in display space.
    /// Path and image objects are walked recursively (form XObjects included);
    /// text is not drawn. Graphics states are ignored — alpha, clipping and blend modes of
    /// extracted objects are not reconstructed.</summary>
    public PageDrawing GetDrawing(int pageIndex) => WithPage(pageIndex, page =>
    {
        var g = PageGeometryOf(page);
        var paths = new List<VectorPath>();
        var images = new List<PageImageItem>();
        bool hasText = false;
        // Identity root transform for top-level objects.
        var ident = new Native.FS_MATRIX { a = 1, b = 0, c = 0, d = 1, e = 0, f = 0 };
        int n = Native.FPDFPage_CountObjects(page);
        for (int i = 0; i < n; i++)
            Walk(Native.FPDFPage_GetObject(page, i), ident, 0);
        return new PageDrawing(g.Width, g.Height, paths, images, hasText);

        // Depth above 12 is cut off, which bounds deeply nested form objects. Matrices accumulate
        // from the object outward to the page.
        void Walk(IntPtr obj, Native.FS_MATRIX parent, int depth)
        {
            if (obj == IntPtr.Zero || depth > 12) return;
            int type = Native.FPDFPageObj_GetType(obj);
            if (type == Native.FPDF_PAGEOBJ_TEXT) { hasText = true; return; } // text is not drawn
            if (type == Native.FPDF_PAGEOBJ_FORM)
            {
                Native.FPDFPageObj_GetMatrix(obj, out var fm);
                // Mul(m, p) applies the child matrix m to a point first, then the parent p.
                var m = Mul(fm, parent);
                int fn = Native.FPDFFormObj_CountObjects(obj);
                for (int i = 0; i < fn; i++)
                    Walk(Native.FPDFFormObj_GetObject(obj, (uint)i), m, depth + 1);
                return;
            }
            if (type == Native.FPDF_PAGEOBJ_PATH)
            {
                Native.FPDFPageObj_GetMatrix(obj, out var lm);
                var m = Mul(lm, parent);
                Native.FPDFPath_GetDrawMode(obj, out int fill, out int stroke);
                // An object that is neither filled nor stroked draws nothing and is skipped.
                if (fill == Native.FPDF_FILLMODE_NONE && stroke == 0) return;
                var ops = new List<PathOp>();
                int sn = Native.FPDFPath_CountSegments(obj);
                // Bézier segments arrive as three consecutive points; each triple is one cubic.
                var pending = new List<(double X, double Y)>(3);
                for (int i = 0; i < sn; i++)
                {
                    IntPtr seg = Native.FPDFPath_GetPathSegment(obj, i);
                    if (seg == IntPtr.Zero || Native.FPDFPathSegment_GetPoint(seg, out float vx, out float vy) == 0)
                        continue;
                    var (x, y) = Apply(m, vx, vy);
                    var (dx, dy) = g.ToDisplay(x, y);
                    switch (Native.FPDFPathSegment_GetType(seg))
                    {
                        case Native.FPDF_PATHSEGMENT_MOVETO: ops.Add(PathOp.Move(dx, dy)); break;
                        case Native.FPDF_PATHSEGMENT_LINETO: ops.Add(PathOp.Line(dx, dy)); break;
                        case Native.FPDF_PATHSEGMENT_BEZIERTO:
                            pending.Add((dx, dy));
                            if (pending.Count == 3)
                            {
                                ops.Add(PathOp.Cubic(pending[0].X, pending[0].Y,
                                    pending[1].X, pending[1].Y, pending[2].X, pending[2].Y));
                                pending.Clear();
                            }
                            break;
                    }
                    // A closing flag on a segment adds Close after that segment's own op.
                    if (Native.FPDFPathSegment_GetClose(seg) != 0) ops.Add(PathOp.Close());
                }
                // Same rule as CreatePath: a path must open with a move.
                if (ops.Count == 0 || ops[0].Kind != 'M') return;
                Rgba? fillC = null, strokeC = null;
                // Fully transparent colours are dropped, and a path left with neither colour is
                // skipped.
                if (fill != Native.FPDF_FILLMODE_NONE && Native.FPDFPageObj_GetFillColor(obj, out uint fr, out uint fg, out uint fb, out uint fa) != 0 && fa > 0)
                    fillC = new Rgba((byte)fr, (byte)fg, (byte)fb, (byte)fa);
                double sw = 0;
                if (stroke != 0 && Native.FPDFPageObj_GetStrokeColor(obj, out uint sr, out uint sg, out uint sb, out uint sa) != 0 && sa > 0)
                {
                    strokeC = new Rgba((byte)sr, (byte)sg, (byte)sb, (byte)sa);
                    Native.FPDFPageObj_GetStrokeWidth(obj, out float sww);
                    // The width scales by the square root of the matrix determinant, the mean
                    // scale of the two axes. For example, scale 2 in x with 0.5 in y keeps the
                    // width, while a uniform scale of 2 doubles it.
                    sw = Math.Max(0, sww) * Math.Sqrt(Math.Abs(m.a * m.d - m.b * m.c));
                }
                if (fillC == null && strokeC == null) return;
                // Alternate fill is the even-odd rule.
                paths.Add(new VectorPath(ops, strokeC, sw, fillC, fill == Native.FPDF_FILLMODE_ALTERNATE));
                return;
            }
            if (type == Native.FPDF_PAGEOBJ_IMAGE)
            {
                Native.FPDFPageObj_GetMatrix(obj, out var lm);
                var m = Mul(lm, parent);
                IntPtr bmp = Native.FPDFImageObj_GetBitmap(obj);
                if (bmp != IntPtr.Zero)
                {
                    (byte[] px, int w, int h) bits;
                    try { bits = ReadBitmap(bmp); }
                    finally { Native.FPDFBitmap_Destroy(bmp); }
                    // An image fills the unit square of its matrix. Mapping the four corners gives
                    // its display bounds, an axis-aligned box even when the image is rotated.
                    var (x0, y0) = g.ToDisplay((Apply(m, 0, 0)).X, (Apply(m, 0, 0)).Y);
                    var (x1, y1) = g.ToDisplay((Apply(m, 1, 0)).X, (Apply(m, 1, 0)).Y);
                    var (x2, y2) = g.ToDisplay((Apply(m, 0, 1)).X, (Apply(m, 0, 1)).Y);
                    var (x3, y3) = g.ToDisplay((Apply(m, 1, 1)).X, (Apply(m, 1, 1)).Y);
                    double dx0 = Math.Min(Math.Min(x0, x1), Math.Min(x2, x3));
                    double dx1 = Math.Max(Math.Max(x0, x1), Math.Max(x2, x3));
                    double dy0 = Math.Min(Math.Min(y0, y1), Math.Min(y2, y3));
                    double dy1 = Math.Max(Math.Max(y0, y1), Math.Max(y2, y3));
                    // Images under half a unit wide or tall in display space are dropped.
                    if (dx1 - dx0 >= 0.5 && dy1 - dy0 >= 0.5)
                    {
                        // Pixel row 0 of the stored bitmap is the image's top. Flip rows when
                        // the matrix leaves the image bottom-up in display space, and mirror
                        // columns when it leaves it right-to-left.
                        byte[] px = bits.px;
                        bool flipRows = y2 > y0, flipCols = x1 < x0;
                        if (flipRows || flipCols) px = Flip(px, bits.w, bits.h, flipCols, flipRows);
                        // Only top-level images get rendered alpha. Images inside form objects
                        // keep the alpha from their stored bitmap.
                        if (depth == 0) ApplyRenderedAlpha(obj, page, px, bits.w, bits.h);
                        images.Add(new PageImageItem(px, bits.w, bits.h,
                            new DisplayRect(dx0, dy0, dx1 - dx0, dy1 - dy0)));
                    }
                }
            }
        }
    });

    /// <summary>Recovers per-pixel soft-mask transparency. FPDFImageObj_GetBitmap returns the
    /// image without its soft mask, so the alpha is sampled from the object's rendered bitmap,
    /// scaled to the stored size. A fully opaque rendering leaves the pixels untouched.</summary>
    private void ApplyRenderedAlpha(IntPtr obj, IntPtr page, byte[] pixels, int w, int h)
    {
        IntPtr bmp = Native.FPDFImageObj_GetRenderedBitmap(_doc, page, obj);
        if (bmp == IntPtr.Zero) return;
        (byte[] px, int w2, int h2) r;
        try { r = ReadBitmap(bmp); }
        finally { Native.FPDFBitmap_Destroy(bmp); }
        int rw = r.w2, rh = r.h2;
        if (rw <= 0 || rh <= 0) return;
        var alpha = r.px;
        bool any = false;
        // Any alpha below 250 counts as transparency; a near-opaque rendering leaves the stored
        // bytes alone.
        for (int i = 3; i < alpha.Length; i += 4)
            if (alpha[i] < 250) { any = true; break; }
        if (!any) return; // genuinely opaque image — leave the stored bytes alone
        for (int y = 0; y < h; y++)
        {
            // Nearest-neighbour sampling, with long keeping y * rh from overflowing. For example,
            // with h 100 and rh 50, row 37 samples rendered row 18.
            int sy = Math.Min(rh - 1, (int)((long)y * rh / h));
            for (int x = 0; x < w; x++)
            {
                int sx = Math.Min(rw - 1, (int)((long)x * rw / w));
                pixels[(y * w + x) * 4 + 3] = alpha[(sy * rw + sx) * 4 + 3];
            }
        }
    }

    /// <summary>
    /// Row-vector convention: a point goes through m first, then p, and the translation e, f is
    /// carried through p.
    /// </summary>
    private static Native.FS_MATRIX Mul(Native.FS_MATRIX m, Native.FS_MATRIX p) => new()
    {
        a = m.a * p.a + m.b * p.c, b = m.a * p.b + m.b * p.d,
        c = m.c * p.a + m.d * p.c, d = m.c * p.b + m.d * p.d,
        e = m.e * p.a + m.f * p.c + p.e, f = m.e * p.b + m.f * p.d + p.f,
    };

    private static (double X, double Y) Apply(Native.FS_MATRIX m, double x, double y) =>
        (m.a * x + m.c * y + m.e, m.b * x + m.d * y + m.f);

    /// <summary>
    /// Writes into a new array and leaves src unchanged. fx mirrors columns and fy flips rows.
    /// </summary>
    private static byte[] Flip(byte[] src, int w, int h, bool fx, bool fy)
    {
        var dst = new byte[src.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int sx = fx ? w - 1 - x : x, sy = fy ? h - 1 - y : y;
                Buffer.BlockCopy(src, (sy * w + sx) * 4, dst, (y * w + x) * 4, 4);
            }
        return dst;
    }

    public void ImportPages(PdfDocument source, IReadOnlyList<int>? indices, int insertAt) =>
        PdfEngine.Run(() =>
        {
            int[]? arr = indices?.ToArray();
            // A null list passes a null array with count zero, which imports every page of the
            // source.
            if (Native.FPDF_ImportPagesByIndex(_doc, source._doc, arr, (uint)(arr?.Length ?? 0),
                    insertAt) == 0)
                throw new PdfException("The pages could not be copied.");
        });

    public void DeletePage(int index) => PdfEngine.Run(() => { Native.FPDFPage_Delete(_doc, index); });

    public bool MovePages(IReadOnlyList<int> indices, int destIndex) =>
        PdfEngine.Run(() => Native.FPDF_MovePages(_doc,
            indices.ToArray(), (uint)indices.Count, destIndex) != 0);

    /// <summary>Rotates the page by quarter turns (positive = clockwise), normalised to 0–3.</summary>
    public void RotatePage(int index, int quarterTurns) => WithPage(index, page =>
    {
        int cur = Native.FPDFPage_GetRotation(page) & 3;
        // Negative sums are normalised too; for example, rotation 0 turned by -1 becomes 3.
        Native.FPDFPage_SetRotation(page, ((cur + quarterTurns) % 4 + 4) % 4);
    });

    public void SetRotation(int index, int rotation) =>
        WithPage(index, page => Native.FPDFPage_SetRotation(page, ((rotation % 4) + 4) % 4));

    public void InsertBlankPage(int index, double width, double height) => PdfEngine.Run(() =>
    {
        IntPtr page = Native.FPDFPage_New(_doc, index, width, height);
        if (page == IntPtr.Zero) throw new PdfException("The page could not be added.");
        // The new page's content stream is written before the handle closes.
        Native.FPDFPage_GenerateContent(page);
        Native.FPDF_ClosePage(page);
    });

    /// <summary>A new in-memory document containing only the given pages.</summary>
    public PdfDocument Extract(IReadOnlyList<int> indices)
    {
        // The caller owns the returned document and must dispose it.
        var dest = CreateNew();
        dest.ImportPages(this, indices, 0);
        return dest;
    }

    // --- Adding content -----------------------------------------------------

    /// <summary>
    /// Inserts a BGRA image as a new object covering <paramref name="rect"/> (display space).
    /// The image is drawn upright, scaled, on top of existing content.
    /// </summary>
    public void AddImage(int pageIndex, byte[] bgra, int width, int height,
        DisplayRect rect, string? mark = null,
        IReadOnlyDictionary<string, string>? markParams = null) =>
        WithPage(pageIndex, page =>
        {
            IntPtr obj = CreateImageObject(page, bgra, width, height, rect);
            if (mark != null) AddMark(obj, mark, markParams);
            // After insertion the page owns the object. GenerateContent writes it into the content
            // stream so it is saved.
            Native.FPDFPage_InsertObject(page, obj);
            Native.FPDFPage_GenerateContent(page);
        });

    /// <summary>Places the BGRA bitmap upright under <paramref name="rect"/>.</summary>
    private IntPtr CreateImageObject(IntPtr page, byte[] bgra, int width, int height, DisplayRect rect)
    {
        var g = PageGeometryOf(page);
        IntPtr obj = Native.FPDFPageObj_NewImageObj(_doc);
        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            bool opaque = true;
            // Any alpha byte other than 0xFF keeps the alpha channel. A fully opaque image uses
            // BGRx, so the fourth byte is ignored.
            for (int i = 3; i < bgra.Length; i += 4) if (bgra[i] != 0xFF) { opaque = false; break; }
            // The bitmap wraps the pinned array without copying, so SetBitmap must finish before
            // the pin is released. bgra must hold width × height × 4 bytes.
            IntPtr bmp = Native.FPDFBitmap_CreateEx(width, height,
                opaque ? Native.FPDFBitmap_BGRx : Native.FPDFBitmap_BGRA,
                pin.AddrOfPinnedObject(), width * 4);
            try
            {
                IntPtr[] pages = [page];
                if (Native.FPDFImageObj_SetBitmap(pages, 1, obj, bmp) == 0)
                    throw new PdfException("The image could not be added.");
            }
            finally { Native.FPDFBitmap_Destroy(bmp); }
        }
        finally { pin.Free(); }
        // The placement matrix maps the image's unit square onto rect, upright on screen.
        var m = g.UprightMatrix(rect);
        Native.FPDFImageObj_SetMatrix(obj, m.a, m.b, m.c, m.d, m.e, m.f);
        return obj;
    }

    private void AddMark(IntPtr obj, string mark, IReadOnlyDictionary<string, string>? markParams)
    {
        IntPtr m = Native.FPDFPageObj_AddMark(obj, mark);
        if (m != IntPtr.Zero && markParams != null)
            foreach (var (k, v) in markParams)
                Native.FPDFPageObjMark_SetStringParam(_doc, obj, m, k, v);
    }

    /// <summary>Inserts a vector path. All coordinates are in display space.</summary>
    public void AddPath(int pageIndex, IReadOnlyList<PathOp> ops, Rgba? stroke, double strokeWidth,
        Rgba? fill, float[]? dash = null, string? mark = null) =>
        WithPage(pageIndex, page =>
        {
            IntPtr obj = CreatePath(page, ops, stroke, strokeWidth, fill, dash);
            // Zero means the ops did not start with a move, so nothing is inserted.
            if (obj == IntPtr.Zero) return;
            if (mark != null) AddMark(obj, mark, null);
            Native.FPDFPage_InsertObject(page, obj);
            Native.FPDFPage_GenerateContent(page);
        });

    /// <summary>Inserts several vector paths and regenerates the content stream once.
    /// Prefer this over repeated <see cref="AddPath"/> calls — each one re-parses the
    /// whole page, which matters for pages with thousands of paths.</summary>
    public void AddPaths(int pageIndex, IEnumerable<VectorPath> paths) =>
        WithPage(pageIndex, page =>
        {
            foreach (var v in paths)
            {
                // Marks are not applied here. EvenOdd selects the fill rule.
                IntPtr obj = CreatePath(page, v.Ops, v.Stroke, v.StrokeWidth, v.Fill, v.Dash, v.EvenOdd);
                if (obj != IntPtr.Zero) Native.FPDFPage_InsertObject(page, obj);
            }
            Native.FPDFPage_GenerateContent(page);
        });

    // Builds a path object from display-space ops; returns zero when the ops do not start with a move.
    internal static IntPtr CreatePath(IntPtr page, IReadOnlyList<PathOp> ops,
        Rgba? stroke, double strokeWidth, Rgba? fill, float[]? dash, bool evenOdd = false)
    {
        if (ops.Count == 0 || ops[0].Kind != 'M') return IntPtr.Zero;
        var g = PageGeometryOf(page);
        var (sx, sy) = ToPageXY(g, ops[0].X1, ops[0].Y1);
        // The path starts at the first op's point, so the loop skips that op.
        IntPtr obj = Native.FPDFPageObj_CreateNewPath(sx, sy);
        foreach (var op in ops.Skip(1))
        {
            switch (op.Kind)
            {
                case 'M': { var (x, y) = ToPageXY(g, op.X1, op.Y1); Native.FPDFPath_MoveTo(obj, x, y); break; }
                case 'L': { var (x, y) = ToPageXY(g, op.X1, op.Y1); Native.FPDFPath_LineTo(obj, x, y); break; }
                case 'C':
                    var (x1, y1) = ToPageXY(g, op.X1, op.Y1);
                    var (x2, y2) = ToPageXY(g, op.X2, op.Y2);
                    var (x3, y3) = ToPageXY(g, op.X3, op.Y3);
                    Native.FPDFPath_BezierTo(obj, x1, y1, x2, y2, x3, y3);
                    break;
                case 'Z': Native.FPDFPath_Close(obj); break;
            }
        }
        if (stroke is { } sc)
        {
            Native.FPDFPageObj_SetStrokeColor(obj, sc.R, sc.G, sc.B, sc.A);
            Native.FPDFPageObj_SetStrokeWidth(obj, (float)strokeWidth);
            // Round joins and caps and any dash pattern apply only to stroked paths. The dash
            // phase is zero.
            Native.FPDFPageObj_SetLineJoin(obj, Native.FPDF_LINEJOIN_ROUND);
            Native.FPDFPageObj_SetLineCap(obj, Native.FPDF_LINECAP_ROUND);
            if (dash is { Length: > 0 }) Native.FPDFPageObj_SetDashArray(obj, dash, (nuint)dash.Length, 0);
        }
        if (fill is { } fc) Native.FPDFPageObj_SetFillColor(obj, fc.R, fc.G, fc.B, fc.A);
        // Without a fill, the draw mode has no fill. Stroking is switched on separately, so a path
        // with neither draws nothing.
        int mode = fill == null ? Native.FPDF_FILLMODE_NONE
            : evenOdd ? Native.FPDF_FILLMODE_ALTERNATE
            : Native.FPDF_FILLMODE_WINDING;
        Native.FPDFPath_SetDrawMode(obj, mode, stroke != null ? 1 : 0);
        return obj;

        static (float X, float Y) ToPageXY(PageGeometry geometry, double x, double y)
        {
            var (px, py) = geometry.ToPage(x, y);
            return ((float)px, (float)py);
        }
    }

    /// <summary>Adds text with a standard font. <paramref name="x"/>/<paramref name="y"/> are the
    /// display-space baseline origin; the text is drawn upright on screen regardless of page
    /// rotation.</summary>
    public void AddStandardText(int pageIndex, string text, double x, double y,
        double size, Rgba color, string font = "Helvetica") =>
        WithPage(pageIndex, page =>
        {
            var g = PageGeometryOf(page);
            IntPtr obj = Native.FPDFPageObj_NewTextObj(_doc, font, (float)size);
            Native.FPDFText_SetText(obj, text);
            Native.FPDFPageObj_SetFillColor(obj, color.R, color.G, color.B, color.A);
            // Move the text to its baseline origin, upright on screen.
            var m = g.UprightMatrix(new DisplayRect(x, y - 1, 1, 1));
            // A 1×1 rect whose bottom edge is at y gives a scale-1 matrix, so the font size alone
            // sets the text height.
            Native.FPDFPageObj_Transform(obj, m.a, m.b, m.c, m.d, m.e, m.f);
            Native.FPDFPage_InsertObject(page, obj);
            Native.FPDFPage_GenerateContent(page);
        });

    /// <summary>Fills a display-space rectangle with a solid colour.</summary>
    public void CoverRect(int pageIndex, DisplayRect r, Rgba color) =>
        AddPath(pageIndex, [
            PathOp.Move(r.X, r.Y), PathOp.Line(r.Right, r.Y),
            PathOp.Line(r.Right, r.Bottom), PathOp.Line(r.X, r.Bottom), PathOp.Close()],
            null, 0, color);
}
