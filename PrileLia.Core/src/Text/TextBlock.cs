using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Text;

/// <summary>
/// One line of text in a reconstructed block: the page objects that draw it plus
/// the geometry and style needed to re-emit it as text.
/// </summary>
/// <param name="Page">Page index.</param>
/// <param name="ObjectIndices">Page-object indices of the runs making up the line.</param>
/// <param name="Box">Display-space bounding box of the line.</param>
/// <param name="FirstBaseline">Display-space baseline Y of the line.</param>
/// <param name="Text">Text of the line.</param>
/// <param name="FontFamily">Font family name of the line.</param>
/// <param name="FontSize">Font size in points.</param>
/// <param name="Bold">True if the line is bold.</param>
/// <param name="Italic">True if the line is italic.</param>
/// <param name="Color">Fill color of the runs.</param>
/// <param name="RightToLeft">True when the line is right-to-left.</param>
/// <param name="Align">How the line sits within its block.</param>
/// <param name="Lines">Number of lines in the block this line belongs to.</param>
/// <param name="LineHeight">Baseline-to-baseline pitch between adjacent lines of the block, in points; null when not set.</param>
public sealed record TextBlock
{
    public required int Page { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two blocks listing the same indices in
    /// separate lists are not equal.
    /// </summary>
    public required IReadOnlyList<int> ObjectIndices { get; init; }
    public required DisplayRect Box { get; init; }
    /// <summary>
    /// Not required; left unset it is 0, which reads as a real display-space Y rather than as
    /// unknown.
    /// </summary>
    public double FirstBaseline { get; init; }
    public required string Text { get; init; }
    /// <summary>
    /// These defaults (Arial, 12 pt, black) apply only when the initializer omits the member.
    /// </summary>
    public string FontFamily { get; init; } = "Arial";
    public double FontSize { get; init; } = 12d;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public Rgba Color { get; init; } = Rgba.Black;
    public bool RightToLeft { get; init; }
    /// <summary>
    /// Left unset, this takes the enum's zero value.
    /// </summary>
    public TextAlign Align { get; init; }

    /// <summary>
    /// Defaults to a single-line block.
    /// </summary>
    public int Lines { get; init; } = 1;

    /// <summary>
    /// Null rather than 0 marks "not set", so a zero pitch stays distinguishable.
    /// </summary>
    public double? LineHeight { get; init; }
}

/// <summary>
/// A raster image located on a page.
/// </summary>
/// <param name="Page">Page index.</param>
/// <param name="ObjectIndex">Page-object index of the image object.</param>
/// <param name="Box">Display-space bounding box of the image.</param>
public sealed record PageImage(int Page, int ObjectIndex, DisplayRect Box);

/// <summary>One detected page element together with whether it is filled.</summary>
public sealed record PageItem(
    int Page,
    PageItemKind Kind,
    IReadOnlyList<int> Objects,
    DisplayRect Box,
    TextBlock? Block = null,
    bool Filled = true
);
