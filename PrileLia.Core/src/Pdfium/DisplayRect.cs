namespace PrileLia.Core.Pdfium;

/// <summary>
/// A rectangle in display space: origin at the displayed page's top-left, in points, y down.
/// </summary>
public readonly record struct DisplayRect(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;

    /// <summary>Grows every side by <paramref name="d"/>, so hit tests get a margin.</summary>
    public DisplayRect Inflate(double d) => new(X - d, Y - d, W + 2 * d, H + 2 * d);

    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;

    public bool Intersects(DisplayRect o) => X < o.Right && o.X < Right && Y < o.Bottom && o.Y < Bottom;
}
