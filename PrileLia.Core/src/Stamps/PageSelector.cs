namespace PrileLia.Core.Stamps;

/// <summary>
/// حاسبة اختيار الصفحات — صفر اعتماديات واجهة، تُختبر بالكامل.
/// </summary>
public static class PageSelector
{
    /// <summary>الصفحات (فهارس مصفّرة) التي تقع عليها الختم بحسب التعليمة.</summary>
    public static IReadOnlyList<int> Select(PageRule rule, int pageCount, int current, string? range = null) =>
        (rule switch
        {
            PageRule.All => Enumerable.Range(0, pageCount),
            PageRule.AllExceptCurrent => Enumerable.Range(0, pageCount).Where(p => p != current),
            PageRule.Odd => Enumerable.Range(0, pageCount).Where(p => p % 2 == 0),   // الصفحات الفردية البشرية
            PageRule.Even => Enumerable.Range(0, pageCount).Where(p => p % 2 == 1),
            PageRule.First => pageCount > 0 ? [0] : Array.Empty<int>(),
            PageRule.Last => pageCount > 0 ? [pageCount - 1] : Array.Empty<int>(),
            PageRule.Range => ParseRange(range ?? "", pageCount) ?? [],
            _ => Array.Empty<int>(),
        }).ToList();

    /// <summary>
    /// يفسّر نص المدى مثل: 1-10 | ٣, ٥ | ٢؛٧ | –/— مع أرقام عربية وهندية.
    /// يعيد <c>null</c> إن بقي في النص ما لا يُفهم أو خرج عن المستند ليكشف الخطأ
    /// بدل أن يتخطى نطاقاً بصمت.
    /// </summary>
    /// <returns>إعادة null = النص مشوّش، وقائمة = فهارس الصفحات المصفّرة.</returns>
    public static IReadOnlyList<int>? ParseRange(string text, int pageCount)
    {
        // Digits and separators are folded first, so the comma split and int.TryParse only ever
        // see Latin digits, '-' and ','.
        text = NormalizeDigits(text)
            .Replace('–', '-').Replace('—', '-')     // شَرطة يونيكود
            .Replace('،', ',')                          // فاصلة عربية
            .Replace(';', ',');

        var set = new SortedSet<int>();
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return null;
        foreach (var raw in parts)
        {
            // Spaces inside a part are dropped, so "3 - 5" reads as "3-5".
            var part = raw.Replace(" ", "");                     // مسافات داخل النطاق
            if (part.Length == 0) continue;
            int a, b;
            var dash = part.IndexOf('-');
            if (dash < 0)
            {
                if (!int.TryParse(part, out a)) return null;
                b = a;
            }
            else
            {
                var left = part[..dash];
                var right = part[(dash + 1)..];
                // An empty side leaves the range open: "-4" is pages 1 to 4, "5-" runs to the last
                // page, and "-" alone is every page. A side that does not parse becomes -1 and
                // rejects the whole text.
                a = left.Length == 0 ? 1 : int.TryParse(left, out var av) ? av : -1;
                b = right.Length == 0 ? pageCount : int.TryParse(right, out var bv) ? bv : -1;
                if (a < 0 || b < 0) return null;
            }
            // A reversed range such as "7-2" is taken as 2-7.
            if (a > b) (a, b) = (b, a);
            // Numbers are 1-based. One part outside 1..pageCount rejects everything, so a document
            // with no pages accepts no range.
            if (a < 1 || b > pageCount) return null;             // خارج المستند
            // The sorted set drops duplicates from overlapping parts and keeps the result
            // ascending.
            for (var p = a; p <= b; p++) set.Add(p - 1);
        }
        return set.Count == 0 ? null : set.ToList();
    }

    /// <summary>أرقام هندية/عربية-هندية → لاتينية (BCL لا يفعل ذلك).</summary>
    public static string NormalizeDigits(string s)
    {
        var chars = s.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            // Both U+0660–0669 and U+06F0–06F9 map by offset, so U+0663 becomes '3'. Other
            // characters pass through unchanged.
            if (c >= '\u0660' && c <= '\u0669') chars[i] = (char)('0' + (c - '\u0660'));
            else if (c >= '\u06F0' && c <= '\u06F9') chars[i] = (char)('0' + (c - '\u06F0'));
        }
        return new string(chars);
    }

    /// <summary>
    /// Takes zero-based indices and returns 1-based text with consecutive runs joined. {0,1,2,4}
    /// gives "1-3, 5", which ParseRange reads back to the same set.
    /// </summary>
    public static string Format(IEnumerable<int> pages)
    {
        var sorted = pages.Distinct().OrderBy(p => p).ToList();
        var ranges = new List<string>();
        for (var i = 0; i < sorted.Count;)
        {
            var j = i;
            while (j + 1 < sorted.Count && sorted[j + 1] == sorted[j] + 1) j++;
            ranges.Add(i == j ? $"{sorted[i] + 1}" : $"{sorted[i] + 1}-{sorted[j] + 1}");
            i = j + 1;
        }
        return string.Join(", ", ranges);
    }
}
