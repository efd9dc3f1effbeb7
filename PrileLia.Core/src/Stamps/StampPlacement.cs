using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Stamps;

/// <summary>One stamp as it sits on a page (PDF measures: top-left origin, points).</summary>
public sealed record StampPlacement
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string AssetId { get; init; } = "";
    public int Page { get; init; }
    public DisplayRect Rect { get; init; }
    /// <summary>Visual (display) rotation in degrees.</summary>
    public double Rotation { get; init; }
    public double Opacity { get; init; } = 1;
    /// <summary>Stamps copied together share a group so they move as one.</summary>
    public Guid? Group { get; init; }

    /// <summary>The axis-aligned bounding box of the *rotated* stamp — what paging,
    /// alignment and duplication should use.</summary>
    public DisplayRect RotatedBounds()
    {
        // A near-zero rotation returns Rect unchanged, avoiding floating-point noise.
        if (Math.Abs(Rotation) < 0.01) return Rect;
        var rad = Rotation * Math.PI / 180.0;
        var c = Math.Abs(Math.Cos(rad));
        var s = Math.Abs(Math.Sin(rad));
        // These are the bounds of a W×H box turned by the angle, kept on the same centre. For
        // example, 100×50 at 90° becomes 50×100.
        var bw = Rect.W * c + Rect.H * s;
        var bh = Rect.W * s + Rect.H * c;
        return new DisplayRect(Rect.X + Rect.W / 2 - bw / 2, Rect.Y + Rect.H / 2 - bh / 2, bw, bh);
    }
}
