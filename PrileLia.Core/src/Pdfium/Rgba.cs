namespace PrileLia.Core.Pdfium;

/// <summary>An 8-bit-per-channel colour with alpha, as PDFium takes it.</summary>
public readonly record struct Rgba(byte R, byte G, byte B, byte A)
{
    public static Rgba Black => new(0, 0, 0, 255);

    /// <summary>Parses "#RRGGBB" as an opaque colour.</summary>
    public static Rgba FromHex(string hex)
    {
        var b = Convert.FromHexString(hex.TrimStart('#'));
        return new(b[0], b[1], b[2], 255);
    }
}
