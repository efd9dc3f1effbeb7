/*
 * Declares PDFium's native entry points and the integer codes they take or return, so managed code
 * can open, render, edit, search, annotate and save PDFs through opaque nint handles. Handles flow
 * down from a document to pages, then to page objects, text pages, annotations, search handles and
 * bitmaps, and each comes from a load, create or get call. Callers own the release order: close
 * child handles before their page, pages before their document, and call FPDF_InitLibrary before
 * anything else.
 */
using System.Runtime.InteropServices;

namespace PrileLia.Core.Pdfium;

/// <summary>PDFium P/Invoke declarations (the subset the viewer and editor use).</summary>
internal static class Native
{
    /// <summary>
    /// The runtime's native loader adds the platform prefix and extension to this name, so one
    /// string can resolve pdfium.dll, libpdfium.so or libpdfium.dylib.
    /// </summary>
    private const string Lib = "pdfium";

    // FPDF_RenderPageBitmap flags
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_LCD_TEXT = 0x02;
    public const int FPDF_GRAYSCALE = 0x08;
    /// <summary>
    /// Swaps red and blue in the output, for buffers handed to code that expects RGBA instead of
    /// PDFium's default BGRA.
    /// </summary>
    public const int FPDF_REVERSE_BYTE_ORDER = 0x10;
    public const int FPDF_PRINTING = 0x800;

    // Bitmap formats
    public const int FPDFBitmap_Gray = 1;
    public const int FPDFBitmap_BGR = 2;
    public const int FPDFBitmap_BGRx = 3;
    public const int FPDFBitmap_BGRA = 4;

    // Save flags
    public const uint FPDF_INCREMENTAL = 1;
    public const uint FPDF_NO_INCREMENTAL = 2;
    public const uint FPDF_REMOVE_SECURITY = 3;

    // Page object types
    public const int FPDF_PAGEOBJ_TEXT = 1;
    public const int FPDF_PAGEOBJ_PATH = 2;
    public const int FPDF_PAGEOBJ_IMAGE = 3;
    public const int FPDF_PAGEOBJ_SHADING = 4;
    public const int FPDF_PAGEOBJ_FORM = 5;

    // Fill modes
    public const int FPDF_FILLMODE_NONE = 0;
    public const int FPDF_FILLMODE_ALTERNATE = 1;
    public const int FPDF_FILLMODE_WINDING = 2;

    // Font types
    public const int FPDF_FONT_TYPE1 = 1;
    public const int FPDF_FONT_TRUETYPE = 2;

    // Text render modes
    public const int FPDF_TEXTRENDERMODE_FILL = 0;
    public const int FPDF_TEXTRENDERMODE_INVISIBLE = 3;

    // Annotation subtypes
    public const int FPDF_ANNOT_TEXT = 1;
    /// <summary>
    /// Both the FPDF_ANNOT_ and ANNOT_ prefixes appear; only the number reaches the native side,
    /// through FPDFPage_CreateAnnot and FPDFAnnot_GetSubtype.
    /// </summary>
    public const int ANNOT_LINK = 2;
    public const int ANNOT_FREETEXT = 3;
    public const int ANNOT_LINE = 4;
    public const int ANNOT_SQUARE = 5;
    public const int ANNOT_CIRCLE = 6;
    /// <summary>
    /// Highlight, underline, squiggly and strikeout mark text through quads added with
    /// FPDFAnnot_AppendAttachmentPoints, one FS_QUADPOINTSF per covered run.
    /// </summary>
    public const int ANNOT_HIGHLIGHT = 9;
    public const int ANNOT_UNDERLINE = 10;
    public const int ANNOT_SQUIGGLY = 11;
    public const int ANNOT_STRIKEOUT = 12;
    public const int FPDF_ANNOT_STAMP = 13;
    /// <summary>
    /// Ink annotations get their lines from FPDFAnnot_AddInkStroke, one call per stroke.
    /// </summary>
    public const int FPDF_ANNOT_INK = 15;
    public const int ANNOT_POPUP = 16;
    /// <summary>
    /// Widgets are form fields; the FPDFAnnot_GetFormField* calls need the form handle from
    /// FPDFDOC_InitFormFillEnvironment.
    /// </summary>
    public const int FPDF_ANNOT_WIDGET = 20;

    // Annotation color types
    public const int FPDFANNOT_COLORTYPE_Color = 0;
    public const int FPDFANNOT_COLORTYPE_InteriorColor = 1;

    // Annotation flags
    public const int FPDF_ANNOT_FLAG_PRINT = 1 << 2;
    public const int FPDF_ANNOT_FLAG_NOZOOM = 1 << 3;
    public const int FPDF_ANNOT_FLAG_NOROTATE = 1 << 4;

    // Annotation appearance modes
    public const int FPDF_ANNOT_APPEARANCEMODE_NORMAL = 0;

    // FPDF_GetLastError codes
    public const uint FPDF_ERR_FILE = 2;
    public const uint FPDF_ERR_FORMAT = 3;
    public const uint FPDF_ERR_PASSWORD = 4;
    public const uint FPDF_ERR_SECURITY = 5;

    // FPDFText_FindStart flags
    public const uint FPDF_MATCHCASE = 1;
    public const uint FPDF_MATCHWHOLEWORD = 2;

    // Action types
    public const uint PDFACTION_GOTO = 1;
    public const uint PDFACTION_URI = 3;

    // Path segment types (FPDFPathSegment_GetType)
    public const int FPDF_PATHSEGMENT_LINETO = 0;
    public const int FPDF_PATHSEGMENT_BEZIERTO = 1;
    public const int FPDF_PATHSEGMENT_MOVETO = 2;

    // Line join and cap styles
    public const int FPDF_LINEJOIN_ROUND = 1;
    public const int FPDF_LINECAP_ROUND = 1;

    // Form field types (FPDFAnnot_GetFormFieldType / FPDF_GetFormType)
    public const int FPDF_FORMFIELD_UNKNOWN = 0;
    public const int FPDF_FORMFIELD_PUSHBUTTON = 1;
    public const int FPDF_FORMFIELD_CHECKBOX = 2;
    public const int FPDF_FORMFIELD_RADIOBUTTON = 3;
    public const int FPDF_FORMFIELD_COMBOBOX = 4;
    public const int FPDF_FORMFIELD_LISTBOX = 5;
    public const int FPDF_FORMFIELD_TEXTFIELD = 6;
    public const int FPDF_FORMFIELD_SIGNATURE = 7;

    // FPDFPage_Flatten flags
    public const int FLAT_NORMALDISPLAY = 0;
    public const int FLAT_PRINT = 1;

    // ---------- structs ----------
    [StructLayout(LayoutKind.Sequential)]
    public struct FS_MATRIX
    {
        /// <summary>
        /// Affine matrix in PDF order: (x, y) maps to (a*x + c*y + e, b*x + d*y + f), so a = d = 2,
        /// e = 10 doubles size and shifts 10 units right.
        /// </summary>
        public float a, b, c, d, e, f;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_RECTF
    {
        /// <summary>
        /// Field order must match the native struct; page y grows upward, so top is normally
        /// greater than bottom.
        /// </summary>
        public float left, top, right, bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_SIZEF
    {
        /// <summary>
        /// Page size in points, 1/72 inch, as filled by FPDF_GetPageSizeByIndexF.
        /// </summary>
        public float width, height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_POINTF
    {
        public float x, y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_QUADPOINTSF
    {
        /// <summary>
        /// Four corners of one quadrilateral as eight floats in a row, so one struct maps to one
        /// native quad.
        /// </summary>
        public float x1, y1, x2, y2, x3, y3, x4, y4;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FPDF_IMAGEOBJ_METADATA
    {
        /// <summary>
        /// Filled by FPDFImageObj_GetImageMetadata; the DPI fields depend on the page passed with
        /// it.
        /// </summary>
        public uint width;
        public uint height;
        public float horizontal_dpi;
        public float vertical_dpi;
        public uint bits_per_pixel;
        public int colorspace;
        public int marked_content_id;
    }

    /// <summary>
    /// PDFium calls this to read size bytes at position into buffer; return nonzero on success, 0
    /// on failure. A delegate passed as a function pointer must stay referenced in managed code
    /// until the native side is done, or the garbage collector may free it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int GetBlockDelegate(nint param, uint position, nint buffer, uint size);

    /// <summary>
    /// self points at the FPDF_FILEWRITE the save call received; copy size bytes from data and
    /// return nonzero on success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int WriteBlockDelegate(nint self, nint data, uint size);

    [StructLayout(LayoutKind.Sequential)]
    public struct FPDF_FILEACCESS
    {
        /// <summary>
        /// m_GetBlock holds a pointer from Marshal.GetFunctionPointerForDelegate, and m_Param is
        /// handed back to that callback as its first argument.
        /// </summary>
        public uint m_FileLen;
        public nint m_GetBlock;
        public nint m_Param;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FPDF_FILEWRITE
    {
        /// <summary>
        /// PDFium expects version 1 here.
        /// </summary>
        public int version;
        public nint WriteBlock;
    }

    // ---------- document ----------
    [DllImport(Lib)] public static extern void FPDF_InitLibrary();
    /// <summary>
    /// Meaningful only right after a call that failed.
    /// </summary>
    [DllImport(Lib)] public static extern uint FPDF_GetLastError();

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, [MarshalAs(UnmanagedType.LPStr)] string? password);
    [DllImport(Lib)] public static extern nint FPDF_CreateNewDocument();
    /// <summary>
    /// Every page, text page and form environment of the document must already be closed.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(nint doc);
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(nint doc);
    [DllImport(Lib)] public static extern int FPDF_GetSecurityHandlerRevision(nint doc);
    [DllImport(Lib)] public static extern uint FPDF_GetDocPermissions(nint doc);
    /// <summary>
    /// Reads a size without loading the page; returns 0 on failure.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_GetPageSizeByIndexF(nint doc, int index, out FS_SIZEF size);

    // ---------- pages ----------
    [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(nint page);
    /// <summary>
    /// x, y, w, h are in device pixels and rotate counts clockwise quarter turns, so 1 means 90
    /// degrees; the call paints over what the bitmap already holds.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int x, int y, int w, int h, int rotate, int flags);
    /// <summary>
    /// The matrix maps page space onto the bitmap and clip is in bitmap pixels.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmapWithMatrix(nint bitmap, nint page, ref FS_MATRIX matrix, ref FS_RECTF clip, int flags);
    /// <summary>
    /// Takes a Windows device context handle.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_RenderPage(nint hdc, nint page, int x, int y, int w, int h, int rotate, int flags);
    /// <summary>
    /// Pass the same x, y, w, h and rotate used to render. With a 612x792 page whose box starts at
    /// 0, rendered at w = 1224, h = 1584, device (0, 0) becomes page (0, 792), because device y
    /// runs down and page y up.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_DeviceToPage(nint page, int x, int y, int w, int h, int rotate, int dx, int dy, out double px, out double py);
    [DllImport(Lib)] public static extern int FPDF_PageToDevice(nint page, int x, int y, int w, int h, int rotate, double px, double py, out int dx, out int dy);

    // ---------- bitmaps ----------
    [DllImport(Lib)] public static extern nint FPDFBitmap_CreateEx(int w, int h, int format, nint firstScan, int stride);
    /// <summary>
    /// Nonzero alpha gives BGRA, zero gives BGRx.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDFBitmap_Create(int w, int h, int alpha);
    /// <summary>
    /// Color is 0xAARRGGBB, so opaque white is 0xFFFFFFFF; fill before rendering, since rendering
    /// does not clear.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(nint bitmap, int l, int t, int w, int h, uint color);
    /// <summary>
    /// Rows are GetStride bytes apart, which can exceed width times bytes per pixel, so copy row by
    /// row.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetWidth(nint bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetHeight(nint bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetFormat(nint bitmap);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(nint bitmap);

    // ---------- page management ----------
    [DllImport(Lib)] public static extern nint FPDFPage_New(nint doc, int index, double w, double h);
    /// <summary>
    /// Later pages shift down one index, so delete several pages from the highest index to the
    /// lowest.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDFPage_Delete(nint doc, int index);
    /// <summary>
    /// Indices must be unique and in range; dest is where the first moved page lands in the new
    /// order.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_MovePages(nint doc, int[] indices, uint len, int dest);
    [DllImport(Lib)] public static extern int FPDFPage_GetRotation(nint page);
    [DllImport(Lib)] public static extern void FPDFPage_SetRotation(nint page, int rotate);
    /// <summary>
    /// index is the insertion position in dest.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_ImportPagesByIndex(nint dest, nint src, int[] indices, uint len, int index);
    /// <summary>
    /// Paired with FPDF_NewFormObjectFromXObject to place a page's content on another page; close
    /// the xobject once the form objects exist.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDF_NewXObjectFromPage(nint dest, nint src, int srcIndex);
    [DllImport(Lib)] public static extern void FPDF_CloseXObject(nint xobject);
    [DllImport(Lib)] public static extern nint FPDF_NewFormObjectFromXObject(nint xobject);

    // ---------- boxes & content ----------
    [DllImport(Lib)] public static extern int FPDFPage_GetMediaBox(nint page, out float l, out float b, out float r, out float t);
    [DllImport(Lib)] public static extern int FPDFPage_GetCropBox(nint page, out float l, out float b, out float r, out float t);
    [DllImport(Lib)] public static extern int FPDFPage_Flatten(nint page, int flag);
    /// <summary>
    /// On success the page owns the object; RemoveObject hands ownership back, and the caller then
    /// frees it with FPDFPageObj_Destroy.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPage_InsertObject(nint page, nint obj);
    [DllImport(Lib)] public static extern int FPDFPage_RemoveObject(nint page, nint obj);
    [DllImport(Lib)] public static extern int FPDFPage_CountObjects(nint page);
    [DllImport(Lib)] public static extern nint FPDFPage_GetObject(nint page, int index);
    /// <summary>
    /// Writes edits into the page content stream; without it, changes to objects are not saved.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPage_GenerateContent(nint page);

    [DllImport(Lib)] public static extern void FPDFPageObj_Destroy(nint obj);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetType(nint obj);
    /// <summary>
    /// Multiplies onto the object's current matrix, whereas SetMatrix replaces it.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetMatrix(nint obj, out FS_MATRIX m);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetMatrix(nint obj, ref FS_MATRIX m);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetBounds(nint obj, out float l, out float b, out float r, out float t);
    /// <summary>
    /// Components run 0 to 255.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPageObj_SetFillColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetStrokeColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetStrokeWidth(nint obj, out float width);

    // ---------- paths ----------
    [DllImport(Lib)] public static extern int FPDFPath_CountSegments(nint path);
    /// <summary>
    /// Valid indices are 0 to FPDFPath_CountSegments minus 1.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDFPath_GetPathSegment(nint path, int index);
    [DllImport(Lib)] public static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
    [DllImport(Lib)] public static extern int FPDFPathSegment_GetType(nint segment);
    /// <summary>
    /// Nonzero means this segment closes its subpath.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPathSegment_GetClose(nint segment);
    [DllImport(Lib)] public static extern int FPDFPath_GetDrawMode(nint path, out int fillMode, out int stroke);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetStrokeColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetStrokeWidth(nint obj, float w);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetLineJoin(nint obj, int join);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetLineCap(nint obj, int cap);
    /// <summary>
    /// count is the number of entries in dash; phase shifts where the pattern starts.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPageObj_SetDashArray(nint obj, float[] dash, nuint count, float phase);
    [DllImport(Lib)] public static extern void FPDFPageObj_SetBlendMode(nint obj, [MarshalAs(UnmanagedType.LPStr)] string mode);

    // ---------- marked content ----------
    [DllImport(Lib)] public static extern nint FPDFPageObj_AddMark(nint obj, [MarshalAs(UnmanagedType.LPStr)] string name);
    [DllImport(Lib)] public static extern int FPDFPageObj_CountMarks(nint obj);
    [DllImport(Lib)] public static extern nint FPDFPageObj_GetMark(nint obj, uint index);
    /// <summary>
    /// Call with a null buffer to learn the size in outLen, then allocate and call again; the name
    /// arrives as UTF-16LE bytes.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPageObjMark_GetName(nint mark, byte[] buffer, uint buflen, out uint outLen);
    /// <summary>
    /// Needs the document handle as well as the object and mark.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPageObjMark_SetStringParam(nint doc, nint obj, nint mark,
        [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string value);
    [DllImport(Lib)] public static extern int FPDFPageObjMark_GetParamStringValue(nint mark,
        [MarshalAs(UnmanagedType.LPStr)] string key, byte[] buffer, uint buflen, out uint outLen);

    // ---------- images ----------
    [DllImport(Lib)] public static extern nint FPDFPageObj_NewImageObj(nint doc);
    /// <summary>
    /// An image fills the unit square, so a = 200, d = 100, e = 50, f = 600 draws it 200x100 points
    /// with its lower-left corner at (50, 600).
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFImageObj_SetMatrix(nint obj, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// pages lists loaded pages whose cached image should refresh; count is its length.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFImageObj_SetBitmap(nint[] pages, int count, nint obj, nint bitmap);
    [DllImport(Lib)] public static extern int FPDFImageObj_LoadJpegFileInline(nint[] pages, int count, nint obj, ref FPDF_FILEACCESS access);
    /// <summary>
    /// Returns a new bitmap the caller destroys; GetRenderedBitmap instead applies the mask and
    /// matrix.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDFImageObj_GetBitmap(nint obj);
    [DllImport(Lib)] public static extern nint FPDFImageObj_GetRenderedBitmap(nint doc, nint page, nint obj);
    [DllImport(Lib)] public static extern int FPDFImageObj_GetImagePixelSize(nint obj, out uint w, out uint h);
    /// <summary>
    /// Call with a null buffer and len 0 to get the needed size, then again with a buffer that
    /// large.
    /// </summary>
    [DllImport(Lib)] public static extern uint FPDFImageObj_GetImageDataRaw(nint obj, byte[] buffer, uint len);
    [DllImport(Lib)] public static extern int FPDFImageObj_GetImageFilterCount(nint obj);
    /// <summary>
    /// A filter named DCTDecode means the raw data is JPEG.
    /// </summary>
    [DllImport(Lib)] public static extern uint FPDFImageObj_GetImageFilter(nint obj, int index, byte[] buffer, uint len);

    // ---------- path / text objects (extract & create) ----------
    [DllImport(Lib)] public static extern nint FPDFPageObj_CreateNewPath(float x, float y);
    [DllImport(Lib)] public static extern nint FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
    [DllImport(Lib)] public static extern int FPDFPath_MoveTo(nint path, float x, float y);
    [DllImport(Lib)] public static extern int FPDFPath_LineTo(nint path, float x, float y);
    /// <summary>
    /// Two control points, then the end point.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPath_BezierTo(nint path, float x1, float y1, float x2, float y2, float x3, float y3);
    [DllImport(Lib)] public static extern int FPDFPath_Close(nint path);
    [DllImport(Lib)] public static extern int FPDFPath_SetDrawMode(nint path, int fillmode, int stroke);

    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern nint FPDFPageObj_NewTextObj(nint doc, [MarshalAs(UnmanagedType.LPStr)] string font, float size);
    [DllImport(Lib)] public static extern nint FPDFPageObj_CreateTextObj(nint doc, nint font, float size);
    [DllImport(Lib)]
    public static extern int FPDFText_SetText(nint obj, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(Lib)] public static extern int FPDFText_SetCharcodes(nint obj, uint[] codes, nuint count);
    /// <summary>
    /// type takes FPDF_FONT_TYPE1 or FPDF_FONT_TRUETYPE; nonzero cid loads it as a CID font.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDFText_LoadFont(nint doc, byte[] data, uint size, int type, int cid);
    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern nint FPDFText_LoadStandardFont(nint doc, [MarshalAs(UnmanagedType.LPStr)] string font);
    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern nint FPDFText_LoadCidType2Font(nint doc, byte[] fontData, uint fontSize, [MarshalAs(UnmanagedType.LPStr)] string? toUnicode, byte[]? cidToGid, uint cidToGidSize);
    [DllImport(Lib)] public static extern int FPDFText_SetPositions(nint obj, float[] positions, nuint count);

    // form xobject children
    [DllImport(Lib)] public static extern int FPDFFormObj_CountObjects(nint form);
    [DllImport(Lib)] public static extern nint FPDFFormObj_GetObject(nint form, uint index);
    [DllImport(Lib)] public static extern int FPDFImageObj_GetImageMetadata(nint obj, nint page, out FPDF_IMAGEOBJ_METADATA metadata);
    /// <summary>
    /// Frees a font from one of the FPDFText_Load*Font calls.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDFFont_Close(nint font);
    [DllImport(Lib)] public static extern int FPDFTextObj_GetFontSize(nint obj, out float size);
    [DllImport(Lib)] public static extern int FPDFTextObj_SetTextRenderMode(nint obj, int mode);
    [DllImport(Lib)] public static extern int FPDFTextObj_GetTextRenderMode(nint obj);

    // text object / font info
    [DllImport(Lib)] public static extern uint FPDFTextObj_GetText(nint obj, nint textPage, byte[] buffer, uint len);
    [DllImport(Lib)] public static extern nint FPDFTextObj_GetFont(nint obj);
    /// <summary>
    /// Returns the bytes needed including the terminating NUL, so a null buffer with len 0 sizes it
    /// first.
    /// </summary>
    [DllImport(Lib)] public static extern nuint FPDFFont_GetFamilyName(nint font, byte[] buffer, nuint len);
    [DllImport(Lib)] public static extern nuint FPDFFont_GetBaseFontName(nint font, byte[] buffer, nuint len);
    [DllImport(Lib)] public static extern int FPDFFont_GetWeight(nint font);
    [DllImport(Lib)] public static extern int FPDFFont_GetFlags(nint font);
    [DllImport(Lib)] public static extern int FPDFFont_GetIsEmbedded(nint font);
    /// <summary>
    /// Results are scaled to the given font size.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFFont_GetAscent(nint font, float size, out float ascent);
    [DllImport(Lib)] public static extern int FPDFFont_GetDescent(nint font, float size, out float descent);
    [DllImport(Lib)] public static extern int FPDFFont_GetGlyphWidth(nint font, uint glyph, float size, out float width);

    // ---------- text ----------
    [DllImport(Lib)] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Lib)] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Lib)] public static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Lib)] public static extern uint FPDFText_GetUnicode(nint textPage, int index);
    /// <summary>
    /// Out order is left, right, bottom, top, unlike FPDFText_GetRect's left, top, right, bottom.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFText_GetCharBox(nint textPage, int index, out double l, out double r, out double b, out double t);
    [DllImport(Lib)] public static extern int FPDFText_GetLooseCharBox(nint textPage, int index, out FS_RECTF rect);
    /// <summary>
    /// A negative result means no character lies within the tolerances.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFText_GetCharIndexAtPos(nint textPage, double x, double y, double xTol, double yTol);
    /// <summary>
    /// result needs count + 1 slots for the terminator; count = 10 needs 11.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFText_GetText(nint textPage, int start, int count, ushort[] result);
    /// <summary>
    /// GetRect reads the rectangles this call computes, so call it first and pass indices 0 to its
    /// result minus 1.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFText_CountRects(nint textPage, int start, int count);
    [DllImport(Lib)] public static extern int FPDFText_GetRect(nint textPage, int index, out double l, out double t, out double r, out double b);
    [DllImport(Lib)] public static extern double FPDFText_GetFontSize(nint textPage, int index);
    [DllImport(Lib)] public static extern nint FPDFText_GetTextObject(nint textPage, int index);
    [DllImport(Lib)]
    public static extern nint FPDFText_FindStart(nint textPage, [MarshalAs(UnmanagedType.LPWStr)] string what, uint flags, int start);
    [DllImport(Lib)] public static extern int FPDFText_FindNext(nint handle);
    [DllImport(Lib)] public static extern int FPDFText_GetSchResultIndex(nint handle);
    [DllImport(Lib)] public static extern int FPDFText_GetSchCount(nint handle);
    [DllImport(Lib)] public static extern void FPDFText_FindClose(nint handle);

    // ---------- annotations ----------
    [DllImport(Lib)] public static extern nint FPDFPage_CreateAnnot(nint page, int subtype);
    [DllImport(Lib)] public static extern int FPDFPage_GetAnnotCount(nint page);
    [DllImport(Lib)] public static extern nint FPDFPage_GetAnnot(nint page, int index);
    [DllImport(Lib)] public static extern void FPDFPage_CloseAnnot(nint annot);
    /// <summary>
    /// Later annotations shift down one index.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFPage_RemoveAnnot(nint page, int index);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetSubtype(nint annot);
    /// <summary>
    /// On success the annotation owns the object.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFAnnot_AppendObject(nint annot, nint obj);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetObjectCount(nint annot);
    [DllImport(Lib)] public static extern nint FPDFAnnot_GetObject(nint annot, int index);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetColor(nint annot, int type, uint r, uint g, uint b, uint a);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetColor(nint annot, int type, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetRect(nint annot, ref FS_RECTF rect);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetRect(nint annot, out FS_RECTF rect);
    [DllImport(Lib)] public static extern int FPDFAnnot_AppendAttachmentPoints(nint annot, ref FS_QUADPOINTSF quad);
    [DllImport(Lib)] public static extern nuint FPDFAnnot_CountAttachmentPoints(nint annot);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetAttachmentPoints(nint annot, nuint index, out FS_QUADPOINTSF quad);
    /// <summary>
    /// Returns the new stroke's index, or -1 on failure.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFAnnot_AddInkStroke(nint annot, FS_POINTF[] points, nuint count);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetBorder(nint annot, float hr, float vr, float width);
    [DllImport(Lib)] public static extern int FPDFAnnot_HasKey(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetStringValue(nint annot,
        [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [DllImport(Lib)] public static extern uint FPDFAnnot_GetStringValue(nint annot,
        [MarshalAs(UnmanagedType.LPStr)] string key, byte[] buffer, uint len);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetAP(nint annot, int mode, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetFlags(nint annot);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetFlags(nint annot, int flags);

    // ---------- form fill ----------
    [DllImport(Lib)] public static extern nint FPDFDOC_InitFormFillEnvironment(nint doc, nint formInfo);
    [DllImport(Lib)] public static extern void FPDFDOC_ExitFormFillEnvironment(nint handle);
    /// <summary>
    /// Call after each FPDF_LoadPage; OnBeforeClosePage goes before FPDF_ClosePage.
    /// </summary>
    [DllImport(Lib)] public static extern void FORM_OnAfterLoadPage(nint page, nint handle);
    [DllImport(Lib)] public static extern void FORM_OnBeforeClosePage(nint page, nint handle);
    [DllImport(Lib)] public static extern int FORM_SetFocusedAnnot(nint handle, nint annot);
    /// <summary>
    /// With a field focused by FORM_SetFocusedAnnot, SelectAllText then ReplaceSelection sets its
    /// value, and ForceToKillFocus commits it.
    /// </summary>
    [DllImport(Lib)] public static extern int FORM_SelectAllText(nint handle, nint page);
    [DllImport(Lib)] public static extern void FORM_ReplaceSelection(nint handle, nint page, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(Lib)] public static extern int FORM_ForceToKillFocus(nint handle);
    [DllImport(Lib)] public static extern int FORM_SetIndexSelected(nint handle, nint page, int index, int selected);
    /// <summary>
    /// x and y are page coordinates, converted from a click with FPDF_DeviceToPage.
    /// </summary>
    [DllImport(Lib)] public static extern int FORM_OnLButtonDown(nint handle, nint page, int modifier, double x, double y);
    [DllImport(Lib)] public static extern int FORM_OnLButtonUp(nint handle, nint page, int modifier, double x, double y);
    [DllImport(Lib)] public static extern int FORM_OnMouseMove(nint handle, nint page, int modifier, double x, double y);
    /// <summary>
    /// Run after FPDF_RenderPageBitmap with the same geometry to draw form fields on top.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDF_FFLDraw(nint handle, nint bitmap, nint page, int x, int y, int w, int h, int rotate, int flags);
    [DllImport(Lib)] public static extern int FPDF_GetFormType(nint doc);

    // ---------- form fields (widget annotations) ----------
    [DllImport(Lib)] public static extern int FPDFAnnot_GetFormFieldType(nint handle, nint annot);
    /// <summary>
    /// Two-call pattern: the return is the byte length of UTF-16LE text including the terminator.
    /// </summary>
    [DllImport(Lib)] public static extern uint FPDFAnnot_GetFormFieldName(nint handle, nint annot, byte[] buffer, uint len);
    [DllImport(Lib)] public static extern uint FPDFAnnot_GetFormFieldValue(nint handle, nint annot, byte[] buffer, uint len);
    [DllImport(Lib)] public static extern uint FPDFAnnot_GetFormFieldExportValue(nint handle, nint annot, byte[] buffer, uint len);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetFormFieldFlags(nint handle, nint annot);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetOptionCount(nint handle, nint annot);
    [DllImport(Lib)] public static extern uint FPDFAnnot_GetOptionLabel(nint handle, nint annot, int index, byte[] buffer, uint len);
    [DllImport(Lib)] public static extern int FPDFAnnot_IsOptionSelected(nint handle, nint annot, int index);
    [DllImport(Lib)] public static extern int FPDFAnnot_IsChecked(nint handle, nint annot);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetFontSize(nint handle, nint annot, out float size);
    /// <summary>
    /// Count and position of this widget among the controls of its field, as in a radio group.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFAnnot_GetFormControlCount(nint handle, nint annot);
    [DllImport(Lib)] public static extern int FPDFAnnot_GetFormControlIndex(nint handle, nint annot);

    // ---------- bookmarks / links (outline & navigation) ----------
    [DllImport(Lib)] public static extern nint FPDFBookmark_GetFirstChild(nint doc, nint bookmark);
    [DllImport(Lib)] public static extern nint FPDFBookmark_GetNextSibling(nint doc, nint bookmark);
    [DllImport(Lib)] public static extern uint FPDFBookmark_GetTitle(nint bookmark, byte[] buffer, uint len);
    /// <summary>
    /// Can be 0 when the bookmark carries an action; then use GetAction and FPDFAction_GetDest.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDFBookmark_GetDest(nint doc, nint bookmark);
    [DllImport(Lib)] public static extern nint FPDFBookmark_GetAction(nint bookmark);
    [DllImport(Lib)] public static extern nint FPDFAction_GetDest(nint doc, nint action);
    /// <summary>
    /// -1 means no page resolved.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDFDest_GetDestPageIndex(nint doc, nint dest);
    /// <summary>
    /// x and y are page coordinates; returns 0 when no link is there.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDFLink_GetLinkAtPoint(nint page, double x, double y);
    [DllImport(Lib)] public static extern nint FPDFLink_GetDest(nint doc, nint link);
    [DllImport(Lib)] public static extern nint FPDFLink_GetAction(nint link);
    [DllImport(Lib)] public static extern uint FPDFAction_GetType(nint action);
    /// <summary>
    /// Two-call pattern: a null buffer first returns the size.
    /// </summary>
    [DllImport(Lib)] public static extern uint FPDFAction_GetURIPath(nint doc, nint action, byte[] buffer, uint len);

    // ---------- metadata & save ----------
    [DllImport(Lib, CharSet = CharSet.Ansi)]
    public static extern uint FPDF_GetMetaText(nint doc, [MarshalAs(UnmanagedType.LPStr)] string tag, byte[] buffer, uint len);
    /// <summary>
    /// The write callback runs during this call, so its delegate must stay referenced until it
    /// returns.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_SaveAsCopy(nint doc, ref FPDF_FILEWRITE write, uint flags);
    /// <summary>
    /// version is the PDF version times ten, so 17 writes PDF 1.7.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_SaveWithVersion(nint doc, ref FPDF_FILEWRITE write, uint flags, int version);
}
