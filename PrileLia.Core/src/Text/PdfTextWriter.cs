using System.Windows.Media;
using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Text;

/// <summary>Writes laid-out text into a page as first-class editable text objects
/// (ISO 32000 §9): each run uses a Type0/Identity-H font subset embedding exactly the
/// bytes the shaper produced, every object is tagged for round-trip extraction, and the
/// ToUnicode map keeps extraction/copy working.</summary>
public sealed class PdfTextWriter
{
    /// <summary>Content-stream mark distinguishing this app's text for round-trip.</summary>
    public const string TextMark = "NorneriaText";

    private readonly PdfDocument _doc;
    private readonly int _page;
    private readonly List<Item> _items = [];

    /// <summary>One PDF text object per glyph instead of one per baseline segment.</summary>
    internal bool OneObjectPerGlyph { get; set; }

    public PdfTextWriter(PdfDocument doc, int page) => (_doc, _page) = (doc, page);

    /// <summary>Queues a laid-out block at a left edge + baseline.
    /// <paramref name="scaleX"/> stretches horizontally;
    /// <paramref name="invisible"/> writes OCR-layer text (render mode 3).
    /// <paramref name="id"/> is carried into the object's mark so runs can be
    /// edited and replaced after a save/reload.</summary>
    public void Add(TextLayoutResult layout, double x, double y,
        double scaleX = 1.0, bool invisible = false, string? mark = null, string? id = null)
        => _items.Add(new Item(layout, x, y, scaleX, invisible, mark ?? TextMark, id));

    /// <summary>Embeds the subsets and writes the text objects; returns the object count.</summary>
    public int Commit()
    {
        // An empty queue returns 0 without opening the page.
        if (_items.Count == 0) return 0;

        // Group every run by its embedded face so each face becomes one font subset
        // shared by all its runs in this page.
        var faces = new Dictionary<string, (GlyphTypeface Face, HashSet<ushort> Glyphs, Dictionary<ushort, string> Unicode)>();
        foreach (var it in _items)
            foreach (var run in it.Layout.Runs)
            {
                // Faces with the same file, style, weight and stretch share one subset. Without a
                // FontUri, the key starts with "#".
                var key = FaceKey(run.Face);
                if (!faces.TryGetValue(key, out var acc))
                    faces[key] = acc = (run.Face, [0], []);
                foreach (var g in run.Glyphs) acc.Glyphs.Add(g.Glyph);
                // If two runs map one glyph to different text, the first mapping wins.
                foreach (var (gid, s) in run.Unicode) acc.Unicode.TryAdd(gid, s);
            }

        var written = 0;
        _doc.WithPage(_page, page =>
        {
            var g = PdfDocument.PageGeometryOf(page);
            var fonts = new Dictionary<string, nint>();
            try
            {
                foreach (var (key, acc) in faces)
                {
                    var font = LoadFont(acc.Face, acc.Glyphs, acc.Unicode);
                    // A face that fails to load gets no entry, so its runs are silently skipped
                    // and not counted.
                    if (font != nint.Zero) fonts[key] = font;
                }
                foreach (var it in _items)
                    foreach (var run in it.Layout.Runs)
                        if (fonts.TryGetValue(FaceKey(run.Face), out var font))
                            written += WriteRun(page, g, font, run, it);
                // Content is regenerated once, after all objects are inserted.
                Native.FPDFPage_GenerateContent(page);
            }
            finally
            {
                // Fonts are closed even if writing throws. The queue is then kept, because Clear
                // is never reached.
                foreach (var f in fonts.Values) Native.FPDFFont_Close(f);
            }
        });

        _items.Clear();
        return written;
    }

    private static string FaceKey(GlyphTypeface f)
        => f.FontUri?.ToString() + "#" + f.Style + f.Weight + f.Stretch;

    /// <summary>Subsets a face to exactly the shaped glyphs and loads it as an embeddable
    /// Type0/Identity-H CID font: CID == glyph index, ToUnicode from the shaper's mapping.</summary>
    private nint LoadFont(GlyphTypeface face, HashSet<ushort> glyphs, Dictionary<ushort, string> unicode)
    {
        byte[] data;
        try
        {
            data = face.ComputeSubset([.. glyphs]);
        }
        catch (Exception)
        {
            // A face the subsetter rejects embeds its whole program.
            var path = face.FontUri.LocalPath;
            // Only a .ttf file can be embedded whole; any other face is dropped.
            if (!path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) return nint.Zero;
            data = File.ReadAllBytes(path);
        }

        var maxGid = glyphs.Max();
        // Identity map with two big-endian bytes per CID. For maxGid 300 it is 602 bytes, and
        // entry 300 is 0x01 0x2C.
        var cidToGid = new byte[(maxGid + 1) * 2];
        for (var i = 0; i <= maxGid; i++)
        {
            cidToGid[2 * i] = (byte)(i >> 8);
            cidToGid[2 * i + 1] = (byte)i;
        }
        var cmap = ToUnicodeCMap(unicode);

        return PdfEngine.Run(() => Native.FPDFText_LoadCidType2Font(
            _doc.Handle, data, (uint)data.Length, cmap, cidToGid, (uint)cidToGid.Length));
    }

    /// <summary>Standard 4-hex-digit ToUnicode CMap mapping glyph IDs to UTF-16 text, so
    /// copy/paste and search of our own output yield the right characters (§9.10.3).</summary>
    internal static string ToUnicodeCMap(Dictionary<ushort, string> unicode)
    {
        // Glyphs mapped to empty text are left out; the rest are sorted by glyph ID.
        var pairs = unicode.Where(kv => kv.Value.Length > 0).OrderBy(kv => kv.Key).ToList();
        var sb = new System.Text.StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // bfchar sections hold at most 100 rows.
        for (var i = 0; i < pairs.Count; i += 100)
        {
            // For example, 250 pairs produce sections of 100, 100 and 50.
            var chunk = pairs.Skip(i).Take(100).ToList();
            sb.Append(chunk.Count).Append(" beginbfchar\n");
            foreach (var (gid, s) in chunk)
            {
                sb.Append('<').Append(gid.ToString("X4")).Append("> <");
                // UTF-16BE, so a surrogate pair becomes eight hex digits.
                foreach (var b in System.Text.Encoding.BigEndianUnicode.GetBytes(s))
                    sb.Append(b.ToString("X2"));
                sb.Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return sb.ToString();
    }

    private int WriteRun(nint page, PageGeometry g, nint font, ShapedRun run, Item it)
    {
        // Positions are stored relative to the first glyph, so glyphs are ordered left to right.
        var glyphs = run.Glyphs.OrderBy(x => x.X).ToList();
        var written = 0;
        var i = 0;
        while (i < glyphs.Count)
        {
            // Split at y changes (sub/superscript glyphs get their own baseline)
            // unless one object per glyph is requested.
            var j = i + 1;
            // A segment continues while the baseline matches within 0.01 and neither glyph carries
            // a vertical offset. An offset glyph always stands alone.
            while (!OneObjectPerGlyph && j < glyphs.Count
                && Math.Abs(glyphs[j].Y - glyphs[i].Y) < 0.01
                && Math.Abs(glyphs[j].OffsetY) < 0.01
                && Math.Abs(glyphs[i].OffsetY) < 0.01) j++;
            var part = glyphs.GetRange(i, j - i);

            var obj = Native.FPDFPageObj_CreateTextObj(_doc.Handle, font, (float)run.EmSize);
            // A failed object skips its segment without counting it.
            if (obj == nint.Zero) { i = j; continue; }
            var codes = part.Select(p => (uint)p.Glyph).ToArray();
            Native.FPDFText_SetCharcodes(obj, codes, (nuint)codes.Length);
            if (part.Count > 1)
            {
                // Offsets stay unscaled; scaleX is applied through the matrix below.
                var tail = part.Skip(1).Select(p => (float)(p.X - part[0].X)).ToArray();
                Native.FPDFText_SetPositions(obj, tail, (nuint)tail.Length);
            }
            if (it.Invisible)
                Native.FPDFTextObj_SetTextRenderMode(obj, Native.FPDF_TEXTRENDERMODE_INVISIBLE); // OCR/selection layer
            Native.FPDFPageObj_SetFillColor(obj, run.Color.R, run.Color.G, run.Color.B, run.Color.A);

            // Baseline origin + horizontal-scale axis + unit y axis mapped to PDF space;
            // scaleX rides the baseline axis.
            var ax = it.X + part[0].X * it.ScaleX;
            // OffsetY moves the origin off the shared baseline; positive is lower, and display y
            // grows downwards.
            var ay = it.Y + part[0].Y + part[0].OffsetY;
            var (ox, oy) = g.ToPage(ax, ay);
            // Matrix columns are differences of mapped points, so any flip or rotation in ToPage
            // carries into the text. With an identity mapping and scaleX 1.5, the matrix is a=1.5,
            // b=0, c=0, d=-1.
            var (xx, xy) = g.ToPage(ax + it.ScaleX, ay);
            var (yx, yy) = g.ToPage(ax, ay - 1);
            Native.FPDFPageObj_Transform(obj,
                xx - ox, xy - oy,
                yx - ox, yy - oy,
                ox, oy);

            var mark = Native.FPDFPageObj_AddMark(obj, it.Mark);
            // The id is only attached when the mark itself was created.
            if (mark != nint.Zero && it.Id != null)
                Native.FPDFPageObjMark_SetStringParam(_doc.Handle, obj, mark, "id", it.Id);
            Native.FPDFPage_InsertObject(page, obj);
            written++;
            i = j;
        }
        return written;
    }

    private sealed record Item(TextLayoutResult Layout, double X, double Y, double ScaleX,
        bool Invisible, string Mark, string? Id);
}
