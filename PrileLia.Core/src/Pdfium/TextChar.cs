namespace PrileLia.Core.Pdfium;

/// <summary>One character of a page's text layer with its box in page space (left, bottom, right, top).</summary>
public readonly record struct TextChar(char Ch, double L, double B, double R, double T, double FontSize);
