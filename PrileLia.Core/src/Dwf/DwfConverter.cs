using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using System.Xml.Linq;
using PrileLia.Core.Dwg;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Text;

namespace PrileLia.Core.Dwf;

/// <summary>Converts a .dwf / .dwfx design (a vector drawing with its own fonts) into a
/// printable PDF. The file's own XPS pages are loaded into the WPF vector tree and re-exported
/// as PDF paths, so the drawing keeps its lettering and line work.</summary>
public static class DwfConverter
{
    /// <summary>Reports whether the path names a design drawing file.</summary>
    public static bool IsDrawingFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".dwf" or ".dwfx" or ".dwg" or ".dxf";
    }

    /// <summary>Converts a drawing to a PDF — one page per sheet. A .dwg or .dxf file is
    /// drawn directly; a .dwf/.dwfx carries its own fonts in the XPS view.</summary>
    public static DwfConversion Convert(string path)
    {
        if (DwgConverter.IsDwgFile(path)) return DwgConverter.Convert(path);
        var bytes = File.ReadAllBytes(path);
        bool zip = bytes.Length > 4 && bytes[0] == 'P' && bytes[1] == 'K';
        if (!zip && bytes.Length > 16 && bytes[0] == '(' &&
            System.Text.Encoding.ASCII.GetString(bytes, 0, 6) == "(DWF V" &&
            IndexOfZip(bytes) > 0)
        {
            // DWF 6 puts a text header before the package; the zip starts after it.
            zip = true;
        }
        if (!zip)
        {
            // A bare DWF stream with no package becomes a single sheet with no paper size, so it
            // is fitted to A3.
            if (bytes.Length > 6 && System.Text.Encoding.ASCII.GetString(bytes, 0, 6) == "(DWF V") return FromW2dSheets(new Sheet[] { new(bytes, null, null, null) }, "DWF");
            throw new InvalidDataException("This is not a DWF or DWFx drawing.");
        }
        using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(bytes), System.IO.Compression.ZipArchiveMode.Read);
        // Any .fpage entry sends the whole file down the XPS path, which reopens it by path.
        if (archive.Entries.Any(e => e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase)))
            return FromXps(path);   // native XPS drawing (.dwfx)
        return FromW2dSheets(ReadPackage(archive), "DWF");
    }

    /// <summary>Collects 2D sheets of a DWF/DWFx package, each with its paper size (points)
    /// and model-to-paper transform when the descriptors declare them, in plot order.</summary>
    private static List<Sheet> ReadPackage(System.IO.Compression.ZipArchive archive)
    {
        var sheets = new List<Sheet>();
        // Each descriptor names its 2D graphics streams, their paper size and plot order.
        foreach (var desc in archive.Entries.Where(e => e.Name.Equals("descriptor.xml", StringComparison.OrdinalIgnoreCase)))
        {
            XDocument xml;
            using (var ds = desc.Open())
            using (var xr = System.Xml.XmlReader.Create(ds, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null }))
                xml = XDocument.Load(xr);
            var root = xml.Root;
            if (root is null) continue;
            int? order = int.TryParse(Attr(root, "plotOrder"), out var n) ? n : null;
            (double, double)? paperPt = null;
            // paper-space size in user units converted to points via the declared unit.
            double unitPt = 72.0;
            var paper = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Paper");
            if (paper is not null && double.TryParse(Attr(paper, "width"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pw) &&
                double.TryParse(Attr(paper, "height"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ph))
            {
                var unit = (Attr(paper, "units") ?? "in").ToLowerInvariant();
                // Any unit starting with "mm" is millimetres; every other unit counts as inches.
                // Example: 297 mm × 72 / 25.4 ≈ 841.9 pt.
                double toPt = unit.StartsWith("mm") ? 72.0 / 25.4 : 72.0;
                paperPt = (pw * toPt, ph * toPt);
                unitPt = toPt;
            }
            // The folder prefix keeps its trailing slash; a descriptor at the archive root gives
            // an empty prefix.
            string part = desc.FullName.Contains('/') ? desc.FullName[..(desc.FullName.LastIndexOf('/') + 1)] : "";
            foreach (var pg in root.Descendants().Where(e => e.Name.LocalName == "GraphicResource"))
            {
                string role = Attr(pg, "role") ?? "", mime = Attr(pg, "mime") ?? "";
                if (!(role.Contains("2d streaming graphics", StringComparison.OrdinalIgnoreCase) ||
                      mime.Contains("w2d", StringComparison.OrdinalIgnoreCase))) continue;
                if (role.Contains("markup", StringComparison.OrdinalIgnoreCase) ||
                    role.Contains("symbol", StringComparison.OrdinalIgnoreCase)) continue;
                var href = Attr(pg, "href");
                if (href is null) continue;
                // The href is looked up relative to the descriptor's folder first, then as given,
                // then as the first entry ending with it.
                var entry = archive.GetEntry(part + href) ?? archive.GetEntry(href)
                            ?? archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(href, StringComparison.OrdinalIgnoreCase));
                if (entry is null) continue;
                using var s = entry.Open(); using var m = new MemoryStream(); s.CopyTo(m);
                double[]? xform = null;
                var tr = Attr(pg, "transform");
                if (tr is not null)
                {
                    var vals = tr.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                                 .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
                    // Anything but exactly 16 finite numbers leaves the transform null, and the
                    // sheet is then fitted to its paper.
                    if (vals.Length == 16 && vals.All(double.IsFinite)) xform = vals; // 4x4 matrix
                }
                sheets.Add(new Sheet(m.ToArray(), paperPt, xform, order, unitPt));
            }
        }
        // Fallback: no manifest — read any embedded w2d.
        if (sheets.Count == 0)
            foreach (var e in archive.Entries.Where(e => e.FullName.EndsWith(".w2d", StringComparison.OrdinalIgnoreCase)))
            { using var s = e.Open(); using var m = new MemoryStream(); s.CopyTo(m); sheets.Add(new Sheet(m.ToArray(), null, null, null)); }
        // The stable sort puts sheets without a plotOrder last, in the order they were found.
        // Fallback sheets all lack one, so they keep archive order.
        return sheets.Select((s, i) => (s, i)).OrderBy(x => x.s.Order ?? int.MaxValue).ThenBy(x => x.i).Select(x => x.s).ToList();
    }

    /// <summary>
    /// Only the first 64 bytes are searched; -1 means no local-file header was found there.
    /// </summary>
    private static int IndexOfZip(byte[] b)
    {
        // DWF6 = "(DWF V..)" header text + zip. Find the embedded 'PK\x03\x04'.
        for (int i = 0; i < Math.Min(b.Length - 4, 64); i++)
            if (b[i] == 'P' && b[i + 1] == 'K' && b[i + 2] == 3 && b[i + 3] == 4) return i;
        return -1;
    }

    private static string? Attr(XElement e, string name)
        => e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

    /// <summary>Draws W2D/DWF sheets through the native reader into PDF pages (content fitted to the plot paper).</summary>
    private static DwfConversion FromW2dSheets(IReadOnlyList<Sheet> sheets, string kind)
    {
        if (sheets.Count == 0) throw new InvalidDataException("The DWF file has no 2D sheets (3D models are not supported).");
        var warnings = new List<string>();
        using var doc = PdfDocument.CreateNew();
        int pages = 0;
        foreach (var sheet in sheets)
        {
            var r = W2dReader.Read(sheet.W2d);
            warnings.AddRange(r.Warnings);
            var g = r.GeometryBounds();
            // An empty sheet takes no page, so the page index counts only drawn sheets.
            if (g is null) continue; // an empty sheet
            var map = Mapping(sheet, r, g.Value);
            doc.InsertBlankPage(pages, map.PageW, map.PageH);
            WriteSheet(doc, pages, r, map);
            pages++;
        }
        if (pages == 0) throw new InvalidDataException("The drawing is empty.");
        return new DwfConversion(doc.SaveToBytes(), pages, warnings.Distinct().ToList(), kind);
    }

    /// <summary>
    /// Where model space lands on the page. With a plot paper, the declared transform is tried
    /// first, but only when it places the drawing on the paper; otherwise the drawing is fitted
    /// to the paper with a small margin. Without a paper the drawing is fitted to an A3 sheet
    /// in its own orientation.
    /// </summary>
    private static Map Mapping(Sheet sheet, W2dResult r, (double X1, double Y1, double X2, double Y2) geo)
    {
        // Extents are held to at least one model unit, so a point-sized or straight-line drawing
        // cannot divide by zero below.
        double w = Math.Max(1, geo.X2 - geo.X1), h = Math.Max(1, geo.Y2 - geo.Y1);
        if (sheet.PaperPt is { } paper)
        {
            if (sheet.Transform is { } t)
                foreach (var s in new[] { (S: t[0], Ox: t[12], Oy: t[13]), (S: t[0], Ox: t[3], Oy: t[7]) })
                {
                    // Two matrix layouts are tried: translation in t[12]/t[13], then in t[3]/t[7].
                    // Only t[0] is read as the scale, so a non-positive scale rules out that
                    // layout.
                    if (s.S <= 0) continue;
                    double unitPt = sheet.UnitPt;
                    // Transform values are in declared paper units, so UnitPt turns them into
                    // points.
                    var m0 = new Map(paper.Item1, paper.Item2, s.S * unitPt, s.Ox * unitPt, s.Oy * unitPt);
                    var a = m0.P(geo.X1, geo.Y1); var b = m0.P(geo.X2, geo.Y2);
                    // The tolerance is 5% of the longer paper side, e.g. 0.05 × 1191 ≈ 59.6 pt on
                    // A3. The drawing must also span more than 5% of the paper width, so a
                    // declared transform that shrinks it to a speck falls back to fitting.
                    double tol = Math.Max(paper.Item1, paper.Item2) * 0.05;
                    if (Math.Min(a.X, b.X) > -tol && Math.Max(a.X, b.X) < paper.Item1 + tol &&
                        Math.Min(a.Y, b.Y) > -tol && Math.Max(a.Y, b.Y) < paper.Item2 + tol &&
                        Math.Abs(b.X - a.X) > paper.Item1 * 0.05)
                        return m0; // the declared transform plots the drawing on this sheet
                }
            // The margin is 3% of the shorter side, e.g. 0.03 × 842 ≈ 25.3 pt.
            double margin = 0.03 * Math.Min(paper.Item1, paper.Item2);
            double s0 = Math.Min((paper.Item1 - 2 * margin) / w, (paper.Item2 - 2 * margin) / h);
            return new Map(paper.Item1, paper.Item2, s0,
                (paper.Item1 - w * s0) / 2 - geo.X1 * s0, (paper.Item2 - h * s0) / 2 - geo.Y1 * s0);
        }
        else
        {
            // A square drawing gets landscape.
            double pw = w >= h ? 1191 : 842, ph = w >= h ? 842 : 1191; // pick the A3 orientation the drawing fits
            double margin = 24.0;
            // Example: a 1000 × 500 drawing gets s = min(1143/1000, 794/500) = 1.143. It is
            // centred with Ox = 24 − X1 × 1.143.
            double s = Math.Min((pw - 2 * margin) / w, (ph - 2 * margin) / h);
            return new Map(pw, ph, s, (pw - w * s) / 2 - geo.X1 * s, (ph - h * s) / 2 - geo.Y1 * s);
        }
    }

    /// <summary>Turns a near-white ink to black (a near-white line on a white page would be
    /// lost); any other colour stays as the drawing carries it.</summary>
    private static Rgba Ink(Rgba c)
    {
        // All three channels must exceed 235; alpha is kept.
        if (c.R > 235 && c.G > 235 && c.B > 235) return new Rgba(0, 0, 0, c.A); // white ink on a white sheet
        return c;
    }

    /// <summary>One parsed model-space sheet. <paramref name="UnitPt"/> is how many points one
    /// declared paper unit is worth — 72 for inches, about 2.83 for millimetres.</summary>
    private sealed record Sheet(byte[] W2d, (double, double)? PaperPt, double[]? Transform, int? Order, double UnitPt = 72.0);

    /// <summary>Paints one laid-out sheet onto a PDF page.</summary>
    private static void WriteSheet(PdfDocument doc, int page, W2dResult r, Map map)
    {
        foreach (var img in r.Images)
        {
            // Min and Abs are needed because the map flips y, so the mapped y2 lies above y1.
            var (x1, y1) = map.P(img.X1, img.Y1); var (x2, y2) = map.P(img.X2, img.Y2);
            doc.AddImage(page, img.Bgra, img.Width, img.Height,
                new DisplayRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1)));
        }
        var vectors = new List<VectorPath>(r.Paths.Count);
        foreach (var p in r.Paths)
        {
            var ops = p.Ops.Select(o => o.Kind == 'C' ? Cubic(map, o)
                                       : o.Kind == 'Z' ? o : new PathOp(o.Kind, map.P(o.X1, o.Y1).X, map.P(o.X1, o.Y1).Y, 0, 0, 0, 0)).ToList();
            // A hairline is not invisible in print — give it a real width.
            double width = Math.Max(0.24, p.Weight * map.S);
            vectors.Add(new VectorPath(ops, p.Stroke is { } s ? Ink(s) : null, width, p.Fill is { } f ? Ink(f) : null, p.EvenOdd));
        }
        // Text outlines need WPF's PresentationCore; kept in a local function, it is loaded only
        // for a sheet that has text.
        foreach (var t in r.Texts) AddText(t);
        // Each AddPaths call takes at most 4000 paths.
        for (int i = 0; i < vectors.Count; i += 4000)
            doc.AddPaths(page, vectors.Skip(i).Take(4000));

        void AddText(LogicalText t)
        {
            // The brush here does not matter: only the outline is kept, and it is filled with
            // Ink(t.Color) below. The size floor of 0.5 keeps tiny text buildable.
            var form = new System.Windows.Media.FormattedText(t.Text, CultureInfo.InvariantCulture,
                TextLayout.IsRtl(t.Text) ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(t.Font), Math.Max(0.5, t.Height * map.S),
                System.Windows.Media.Brushes.Black, 1.0);
            // The origin is shifted by the baseline, so the anchor point sits on the baseline, not
            // the top of the line box.
            var geo = form.BuildGeometry(new System.Windows.Point(0, -form.Baseline));
            // Right-to-left geometry can start left of zero, so it is rebuilt with its left edge
            // at the anchor.
            if (form.FlowDirection == System.Windows.FlowDirection.RightToLeft && !geo.IsEmpty())
                geo = form.BuildGeometry(new System.Windows.Point(-geo.Bounds.Left, -form.Baseline));
            var (ax, ay) = map.P(t.X, t.Y);
            // Model angles turn counter-clockwise with y up. The glyph outlines are y-down, so the
            // same turn is a negative WPF angle.
            var rotate = new System.Windows.Media.RotateTransform(-t.RotationDeg);
            var ops = PathOps(geo, raw =>
            {
                var a = rotate.Transform(raw);
                return new System.Windows.Point(a.X + ax, a.Y + ay);
            });
            if (ops.Count > 0) vectors.Add(new VectorPath(ops, null, 0, Ink(t.Color), false));
        }
    }

    /// <summary>Maps a cubic path op through the sheet mapping.</summary>
    private static PathOp Cubic(Map map, PathOp o)
    {
        var (x1, y1) = map.P(o.X1, o.Y1);
        var (x2, y2) = map.P(o.X2, o.Y2);
        var (x3, y3) = map.P(o.X3, o.Y3);
        return PathOp.Cubic(x1, y1, x2, y2, x3, y3);
    }

    // --- XPS payload ----------------------------------------------------

    private static DwfConversion FromXps(string path)
    {
        // FixedPage parsing needs the STA thread: run the whole WPF phase there.
        DwfConversion? result = null;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = FromXpsSta(path); }
            catch (Exception ex) { error = ex; }
        });
        // The worker's exception is caught there and rethrown here, wrapped, after Join.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error is not null) throw new InvalidDataException("The DWFx drawing could not be read: " + error.Message, error);
        return result!;
    }

    private static DwfConversion FromXpsSta(string path)
    {
        var warnings = new List<string>();
        using var xdoc = new XpsDocument(path, FileAccess.Read);
        var seq = xdoc.GetFixedDocumentSequence()
            ?? throw new InvalidDataException("The DWFx file has no sheets.");

        using var doc = PdfDocument.CreateNew();
        int pages = 0;
        foreach (DocumentReference dref in seq.References)
        {
            var fixedDoc = dref.GetDocument(false);
            if (fixedDoc is null) continue;
            foreach (PageContent pageRef in fixedDoc.Pages)
            {
                var page = pageRef.GetPageRoot(false);
                if (page is null) continue;
                // 0.75 = 72/96, e.g. 96 XPS units become 72 pt.
                double w = page.Width * 0.75, h = page.Height * 0.75; // XPS 96-dpi units -> points
                // The negated tests also catch NaN; an unusable size falls back to 842 × 595 pt.
                if (!(w > 0) || !(h > 0)) { w = 842; h = 595; }
                doc.InsertBlankPage(pages, w, h);
                var paths = new List<VectorPath>();
                var scale = new ScaleTransform(0.75, 0.75).Value; // XPS units -> points
                foreach (UIElement child in page.Children)
                    Visit(child, scale, paths, warnings, 1.0);
                for (int i = 0; i < paths.Count; i += 4000)
                    doc.AddPaths(pages, paths.Skip(i).Take(4000));
                pages++;
            }
        }
        if (pages == 0) throw new InvalidDataException("The DWFx file has no sheets.");
        return new DwfConversion(doc.SaveToBytes(), pages, warnings.Distinct().ToList(), "DWFx");
    }

    private static void Visit(UIElement el, Matrix parent, List<VectorPath> paths,
        List<string> warnings, double opacity)
    {
        var m = parent;
        // WPF matrices act on row vectors, so tfm * parent applies the element's own transform
        // first and the parent's after.
        if (el.RenderTransform is { } tfm && !tfm.Value.IsIdentity)
            m = tfm.Value * parent;
        // XPS positions children by attached Canvas.Left/Top, not a RenderTransform.
        double x = el is FrameworkElement fe && !double.IsNaN(Canvas.GetLeft(fe)) ? Canvas.GetLeft(fe) : 0;
        double y = el is FrameworkElement fe2 && !double.IsNaN(Canvas.GetTop(fe2)) ? Canvas.GetTop(fe2) : 0;
        // The Canvas offset is applied before the render transform and the parent matrix.
        if (x != 0 || y != 0) m = new TranslateTransform(x, y).Value * m;
        opacity *= el.Opacity;
        // Elements other than a Canvas, a Path with Data, or Glyphs are skipped without a warning.
        switch (el)
        {
            case Canvas canvas:
                foreach (UIElement child in canvas.Children)
                    Visit(child, m, paths, warnings, opacity);
                break;
            case System.Windows.Shapes.Path { Data: { } geom } shape:
            {
                var t = geom.Transform;
                var tm = t is null || t.Value.IsIdentity ? m : t.Value * m;
                var ops = PathOps(geom, p => tm.Transform(p));
                if (ops.Count == 0) break;
                var fill = BrushColor(shape.Fill, opacity, warnings);
                var stroke = BrushColor(shape.Stroke, opacity, warnings);
                // Stroke width scales with the total coordinate transform.
                double scale = Math.Sqrt(Math.Abs(m.Determinant));
                // Other geometry types are filled by the nonzero rule.
                bool evenOdd = geom is PathGeometry pg
                    ? pg.FillRule == FillRule.EvenOdd
                    : geom is StreamGeometry sg && sg.FillRule == FillRule.EvenOdd;
                paths.Add(new VectorPath(ops, stroke,
                    Math.Max(0.10, shape.StrokeThickness * scale), fill, evenOdd));
                break;
            }
            case Glyphs glyphs:
                try
                {
                    var run = glyphs.ToGlyphRun();
                    if (run is null) break;
                    var ops = PathOps(run.BuildGeometry(), p => m.Transform(p));
                    if (ops.Count > 0)
                        paths.Add(new VectorPath(ops, null, 0,
                            BrushColor(glyphs.Fill, opacity, warnings) ?? Rgba.Black, false));
                }
                catch (Exception)
                {
                    warnings.Add("Some text in the drawing uses a font that could not be loaded.");
                }
                break;
        }
    }

    private static Rgba? BrushColor(Brush? b, double opacity, List<string> warnings)
    {
        switch (b)
        {
            case SolidColorBrush scb:
                return new Rgba(scb.Color.R, scb.Color.G, scb.Color.B,
                    (byte)Math.Round(scb.Color.A * opacity * scb.Opacity));
            case GradientBrush gb when gb.GradientStops.Count > 0:
            {
                // No gradient support: use the first stop colour.
                var c = gb.GradientStops[0].Color;
                return new Rgba(c.R, c.G, c.B, (byte)Math.Round(c.A * opacity));
            }
            // Image, drawing and visual brushes paint nothing but add a warning; a null brush
            // paints nothing silently.
            case not null:
                warnings.Add("Pictures inside the drawing are not shown.");
                return null;
            default:
                return null;
        }
    }

    // --- geometry -------------------------------------------------------

    /// <summary>Converts WPF geometry to path ops, with every point run through
    /// <paramref name="map"/>. Béziers stay curves; arcs are flattened to lines.</summary>
    internal static List<PathOp> PathOps(Geometry geometry, Func<System.Windows.Point, System.Windows.Point> map)
    {
        var ops = new List<PathOp>();
        var pg = PathGeometry.CreateFromGeometry(geometry);
        foreach (var fig in pg.Figures)
        {
            var cur = fig.StartPoint;
            void Line(System.Windows.Point p)
            {
                var t = map(p);
                ops.Add(PathOp.Line(t.X, t.Y));
                // cur stays in source coordinates because quadratic elevation and arc flattening
                // work on unmapped points.
                cur = p;
            }
            void Curve(System.Windows.Point c1, System.Windows.Point c2, System.Windows.Point p)
            {
                var a = map(c1); var b = map(c2); var e = map(p);
                ops.Add(PathOp.Cubic(a.X, a.Y, b.X, b.Y, e.X, e.Y));
                cur = p;
            }
            // Elevate the quadratic to its cubic equivalent: c1 = cur + 2/3*(q1-cur), c2 = q2 + 2/3*(q1-q2).
            void Quad(System.Windows.Point q1, System.Windows.Point q2)
                => Curve(new System.Windows.Point(cur.X + (2.0 / 3.0) * (q1.X - cur.X), cur.Y + (2.0 / 3.0) * (q1.Y - cur.Y)),
                         new System.Windows.Point(q2.X + (2.0 / 3.0) * (q1.X - q2.X), q2.Y + (2.0 / 3.0) * (q1.Y - q2.Y)), q2);
            // Open the figure at its real start.
            var s0 = map(cur); ops.Add(PathOp.Move(s0.X, s0.Y));
            foreach (var seg in fig.Segments)
            {
                switch (seg)
                {
                    case LineSegment ls:
                        Line(ls.Point); break;
                    case PolyLineSegment pl:
                        foreach (var p in pl.Points) Line(p);
                        break;
                    case BezierSegment bs:
                        Curve(bs.Point1, bs.Point2, bs.Point3); break;
                    case PolyBezierSegment pb:
                        // Trailing points that do not fill a whole triple are dropped; pairs are
                        // handled the same way below.
                        for (int i = 0; i + 2 < pb.Points.Count; i += 3)
                            Curve(pb.Points[i], pb.Points[i + 1], pb.Points[i + 2]);
                        break;
                    case QuadraticBezierSegment qs:
                        Quad(qs.Point1, qs.Point2); break;
                    case PolyQuadraticBezierSegment pq:
                        for (int i = 0; i + 1 < pq.Points.Count; i += 2)
                            Quad(pq.Points[i], pq.Points[i + 1]);
                        break;
                    default:
                        // ArcSegment etc. flattened to lines.
                        var flat = new PathGeometry(new[] { new PathFigure(cur, new[] { seg }, false) });
                        foreach (var f2 in flat.GetFlattenedPathGeometry(0.05, ToleranceType.Absolute).Figures)
                            foreach (var s in f2.Segments)
                                if (s is PolyLineSegment pl2)
                                    foreach (var p in pl2.Points) Line(p);
                                else if (s is LineSegment l2)
                                    Line(l2.Point);
                        break;
                }
            }
            if (fig.IsClosed) ops.Add(PathOp.Close());
        }
        return ops;
    }

    /// <summary>Model → page: x' = S*x + Ox, y' = PageH - (S*y + Oy). S is points per model unit.</summary>
    private sealed record Map(double PageW, double PageH, double S, double Ox, double Oy)
    {
        /// <summary>
        /// The y axis is flipped: with S = 2, Oy = 10 and PageH = 842, model y = 5 lands at 842 −
        /// 20 = 822.
        /// </summary>
        public (double X, double Y) P(double x, double y) => (S * x + Ox, PageH - (S * y + Oy));
    }
}
