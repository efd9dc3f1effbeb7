/*
 * Lays out a TextSpec with WPF's FormattedText and turns the result into pen-space glyph positions
 * grouped into ShapedRun objects. Layout builds the FormattedText through Format, draws it into a
 * DrawingGroup, and walks that drawing in Collect. Collect composes the group transforms and turns
 * each GlyphRun into ShapedGlyph entries, with a glyph-to-text map from MapUnicode. For unbounded
 * text, Layout then moves every glyph so the leftmost origin sits at zero. Direction comes from
 * the spec or, when it is unset, from IsRtl.
 */
using PrileLia.Core.Pdfium;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace PrileLia.Core.Text;

public sealed record TextLayoutResult(
    IReadOnlyList<ShapedRun> Runs, double Width,
    double Height, double Baseline, bool RightToLeft);

public static class TextLayout
{
    /// <summary>
    /// Decides direction from the first strong character. It returns true at the first char in the
    /// listed ranges, false at the first other letter, and false if no letter appears. For example,
    /// "12 שלום" is RTL but "a שלום" is not.
    /// </summary>
    public static bool IsRtl(string s)
    {
        foreach (char c in s)
        {
            if (c is (>= '\u0590' and <= '\u08FF') or (>= '\uFB1D' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF'))
                return true;
            if (char.IsLetter(c))
                return false;
        }
        return false;
    }

    /// <summary>
    /// Unlike IsRtl, this is true if any character anywhere falls in the same ranges, whatever
    /// comes before it.
    /// </summary>
    public static bool ContainsRtl(string s) =>
        s.Any(c => c is (>= '\u0590' and <= '\u08FF') or (>= '\uFB1D' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF'));

    public static FormattedText Format(TextSpec spec)
    {
        // When the spec leaves RightToLeft null, direction is inferred from the first strong
        // character.
        bool rtl = spec.RightToLeft ?? IsRtl(spec.Text);
        var typeface = new Typeface(
            new FontFamily(spec.FontFamily),
            spec.Italic ? FontStyles.Italic : FontStyles.Normal,
            spec.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        // An empty string is laid out as a single space, so the FormattedText still has one line
        // of height and baseline.
        var format = new FormattedText(
            spec.Text.Length == 0 ? " " : spec.Text,
            CultureInfo.GetCultureInfo("en-US"),
            rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            typeface, spec.Size, Brushes.Black, 1.0);
        // Widths of 1 or less leave wrapping off, but Layout still reports spec.MaxWidth as the
        // width because it only checks for null.
        if (spec.MaxWidth is { } maxWidth && maxWidth > 1)
            format.MaxTextWidth = maxWidth;
        // Start and any unlisted value fall back to Left.
        format.TextAlignment = spec.Align switch
        {
            TextAlign.Center => global::System.Windows.TextAlignment.Center,
            TextAlign.End => global::System.Windows.TextAlignment.Right,
            TextAlign.Justify => global::System.Windows.TextAlignment.Justify,
            _ => global::System.Windows.TextAlignment.Left,
        };
        // A line height is set only when spacing differs from 1.0 by more than 0.01. It is size ×
        // 1.2 × factor, so size 10 with spacing 1.5 gives 18. Otherwise the font's own line height
        // applies.
        if (Math.Abs(spec.LineSpacing - 1.0) > 0.01)
            format.LineHeight = spec.Size * 1.2 * spec.LineSpacing;
        return format;
    }

    public static TextLayoutResult Layout(TextSpec spec)
    {
        var format = Format(spec);
        var drawing = new DrawingGroup();
        // Drawing into a DrawingGroup exposes the shaped GlyphRuns and their positions for Collect
        // to read.
        using (var ctx = drawing.Open()) ctx.DrawText(format, new Point(0, 0));
        var shaped = new List<ShapedRun>();
        // Every run gets the spec's single color.
        Collect(drawing, Matrix.Identity, shaped, spec.Color);
        // Unbounded text can start left of the origin: move it back so the
        // leftmost glyph sits at 0. Offsets beyond the text's own width are
        // ignored.
        double shift = 0;
        if (spec.MaxWidth is null)
        {
            double width = format.WidthIncludingTrailingWhitespace;
            // The shift is the smallest glyph X. It is dropped if positive or below -(width + 1).
            // With width 50, a minimum X of -20 moves all glyphs right by 20, but -80 leaves them
            // in place.
            shift = shaped.SelectMany(r => r.Glyphs).Select(g => g.X).DefaultIfEmpty(0).Min();
            if (shift > 0 || shift < -width - 1)
                shift = 0;
        }
        if (Math.Abs(shift) > 0.001)
            foreach (var run in shaped)
                for (int i = 0; i < run.Glyphs.Count; i++)
                    run.Glyphs[i] = run.Glyphs[i] with { X = run.Glyphs[i].X - shift };
        bool rtl = spec.RightToLeft ?? IsRtl(spec.Text);
        // The width is MaxWidth when bounded, else the measured width including trailing
        // whitespace.
        return new TextLayoutResult(shaped,
            spec.MaxWidth ?? format.WidthIncludingTrailingWhitespace,
            format.Height, format.Baseline, rtl);
    }

    /// <summary>
    /// Recurses through drawing groups, carrying the combined matrix down so that run origins map
    /// to the root drawing. Only GlyphRunDrawing leaves add runs; other drawing types are ignored.
    /// </summary>
    private static void Collect(Drawing d, Matrix m, List<ShapedRun> runs, Rgba color)
    {
        switch (d)
        {
            case DrawingGroup g:
                // The group's own transform is multiplied before the parent matrix, so it applies
                // first under WPF's row-vector convention.
                var gm = g.Transform is null ? m : g.Transform.Value * m;
                foreach (var child in g.Children) Collect(child, gm, runs, color);
                break;
            case GlyphRunDrawing { GlyphRun: { } gr }:
                var glyphs = new List<ShapedGlyph>(gr.GlyphIndices.Count);
                // Odd bidi levels are right-to-left.
                bool rtl = (gr.BidiLevel & 1) == 1;
                var origin = m.Transform(gr.BaselineOrigin);
                double cursor = origin.X;
                for (int i = 0; i < gr.GlyphIndices.Count; i++)
                {
                    double adv = gr.AdvanceWidths[i];
                    var off = gr.GlyphOffsets is not null && i < gr.GlyphOffsets.Count
                        ? gr.GlyphOffsets[i] : default;
                    double x;
                    if (rtl)
                    {
                        // RTL: the pen moves leftwards; each glyph sits left of
                        // the cursor by its font advance.
                        double advance = gr.GlyphTypeface.AdvanceWidths
                            .TryGetValue(gr.GlyphIndices[i], out double af)
                                ? af * gr.FontRenderingEmSize : adv;
                        // For example, cursor 100 with font advance 8 and offset 0 places the
                        // glyph at 92. The cursor then moves left by the run's advance, and off.X
                        // is subtracted because the pen runs leftwards.
                        x = cursor - advance - off.X;
                        cursor -= adv;
                    }
                    else
                    {
                        // Left-to-right: the glyph sits at the cursor plus its offset, then the
                        // cursor moves right by the run's advance.
                        x = cursor + off.X;
                        cursor += adv;
                    }
                    // Y stays at the run's baseline. The GlyphRun's Y offset is negated so that
                    // positive means lower, as ShapedGlyph documents.
                    glyphs.Add(new ShapedGlyph(gr.GlyphIndices[i], x, origin.Y, adv, -off.Y));
                }
                runs.Add(new ShapedRun
                {
                    Face = gr.GlyphTypeface,
                    EmSize = gr.FontRenderingEmSize,
                    Glyphs = glyphs,
                    Unicode = MapUnicode(gr),
                    Color = color,
                });
                break;
        }
    }

    /// <summary>
    /// Builds a glyph index → text map for one run. ClusterMap gives, for each character, the first
    /// glyph of its cluster. Empty characters give an empty map, and a missing or mismatched
    /// cluster map falls back to pairing glyph i with char i. TryAdd keeps the first text seen for
    /// a glyph index that repeats in the run.
    /// </summary>
    private static Dictionary<ushort, string> MapUnicode(GlyphRun run)
    {
        var map = new Dictionary<ushort, string>();
        var chars = run.Characters;
        var clusters = run.ClusterMap;
        if (chars is null || chars.Count == 0)
            return map;
        int n = run.GlyphIndices.Count;
        if (clusters is null || clusters.Count != chars.Count)
        {
            for (int i = 0; i < Math.Min(n, chars.Count); i++)
                map.TryAdd(run.GlyphIndices[i], chars[i].ToString());
            return map;
        }
        // Each pass groups consecutive characters that share a cluster value. The cluster's glyphs
        // run from clus up to the next cluster's first glyph, or up to the glyph count for the
        // last cluster.
        for (int ci = 0; ci < chars.Count;)
        {
            int clus = clusters[ci];
            int j = ci + 1;
            while (j < chars.Count && clusters[j] == clus) j++;
            int nextCluster = j < chars.Count ? clusters[j] : n;
            string full = new(chars.Skip(ci).Take(j - ci).ToArray());
            int clusterLen = nextCluster - clus;
            // Clusters with an empty or negative glyph span are skipped, leaving their text
            // unmapped.
            if (clusterLen <= 0) { ci = j; continue; }

            // A cluster ending in nonspacing marks that were shaped into glyphs
            // of their own: give those marks to their own glyphs so the head
            // glyph keeps only the base text.
            int trailingMarks = 0;
            // Counts trailing marks but always leaves at least the first character as the base.
            while (trailingMarks < full.Length - 1
                && CharUnicodeInfo.GetUnicodeCategory(full[full.Length - 1 - trailingMarks])
                    == UnicodeCategory.NonSpacingMark)
                trailingMarks++;
            if (clusterLen > 1 && trailingMarks > 0)
            {
                // Take a base letter followed by two marks. With 3 glyphs, markCount is 2: the
                // head gets the letter, and the next two glyphs get one mark each in order. With 2
                // glyphs, markCount is 1: the head gets the letter and first mark, and glyph 2
                // gets the last mark.
                int markCount = Math.Min(clusterLen - 1, trailingMarks);
                map.TryAdd(run.GlyphIndices[clus], full[..^markCount]);
                for (int m = 0; m < markCount; m++)
                    map.TryAdd(run.GlyphIndices[clus + 1 + m], full[^(markCount - m)].ToString());
                // Any glyphs left after the marks map to an empty string, so they add no text.
                for (int g = clus + 1 + markCount; g < nextCluster && g < n; g++)
                    map.TryAdd(run.GlyphIndices[g], "");
            }
            else
            {
                map.TryAdd(run.GlyphIndices[clus], full);
                for (int g = clus + 1; g < nextCluster && g < n; g++)
                    map.TryAdd(run.GlyphIndices[g], "");
            }
            ci = j;
        }
        return map;
    }
}
