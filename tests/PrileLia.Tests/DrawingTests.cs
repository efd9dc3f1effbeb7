/*
 * Builds small drawings in memory, writes them to temporary files or passes the bytes straight in,
 * and checks what DwfConverter, W2dReader and Exporter make of them. DXF text is joined from
 * group-code and value pairs, W2D streams are put together byte by byte by W2d, and a DWF package
 * is zipped from per-sheet descriptors that all share that stream. Each converted PDF is reopened
 * with PdfDocument and checked for page count, page width and stroke or fill colours, so the tests
 * look at results rather than internals. The last test exports a PDF to DWF and converts it back.
 */
using System.IO.Compression;
using System.Text;
using PrileLia.Core.Dwf;
using PrileLia.Core.Export;
using PrileLia.Core.Pdfium;
using Xunit;

namespace PrileLia.Tests;

/// <summary>
/// Drawing conversion through the Core's entry points. The drawings carry no text: text
/// outlines (DWG/DXF and W2D) and DWFx need WPF, which the test host does not have.
/// </summary>
public class DrawingTests
{
    /// <summary>
    /// Opaque primaries compared by value against path strokes and fills; a converted colour has to
    /// land on exactly these channels to be found.
    /// </summary>
    private static readonly Rgba Red = new(255, 0, 0, 255), Green = new(0, 255, 0, 255), Blue = new(0, 0, 255, 255);

    /// <summary>
    /// A fresh GUID name on each call keeps tests from sharing a file; the caller picks the
    /// extension that goes with the content.
    /// </summary>
    private static string TempFile(string ext, byte[] content)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// DXF is alternating group-code and value lines; joining them with newlines and adding one
    /// more newline ends the final EOF line too.
    /// </summary>
    private static string Dxf(params string[] pairs) => string.Join("\n", pairs) + "\n";

    /// <summary>A W2D stream: header, red line (10,20)-(100,20), blue filled triangle, end.</summary>
    private static byte[] W2d(bool end = true)
    {
        var b = new List<byte>(Encoding.ASCII.GetBytes("(W2D V06.00)"));
        // Each value goes in as a 4-byte integer in the machine's byte order, as BitConverter
        // writes it.
        void I32(params int[] v) { foreach (var x in v) b.AddRange(BitConverter.GetBytes(x)); }
        b.Add(0x03); b.AddRange(new byte[] { 255, 0, 0, 255 });
        b.Add(0x6C); I32(10, 20, 90, 0);                        // points are relative to the last one
        b.Add(0x46);
        b.Add(0x03); b.AddRange(new byte[] { 0, 0, 255, 255 });
        b.Add(0x70); b.Add(3); I32(0, 0, 50, 100, -100, -50);   // (100,20) (150,120) (50,70)
        // Leaving off the end marker lets the truncation test cut into the polygon without a
        // marker sitting after the cut.
        if (end) b.AddRange(Encoding.ASCII.GetBytes("(EndOfDWF)"));
        return [.. b];
    }

    [Fact]
    public void DxfConvertsToOnePageOfPaths()
    {
        // In each pair the first line is a DXF group code: 8 names the layer, 62 the colour
        // number, 10/20/30 and 11/21/31 the points. Three colour paths are covered: entities on
        // Walls take the layer's ACI 1, the ByBlock circle takes the INSERT's ACI 5, and the ACI 3
        // line lies on a layer whose negative colour marks it off.
        var dxf = Dxf(
            "0", "SECTION", "2", "TABLES",
            "0", "LAYER", "2", "Walls", "70", "0", "62", "1", "6", "CONTINUOUS",
            "0", "LAYER", "2", "Off", "70", "0", "62", "-3", "6", "CONTINUOUS",   // negative colour: layer off
            "0", "ENDSEC",
            "0", "SECTION", "2", "BLOCKS",
            "0", "BLOCK", "2", "Ring", "10", "0", "20", "0", "30", "0",
            "0", "CIRCLE", "8", "0", "62", "0", "10", "5", "20", "5", "30", "0", "40", "5",   // ByBlock colour
            "0", "ENDBLK",
            "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "Walls", "10", "0", "20", "0", "30", "0", "11", "100", "21", "0", "31", "0",
            "0", "ARC", "8", "Walls", "10", "50", "20", "0", "30", "0", "40", "50", "50", "0", "51", "180",
            "0", "LWPOLYLINE", "8", "Walls", "90", "3", "70", "1", "10", "0", "20", "-10", "10", "100", "20", "-10", "10", "50", "20", "-40",
            "0", "LINE", "8", "Off", "62", "3", "10", "0", "20", "0", "30", "0", "11", "0", "21", "50", "31", "0",
            "0", "INSERT", "8", "Walls", "62", "5", "2", "Ring", "10", "200", "20", "0", "30", "0",
            "0", "ENDSEC",
            "0", "EOF");
        var path = TempFile(".dxf", Encoding.ASCII.GetBytes(dxf));

        var conv = DwfConverter.Convert(path);

        Assert.Equal("DXF", conv.Kind);
        using var pdf = PdfDocument.Open(conv.Pdf);
        Assert.Equal(1, pdf.PageCount);
        // Only strokes are gathered, so every colour check below is about outline colour, not
        // fill.
        var strokes = pdf.GetDrawing(0).Paths.Select(p => p.Stroke).ToList();
        Assert.Contains(Red, strokes);          // the layer's colour (ACI 1)
        Assert.Contains(Blue, strokes);         // the block's circle takes the insert's colour
        Assert.DoesNotContain(Green, strokes);  // nothing from the layer that is off
    }

    [Theory]
    [InlineData(".dwg", "AC1032\0\0\0\0\0\0", "Save it as DXF")]
    [InlineData(".dxf", "this is not a drawing", "not a DXF text file")]
    [InlineData(".dxf", "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n", "empty")]
    public void UnreadableDrawingThrowsInvalidData(string ext, string content, string message)
    {
        // Each case must fail with InvalidDataException rather than another error type. The
        // message is matched as a case-insensitive substring, and the last case is a well-formed
        // file whose ENTITIES section is empty, which must be rejected rather than turned into a
        // blank page.
        var path = TempFile(ext, Encoding.ASCII.GetBytes(content));

        var ex = Assert.Throws<InvalidDataException>(() => DwfConverter.Convert(path));

        Assert.Contains(message, ex.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void W2dStreamGivesPathsColoursAndBounds()
    {
        var r = W2dReader.Read(W2d());

        Assert.Empty(r.Warnings);
        Assert.Equal(2, r.Paths.Count);
        Assert.Equal(Red, r.Paths[0].Stroke);
        Assert.Equal(Blue, r.Paths[1].Fill);
        // Line points (10,20) and (100,20) plus triangle points (100,20), (150,120) and (50,70)
        // give x from 10 to 150 and y from 20 to 120.
        Assert.Equal((10d, 20d, 150d, 120d), r.GeometryBounds());
    }

    [Fact]
    public void TruncatedW2dStreamEndsInWarning()
    {
        // The stream stops two bytes into the polygon's first 32-bit coordinate.
        var data = W2d(end: false);
        // The six polygon coordinates take 24 bytes at the end of the stream, so dropping 22
        // leaves only 2 bytes of the first one.
        var r = W2dReader.Read(data[..^22]);

        Assert.Single(r.Paths);   // the line before the cut is kept
        Assert.Contains(r.Warnings, w => w.Contains("ended unexpectedly"));
    }

    [Fact]
    public void W2dAsciiArcWithCommaSeparatedAnglesIsRead()
    {
        // (x,y) r,start,end: a quarter arc.
        var r = W2dReader.Read(Encoding.ASCII.GetBytes("(W2D V06.00)R 50,50 25,0,16384(EndOfDWF)"));

        Assert.Empty(r.Warnings);
        Assert.Single(r.Paths);
    }

    [Fact]
    public void DwfPackageGivesOnePagePerSheetInPlotOrder()
    {
        using var ms = new MemoryStream();
        // leaveOpen true keeps ms usable after the archive is disposed, and that disposal writes
        // the archive out in full before ms.ToArray reads it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (dir, order, w, h) in new[] { ("a", 2, 297, 210), ("b", 1, 420, 297) })
            {
                using (var s = new StreamWriter(zip.CreateEntry(dir + "/descriptor.xml").Open()))
                    s.Write($"<Section plotOrder=\"{order}\"><Paper width=\"{w}\" height=\"{h}\" units=\"mm\"/>"
                        + "<GraphicResource role=\"2d streaming graphics\" href=\"sheet.w2d\"/></Section>");
                using var g = zip.CreateEntry(dir + "/sheet.w2d").Open();
                g.Write(W2d());
            }
        var path = TempFile(".dwf", ms.ToArray());

        var conv = DwfConverter.Convert(path);

        using var pdf = PdfDocument.Open(conv.Pdf);
        Assert.Equal(2, pdf.PageCount);
        // 420 mm at 72 points per 25.4 mm is about 1190.6 points, compared to one decimal place.
        Assert.Equal(420 * 72 / 25.4, pdf.GetGeometry(0).Width, 1);   // sheet b plots first
        Assert.Equal(297 * 72 / 25.4, pdf.GetGeometry(1).Width, 1);
        Assert.NotEmpty(pdf.GetDrawing(1).Paths);
    }

    [Fact]
    public void DwfExportConvertsBackToTheSameDrawing()
    {
        using var doc = PdfDocument.CreateNew();
        doc.InsertBlankPage(0, 842, 595);
        // One red line, 2 wide, from (100,100) to (400,300); after the round trip only its stroke
        // colour is checked, not where it lies.
        doc.AddPaths(0, [new VectorPath([PathOp.Move(100, 100), PathOp.Line(400, 300)], Red, 2, null)]);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dwf");

        Exporter.Export(doc.SaveToBytes(), path, ExportFormat.Dwf, new ExportOptions());
        var conv = DwfConverter.Convert(path);

        using var pdf = PdfDocument.Open(conv.Pdf);
        Assert.Equal(1, pdf.PageCount);
        Assert.Contains(pdf.GetDrawing(0).Paths, p => p.Stroke == Red);
    }
}
