// Stand-in for the ACadSharp library (not served here): the table entries and block
// records the drawing renderer reads.
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.Tables;

[Flags]
public enum LayerFlags : short
{
    Frozen = 1,
}

/// <summary>A LAYER table entry.</summary>
public sealed class Layer(string name)
{
    public string Name { get; } = name;
    public LayerFlags Flags { get; set; }
    public bool IsOn { get; set; } = true;
    public bool PlotFlag { get; set; } = true;
    public Color Color { get; set; } = new(7);
    public LineWeightType LineWeight { get; set; } = LineWeightType.Default;
    public LineType? LineType { get; set; }
}

/// <summary>An LTYPE table entry: dashes (length ≥ 0) and gaps (length &lt; 0).</summary>
public sealed class LineType(string name)
{
    public string Name { get; } = name;
    public List<Segment> Segments { get; } = [];

    public sealed class Segment
    {
        public double Length { get; set; }
    }
}

/// <summary>A STYLE table entry.</summary>
public sealed class TextStyle(string name)
{
    public string Name { get; } = name;
    public double Height { get; set; }
    public string? Filename { get; set; }
}

/// <summary>A DIMSTYLE table entry.</summary>
public sealed class DimensionStyle
{
    public double ArrowSize { get; set; } = 0.18;
    public double ScaleFactor { get; set; } = 1;
}

/// <summary>A block (or model/paper space) with its entities.</summary>
public sealed class BlockRecord
{
    public Block? BlockEntity { get; set; }
    public List<Entity> Entities { get; } = [];

    /// <summary>The SORTENTSTABLE of the space; the stand-in reads none, so draw order is file order.</summary>
    public object? SortEntitiesTable => null;

    public IEnumerable<Entity> GetSortedEntities() => Entities;
}

/// <summary>The BLOCK entity that opens a block definition.</summary>
public sealed class Block
{
    public XYZ BasePoint { get; set; }
}
