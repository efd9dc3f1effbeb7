using System.Runtime.InteropServices;
using PrileLia.Core.Pdfium;
using static PrileLia.Core.Pdfium.Native;

namespace PrileLia.Core.Forms;

/// <summary>A fillable AcroForm field on a page, in top-left display space.</summary>
/// <remarks>Reading uses the document-level form handle; writing injects synthetic input through
/// the pdfium form environment and drives a regenerate, which is what makes the filled values
/// survive a flatten.</remarks>
public sealed record FormField
{
    public required int Page { get; init; }
    public required int AnnotIndex { get; init; }
    public required string Name { get; init; }
    public required FieldKind Kind { get; init; }
    public required DisplayRect Rect { get; init; }

    /// <summary>Text content, the chosen option label for choices, or "" when empty.</summary>
    public string Value { get; init; } = "";
    /// <summary>Whether a checkbox or radio is currently on.</summary>
    public bool Checked { get; init; }
    /// <summary>The radio or checkbox export name in this widget's /AP /N dictionary.</summary>
    public string ExportValue { get; init; } = "";
    /// <summary>Choice options for combo and list boxes.</summary>
    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
    /// <summary>Indices of the selected options (one entry for a single choice).</summary>
    public IReadOnlyList<int> Selected { get; init; } = Array.Empty<int>();
    /// <summary>Effective font size in points, authored or auto-fit.</summary>
    public float FontSize { get; init; }
    /// <summary>Raw /Ff flags.</summary>
    public int Flags { get; init; }

    /// <summary>
    /// Bit values follow the PDF /Ff table, counted from 1: 1 is bit 1 (ReadOnly), 4096 is bit 13,
    /// 8192 bit 14, 262144 bit 19, 2097152 bit 22.
    /// </summary>
    public bool ReadOnly => (Flags & 1) != 0;
    public bool Multiline => Kind == FieldKind.Text && (Flags & 4096) != 0;
    public bool Password => Kind == FieldKind.Text && (Flags & 8192) != 0;
    public bool Editable => Kind == FieldKind.ComboBox && (Flags & 262144) != 0;
    public bool MultiSelect => Kind == FieldKind.ListBox && (Flags & 2097152) != 0;
}

public static class FormFields
{
    /// <summary>Every widget in the document, grouped by page in page order.</summary>
    public static IReadOnlyList<FormField> Read(PdfDocument doc)
    {
        var result = new List<FormField>();
        // Without a form environment, or for a document with no form, no pages are visited and the
        // list is empty.
        if (doc.FormHandle == 0 || doc.FormType == 0) return result;
        for (int i = 0, n = doc.PageCount; i < n; i++) result.AddRange(ReadPage(doc, i));
        return result;
    }

    public static IReadOnlyList<FormField> ReadPage(PdfDocument doc, int pageIndex) =>
        doc.WithPage(pageIndex, page =>
        {
            nint h = doc.FormHandle;
            var g = PdfDocument.PageGeometryOf(page);
            var result = new List<FormField>();
            for (int i = 0, n = FPDFPage_GetAnnotCount(page); i < n; i++)
            {
                nint annot = FPDFPage_GetAnnot(page, i);
                // AnnotIndex stays the page-wide annotation index, even when entries are skipped,
                // so the setters can fetch the same annotation with FPDFPage_GetAnnot.
                if (annot == 0) continue;
                try
                {
                    // A continue here still runs the finally, so the annotation is closed either
                    // way.
                    if (FPDFAnnot_GetSubtype(annot) != FPDF_ANNOT_WIDGET) continue;
                    FPDFAnnot_GetRect(annot, out FS_RECTF r);
                    FieldKind kind = FPDFAnnot_GetFormFieldType(h, annot) switch
                    {
                        FPDF_FORMFIELD_PUSHBUTTON => FieldKind.Button,
                        FPDF_FORMFIELD_CHECKBOX => FieldKind.CheckBox,
                        FPDF_FORMFIELD_RADIOBUTTON => FieldKind.Radio,
                        FPDF_FORMFIELD_COMBOBOX => FieldKind.ComboBox,
                        FPDF_FORMFIELD_LISTBOX => FieldKind.ListBox,
                        FPDF_FORMFIELD_TEXTFIELD => FieldKind.Text,
                        FPDF_FORMFIELD_SIGNATURE => FieldKind.Signature,
                        _ => FieldKind.Unknown
                    };

                    var options = new List<string>();
                    var selected = new List<int>();
                    if (kind is FieldKind.ComboBox or FieldKind.ListBox)
                        for (int k = 0, nk = FPDFAnnot_GetOptionCount(h, annot); k < nk; k++)
                        {
                            // The lambda gets its own copy, because a for-loop variable is one
                            // variable shared by all iterations.
                            int kk = k;
                            options.Add(Str((buf, len) => FPDFAnnot_GetOptionLabel(h, annot, kk, buf, len)));
                            if (FPDFAnnot_IsOptionSelected(h, annot, k) != 0) selected.Add(k);
                        }

                    FPDFAnnot_GetFontSize(h, annot, out float fs);
                    result.Add(new FormField
                    {
                        Page = pageIndex,
                        AnnotIndex = i,
                        Name = Str((buf, len) => FPDFAnnot_GetFormFieldName(h, annot, buf, len)),
                        Kind = kind,
                        Rect = g.ToDisplay(r.left, Math.Min(r.bottom, r.top), r.right, Math.Max(r.bottom, r.top)),
                        Value = Str((buf, len) => FPDFAnnot_GetFormFieldValue(h, annot, buf, len)),
                        Checked = kind is FieldKind.CheckBox or FieldKind.Radio && FPDFAnnot_IsChecked(h, annot) != 0,
                        ExportValue = kind is FieldKind.CheckBox or FieldKind.Radio
                            ? Str((buf, len) => FPDFAnnot_GetFormFieldExportValue(h, annot, buf, len)) : "",
                        Options = options,
                        Selected = selected,
                        FontSize = fs,
                        Flags = FPDFAnnot_GetFormFieldFlags(h, annot)
                    });
                }
                finally { FPDFPage_CloseAnnot(annot); }
            }
            return result;
        });

    private static string Str(Func<byte[]?, uint, uint> get)
    {
        // The first call, with no buffer, returns the byte count including the UTF-16 terminator,
        // which sizes the second call.
        uint bytes = get(null, 0);
        // FPDFAnnot_GetFormFieldValue reports the 2-byte terminator as part of the length for an
        // empty string, which would otherwise decode as one NUL character.
        if (bytes <= 2) return "";
        var buf = new byte[(int)bytes];
        get(buf, bytes);
        return PdfDocument.Utf16(buf);
    }

    /// <summary>Replaces a text field's content with pdfium's own edit control.</summary>
    public static void SetText(PdfDocument doc, FormField field, string text) =>
        doc.WithPage(field.Page, page =>
        {
            nint h = doc.FormHandle;
            // The annotation is fetched again by index, so the field must come from a read of the
            // current page layout.
            nint annot = FPDFPage_GetAnnot(page, field.AnnotIndex);
            if (annot == 0) return;
            try
            {
                FORM_SetFocusedAnnot(h, annot);
                FORM_SelectAllText(h, page);
                // An absent selection makes pdfium replace the anchor character rather than insert,
                // so an empty field is filled with a zero-width placeholder and then blanked again,
                // which leaves it empty but with an established selection and therefore editable.
                FORM_ReplaceSelection(h, page, text.Length == 0 ? "\u200B" : text);
                if (text.Length == 0)
                {
                    FORM_SelectAllText(h, page);
                    FORM_ReplaceSelection(h, page, "");
                }
                // Commits the value back into /V and regenerates /AP; without this an edited field
                // keeps its old value and flatten bakes what was already there.
                FORM_ForceToKillFocus(h);
            }
            finally { FPDFPage_CloseAnnot(annot); }
        });

    /// <summary>Turns a checkbox on or off, or selects a radio. False is ignored for a radio.</summary>
    public static void SetChecked(PdfDocument doc, FormField field, bool value)
    {
        // A click toggles, so the record's Checked must match the widget's current state, or the
        // click flips it the wrong way; a radio cannot be turned off by clicking it again.
        if (field.Checked == value || (field.Kind == FieldKind.Radio && !value)) return;
        doc.WithPage(field.Page, page =>
        {
            nint h = doc.FormHandle;
            var g = PdfDocument.PageGeometryOf(page);
            // Toggles are flipped with synthetic clicks at the widget centre, which is how the
            // viewer does it; a bare /V write leaves the on-state art unchanged on flattening.
            (double x, double y) = g.ToPage(field.Rect.X + field.Rect.W / 2, field.Rect.Y + field.Rect.H / 2);
            FORM_OnMouseMove(h, page, 0, x, y);
            FORM_OnLButtonDown(h, page, 0, x, y);
            FORM_OnLButtonUp(h, page, 0, x, y);
            // Commits the toggle into /V and the appearance stream, as in SetText.
            FORM_ForceToKillFocus(h);
        });
    }

    /// <summary>Sets a single or multi-select choice. Indices are option indices.</summary>
    public static void SetSelection(PdfDocument doc, FormField field, IReadOnlyList<int> indices) =>
        doc.WithPage(field.Page, page =>
        {
            nint h = doc.FormHandle;
            nint annot = FPDFPage_GetAnnot(page, field.AnnotIndex);
            if (annot == 0) return;
            try
            {
                FORM_SetFocusedAnnot(h, annot);
                // Every option is written explicitly, so any option not listed in indices is
                // cleared rather than left as it was.
                if (field.Kind == FieldKind.ListBox && field.MultiSelect)
                {
                    for (int i = 0; i < field.Options.Count; i++)
                        FORM_SetIndexSelected(h, page, i, indices.Contains(i) ? 1 : 0);
                }
                else if (indices.Count > 0)
                {
                    FORM_SetIndexSelected(h, page, indices[0], 1);
                }
                FORM_ForceToKillFocus(h);
            }
            finally { FPDFPage_CloseAnnot(annot); }
        });
}
