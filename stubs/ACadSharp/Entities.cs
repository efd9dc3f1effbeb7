// Stand-in for the ACadSharp library (not served here): the entity types, with the
// members and inheritance the drawing renderer uses.
using System.Text;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>The properties every entity shares.</summary>
public abstract class Entity
{
    public bool IsInvisible { get; set; }
    public Layer? Layer { get; set; }
    public Color Color { get; set; } = Color.ByLayer;
    public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;
    public LineType? LineType { get; set; }
    public double LineTypeScale { get; set; } = 1;

    /// <summary>Extrusion direction (210/220/230).</summary>
    public XYZ Normal { get; set; } = new(0, 0, 1);
}

public class Line : Entity
{
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
}

public class Circle : Entity
{
    public XYZ Center { get; set; }
    public double Radius { get; set; }
}

/// <summary>An arc; angles in radians, counter-clockwise from start to end.</summary>
public class Arc : Circle
{
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
}

public class Ellipse : Entity
{
    public XYZ Center { get; set; }
    /// <summary>End of the major axis, relative to the centre.</summary>
    public XYZ MajorAxisEndPoint { get; set; }
    public double RadiusRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = Math.PI * 2;
    public bool IsFullEllipse => Math.Abs(EndParameter - StartParameter - Math.PI * 2) < 1e-9;
}

public class LwPolyline : Entity
{
    public List<Vertex> Vertices { get; } = [];
    public bool IsClosed { get; set; }
    public double ConstantWidth { get; set; }

    public sealed class Vertex
    {
        public XY Location { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
    }
}

[Flags]
public enum VertexFlags : short
{
    SplineFrameControlPoint = 16,
}

public class Vertex2D
{
    public VertexFlags Flags { get; set; }
    public XYZ Location { get; set; }
    public double Bulge { get; set; }
}

public class Vertex3D
{
    public XYZ Location { get; set; }
}

public class Polyline2D : Entity
{
    public List<Vertex2D> Vertices { get; } = [];
    public bool IsClosed { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }
}

public class Polyline3D : Entity
{
    public List<Vertex3D> Vertices { get; } = [];
    public bool IsClosed { get; set; }
}

public class Spline : Entity
{
    public List<XYZ> ControlPoints { get; } = [];
    public List<XYZ> FitPoints { get; } = [];
    public bool IsClosed { get; set; }

    /// <summary>The stand-in keeps no knot vector, so it never evaluates the curve; the caller
    /// then falls back to the fit or control points.</summary>
    public bool TryPolygonalVertexes(int precision, out List<XYZ> points)
    {
        points = [];
        return false;
    }
}

/// <summary>A HATCH. DxfReader reads none, so its members only give the renderer's calls their shape.</summary>
public class Hatch : Entity
{
    public bool IsSolid { get; set; }
    public double PatternScale { get; set; } = 1;
    public List<BoundaryPath> Paths { get; } = [];
    public HatchPattern? Pattern { get; set; }

    public IEnumerable<Line?> ExplodePattern() => throw new NotSupportedException("Hatch patterns are not exploded.");

    public BoundingBox GetBoundingBox() => default;

    public sealed class BoundaryPath
    {
        public IEnumerable<XYZ> GetPoints(int precision) => [];
    }
}

public readonly record struct BoundingBox(XYZ Min, XYZ Max);

public sealed class HatchPattern
{
    public List<PatternLine> Lines { get; } = [];

    public sealed class PatternLine
    {
        public XY Offset { get; set; }
        public List<double>? DashLengths { get; set; }
    }
}

public class Solid : Entity
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
}

public class Face3D : Entity
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
}

public enum TextHorizontalAlignment : short
{
    Left = 0,
    Center = 1,
    Right = 2,
    Aligned = 3,
    Middle = 4,
    Fit = 5,
}

public enum TextVerticalAlignmentType : short
{
    Baseline = 0,
    Bottom = 1,
    Middle = 2,
    Top = 3,
}

/// <summary>A single-line TEXT; rotation in radians.</summary>
public class TextEntity : Entity
{
    public string Value { get; set; } = "";
    public double Height { get; set; }
    public TextStyle? Style { get; set; }
    public TextHorizontalAlignment HorizontalAlignment { get; set; }
    public TextVerticalAlignmentType VerticalAlignment { get; set; }
    public XYZ InsertPoint { get; set; }
    public XYZ AlignmentPoint { get; set; }
    public double WidthFactor { get; set; } = 1;
    public double Rotation { get; set; }
}

[Flags]
public enum AttributeFlags : short
{
    Hidden = 1,
}

public class AttributeDefinition : TextEntity;

public class AttributeEntity : TextEntity
{
    public AttributeFlags Flags { get; set; }
}

public enum AttachmentPointType : short
{
    TopLeft = 1, TopCenter, TopRight,
    MiddleLeft, MiddleCenter, MiddleRight,
    BottomLeft, BottomCenter, BottomRight,
}

/// <summary>A paragraph of formatted text; rotation in radians, AlignmentPoint the direction vector.</summary>
public class MText : Entity
{
    public string? Value { get; set; } = "";
    public double Height { get; set; }
    public TextStyle? Style { get; set; }
    public XYZ InsertPoint { get; set; }
    public XYZ AlignmentPoint { get; set; }
    public double Rotation { get; set; }
    public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;
    public double RectangleWidth { get; set; }
    public double LineSpacing { get; set; } = 1;

    public string? PlainText => string.Join("\n", GetPlainTextLines());

    /// <summary>The text without its inline formatting, split at paragraph breaks (\P) and newlines.</summary>
    public string[] GetPlainTextLines()
    {
        var s = Value ?? "";
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch is '{' or '}') continue;
            if (ch != '\\' || i + 1 >= s.Length) { sb.Append(ch); continue; }
            var code = s[++i];
            switch (code)
            {
                case 'P': sb.Append('\n'); break;
                case '~': sb.Append('\u00A0'); break;
                case '\\' or '{' or '}': sb.Append(code); break;
                case 'S':   // stacked fraction a^b / a#b / a/b up to ';'
                {
                    var end = s.IndexOf(';', i);
                    if (end < 0) end = s.Length;
                    sb.Append(s[(i + 1)..end].Replace('^', '/').Replace('#', '/'));
                    i = end;
                    break;
                }
                case 'A' or 'C' or 'c' or 'F' or 'f' or 'H' or 'h' or 'Q' or 'q' or 'T' or 't' or 'W' or 'w' or 'p':
                {
                    // A parameter runs to the next ';'.
                    var end = s.IndexOf(';', i);
                    i = end < 0 ? s.Length : end;
                    break;
                }
                case 'U':   // \U+XXXX stays for the caller to decode
                    sb.Append('\\').Append(code); break;
                default: break;   // \L \l \O \o \K \k and other switches
            }
        }
        return sb.ToString().Replace("\r", "").Split('\n');
    }
}

public abstract class Dimension : Entity
{
    /// <summary>The anonymous block holding the dimension's geometry.</summary>
    public BlockRecord? Block { get; set; }
}

/// <summary>A block reference; rotation in radians.</summary>
public class Insert : Entity
{
    public BlockRecord? Block { get; set; }
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double Rotation { get; set; }
    public int ColumnCount { get; set; } = 1;
    public int RowCount { get; set; } = 1;
    public double ColumnSpacing { get; set; }
    public double RowSpacing { get; set; }
    public List<AttributeEntity> Attributes { get; } = [];
    public bool HasAttributes => Attributes.Count > 0;
}

public class Leader : Entity
{
    public List<XYZ> Vertices { get; } = [];
    public bool ArrowHeadEnabled { get; set; } = true;
    public DimensionStyle? Style { get; set; }
}

public class MultiLeader : Entity
{
    public MultiLeaderObjectContextData? ContextData { get; set; }
    public bool EnableLanding { get; set; }
    public TextStyle? TextStyle { get; set; }
}

/// <summary>An image-like entity placed by its insert point and pixel vectors.</summary>
public abstract class CadWipeoutBase : Entity
{
    public XYZ InsertPoint { get; set; }
    public XYZ UVector { get; set; }
    public XYZ VVector { get; set; }
    public XY Size { get; set; }
    public List<XY> ClipBoundaryVertices { get; } = [];
}

public class Wipeout : CadWipeoutBase;

public class RasterImage : CadWipeoutBase;

/// <summary>A paper-space viewport onto model space; Id 1 is the sheet itself.</summary>
public class Viewport : Entity
{
    public short Id { get; set; }
    public bool RepresentsPaper => Id == 1;
    public XYZ Center { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public XY ViewCenter { get; set; }
    public XYZ ViewDirection { get; set; } = new(0, 0, 1);
    public XYZ ViewTarget { get; set; }
    public double ViewHeight { get; set; }
    public double TwistAngle { get; set; }
    public List<Layer>? FrozenLayers { get; set; }
}

public class Point : Entity;

public class Ray : Entity;

public class XLine : Entity;
