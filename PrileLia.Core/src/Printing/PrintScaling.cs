namespace PrileLia.Core.Printing;

/// <summary>
/// How a page is sized to fit the printable area.
/// </summary>
public enum PrintScaling
{
    /// <summary>Print each page actual size; only shrink oversized pages.</summary>
    ShrinkOversized = 0,

    /// <summary>Scale every page to fit the printable area proportionally.</summary>
    Fit = 1,

    /// <summary>Print each page actual size.</summary>
    ActualSize = 2,

    /// <summary>Scale every page by a user-specified percentage.</summary>
    Custom = 3,
}
