namespace PrileLia.Core.Pdfium;

/// <summary>A rendered page or region: BGRA pixels, <paramref name="Stride"/> bytes a row.</summary>
public sealed record RenderedBitmap(byte[] Pixels, int Width, int Height, int Stride);
