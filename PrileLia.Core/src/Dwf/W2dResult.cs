using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Dwf;

/// <summary>What a W2D stream draws, in the stream's logical units (y up).</summary>
public sealed class W2dResult
{
    public List<string> Warnings { get; } = new();
    public List<LogicalPath> Paths { get; } = new();
    public List<LogicalText> Texts { get; } = new();
    public List<LogicalImage> Images { get; } = new();

    /// <summary>The extents the stream itself declares, if it has a (Bounds …) record.</summary>
    public (double X1, double Y1, double X2, double Y2)? Bounds { get; set; }

    /// <summary>
    /// The extents of what the sheet actually draws: every path point, text anchor (with its
    /// height) and image corner. Null when nothing is drawn.
    /// </summary>
    public (double X1, double Y1, double X2, double Y2)? GeometryBounds()
    {
        double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
        void Add(double x, double y)
        {
            x1 = Math.Min(x1, x); y1 = Math.Min(y1, y);
            x2 = Math.Max(x2, x); y2 = Math.Max(y2, y);
        }
        foreach (var p in Paths)
            foreach (var o in p.Ops)
            {
                if (o.Kind == 'Z') continue;
                Add(o.X1, o.Y1);
                if (o.Kind == 'C') { Add(o.X2, o.Y2); Add(o.X3, o.Y3); }
            }
        foreach (var t in Texts) { Add(t.X, t.Y); Add(t.X, t.Y + t.Height); }
        foreach (var i in Images) { Add(i.X1, i.Y1); Add(i.X2, i.Y2); }
        return x1 > x2 ? null : (x1, y1, x2, y2);
    }
}

/// <summary>A stroked and/or filled path of a W2D sheet.</summary>
public sealed class LogicalPath
{
    public List<PathOp> Ops { get; } = new();
    public Rgba? Stroke { get; set; }
    public Rgba? Fill { get; set; }
    public double Weight { get; set; }
    public bool EvenOdd { get; set; }
}

/// <summary>A text run of a W2D sheet, anchored on its baseline.</summary>
public sealed class LogicalText
{
    public string Text { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Height { get; set; }
    public double RotationDeg { get; set; }
    public string Font { get; set; } = "Arial";
    public Rgba Color { get; set; }
}

/// <summary>A device image of a W2D sheet between two corners.</summary>
public sealed class LogicalImage
{
    public byte[] Bgra { get; set; } = [];
    public int Width { get; set; }
    public int Height { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
}
