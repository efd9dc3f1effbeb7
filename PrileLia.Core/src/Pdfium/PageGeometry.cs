namespace PrileLia.Core.Pdfium;

/// <summary>
/// A page's box plus its /Rotate in quarter turns. The page box and the
/// displayed size rotate together: a 612x792 page at Rotation=1 shows 792x612.
/// </summary>
public readonly record struct PageGeometry(float Left, float Bottom, float Right, float Top, int Rotation)
{
    /// <summary>
    /// Odd quarter turns swap the sides: 612x792 at Rotation 1 or 3 reports 792 wide.
    /// </summary>
    public float Width => Rotation % 2 == 0 ? Right - Left : Top - Bottom;
    public float Height => Rotation % 2 == 0 ? Top - Bottom : Right - Left;

    /// <summary>Page-space point to displayed point (origin top-left, points).</summary>
    public (double X, double Y) ToDisplay(double x, double y) => Rotation switch
    {
        1 => (y - Bottom, x - Left),
        2 => (Right - x, y - Bottom),
        3 => (Top - y, Right - x),
        _ => (x - Left, Top - y),
    };

    /// <summary>Displayed point to page-space point — exact inverse of <see cref="ToDisplay"/>.</summary>
    public (double X, double Y) ToPage(double dx, double dy) => Rotation switch
    {
        1 => (Left + dy, Bottom + dx),
        2 => (Right - dx, Bottom + dy),
        3 => (Right - dy, Top - dx),
        _ => (Left + dx, Top - dy),
    };

    /// <summary>
    /// Rotation can swap which corner comes first, hence Min and Abs. With box 0,0,612,792 at
    /// Rotation 1, corners (0,0) and (100,50) map to (0,0) and (50,100), giving 50 wide and 100
    /// high.
    /// </summary>
    public DisplayRect ToDisplay(double l, double b, double r, double t)
    {
        var (x1, y1) = ToDisplay(l, b);
        var (x2, y2) = ToDisplay(r, t);
        return new DisplayRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }

    public (double Left, double Bottom, double Right, double Top) ToPage(DisplayRect r)
    {
        // The same corner swap applies in the other direction, so Min and Max restore left-bottom
        // and right-top.
        var (x1, y1) = ToPage(r.X, r.Y);
        var (x2, y2) = ToPage(r.X + r.W, r.Y + r.H);
        return (Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
    }

    /// <summary>
    /// Affine (a,b,c,d,e,f) mapping the unit square onto the page-space
    /// image of <paramref name="r"/>: the origin goes to the rect's displayed
    /// bottom-left corner, x runs along its displayed width and y up its
    /// displayed height, so an upright item placed with it reads upright on
    /// screen whatever the page's rotation.
    /// </summary>
    public (double a, double b, double c, double d, double e, double f) UprightMatrix(DisplayRect r)
    {
        // Displayed y grows downward, so r.Y + r.H is the bottom edge. At Rotation 0 on a 612x792
        // box, r=(100,100,50,20) yields (50,0,0,20,100,672).
        var o = ToPage(r.X, r.Y + r.H);
        var x = ToPage(r.X + r.W, r.Y + r.H);
        var y = ToPage(r.X, r.Y);
        return (x.X - o.X, x.Y - o.Y, y.X - o.X, y.Y - o.Y, o.X, o.Y);
    }
}
