using System;
using System.Collections.Generic;
using System.Windows;
using PrileLia.Core.Pdfium;

namespace PrileLia.App.Viewer;

public sealed partial class PdfViewer : System.Windows.Controls.Grid
{
    // ---- text selection state ---------------------------------------------

    /// <summary>Test hook: drags the selected object by (dx,dy) through the real pointer path.</summary>
    internal void DevDragPreview(double dx, double dy)
    {
        var item = _selectedItem;
        if (item is null) return;
        _dragPage = item.Page;
        // Screen point of the box center: the page origin plus the center in page units times
        // Scale.
        _dragStart = new Point(_rects[item.Page].X + (item.Box.X + item.Box.W / 2) * Scale, _rects[item.Page].Y + (item.Box.Y + item.Box.H / 2) * Scale);
        BeginItemDrag(Drag.MoveObject);
        // No real button is held, so the capture that BeginItemDrag may take is released.
        _surface.ReleaseMouseCapture();
        ObjectsMove(ToPagePoint(item.Page, _dragStart) + new Vector(dx, dy));
    }

    /// <summary>Test hook: markups applied by the real right-click menu code path.</summary>
    internal void DevMarkup(int page, int firstLine, int lines, ViewerTool kind)
    {
        var all = LinesOf(page);
        if (firstLine >= all.Count) return;
        var last = Math.Min(all.Count - 1, firstLine + lines - 1);
        var first = all[firstLine];
        int left = first.RightToLeft ? first.Visual.Count - 1 : 0;
        int mid = first.Visual.Count / 2;
        // One line selects from its middle back to its visual start; more lines end two-thirds
        // along the last line, or one-third for right-to-left.
        _selection = new TextSelection(page, firstLine, lines == 1 ? mid : left, last, lines == 1 ? (first.RightToLeft ? first.Visual.Count - 1 : 0) : (all[last].RightToLeft ? all[last].Visual.Count / 3 : all[last].Visual.Count * 2 / 3));
        UpdateSelectionRects();
        ApplyMarkup(kind);
    }

    /// <summary>Text lines for a page, cached per page; empty when no document is open or the
    /// page's text cannot be read.</summary>
    public IReadOnlyList<Core.Text.TextLine> LinesOf(int page)
    {
        if (Session is null) return [];
        // Failed reads are cached as empty too, so a page whose text throws is read only once.
        if (!_linesCache.TryGetValue(page, out var hit))
        {
            try { hit = Core.Text.PageText.Read(Session.Doc, page); }
            catch { hit = []; }
            _linesCache[page] = hit;
        }
        return hit;
    }

    public bool HasTextSelection => _selection is not null;

    public string SelectedText
    {
        get
        {
            if (_selection is not { } s || Session is null) return "";
            var parts = new List<string>();
            foreach (var (line, a, b) in SelectedRanges(s))
            {
                var t = line.TextOf(a, b);
                if (t.Length > 0) parts.Add(t);
            }
            return string.Join(Environment.NewLine, parts);
        }
    }

    private (int Line, int Unit)? HitText(int page, Point pt, bool loose)
    {
        var lines = LinesOf(page);
        int best = -1;
        double bestScore = double.MaxValue;
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            double slack = 0.25 * l.Size;
            // Vertical slack is a quarter of the line's size and horizontal slack is a full size,
            // so a point just outside the glyph box still hits. With loose off, only points inside
            // both margins count.
            double vOut = pt.Y < l.Top - slack ? l.Top - slack - pt.Y : pt.Y > l.Bottom + slack ? pt.Y - l.Bottom - slack : 0;
            double hOut = pt.X < l.Left - l.Size ? l.Left - l.Size - pt.X : pt.X > l.Right + l.Size ? pt.X - l.Right - l.Size : 0;
            if (!loose && (vOut > 0 || hOut > 0)) continue;
            // Example: a point 2 beyond the vertical slack and 6 beyond the horizontal slack
            // scores 2*4+6 = 14.
            var score = vOut * 4 + hOut;  // vertical distance dominates
            if (score < bestScore) { bestScore = score; best = i; }
        }
        if (best < 0) return null;
        int unit = lines[best].UnitAt(pt.X);
        // A line can be the best match and still give no unit; then there is no hit at all.
        return unit < 0 ? null : (best, unit);
    }

    private void StartTextSelection(int page, Point pt, int clicks)
    {
        if (HitText(page, pt, false) is not { } hit)
        {
            // A press off any text clears the selection and its highlight.
            _selection = null; _selectionRects.Clear(); if (ViewOf(page) is { } clr) RefreshOverlay(clr);
            SelectionChanged?.Invoke(); return;
        }
        _selection = new TextSelection(page, hit.Line, hit.Unit, hit.Line, hit.Unit);
        // Two clicks select a word, three or more select the whole line.
        if (clicks >= 2) { SelectWordAround(page, hit.Line, hit.Unit, clicks >= 3); }
        _drag = Drag.SelectText;
        // Capture keeps drag events coming when the pointer leaves the surface.
        _surface.CaptureMouse();
        UpdateSelectionRects();
    }

    private void SelectWordAround(int page, int line, int unit, bool wholeLine)
    {
        var l = LinesOf(page)[line];
        int a = unit, b = unit;
        if (wholeLine) { a = 0; b = l.Visual.Count - 1; }
        else
        {
            while (a > 0 && !l.Visual[a - 1].IsSpace) a--;
            while (b < l.Visual.Count - 1 && !l.Visual[b + 1].IsSpace) b++;
        }
        // RTL lines anchor at the higher visual index
        _selection = l.RightToLeft ? new TextSelection(page, line, b, line, a) : new TextSelection(page, line, a, line, b);
    }

    private void ExtendTextSelection(Point pt)
    {
        if (_selection is not { } sel) return;
        // Loose hit-testing lets a drag past the text still move the end to the nearest line.
        if (HitText(sel.Page, pt, loose: true) is not { } hit) return;
        // An unchanged end skips the rebuild, overlay refresh and SelectionChanged event.
        if (hit.Line == sel.EndLine && hit.Unit == sel.EndUnit) return;
        _selection = sel with { EndLine = hit.Line, EndUnit = hit.Unit };
        UpdateSelectionRects();
    }

    /// <summary>One range per selected line: partial first/last lines, full middle lines,
    /// each taken in its line's text direction.</summary>
    private List<(Core.Text.TextLine Line, int Start, int End)> SelectedRanges(TextSelection s)
    {
        var lines = LinesOf(s.Page);
        var ranges = new List<(Core.Text.TextLine Line, int Start, int End)>();
        if (s.StartLine >= lines.Count || s.EndLine >= lines.Count) return ranges;
        int aL = s.StartLine, aU = s.StartUnit, bL = s.EndLine, bU = s.EndUnit;
        // Normalize so aL is the upper line, swapping units with their lines, so the loop below
        // always runs top to bottom.
        if (aL > bL) (aL, bL, aU, bU) = (bL, aL, bU, aU);
        if (aL == bL) { ranges.Add((lines[aL], Math.Min(aU, bU), Math.Max(aU, bU))); return ranges; }
        // middle lines only when they overlap the horizontal extent of the first and last lines
        var first = lines[aL];
        var end = lines[bL];
        // The band is widened by the first line's size on each side, so a middle line from another
        // column is skipped.
        double lo = Math.Min(first.Left, end.Left) - first.Size, hi = Math.Max(first.Right, end.Right) + first.Size;
        for (int i = aL; i <= bL; i++)
        {
            var l = lines[i];
            if (i != aL && i != bL && (l.Right < lo || l.Left > hi)) continue;
            int last = l.Visual.Count - 1;
            // In a right-to-left line the start anchor sits at the higher visual index, so the
            // first line runs from 0 to aU.
            if (i == aL) ranges.Add(l.RightToLeft ? (l, 0, aU) : (l, aU, last));
            else if (i == bL) ranges.Add(l.RightToLeft ? (l, bU, last) : (l, 0, bU));
            else ranges.Add((l, 0, last));
        }
        return ranges;
    }

    private void UpdateSelectionRects()
    {
        _selectionRects.Clear();
        if (_selection is { } s)
        {
            foreach (var (line, a, b) in SelectedRanges(s))
            {
                var band = line.BandOf(a, b);
                // Bands 0.2 wide or less are not drawn.
                if (band.W > 0.2) _selectionRects.Add(band);
            }
            if (ViewOf(s.Page) is { } pv) RefreshOverlay(pv);
        }
        // Raised even when there is no selection, so listeners see the clear.
        SelectionChanged?.Invoke();
    }

    public void SelectAllText(int page)
    {
        var lines = LinesOf(page);
        if (lines.Count == 0) return;
        var top = lines[0];
        var bottom = lines[^1];
        // Anchors at the visual start of the top line and the visual end of the bottom line, each
        // in its own direction.
        _selection = new TextSelection(page, 0, top.RightToLeft ? top.Visual.Count - 1 : 0,
                                       lines.Count - 1, bottom.RightToLeft ? 0 : bottom.Visual.Count - 1);
        UpdateSelectionRects();
    }

    // ---- annotations ------------------------------------------------------

    /// <summary>Note colors: a localization key and its opaque color each.</summary>
    public static readonly (string Key, Rgba Color)[] NoteColors =
    [
        ("Color.Yellow", new Rgba(0xFF, 0xC4, 0x00, 0xFF)),
        ("Color.Green", new Rgba(0x2E, 0xAA, 0x5A, 0xFF)),
        ("Color.Blue", new Rgba(0x23, 0x64, 0xF0, 0xFF)),
        ("Color.Red", new Rgba(0xDC, 0x3C, 0x28, 0xFF)),
        ("Color.Purple", new Rgba(0x8C, 0x50, 0xD2, 0xFF)),
    ];

    private static readonly double[] Steps = [0.10, 0.25, 0.33, 0.50, 0.67, 0.75, 0.90, 1.0, 1.10, 1.25, 1.50, 1.75,
        2.0, 2.50, 3.0, 4.0, 5.0, 6.0, 8.0, 10.0, 12.0, 16.0];

    private enum Drag { None, Pan, SelectText, MoveStamp, ResizeStamp, RotateStamp, Shape, Ink, MoveObject, ResizeObject, Marquee, MoveNote }
}
