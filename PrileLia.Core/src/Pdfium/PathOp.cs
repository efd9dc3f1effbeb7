namespace PrileLia.Core.Pdfium;

/// <summary>
/// One path segment: 'M' move and 'L' line to (X1,Y1); 'C' a cubic with control points
/// (X1,Y1), (X2,Y2) ending at (X3,Y3); 'Z' closes the subpath.
/// </summary>
public readonly record struct PathOp(char Kind, double X1, double Y1, double X2, double Y2, double X3, double Y3)
{
    public static PathOp Move(double x, double y) => new('M', x, y, 0, 0, 0, 0);
    public static PathOp Line(double x, double y) => new('L', x, y, 0, 0, 0, 0);
    public static PathOp Cubic(double x1, double y1, double x2, double y2, double x3, double y3) => new('C', x1, y1, x2, y2, x3, y3);
    public static PathOp Close() => new('Z', 0, 0, 0, 0, 0, 0);
}
