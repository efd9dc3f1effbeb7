using System;
using System.Linq;
using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Text;

/// <summary>One character cell with straight display coordinates.</summary>
public sealed class TextUnit
{
    public required string Text { get; init; }
    public required DisplayRect Box { get; init; }
    public bool IsSpace { get; init; }
    public double Center => Box.X + Box.W / 2;
    /// <summary>Pdfium page-object index owning this character (-1 if unknown).</summary>
    public int Object { get; init; } = -1;
}

/// <summary>A reading line: glyphs in glyph-stream order with a logical-run map.</summary>
public sealed class TextLine
{
    /// <summary>Glyph-stream order (left to right on ink, even under RTL).</summary>
    public required System.Collections.Generic.IReadOnlyList<TextUnit> Visual { get; init; }
    /// <summary>Visual indices in logical reading order (reversed where RTL).</summary>
    public required System.Collections.Generic.IReadOnlyList<int> Logical { get; init; }
    public required string Text { get; init; }
    /// <summary>Per logical index: where that unit's text starts in <see cref="Text"/>.</summary>
    public required System.Collections.Generic.IReadOnlyList<int> Offsets { get; init; }
    /// <summary>Baseline y in display coordinates (down positive).</summary>
    public required double Baseline { get; init; }
    public required double Size { get; init; }
    public required bool RightToLeft { get; init; }
    /// <summary>Distinct page-object indices owning this line's characters.</summary>
    public required System.Collections.Generic.IReadOnlyList<int> Objects { get; init; }
    public bool Invisible { get; init; }
    /// <summary>Glyph-ink union across the line.</summary>
    public required DisplayRect Ink { get; init; }

    /// <summary>
    /// The band spans 1.16 × Size around the baseline: Baseline 100 and Size 10 give Top 91.4 and
    /// Bottom 103.
    /// </summary>
    public double Top => Baseline - 0.86 * Size;
    public double Bottom => Baseline + 0.30 * Size;
    /// <summary>Bounds of the unit boxes; the ink bounds when the line has no units.</summary>
    public double Left => Visual.Count == 0 ? Ink.X : Visual.Min(u => u.Box.X);
    public double Right => Visual.Count == 0 ? Ink.Right : Visual.Max(u => u.Box.Right);
    public DisplayRect Band =>
        new(Left, Top, Math.Max(0, Right - Left), Bottom - Top);

    /// <summary>Display box of the edited span = the union of just these units.</summary>
    public DisplayRect BandOf(int from, int to)
    {
        // Either drag direction gives the same span.
        if (from > to) (from, to) = (to, from);
        double l = double.MaxValue, r = double.MinValue;
        // The range is clamped to existing units, so out-of-range offsets select nothing rather
        // than throwing.
        for (int i = Math.Max(0, from); i <= Math.Min(Visual.Count - 1, to); i++)
        { l = Math.Min(l, Visual[i].Box.X); r = Math.Max(r, Visual[i].Box.Right); }
        // l > r means no unit fell inside the clamped range, so a zero-width band at Left is
        // returned.
        return l > r ? new(Left, Top, 0, Bottom - Top) : new(l, Top, r - l, Bottom - Top);
    }

    /// <summary>Identifiers of the editable text boxes this line is rendered from. «L3§p0§b2».</summary>
    public System.Collections.Generic.IReadOnlyList<string> BoxIds { get; init; } = System.Array.Empty<string>();

    /// <summary>Nearest visual unit to x (gaps and margins resolve to the closer edge; dead centre by width).</summary>
    public int UnitAt(double x)
    {
        int best = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < Visual.Count; i++)
        {
            var box = Visual[i].Box;
            double d = x < box.X ? box.X - x : (x > box.Right ? x - box.Right : 0);
            // Among overlapping boxes that all contain x, the one whose centre is closer wins.
            // Visual[best] is only read once bestDist is 0, so best is already set. An empty line
            // returns -1.
            if (d < bestDist || (d == 0 && bestDist == 0 && Math.Abs(x - Visual[i].Center) < Math.Abs(x - Visual[best].Center)))
            { bestDist = d; best = i; }
        }
        return best;
    }

    /// <summary>Text of positional offsets [from,to] walking the logical map — so a
    /// selection crossing the RTL reversal still reads in logical order.</summary>
    public string TextOf(int from, int to)
    {
        if (from > to) (from, to) = (to, from);
        var sb = new System.Text.StringBuilder();
        // The filter is by visual index, but the output follows Logical, so a reversed RTL run
        // reads in reading order.
        foreach (int vi in Logical)
            if (vi >= from && vi <= to) sb.Append(Visual[vi].Text);
        // Spaces at either end of the span are dropped.
        return sb.ToString().Trim();
    }
}
