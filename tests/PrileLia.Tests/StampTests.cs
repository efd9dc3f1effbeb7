/*
 * Covers three stamp paths. SavePipeline.Build writes a placed stamp either so
 * StampWriter.TakeEditable can recover it, or flattened into page content. PlacementPlanner.Plan
 * copies a stamp over a page range, keeping its corner offsets on pages of other shapes and moving
 * copies off text. PageSelector parses page ranges, and formatting a parsed range must parse back
 * to the same indices.
 */
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Tools;
using Xunit;

namespace PrileLia.Tests;

/// <summary>Stamps written at save, planned over pages, and the page ranges they use.</summary>
public class StampTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SavedStampReopensAsEditableOrStaysFlat(bool editable)
    {
        using var doc = PdfDocument.Open(PdfTests.MakePdf(1));
        // 40 × 20 = 800 pixels, each as B, G, R, A bytes 0, 0, 255, 255: opaque pure red.
        var red = new BgraImage(40, 20, Enumerable.Range(0, 800).SelectMany(_ => new byte[] { 0, 0, 255, 255 }).ToArray());
        var placed = new StampPlacement { AssetId = "sig", Rect = new DisplayRect(50, 60, 80, 40), Rotation = 90, Group = Guid.NewGuid() };
        var saved = SavePipeline.Build(doc, new SaveRequest { Stamps = [placed], StampImages = _ => red, StampsEditable = editable });
        using var reopened = PdfDocument.Open(saved.Bytes);
        // Page 0 has no annotations after TakeEditable in both cases, so an editable stamp is
        // removed from the page as it is taken.
        var taken = StampWriter.TakeEditable(reopened);
        Assert.Empty(reopened.GetAnnotations(0));
        if (editable)
        {
            var (back, image) = Assert.Single(taken);
            Assert.Equal((placed.AssetId, placed.Page, placed.Rect, placed.Rotation, placed.Group),
                (back.AssetId, back.Page, back.Rect, back.Rotation, back.Group));
            // Reads the B, G, R bytes of the centre pixel, at row Height/2 and column Width/2, 4
            // bytes per pixel.
            Assert.Equal(new byte[] { 0, 0, 255 }, image.Pixels.AsSpan((image.Height / 2 * image.Width + image.Width / 2) * 4, 3).ToArray());
        }
        else
        {
            Assert.Empty(taken);
            // The stamp is page content now: its middle renders red.
            var bmp = reopened.Render(0, 300, 400);
            // Samples the pixel at column 90, row 80 of the 300 × 400 render, 4 bytes per pixel.
            Assert.Equal(new byte[] { 0, 0, 255 }, bmp.Pixels.AsSpan((80 * 300 + 90) * 4, 3).ToArray());
        }
    }

    [Fact]
    public void PlansCopiesOverARangeAndStepsAroundText()
    {
        // Index 2 is the only landscape page.
        var sizes = new[] { (600.0, 800.0), (600.0, 800.0), (800.0, 600.0), (600.0, 800.0) };
        // Bottom-right: 20 from the right edge, 60 from the bottom.
        var source = new DisplayRect(500, 700, 80, 40);
        // This text box encloses the source rectangle (500..580, 700..740), so a copy at the same
        // place would cover it.
        var text = new DisplayRect(480, 690, 120, 60);
        // The range is 1-based, so "1-3" means indices 0..2. Text is reported only on page index
        // 1.
        var plan = PlacementPlanner.Plan(source, 0, sizes, new ApplyOptions { Rule = PageRule.Range, Range = "1-3" },
            p => p == 1 ? [text] : []);
        // The source page gets no copy; the landscape page keeps the same corner.
        Assert.Equal([1, 2], plan.Select(c => c.Page));
        // On the 800 × 600 page the offsets hold: x = 800 − 20 − 80 = 700, y = 600 − 60 − 40 =
        // 500.
        Assert.Equal(new DisplayRect(700, 500, 80, 40), plan[1].Rect);
        Assert.True(plan[0].Moved && !plan[0].CoversText && !plan[0].Rect.Intersects(text));
        // With AvoidText off, the copy on page index 1 stays over the text and is flagged.
        var stay = PlacementPlanner.Plan(source, 0, sizes, new ApplyOptions { Rule = PageRule.Range, Range = "2", AvoidText = false }, _ => [text]);
        Assert.True(Assert.Single(stay).CoversText);
    }

    /// <summary>
    /// These rows cover an Arabic-Indic digit, the Arabic comma, an en dash, a reversed range (7–5
    /// gives pages 5..7), and open ends ("-2" is 1..2, "6-" runs to the last page). Pages past the
    /// count, non-numbers and empty items yield null.
    /// </summary>
    [Theory]
    [InlineData("1-3, 5", 6, new[] { 0, 1, 2, 4 })]
    [InlineData("٣ ، 7–5", 8, new[] { 2, 4, 5, 6 })]
    [InlineData("-2; 6-", 7, new[] { 0, 1, 5, 6 })]
    [InlineData("2-9", 8, null)]
    [InlineData("1, x", 8, null)]
    [InlineData(" , ", 8, null)]
    public void ParsesPageRanges(string text, int pageCount, int[]? expected)
    {
        Assert.Equal(expected, PageSelector.ParseRange(text, pageCount));
        // Format must produce text that parses back to the same indices.
        if (expected != null)
            Assert.Equal(expected, PageSelector.ParseRange(PageSelector.Format(expected), pageCount));
    }
}
