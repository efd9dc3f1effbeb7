using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Ocr;

/// <summary>OCR options. <see cref="Pages"/> null ⇒ OCR pages without a text layer
/// (the typical "make a scanned PDF searchable" case).</summary>
public sealed record OcrOptions
{
    /// <summary>tesseract language(s), "+"-joined (ara+eng). The traineddata must exist
    /// in <see cref="OcrService.DataFolder"/>.</summary>
    public string Languages { get; init; } = "ara+eng";

    /// <summary>
    /// Zero-based page indices. When set, these pages are read even if they already carry text, and
    /// every other page is reported as skipped.
    /// </summary>
    public IReadOnlyList<int>? Pages { get; init; }

    /// <summary>Render resolution for OCR (300 reads most scans well).</summary>
    public int Dpi { get; init; } = 300;

    /// <summary>Words below this tesseract confidence (0-100) are dropped.</summary>
    public float MinConfidence { get; init; } = 30;
}

/// <summary>One recognized word with its PDF-point bounding box.</summary>
public sealed record OcrWord(string Text, DisplayRect Box, float Confidence);

/// <summary>
/// Words counts only the spans actually placed, after the confidence filter and any empty layouts
/// are dropped.
/// </summary>
public sealed record OcrResult(int PagesRead, int Words, IReadOnlyList<int> SkippedPages);
