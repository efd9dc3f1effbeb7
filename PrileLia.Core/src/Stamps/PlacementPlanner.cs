/*
 * Copies a stamp rectangle from its source page onto other pages that may differ in size or
 * orientation, then moves each copy off existing text where it can. Plan picks target pages
 * through PageSelector.Select and skips the source page, plus blank pages when asked. For each
 * target it computes one scale, places the rectangle by exact coordinates, by proportion or by the
 * source's anchor, and clamps it inside the page. If the rectangle hits a text box and AvoidText
 * is set, FindFreeSpot searches nearby. The Anchor is computed once per plan and reused for
 * placement and for the search's preferred direction.
 */
using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Stamps;

/// <summary>
/// إسقاط موقع المصدر على صفحة أخرى مختلفة المقاس/الاتجاه + حلّ تعارض مع نص
/// موجود. نقي بالكامل ويُختبر بلا واجهة.
/// </summary>
public readonly record struct Anchor(HAnchor H, VAnchor V, double Dx, double Dy, double W, double Height)
{
    /// <summary>
    /// Each axis is anchored to the centre when the rect's centre lies within 6% of the page size
    /// of the page centre, otherwise to the nearer edge. Example: page width 600, X 500, W 60 gives
    /// hc 230, which is not centre; left 500 &gt; right 40, so the anchor is Right with Dx 40.
    /// </summary>
    public static Anchor Of(DisplayRect r, double pageW, double pageH)
    {
        var left = r.X;
        var right = pageW - r.Right;
        var hc = r.X + r.W / 2 - pageW / 2;
        var top = r.Y;
        var bottom = pageH - r.Bottom;
        var vc = r.Y + r.H / 2 - pageH / 2;
        var h = Math.Abs(hc) < pageW * 0.06 ? HAnchor.Center
              : left <= right ? HAnchor.Left : HAnchor.Right;
        var v = Math.Abs(vc) < pageH * 0.06 ? VAnchor.Middle
              : top <= bottom ? VAnchor.Top : VAnchor.Bottom;
        var dx = h == HAnchor.Left ? left : h == HAnchor.Right ? right : hc;
        var dy = v == VAnchor.Top ? top : v == VAnchor.Bottom ? bottom : vc;
        return new(h, v, dx, dy, r.W, r.H);
    }

    /// <summary>
    /// This reverses Of. Offset and size are multiplied by scale and measured from the anchored
    /// edge, and Center treats the offset as signed from the page centre. Continuing the example on
    /// an 800-wide page at scale 1: x = 800 - 40 - 60 = 700, so the 40pt right margin is kept.
    /// </summary>
    public DisplayRect Place(double pageW, double pageH, double scale = 1)
    {
        var w = W * scale;
        var h = Height * scale;
        var dx = Dx * scale;
        var dy = Dy * scale;
        var x = H == HAnchor.Left ? dx
              : H == HAnchor.Right ? pageW - dx - w
              : pageW / 2 + dx - w / 2;
        var y = V == VAnchor.Top ? dy
              : V == VAnchor.Bottom ? pageH - dy - h
              : pageH / 2 + dy - h / 2;
        return new(x, y, w, h);
    }
}

/// <summary>خيارات تطبيق الختم على عدة صفحات.</summary>
public sealed record ApplyOptions
{
    public PageRule Rule { get; init; } = PageRule.AllExceptCurrent;
    public string Range { get; init; } = "";
    public PositionMode Position { get; init; } = PositionMode.SameCorner;
    public SizeMode Size { get; init; } = SizeMode.Fixed;
    public bool AvoidText { get; init; } = true;
    public bool SkipBlankPages { get; init; }
}

/// <summary>نسخة مخططة على صفحة هدف.</summary>
public sealed record PlannedCopy(int Page, DisplayRect Rect, bool Moved, bool CoversText);

public static class PlacementPlanner
{
    public static IReadOnlyList<PlannedCopy> Plan(
        DisplayRect source, int sourcePage,
        IReadOnlyList<(double W, double H)> pageSizes,
        ApplyOptions options,
        Func<int, IReadOnlyList<DisplayRect>>? textBoxes = null,
        Func<int, bool>? isBlank = null)
    {
        var (srcW, srcH) = pageSizes[sourcePage];
        var srcAnchor = Anchor.Of(source, srcW, srcH);
        var targets = PageSelector.Select(options.Rule, pageSizes.Count, sourcePage, options.Range);
        var result = new List<PlannedCopy>();

        foreach (var p in targets)
        {
            if (p == sourcePage) continue;
            if (options.SkipBlankPages && isBlank is not null && isBlank(p)) continue;
            var (w, h) = pageSizes[p];
            // Example: a 600x800 source page and an 800x600 target give min(1.333, 0.75) = 0.75.
            var scale = options.Size == SizeMode.ScaleWithPage
                ? Math.Min(w / srcW, h / srcH) : 1.0;
            // نسبة واحدة للبعدين حتى لا يتشوّه التوقيع.

            Func<int, DisplayRect?> placeOf = options.Position switch
            {
                PositionMode.ExactCoordinates =>
                    _ => new DisplayRect(source.X, source.Y, source.W * scale, source.H * scale),
                PositionMode.Proportional =>
                    _ => new DisplayRect(source.X / srcW * w, source.Y / srcH * h, source.W * scale, source.H * scale),
                _ => _ => srcAnchor.Place(w, h, scale),
            };

            // Every placeOf branch returns a value, and Clamp pulls it back onto the page before
            // any text check.
            var rect = Clamp(placeOf(p)!.Value, w, h);
            var moved = false;
            var covers = false;
            if (textBoxes is not null)
            {
                var boxes = textBoxes(p);
                if (Overlaps(rect, boxes))
                {
                    // This stays true when no free spot is found, so the copy is reported as
                    // covering text.
                    covers = true;
                    if (options.AvoidText)
                    {
                        var free = FindFreeSpot(rect, w, h, boxes, srcAnchor);
                        if (free is DisplayRect freeRect)
                        {
                            rect = freeRect;
                            moved = true;
                            covers = false;
                        }
                    }
                }
            }
            result.Add(new PlannedCopy(p, rect, moved, covers));
        }
        return result;
    }

    public static DisplayRect Clamp(DisplayRect r, double w, double h)
    {
        // When the rect is wider than the page, the upper bound becomes 0 and X is pinned to 0;
        // this keeps Math.Clamp from getting a max below its min.
        var x = Math.Clamp(r.X, 0, Math.Max(0, w - r.W));
        var y = Math.Clamp(r.Y, 0, Math.Max(0, h - r.H));
        return r with { X = x, Y = y };
    }

    private static bool Overlaps(DisplayRect r, IReadOnlyList<DisplayRect> boxes)
    {
        foreach (var b in boxes)
            if (r.Intersects(b)) return true;
        return false;
    }

    /// <summary>
    /// أقرب مكان حرّ: بحث بحلقات على شبكة 6pt حول المكان الأصلي، مع تفضيل
    /// الاتجاه الموافق للارتساء ثم المسافة الإقليدية؛ يتوقف عند أول حلقة فيها مكان.
    /// </summary>
    internal static DisplayRect? FindFreeSpot(DisplayRect r, double w, double h,
        IReadOnlyList<DisplayRect> boxes, Anchor anchor)
    {
        // A value of -1 favours moving left or up and 1 favours right or down, the direction of
        // the anchored edge.
        var preferX = anchor.H == HAnchor.Left ? -1 : anchor.H == HAnchor.Right ? 1 : 0;
        var preferY = anchor.V == VAnchor.Top ? -1 : anchor.V == VAnchor.Bottom ? 1 : 0;
        DisplayRect? best = null;
        var bestScore = double.MaxValue;
        // Square rings up to 18 steps of 6pt, so the search reaches at most 108pt from the
        // original spot.
        for (var ring = 1; ring <= 18; ring++)
        {
            for (var i = -ring; i <= ring; i++)
                for (var j = -ring; j <= ring; j++)
                {
                    // Only cells on the ring's border are tested; inner cells were covered by
                    // earlier rings.
                    if (Math.Max(Math.Abs(i), Math.Abs(j)) != ring) continue;
                    var cand = r with { X = r.X + i * 6.0, Y = r.Y + j * 6.0 };
                    if (cand.X < 0 || cand.Y < 0 || cand.Right > w || cand.Bottom > h) continue;
                    if (Overlaps(cand, boxes)) continue;
                    var d = Math.Sqrt(i * i + j * j);
                    var bonus = (preferX != 0 && Math.Sign(i) == preferX ? 0.35 : 0)
                              + (preferY != 0 && Math.Sign(j) == preferY ? 0.35 : 0);
                    // Example on ring 1 with a Left anchor: (-1,0) scores 1 - 0.35 = 0.65 and
                    // beats (1,0) at 1.
                    var score = d - bonus;
                    if (score < bestScore) { bestScore = score; best = cand; }
                }
            // The search returns at the first ring that has any free cell, so a nearer ring always
            // wins regardless of bonus.
            if (best is not null) return best;
        }
        return null;
    }
}
