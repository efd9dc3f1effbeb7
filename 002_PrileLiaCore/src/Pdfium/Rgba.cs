using System.Globalization;

namespace PrileLia.Core.Pdfium;

/// <summary>An 8-bit-per-channel colour with alpha, as PDFium takes it.</summary>
public readonly record struct Rgba(byte R, byte G, byte B, byte A)
{
    public static Rgba Black => new(0, 0, 0, 255);

    /// <summary>Parses "#RRGGBB" (opaque) or "#AARRGGBB".</summary>
    public static Rgba FromHex(string hex)
    {
        var s = hex.TrimStart('#');
        byte At(int i) => byte.Parse(s.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return s.Length == 8 ? new Rgba(At(2), At(4), At(6), At(0)) : new Rgba(At(0), At(2), At(4), 255);
    }
}
