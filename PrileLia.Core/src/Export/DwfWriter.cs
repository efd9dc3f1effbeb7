using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using PrileLia.Core.Dwf;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Text;

namespace PrileLia.Core.Export;

/// <summary>
/// Writes a Design Web Format (.dwf) package: the DWF header followed by a ZIP archive whose
/// manifest declares an "ePlot" interface and one section per page. Each section holds the
/// page's W2D 2D streaming graphics and an ePlot page descriptor.
/// </summary>
public static class DwfWriter
{
    /// <summary>
    /// One point is 25.4 / 72 mm, so 72 pt is 2540 world units (25.4 mm).
    /// </summary>
    const double UnitsPerPt = 35.27777777777777; // W2D world units = 1/100 mm

    public static void Write(PdfDocument doc, string path, IReadOnlyList<int> pages, string sourceName,
                             IProgress<double>? progress = null)
    {
        using var fs = File.Create(path);
        // the DWF header is written before the archive
        fs.Write(Encoding.ASCII.GetBytes("(DWF V06.00)"));
        // Opening the archive on the same stream puts it directly after the 12-byte header. It is
        // declared after the file stream, so it is disposed first and its central directory is
        // written before the file closes.
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create, true);

        var sections = new StringBuilder();
        for (int n = 0; n < pages.Count; n++)
        {
            int page = pages[n];
            var d = doc.GetDrawing(page);
            var lines = d.HasText ? PageText.Read(doc, page) : Array.Empty<TextLine>();
            byte[] w2d = W2d(d, lines);

            string id = NewId();
            // Fresh GUIDs per page keep section names distinct even when the page list repeats a
            // page.
            string sectionName = "com.autodesk.dwf.ePlot_" + id;
            string stream = sectionName + "\\" + NewId() + ".w2d";
            string descriptorName = sectionName + "\\descriptor.xml";
            Add(zip, stream, w2d, CompressionLevel.Optimal);

            // A 612 pt wide page is 215.9 mm.
            double wMm = d.Width * 25.4 / 72.0, hMm = d.Height * 25.4 / 72.0;
            // Pages are zero-based here, but titles are 1-based. The result is escaped for use
            // inside XML attributes.
            string title = Xml($"{Path.GetFileNameWithoutExtension(sourceName)} - {page + 1}");

            // The 0.01 transform scales world units back to millimetres; a 215.9 mm wide page has
            // an x extent of 21590.
            string descriptor = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<ePlot:Page xmlns:ePlot=\"DWF-ePlot:1.2\" version=\"1.2\" objectId=\"{id}\" name=\"{title}\" plotOrder=\"{n + 1}\" color=\"255 255 255\"><ePlot:Paper units=\"mm\" width=\"{F(wMm)}\" height=\"{F(hMm)}\" color=\"255 255 255\" clip=\"0 0 {F(wMm)} {F(hMm)}\"/><ePlot:Resources><ePlot:GraphicResource role=\"2d streaming graphics\" mime=\"application/x-w2d\" href=\"{stream}\" size=\"{w2d.Length}\" objectId=\"{NewId()}\" transform=\"0.01 0 0 0 0 0.01 0 0 0 0 1 0 0 0 0 1\" extents=\"0 0 {F(wMm * 100)} {F(hMm * 100)}\"/></ePlot:Resources></ePlot:Page>";
            Add(zip, descriptorName, Encoding.UTF8.GetBytes(descriptor), CompressionLevel.Optimal);

            sections.Append($"<dwf:Section type=\"com.autodesk.dwf.ePlot\" name=\"{sectionName}\" title=\"{title}\"><dwf:Source provider=\"PrileLia\" href=\"{Xml(sourceName)}\"/><dwf:Toc><dwf:Resource role=\"2d streaming graphics\" mime=\"application/x-w2d\" href=\"{stream}\"/><dwf:Resource role=\"descriptor\" mime=\"text/xml\" href=\"{descriptorName}\"/></dwf:Toc></dwf:Section>");
            // With an empty page list, nothing is reported and the manifest has no sections.
            progress?.Report((n + 1.0) / pages.Count);
        }

        string manifest = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<dwf:Manifest xmlns:dwf=\"DWF-Manifest:6.0\" version=\"6.0\" objectId=\"{NewId()}\"><dwf:Interfaces><dwf:Interface objectId=\"715941D4-1AC2-4545-8185-BC40E053B551\" name=\"ePlot\" href=\"http://www.autodesk.com/viewers\"/></dwf:Interfaces><dwf:Sections>{sections}</dwf:Sections></dwf:Manifest>";
        Add(zip, "manifest.xml", Encoding.UTF8.GetBytes(manifest), CompressionLevel.Optimal);
    }

    private static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    private static void Add(ZipArchive zip, string name, byte[] data, CompressionLevel level)
    {
        using var es = zip.CreateEntry(name, level).Open();
        es.Write(data);
    }

    /// <summary>
    /// The invariant culture keeps '.' as the separator; 215.9 is written as "215.9".
    /// </summary>
    private static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    private static string Xml(string s) => SecurityElement.Escape(s) ?? "";

    /// <summary>
    /// W2D stream for one page: images first, then filled and stroked paths, then the text lines.
    /// </summary>
    internal static byte[] W2d(PageDrawing d, IReadOnlyList<TextLine> lines)
    {
        var s = new W2dStream(d.Height);
        s.Ascii("(W2D V06.00)");

        foreach (var im in d.Images)
            s.Image(im);

        foreach (var path in d.Paths)
        {
            if (path.Fill is { } fc && !Invisible(fc))
                s.Fill(path.Ops, fc);
            if (path.Stroke is { } sc && !Invisible(sc))
                s.Stroke(path.Ops, sc, path.StrokeWidth);
        }

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.Text)) continue;
            s.Text(line.Text, line.Ink.X, line.Baseline, line.Size, Rgba.Black);
        }
        s.Ascii("(EndOfDWF)");
        return s.ToArray();
    }

    /// <summary>
    /// Colours with alpha below 8, or with every channel above 240, are skipped as invisible on the
    /// white paper.
    /// </summary>
    private static bool Invisible(Rgba c) => c.A < 8 || (c.R > 240 && c.G > 240 && c.B > 240);

    /// <summary>
    /// Emits W2D streaming graphics: indexed colors, line weights, polylines, polygon sets,
    /// text runs and images, with coordinates in world units relative to the previous point.
    /// </summary>
    private sealed class W2dStream
    {
        private readonly double _pageH;
        private long _cx, _cy;
        private int _color = -1, _weight = -1, _fontHeight = -1, _imageId;
        private string? _font;
        private readonly MemoryStream _s = new();
        private static readonly Rgba[] Map = W2dReader.DefaultColorMap();

        public W2dStream(double pageH) => _pageH = pageH;
        public byte[] ToArray() => _s.ToArray();
        public void Ascii(string s) => _s.Write(System.Text.Encoding.ASCII.GetBytes(s));
        private void B(byte b) => _s.WriteByte(b);
        private void I32(int v) => _s.Write(BitConverter.GetBytes(v));       // 4-byte raw int
        private void U16(int v) => _s.Write(BitConverter.GetBytes((ushort)v));
        /// <summary>page point ⇒ W2D world units (1/100 mm), y flipped against the page height.</summary>
        private (long X, long Y) L(double x, double y) => ((long)Math.Round(x * UnitsPerPt), (long)Math.Round((_pageH - y) * UnitsPerPt));
        /// <summary>absolute world point written as a 32-bit delta from the previous point.</summary>
        private void Rel(long x, long y) { I32((int)(x - _cx)); I32((int)(y - _cy)); _cx = x; _cy = y; }
        /// <summary>Count: one byte up to 255, else 0x00 + UInt16 of (n - 256).</summary>
        private void Count(int n) { if (n <= 255) { B((byte)n); } else { B(0); U16(n - 256); } }

        private void Color(Rgba c)
        {
            // Index 0 is never chosen. R, G and B distances are weighted 3:4:2, and an exact match
            // stops the search.
            int best = 7; long bestD = long.MaxValue;
            for (int i = 1; i < 256; i++)                       // nearest palette entry, weighted distance
            {
                var m = Map[i];
                long dr = m.R - c.R, dg = m.G - c.G, db = m.B - c.B, d = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                if (d < bestD) { bestD = d; best = i; if (d == 0) break; }
            }
            // _color starts at -1, so the first colour is always written and repeats are skipped.
            if (best == _color) return;
            B(0x63); B((byte)best);
            _color = best;
        }
        private void Weight(double pt)
        {
            // Negative widths are clamped to 0; a 1 pt width becomes 35 units.
            int weight = (int)Math.Round(Math.Max(0.0, pt) * UnitsPerPt);   // widths are world units
            if (weight == _weight) return;
            B(0x17); I32(weight);
            _weight = weight;
        }

        private List<(List<(long X, long Y)> Pts, bool Closed)> Flatten(IReadOnlyList<PathOp> ops)
        {
            var subs = new List<(List<(long, long)>, bool)>();
            List<(long, long)>? cur = null;
            double cx = 0, cy = 0, mx0 = 0, my0 = 0;
            bool closed = false;
            void Flush() { if (cur != null && cur.Count > 0) subs.Add((cur, closed)); cur = null; closed = false; }
            foreach (var op in ops)
            {
                switch (op.Kind)
                {
                    case 'M': Flush(); cur = new List<(long, long)> { L(op.X1, op.Y1) }; cx = mx0 = op.X1; cy = my0 = op.Y1; break;
                    // An L with no preceding M starts from the current point, which is (0,0) on
                    // the first op.
                    case 'L': if (cur == null) cur = new List<(long, long)> { L(cx, cy) }; cur.Add(L(op.X1, op.Y1)); cx = op.X1; cy = op.Y1; break;
                    case 'C':
                        if (cur == null) cur = new List<(long, long)> { L(cx, cy) };
                        // A cubic is flattened into 8 segments; the start point is already the
                        // last point in the list.
                        for (int i = 1; i <= 8; i++)
                        {
                            double t = i / 8.0, mt = 1 - t;
                            double x = mt * mt * mt * cx + 3 * mt * mt * t * op.X1 + 3 * mt * t * t * op.X2 + t * t * t * op.X3;
                            double y = mt * mt * mt * cy + 3 * mt * mt * t * op.Y1 + 3 * mt * t * t * op.Y2 + t * t * t * op.Y3;
                            cur.Add(L(x, y));
                        }
                        cx = op.X3; cy = op.Y3; break;
                    // After Z the current point returns to the subpath start, so a following L or
                    // C without M begins there.
                    case 'Z': closed = true; cx = mx0; cy = my0; Flush(); break;
                }
            }
            Flush();
            return subs;
        }

        public void Stroke(IReadOnlyList<PathOp> ops, Rgba color, double width)
        {
            Color(color); Weight(width);
            foreach (var (pts, closed) in Flatten(ops))
            {
                if (closed && pts.Count > 1) pts.Add(pts[0]);            // explicit close for the polyline
                // A lone point is doubled so it is written as a two-point polyline.
                if (pts.Count == 1) pts.Add(pts[0]);                     // zero-length still draws a dot
                // Chunks of 60000 segments share their joining vertex; 120001 points give chunks
                // of points 0..60000 and 60000..120000, each with Count 60001, written as 0x00
                // then 59745.
                for (int i = 0; i < pts.Count - 1; i += 60000)           // chunks share their joining vertex
                {
                    int n = Math.Min(60001, pts.Count - i);
                    B(0x70); Count(n);
                    for (int k = 0; k < n; k++) Rel(pts[i + k].X, pts[i + k].Y);
                }
            }
        }

        public void Fill(IReadOnlyList<PathOp> ops, Rgba color)
        {
            // Subpaths with fewer than 3 points cannot enclose an area. The upper bound keeps each
            // point count within what Count can encode.
            var subs = Flatten(ops).Where(r => r.Pts.Count >= 3 && r.Pts.Count < 65000).Select(r => r.Pts).ToList();
            // When no subpath survives, nothing is emitted, not even the colour.
            if (subs.Count == 0) return;
            Color(color);
            // This 0x46 must stay paired with the 0x66 below; the polygon sets in between are
            // drawn filled.
            B(0x46);
            for (int i = 0; i < subs.Count; i += 60000)                  // at most 60k regions per object
            {
                var chunk = subs.Skip(i).Take(60000).ToList();
                B(0x6B); Count(chunk.Count);
                // All region point counts are written before any of the points.
                foreach (var sub in chunk) Count(sub.Count);
                foreach (var sub in chunk) foreach (var q in sub) Rel(q.X, q.Y);
            }
            B(0x66);                                                     // closes the fill
        }

        /// <summary>
        /// Text run in Arial at the given size; the font is re-emitted only when it changes.
        /// </summary>
        public void Text(string text, double x, double baseline, double size, Rgba color)
        {
            Color(color);
            // A 12 pt size becomes a font height of 423 world units.
            int height = (int)Math.Round(size * UnitsPerPt);
            if ("Arial" != _font || height != _fontHeight)
            {
                B(6); U16(1121); WtString("Arial"); I32(height); U16(0); I32(0);
                _font = "Arial"; _fontHeight = height;
            }
            // relative start point at the baseline, then the text
            var (ox, oy) = L(x, baseline);
            B(0x78); Rel(ox, oy); WtString(text);
        }

        /// <summary>Braced, length-prefixed UTF-16LE string.</summary>
        private void WtString(string s) { B(0x7B); I32(s.Length); _s.Write(System.Text.Encoding.Unicode.GetBytes(s)); B(0x7D); }

        /// <summary>
        /// Image block: PNG when the image has transparency, otherwise JPEG, placed by its
        /// corners and numbered with a running image id.
        /// </summary>
        public void Image(PageImageItem img)
        {
            var bgra = new Imaging.BgraImage(img.Width, img.Height, img.Bgra).Limit(4000);
            bool alpha = bgra.HasTransparency(0.0005);
            byte[] data = alpha ? bgra.EncodePng() : bgra.EncodeJpeg(90, false);
            int encoding = alpha ? 12 : 8;
            var (x0, y0) = L(img.Rect.X, img.Rect.Y);
            var (x1, y1) = L(img.Rect.X + img.Rect.W, img.Rect.Y + img.Rect.H);
            // The 30 bytes are encoding (2), width and height (2 + 2), two corners (8 + 8), image
            // id (4) and data length (4); the extra 1 is the closing brace.
            int innerLen = 30 + data.Length + 1;
            B(0x7B); I32(innerLen);
            U16(encoding);                                               // Encoding
            U16(bgra.Width); U16(bgra.Height);                           // Width, Height
            // After the y flip, y1 is the smaller world y, so these are the lower-left and
            // upper-right corners.
            Rel(x0, y1); Rel(x1, y0);                                    // corners
            // Image ids start at 1 and count within one page stream.
            I32(++_imageId);                                             // ImageId
            I32(data.Length); _s.Write(data);                            // DataArray
            B(0x7D);
        }
    }
}
