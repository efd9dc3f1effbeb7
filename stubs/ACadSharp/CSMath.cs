// Stand-in for the CSMath part of the ACadSharp library (not served here): only the
// vector types the drawing renderer reads.
namespace CSMath;

/// <summary>A 3D point or vector.</summary>
public readonly record struct XYZ(double X, double Y, double Z)
{
    public static readonly XYZ Zero = new(0, 0, 0);
}

/// <summary>A 2D point or vector.</summary>
public readonly record struct XY(double X, double Y);
