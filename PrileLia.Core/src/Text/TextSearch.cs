/*
 * Finds occurrences of a query in a list of TextLine objects and returns one hit per match,
 * holding the line index, a display rectangle and the matched logical range. The query and each
 * line both pass through Fold, which normalizes marks, alef forms, case and whitespace while
 * recording each folded char's source position. Matches are found ordinally in the folded text and
 * mapped back through that origin list to line.Text positions. VisualRange then turns those
 * positions into glyph indices, and line.BandOf turns the glyphs into a rectangle.
 */
using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Text;

public sealed record TextHit(int Line, DisplayRect Rect, string Context,
    int MatchStart = -1, int MatchLength = 0);

public static class TextSearch
{
    public static IReadOnlyList<TextHit> Find(
        IReadOnlyList<TextLine> lines, string query, bool matchCase, bool wholeWord)
    {
        var hits = new List<TextHit>();
        // A query that is empty after trimming and folding returns no hits.
        string q = Fold(query.Trim(), matchCase).Text;
        if (q.Length == 0)
            return hits;
        for (int li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            var (folded, origin) = Fold(line.Text, matchCase);
            int at0 = 0;
            while (at0 <= folded.Length - q.Length)
            {
                int at = folded.IndexOf(q, at0, StringComparison.Ordinal);
                if (at < 0)
                    break;
                // Searching resumes after the whole match, so overlaps are not reported: "aa" in
                // "aaa" yields only position 0.
                at0 = at + Math.Max(1, q.Length);
                // The whole-word test looks at neighbours in the folded text, so a stripped mark
                // next to the match is not counted as a word character.
                if (wholeWord &&
                    ((at > 0 && char.IsLetterOrDigit(folded[at - 1])) ||
                     (at + q.Length < folded.Length && char.IsLetterOrDigit(folded[at + q.Length]))))
                    continue;
                int first = origin[at];
                int last = origin[at + q.Length - 1];
                // Text positions → visual indices → band covering those glyphs.
                var visual = VisualRange(line, first, last);
                // A match covering only spaces maps to no glyphs and is dropped.
                if (visual.Count == 0)
                    continue;
                var rect = line.BandOf(visual.Min(), visual.Max());
                hits.Add(new TextHit(li, rect, line.Text, first, last - first + 1));
            }
        }
        return hits;
    }

    /// <summary>Visual indices of glyphs carrying logical text in
    /// [start, end] — spaces are skipped.</summary>
    public static List<int> VisualRange(TextLine line, int start, int end)
    {
        var visual = new List<int>();
        for (int k = 0; k < line.Logical.Count; k++)
        {
            int vi = line.Logical[k];
            int lo = line.Offsets[k];
            int hi = k + 1 < line.Offsets.Count ? line.Offsets[k + 1] : line.Text.Length;
            // Piece k covers text from Offsets[k] up to the next offset, or to the end of the
            // text. It is kept when it overlaps [start, end] and its glyph is not a space.
            if (hi - 1 >= start && lo <= end && !line.Visual[vi].IsSpace)
                visual.Add(vi);
        }
        return visual;
    }

    // ── Arabic-aware folding ─────────────────────────────────────────────
    // Strips nonspacing marks (harakat) and tatweel, collapses alef variants
    // to bare alef and whitespace runs to one space. Returns the folded
    // string plus, for each folded char, the original text position it came
    // from.
    internal static (string Text, List<int> Origin) Fold(string s, bool matchCase)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        var origin = new List<int>(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\u0640' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            c = c is '\u0622' or '\u0623' or '\u0625' or '\u0671' ? '\u0627' : c;
            if (!matchCase)
                c = char.ToLowerInvariant(c);
            if (char.IsWhiteSpace(c))
            {
                // Consecutive whitespace collapses into one space. Only the first whitespace char
                // of a run keeps an origin entry.
                if (sb.Length > 0 && sb[^1] == ' ') continue;
                c = ' ';
            }
            sb.Append(c);
            origin.Add(i);
        }
        return (sb.ToString(), origin);
    }
}
