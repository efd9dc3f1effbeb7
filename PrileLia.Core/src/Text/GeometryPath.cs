/*
 * Converts a WPF geometry into PDF path construction operators as text. Each figure starts with a
 * move, continues with lines and cubic curves, and ends with h when the figure is closed. Every
 * point passes through the caller's map before it is written. A running current point follows each
 * segment's end, because quadratic conversion and arc flattening both start from the previous end
 * point.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace PrileLia.Core.Text;

/// <summary>
/// Converts a WPF Geometry to PDF path operators. The caller maps each point to page space
/// and places the operator text inside its content stream; this writer only moves, lines,
/// curves and closes figures. Quadratic curves are raised to cubics, and arcs and any other
/// segment are flattened into lines here.
/// </summary>
public static class GeometryPath
{
    public static string ToPdfOps(Geometry geometry, Func<Point, Point> map)
    {
        var sb = new StringBuilder();
        // CreateFromGeometry turns any geometry kind into figures and segments, so the one loop
        // below handles rectangles, ellipses and streams alike.
        var pg = PathGeometry.CreateFromGeometry(geometry);
        foreach (var fig in pg.Figures)
        {
            Point cur = fig.StartPoint;
            M(sb, 'm', map(cur));
            foreach (var seg in fig.Segments)
            {
                switch (seg)
                {
                    case LineSegment l:
                        M(sb, 'l', map(l.Point));
                        cur = l.Point;
                        break;
                    case PolyLineSegment pl:
                        foreach (var p in pl.Points)
                        {
                            M(sb, 'l', map(p));
                            cur = p;
                        }

                        break;
                    case BezierSegment bz:
                        C(sb, map(bz.Point1), map(bz.Point2), map(bz.Point3));
                        cur = bz.Point3;
                        break;
                    case PolyBezierSegment pb:
                        // Points come in groups of three: two controls, then an end. The i + 2 <
                        // Count test skips an incomplete trailing group, so seven points give two
                        // curves and the seventh point is ignored.
                        for (int i = 0; i + 2 < pb.Points.Count; i += 3)
                        {
                            C(sb, map(pb.Points[i]), map(pb.Points[i + 1]), map(pb.Points[i + 2]));
                            cur = pb.Points[i + 2];
                        }

                        break;
                    case QuadraticBezierSegment qb:
                        cur = Quad(sb, cur, qb.Point1, qb.Point2, map);
                        break;
                    case PolyQuadraticBezierSegment pq:
                        // Points come in pairs of control and end; an odd last point is skipped.
                        for (int i = 0; i + 1 < pq.Points.Count; i += 2)
                            cur = Quad(sb, cur, pq.Points[i], pq.Points[i + 1], map);
                        break;
                    default:
                        // Arc segments: flatten through WPF's own approximation so we emit
                        // only polylines the PDF writer understands.
                        var flatPg = new PathGeometry(new[]
                        {
                            new PathFigure(cur, new[] { seg }, false),
                        });
                        // The tolerance of 0.05 applies in the geometry's own units, before map.
                        // Only the segments are read, so the start point cur, already written, is
                        // not written again.
                        var flat = flatPg.GetFlattenedPathGeometry(0.05, ToleranceType.Absolute);
                        foreach (var ff in flat.Figures)
                            foreach (var fseg in ff.Segments)
                                if (fseg is PolyLineSegment fpl)
                                    foreach (var p in fpl.Points)
                                    {
                                        M(sb, 'l', map(p));
                                        cur = p;
                                    }
                                else if (fseg is LineSegment fl)
                                {
                                    M(sb, 'l', map(fl.Point));
                                    cur = fl.Point;
                                }

                        break;
                }
            }

            // h closes the subpath back to the figure start. Painting operators such as fill or
            // stroke are left to the caller.
            if (fig.IsClosed)
                sb.Append("h\n");
        }

        return sb.ToString();
    }

    private static Point Quad(StringBuilder sb, Point p0, Point p1, Point p2, Func<Point, Point> map)
    {
        // PDF has no quadratic curves: the quadratic is raised to a cubic.
        var c1 = new Point(p0.X + (2 / 3.0) * (p1.X - p0.X), p0.Y + (2 / 3.0) * (p1.Y - p0.Y));
        // Worked example: p0=(0,0), p1=(3,3), p2=(6,0) give c1=(2,2) and c2=(4,2). Both are
        // computed in unmapped coordinates and mapped afterwards.
        var c2 = new Point(p2.X + (2 / 3.0) * (p1.X - p2.X), p2.Y + (2 / 3.0) * (p1.Y - p2.Y));
        C(sb, map(c1), map(c2), map(p2));
        return p2;
    }

    /// <summary>
    /// Writes "x y op" and serves both m and l.
    /// </summary>
    private static void M(StringBuilder sb, char op, Point p) =>
        sb.Append(F(p.X)).Append(' ').Append(F(p.Y)).Append(' ').Append(op).Append('\n');

    private static void C(StringBuilder sb, Point a, Point b, Point c) =>
        sb.Append(F(a.X)).Append(' ').Append(F(a.Y)).Append(' ')
            .Append(F(b.X)).Append(' ').Append(F(b.Y)).Append(' ')
            .Append(F(c.X)).Append(' ').Append(F(c.Y)).Append(" c\n");

    /// <summary>
    /// Rounding to three places and then formatting with "0.###" drops trailing zeros, so 12.50049
    /// becomes "12.5". The invariant culture keeps the dot as decimal separator.
    /// </summary>
    private static string F(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
}
