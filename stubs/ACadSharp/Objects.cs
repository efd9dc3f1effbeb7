// Stand-in for the ACadSharp library (not served here): the layout and multileader
// objects the drawing renderer reads. DxfReader reads no OBJECTS section, so a
// drawing read by it has no layouts and renders its model space.
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects;

public enum PlotPaperUnits
{
    Inches = 0,
    Millimeters = 1,
}

/// <summary>A paper-space layout.</summary>
public sealed class Layout
{
    public string Name { get; set; } = "";
    public int TabOrder { get; set; }
    public BlockRecord? AssociatedBlock { get; set; }
    public Viewport? PaperViewport { get; set; }
    public PlotPaperUnits PaperUnits { get; set; } = PlotPaperUnits.Millimeters;
}

/// <summary>The content of a MULTILEADER.</summary>
public sealed class MultiLeaderObjectContextData
{
    public List<LeaderRoot> LeaderRoots { get; } = [];
    public double ArrowheadSize { get; set; }
    public bool HasTextContents { get; set; }
    public string? TextLabel { get; set; }
    public TextStyle? TextStyle { get; set; }
    public double TextHeight { get; set; }
    public double ColumnWidth { get; set; }
    public double BoundaryWidth { get; set; }
    public XYZ Direction { get; set; }
    public double TextRotation { get; set; }
    public XYZ TextLocation { get; set; }
    public double LineSpacingFactor { get; set; } = 1;
    public bool HasContentsBlock { get; set; }
    public BlockRecord? BlockContent { get; set; }
    public XYZ BlockContentScale { get; set; } = new(1, 1, 1);
    public double BlockContentRotation { get; set; }
    public XYZ BlockContentLocation { get; set; }

    public sealed class LeaderRoot
    {
        public List<LeaderLine> Lines { get; } = [];
        public XYZ ConnectionPoint { get; set; }
        public double LandingDistance { get; set; }
        public XYZ Direction { get; set; }
    }

    public sealed class LeaderLine
    {
        public List<XYZ> Points { get; } = [];
    }
}
