using ACadSharp.Tables;
using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Dwg;

/// <summary>
/// A geometric primitive, its coordinates already expressed in output space.
/// </summary>
internal abstract class Prim
{
    /// <summary>Bounding box, grown as the primitive is built.</summary>
    public double X1 = double.MaxValue, Y1 = double.MaxValue;
    /// <summary>
    /// The box starts inverted so the first Grow sets both bounds; a primitive never grown keeps X1
    /// greater than X2.
    /// </summary>
    public double X2 = double.MinValue, Y2 = double.MinValue;

    /// <summary>Layer that owns the entity, which decides its visibility.</summary>
    public Layer? Layer;

    /// <summary>Top level layer the entity ultimately belongs to.</summary>
    public Layer? Root;

    /// <summary>Folds a point into the bounding box.</summary>
    public void Grow(Pt p)
    {
        // Separate ifs, not else-if: the first point has to set the minimum and the maximum alike.
        if (p.X < X1) X1 = p.X;
        if (p.X > X2) X2 = p.X;
        if (p.Y < Y1) Y1 = p.Y;
        if (p.Y > Y2) Y2 = p.Y;
    }
}

/// <summary>An open or closed polyline.</summary>
internal sealed class StrokePrim : Prim
{
    /// <summary>
    /// Required, so a stroke cannot be created without its point list.
    /// </summary>
    public required List<Pt> Pts;
    public bool Closed;
    public Rgba Color;
    public double WeightMm;
    public double WidthUnits;  // polyline global width, model units

    /// <summary>Dash pattern; null for a continuous line.</summary>
    public double[]? Dash;
}

/// <summary>A filled region made of one or more rings.</summary>
internal sealed class FillPrim : Prim
{
    /// <summary>
    /// Required, so every fill is built with its ring list; each inner list is one ring.
    /// </summary>
    public required List<List<Pt>> Rings;
    public Rgba Color;

    /// <summary>A clipping mask.</summary>
    public bool Mask;
}

/// <summary>A run of text, anchored at its alignment point.</summary>
internal sealed class TextPrim : Prim
{
    public required string Text;
    public required FontInfo Font;

    /// <summary>Baseline anchor.</summary>
    public Pt At;

    /// <summary>Glyph direction and per-glyph up, unit vectors in output space.</summary>
    public Pt Ux, Uy;

    /// <summary>Cap-height in output units.</summary>
    public double H;

    /// <summary>0 left, 1 centre, 2 right; 0 bottom, 1 middle, 2 top.</summary>
    public int HAlign, VAlign;

    /// <summary>Width to fit the run to, output units; 0 when there is none.</summary>
    public double FitWidth;
    public Rgba Color;
}
