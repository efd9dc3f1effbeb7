// Stand-in for the ACadSharp library (not served here): the document, colour and
// lineweight types the drawing renderer reads, filled by ACadSharp.IO.DxfReader.
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace ACadSharp;

/// <summary>A read drawing: header, paper layouts and model space.</summary>
public sealed class CadDocument
{
    public CadHeader Header { get; } = new();
    public List<Layout> Layouts { get; } = [];
    public BlockRecord ModelSpace { get; } = new();
}

/// <summary>The header variables the renderer uses.</summary>
public sealed class CadHeader
{
    /// <summary>$LTSCALE.</summary>
    public double LineTypeScale { get; set; } = 1;
}

/// <summary>Lineweight in hundredths of a millimetre, or one of the special values.</summary>
public enum LineWeightType : short
{
    Default = -3,
    ByBlock = -2,
    ByLayer = -1,
}

/// <summary>A colour: an ACI index (0 ByBlock, 256 ByLayer, negative on a layer that is off) or a true colour.</summary>
public readonly struct Color
{
    private readonly int _rgb;   // -1 for an indexed colour

    public Color(short index) { Index = index; _rgb = -1; }

    public Color(byte r, byte g, byte b) { Index = -1; _rgb = r << 16 | g << 8 | b; }

    public static Color ByLayer => new(256);

    public short Index { get; }
    public bool IsTrueColor => _rgb >= 0;
    public bool IsByLayer => !IsTrueColor && Index == 256;
    public bool IsByBlock => !IsTrueColor && Index == 0;
    public byte R => (byte)(_rgb >> 16);
    public byte G => (byte)(_rgb >> 8);
    public byte B => (byte)_rgb;

    /// <summary>The RGB of an AutoCAD Colour Index entry.</summary>
    public static byte[] GetIndexRGB(byte index) => Aci[index];

    private static readonly byte[][] Aci = BuildAci();

    // 1-6 primaries, 7 white, 8-9 greys, 10-249 24 hues × 5 values × (full, half saturation),
    // 250-255 greys.
    private static byte[][] BuildAci()
    {
        var t = new byte[256][];
        byte[][] fixedRgb = [[0, 0, 0], [255, 0, 0], [255, 255, 0], [0, 255, 0], [0, 255, 255],
            [0, 0, 255], [255, 0, 255], [255, 255, 255], [128, 128, 128], [192, 192, 192]];
        for (var i = 0; i < 10; i++) t[i] = fixedRgb[i];
        double[] values = [255, 204, 153, 127, 76];
        for (var i = 10; i < 250; i++)
        {
            double hue = (i - 10) / 10 * 15, v = values[(i - 10) % 10 / 2], s = (i % 2 == 0) ? 1 : 0.5;
            var f = hue / 60 % 1;
            double lo = v * (1 - s), down = v * (1 - s * f), up = v * (1 - s * (1 - f));
            var (r, g, b) = ((int)(hue / 60)) switch
            {
                0 => (v, up, lo), 1 => (down, v, lo), 2 => (lo, v, up),
                3 => (lo, down, v), 4 => (up, lo, v), _ => (v, lo, down),
            };
            t[i] = [(byte)r, (byte)g, (byte)b];
        }
        byte[] greys = [51, 80, 105, 130, 190, 255];
        for (var i = 0; i < 6; i++) t[250 + i] = [greys[i], greys[i], greys[i]];
        return t;
    }
}
