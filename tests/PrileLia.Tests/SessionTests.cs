/*
 * Builds a one-page AcroForm PDF by hand, opens it in a DocumentSession and drives the session's
 * Forms calls. The tests check that typed text stays pending until Commit and that one commit is
 * one undo step. They also check that filled values reach the bytes from BuildOutput, and that XFA
 * removal happens once and can be undone. The last test checks that AppSettings trims its
 * recent-file list and merges paths that differ only in case.
 */
using System.Text;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.Core.Forms;
using PrileLia.Core.Pdfium;
using Xunit;

namespace PrileLia.Tests;

/// <summary>The App's WPF-free paths: the session's form filling, undo and save bytes, and the recent files.</summary>
public class SessionTests
{
    /// <summary>
    /// One page with an empty text field "name" and an unchecked check box "agree" (on state
    /// "Yes"), and <paramref name="xfa"/> in its AcroForm. The Core writes no form fields, so the
    /// file is written as text.
    /// </summary>
    private static byte[] FormPdf(string xfa)
    {
        // Object i gets number i + 1, so references such as "5 0 R" point at objects[4], and the
        // entries must stay in this order. The last two are the check box's "Yes" and "Off"
        // appearance streams, and each /Length must equal its stream's byte count: "0 g 4 4 12 12
        // re f" is 18 characters.
        string[] objects =
        [
            $"<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [5 0 R 6 0 R] {xfa} /DA (/Helv 0 Tf 0 g) /DR << /Font << /Helv 4 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << >> /Annots [5 0 R 6 0 R] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [20 140 200 170] /P 3 0 R /F 4 /DA (/Helv 12 Tf 0 g) >>",
            "<< /Type /Annot /Subtype /Widget /FT /Btn /T (agree) /Rect [20 90 40 110] /P 3 0 R /F 4 /V /Off /AS /Off /MK << /CA (4) >> /AP << /N << /Yes 7 0 R /Off 8 0 R >> >> >>",
            "<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Length 18 >>\nstream\n0 g 4 4 12 12 re f\nendstream",
            "<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Length 0 >>\nstream\n\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the "N 0 obj" header is appended, as xref entries
            // require. StringBuilder length equals the byte offset only because every character
            // here is ASCII.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // The section has one entry per object plus entry 0, the free-list head. Each entry is
        // exactly 20 bytes, a 10-digit offset included, listed in object-number order.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        // startxref points at the "xref" keyword, whose offset was captured before that section
        // was appended.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Callers pass "/XFA (x)" to place an XFA entry inside the AcroForm dictionary.
    /// </summary>
    private static DocumentSession Open(string xfa = "")
    {
        // BuildOutput reads the stamps-editable setting.
        AppServices.Settings = new AppSettings();
        return DocumentSession.FromBytes(FormPdf(xfa), "form.pdf");
    }

    [Fact]
    public void FilledFieldsAreSavedInTheOutput()
    {
        using var session = Open();
        // "agree" is toggled to "Yes", the on-state name under its /AP /N dictionary.
        session.Forms.FocusField("name");
        session.Forms.SetText("name", "Ada Lovelace");
        session.Forms.Commit();
        session.Forms.Toggle("agree", "Yes");

        // The saved bytes are reopened through the Core reader, so the check does not rely on the
        // session's in-memory document.
        using var saved = PdfDocument.Open(session.BuildOutput().Bytes);
        var fields = FormFields.Read(saved);
        Assert.Equal("Ada Lovelace", fields.Single(f => f.Name == "name").Value);
        Assert.True(fields.Single(f => f.Name == "agree").Checked);
    }

    [Fact]
    public void TypingChangesNothingUntilCommitThenUndoesAsOneStep()
    {
        using var session = Open();
        var changes = 0;
        // Changed counts committed edits only.
        session.Changed += _ => changes++;
        session.Forms.FocusField("name");
        foreach (var typed in new[] { "A", "Ad", "Ada" })
            session.Forms.SetText("name", typed);
        // Three SetText calls raised no Changed and recorded no undo step.
        Assert.Equal(0, changes);
        Assert.False(session.CanUndo);

        session.Forms.Commit();
        Assert.Equal(1, changes);
        Assert.Equal("Ada", FormFields.Read(session.Doc).Single(f => f.Name == "name").Value);

        // A single Undo returns the field to its empty value, so the three keystrokes formed one
        // step.
        session.Undo();
        Assert.Equal("", FormFields.Read(session.Doc).Single(f => f.Name == "name").Value);
        Assert.False(session.CanUndo);
        session.Redo();
        Assert.Equal("Ada", FormFields.Read(session.Doc).Single(f => f.Name == "name").Value);
    }

    [Fact]
    public void AnXfaFormLosesItsXfaOnceAsOneUndoableStep()
    {
        using var session = Open("/XFA (x)");
        Assert.Equal(3, session.Doc.FormType);
        // Assert.Same shows the session's Doc is replaced by the document the fixup returns.
        var fresh = session.Forms.FixupIfInert();
        Assert.Same(session.Doc, fresh);
        Assert.Equal(1, session.Doc.FormType);
        Assert.Equal(2, FormFields.Read(session.Doc).Count);
        // A second call returns null, so the removal is done only once.
        Assert.Null(session.Forms.FixupIfInert());

        session.Undo();
        Assert.Equal(3, session.Doc.FormType);
    }

    [Fact]
    public void RecentFilesKeepOneEntryPerPathNewestFirstUpToThirty()
    {
        var settings = new AppSettings();
        // Adding 35 distinct paths keeps the newest 30, numbers 34 down to 5. "/DOCS/20.PDF" then
        // matches "/docs/20.pdf" ignoring case, so the old spelling goes and the new one leads,
        // the count stays 30, and 34 comes next.
        for (int i = 0; i < 35; i++) settings.AddRecent($"/docs/{i}.pdf");
        settings.AddRecent("/DOCS/20.PDF");

        Assert.Equal(30, settings.RecentFiles.Count);
        Assert.Equal("/DOCS/20.PDF", settings.RecentFiles[0]);
        Assert.DoesNotContain("/docs/20.pdf", settings.RecentFiles);
        Assert.Equal("/docs/34.pdf", settings.RecentFiles[1]);
    }
}
