using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Text;

/// <summary>A run to lay out + write: font family, weight/slant, colour, wrapping,
/// alignment and script direction.</summary>
public sealed record TextSpec
{
    public string Text { get; init; } = "";
    /// <summary>
    /// Unset properties give 12-size, black, left-aligned, unwrapped, single-spaced text.
    /// </summary>
    public string FontFamily { get; init; } = "Segoe UI";
    public double Size { get; init; } = 12;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public Rgba Color { get; init; } = Rgba.Black;

    /// <summary>Wrap width in PDF points; null for no wrapping.</summary>
    public double? MaxWidth { get; init; }

    public TextAlign Align { get; init; } = TextAlign.Start;

    /// <summary>Script direction; null = follow the content.</summary>
    public bool? RightToLeft { get; init; }

    /// <summary>Line advance multiplier.</summary>
    public double LineSpacing { get; init; } = 1.0;
}
