namespace PrileLia.Core.Stamps;

/// <summary>
/// How a stamp's location is computed per page.
/// </summary>
public enum PositionMode
{
    /// <summary>A 3x3 grid of anchor positions; corners come out where the user expects.</summary>
    SameCorner,

    /// <summary>Absolute points from the selected origin corner, in PDF space coordinates.</summary>
    ExactCoordinates,

    /// <summary>Normalized 0..1 of each page's own width/height; mixed-size documents handled correctly.</summary>
    Proportional,
}
