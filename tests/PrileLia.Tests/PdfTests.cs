/*
 * Runs PdfDocument and the save pipeline on synthetic documents from MakePdf, where a page's width
 * tells which page it is. The tests chain real operations and read widths or rotation back,
 * encrypt and reopen with and without passwords, and check that bad input, bad indexes and use
 * after Dispose throw the expected exception types.
 */
using PrileLia.Core.Objects;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Tools;
using Xunit;

namespace PrileLia.Tests;

/// <summary>The document jobs: open, render, page operations, protection, and how they fail.</summary>
public class PdfTests
{
    /// <summary>A saved document whose page i is 300 + 100·i points wide, so pages can be told apart.</summary>
    internal static byte[] MakePdf(int pages)
    {
        using var doc = PdfDocument.CreateNew();
        for (int i = 0; i < pages; i++) doc.InsertBlankPage(i, 300 + 100 * i, 400);
        return doc.SaveToBytes();
    }

    /// <summary>
    /// Truncating to int is exact here because MakePdf gives whole-point widths.
    /// </summary>
    private static int[] Widths(PdfDocument doc) => doc.GetAllGeometry().Select(g => (int)(g.Right - g.Left)).ToArray();

    [Fact]
    public void RendersAPageAtTheAskedSize()
    {
        using var doc = PdfDocument.Open(MakePdf(1));
        doc.CoverRect(0, new DisplayRect(0, 0, 150, 400), Rgba.Black);
        // 60×80 pixels at 4 bytes each gives a stride of 240 and 19,200 bytes; (row·60+col)·4 is a
        // pixel's first byte, so row 40 column 10 lies in the covered left half and column 50 in
        // the right.
        var bmp = doc.Render(0, 60, 80);
        Assert.Equal((60, 80, 240, 60 * 80 * 4), (bmp.Width, bmp.Height, bmp.Stride, bmp.Pixels.Length));
        // Left half black, right half the white background.
        Assert.Equal(0, bmp.Pixels[(40 * 60 + 10) * 4]);
        Assert.Equal(255, bmp.Pixels[(40 * 60 + 50) * 4]);
    }

    [Fact]
    public void PageOperationsReshapeTheDocument()
    {
        using var doc = PdfDocument.Open(MakePdf(3));
        using var other = PdfDocument.Open(MakePdf(5));
        // Width trace: start [300,400,500]; deleting index 1 gives [300,500]; inserting 200 at 0
        // gives [200,300,500]; moving index 2 to the front gives [500,200,300]; importing the
        // other document's 700-wide page at 1 gives [500,700,200,300].
        doc.RotatePage(0, -1);
        doc.DeletePage(1);
        doc.InsertBlankPage(0, 200, 400);
        Assert.True(doc.MovePages([2], 0));
        doc.ImportPages(other, [4], 1);
        Assert.Equal([500, 700, 200, 300], Widths(doc));
        using var part = doc.Extract([1, 3]);
        using var reopened = PdfDocument.Open(part.SaveToBytes());
        Assert.Equal([700, 300], Widths(reopened));
        // Page 1 of the extract is the first original page, rotated by -1 at the start, which
        // reads back as 3.
        Assert.Equal(3, reopened.GetGeometry(1).Rotation);
    }

    [Fact]
    public void ProtectedSaveOpensOnlyWithThePassword()
    {
        using var doc = PdfDocument.Open(MakePdf(2));
        var protect = new ProtectOptions { OpenPassword = "open", OwnerPassword = "owner", Permissions = PdfPermissions.Print };
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        SavePipeline.WriteFile(path, SavePipeline.Build(doc, new SaveRequest { Protect = protect }).Bytes);
        try
        {
            // Both a missing and a wrong password must raise PdfPasswordException.
            Assert.Throws<PdfPasswordException>(() => PdfDocument.Open(path));
            Assert.Throws<PdfPasswordException>(() => PdfDocument.Open(path, "wrong"));
            using var reopened = PdfDocument.Open(path, "open");
            Assert.Equal(2, reopened.PageCount);
            Assert.True(reopened.IsEncrypted);
            // Masking with All drops any bits outside the defined permissions before comparing, so
            // only Print may remain.
            Assert.Equal(PdfPermissions.Print, (PdfPermissions)reopened.Permissions & PdfPermissions.All);
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ResaveRemovesOrKeepsProtection(bool remove)
    {
        var locked = Security.Protect(MakePdf(1), new ProtectOptions { OpenPassword = "open" });
        using var doc = PdfDocument.Open(locked, "open");
        var saved = SavePipeline.Build(doc, new SaveRequest { RemoveProtection = remove });
        using var reopened = PdfDocument.Open(saved.Bytes, remove ? null : "open");
        Assert.Equal(!remove, reopened.IsEncrypted);
        // Keeping protection on resave is expected to add exactly one warning; removing it adds
        // none.
        Assert.Equal(remove ? 0 : 1, saved.Warnings.Count);
    }

    [Fact]
    public void DamagedFilesAndMissingPagesFailPlainly()
    {
        var ex = Assert.Throws<PdfException>(() => PdfDocument.Open("not a pdf"u8.ToArray()));
        // Garbage bytes must fail as a plain PdfException, not as a password problem.
        Assert.IsNotType<PdfPasswordException>(ex);
        var doc = PdfDocument.Open(MakePdf(1));
        // Index 3 is out of range for a one-page document.
        Assert.Throws<PdfException>(() => doc.Render(3, 10, 10));
        doc.Dispose();
        // A geometry read after Dispose must throw ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(() => doc.GetGeometry(0));
    }
}
