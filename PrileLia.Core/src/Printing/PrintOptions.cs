namespace PrileLia.Core.Printing;

/// <summary>Everything the print dialog lets you configure, captured once and reused.</summary>
public sealed record PrintOptions
{
    /// <summary>How a page is placed on the sheet.</summary>
    public PrintScaling Scaling { get; init; }
    /// <summary>
    /// This is a percentage, 100 by default.
    /// </summary>
    public double CustomPercent { get; init; } = 100;
    /// <summary>Document pages per sheet.</summary>
    public int PagesPerSheet { get; init; } = 1;
    /// <summary>Booklet arrangement.</summary>
    public bool Booklet { get; init; }
    public bool RightToLeft { get; init; }
    public bool AutoRotate { get; init; } = true;
    /// <summary>Thin border around each cell in an N-up/booklet sheet.</summary>
    public bool PageBorders { get; init; }
    /// <summary>Document pages to print, in the chosen order — null = the whole
    /// document in its own order.</summary>
    public IReadOnlyList<int>? Pages { get; init; }
}
