namespace PrileLia.Core.Dwg;

/// <summary>A point in output space.</summary>
internal readonly record struct Pt(double X, double Y);

/// <summary>
/// A 2D affine transform. Placement, projection and scaling are all
/// expressible as one of these, and composition is just matrix multiplication.
/// </summary>
internal readonly record struct Aff(double A, double B, double C, double D, double E, double F)
{
    public static readonly Aff I = new(1, 0, 0, 1, 0, 0);

    public Pt Map(double x, double y) =>
        new(A * x + C * y + E, B * x + D * y + F);

    public Pt Map(Pt p) => Map(p.X, p.Y);

    /// <summary>
    /// Drops E and F, so directions and lengths ignore translation: Translate(5, 5).Vec(1, 0) is
    /// still (1, 0).
    /// </summary>
    public Pt Vec(double x, double y) => new(A * x + C * y, B * x + D * y);

    public Pt Vec(Pt p) => Vec(p.X, p.Y);

    /// <summary>
    /// Apply <paramref name="o"/> after this one.
    /// <c>this.Then(o).Map(p) == o.Map(this.Map(p))</c>. This is how a child's
    /// transform composes with the one it is reached under.
    /// </summary>
    public Aff Then(Aff o) => new(
        o.A * A + o.C * B, o.B * A + o.D * B,
        o.A * C + o.C * D, o.B * C + o.D * D,
        o.A * E + o.C * F + o.E, o.B * E + o.D * F + o.F);

    /// <summary>
    /// Translate(2, 3).Map(1, 1) gives (3, 4).
    /// </summary>
    public static Aff Translate(double x, double y) => new(1, 0, 0, 1, x, y);

    /// <summary>
    /// Counterclockwise by t radians in a y-up frame: t = π/2 maps (1, 0) to (0, 1).
    /// </summary>
    public static Aff Rotate(double t) =>
        new(Math.Cos(t), Math.Sin(t), -Math.Sin(t), Math.Cos(t), 0, 0);

    public static Aff Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

    /// <summary>The uniform scale factor.</summary>
    public double Size => Math.Sqrt(Math.Abs(A * D - B * C));
}
