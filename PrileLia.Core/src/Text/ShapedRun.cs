using PrileLia.Core.Pdfium;
using System.Windows;
using System.Windows.Media;

namespace PrileLia.Core.Text;

/// <summary>One glyph of a shaped run with pen-space metrics. X/Y is the glyph
/// origin (baseline point); X increases left→right on the page for both
/// scripts — RTL runs record glyphs in logical order.
/// OffsetY: positive = lower on the page.</summary>
public readonly record struct ShapedGlyph(
    ushort Glyph, double X, double Y, double Advance, double OffsetY);

/// <summary>
/// One WPF glyph run placed in page space; every glyph in it uses Face at EmSize.
/// </summary>
public sealed class ShapedRun
{
    /// <summary>Font face the glyph indices refer to.</summary>
    public required GlyphTypeface Face { get; init; }
    public required double EmSize { get; init; }
    /// <summary>
    /// This is a mutable list because Layout shifts the X of each glyph in place after collection.
    /// </summary>
    public required List<ShapedGlyph> Glyphs { get; init; }
    /// <summary>font-glyph → unicode, joined across clusters (mark glyphs get
    /// their mark char; one-to-many keyed on the cluster head).</summary>
    public required Dictionary<ushort, string> Unicode { get; init; }
    public Rgba Color { get; init; }
}
