/*
 * Builds one-page PDFs with standard-font text or a path and checks how the Core reads them.
 * PageText.Read must give lines top to bottom with baseline, size, ink box and character offsets.
 * TextSearch must find case-folded whole words with boxes inside the line band. PageObjects must
 * remove a shape, and Excel export must place text columns in spreadsheet cells.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PrileLia.Core.Export;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Text;
using Xunit;

namespace PrileLia.Tests;

/// <summary>Text extraction (PageText) and the search and selection that read its lines.</summary>
public class TextTests
{
    private static IReadOnlyList<TextLine> Lines()
    {
        using var made = PdfDocument.CreateNew();
        made.InsertBlankPage(0, 612, 792);
        // Written bottom line first: the reader must still give them top to bottom.
        made.AddStandardText(0, "Second line here", 72, 200, 12, Rgba.Black);
        // The y arguments are display-space baselines growing downward, which is why this line at
        // 100 reads first.
        made.AddStandardText(0, "First Line", 72, 100, 20, Rgba.Black);
        // The page is saved and reopened, so reading goes through written bytes rather than the
        // editing document.
        using var doc = PdfDocument.Open(made.SaveToBytes());
        return PageText.Read(doc, 0);
    }

    [Fact]
    public void ReadsLinesTopToBottomInDisplaySpace()
    {
        var lines = Lines();
        Assert.Equal(["First Line", "Second line here"], lines.Select(l => l.Text));
        var first = lines[0];
        Assert.Equal((100, 20), (Math.Round(first.Baseline), Math.Round(first.Size)));
        // The line's object is index 1, the second text object written.
        Assert.Equal([1], first.Objects);
        Assert.InRange(first.Ink.Bottom, 99, 101);
        Assert.InRange(first.Ink.X, 72, 75);
        // Offsets give each logical unit's start in Text, as search and export read them.
        Assert.All(lines, l => Assert.Equal(l.Text, string.Concat(l.Logical.Select(v => l.Visual[v].Text))));
        // In this plain text every character is its own unit, so the offsets are 0..Length−1.
        Assert.All(lines, l => Assert.Equal(Enumerable.Range(0, l.Text.Length), l.Offsets));
        // The end is exclusive: characters 7..10 of "Second line here" are "line".
        Assert.Equal("line", lines[1].TextOf(7, 11));
    }

    [Fact]
    public void SearchFindsFoldedWholeWordsWithTheirBoxes()
    {
        var lines = Lines();
        // The query's surrounding spaces are ignored and case is folded, so "Line" and "line" both
        // match.
        var hits = TextSearch.Find(lines, "  LINE ", matchCase: false, wholeWord: true);
        Assert.Equal([0, 1], hits.Select(h => h.Line));
        Assert.Equal((7, 4), (hits[1].MatchStart, hits[1].MatchLength));
        // The box covers "line" only: right of "Second ", inside the line band.
        Assert.InRange(hits[1].Rect.X, 110, 125);
        Assert.Equal(lines[1].Top, hits[1].Rect.Y);
        // "lin" is only part of a word, so whole-word search finds nothing.
        Assert.Empty(TextSearch.Find(lines, "lin", false, wholeWord: true));
        // With case matched, only "First Line" has "Line".
        Assert.Single(TextSearch.Find(lines, "Line", matchCase: true, wholeWord: false));
    }

    [Fact]
    public void RemovingAShapeTakesItOffThePage()
    {
        using var doc = PdfDocument.CreateNew();
        doc.InsertBlankPage(0, 200, 200);
        // A closed triangle filled blue with no stroke, which GetItems reports as a single item.
        doc.AddPath(0, [PathOp.Move(20, 20), PathOp.Line(120, 20), PathOp.Line(120, 90), PathOp.Close()],
            null, 0, Rgba.FromHex("#0000FF"));
        var shape = Assert.Single(PageObjects.GetItems(doc, 0));
        PageObjects.RemoveObjects(doc, 0, shape.Objects);
        Assert.Empty(PageObjects.GetItems(doc, 0));
    }

    [Fact]
    public void ExcelExportPutsTextColumnsIntoCells()
    {
        using var doc = PdfDocument.CreateNew();
        doc.InsertBlankPage(0, 612, 792);
        // Two baselines (100 and 120) and two x positions (72 and 300) become rows 1–2 and columns
        // A–B.
        foreach (var (text, x, y) in new[] { ("Name", 72, 100), ("Total", 300, 100), ("Ann", 72, 120), ("42", 300, 120) })
            doc.AddStandardText(0, text, x, y, 12, Rgba.Black);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            // Export returns the paths it wrote; here that is one file at the requested path.
            Assert.Equal([path], Exporter.Export(doc.SaveToBytes(), path, ExportFormat.Excel, new ExportOptions()));
            using var book = SpreadsheetDocument.Open(path, false);
            var cells = book.WorkbookPart!.WorksheetParts.Single().Worksheet!.Descendants<Cell>();
            Assert.Equal(["A1=Name", "B1=Total", "A2=Ann", "B2=42"], cells.Select(c => c.CellReference + "=" + c.InnerText));
        }
        finally { File.Delete(path); }
    }
}
