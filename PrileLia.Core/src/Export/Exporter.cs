/*
 * Exports selected pages of a PDF, given as bytes, as per-page PNG or JPEG files, a multi-page
 * TIFF, a Word document, an Excel workbook or DWF output. Export opens the document, normalizes
 * the page list, flattens each chosen page and then dispatches by format. Raster output goes
 * through Render, which also supplies the whole-page picture used in Word. Word and Excel share
 * Rows and Cells, which group positioned text lines into visual rows of column cells. Word turns
 * those rows into tabbed, exactly spaced paragraphs with page images floating on top, while Excel
 * clusters cell edges into columns and parses numbers with TryNumber. Pictures, Tiff, Word and
 * Excel check cancellation before each page and report progress as a fraction from 0 to 1.
 */
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using RunProperties = DocumentFormat.OpenXml.Wordprocessing.RunProperties;
using FontSize = DocumentFormat.OpenXml.Wordprocessing.FontSize;
using Columns = DocumentFormat.OpenXml.Spreadsheet.Columns;

namespace PrileLia.Core.Export;

/// <summary>
/// Renders PDF pages to raster/office/DWF targets. Every entry point flattens the pages first
/// so annotations, form fields and signature widgets keep their appearance.
/// </summary>
public static class Exporter
{
    /// <summary>
    /// English Metric Units per typographic point (914400 per inch divided by 72), the unit OpenXML
    /// drawings use for offsets and extents.
    /// </summary>
    private const long EmuPerPt = 12700L;

    /// <summary>Target format implied by the extension, if recognized.</summary>
    public static ExportFormat? FormatOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => ExportFormat.Png,
        ".jpg" or ".jpeg" => ExportFormat.Jpeg,
        ".tif" or ".tiff" => ExportFormat.Tiff,
        ".docx" => ExportFormat.Word,
        ".xlsx" => ExportFormat.Excel,
        ".dwf" => ExportFormat.Dwf,
        _ => null
    };

    /// <summary>
    /// Exports the selected pages of <paramref name="pdf"/>; returns the files actually written
    /// (Pictures writes one file per page next to <paramref name="path"/>).
    /// </summary>
    public static IReadOnlyList<string> Export(byte[] pdf, string path, ExportFormat format,
        ExportOptions options, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        using var doc = PdfDocument.Open(pdf);
        // A null page list means every page. Indexes outside the document are dropped and
        // duplicates removed, keeping the caller's order for the rest, so [3, 0, 3, 99] on a
        // 5-page file becomes [3, 0].
        var pages = (options.Pages ?? [.. Enumerable.Range(0, doc.PageCount)])
            .Where(p => p >= 0 && p < doc.PageCount).Distinct().ToList();
        // An empty list, or one with only out-of-range indexes, ends here before any file is
        // created.
        if (pages.Count == 0)
            throw new InvalidOperationException("No pages to export.");
        // Flattening happens on the opened document before any renderer or text reader sees the
        // page, so every target below works from the flattened content.
        foreach (var page in pages)
            doc.FlattenPage(page);
        switch (format)
        {
            case ExportFormat.Png:
            case ExportFormat.Jpeg:
                // Only the picture path can write several files, so it returns its own list; every
                // other branch writes exactly the requested path.
                return Pictures(doc, pages, path, format, options.Dpi, progress, ct);
            case ExportFormat.Tiff:
                Tiff(doc, pages, path, options.Dpi, progress, ct);
                return [path];
            case ExportFormat.Word:
                Word(doc, pages, path, options, progress, ct);
                return [path];
            case ExportFormat.Excel:
                Excel(doc, pages, path, options, progress, ct);
                return [path];
            case ExportFormat.Dwf:
                DwfWriter.Write(doc, path, pages, options.SourceName, progress);
                return [path];
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Renders one page as a frozen, opaque BGR source.
    /// </summary>
    /// <remarks>
    /// Very large pages get a lower resolution so the bitmap stays at most 40 megapixels.
    /// </remarks>
    private static (BitmapSource Image, int Dpi) Render(PdfDocument doc, int page, int dpi)
    {
        // The formula treats page geometry as 1/72-inch units, so width * dpi / 72 is the pixel
        // width.
        var geo = doc.GetGeometry(page);
        var d = (double)dpi;
        // Example: a 2384 x 3370 page at 300 dpi gives about 139.5 million pixels, so d is scaled
        // by sqrt(40M / 139.5M) ≈ 0.536 to about 160.7 dpi, making the bitmap about 5320 x 7520
        // pixels.
        var peak = geo.Width * geo.Height * (d / 72) * (d / 72);
        if (peak > 40_000_000d)
            d *= Math.Sqrt(40_000_000d / peak);
        // At least one pixel on each side, so a degenerate page still yields a valid bitmap.
        int pxW = Math.Max(1, (int)Math.Round(geo.Width * d / 72)),
            pxH = Math.Max(1, (int)Math.Round(geo.Height * d / 72));
        var r = doc.Render(page, pxW, pxH, annotations: true, printing: true);
        // The pixels are tagged with the effective dpi, which may be lower than requested, so
        // encoders record the true resolution.
        var bgra = BitmapSource.Create(r.Width, r.Height, d, d, PixelFormats.Bgra32, null, r.Pixels, r.Stride);
        var bgr = new FormatConvertedBitmap(bgra, PixelFormats.Bgr24, null, 0); // opaque from here on
        // Freezing makes the WPF bitmap immutable, so encoders can use it without further change
        // notification.
        bgr.Freeze();
        // The effective dpi is rounded; in the example above the caller would get 161.
        return (bgr, (int)Math.Round(d));
    }

    private static IReadOnlyList<string> Pictures(PdfDocument doc, List<int> pages, string path,
        ExportFormat format, int dpi, IProgress<double>? progress, CancellationToken ct)
    {
        var files = new List<string>();
        // Numbered files go into the directory of the full target path, so a bare file name
        // resolves against the current directory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Zero-padding width comes from the highest 1-based page number, so exporting pages 0
        // through 11 names the third file "stem-03.png" and names sort in page order.
        int digits = Math.Max(1, (pages.Max(p => p + 1)).ToString(CultureInfo.InvariantCulture).Length);
        for (int k = 0; k < pages.Count; k++)
        {
            ct.ThrowIfCancellationRequested();
            // A single page is written to the exact path given; only multi-page exports add the
            // "-NN" suffix.
            var target = pages.Count == 1
                ? path
                : Path.Combine(dir, stem + "-" + (pages[k] + 1).ToString("D" + digits, CultureInfo.InvariantCulture) + ext);
            var (image, _) = Render(doc, pages[k], dpi);
            BitmapEncoder enc = format == ExportFormat.Png
                ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 92 };
            enc.Frames.Add(BitmapFrame.Create(image));
            // File.Create truncates an existing file of the same name.
            using (var fs = File.Create(target)) enc.Save(fs);
            files.Add(target);
            progress?.Report((k + 1d) / pages.Count);
        }
        return files;
    }

    private static void Tiff(PdfDocument doc, List<int> pages, string path, int dpi, IProgress<double>? progress, CancellationToken ct)
    {
        // All frames are collected in one encoder and saved together, so every rendered page stays
        // in memory until the end.
        var enc = new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw };
        for (int k = 0; k < pages.Count; k++)
        {
            ct.ThrowIfCancellationRequested();
            enc.Frames.Add(BitmapFrame.Create(Render(doc, pages[k], dpi).Image));
            // Rendering is counted as the first 90% of the work; the last 10% is reported only
            // after the encoder has written the file.
            progress?.Report((k + 1d) / pages.Count * 0.9);
        }

        using var fs = File.Create(path);
        enc.Save(fs);
        progress?.Report(1);
    }

    /// <summary>
    /// Encodes a bitmap to PNG bytes in memory, for the whole-page picture embedded in Word.
    /// </summary>
    private static byte[] Png(BitmapSource src)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <remarks>
    /// One page per section (its own paper size and orientation). A page with text becomes
    /// positioned, editable paragraphs with its images floating over them; a page without text,
    /// or every page when the exact look is requested, goes in as one rendered picture.
    /// </remarks>
    private static void Word(PdfDocument doc, List<int> pages, string path, ExportOptions o, IProgress<double>? progress, CancellationToken ct)
    {
        // WordprocessingDocument.Create creates or overwrites the file at path.
        using var wordDoc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = wordDoc.AddMainDocumentPart();
        var body = new Body();
        main.Document = new Document(body);
        // Drawing ids must be unique across the whole document, so one counter is shared by every
        // page and every picture.
        uint picId = 1;
        for (int k = 0; k < pages.Count; k++)
        {
            ct.ThrowIfCancellationRequested();
            var page = pages[k];
            var g = doc.GetGeometry(page);
            bool last = k == pages.Count - 1;
            // Scales the page so its longer side is at most 1580 pt, never enlarging it; a 2384 x
            // 3370 page gets u ≈ 0.469 and becomes about 1117.7 x 1580 pt.
            double u = Math.Min(1f, 1580d / Math.Max(g.Width, g.Height));
            double pageW = g.Width * u, pageH = g.Height * u;
            // Default margin is 6% of the shorter side, capped at 36 pt: a 612 x 792 page gets 36
            // pt, a 300 x 400 page gets 18 pt.
            double margin = o.WordExactLook ? 0 : Math.Min(36d, Math.Min(pageW, pageH) * 0.06);
            double topMargin = margin, bottomMargin = margin;
            // EditablePage may shrink margin, topMargin and bottomMargin through ref, and returns
            // null for a page with no readable text, which falls through to the picture branch
            // below.
            var blocks = o.WordExactLook ? null : EditablePage(doc, page, pageW, pageH, u, ref margin,
                main, ref picId, ref topMargin, ref bottomMargin);
            if (blocks is null)
            {
                // The picture branch uses zero margins so the rendered page fills the sheet.
                margin = 0;
                var image = Render(doc, page, o.Dpi).Image;
                // The picture is drawn 2 pt narrower and 3 pt shorter than the page, in EMU,
                // whatever pixel size Render produced.
                double cx = pageW - 2, cy = pageH - 3;
                blocks = [new Paragraph(
                [
                    new ParagraphProperties(new SpacingBetweenLines
                    {
                        Before = "0", After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto
                    }, new Justification { Val = JustificationValues.Center }),
                    new Run(Picture(main, Png(image), (long)(cx * EmuPerPt), (long)(cy * EmuPerPt), picId++, false))
                ])];
            }
            // Pages with more than one paragraph use the margins measured from their text; a
            // single paragraph, including the picture case, uses the side margin on all four
            // edges.
            var section = Section(pageW, pageH, margin,
                blocks.Count > 1 ? topMargin : margin,
                blocks.Count > 1 ? bottomMargin : margin);
            // By the OpenXML layout rule, the final section's properties are the last child of the
            // body, while each earlier section is closed by properties inside the paragraph
            // properties of its own last paragraph.
            if (last)
            {
                foreach (var b in blocks)
                    body.Append(b);
                body.Append(section);
            }
            else
            {
                var last_p = blocks[^1];
                // Reuses the last paragraph's existing properties, or prepends new ones so they
                // stay the paragraph's first child.
                var pprop = last_p.GetFirstChild<ParagraphProperties>() ?? last_p.PrependChild(new ParagraphProperties());
                pprop.Append(section);
                foreach (var b in blocks)
                    body.Append(b);
            }
            progress?.Report((k + 1d) / pages.Count);
        }
        // Saving the main part writes the document XML; the package itself is closed by the using
        // declaration.
        main.Document.Save();
    }

    /// <summary>
    /// Builds section properties in twentieths of a point; each section starts on a new page and
    /// has no header, footer or gutter space.
    /// </summary>
    private static SectionProperties Section(double width, double height, double margin, double top, double bottom)
    {
        uint w = (uint)Math.Round(width * 20), h = (uint)Math.Round(height * 20), m = (uint)Math.Round(margin * 20);
        var size = new PageSize { Width = w, Height = h };
        // The paper size is always given as width by height; landscape is only flagged when the
        // page is wider than tall.
        if (width > height) size.Orient = PageOrientationValues.Landscape;
        return new SectionProperties(
            new SectionType { Val = SectionMarkValues.NextPage },
            size,
            new PageMargin
            {
                Top = (int)Math.Round(top * 20), Bottom = (int)Math.Round(bottom * 20),
                Left = m, Right = m, Header = 0U, Footer = 0U, Gutter = 0U
            });
    }

    private static List<Paragraph>? EditablePage(PdfDocument doc, int pi, double pageW, double pageH,
        double f, ref double margin, MainDocumentPart main, ref uint picId, ref double topMargin, ref double bottomMargin)
    {
        var output = new List<Paragraph>();
        // Lines of only whitespace are ignored; if nothing remains, null tells Word to embed the
        // page as a picture.
        var lines = PageText.Read(doc, pi).Where(l => !string.IsNullOrWhiteSpace(l.Text)).ToList();
        if (lines.Count == 0) return null;
        // Each row's top is scaled by f and raised by a quarter of its font size, so the paragraph
        // starts a little above the ink, and rows are sorted top to bottom.
        var rows = Rows(lines).Select(r => (Top: r.Top * f - r.Size * f * 0.25, r)).OrderBy(r => r.Top).ToList();
        if (rows.Count == 0) return null;
        // The top margin shrinks to where the first row starts but never grows beyond the default
        // margin.
        topMargin = Math.Clamp(rows[0].Top, 0, margin);
        // The bottom margin is the space under the lowest ink minus 24 pt, clamped to between 0
        // and the default margin.
        bottomMargin = Math.Clamp(pageH - rows.Max(r => r.r.Bottom) * f - 24, 0, margin);
        double minLeft = rows.Min(r => r.r.Cells.Min(c => c.Left)) * f;
        double maxRight = rows.Max(r => r.r.Cells.Max(c => c.Right)) * f;
        // One margin serves both sides: the narrower of the left and right text gaps, minus 2 pt,
        // never larger than the default. Example: on a 612 pt page with margin 36, text from 50 to
        // 580 leaves a 32 pt right gap, so margin becomes 30 and width 552.
        margin = Math.Clamp(Math.Min(minLeft, pageW - maxRight) - 2, 0, margin);
        // Spacing for the first row is measured from the top margin, where the body text begins.
        double previousTop = topMargin, width = pageW - 2 * margin;
        foreach (var (top, row) in rows)
        {
            // Space before a row is the gap from the previous row's rendered bottom; overlapping
            // rows get no negative spacing.
            double spacing = Math.Max(0, top - previousTop);
            // Line height is the font size rounded to half a point, clamped to 4..200, times 1.22:
            // a 10.3 pt row gives 10.5 * 1.22 = 12.81 pt.
            double lineHeight = Math.Clamp(Math.Round(row.Size * f * 2) / 2, 4, 200) * 1.22;
            // Counts characters in the Hebrew through Arabic Extended blocks and in the Hebrew and
            // Arabic presentation forms.
            int rtlChars = row.Cells.Sum(c => c.Text.Count(ch => ch is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC'));
            int latinChars = row.Cells.Sum(c => c.Text.Count(char.IsAsciiLetterOrDigit));
            // Integer division: 4 right-to-left letters against 9 Latin letters or digits give 4
            // >= 4, so the row is right-to-left; 3 against 9 is not.
            bool rowRtl = rtlChars > 0 && rtlChars >= latinChars / 2; // mostly right-to-left script => right-to-left row
            // Right-to-left rows list cells from the rightmost edge, so the first piece is the one
            // read first.
            var pieces = rowRtl
                ? row.Cells.OrderByDescending(c => c.Right).ToList()
                : row.Cells.OrderBy(c => c.Left).ToList();

            var lastTabs = new List<double>();
            double lastMax = -1;
            foreach (var piece in pieces)
            {
                // Tab positions are measured from the paragraph's start edge: the left margin for
                // left-to-right rows, the right margin for right-to-left rows.
                double pos = rowRtl ? pageW - margin - piece.Right * f : piece.Left * f - margin;
                // A tab must lie inside the text width and advance at least 4pt past the previous one.
                pos = Math.Clamp(pos, 0, Math.Max(0, width - 6));
                // Because lastMax starts at -1, even a cell at the start edge is pushed to 3 pt;
                // positions 0, 2 and 100 become 3, 7 and 100.
                if (pos <= lastMax + 4) pos = lastMax + 4;
                lastTabs.Add(pos);
                lastMax = pos;
            }

            var pp = new ParagraphProperties();
            var tabs = new Tabs();
            // Only the first 60 positions become tab stops, matching the cap applied when the runs
            // are written below.
            foreach (double tab in lastTabs.Where(p => p > 0.5).Take(60))
                tabs.Append(new TabStop { Val = TabStopValues.Left, Position = (int)Math.Round(tab * 20) });
            if (tabs.HasChildren) pp.Append(tabs);
            if (rowRtl) pp.Append(new BiDi()); // visual RTL row: tab stops mirror, start is the right edge
            // Exact line spacing keeps each row at its computed height whatever the font metrics,
            // so the vertical layout follows the page.
            pp.Append(new SpacingBetweenLines
            {
                Before = Tw(spacing), After = "0", Line = Tw(lineHeight), LineRule = LineSpacingRuleValues.Exact
            });
            var paragraph = new Paragraph(pp);
            for (int i = 0; i < pieces.Count; i++)
            {
                // Each cell gets its own size, reduced when its text would not fit its original
                // width.
                double size = FitSize(pieces[i], f);
                // Each cell starts at its tab stop; only the first 60 cells get one.
                if (lastTabs[i] > 0.5 && i < 60)
                    paragraph.Append(new Run(RunProps(size, rowRtl), new TabChar()));
                else if (i > 0)
                    paragraph.Append(new Run(RunProps(size, rowRtl), new DocumentFormat.OpenXml.Wordprocessing.Text(" ") { Space = SpaceProcessingModeValues.Preserve }));
                // Within a right-to-left row the cell is split into direction runs so embedded
                // Latin words and numbers are marked left-to-right.
                foreach (var (s, rtl) in Runs(pieces[i].Text, rowRtl))
                    paragraph.Append(new Run(RunProps(size, rtl), new DocumentFormat.OpenXml.Wordprocessing.Text(s) { Space = SpaceProcessingModeValues.Preserve }));
            }
            output.Add(paragraph);
            // The next row's spacing is measured from this point, the bottom of the row as Word
            // lays it out.
            previousTop = Math.Max(top, previousTop) + lineHeight; // the rendered row's bottom
        }
        // Every visible raster goes onto the first paragraph as a picture floating at its page position.
        var di = doc.GetDrawing(pi);
        // Each image is cropped to the page and its ink; null results and pieces of 4 units or
        // less on either side are skipped.
        var images = di.Images.Select(i => VisiblePart(i, di.Width, di.Height)).OfType<PageImageItem>().Where(i => i.Rect.W > 4 && i.Rect.H > 4);
        foreach (var img in images)
        {
            var im = new PrileLia.Core.Imaging.BgraImage(img.Width, img.Height, img.Bgra).Limit(2400);
            bool alpha = im.HasTransparency(0.0005); // transparent bitmap: keep transparency as PNG
            // The jpeg flag passed on below must match this encoding, so it is the negation of
            // alpha.
            byte[] data = alpha ? im.EncodePng() : im.EncodeJpeg(90, false); // opaque images stay JPEG (small)
            // Every picture is anchored to the first paragraph, but its position is relative to
            // the page, so which paragraph holds it does not change where it appears.
            output[0].Append(new Run(FloatingPicture(main, data,
                img.Rect.X * f, img.Rect.Y * f, img.Rect.W * f, img.Rect.H * f, picId++, !alpha)));
        }
        return output;
    }

    /// <summary>
    /// Adds the image bytes as a new package part and returns a drawing anchored at an absolute
    /// page position, in points, that does not wrap text.
    /// </summary>
    private static Drawing FloatingPicture(MainDocumentPart main, byte[] data, double x, double y,
        double w, double h, uint id, bool jpeg)
    {
        var part = main.AddImagePart(jpeg ? ImagePartType.Jpeg : ImagePartType.Png);
        using (var ms = new MemoryStream(data)) part.FeedData(ms);
        // The relationship id links the Blip below to the stored image part.
        string rel = main.GetIdOfPart(part);
        long cx = (long)(w * EmuPerPt), cy = (long)(h * EmuPerPt);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return new Drawing(new Anchor(
            new SimplePosition { X = 0, Y = 0 },
            new HorizontalPosition(new PositionOffset(((long)(x * EmuPerPt)).ToString(inv)))
            { RelativeFrom = HorizontalRelativePositionValues.Page },
            new VerticalPosition(new PositionOffset(((long)(y * EmuPerPt)).ToString(inv)))
            { RelativeFrom = VerticalRelativePositionValues.Page },
            new Extent { Cx = cx, Cy = cy },
            new EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new WrapNone(), new DocProperties { Id = id, Name = "Picture " + id },
            new NonVisualGraphicFrameDrawingProperties(new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
            new DocumentFormat.OpenXml.Drawing.Graphic(new DocumentFormat.OpenXml.Drawing.GraphicData(new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = 0, Name = "Picture " + id },
                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                    new DocumentFormat.OpenXml.Drawing.Blip { Embed = rel },
                    new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                    new DocumentFormat.OpenXml.Drawing.Transform2D(new DocumentFormat.OpenXml.Drawing.Offset { X = 0, Y = 0 },
                        new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }),
                    new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                    { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        {
            // RelativeHeight grows with the id, so later pictures stack above earlier ones;
            // BehindDoc false keeps them in front of the text.
            DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U,
            SimplePos = false, RelativeHeight = 251658240 + id, BehindDoc = false, Locked = false,
            LayoutInCell = true, AllowOverlap = true
        });
    }

    /// <summary>
    /// The part of a raster that is actually on the page and carries ink.
    /// </summary>
    /// <remarks>
    /// The image is cropped to the page and then to its ink box; null when nothing visible is left.
    /// </remarks>
    internal static PageImageItem? VisiblePart(PageImageItem img, double pageW, double pageH)
    {
        // a and b are page units per source pixel horizontally and vertically.
        double a = img.Rect.W / img.Width, b = img.Rect.H / img.Height;
        // c and d are the first pixel column and row inside the page. Example: X = -10 with W =
        // 100 over 200 pixels gives a = 0.5 and c = 20, skipping 20 off-page columns.
        int c = (int)System.Math.Floor(System.Math.Max(0d, -img.Rect.X / a));
        int d = (int)System.Math.Floor(System.Math.Max(0d, -img.Rect.Y / b));
        // e and f are the end column and row (exclusive) that still fall inside the page, limited
        // to the image size; with pageW = 50 in the example, e = ceil(60 / 0.5) = 120.
        int e = (int)System.Math.Ceiling(System.Math.Min(img.Width, (pageW - img.Rect.X) / a));
        int f = (int)System.Math.Ceiling(System.Math.Min(img.Height, (pageH - img.Rect.Y) / b));
        // An image entirely left of, above, right of or below the page has no visible pixels.
        if (e <= c || f <= d) return null;
        var full = new PrileLia.Core.Imaging.BgraImage(img.Width, img.Height, img.Bgra);
        // The pixels are cropped only when part of the image lies off the page.
        var image = c > 0 || d > 0 || e < img.Width || f < img.Height
            ? full.Crop(c, d, e - c, f - d) : full;
        // Trim transparent and near-white borders.
        int offX = c, offY = d;
        // Ink bounds are taken on the already cropped image, so its offsets are added to the page
        // crop offsets.
        var ink = InkBounds(image);
        if (ink is null) return null;
        var (ix, iy, iw, ih) = ink.Value;
        if (ix > 0 || iy > 0 || ix + iw < image.Width || iy + ih < image.Height)
        {
            image = image.Crop(ix, iy, iw, ih);
            offX += ix;
            offY += iy;
        }
        // The new rectangle shifts the origin by the pixels cut away and sizes itself from the
        // remaining pixels, keeping the original scale a and b.
        return new PageImageItem(image.Pixels, image.Width, image.Height,
            new DisplayRect(img.Rect.X + offX * a, img.Rect.Y + offY * b, image.Width * a, image.Height * b));
    }

    /// <summary>
    /// Tight box of the pixels that are neither (near-)transparent nor near-white; null when there are none.
    /// </summary>
    private static (int X, int Y, int W, int H)? InkBounds(PrileLia.Core.Imaging.BgraImage img)
    {
        // Bounds start inverted (left and top at the far edge, right and bottom at -1), so the
        // first ink pixel sets all four.
        int l = img.Width, t = img.Height, r = -1, b = -1;
        var px = img.Pixels;
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                // Pixels are 4 bytes in blue, green, red, alpha order.
                var o = (y * img.Width + x) * 4;
                // A pixel counts as blank when alpha is 24 or lower, or all three colour channels
                // exceed 245.
                if (px[o + 3] <= 24 || (px[o] > 245 && px[o + 1] > 245 && px[o + 2] > 245)) continue;
                if (x < l) l = x;
                if (x > r) r = x;
                if (y < t) t = y;
                if (y > b) b = y;
            }
        // r stays -1 only when no pixel carried ink.
        return r < 0 ? null : (l, t, r - l + 1, b - t + 1);
    }

    /// <summary>
    /// One visual row in page units: its ink top and bottom, the largest font size of its lines,
    /// and its cells.
    /// </summary>
    internal sealed record TextRow(double Top, double Bottom, double Size, List<CellText> Cells);

    private static double FitSize(CellText c, double f)
    {
        // Size and width are scaled by the same page factor as the layout.
        double size = c.Size * f, width = (c.Right - c.Left) * f;
        if (width > 1 && c.Text.Length > 3)
        {
            // Shrink text that would overrun its cell, to no less than 70%.
            var ft = new FormattedText(c.Text, System.Globalization.CultureInfo.GetCultureInfo("en-US"),
                TextLayout.IsRtl(c.Text) ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight,
                Arial, size, Brushes.Black, 1);
            // Example: at 12 pt a cell 100 wide whose text measures 125 shrinks by 0.8 to 9.6 pt;
            // text measuring 200 would need 0.5 but is held at 0.7, giving 8.4 pt.
            if (ft.WidthIncludingTrailingWhitespace > width)
                size *= Math.Max(0.7, width / ft.WidthIncludingTrailingWhitespace);
        }
        // Rounds down to half a point, the finest size Word stores, and clamps to 4..200, so 9.6
        // becomes 9.5 and 8.4 becomes 8.
        return Math.Clamp(Math.Floor(size * 2) / 2, 4, 200);
    }

    /// <summary>
    /// Shared typeface for measuring in FitSize; runs are written in Arial as well, so measured
    /// widths match the font used.
    /// </summary>
    private static readonly Typeface Arial = new("Arial");

    private static RunProperties RunProps(double size, bool rtl)
    {
        // Word stores font sizes in half-points: 9.5 pt becomes "19".
        string half = ((int)(size * 2)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Arial is set for every script slot, so Latin, complex-script and East Asian text all use
        // the font that FitSize measured.
        var rp = new RunProperties(
            new RunFonts { Ascii = "Arial", HighAnsi = "Arial", ComplexScript = "Arial", EastAsia = "Arial" },
            new FontSize { Val = half },
            new FontSizeComplexScript { Val = half });
        if (rtl) rp.Append(new RightToLeftText()); // right-to-left run
        return rp;
    }

    /// <summary>
    /// Groups page-sorted lines into visual rows (ordered top-to-bottom),
    /// each holding the physical column cells of one Excel/Word row.
    /// </summary>
    internal static List<TextRow> Rows(IEnumerable<TextLine> lines)
    {
        var rows = new List<TextRow>();
        // Lines are taken by the vertical middle of their ink, so each line is compared only with
        // the row formed just before it.
        foreach (var l in lines.OrderBy(l => l.Ink.Y + l.Ink.H / 2))
        {
            var cells = Cells(l);
            if (cells.Count == 0) continue;
            double mid = l.Ink.Y + l.Ink.H / 2;
            if (rows.Count > 0)
            {
                var last = rows[^1];
                // Example: a previous row spanning 100 to 110 (middle 105) with size 10 accepts a
                // line whose middle is 108, since 3 <= 5.
                bool sameRow = Math.Abs(mid - (last.Top + last.Bottom) / 2) <= 0.5 * Math.Max(l.Size, last.Size);
                // Physical cells never overlap horizontally; overlapping boxes are two
                // layers (stamp glyphs over text) and must stay separate rows.
                bool overlaps = cells.Any(c => last.Cells.Any(o => c.Left < o.Right && o.Left < c.Right));
                if (sameRow && !overlaps)
                {
                    // The cell list is shared with the record, so adding to it and then replacing
                    // the record widens the row's bounds and size while keeping every cell.
                    last.Cells.AddRange(cells);
                    rows[^1] = new TextRow(Math.Min(last.Top, l.Ink.Y), Math.Max(last.Bottom, l.Ink.Y + l.Ink.H),
                        Math.Max(last.Size, l.Size), last.Cells);
                    continue;
                }
            }
            // A line that is too far away vertically, or that overlaps an existing cell, starts a
            // new row.
            rows.Add(new TextRow(l.Ink.Y, l.Ink.Y + l.Ink.H, l.Size, cells));
        }
        return rows;
    }

    /// <summary>
    /// Inside a right-to-left paragraph, splits text into maximal Latin/digit runs (Rtl = false)
    /// and the runs between them (Rtl = true). Outside such a paragraph the whole text is one
    /// left-to-right run.
    /// </summary>
    internal static List<(string Run, bool Rtl)> Runs(string text, bool rtlParagraph)
    {
        var output = new List<(string, bool)>();
        // Outside right-to-left paragraphs the text is returned unsplit, even if it contains
        // right-to-left letters.
        if (!rtlParagraph)
        {
            output.Add((text, false));
            return output;
        }
        int last = 0;
        // A space between two Latin/digit characters keeps a phrase in one run.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,
            @"[A-Za-z0-9À-ɏ](?:[A-Za-z0-9À-ɏ/\\.\-_:,%+²³°]|\s(?=[A-Za-z0-9À-ɏ]))*"))
        {
            if (m.Index > last)
                output.Add((text[last..m.Index], true));
            output.Add((m.Value, false));
            last = m.Index + m.Length;
        }
        if (last < text.Length)
            output.Add((text[last..], true));
        return output;
    }

    /// <summary>
    /// Converts points to twentieths of a point as an invariant integer string: 12.81 pt becomes
    /// "256".
    /// </summary>
    private static string Tw(double pt) => ((int)Math.Round(pt * 20)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Same part and relationship steps as FloatingPicture, but the drawing is inline, so it flows
    /// with the paragraph text.
    /// </summary>
    private static Drawing Picture(MainDocumentPart main, byte[] data, long cx, long cy, uint id, bool jpeg)
    {
        var part = main.AddImagePart(jpeg ? ImagePartType.Jpeg : ImagePartType.Png);
        using (var ms = new MemoryStream(data))
            part.FeedData(ms);
        string rel = main.GetIdOfPart(part);
        return new Drawing(new Inline(
            new Extent { Cx = cx, Cy = cy },
            new EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new DocProperties { Id = id, Name = "Picture " + id },
            new NonVisualGraphicFrameDrawingProperties(new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
            new DocumentFormat.OpenXml.Drawing.Graphic(new DocumentFormat.OpenXml.Drawing.GraphicData(new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = 0, Name = "Picture " + id },
                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                    new DocumentFormat.OpenXml.Drawing.Blip { Embed = rel },
                    new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                    new DocumentFormat.OpenXml.Drawing.Transform2D(
                        new DocumentFormat.OpenXml.Drawing.Offset { X = 0, Y = 0 },
                        new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }),
                    new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                    { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });
    }

    /// <summary>
    /// One physical cell of a line: its horizontal extent in page units, its collapsed text, and
    /// the line's font size.
    /// </summary>
    internal sealed record CellText(double Left, double Right, string Text, double Size);

    /// <summary>
    /// Splits a line into its physical cells: gaps wider than a font-relative
    /// threshold start a new cell, the rest are kerning inside one string.
    /// </summary>
    internal static List<CellText> Cells(TextLine line)
    {
        var visual = line.Visual;
        // Example: at 10 pt the threshold is 13 units; for fonts under about 2.3 pt the 3-unit
        // floor applies.
        double gap = Math.Max(line.Size * 1.3, 3); // wider gaps open a new column
        var groups = new List<(double Left, double Right, List<int> V)>();
        for (int i = 0; i < visual.Count; i++)
        {
            var u = visual[i];
            // Spaces and blank units never start or widen a cell; they are assigned afterwards.
            if (u.IsSpace || string.IsNullOrWhiteSpace(u.Text)) continue;
            double left = u.Box.X, right = u.Box.X + u.Box.W;
            // A new cell starts when this unit begins more than the threshold past the current
            // cell's right edge; otherwise the cell grows to cover it.
            if (groups.Count == 0 || left - groups[^1].Right > gap)
                groups.Add((left, right, [i]));
            else
            {
                var g = groups[^1];
                g.V.Add(i);
                groups[^1] = (g.Left, Math.Max(g.Right, right), g.V);
            }
        }
        // Spaces do not start cells; a space whose center lies inside a cell's span belongs to that cell.
        var owner = new int[visual.Count];
        Array.Fill(owner, -1);
        for (int gi = 0; gi < groups.Count; gi++)
            foreach (int v in groups[gi].V)
                owner[v] = gi;
        for (int i = 0; i < visual.Count; i++)
        {
            if (owner[i] >= 0) continue;
            double c = visual[i].Center;
            for (int gi = 0; gi < groups.Count; gi++)
                if (c > groups[gi].Left && c < groups[gi].Right) { owner[i] = gi; break; }
        }
        var pieces = groups.Select(_ => new System.Text.StringBuilder()).ToList();
        // Text is assembled in logical order, mapping each logical unit to its visual index, so
        // right-to-left text keeps its reading order within each cell.
        for (int li = 0; li < line.Logical.Count; li++)
        {
            int vi = line.Logical[li];
            if (owner[vi] < 0) continue;
            // Each logical unit spans from its offset to the next unit's offset, or to the end of
            // the line text for the last unit.
            int s = line.Offsets[li], e = li + 1 < line.Offsets.Count ? line.Offsets[li + 1] : line.Text.Length;
            pieces[owner[vi]].Append(line.Text, s, e - s);
        }
        var output = new List<CellText>();
        for (int i = 0; i < groups.Count; i++)
        {
            // Runs of whitespace collapse to a single space and the ends are trimmed; a cell left
            // empty is dropped.
            string text = System.Text.RegularExpressions.Regex.Replace(pieces[i].ToString(), @"\s+", " ").Trim();
            if (text.Length > 0) output.Add(new CellText(groups[i].Left, groups[i].Right, text, line.Size));
        }
        return output;
    }

    /// <remarks>
    /// Cell edges of the whole page are clustered into columns, so every value lands in the
    /// column it actually sits under. Every page becomes its own sheet.
    /// </remarks>
    private static void Excel(PdfDocument doc, List<int> pages, string path, ExportOptions o, IProgress<double>? progress, CancellationToken ct)
    {
        // SpreadsheetDocument.Create creates or overwrites the workbook at path.
        using var wb = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var workbook = wb.AddWorkbookPart();
        workbook.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
        var sheets = workbook.Workbook.AppendChild(new Sheets());
        uint sheetId = 1;
        for (int k = 0; k < pages.Count; k++)
        {
            ct.ThrowIfCancellationRequested();
            var page = pages[k];
            doc.GetGeometry(page);
            var lines = PageText.Read(doc, page)
                .Where(l => !string.IsNullOrWhiteSpace(l.Text)).OrderBy(l => l.Baseline).ToList();
            // A page counts as right-to-left when more than half of its lines are right-to-left.
            bool rtl = lines.Count(l => l.RightToLeft) * 2 > lines.Count;
            var rows = Rows(lines);
            // Right-to-left pages align cells by their right edge, others by their left edge.
            var edges = rows.SelectMany(r => r.Cells.Select(c => rtl ? c.Right : c.Left)).OrderBy(g => g).ToList();
            // Tolerance is 1.2 times the average font size, at least 8: an average of 10 gives 12;
            // a page without text uses 10, giving 12.
            double tol = Math.Max(8, (lines.Count > 0 ? lines.Average(l => l.Size) : 10) * 1.2);
            var clusters = new List<(double Sum, int Count)>();
            foreach (double edge in edges)
            {
                // Edges are sorted, so one pass suffices: each edge joins the current cluster if
                // it is within tolerance of that cluster's running mean. Example: 50, 55, 60 and
                // 120 with tolerance 12 give columns at 55 and 120.
                if (clusters.Count > 0 && edge - clusters[^1].Sum / clusters[^1].Count <= tol)
                    clusters[^1] = (clusters[^1].Sum + edge, clusters[^1].Count + 1);
                else clusters.Add((edge, 1));
            }
            var cols = clusters.Select(c => c.Sum / c.Count).ToList();
            // For right-to-left pages the rightmost edge becomes column A, which the right-to-left
            // sheet view shows at the right.
            if (rtl) cols.Reverse();

            var sheetData = new SheetData();
            var widths = new Dictionary<int, int>();
            uint rowIndex = 0;
            double last = double.NaN;
            foreach (var row in rows.Select(r => (r.Top, r.Bottom, r.Size, r.Cells)))
            {
                // A vertical gap greater than 1.6 times the row's font size leaves one empty row:
                // at size 10 a gap of 20 skips a row, a gap of 15 does not.
                if (!double.IsNaN(last) && row.Top - last > row.Size * 1.6) rowIndex++;
                last = row.Bottom;
                // Row indexes are 1-based, as spreadsheet row references require.
                rowIndex++;
                var rowEl = new Row { RowIndex = rowIndex };
                var byCol = new SortedDictionary<int, string>();
                foreach (var c in row.Cells)
                {
                    double g = rtl ? c.Right : c.Left;
                    // Each cell goes to the column whose clustered edge is nearest its own edge.
                    int col = 0; double best = double.MaxValue;
                    for (int i = 0; i < cols.Count; i++)
                    {
                        double d = Math.Abs(cols[i] - g);
                        if (d < best) { best = d; col = i; }
                    }
                    while (byCol.ContainsKey(col)) col++; // never lose text
                    // A sorted map is used so cells are appended in ascending column order, which
                    // the spreadsheet format expects within a row.
                    byCol[col] = c.Text;
                }
                foreach (var (col, text) in byCol)
                {
                // Cell references combine the column letters and the row number, for example "C5".
                var cell = new Cell { CellReference = ColumnName(col) + rowIndex };
                // Numeric text is written as a number; anything else becomes an inline string, so
                // no shared string table is built.
                if (TryNumber(text, out double number))
                    cell.CellValue = new CellValue(number);
                else
                {
                    cell.DataType = CellValues.InlineString;
                    cell.InlineString = new InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(text) { Space = SpaceProcessingModeValues.Preserve });
                }
                rowEl.Append(cell);
                // Column width tracks the longest text in each column, in characters.
                widths[col] = Math.Max(widths.GetValueOrDefault(col), text.Length);
                }
                sheetData.Append(rowEl);
            }

            var ws = new Worksheet();
            // Child order matters in the worksheet schema: sheet views, then column widths, then
            // sheet data.
            ws.Append(new SheetViews(new SheetView { RightToLeft = rtl ? (BooleanValue)true : null, WorkbookViewId = 0U }));
            if (widths.Count > 0)
            {
                var columns = new Columns();
                foreach (var (col, ch) in widths.OrderBy(w => w.Key))
                    columns.Append(new DocumentFormat.OpenXml.Spreadsheet.Column { Min = (uint)(col + 1), Max = (uint)(col + 1), Width = Math.Clamp(ch * 1.1 + 2, 6, 80), CustomWidth = true });
                ws.Append(columns);
            }
            ws.Append(sheetData);
            var wsPart = workbook.AddNewPart<WorksheetPart>();
            wsPart.Worksheet = ws;
            // SheetName is a composite format string; any {0} placeholder receives the 1-based
            // page number.
            string sheetName = string.Format(CultureInfo.InvariantCulture, o.SheetName, page + 1);
            // Spreadsheet sheet names are limited to 31 characters, so longer names are cut.
            sheets.Append(new Sheet { Id = workbook.GetIdOfPart(wsPart), SheetId = sheetId++, Name = sheetName.Length <= 31 ? sheetName : sheetName[..31] });
            progress?.Report((k + 1d) / pages.Count);
        }
        workbook.Workbook.Save();
    }

    internal static string ColumnName(int index)
    {
        string name = "";
        // Bijective base 26: 0 gives "A", 25 "Z", 26 "AA", 701 "ZZ" and 702 "AAA". For 27, n = 28
        // yields 'B', then n = 1 yields 'A', giving "AB".
        for (int n = index + 1; n > 0; n = (n - 1) / 26)
        {
            char ch = (char)('A' + (n - 1) % 26);
            name = ch + name;
        }
        return name;
    }

    /// <summary>
    /// Numbers in Latin or Arabic-Indic digits with optional thousands separators and a single
    /// decimal point, normalized and parsed invariant. A digit run shaped like a code (leading
    /// zero, more than 15 digits) stays text.
    /// </summary>
    internal static bool TryNumber(string text, out double value)
    {
        value = 0;
        var normalized = new System.Text.StringBuilder(text.Length);
        foreach (char raw in text.Trim())
        {
            // Arabic-Indic and extended Arabic-Indic digits become ASCII digits, the Arabic
            // decimal separator becomes '.', and the Arabic thousands separator becomes ','.
            char c = raw switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + raw - 0x0660),
                >= '\u06F0' and <= '\u06F9' => (char)('0' + raw - 0x06F0),
                '\u066B' => '.',
                _ => raw is ',' or '\u066C' ? ',' : raw
            };
            normalized.Append(c);
        }
        string s = normalized.ToString();
        // Either comma-grouped thousands or a plain digit run, each with an optional fraction:
        // "1,234.5" matches, while "1234,5" and "12 345" stay text.
        if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"^-?(\d{1,3}(,\d{3})+|\d+)(\.\d+)?$")) return false;
        string body = s.TrimStart('-');
        // "007" stays text, but "0" and "0.5" are still numbers.
        if (body.Length > 1 && body[0] == '0' && body[1] != '.') return false; // zip/page/ref code shape
        if (body.Count(char.IsDigit) > 15) return false; // IEEE double stops being lossless
        // Grouping commas are removed before the invariant parse, so "1,234.5" yields 1234.5.
        return double.TryParse(s.Replace(",", ""), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
