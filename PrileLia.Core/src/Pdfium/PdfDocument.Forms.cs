/*
 * Reads and edits a page's annotations. Each public method opens the page through WithPage, gets
 * an annotation handle by index and closes that handle in a finally block. Rectangles and points
 * are converted between display space and page space with PageGeometry. Text values are read as
 * UTF-16 through GetAnnotString. Dates are written by PdfDate and read back by ParsePdfDate.
 * Sticky notes get an appearance stream drawn by NoteAppearance, and ReadBitmap turns a native
 * bitmap into tightly packed BGRA for the stamp and image readers.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PrileLia.Core.Pdfium;

/// <summary>
/// Numbers with no member are skipped, and AnnotInfo stores the subtype as a plain int, so a
/// subtype with no member here still passes through unchanged.
/// </summary>
public enum AnnotType { Unknown = 0, Text = 1, Link = 2, FreeText = 3, Line = 4,
    Square = 5, Circle = 6, Highlight = 9, Underline = 10, Squiggly = 11,
    StrikeOut = 12, Stamp = 13, Ink = 15, Popup = 16, Widget = 20 }

/// <summary>One annotation/form widget on a page. <paramref name="Rect"/> is in display space.</summary>
public sealed record AnnotInfo(int Index, int Subtype, DisplayRect Rect, string? Contents, string? NorneriaTag);

public sealed partial class PdfDocument
{
    // --- Annotations --------------------------------------------------------

    /// <summary>Merges annotations and form fields into the page content.</summary>
    public void FlattenPage(int pageIndex) =>
        WithPage(pageIndex, page => Native.FPDFPage_Flatten(page, Native.FLAT_PRINT));

    /// <summary>
    /// Index is the position passed to FPDFPage_GetAnnot, the same index that RemoveAnnotation,
    /// GetAnnotationDetails, UpdateAnnotation and GetStampImage take.
    /// </summary>
    public IReadOnlyList<AnnotInfo> GetAnnotations(int pageIndex) =>
        WithPage(pageIndex, page =>
        {
            var g = PageGeometryOf(page);
            var list = new List<AnnotInfo>();
            int n = Native.FPDFPage_GetAnnotCount(page);
            for (int i = 0; i < n; i++)
            {
                // A handle that fails to open is skipped, but i still advances, so each reported
                // Index keeps matching its position in the page.
                IntPtr a = Native.FPDFPage_GetAnnot(page, i);
                if (a == IntPtr.Zero) continue;
                try
                {
                    // Only top and bottom are put in order before conversion; left and right are
                    // passed as stored.
                    Native.FPDFAnnot_GetRect(a, out Native.FS_RECTF r);
                    list.Add(new AnnotInfo(i, Native.FPDFAnnot_GetSubtype(a),
                        g.ToDisplay(r.left, Math.Min(r.top, r.bottom), r.right, Math.Max(r.top, r.bottom)),
                        GetAnnotString(a, "Contents"), GetAnnotString(a, "NorneriaTag")));
                }
                finally { Native.FPDFPage_CloseAnnot(a); }
            }
            return list;
        });

    /// <summary>String value of an annotation key, or null when the key is absent.</summary>
    internal static string? GetAnnotString(IntPtr annot, string key)
    {
        // An absent key gives null while a present but empty key gives "", so callers can tell the
        // two apart.
        if (Native.FPDFAnnot_HasKey(annot, key) == 0) return null;
        // Asking with a null buffer returns the byte length, which includes the two-byte UTF-16
        // terminator, so a length of 2 or less means an empty string.
        uint n = Native.FPDFAnnot_GetStringValue(annot, key, null, 0);
        if (n <= 2) return "";
        var buf = new byte[n];
        Native.FPDFAnnot_GetStringValue(annot, key, buf, n);
        // Utf16 drops the trailing zero code units, so the terminator does not reach the result.
        return Utf16(buf);
    }

    public void RemoveAnnotation(int pageIndex, int annotIndex) =>
        WithPage(pageIndex, page => Native.FPDFPage_RemoveAnnot(page, annotIndex));

    /// <summary>Author, modified date and stroke colour of an annotation, for the markup editor.</summary>
    public (string? Author, DateTime? Modified, Rgba? Color) GetAnnotationDetails(int pageIndex, int annotIndex) =>
        WithPage(pageIndex, page =>
        {
            // A handle that cannot be opened returns a tuple of three nulls instead of throwing.
            IntPtr a = Native.FPDFPage_GetAnnot(page, annotIndex);
            if (a == IntPtr.Zero) return (null, null, null);
            try
            {
                // Any colour channel, alpha included, is cast to a byte; a missing colour gives
                // null.
                Rgba? c = Native.FPDFAnnot_GetColor(a, Native.FPDFANNOT_COLORTYPE_Color, out uint r, out uint g, out uint b, out uint al) != 0
                    ? new Rgba((byte)r, (byte)g, (byte)b, (byte)al) : null;
                // The modified date "M" wins over "CreationDate"; a value ParsePdfDate cannot read
                // gives a null date.
                return (GetAnnotString(a, "T"),
                        ParsePdfDate(GetAnnotString(a, "M") ?? GetAnnotString(a, "CreationDate")), c);
            }
            finally { Native.FPDFPage_CloseAnnot(a); }
        });

    /// <summary>Updates a note's position and text; sticky-note icons are rebuilt to match.</summary>
    public void UpdateAnnotation(int pageIndex, int annotIndex,
        DisplayRect? rect = null, string? contents = null, Rgba? color = null) =>
        WithPage(pageIndex, page =>
        {
            // An index with no annotation leaves the page unchanged.
            IntPtr a = Native.FPDFPage_GetAnnot(page, annotIndex);
            if (a == IntPtr.Zero) return;
            try
            {
                var g = PageGeometryOf(page);
                bool isNote = Native.FPDFAnnot_GetSubtype(a) == Native.FPDF_ANNOT_TEXT;
                // The normal appearance is removed before any edit. Only text notes get a new one
                // at the end; other subtypes are left without this appearance stream.
                Native.FPDFAnnot_SetAP(a, Native.FPDF_ANNOT_APPEARANCEMODE_NORMAL, null);
                // This amber fallback only matters when a note is redrawn, the annotation has no
                // colour and the caller passes none.
                Rgba cur = Native.FPDFAnnot_GetColor(a, Native.FPDFANNOT_COLORTYPE_Color, out uint cr, out uint cg, out uint cb, out uint ca) != 0
                    ? new Rgba((byte)cr, (byte)cg, (byte)cb, (byte)ca) : new Rgba(255, 196, 0, 255);
                if (rect is { } d)
                {
                    // ToPage returns left, bottom, right, top in page units, in the order FS_RECTF
                    // needs.
                    var (l, b, rt, t) = g.ToPage(d);
                    var fr = new Native.FS_RECTF { left = (float)l, bottom = (float)b, right = (float)rt, top = (float)t };
                    Native.FPDFAnnot_SetRect(a, ref fr);
                }
                if (contents != null) Native.FPDFAnnot_SetStringValue(a, "Contents", contents);
                if (color is { } k) Native.FPDFAnnot_SetColor(a, Native.FPDFANNOT_COLORTYPE_Color, k.R, k.G, k.B, k.A);
                // The modified date is refreshed on every call, even when no rect, contents or
                // colour is given.
                Native.FPDFAnnot_SetStringValue(a, "M", PdfDate(DateTime.Now));
                // The rect is read again after the possible SetRect above, so the rebuilt icon
                // matches the new position.
                if (isNote && Native.FPDFAnnot_GetRect(a, out Native.FS_RECTF nr) != 0)
                    Native.FPDFAnnot_SetAP(a, Native.FPDF_ANNOT_APPEARANCEMODE_NORMAL, NoteAppearance(nr, color ?? cur));
            }
            finally { Native.FPDFPage_CloseAnnot(a); }
        });

    /// <summary>Content stream of an upright page-coordinate sticky-note icon.</summary>
    internal static string NoteAppearance(Native.FS_RECTF r, Rgba c)
    {
        // The invariant culture keeps "." as the decimal separator that content-stream numbers
        // need. "0.###" keeps up to three decimals and drops trailing zeros, so 12.5 is written as
        // "12.5".
        var inv = CultureInfo.InvariantCulture;
        string N(double v) => v.ToString("0.###", inv);
        // Each channel is mapped to 0–1 and then scaled by n to shade it; with R=255 and n=0.55
        // the red part is 0.55. Alpha is not used.
        string Fill(double n) => $"{N(c.R / 255.0 * n)} {N(c.G / 255.0 * n)} {N(c.B / 255.0 * n)}";
        // Corners are put in order first, so a rect stored with top below bottom still gives
        // positive w and h.
        double l = Math.Min(r.left, r.right), rt = Math.Max(r.left, r.right);
        double b = Math.Min(r.bottom, r.top), t = Math.Max(r.bottom, r.top);
        double w = rt - l, h = t - b;
        // The page shape is inset 6% from each side, and its bottom sits 26% up, leaving room
        // under it for the speech tail.
        double pl = l + w * 0.06, pr = rt - w * 0.06, bt = b + h * 0.26; // page body
        double pt = t - h * 0.06;                                        // below the fold
        var s = new StringBuilder();
        // q saves the graphics state. The fill uses the full colour and the outline uses 55% of
        // it. Line width is 4% of the icon width but at least 0.6, and 1 j gives round joins.
        s.Append("q ").Append(Fill(1)).Append(" rg ").Append(Fill(0.55))
         .Append(" RG ").Append(N(Math.Max(0.6, w * 0.04))).Append(" w 1 j\n");
        // The outline runs along the top, down the right side and along the bottom to 46% of the
        // width. It then dips to the tail tip at 4% height, comes back up at 24%, and closes at
        // the left. B fills and strokes the shape.
        s.Append($"{N(pl)} {N(pt)} m {N(pr)} {N(pt)} l {N(pr)} {N(bt)} l " +
                 $"{N(l + w * 0.46)} {N(bt)} l {N(l + w * 0.22)} {N(b + h * 0.04)} " +
                 $"l {N(l + w * 0.24)} {N(bt)} l {N(pl)} {N(bt)} l h B\n");
        // The three text lines use a darker 45% stroke whose width is 6% of the height, but at
        // least 0.6.
        s.Append(Fill(0.45)).Append(" RG ").Append(N(Math.Max(0.6, h * 0.06))).Append(" w\n");
        for (int i = 0; i < 3; i++)
        {
            // The lines sit 27%, 50% and 73% of the way down from pt to bt, so i = 1 lands halfway
            // down the body.
            double y = pt - (pt - bt) * (0.27 + 0.23 * i);
            s.Append($"{N(pl + w * 0.16)} {N(y)} m {N(pr - w * 0.16)} {N(y)} l S\n");
        }
        // Q restores the state that q saved, so this stream leaves no colour or width behind.
        s.Append("Q");
        return s.ToString();
    }

    // --- PDF dates ----------------------------------------------------------
    internal static string PdfDate(DateTime t)
    {
        // The offset is the local zone's offset at t. Hours and minutes are written as absolute
        // values after the sign, so an offset of −5:30 becomes -05'30'.
        TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(t);
        return $"D:{t:yyyyMMddHHmmss}{(off < TimeSpan.Zero ? '-' : '+')}{Math.Abs(off.Hours):00}'{Math.Abs(off.Minutes):00}'";
    }

    /// <summary>
    /// Only the leading 14 digits, or failing that 8, are read. Any time-zone suffix is ignored,
    /// and the result is taken as local time. A date-only string gives midnight, and anything else
    /// gives null.
    /// </summary>
    internal static DateTime? ParsePdfDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        if (s.StartsWith("D:")) s = s[2..];
        var inv = CultureInfo.InvariantCulture;
        var styles = DateTimeStyles.AssumeLocal;
        if (s.Length >= 14 && DateTime.TryParseExact(s[..14], "yyyyMMddHHmmss", inv, styles, out var d1)) return d1;
        if (s.Length >= 8 && DateTime.TryParseExact(s[..8], "yyyyMMdd", inv, styles, out var d2)) return d2;
        return null;
    }

    /// <summary>Adds a Highlight/Underline/Squiggly/StrikeOut annotation covering the given display-space lines.</summary>
    public void AddMarkup(int pageIndex, int subtype, IReadOnlyList<DisplayRect> lines, Rgba color, string? contents = null) =>
        WithPage(pageIndex, page =>
        {
            // With no lines, no annotation is created at all.
            if (lines.Count == 0) return;
            var g = PageGeometryOf(page);
            // subtype is passed to the library as given; a failed creation returns without an
            // error.
            IntPtr a = Native.FPDFPage_CreateAnnot(page, subtype);
            if (a == IntPtr.Zero) return;
            try
            {
                Native.FPDFAnnot_SetColor(a, Native.FPDFANNOT_COLORTYPE_Color, color.R, color.G, color.B, color.A);
                // The bounding box starts inverted and grows to cover every corner of every line.
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (var q in lines)
                {
                    // The display corners are taken in a fixed order: top-left, top-right,
                    // bottom-left, bottom-right. They map to quad points 1 to 4 after conversion,
                    // so a rotated page still gets each corner at its converted position.
                    var (x1, y1) = g.ToPage(q.X, q.Y);
                    var (x2, y2) = g.ToPage(q.Right, q.Y);
                    var (x3, y3) = g.ToPage(q.X, q.Bottom);
                    var (x4, y4) = g.ToPage(q.Right, q.Bottom);
                    var qp = new Native.FS_QUADPOINTSF
                    {
                        x1 = (float)x1, y1 = (float)y1, x2 = (float)x2, y2 = (float)y2,
                        x3 = (float)x3, y3 = (float)y3, x4 = (float)x4, y4 = (float)y4,
                    };
                    Native.FPDFAnnot_AppendAttachmentPoints(a, ref qp);
                    foreach (var (px, py) in new[] { (x1, y1), (x2, y2), (x3, y3), (x4, y4) })
                    {
                        minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
                        minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
                    }
                }
                // The annotation rect is the page-space box around every quad corner, so it covers
                // all the lines whatever the page rotation.
                var r = new Native.FS_RECTF { left = (float)minX, bottom = (float)minY, right = (float)maxX, top = (float)maxY };
                Native.FPDFAnnot_SetRect(a, ref r);
                Native.FPDFAnnot_SetFlags(a, Native.FPDF_ANNOT_FLAG_PRINT);
                if (contents != null) Native.FPDFAnnot_SetStringValue(a, "Contents", contents);
                // The author is the name of the operating-system user.
                Native.FPDFAnnot_SetStringValue(a, "T", Environment.UserName);
            }
            finally { Native.FPDFPage_CloseAnnot(a); }
        });

    /// <summary>Freehand ink annotation from display-space strokes.</summary>
    public void AddInk(int pageIndex, IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes,
        Rgba color, double width) =>
        WithPage(pageIndex, page =>
        {
            // A failed creation returns without an error and adds nothing.
            var g = PageGeometryOf(page);
            IntPtr a = Native.FPDFPage_CreateAnnot(page, Native.FPDF_ANNOT_INK);
            if (a == IntPtr.Zero) return;
            try
            {
                Native.FPDFAnnot_SetColor(a, Native.FPDFANNOT_COLORTYPE_Color, color.R, color.G, color.B, color.A);
                // The border width sets how thick the ink strokes are drawn; both corner radii are
                // 0.
                Native.FPDFAnnot_SetBorder(a, 0, 0, (float)width);
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (var stroke in strokes)
                {
                    // Each display point is converted to page space on its own, so the stroke
                    // keeps its shape under rotation.
                    var pts = stroke.Select(p =>
                    {
                        var (x, y) = g.ToPage(p.X, p.Y);
                        return new Native.FS_POINTF { x = (float)x, y = (float)y };
                    }).ToArray();
                    // An empty stroke is not added and does not count toward the bounds.
                    if (pts.Length == 0) continue;
                    Native.FPDFAnnot_AddInkStroke(a, pts, (nuint)pts.Length);
                    foreach (var q in pts)
                    {
                        minX = Math.Min(minX, q.x); maxX = Math.Max(maxX, q.x);
                        minY = Math.Min(minY, q.y); maxY = Math.Max(maxY, q.y);
                    }
                }
                // The rect grows by the full stroke width on every side, so thick lines at the
                // edges stay inside it.
                double m = width;
                var r = new Native.FS_RECTF { left = (float)(minX - m), bottom = (float)(minY - m),
                                              right = (float)(maxX + m), top = (float)(maxY + m) };
                Native.FPDFAnnot_SetRect(a, ref r);
                Native.FPDFAnnot_SetFlags(a, Native.FPDF_ANNOT_FLAG_PRINT);
            }
            finally { Native.FPDFPage_CloseAnnot(a); }
        });

    /// <summary>Adds a sticky-note annotation at a display-space point. The icon is
    /// painted by the document itself (see <see cref="NoteAppearance"/>).</summary>
    public void AddNote(int pageIndex, double x, double y, string text, Rgba color) =>
        WithPage(pageIndex, page =>
        {
            // A failed creation returns without an error and adds nothing.
            var g = PageGeometryOf(page);
            IntPtr a = Native.FPDFPage_CreateAnnot(page, Native.FPDF_ANNOT_TEXT);
            if (a == IntPtr.Zero) return;
            try
            {
                var (px, py) = g.ToPage(x, y);
                // The icon is a fixed 20-unit square in page space whose top-left corner is at the
                // point; (100, 700) gives left 100, right 120, bottom 680, top 700.
                var r = new Native.FS_RECTF { left = (float)px, top = (float)py, right = (float)px + 20, bottom = (float)py - 20 };
                Native.FPDFAnnot_SetRect(a, ref r);
                Native.FPDFAnnot_SetColor(a, Native.FPDFANNOT_COLORTYPE_Color, color.R, color.G, color.B, color.A);
                Native.FPDFAnnot_SetStringValue(a, "Contents", text);
                Native.FPDFAnnot_SetStringValue(a, "T", Environment.UserName);
                Native.FPDFAnnot_SetStringValue(a, "M", PdfDate(DateTime.Now));
                Native.FPDFAnnot_SetStringValue(a, "CreationDate", PdfDate(DateTime.Now));
                // The NoZoom and NoRotate flags are set together with Print, so the icon's size
                // and orientation are marked to stay fixed.
                Native.FPDFAnnot_SetFlags(a, Native.FPDF_ANNOT_FLAG_PRINT | Native.FPDF_ANNOT_FLAG_NOZOOM
                    | Native.FPDF_ANNOT_FLAG_NOROTATE);
                // The appearance is drawn from the same rect that was just set, so icon and
                // annotation line up.
                Native.FPDFAnnot_SetAP(a, Native.FPDF_ANNOT_APPEARANCEMODE_NORMAL, NoteAppearance(r, color));
            }
            finally { Native.FPDFPage_CloseAnnot(a); }
        });

    /// <summary>Adds a Stamp annotation carrying the image itself and the tag that identifies it.</summary>
    public void AddStampAnnotation(int pageIndex, byte[] bgra, int width, int height,
        DisplayRect rect, string tag, string? name = null) =>
        WithPage(pageIndex, page =>
        {
            // Unlike the markup, ink and note methods, a failure here throws instead of returning
            // quietly.
            var g = PageGeometryOf(page);
            IntPtr a = Native.FPDFPage_CreateAnnot(page, Native.FPDF_ANNOT_STAMP);
            if (a == IntPtr.Zero) throw new PdfException("The stamp could not be added.");
            try
            {
                var (l, b, r, t) = g.ToPage(rect);
                var fr = new Native.FS_RECTF { left = (float)l, bottom = (float)b, right = (float)r, top = (float)t };
                Native.FPDFAnnot_SetRect(a, ref fr);
                // The image object is placed with the same display rect, so it covers the
                // annotation's rectangle.
                IntPtr obj = CreateImageObject(page, bgra, width, height, rect);
                // When the append fails, the object was not attached to the annotation, so it is
                // destroyed here before throwing.
                if (Native.FPDFAnnot_AppendObject(a, obj) == 0)
                {
                    Native.FPDFPageObj_Destroy(obj);
                    throw new PdfException("The stamp could not be added.");
                }
                Native.FPDFAnnot_SetFlags(a, Native.FPDF_ANNOT_FLAG_PRINT);
                // GetAnnotations reports this key as NorneriaTag.
                Native.FPDFAnnot_SetStringValue(a, "NorneriaTag", tag);
                // The optional name is stored as Contents, which GetAnnotations reports as
                // Contents.
                if (name != null) Native.FPDFAnnot_SetStringValue(a, "Contents", name);
            }
            finally { Native.FPDFPage_CloseAnnot(a); }
        });

    /// <summary>Returns the BGRA pixels behind a stamp annotation, or null if not one.</summary>
    public (byte[] Pixels, int Width, int Height)? GetStampImage(int pageIndex, int annotIndex) =>
        WithPage<(byte[] Pixels, int Width, int Height)?>(pageIndex, page =>
        {
            // A handle that cannot be opened gives null.
            IntPtr a = Native.FPDFPage_GetAnnot(page, annotIndex);
            if (a == IntPtr.Zero) return null;
            try
            {
                // The first image object that yields a bitmap wins. Other object types and
                // unreadable bitmaps are skipped, and an annotation with no image, stamp or not,
                // gives null.
                int n = Native.FPDFAnnot_GetObjectCount(a);
                for (int i = 0; i < n; i++)
                {
                    IntPtr obj = Native.FPDFAnnot_GetObject(a, i);
                    if (Native.FPDFPageObj_GetType(obj) != Native.FPDF_PAGEOBJ_IMAGE) continue;
                    IntPtr bmp = Native.FPDFImageObj_GetBitmap(obj);
                    if (bmp == IntPtr.Zero) continue;
                    // The return value is built before the finally runs, so the native bitmap is
                    // destroyed only after its pixels have been copied.
                    try { return ReadBitmap(bmp); }
                    finally { Native.FPDFBitmap_Destroy(bmp); }
                }
                return null;
            }
            finally { Native.FPDFPage_CloseAnnot(a); }
        });

    /// <summary>
    /// Rows may be padded, so the whole stride × height buffer is copied and then repacked row by
    /// row using the stride.
    /// </summary>
    internal static (byte[] Bgra, int W, int H) ReadBitmap(IntPtr bmp)
    {
        int w = Native.FPDFBitmap_GetWidth(bmp), h = Native.FPDFBitmap_GetHeight(bmp);
        int stride = Native.FPDFBitmap_GetStride(bmp);
        int fmt = Native.FPDFBitmap_GetFormat(bmp);
        var raw = new byte[stride * h];
        Marshal.Copy(Native.FPDFBitmap_GetBuffer(bmp), raw, 0, raw.Length);
        // Re-pack to tightly packed BGRA regardless of source format.
        var outp = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int di = (y * w + x) * 4;
                switch (fmt)
                {
                    // A gray pixel has one byte, which is copied into B, G and R with alpha set to
                    // 255.
                    case Native.FPDFBitmap_Gray:
                        byte v = raw[y * stride + x];
                        outp[di] = outp[di + 1] = outp[di + 2] = v; outp[di + 3] = 0xFF; break;
                    // A BGR pixel has three bytes, so the source offset steps by 3 per column and
                    // alpha is set to 255.
                    case Native.FPDFBitmap_BGR:
                        int si3 = y * stride + x * 3;
                        outp[di] = raw[si3]; outp[di + 1] = raw[si3 + 1]; outp[di + 2] = raw[si3 + 2]; outp[di + 3] = 0xFF; break;
                    // In BGRx the fourth byte is not alpha, so it is ignored and alpha is set to
                    // 255.
                    case Native.FPDFBitmap_BGRx:
                        int si4 = y * stride + x * 4;
                        outp[di] = raw[si4]; outp[di + 1] = raw[si4 + 1]; outp[di + 2] = raw[si4 + 2]; outp[di + 3] = 0xFF; break;
                    // Any other format is read as four-byte BGRA, and its alpha is copied as it
                    // is.
                    default:
                        int s = y * stride + x * 4;
                        outp[di] = raw[s]; outp[di + 1] = raw[s + 1]; outp[di + 2] = raw[s + 2]; outp[di + 3] = raw[s + 3]; break;
                }
            }
        }
        return (outp, w, h);
    }
}
