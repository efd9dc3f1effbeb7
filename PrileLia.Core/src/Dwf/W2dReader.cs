/*
 * Turns a W2D drawing stream into a W2dResult of logical paths, texts, images, bounds and
 * warnings. Read creates a reader and Run walks the bytes one opcode at a time, handing each to a
 * handler that consumes its operands through the shared cursor _p. Handlers also update the shared
 * drawing state (current point, color, color map, fill, visibility, line weight, font), and every
 * later record uses it. Shapes become Move/Line/Cubic/Close path operations, with ellipses built
 * from cubic segments. The version taken from the W2D/WHIP! header picks the font and text
 * layouts, and running past the end of the data becomes a warning rather than an exception.
 */
using System.Text;
using PrileLia.Core.Imaging;

namespace PrileLia.Core.Dwf;

/// <summary>
/// Minimal reader for the W2D drawing stream. It decodes the records a
/// plotted sheet uses. These are compressed and long polylines, polygons and
/// multi-contour polygons, circles, arcs and ellipses, and Bézier curves. It
/// also reads plain and Gouraud triangle strips, embedded device images, line
/// weights, solid colors and color maps. Text is read in both the pre-6 and
/// the WHIP! ≥6 layouts, so no sheet silently loses its title blocks.
/// Binary coordinates are relative to the last point. ASCII points set an
/// absolute one.
/// </summary>
public sealed class W2dReader
{
    /// <summary>
    /// The whole stream; every reader below indexes into it directly, so running past its end
    /// raises IndexOutOfRangeException or ArgumentException, which Read catches.
    /// </summary>
    private readonly byte[] _d;
    /// <summary>
    /// Read cursor shared by every handler and primitive; each one leaves it on the first byte
    /// after what it consumed, so handlers must consume exactly their operands for the next opcode
    /// to line up.
    /// </summary>
    private int _p;

    // Accumulative base and drawing state.
    private long _cx, _cy;
    /// <summary>
    /// Current drawing color, with all four components 255 until a color record changes it; shapes,
    /// text and Gouraud fallbacks read it when they are built.
    /// </summary>
    private Pdfium.Rgba _color = new(255, 255, 255, 255);
    /// <summary>
    /// Indexed color lookup, always 256 entries; ColorMap records replace the whole array rather
    /// than editing it in place.
    /// </summary>
    private Pdfium.Rgba[] _map = DefaultColorMap();
    /// <summary>
    /// Chooses filled over stroked output for polygons, contours, Béziers and ellipses; lines are
    /// always stroked and triangles always filled whatever this says.
    /// </summary>
    private bool _fill;
    /// <summary>
    /// When false, records still consume their bytes and move the current point, but nothing is
    /// added to the result.
    /// </summary>
    private bool _visible = true;
    /// <summary>
    /// Stroke width given to every stroked path; both setters store the absolute value.
    /// </summary>
    private double _weight;
    /// <summary>
    /// Font name stamped on each text added; binary and ASCII font records overwrite it only with a
    /// non-empty name.
    /// </summary>
    private string _font = "Arial";
    /// <summary>
    /// Result being accumulated; Read returns it even when reading stopped early, so partial
    /// drawings survive.
    /// </summary>
    private readonly W2dResult _r = new();

    // Optional hook called for every opcode with its byte offset.
    internal static Action<int, byte>? Trace;

    /// <summary>
    /// Only Read constructs readers, so each stream gets fresh drawing state.
    /// </summary>
    private W2dReader(byte[] data) => _d = data;

    /// <summary>
    /// Single entry point: builds a reader, runs it and always returns whatever was collected.
    /// </summary>
    public static W2dResult Read(byte[] data)
    {
        var r = new W2dReader(data);
        // Only stream-exhaustion and malformed-number errors are caught here; any other exception
        // propagates to the caller.
        try { r.Run(); }
        catch (Exception e) when (e is IndexOutOfRangeException or
            ArgumentException or FormatException or
            EndOfStreamException)
        {
            // _p is where the failing read stopped, which can be a few bytes past the start of the
            // broken record.
            r._r.Warnings.Add("The drawing stream ended unexpectedly at byte " +
                r._p + ".");
        }
        return r._r;
    }

    // Stream version from the (W2D/WHIP! Vm.n) header as major*100+minor;
    // font and text records change layout from 6.00 on.
    private int _version;

    /// <summary>
    /// Dispatch loop. It ends at the end of the data, at an EndOfDWF block, or at the first opcode
    /// it does not recognize.
    /// </summary>
    private void Run()
    {
        while (_p < _d.Length)
        {
            // Opcode byte; its operands start at the new _p.
            byte op = _d[_p++];
            // Reports the opcode's own offset, before any operand is read.
            Trace?.Invoke(_p - 1, op);
            // Opcodes in the 0x6x/0x7x range are the 32-bit forms of the 0x0x/0x1x compressed
            // ones; both share the same handlers with Rel32 in place of Rel16.
            switch (op)
            {
                // An ASCII block in parentheses; a false return means EndOfDWF and stops reading
                // at once, ignoring any bytes after it.
                case 0x28:
                    if (!ExtendedAscii())
                        return; // EndOfDWF
                    break;
                // Binary block; its length prefix decides where reading resumes, even if the
                // block's contents fail to decode.
                case 0x7b:
                    ExtendedBinary();
                    break;
                case 0x03: // 32-bit RGBA
                    // The four bytes go to Rgba in stream order.
                    _color = new Pdfium.Rgba(_d[_p], _d[_p + 1],
                        _d[_p + 2], _d[_p + 3]);
                    _p += 4;
                    break;
                case 0x63: // 8-bit indexed
                    // A byte is always 0..255 and the map always has 256 entries, so this lookup
                    // cannot go out of range.
                    _color = _map[_d[_p++]];
                    break;
                case 0x43: // (Color N)
                    // The ASCII index is clamped, so (Color 300) uses entry 255 and a negative
                    // index uses entry 0.
                    _color = _map[Math.Clamp((int)AsciiInt(), 0, 255)];
                    break;
                case 0x46:
                    _fill = true;
                    break;
                case 0x66:
                    _fill = false;
                    break;
                case 0x56:
                    _visible = true;
                    break;
                case 0x76:
                    _visible = false;
                    break;
                case 0x17:
                    // Read as a signed 32-bit value; a negative weight is stored as its magnitude.
                    _weight = Math.Abs(I32());
                    break;
                case 0x0C: // compressed polyline
                {
                    // Both ends are deltas chained on the current point: from (100,100), deltas
                    // (5,-3) then (10,0) give a=(105,97) and b=(115,97), and (115,97) becomes the
                    // new current point.
                    var a = Rel16();
                    var b = Rel16();
                    Line(a, b);
                    break;
                }
                case 0x6C: // long polyline
                {
                    var a = Rel32();
                    var b = Rel32();
                    Line(a, b);
                    break;
                }
                // Count here is a plain byte, so 0 means no segments, unlike Count() where 0
                // introduces a 16-bit extension.
                case 0x8C: // counted compressed segments
                {
                    int n = _d[_p++];
                    for (int i = 0; i < n; i++)
                    {
                        var a = Rel16();
                        var b = Rel16();
                        Line(a, b);
                    }
                    break;
                }
                // ASCII points are absolute and reset the current point, so a following binary
                // record's deltas start from b.
                case 0x4C: // ASCII polyline: two (x,y)
                {
                    var a = AsciiPoint();
                    var b = AsciiPoint();
                    Line(a, b);
                    break;
                }
                case 0x10: // compressed polygon
                    // Point count comes first (see Count), then that many 16-bit delta pairs.
                    Poly(ReadPoints(Count(), Rel16));
                    break;
                case 0x70: // long polygon
                    Poly(ReadPoints(Count(), Rel32));
                    break;
                case 0x50:
                {
                    // ASCII count followed by that many absolute points.
                    int n = (int)AsciiInt();
                    var pts = new List<(double, double)>(n);
                    for (int i = 0; i < n; i++) pts.Add(AsciiPoint());
                    Poly(pts);
                    break;
                }
                case 0x12: // compressed circle
                {
                    var c = Rel16();
                    // Radius is an unsigned 16-bit value; 0 and 65536 make a full turn in
                    // Ellipse's 65536ths-of-a-turn units.
                    double r = U16();
                    Ellipse(c, r, r, 0, 65536, 0);
                    break;
                }
                case 0x72: // long circle
                {
                    var c = Rel32();
                    double r = U32();
                    Ellipse(c, r, r, 0, 65536, 0);
                    break;
                }
                case 0x92: // long arc
                {
                    var c = Rel32();
                    double r = U32();
                    // Start and end angles are unsigned 16-bit, so 16384 is a quarter turn.
                    int start = U16(), end = U16();
                    Ellipse(c, r, r, start, end, 0);
                    break;
                }
                case 0x52: // ASCII arc: (x,y) r,start,end
                {
                    var c = AsciiPoint();
                    SkipComma();
                    double r = AsciiInt();
                    SkipComma();
                    long start = AsciiInt();
                    SkipComma();
                    long end = AsciiInt();
                    Ellipse(c, r, r, start, end, 0);
                    break;
                }
                case 0x65: // long generic parameterised ellipse
                {
                    var c = Rel32();
                    double rh = U32(), rv = U32();
                    int start = U16(), end = U16(), tilt = U16();
                    Ellipse(c, rh, rv, start, end, tilt);
                    break;
                }
                case 0x45: // ASCII generic ellipse
                {
                    var c = AsciiPoint();
                    // The second pair is the two semi-axes, not a point, but AsciiPoint still
                    // stores it as the current point.
                    var rr = AsciiPoint();
                    long start = AsciiInt();
                    SkipComma();
                    long end = AsciiInt();
                    long tilt = AsciiInt();
                    Ellipse(c, rr.Item1, rr.Item2, start, end, tilt);
                    break;
                }
                case 0x14: // compressed triangle list (fan)
                    // Triangles draws every three consecutive points as one triangle.
                    Triangles(ReadPoints(Count(), Rel16));
                    break;
                case 0x74: // long triangle list
                    Triangles(ReadPoints(Count(), Rel32));
                    break;
                case 0x07: // 16-bit Gouraud
                    // The count is triangles, so Gouraud reads that many plus two vertices.
                    Gouraud(Count(), Rel16);
                    break;
                case 0x67: // 32-bit Gouraud
                    Gouraud(Count(), Rel32);
                    break;
                case 0x0B: // 16-bit contours
                    Contours(Rel16);
                    break;
                case 0x6B: // 32-bit contours
                    Contours(Rel32);
                    break;
                case 0x62: // 32-bit Bézier curves
                    Bezier();
                    break;
                // Paint / linestyle / point bodies we record but do not
                // rasterize — skip them safely.
                case 0x8D:
                    // Points are read only to step over them; Rel16/Rel32 still move the current
                    // point, which keeps later relative coordinates correct.
                    ReadPoints(Count(), Rel16);
                    break;
                case 0x6D:
                    ReadPoints(Count(), Rel32);
                    break;
                case 0x4D: // ASCII markers (h:v:w)+
                {
                    int n = (int)AsciiInt();
                    // Each ASCII point also becomes the current point although nothing is drawn.
                    for (int i = 0; i < n; i++) AsciiPoint();
                    break;
                }
                case 0x87:
                    _p += 2;
                    break; // 16-bit marker size
                case 0x73:
                    _p += 4;
                    break; // 32-bit marker size
                case 0x47:
                case 0x53:
                    // One ASCII integer operand is consumed and discarded.
                    AsciiInt();
                    break;
                case 0x4F:
                    // Sets the current point absolutely from two unsigned 32-bit values, so later
                    // deltas start from it.
                    _cx = U32();
                    _cy = U32();
                    break;
                case 0x06: // font definition (sets a base for text)
                    // _version stays 0 until a W2D/WHIP! header block is read, so streams without
                    // one use the pre-6 layouts.
                    if (_version >= 600) FontV6();
                    else Font();
                    break;
                case 0x18: // 16-bit symbol (simple text)
                    // From 6.00 on, 0x18 carries the complex text layout and 0x78 the basic one;
                    // before that, 0x18 is basic and 0x78 advanced.
                    if (_version >= 600) TextComplexV6();
                    else TextBasic();
                    break;
                case 0x78: // 32-bit symbol (text + layout)
                    if (_version >= 600) TextBasicV6();
                    else TextAdvanced();
                    break;
                case 0x09:
                case 0x0A:
                case 0x0D:
                case 0x20:
                    break; // whitespace between records
                default:
                    // Operand lengths of an unknown opcode are unknowable, so reading cannot
                    // resynchronize and the rest of the stream is dropped.
                    _r.Warnings.Add("Unknown drawing instruction 0x" + op.ToString("X2") +
                        " at byte " + (_p - 1) + "; the rest of this sheet was skipped.");
                    return;
            }
        }
    }

    /// <summary>
    /// Stroke color for outlined shapes: the current drawing color.
    /// </summary>
    private Pdfium.Rgba StrokeColor() => _color;

    /// <summary>
    /// Expects both ends already resolved to absolute points; the caller has consumed the bytes
    /// even when the line is hidden.
    /// </summary>
    private void Line((double, double) a, (double, double) b)
    {
        if (!_visible) return;
        var path = new LogicalPath { Stroke = StrokeColor(), Weight = _weight };
        path.Ops.Add(Pdfium.PathOp.Move(a.Item1, a.Item2));
        path.Ops.Add(Pdfium.PathOp.Line(b.Item1, b.Item2));
        _r.Paths.Add(path);
    }

    private void Poly(List<(double, double)> pts)
    {
        if (!_visible || pts.Count == 0) return;
        var path = new LogicalPath();
        // Fill needs at least three points to enclose an area; one or two points fall back to a
        // stroke.
        if (_fill && pts.Count >= 3)
        {
            path.Fill = _color;
            path.EvenOdd = true;
        }
        else
        {
            path.Stroke = StrokeColor();
            path.Weight = _weight;
        }
        path.Ops.Add(Pdfium.PathOp.Move(pts[0].Item1, pts[0].Item2));
        // A single point becomes a zero-length line so the stroke still has a segment to draw.
        if (pts.Count == 1)
            path.Ops.Add(Pdfium.PathOp.Line(pts[0].Item1, pts[0].Item2));
        for (int i = 1; i < pts.Count; i++)
            path.Ops.Add(Pdfium.PathOp.Line(pts[i].Item1, pts[i].Item2));
        // Only filled polygons are closed; stroked ones stay open polylines with no closing edge.
        if (path.Fill is not null) path.Ops.Add(Pdfium.PathOp.Close());
        _r.Paths.Add(path);
    }

    /// <summary>
    /// Builds a triangle strip: each window of three consecutive points is its own closed subpath,
    /// so 5 points give (0,1,2), (1,2,3), (2,3,4). Fewer than three points emit nothing.
    /// </summary>
    private void Triangles(List<(double, double)> pts)
    {
        if (!_visible || pts.Count < 3) return;
        // One path holds every triangle, all in the current color.
        var path = new LogicalPath { Fill = _color };
        for (int i = 2; i < pts.Count; i++)
        {
            path.Ops.Add(Pdfium.PathOp.Move(pts[i - 2].Item1, pts[i - 2].Item2));
            path.Ops.Add(Pdfium.PathOp.Line(pts[i - 1].Item1, pts[i - 1].Item2));
            path.Ops.Add(Pdfium.PathOp.Line(pts[i].Item1, pts[i].Item2));
            path.Ops.Add(Pdfium.PathOp.Close());
        }
        _r.Paths.Add(path);
    }

    /// <summary>
    /// Gouraud triangles: vertex points and 4-byte colors are interleaved.
    /// The first color is kept as the series' own color (enough for a
    /// plot-ready rendering); emitting per-vertex gradients is out of
    /// scope for this engine.
    /// </summary>
    private void Gouraud(int triangles, Func<(double, double)> point)
    {
        // Vertices and colors alternate: a point, then four color bytes, repeated triangles+2
        // times.
        var pts = new List<(double, double)>();
        var first = _color;
        for (int i = 0; i < triangles + 2; i++)
        {
            pts.Add(point());
            var c = new Pdfium.Rgba(_d[_p], _d[_p + 1], _d[_p + 2], _d[_p + 3]);
            _p += 4;
            // Only the first vertex color is kept; later colors are read just to move past them.
            if (i == 0) first = c;
        }
        // Triangles reads _color, so it is swapped in for the call and restored afterwards,
        // leaving later records' color untouched.
        var saved = _color;
        _color = first;
        Triangles(pts);
        _color = saved;
    }

    /// <summary>
    /// Polygon with interior contours: the outer ring plus hole rings, all
    /// filled under the even-odd rule so holes drill through.
    /// </summary>
    private void Contours(Func<(double, double)> point)
    {
        // Layout is the contour count, then every contour's point count, then all points in
        // contour order; for example 2 contours of 4 and 3 points read 7 points into two subpaths.
        int contours = Count();
        var counts = new int[contours];
        for (int i = 0; i < contours; i++) counts[i] = Count();

        var path = new LogicalPath();
        // Filled contours use even-odd, so an inner ring over the outer one is left unpainted.
        if (_fill)
        {
            path.Fill = _color;
            path.EvenOdd = true;
        }
        else
        {
            path.Stroke = StrokeColor();
            path.Weight = _weight;
        }

        foreach (int n in counts)
        {
            for (int i = 0; i < n; i++)
            {
                var (x, y) = point();
                path.Ops.Add(i == 0 ? Pdfium.PathOp.Move(x, y)
                                     : Pdfium.PathOp.Line(x, y));
            }
            // Each contour is closed whether filled or stroked.
            path.Ops.Add(Pdfium.PathOp.Close());
        }
        // All points are consumed before the visibility check, so the cursor and current point
        // advance even for hidden shapes.
        if (_visible) _r.Paths.Add(path);
    }

    /// <summary>Chained cubic Béziers: two control points and an end point each.</summary>
    private void Bezier()
    {
        // Segment count, then a start point, then three points per segment; every point is a delta
        // from the one read just before it, control points included.
        int n = Count();
        var (x0, y0) = Rel32();
        var path = new LogicalPath();
        if (_fill)
        {
            path.Fill = _color;
        }
        else
        {
            path.Stroke = StrokeColor();
            path.Weight = _weight;
        }
        path.Ops.Add(Pdfium.PathOp.Move(x0, y0));
        for (int i = 0; i < n; i++)
        {
            var (cx1, cy1) = Rel32();
            var (cx2, cy2) = Rel32();
            var (ex, ey) = Rel32();
            path.Ops.Add(Pdfium.PathOp.Cubic(cx1, cy1, cx2, cy2, ex, ey));
        }
        // Closed only when filled; a stroked chain ends at its last end point.
        if (_fill) path.Ops.Add(Pdfium.PathOp.Close());
        if (_visible) _r.Paths.Add(path);
    }

    /// <summary>
    /// Ellipse arc centered at c, semi-axes rh/rv (angles in 65536ths of a
    /// turn), drawn as cubic segments and tilted by tilt/65536 turn.
    /// </summary>
    private void Ellipse((double, double) c, double rh, double rv,
        long start, long end, long tilt)
    {
        // Returns before any drawing work; the caller has already read the operands.
        if (!_visible) return;
        // Angles are in 65536ths of a turn: 16384 becomes π/2 and 65536 becomes 2π.
        double a0 = start / 65536.0 * 2 * Math.PI;
        double a1 = end / 65536.0 * 2 * Math.PI;
        double tilt_r = tilt / 65536.0 * 2 * Math.PI;
        // Full when the sweep is a nonzero multiple of a whole turn, or runs from 0 to at least
        // 65535; 0 to 65536 (circles) qualifies.
        bool full = Math.Abs(end - start) % 65536 == 0 && end != start ||
            (start == 0 && end >= 65535);
        if (full) a1 = a0 + 2 * Math.PI;
        while (a1 <= a0) a1 += 2 * Math.PI;

        (double, double) Pt(double a)
        {
            // Point on the untilted ellipse, then rotated by the tilt about the center.
            double x = rh * Math.Cos(a), y = rv * Math.Sin(a);
            return (c.Item1 + x * Math.Cos(tilt_r) - y * Math.Sin(tilt_r),
                    c.Item2 + x * Math.Sin(tilt_r) + y * Math.Cos(tilt_r));
        }

        // Fill and stroke follow _fill; EvenOdd is left at the LogicalPath default here.
        var path = new LogicalPath();
        if (_fill)
        {
            path.Fill = _color;
        }
        else
        {
            path.Stroke = StrokeColor();
            path.Weight = _weight;
        }
        // At most a quarter turn per cubic: a full circle gives 4 segments, a half turn 2, and a
        // sweep just over π/2 also 2.
        int segments = Math.Max(1, (int)Math.Ceiling((a1 - a0) / (Math.PI / 2)));
        double per = (a1 - a0) / segments;
        // Cubic arc factor 4/3·tan(θ/4); for a quarter turn it is about 0.5523. Since the tangent
        // below has the radius as its length on a circle, the control points sit 0.5523·r along
        // the tangents.
        double k = 4.0 / 3.0 * Math.Tan(per / 4);
        // A filled partial arc becomes a pie slice: start at the center, line to the arc start,
        // sweep, then the closing edge returns to the center.
        if (_fill && !full) path.Ops.Add(Pdfium.PathOp.Move(c.Item1, c.Item2));
        var p0 = Pt(a0);
        path.Ops.Add(_fill && !full ? Pdfium.PathOp.Line(p0.Item1, p0.Item2)
                                     : Pdfium.PathOp.Move(p0.Item1, p0.Item2));
        // Tangent: derivative of Pt.
        (double, double) Tan(double a)
        {
            double dx = -rh * Math.Sin(a), dy = rv * Math.Cos(a);
            // Same tilt rotation as Pt, applied to the derivative so the control points follow the
            // rotated curve.
            return (dx * Math.Cos(tilt_r) - dy * Math.Sin(tilt_r),
                    dx * Math.Sin(tilt_r) + dy * Math.Cos(tilt_r));
        }
        for (int i = 0; i < segments; i++)
        {
            double a = a0 + i * per, b = a + per;
            var pa = Pt(a);
            var pb = Pt(b);
            var ta = Tan(a);
            var tb = Tan(b);
            path.Ops.Add(Pdfium.PathOp.Cubic(
                pa.Item1 + k * ta.Item1, pa.Item2 + k * ta.Item2,
                pb.Item1 - k * tb.Item1, pb.Item2 - k * tb.Item2,
                pb.Item1, pb.Item2));
        }
        // An open stroked arc is left unclosed; filled shapes and full ellipses are closed.
        if (_fill || full) path.Ops.Add(Pdfium.PathOp.Close());
        _r.Paths.Add(path);
    }

    /// <summary>
    /// Pre-6 font record: a counted ASCII name followed by 9 bytes that are skipped. Trailing NULs
    /// are trimmed from the name.
    /// </summary>
    private void Font()
    {
        int n = Count();
        string name = Encoding.ASCII.GetString(_d, _p, n);
        _p += n;
        _p += 9;
        if (name.Length > 0) _font = name.TrimEnd('\0');
    }

    /// <summary>
    /// Pre-6 simple text: rotation and height as signed 32-bit values, a relative position, then a
    /// counted UTF-16 string.
    /// </summary>
    private void TextBasic()
    {
        int rot = I32();
        int height = I32();
        var at = Rel32();
        string text = Utf16(Count());
        AddText(text, at, height, rot);
    }

    /// <summary>
    /// Pre-6 advanced text: skips extents, two offset lists and 32 layout bytes, keeping only
    /// rotation, height, position and string.
    /// </summary>
    private void TextAdvanced()
    {
        _p += 4 + 4 + 2;     // extents
        SkipPositions();     // horizontal offsets
        SkipPositions();     // vertical offsets
        int rot = I32();
        int height = I32();
        var at = Rel32();
        _p += 8 * 4;         // animation + justification
        string text = Utf16(Count());
        AddText(text, at, height, rot);
    }

    // --- WHIP! ≥6 --------------------------------------------------------
    // Strings are WT_String: quote-delimited ('…' / "…", \ escapes) or
    // delimited by the first character <= 32 otherwise; 0x7B is a UTF-16LE
    // blob. Layout records carry a WT_Logical with a presence mask.

    private void FontV6()
    {
        const int HeightBit = 1 << 5;
        const int RotationBit = 1 << 6;
        // Each set bit means its field follows, in bit order; absent fields keep their earlier
        // values, so font settings carry over between records.
        ushort mask = (ushort)U16();
        if ((mask & 1) != 0)
        {
            string f = WtString();
            if (f.Length > 0) _font = f.TrimEnd('\0');
        }
        if ((mask & 0x02) != 0) _p += 1; // italic bit
        if ((mask & 0x04) != 0) _p += 1; // upright bit
        if ((mask & 0x08) != 0) _p += 1; // sans-serif bit
        if ((mask & 0x10) != 0) _p += 1; // normal bit
        // Height and rotation are only stored here; V6 text records take them from these fields
        // rather than carrying their own.
        if ((mask & HeightBit) != 0) _fontHeight = Math.Abs(I32());
        if ((mask & RotationBit) != 0) _fontRotation = U16();
        if ((mask & 0x80) != 0) _p += 2; // width factor
        if ((mask & 0x100) != 0) _p += 2; // oblique
        if ((mask & 0x200) != 0) _p += 2; // track
        // Flags are kept for TextRotation's 0x2000 test.
        if ((mask & 0x400) != 0) _fontFlags = I32();
    }

    /// <summary>
    /// V6 complex text: position, string, three offset lists and four relative points that are read
    /// and dropped.
    /// </summary>
    private void TextComplexV6()
    {
        var at = Rel32();
        string text = WtString();
        ScoringV6(); // external offsets
        ScoringV6(); // internal offsets
        // These discarded points still move the current point, which later relative records depend
        // on.
        for (int i = 0; i < 4; i++) Rel32();
        ScoringV6(); // animation
        // Height and rotation come from the last font definition; with no height yet, AddText
        // drops the text.
        AddText(text, at, _fontHeight, TextRotation());
    }

    /// <summary>
    /// Set only by the 0x400 field of a V6 font record.
    /// </summary>
    private int _fontFlags;

    // Font flag 0x2000 turns the glyph rotation back by a quarter turn.
    private int TextRotation()
    {
        // With flag 0x2000 the rotation is reduced by 16384 and wrapped to 16 bits: 0 becomes
        // 49152, which AddText turns into 270°.
        if ((_fontFlags & 0x2000) == 0) return _fontRotation;
        return (_fontRotation - 16384) & 0xFFFF;
    }

    private void TextBasicV6()
    {
        // V6 basic text is a position and a string; size and angle come from the font state.
        var at = Rel32();
        string text = WtString();
        AddText(text, at, _fontHeight, TextRotation());
    }

    private void ScoringV6()
    {
        // A count followed by count-1 two-byte entries; a count of 1 skips nothing more.
        int n = Count();
        _p += Math.Max(0, n - 1) * 2;
    }

    /// WT_String reader for the WHIP! ≥6 records.
    private string WtString()
    {
        // Three forms, picked by the first byte: a '{' UTF-16LE blob, a quoted string, or a bare
        // token.
        byte first = _d[_p];
        if (first == 0x7B) // '{' UTF-16LE blob
        {
            _p++;
            // Length is in UTF-16 code units, so 2n bytes follow; a negative length or one past
            // the end throws FormatException.
            int n = I32();
            if (n < 0 || _p + 2 * n > _d.Length) throw new FormatException("Bad string length.");
            var s = Encoding.Unicode.GetString(_d, _p, 2 * n);
            _p += 2 * n;
            // A closing '}' is consumed when present but not required.
            if (_p < _d.Length && _d[_p] == 0x7D) _p++;
            return s;
        }
        if (first == '\'' || first == '"')
        {
            _p++;
            var sb = new System.Text.StringBuilder();
            while (_p < _d.Length && _d[_p] != first)
            {
                // A backslash makes the next byte literal, so an escaped quote does not end the
                // string.
                if (_d[_p] == '\\' && _p + 1 < _d.Length) _p++;
                // Each byte maps directly to one char, not decoded as UTF-8.
                sb.Append((char)_d[_p++]);
            }
            // The closing quote is consumed if present; an unterminated string runs to the end of
            // the data.
            if (_p < _d.Length) _p++;
            return sb.ToString();
        }
        // A bare token runs up to whitespace, a control byte or a parenthesis; if the first byte
        // is one of those, the result is empty and the cursor does not move.
        int start = _p;
        while (_p < _d.Length && _d[_p] > 32 && _d[_p] != '(' && _d[_p] != ')') _p++;
        return Encoding.Latin1.GetString(_d, start, _p - start);
    }

    /// <summary>
    /// Text height for V6 text, set by V6 and ASCII font records; it starts at 0, which makes
    /// AddText reject text.
    /// </summary>
    private double _fontHeight;
    /// <summary>
    /// In 65536ths of a turn, like every other angle in the stream.
    /// </summary>
    private int _fontRotation;

    /// Skips an animation offsets list (logical positions).
    private void SkipPositions()
    {
        // A count, then count-1 further counts, each of which may take one or three bytes.
        int n = Count();
        for (int i = 0; i < n - 1; i++) Count();
    }

    /// <summary>
    /// n is in UTF-16 code units, so 2n bytes are consumed.
    /// </summary>
    private string Utf16(int n)
    {
        string s = Encoding.Unicode.GetString(_d, _p, n * 2);
        _p += n * 2;
        return s;
    }

    /// <summary>
    /// Drops hidden, blank or zero-height text; color and font are captured as they stand when the
    /// text is read.
    /// </summary>
    private void AddText(string text, (double, double) at, double height, int rot)
    {
        // Rotation units are 65536ths of a turn: 16384 becomes 90°.
        if (!_visible || string.IsNullOrWhiteSpace(text) || height <= 0) return;
        _r.Texts.Add(new LogicalText
        {
            Text = text, X = at.Item1, Y = at.Item2,
            Height = height, RotationDeg = rot / 65536.0 * 360.0,
            Font = _font, Color = _color,
        });
    }

    /// <summary>
    /// ASCII extended block "( … )". Returns false at (EndOfDWF), which
    /// ends reading.
    /// </summary>
    private bool ExtendedAscii()
    {
        // The payload runs to the matching ')' (which may be tightly
        // followed by another record's opcode).
        int start = _p;
        // Nesting depth, starting inside the opening parenthesis that Run already consumed.
        int depth = 1;
        // Parentheses inside single-quoted strings do not count toward the nesting depth.
        bool inString = false;
        while (_p < _d.Length && depth > 0)
        {
            byte c = _d[_p++];
            if (inString)
            {
                // Skips the escaped byte so an escaped quote does not end the string.
                if (c == '\\') _p++;
                else if (c == '\'') inString = false;
            }
            else if (c == '\'') inString = true;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
        }
        // The minus one leaves out the matching ')' so the payload holds only the block contents.
        var payload = Encoding.Latin1.GetString(_d, start, Math.Max(0, _p - start - 1));
        // Block name is the leading run of characters up to whitespace or a nested '('; for
        // example "Color 1 2 3 4" gives "Color".
        string kind = new string(payload.TakeWhile(ch => !char.IsWhiteSpace(ch)
            && ch != '(').ToArray());
        string body = payload[kind.Length..].Trim();

        switch (kind)
        {
            case "EndOfDWF":
                return false;
            case "W2D" or "WHIP!":
            {
                // Only the first V<major>.<minor> match counts: V6.01 gives 601.
                var v = System.Text.RegularExpressions.Regex.Match(body, @"V(\d+)\.(\d+)");
                if (v.Success)
                    _version = int.Parse(v.Groups[1].Value) * 100 + int.Parse(v.Groups[2].Value);
                break;
            }
            case "Color":
            {
                var n = Ints(body);
                if (n.Count >= 4)
                    _color = new Pdfium.Rgba((byte)n[0], (byte)n[1], (byte)n[2], (byte)n[3]);
                break;
            }
            case "LineWeight":
            {
                var n = Ints(body);
                if (n.Count > 0) _weight = Math.Abs(n[0]);
                break;
            }
            case "Bounds":
            {
                var n = Ints(body);
                // First four integers are stored as given, with no check of their order.
                if (n.Count >= 4)
                    _r.Bounds = (n[0], n[1], n[2], n[3]);
                break;
            }
            case "ColorMap":
            {
                var n = Ints(body);
                if (n.Count > 1)
                {
                    // First integer is the entry count and four integers per entry follow. Reading
                    // stops at the count, at 256, or when numbers run out; unfilled entries keep
                    // the default colors. "(ColorMap 2 1 2 3 4 5 6 7 8)" sets entries 0 and 1.
                    int count = (int)n[0];
                    // A fresh default map each time, so entries not listed revert to defaults
                    // rather than keeping a previous map's values.
                    var map = DefaultColorMap();
                    for (int i = 0; i < count && 1 + i * 4 + 3 < n.Count && i < 256; i++)
                        map[i] = new Pdfium.Rgba((byte)n[1 + i * 4], (byte)n[2 + i * 4],
                            (byte)n[3 + i * 4], (byte)n[4 + i * 4]);
                    _map = map;
                }
                break;
            }
            case "Font":
            {
                // ASCII font definition: name, height and rotation attributes.
                var name = System.Text.RegularExpressions.Regex.Match(body, @"\(Name\s+'?([^')]+)'?\)");
                if (name.Success) _font = name.Groups[1].Value.Trim();
                var height = System.Text.RegularExpressions.Regex.Match(body, @"\(Height\s+(-?\d+)\)");
                if (height.Success) _fontHeight = Math.Abs(long.Parse(height.Groups[1].Value));
                var rot = System.Text.RegularExpressions.Regex.Match(body, @"\(Rotation\s+(-?\d+)\)");
                // Rotation is stored raw, with no wrap to 16 bits.
                if (rot.Success) _fontRotation = (int)long.Parse(rot.Groups[1].Value);
                break;
            }
            // Other blocks (layers, animations and other attributes):
            // nothing rasterizable to take from them.
            default:
                break;
        }
        return true;
    }

    /// <summary>
    /// Every signed integer anywhere in the text, in order, read with invariant culture; digits
    /// inside words are picked up too.
    /// </summary>
    private static List<long> Ints(string s) =>
        System.Text.RegularExpressions.Regex.Matches(s, @"-?\d+").Cast<System.Text.RegularExpressions.Match>()
            .Select(m => long.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture))
            .ToList();

    /// <summary>Extended binary block with block-length prefix.</summary>
    private void ExtendedBinary()
    {
        // Length counts the bytes after this prefix, including the 16-bit kind.
        int length = I32();
        int start = _p;
        // Thrown before the inner try, so Read catches it and reading stops there.
        if (length <= 0) throw new FormatException("Extended binary block with unknown length.");
        int kind = U16();
        try
        {
            switch (kind)
            {
                case 0x0001: // Color Map
                {
                    int count = _d[_p++];
                    // A count byte of 0 means a full 256 entries.
                    if (count == 0) count = 256;
                    var map = DefaultColorMap();
                    for (int i = 0; i < count; i++)
                    {
                        map[i] = new Pdfium.Rgba(_d[_p], _d[_p + 1], _d[_p + 2], _d[_p + 3]);
                        _p += 4;
                    }
                    _map = map;
                    break;
                }
                case 0x0006: // 24-bit RGB pixels
                case 0x0007: // 32-bit RGBA pixels
                case 0x0008: // encoded picture
                case 0x000C: // encoded picture
                    Image(kind);
                    break;
                default:
                    break; // animations, layers, associations, attributes
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException
            or NotSupportedException or IOException or FormatException)
        {
            _r.Warnings.Add("An embedded picture could not be read (" + e.Message + ").");
        }
        // Handlers may stop anywhere, whether on error, on an unknown kind, or after raw pixels
        // they never stepped over, so the cursor is moved to the end the prefix declares.
        _p = start + length; // always honor the length prefix
    }

    /// <summary>
    /// Header: stored width and height, two relative corner points, 4 skipped bytes and a data
    /// length, followed by the pixel data.
    /// </summary>
    private void Image(int op)
    {
        int w = U16(), h = U16();
        var ul = Rel32();
        var lr = Rel32();
        _p += 4; // graphic interpretation
        int dataLength = I32();
        byte[] bgra;
        int width = w, height = h;
        if (op is 0x0008 or 0x000C) // encoded picture
        {
            // Encoded pictures supply their own size, which replaces the header's width and
            // height.
            var decoded = BgraImage.Decode(_d.AsSpan(_p, dataLength).ToArray());
            bgra = decoded.Pixels;
            width = decoded.Width;
            height = decoded.Height;
        }
        else
        {
            int bytesPerPixel = op == 0x0006 ? 3 : 4;
            long pixels = (long)width * height;
            // Checks that the raw pixels fit in the remaining data and that the 4-byte output
            // stays within the largest allowed array size before allocating.
            if (pixels * bytesPerPixel > _d.Length - _p || pixels * 4 > Array.MaxLength)
                throw new ArgumentOutOfRangeException(nameof(w),
                    "Picture size exceeds the data in the stream.");
            bgra = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                int s = _p + i * bytesPerPixel;
                // The first source byte goes to output byte 2 and the third to byte 0, reordering
                // each pixel for the BGRA buffer.
                bgra[i * 4] = _d[s + 2];
                bgra[i * 4 + 1] = _d[s + 1];
                bgra[i * 4 + 2] = _d[s];
                // Three-byte pixels become fully opaque.
                bgra[i * 4 + 3] = bytesPerPixel == 4 ? _d[s + 3] : (byte)255;
            }
        }
        // The picture is decoded even when hidden; only adding it is skipped.
        if (_visible)
            _r.Images.Add(new LogicalImage
            {
                Bgra = bgra, Width = width, Height = height,
                X1 = ul.Item1, Y1 = ul.Item2, X2 = lr.Item1, Y2 = lr.Item2,
            });
    }

    // --- Numeric primitives ----------------------------------------------

    private int Count()
    {
        // One byte, with 0 as an escape: 256 plus the next 16-bit value follows, so 00 10 00 gives
        // 272 and the range is 1..65791.
        int n = _d[_p++];
        if (n == 0) n = 256 + U16();
        return n;
    }

    /// <summary>
    /// Calls point n times in order; relative readers chain each point on the one before.
    /// </summary>
    private List<(double, double)> ReadPoints(int n, Func<(double, double)> point)
    {
        var pts = new List<(double, double)>(n);
        for (int i = 0; i < n; i++) pts.Add(point());
        return pts;
    }

    private (double, double) Rel16()
    {
        // Each 16-bit value is reinterpreted as signed, so FFFF is a delta of -1, and the updated
        // absolute point is returned.
        _cx += unchecked((short)U16());
        _cy += unchecked((short)U16());
        return (_cx, _cy);
    }

    private (double, double) Rel32()
    {
        // Same as Rel16 with signed 32-bit deltas.
        _cx += I32();
        _cy += I32();
        return (_cx, _cy);
    }

    private int U16()
    {
        // Unsigned little-endian 16-bit value, range 0..65535.
        int v = _d[_p] | (_d[_p + 1] << 8);
        _p += 2;
        return v;
    }

    private int I32()
    {
        // Signed 32-bit value read with BitConverter.
        int v = BitConverter.ToInt32(_d, _p);
        _p += 4;
        return v;
    }

    private long U32()
    {
        // Widened to long so values above int.MaxValue stay positive.
        uint v = BitConverter.ToUInt32(_d, _p);
        _p += 4;
        return v;
    }

    /// <summary>
    /// Steps over space, tab, line feed and carriage return only.
    /// </summary>
    private void SkipWs()
    {
        while (_p < _d.Length && (_d[_p] == 32 || _d[_p] == 9 || _d[_p] == 10 || _d[_p] == 13)) _p++;
    }

    private void SkipComma()
    {
        // A comma between ASCII numbers is optional; whitespace around it is skipped either way.
        SkipWs();
        if (_p < _d.Length && _d[_p] == ',') _p++;
    }

    private long AsciiInt()
    {
        // Accepts an optional sign and decimal digits. No digits throws FormatException here, and
        // a lone sign fails the same way in long.Parse.
        SkipWs();
        int start = _p;
        if (_p < _d.Length && (_d[_p] == '-' || _d[_p] == '+')) _p++;
        while (_p < _d.Length && char.IsAsciiDigit((char)_d[_p])) _p++;
        if (_p == start) throw new FormatException("Number expected.");
        return long.Parse(Encoding.ASCII.GetString(_d, start, _p - start),
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// ASCII points are absolute: both values replace the current point, which later binary deltas
    /// then build on.
    /// </summary>
    private (double, double) AsciiPoint()
    {
        long x = AsciiInt();
        SkipComma();
        long y = AsciiInt();
        _cx = x;
        _cy = y;
        return (x, y);
    }

    /// <summary>
    /// The stock 256-entry W2D color map, all entries opaque.
    /// </summary>
    public static Pdfium.Rgba[] DefaultColorMap()
    {
        // Space-separated r,g,b triples; the first 256 fill the map, each made opaque. Every call
        // returns a new array, so callers may overwrite entries freely.
        var rgb = (
            "0,0,0 255,0,0 255,255,0 0,255,0 0,255,255 0,0,255 255,0,255 0,0,0 " +
            "128,128,128 220,220,220 255,0,0 255,127,127 221,0,0 221,110,110 184,0,0 184,92,92 149,0,0 149,74,74 114,0,0 114,57,57 " +
            "255,63,0 255,159,127 221,55,0 221,138,110 184,46,0 184,115,92 149,37,0 149,93,74 114,28,0 114,71,57 " +
            "255,127,0 255,191,127 221,110,0 221,165,110 184,92,0 184,138,92 149,74,0 149,112,74 114,57,0 114,86,57 " +
            "255,191,0 255,223,127 221,165,0 221,193,110 184,138,0 184,161,92 149,112,0 149,131,74 114,86,0 114,100,57 " +
            "255,255,0 255,255,127 221,221,0 221,221,110 184,184,0 184,184,92 149,149,0 149,149,74 114,114,0 114,114,57 " +
            "191,255,0 223,255,127 165,221,0 193,221,110 138,184,0 161,184,92 112,149,0 131,149,74 86,114,0 100,114,57 " +
            "127,255,0 191,255,127 110,221,0 165,221,110 92,184,0 138,184,92 74,149,0 112,149,74 57,114,0 86,114,57 " +
            "63,255,0 159,255,127 55,221,0 138,221,110 46,184,0 115,184,92 37,149,0 93,149,74 28,114,0 71,114,57 " +
            "0,255,0 127,255,127 0,221,0 110,221,110 0,184,0 92,184,92 0,149,0 74,149,74 0,114,0 57,114,57 " +
            "0,255,63 127,255,159 0,221,55 110,221,138 0,184,46 92,184,115 0,149,37 74,149,93 0,114,28 57,114,71 " +
            "0,255,127 127,255,191 0,221,110 110,221,165 0,184,92 92,184,138 0,149,74 74,149,112 0,114,57 57,114,86 " +
            "0,255,191 127,255,223 0,221,165 110,221,193 0,184,138 92,184,161 0,149,112 74,149,131 0,114,86 57,114,100 " +
            "0,255,255 127,255,255 0,221,221 110,221,221 0,184,184 92,184,184 0,149,149 74,149,149 0,114,114 57,114,114 " +
            "0,191,255 127,223,255 0,165,221 110,193,221 0,138,184 92,161,184 0,112,149 74,131,149 0,86,114 57,100,114 " +
            "0,127,255 127,191,255 0,110,221 110,165,221 0,92,184 92,138,184 0,74,149 74,112,149 0,57,114 57,86,114 " +
            "0,63,255 127,159,255 0,55,221 110,138,221 0,46,184 92,115,184 0,37,149 74,93,149 0,28,114 57,71,114 " +
            "0,0,255 127,127,255 0,0,221 110,110,221 0,0,184 92,92,184 0,0,149 74,74,149 0,0,114 57,57,114 " +
            "63,0,255 159,127,255 55,0,221 138,110,221 46,0,184 115,92,184 37,0,149 93,74,149 28,0,114 71,57,114 " +
            "127,0,255 191,127,255 110,0,221 165,110,221 92,0,184 138,92,184 74,0,149 112,74,149 57,0,114 86,57,114 " +
            "191,0,255 223,127,255 165,0,221 193,110,221 138,0,184 161,92,184 112,0,149 131,74,149 86,0,114 100,57,114 " +
            "255,0,255 255,127,255 221,0,221 221,110,221 184,0,184 184,92,184 149,0,149 149,74,149 114,0,114 114,57,114 " +
            "255,0,191 255,127,223 221,0,165 221,110,193 184,0,138 184,92,161 149,0,112 149,74,131 114,0,86 114,57,100 " +
            "255,0,127 255,127,191 221,0,110 221,110,165 184,0,92 184,92,138 149,0,74 149,74,112 114,0,57 114,57,86 " +
            "255,0,63 255,127,159 221,0,55 221,110,138 184,0,46 184,92,115 149,0,37 149,74,93 114,0,28 114,57,71 " +
            "84,84,84 118,118,118 152,152,152 186,186,186 220,220,220 255,255,255")
            .Split(' ');
        var map = new Pdfium.Rgba[256];
        for (int i = 0; i < 256; i++)
        {
            var p = rgb[i].Split(',');
            map[i] = new Pdfium.Rgba(byte.Parse(p[0]), byte.Parse(p[1]), byte.Parse(p[2]), 255);
        }
        return map;
    }
}
