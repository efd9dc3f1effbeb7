using PrileLia.Core.Forms;
using PrileLia.Core.Objects;
using PrileLia.Core.Pdfium;

namespace PrileLia.App.Documents;

/// <summary>
/// Form filling for one session, over the Core's <see cref="FormFields"/>. Fields are named by
/// their form name. Typed text is held until <see cref="Commit"/>: a change notice per key would
/// make the viewer rebuild the box being typed in, and a finished entry is one undo step.
/// </summary>
public sealed class DocumentForms(DocumentSession session)
{
    private string? _field;
    private string? _text;

    /// <summary>Starts typing in a field; text still held for another field is written first.</summary>
    public void FocusField(string name)
    {
        if (name != _field) Commit();
        _field = name;
    }

    /// <summary>Holds the text typed into a field until <see cref="Commit"/>.</summary>
    public void SetText(string name, string text)
    {
        FocusField(name);
        _text = text;
    }

    /// <summary>Writes the held text into its field as one undoable change.</summary>
    public void Commit()
    {
        var (name, text) = (_field, _text);
        _field = _text = null;
        if (name is null || text is null || Find(name) is not { } f || f.Value == text) return;
        session.Mutate(name, d => FormFields.SetText(d, f, text), [f.Page]);
    }

    /// <summary>Turns a check box over, or selects a radio button (the one with this export value).</summary>
    public void Toggle(string name, string? exportValue = null)
    {
        Commit();
        if (Find(name, exportValue) is not { } f || (f.Kind == FieldKind.Radio && f.Checked)) return;
        session.Mutate(name, d => FormFields.SetChecked(d, f, !f.Checked), [f.Page]);
    }

    /// <summary>Chooses one option of a combo or list box.</summary>
    public void SetChoice(string name, int index)
    {
        Commit();
        if (index < 0 || Find(name) is not { } f || f.Selected.SequenceEqual([index])) return;
        session.Mutate(name, d => FormFields.SetSelection(d, f, [index]), [f.Page]);
    }

    /// <summary>
    /// An XFA form (form types 2 and 3) keeps its values in its XFA data, so readers that use XFA
    /// ignore what is filled into the fields here. The XFA entry is dropped, as one undoable change,
    /// and the document that replaced the session's is returned; null when nothing was inert.
    /// </summary>
    public PdfDocument? FixupIfInert()
    {
        // The object parser reads no encrypted file; such a form is filled as it is.
        if (session.Doc.FormType is not (2 or 3) || session.Doc.IsEncrypted) return null;
        var file = PdfParser.Parse(session.Doc.SaveToBytes());
        if (file.Root["AcroForm"] is { } form) file.Dict(form)?.Remove("XFA");
        var fresh = PdfDocument.Open(PdfWriter.Write(file));
        session.ReplaceDocument("XFA", fresh);
        return fresh;
    }

    /// <summary>The first widget of the named field, read from the current document.</summary>
    private FormField? Find(string name, string? exportValue = null) =>
        FormFields.Read(session.Doc).FirstOrDefault(f => f.Name == name && (exportValue is null || f.ExportValue == exportValue));
}
