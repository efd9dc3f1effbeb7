using System.Windows.Media;
using ACadSharp.Tables;
using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Dwg;

// ---------------------------------------------------------------------------
//  Fonts.
// ---------------------------------------------------------------------------

/// <summary>A resolved font together with its metrics at em = 1.</summary>
internal sealed record FontInfo(Typeface Face, double Cap, double Descent);

// ---------------------------------------------------------------------------
//  The walk's state.
// ---------------------------------------------------------------------------

/// <summary>
/// The walk's running state, threaded down explicitly.
/// </summary>
internal sealed record Ctx(
    Aff M,
    Layer? Parent,
    Rgba BlockColor,
    double BlockWeightMm,
    LineType? BlockLt,
    Layer? Root,
    int Depth)
{
    /// <summary>The root context: no transform, no override, no layer.</summary>
    public static readonly Ctx Top = new(Aff.I, null, new Rgba(0, 0, 0, 255), 0.25, null, null, 0);
}
