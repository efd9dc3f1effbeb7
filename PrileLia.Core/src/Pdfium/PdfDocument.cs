/*
 * Wraps a native PDF document handle together with its form-fill environment. Open copies the file
 * into unmanaged memory, which stays owned by the instance until Dispose because the document is
 * loaded from that memory. Public calls go through PdfEngine.Run. Page work goes through
 * WithPageUnlocked, which loads the page, tells the form environment, runs a callback and closes
 * the page again. Rendering writes into pinned managed buffers. Text, search, bookmarks and links
 * read through native handles that are closed in finally blocks, and SaveToBytes collects output
 * through a write callback.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PrileLia.Core.Pdfium;

/// <summary>
/// One open PDF revision together with its form-fill environment.
/// All calls go through <see cref="PdfEngine"/> and must be made from its thread.
/// </summary>
public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// _data is the unmanaged copy of the file; it must outlive _doc, which reads from it.
    /// _formInfo is the callback block given to the form-fill environment.
    /// </summary>
    private IntPtr _doc, _data, _formHandle, _formInfo;
    private bool _disposed;

    internal IntPtr Handle => _doc;
    internal IntPtr FormHandle => _formHandle;
    /// <summary>
    /// This is the password given to Open; it is null for documents made by CreateNew.
    /// </summary>
    public string? Password { get; }

    private PdfDocument(IntPtr doc, IntPtr data, string? password)
    {
        _doc = doc; _data = data; Password = password;
    }

    public static PdfDocument Open(string path, string? password = null)
        => Open(File.ReadAllBytes(path), password);

    public static PdfDocument Open(byte[] bytes, string? password = null) => PdfEngine.Run(() =>
    {
        // At least one byte is allocated, so an empty input still gets a valid pointer and fails
        // as a format error.
        IntPtr data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        Marshal.Copy(bytes, 0, data, bytes.Length);
        IntPtr doc = Native.FPDF_LoadMemDocument64(data, (nuint)bytes.Length, password);
        // The error code is read before the buffer is freed. A password error throws its own
        // exception type so callers can ask for one again.
        if (doc == IntPtr.Zero)
        {
            uint err = Native.FPDF_GetLastError();
            Marshal.FreeHGlobal(data);
            if (err == Native.FPDF_ERR_PASSWORD) throw new PdfPasswordException();
            string msg = err switch
            {
                Native.FPDF_ERR_FILE    => "The file could not be read.",
                Native.FPDF_ERR_FORMAT  => "This file is not a PDF document or it is damaged.",
                Native.FPDF_ERR_SECURITY => "This document uses a security method that is not supported.",
                _ => "The PDF document could not be opened.",
            };
            throw new PdfException(msg);
        }
        // From here the document owns data and frees it in Dispose.
        var d = new PdfDocument(doc, data, password);
        d.InitForms();
        return d;
    });

    public static PdfDocument CreateNew() => PdfEngine.Run(() =>
    {
        // A new document has no backing buffer, so _data stays zero and Dispose skips freeing it.
        var d = new PdfDocument(Native.FPDF_CreateNewDocument(), IntPtr.Zero, null);
        d.InitForms();
        return d;
    });

    /// <summary>
    /// The callback block is allocated before the environment is set up, and Dispose frees both:
    /// the environment inside the engine, the block afterwards.
    /// </summary>
    private void InitForms()
    {
        _formInfo = FormCallbacks.Allocate();
        _formHandle = Native.FPDFDOC_InitFormFillEnvironment(_doc, _formInfo);
    }

    // --- Document properties ------------------------------------------------

    public int PageCount => PdfEngine.Run(() => Native.FPDF_GetPageCount(_doc));
    /// <summary>
    /// The library reports −1 for an unencrypted document, so any revision of 0 or more counts as
    /// encrypted.
    /// </summary>
    public bool IsEncrypted => PdfEngine.Run(() => Native.FPDF_GetSecurityHandlerRevision(_doc) >= 0);
    public uint Permissions => PdfEngine.Run(() => Native.FPDF_GetDocPermissions(_doc));
    public int FormType => PdfEngine.Run(() => Native.FPDF_GetFormType(_doc));

    public string GetMeta(string tag) => PdfEngine.Run(() =>
    {
        // The first call only asks for the byte length, which includes a two-byte terminator, so 2
        // or less means empty.
        uint n = Native.FPDF_GetMetaText(_doc, tag, null, 0);
        if (n <= 2) return "";
        byte[] buf = new byte[n];
        Native.FPDF_GetMetaText(_doc, tag, buf, n);
        return Utf16(buf);
    });

    // --- Geometry -----------------------------------------------------------

    public PageGeometry GetGeometry(int index) =>
        PdfEngine.Run(() => WithPageUnlocked(index, PageGeometryOf));

    /// <summary>
    /// All pages are loaded and closed in turn within one engine call, so only one page is open at
    /// a time.
    /// </summary>
    public IReadOnlyList<PageGeometry> GetAllGeometry() => PdfEngine.Run(() =>
    {
        int n = Native.FPDF_GetPageCount(_doc);
        var r = new PageGeometry[n];
        for (int i = 0; i < n; i++) r[i] = WithPageUnlocked(i, PageGeometryOf);
        return r;
    });

    /// <summary>
    /// The crop box is preferred, then the media box, then the page's width and height from origin
    /// 0. A box is rejected when the call fails or its width or height is zero or less.
    /// </summary>
    internal static PageGeometry PageGeometryOf(IntPtr page)
    {
        float l, b, rt, t;
        if (Native.FPDFPage_GetCropBox(page, out l, out b, out rt, out t) == 0
            || rt - l <= 0 || t - b <= 0)
        {
            if (Native.FPDFPage_GetMediaBox(page, out l, out b, out rt, out t) == 0
                || rt - l <= 0 || t - b <= 0)
            {
                // Last resort: the page's own width and height.
                l = 0; b = 0; rt = Native.FPDF_GetPageWidthF(page); t = Native.FPDF_GetPageHeightF(page);
            }
        }
        // Swapping keeps l ≤ rt and b ≤ t even when the box was stored with corners reversed.
        if (l > rt) (l, rt) = (rt, l);
        if (b > t) (b, t) = (t, b);
        // Masking with 3 keeps the rotation as 0 to 3 quarter turns.
        int rot = Native.FPDFPage_GetRotation(page) & 3;
        return new PageGeometry(l, b, rt, t, rot);
    }

    // --- Rendering ----------------------------------------------------------

    internal T WithPageUnlocked<T>(int index, Func<IntPtr, T> f)
    {
        // Nothing here moves work to the engine thread; it is only called from inside
        // PdfEngine.Run. The error message shows the page number counting from 1.
        ThrowIfDisposed();
        IntPtr page = Native.FPDF_LoadPage(_doc, index);
        if (page == IntPtr.Zero)
        {
            throw new PdfException($"Page {index + 1} could not be loaded.");
        }
        // Form notification after loading is paired with the notification before closing, and both
        // run only when a form environment exists.
        if (_formHandle != IntPtr.Zero) Native.FORM_OnAfterLoadPage(page, _formHandle);
        try
        {
            return f(page);
        }
        finally
        {
            if (_formHandle != IntPtr.Zero) Native.FORM_OnBeforeClosePage(page, _formHandle);
            Native.FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// This runs the page callback on the engine thread and returns its result.
    /// </summary>
    internal T WithPage<T>(int index, Func<IntPtr, T> f) =>
        PdfEngine.Run(() => WithPageUnlocked(index, f));

    /// <summary>
    /// The action is wrapped in a function returning 0 so the one WithPageUnlocked path serves both
    /// forms.
    /// </summary>
    internal void WithPage(int index, Action<IntPtr> a) => PdfEngine.Run(() =>
        WithPageUnlocked(index, p => { a(p); return 0; }));

    public RenderedBitmap Render(int index, int width, int height,
        bool annotations = true, bool forms = true, bool grayscale = false,
        bool printing = false, uint background = 0xFFFFFFFF)
    {
        // Sizes are clamped to at least 1 pixel, so the bitmap and buffer are never empty.
        width = Math.Max(1, width); height = Math.Max(1, height);
        int stride = width * 4;
        var buf = new byte[stride * height];
        // The array is pinned so the native bitmap draws straight into it; it is unpinned only
        // after rendering has finished.
        var pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            PdfEngine.Run(() => WithPageUnlocked(index, page =>
            {
                IntPtr bmp = Native.FPDFBitmap_CreateEx(width, height, Native.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), stride);
                try
                {
                    // The background is filled first because rendering paints over existing
                    // pixels; the default 0xFFFFFFFF is opaque white.
                    Native.FPDFBitmap_FillRect(bmp, 0, 0, width, height, background);
                    int flags = (annotations ? Native.FPDF_ANNOT : 0)
                              | (grayscale ? Native.FPDF_GRAYSCALE : 0)
                              | (printing ? Native.FPDF_PRINTING : 0);
                    Native.FPDF_RenderPageBitmap(bmp, page, 0, 0, width, height, 0, flags);
                    // Form fields are drawn only when both forms and annotations are requested.
                    if (forms && annotations && _formHandle != IntPtr.Zero)
                        Native.FPDF_FFLDraw(_formHandle, bmp, page, 0, 0, width, height, 0, flags);
                }
                finally { Native.FPDFBitmap_Destroy(bmp); }
                return 0;
            }));
        }
        finally { pin.Free(); }
        return new RenderedBitmap(buf, width, height, stride);
    }

    /// <summary>
    /// Renders the visible rectangle only. <paramref name="clip"/> is in
    /// display space (left, top, width, height at <paramref name="scale"/> px/pt).
    /// Output is a tile bitmap; unpainted areas are opaque white.
    /// </summary>
    public RenderedBitmap RenderRegion(int index, double scale, DisplayRect clip,
        bool annotations = true, bool forms = true)
    {
        // The tile is the clip size in pixels, rounded up; a clip width of 100.2 at scale 2 gives
        // 201 pixels.
        int w = Math.Max(1, (int)Math.Ceiling(clip.W * scale));
        int h = Math.Max(1, (int)Math.Ceiling(clip.H * scale));
        int stride = w * 4;
        var buf = new byte[stride * h];
        var pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            PdfEngine.Run(() => WithPageUnlocked(index, page =>
            {
                var g = PageGeometryOf(page);
                // The whole page is rendered at scale with a negative offset, so the clip's
                // top-left lands at tile pixel 0,0; clip.X = 50 at scale 2 gives ox = −100.
                int fw = (int)Math.Round(g.Width * scale);
                int fh = (int)Math.Round(g.Height * scale);
                int ox = -(int)Math.Round(clip.X * scale);
                int oy = -(int)Math.Round(clip.Y * scale);
                IntPtr bmp = Native.FPDFBitmap_CreateEx(w, h, Native.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), stride);
                try
                {
                    Native.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                    // The whole tile is filled white first, so any area the page does not cover
                    // stays opaque white.
                    int flags = annotations ? Native.FPDF_ANNOT : 0;
                    Native.FPDF_RenderPageBitmap(bmp, page, ox, oy, fw, fh, 0, flags);
                    if (forms && annotations && _formHandle != IntPtr.Zero)
                        Native.FPDF_FFLDraw(_formHandle, bmp, page, ox, oy, fw, fh, 0, flags);
                }
                finally { Native.FPDFBitmap_Destroy(bmp); }
                return 0;
            }));
        }
        finally { pin.Free(); }
        return new RenderedBitmap(buf, w, h, stride);
    }

    /// <summary>Renders directly to a device context for printing.</summary>
    public void RenderToDC(int index, IntPtr hdc, int x, int y, int w, int h, int rotate, bool grayscale)
    {
        // Annotations and print mode are always on here; only grayscale is optional, and rotate is
        // passed through unchanged.
        PdfEngine.Run(() => WithPageUnlocked(index, page =>
        {
            int flags = Native.FPDF_ANNOT | Native.FPDF_PRINTING
                      | (grayscale ? Native.FPDF_GRAYSCALE : 0);
            Native.FPDF_RenderPage(hdc, page, x, y, w, h, rotate, flags);
            return 0;
        }));
    }

    // --- Text ---------------------------------------------------------------

    /// <summary>Per-character data for a page.</summary>
    public IReadOnlyList<TextChar> GetChars(int index) => WithPage(index, page =>
    {
        // The text page is closed in finally, so an exception while reading characters does not
        // leave it open.
        IntPtr tp = Native.FPDFText_LoadPage(page);
        try
        {
            int n = Native.FPDFText_CountChars(tp);
            var list = new List<TextChar>(n);
            for (int i = 0; i < n; i++)
            {
                uint u = Native.FPDFText_GetUnicode(tp, i);
                Native.FPDFText_GetCharBox(tp, i, out double l, out double r, out double b, out double t);
                // A code point above 0xFFFF does not fit in one char, so it becomes U+FFFD. Boxes
                // are kept in page coordinates.
                list.Add(new TextChar((char)(u > 0xFFFF ? 0xFFFD : (ushort)u),
                    l, b, r, t,
                    Native.FPDFText_GetFontSize(tp, i)));
            }
            return list;
        }
        finally { Native.FPDFText_ClosePage(tp); }
    });

    public string GetText(int index) => WithPage(index, page =>
    {
        IntPtr tp = Native.FPDFText_LoadPage(page);
        try
        {
            int n = Native.FPDFText_CountChars(tp);
            if (n <= 0) return "";
            // One extra slot holds the terminator. The written count includes it, and Chars drops
            // it.
            var buf = new ushort[n + 1];
            int w = Native.FPDFText_GetText(tp, 0, n, buf);
            return Chars(buf, w);
        }
        finally { Native.FPDFText_ClosePage(tp); }
    });

    /// <summary>Text of a character range.</summary>
    public string GetText(int index, int start, int count) => WithPage(index, page =>
    {
        IntPtr tp = Native.FPDFText_LoadPage(page);
        try
        {
            // A count of zero or less returns "" without asking the library for text.
            if (count <= 0) return "";
            var buf = new ushort[count + 1];
            int w = Native.FPDFText_GetText(tp, start, count, buf);
            return Chars(buf, w);
        }
        finally { Native.FPDFText_ClosePage(tp); }
    });

    public IReadOnlyList<(double Left, double Bottom, double Right, double Top)> GetTextRects(
        int index, int start, int count) => WithPage(index, page =>
    {
        IntPtr tp = Native.FPDFText_LoadPage(page);
        try
        {
            var list = new List<(double, double, double, double)>();
            // CountRects works out the rectangles for the range, and GetRect then reads them by
            // index. The left, top, right, bottom output is reordered to left, bottom, right, top.
            int n = Native.FPDFText_CountRects(tp, start, count);
            for (int i = 0; i < n; i++)
            {
                Native.FPDFText_GetRect(tp, i, out double l, out double t, out double r, out double b);
                list.Add((l, b, r, t));
            }
            return list;
        }
        finally { Native.FPDFText_ClosePage(tp); }
    });

    /// <summary>Finds all matches on a page. Returns char ranges.</summary>
    public readonly record struct SearchHit(int Page, int Start, int Count);

    public IReadOnlyList<SearchHit> Search(int index, string query,
        bool matchCase, bool wholeWord) => WithPage(index, page =>
    {
        var hits = new List<SearchHit>();
        // An empty query returns no hits without loading the text page.
        if (string.IsNullOrEmpty(query)) return hits;
        IntPtr tp = Native.FPDFText_LoadPage(page);
        try
        {
            uint flags = (matchCase ? Native.FPDF_MATCHCASE : 0)
                       | (wholeWord ? Native.FPDF_MATCHWHOLEWORD : 0);
            IntPtr s = Native.FPDFText_FindStart(tp, query, flags, 0);
            try
            {
                // Each match found adds one hit with its starting character index and character
                // count, in the order they are found.
                while (Native.FPDFText_FindNext(s) != 0)
                {
                    hits.Add(new SearchHit(index, Native.FPDFText_GetSchResultIndex(s),
                        Native.FPDFText_GetSchCount(s)));
                }
            }
            finally { Native.FPDFText_FindClose(s); }
        }
        finally { Native.FPDFText_ClosePage(tp); }
        return hits;
    });

    public int CharIndexAt(int index, double x, double y, double tolerance) => WithPage(index, page =>
    {
        IntPtr tp = Native.FPDFText_LoadPage(page);
        // x and y are in page space and the same tolerance is used on both axes; the library's
        // result, including its not-found value, is returned as it is.
        try { return Native.FPDFText_GetCharIndexAtPos(tp, x, y, tolerance, tolerance); }
        finally { Native.FPDFText_ClosePage(tp); }
    });

    // --- Bookmarks ----------------------------------------------------------

    public sealed record Bookmark(string Title, int PageIndex, IReadOnlyList<Bookmark> Children);

    public IReadOnlyList<Bookmark> GetBookmarks() => PdfEngine.Run(() =>
        ReadBookmarks(IntPtr.Zero, 0));

    /// <summary>
    /// A depth limit of 16 and a limit of 5000 siblings per level make even a cyclic or very large
    /// outline end.
    /// </summary>
    private IReadOnlyList<Bookmark> ReadBookmarks(IntPtr parent, int depth)
    {
        var list = new List<Bookmark>();
        if (depth > 16) return list;
        IntPtr bm = Native.FPDFBookmark_GetFirstChild(_doc, parent);
        int guard = 0;
        while (bm != IntPtr.Zero && guard++ < 5000)
        {
            // The first call asks for the byte length; the buffer has at least 2 bytes so Utf16
            // has room even when the title is empty.
            uint tn = Native.FPDFBookmark_GetTitle(bm, null, 0);
            var tb = new byte[Math.Max(2, tn)];
            Native.FPDFBookmark_GetTitle(bm, tb, tn);
            var dest = Native.FPDFBookmark_GetDest(_doc, bm);
            // A bookmark with no direct destination falls back to the destination of its action,
            // if it has one.
            if (dest == IntPtr.Zero)
            {
                IntPtr act = Native.FPDFBookmark_GetAction(bm);
                if (act != IntPtr.Zero) dest = Native.FPDFAction_GetDest(_doc, act);
            }
            // −1 marks a bookmark that leads to no page.
            int page = dest == IntPtr.Zero ? -1 : Native.FPDFDest_GetDestPageIndex(_doc, dest);
            list.Add(new Bookmark(Utf16(tb), page, ReadBookmarks(bm, depth + 1)));
            bm = Native.FPDFBookmark_GetNextSibling(_doc, bm);
        }
        return list;
    }

    // --- Links --------------------------------------------------------------

    /// <summary>Internal or external destination under a point.</summary>
    public (int Page, string? Uri)? LinkAt(int index, double x, double y) => WithPage(index, page =>
    {
        // Results are checked in order: a direct destination, then a GoTo action, then a URI
        // action. A URI returns page −1, and anything else returns null.
        IntPtr link = Native.FPDFLink_GetLinkAtPoint(page, x, y);
        if (link == IntPtr.Zero) return ((int, string?)?)null;
        IntPtr dest = Native.FPDFLink_GetDest(_doc, link);
        if (dest != IntPtr.Zero) return (Native.FPDFDest_GetDestPageIndex(_doc, dest), (string?)null);
        IntPtr act = Native.FPDFLink_GetAction(link);
        if (act == IntPtr.Zero) return null;
        uint type = Native.FPDFAction_GetType(act);
        if (type == Native.PDFACTION_GOTO)
        {
            IntPtr d = Native.FPDFAction_GetDest(_doc, act);
            return d != IntPtr.Zero ? (Native.FPDFDest_GetDestPageIndex(_doc, d), (string?)null) : null;
        }
        if (type == Native.PDFACTION_URI)
        {
            uint n = Native.FPDFAction_GetURIPath(_doc, act, null, 0);
            if (n == 0) return null;
            var buf = new byte[n];
            Native.FPDFAction_GetURIPath(_doc, act, buf, n);
            // The length includes a trailing NUL, which is dropped by decoding n − 1 bytes as
            // UTF-8.
            return (-1, Encoding.UTF8.GetString(buf, 0, (int)n - 1));
        }
        return null;
    });

    // --- Bytes --------------------------------------------------------------

    public byte[] SaveToBytes(bool removeSecurity = false) => PdfEngine.Run(() =>
    {
        ThrowIfDisposed();
        using var ms = new MemoryStream();
        // Each block is copied from native memory into the stream, and returning 1 tells the
        // library the write succeeded.
        var cb = new Native.WriteBlockDelegate((_, data, size) =>
        {
            if (size == 0) return 1;
            var chunk = new byte[size];
            Marshal.Copy(data, chunk, 0, (int)size);
            ms.Write(chunk, 0, chunk.Length);
            return 1;
        });
        var fw = new Native.FPDF_FILEWRITE
        {
            version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(cb),
        };
        // removeSecurity asks for a copy with security removed; otherwise the file is written in
        // full rather than incrementally.
        int ok = Native.FPDF_SaveAsCopy(_doc, ref fw,
            removeSecurity ? Native.FPDF_REMOVE_SECURITY : Native.FPDF_NO_INCREMENTAL);
        // The native side holds only a function pointer, so the delegate is kept alive until the
        // save returns.
        GC.KeepAlive(cb);
        if (ok == 0) throw new PdfException("The document could not be saved.");
        return ms.ToArray();
    });

    // --- Helpers ------------------------------------------------------------

    private static string Chars(ushort[] buf, int written)
    {
        // written counts the terminator; clamping means 0 or 1 gives an empty string and a count
        // past the buffer is capped.
        int c = Math.Clamp(written - 1, 0, buf.Length);
        var chars = new char[c];
        for (int i = 0; i < c; i++) chars[i] = (char)buf[i];
        return new string(chars);
    }

    internal static string Utf16(byte[] buf)
    {
        // Trailing zero code units are trimmed, so the bytes 41 00 42 00 00 00 give "AB"; a final
        // odd byte is ignored.
        int n = buf.Length / 2;
        while (n > 0 && buf[2 * n - 1] == 0 && buf[2 * n - 2] == 0) n--;
        return Encoding.Unicode.GetString(buf, 0, n * 2);
    }

    internal static string Utf16(byte[] buf, uint len)
    {
        // Only the first len bytes are used, capped at the buffer length, before trimming.
        int n = (int)Math.Min(len, buf.Length);
        return Utf16(buf.AsSpan(0, n).ToArray());
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(PdfDocument));
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first. The form environment is shut down before the
        // document is closed.
        PdfEngine.Run(() =>
        {
            if (_disposed) return;
            _disposed = true;
            if (_formHandle != IntPtr.Zero) Native.FPDFDOC_ExitFormFillEnvironment(_formHandle);
            _formHandle = IntPtr.Zero;
            if (_doc != IntPtr.Zero) Native.FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
        });
        // The file copy is freed only after the document closed, since the document reads from it;
        // this runs outside the engine call.
        if (_formInfo != IntPtr.Zero) Marshal.FreeHGlobal(_formInfo);
        if (_data != IntPtr.Zero) Marshal.FreeHGlobal(_data);
        _formInfo = _data = IntPtr.Zero;
    }
}
