using PrileLia.Core.Pdfium;
using PrileLia.Core.Printing;
using Xunit;

namespace PrileLia.Tests;

/// <summary>Print imposition: N-up sheets, booklets and single-page scaling.</summary>
public class PrintTests
{
    private static readonly DisplayRect Letter = new(18, 18, 576, 756);

    [Fact]
    public void ArrangesNUpSheetsAndBooklets()
    {
        var sizes = Enumerable.Repeat((612.0, 792.0), 5).ToList();
        // 2-up on portrait paper stacks two landscape cells, so portrait pages turn.
        var twoUp = PrintLayout.Arrange(sizes, 612, 792, Letter, new PrintOptions { PagesPerSheet = 2 });
        Assert.Equal([[0, 1], [2, 3], [4]], twoUp.Select(s => s.Pages.Select(p => p.PageIndex)));
        Assert.All(twoUp[0].Pages, p => Assert.True(p.Rotated));
        Assert.True(twoUp[0].Pages[1].Box.Y > twoUp[0].Pages[0].Box.Bottom);
        // Five pages pad to eight: folded, sheet fronts and backs read 1..5 with blanks last.
        var booklet = PrintLayout.Arrange(sizes, 792, 612, new DisplayRect(0, 0, 792, 612), new PrintOptions { Booklet = true });
        Assert.Equal([[0], [1], [2], [3, 4]], booklet.Select(s => s.Pages.Select(p => p.PageIndex)));
        Assert.Equal([false, true, false, true], booklet.Select(s => s.BackSide));
        Assert.True(booklet[0].Pages[0].Box.X >= 396);
    }

    [Theory]
    [InlineData(PrintScaling.Fit, 1.882)]
    [InlineData(PrintScaling.ShrinkOversized, 1)]
    [InlineData(PrintScaling.ActualSize, 1)]
    [InlineData(PrintScaling.Custom, 2)]
    public void ScalesASinglePage(PrintScaling scaling, double expected)
    {
        var sheets = PrintLayout.Arrange([(306, 396)], 612, 792, Letter, new PrintOptions { Scaling = scaling, CustomPercent = 200 });
        Assert.Equal(expected, Assert.Single(Assert.Single(sheets).Pages).Scale, 3);
    }
}
