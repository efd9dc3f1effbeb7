using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls;
using PrileLia.Core.Pdfium;
using PrileLia.App.Services;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;

namespace PrileLia.App.Viewer;

public sealed partial class PdfViewer
{
    // ============================================================
    //  Text editing (in place, Acrobat style)
    // ============================================================

    #region Editor

    /// <summary>Closes the inline editor, applying its content to the document — an existing text block is replaced, a new one added.</summary>
    public void CommitEditor()
    {
        if (_editor is null || _editorTarget is not (var pg, var box, var block) || Session is null)
        {
            CancelEditor();
            return;
        }
        // Trailing spaces and newlines are dropped. Whitespace-only text on a new block adds
        // nothing, but an existing block is still replaced with empty text.
        var content = _editor.Text.TrimEnd();
        var family = _editor.FontFamily.Source;
        double size = _editor.FontSize;
        bool bold = _editor.FontWeight == FontWeights.Bold;
        bool italic = _editor.FontStyle == FontStyles.Italic;
        var color = _editor.Foreground is SolidColorBrush b
            ? new Rgba(b.Color.R, b.Color.G, b.Color.B, b.Color.A)
            : Rgba.Black;
        bool rtlEditor = _editor.FlowDirection == FlowDirection.RightToLeft;

        // Every editor value is read above this line, so it is still available after the editor is
        // closed here.
        CancelEditor();

        // For an existing block, any change replaces it, including emptying it.
        if (block is not null)
        {
            if (content == block.Text)
                return;                                          // nothing changed
            var spec = new TextSpec
            {
                Text = content, FontFamily = family, Size = size,
                Bold = bold, Italic = italic, Color = color,
                RightToLeft = block.RightToLeft && TextLayout.ContainsRtl(content) ? true : null,
            };
            Session.Mutate(Loc.T("Undo.EditText"), d => PageObjects.ReplaceBlock(d, block, spec), new[] { pg });
            _blocksCache.Remove(pg);
            return;
        }

        if (content.Length == 0)
            return;

        bool rtl = rtlEditor;                                    // Arabic editor → shaped
        var spec2 = new TextSpec
        {
            Text = content, FontFamily = family, Size = size,
            Bold = bold, Italic = italic, Color = color,
            Align = TextAlign.Left,
            RightToLeft = rtl && TextLayout.ContainsRtl(content) ? true : null,
        };
        var layout = TextLayout.Layout(spec2);

        // The box was a click point: anchor at its left edge going down (RTL → at its right edge).
        var p = box;
        double x = layout.RightToLeft ? p.Right - layout.Width : p.X;
        double y = p.Y;

        // This uses the first 12 of the GUID's 32 hex digits ("N" format has no dashes).
        var id = System.Guid.NewGuid().ToString("N")[..12];
        Session.Mutate(Loc.T("Undo.AddText"), d =>
        {
            var w = new PdfTextWriter(d, pg);
            w.Add(layout, x, y, 1, false, null, id);
            w.Commit();
        }, new[] { pg });
        _blocksCache.Remove(pg);
        Tool = ViewerTool.EditObjects;
        // The new text is selected for object editing, using its laid-out box at the placed
        // position.
        ReselectNear(pg, new DisplayRect(x, y, layout.Width, layout.Height));
        Status?.Invoke(Loc.T("Status.TextItemHint"));
    }

    public void ApplyTextStyle(string? font = null, double? size = null, Rgba? color = null, bool? bold = null)
    {
        if (font is not null) TextFont = font;              // the style applies to the next text even outside the editor
        if (size is not null) TextSize = size.Value;
        if (color is not null) TextColor = color.Value;
        // Bold has no default counterpart, so it only affects an open editor.
        if (_editor is null)
            return;
        if (font is not null) _editor.FontFamily = new FontFamily(font);
        if (size is not null) _editor.FontSize = size.Value;
        if (color is not null) _editor.Foreground = Brush(color.Value);
        if (bold is not null) _editor.FontWeight = bold.Value ? FontWeights.Bold : FontWeights.Normal;
    }

    #endregion

    // ============================================================
    //  Edit objects (post-generation text editing, Acrobat-style)
    // ============================================================

    #region Edit objects

    public PageItem? SelectedItem => _multi.Count > 0 ? null : _selectedItem;
    public IReadOnlyList<PageItem> SelectedItems => _multi.Count > 0 ? (IReadOnlyList<PageItem>)_multi
        : _selectedItem is { } s ? new[] { s } : Array.Empty<PageItem>();

    /// <summary>
    /// This is 5 screen pixels in page units, but never less than 1.5. Scale 2 gives 2.5; Scale 5
    /// gives 1, raised to 1.5.
    /// </summary>
    private double HitTolerance => Math.Max(1.5, 5 / Scale);

    private IReadOnlyList<PageItem> ItemsOf(int page)
    {
        if (Session is null)
            return Array.Empty<PageItem>();
        if (!_itemsCache.TryGetValue(page, out var items))
        {
            // A failed read is cached as an empty list. It is not retried until this page's cache
            // entry is removed.
            try { items = PageObjects.GetItems(Session.Doc, page); }
            catch { items = Array.Empty<PageItem>(); }
            _itemsCache[page] = items;
        }
        return items;
    }

    /// <summary>Same page and same handles — items come recomputed as fresh records, so we compare by content.</summary>
    private static bool Same(PageItem a, PageItem b)
        => a.Page == b.Page && a.Objects.SequenceEqual(b.Objects);

    private bool IsSelected(PageItem i) => _multi.Count > 0
        ? _multi.Any(m => Same(m, i))
        : _selectedItem is not null && Same(_selectedItem, i);

    private void SelectItem(PageItem? item)
    {
        _multi.Clear();
        _selectedItem = item;
        foreach (var v in _views.Values)
            RefreshOverlay(v);
        SelectionChanged?.Invoke();
        if (item is not null)
            Status?.Invoke(Loc.T(item.Kind == PageItemKind.Text ? "Status.TextItemHint" : "Status.ItemHint"));
    }

    /// <summary>Select several items on the same page (rubber band, select all or modifier click).</summary>
    private void SelectItems(int page, IReadOnlyList<PageItem> items)
    {
        if (items.Count <= 1)
        {
            SelectItem(items.FirstOrDefault());
            return;
        }
        _multi.Clear();
        _multi.AddRange(items);
        DisplayRect box = PageText.Union(items.Select(i => i.Box));
        // Combined synthetic item: its handles span the group.
        _selectedItem = new PageItem(page, PageItemKind.Image,
            items.SelectMany(i => i.Objects).Distinct().ToList(), box, null, true);
        foreach (var v in _views.Values)
            RefreshOverlay(v);
        SelectionChanged?.Invoke();
        Status?.Invoke(Loc.F("Props.ItemsSelected", items.Count) + " · " + Loc.T("Status.ItemsHint"));
    }

    /// <summary>Switches to object editing and selects the item under the given point.</summary>
    public void EnterEditPdf(int page, Point pt)
    {
        Tool = ViewerTool.EditObjects;
        var hit = PageObjects.HitItem(ItemsOf(page), pt.X, pt.Y, HitTolerance);
        if (hit is not null)
            SelectItem(hit);
        else
            Status?.Invoke(Loc.T("Props.EditObjectsHint"));
    }

    public void SelectAllItems(int page)
    {
        if (Session is null || page < 0 || page >= Session.PageCount)
            return;
        var g = Session.Pages[page];
        Tool = ViewerTool.EditObjects;
        SelectItems(page, ItemsOf(page)
            .Where(i => i.Box.W < g.Width * 0.9 || i.Box.H < g.Height * 0.9)   // not the background
            .ToList());
    }

    private void SelectNextItem(bool back)
    {
        int page = _selectedItem?.Page ?? CurrentPage;
        // Items are grouped into 6-unit rows and then ordered left to right. Tops at Y 100 and 102
        // both round to band 17, so they count as one line.
        var list = ItemsOf(page).OrderBy(i => System.Math.Round(i.Box.Y / 6)).ThenBy(i => i.Box.X).ToList();
        if (list.Count == 0)
            return;
        int idx = _selectedItem is null || _multi.Count > 0 ? -1 : list.FindIndex(i => Same(i, _selectedItem));
        // Selection wraps around. With 5 items, going back from index 0 gives (0 − 1 + 5) % 5 = 4.
        // With no single selection, it starts from the last item (back) or the first.
        idx = idx < 0 ? (back ? list.Count - 1 : 0) : (idx + (back ? -1 : 1) + list.Count) % list.Count;
        SelectItem(list[idx]);
        Reveal(page, list[idx].Box);
    }

    public void EditSelectedText()
    {
        if (SelectedItem is not { Block: { } block } item)
            return;
        SelectItem(null);
        OpenEditor(item.Page, block.Box, block);
    }

    private bool ObjectsDown(int page, Point pt, MouseButtonEventArgs e)
    {
        _editOnClick = false;
        var mods = Keyboard.Modifiers;
        bool cycle = (mods & ModifierKeys.Alt) != 0;
        bool keepGroup = (mods & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;

        // 1) Handle of the selected item.
        if (e.OriginalSource is FrameworkElement hel && hel.Tag is string h &&
            h.StartsWith("resize:") && _multi.Count == 0 && _selectedItem is { Page: var pg2 } && pg2 == page)
        {
            // This strips the 7-character "resize:" prefix. The remaining letters ('n', 'w') pick
            // the moving sides below.
            _itemHandle = h[7..];
            BeginItemDrag(Drag.ResizeObject);
            return true;
        }

        var hits = PageObjects.ItemsAt(ItemsOf(page), pt.X, pt.Y, HitTolerance);

        // Click inside an already-selected group (without modifiers) keeps the group and drags it.
        if (!keepGroup && !cycle && _multi.Count > 0 && _selectedItem!.Page == page && hits.Any(IsSelected))
        {
            BeginItemDrag(Drag.MoveObject);
            return true;
        }

        // Empty area: deselect + marquee.
        if (hits.Count == 0)
        {
            if (!keepGroup)
                SelectItem(null);
            _marqueeStart = pt;
            _marquee = null;
            _drag = Drag.Marquee;
            _surface.CaptureMouse();
            return true;
        }

        var item = hits[0];
        if (cycle && _multi.Count == 0 && _selectedItem is not null && hits.Count > 1)
        {
            // If the current item isn't under the cursor, the first hit is kept instead of
            // cycling.
            int i = hits.ToList().FindIndex(u => Same(u, _selectedItem));
            if (i >= 0)
                item = hits[(i + 1) % hits.Count];  // cycle through stacked items
        }

        if (keepGroup)
        {
            var list = SelectedItems.Where(s => s.Page == page).ToList();
            int at = list.FindIndex(s => Same(s, item));
            if (at >= 0)
                list.RemoveAt(at);     // ctrl on a selected group → take it out, ctrl again → back in
            else
                list.Add(item);
            SelectItems(page, list);
            // Toggling can leave an empty selection, and then there is nothing to drag.
            if (_selectedItem is not null)
                BeginItemDrag(Drag.MoveObject);   // drag the whole group at once, like Acrobat
            return true;
        }

        if (e.ClickCount >= 2 && item.Block is not null)
        {
            // Only a double click opens the editor — a single click just selects and drags the text.
            SelectItem(null);
            OpenEditor(page, item.Block.Box, item.Block);
            return true;
        }

        // _editOnClick is cleared once the pointer really moves. ObjectsUp opens the editor only
        // after a click without travel.
        if (!(_multi.Count == 0 && _selectedItem is not null && Same(_selectedItem, item)))
            SelectItem(item);                  // a different item is selected → select it here too
        else if (item.Block is not null)
            _editOnClick = true;               // single click on an already-selected text: enter it when released
        BeginItemDrag(Drag.MoveObject);
        return true;
    }

    private void BeginItemDrag(Drag kind)
    {
        // This box stays fixed for the whole gesture. Every move or resize is measured from it,
        // and ObjectsUp restores it on a plain click.
        _itemBoxBefore = _selectedItem!.Box;
        _dragSnapshot = null;                 // taken lazily on the first real move
        _guideX = _guideY = null;
        _drag = kind;
        _surface.CaptureMouse();
    }

    /// <summary>Live move/resize of the selected item, or the rubber band while it is drawn.</summary>
    private void ObjectsMove(Point p)
    {
        if (_drag == Drag.Marquee)
        {
            var origin = _marqueeStart;
            _marquee = new DisplayRect(Math.Min(origin.X, p.X), Math.Min(origin.Y, p.Y),
                Math.Abs(p.X - origin.X), Math.Abs(p.Y - origin.Y));
            if (ViewOf(_dragPage) is { } mv) RefreshOverlay(mv);
            return;
        }
        if (_selectedItem is not { } item)
            return;
        var start = ToPagePoint(_dragPage, _dragStart);
        // Cursor travel in page units is converted to screen pixels. Under 2 px is ignored until a
        // snapshot exists, so a click on an item doesn't nudge it.
        if ((p - start).Length * Scale < 2 && _dragSnapshot is null)
            return;                                   // a couple of pixels of jitter isn't a move
        _editOnClick = false;
        var pg = Session!.Pages[item.Page];
        var orig = _itemBoxBefore;
        _guideX = _guideY = null;

        DisplayRect box;
        if (_drag == Drag.MoveObject)
        {
            // The box is always rebuilt from the box at gesture start plus the total cursor
            // offset. Offsets are never added on top of the previous frame, so repeated moves
            // cannot drift.
            box = orig with { X = orig.X + p.X - start.X, Y = orig.Y + p.Y - start.Y };
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                box = Snap(item.Page, box);
        }
        else
        {
            // Resize: the opposite corner is fixed; dragged corner follows the cursor.
            if (item.Kind == PageItemKind.Text)
            {
                double left = orig.X, right = orig.Right;
                if (_itemHandle!.Contains('w'))
                    left = Math.Min(p.X, right - 20);
                else
                    right = Math.Max(p.X, left + 20);
                box = new DisplayRect(left, orig.Y, right - left, orig.H);
            }
            else
            {
                // Operator precedence makes this (Kind == Form) XOR Shift: forms keep their aspect
                // ratio by default and Shift frees them, while other items are free by default and
                // Shift locks the ratio.
                bool keepRatio = item.Kind == PageItemKind.Form ^ (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                double fx = _itemHandle!.Contains('w') ? orig.Right : orig.X;
                double fy = _itemHandle.Contains('n') ? orig.Bottom : orig.Y;
                // Each side is at least 4 units. With a locked ratio, a 100×50 box dragged to w =
                // 60 gets h = 60 × 50 / 100 = 30.
                double w = Math.Max(4, Math.Abs(p.X - fx)), h = Math.Max(4, Math.Abs(p.Y - fy));
                if (keepRatio)
                    h = w * orig.H / Math.Max(0.01, orig.W);
                box = new DisplayRect(_itemHandle.Contains('w') ? fx - w : fx,
                                      _itemHandle.Contains('n') ? fy - h : fy, w, h);
            }
        }

        // One snapshot for the whole gesture: the rendering of the original spot.
        _dragSnapshot ??= _drag == Drag.ResizeObject && item.Kind == PageItemKind.Text
            ? null
            : Snapshot(item.Page, orig);
        _selectedItem = item with { Box = PlacementPlanner.Clamp(box, pg.Width, pg.Height) };
        if (ViewOf(item.Page) is { } v)
            RefreshOverlay(v);
    }

    private DisplayRect Snap(int page, DisplayRect r)
    {
        var pg = Session!.Pages[page];
        // The snap reach is 6 screen pixels, expressed in page units.
        double reach = 6 / Scale;
        var movingIds = _selectedItem!.Objects.ToHashSet();   // the dragged object's own boxes aren't targets

        // The page's centre lines are always snap candidates, even on an empty page.
        var vt = new List<double> { pg.Width / 2f };
        var hz = new List<double> { pg.Height / 2f };
        foreach (var it in ItemsOf(page))
        {
            if (it.Objects.Any(movingIds.Contains))
                continue;
            if (it.Box.W >= pg.Width * 0.9 && it.Box.H >= pg.Height * 0.9)
                continue;                                      // backgrounds don't carry useful edges
            vt.Add(it.Box.X);
            vt.Add(it.Box.Right);
            vt.Add(it.Box.X + it.Box.W / 2);
            hz.Add(it.Box.Y);
            hz.Add(it.Box.Bottom);
            hz.Add(it.Box.Y + it.Box.H / 2);
        }

        var guide = new SnapHit();
        guide.reach = reach;
        // X is snapped and applied before Y is tested. The same guide state is passed to both
        // calls.
        if (Snap(new[] { r.X, r.Right, r.X + r.W / 2 }, vt, ref guide) is var (dx, gx))
        {
            r = r with { X = r.X + dx };
            _guideX = gx;
        }
        if (Snap(new[] { r.Y, r.Bottom, r.Y + r.H / 2 }, hz, ref guide) is var (dy, gy))
        {
            r = r with { Y = r.Y + dy };
            _guideY = gy;
        }
        return r;
    }

    private ImageSource? Snapshot(int page, DisplayRect box)
    {
        try
        {
            if (ViewOf(page)?.Bitmap is not { } bmp || Session is null)
                return null;
            double sx = bmp.PixelWidth / Session.Pages[page].Width;
            int x = (int)Math.Floor(Math.Max(0, box.X) * sx), y = (int)Math.Floor(Math.Max(0, box.Y) * sx);
            // Negative origins are clamped to 0. One extra pixel after rounding up covers a
            // partial far edge, and the size is cut to the bitmap bounds.
            int w = Math.Min(bmp.PixelWidth - x, (int)Math.Ceiling(box.W * sx) + 1);
            int h = Math.Min(bmp.PixelHeight - y, (int)Math.Ceiling(box.H * sx) + 1);
            if (w <= 0 || h <= 0)
                return null;
            var c = new CroppedBitmap(bmp, new Int32Rect(x, y, w, h));
            // Freezing makes the cropped bitmap immutable, so it can be reused on every redraw of
            // the gesture.
            c.Freeze();
            return c;
        }
        catch { return null; }
    }

    private void ObjectsUp(Point sp)
    {
        _guideX = _guideY = null;
        _dragSnapshot = null;
        if (_selectedItem is not { } item || Session is null)
            return;
        // Less than 2 units of travel, or a box that ends where it began, counts as a click: the
        // live box is put back exactly.
        if ((sp - _dragStart).Length < 2 || item.Box == _itemBoxBefore)
        {
            _selectedItem = item with { Box = _itemBoxBefore };   // click without a real move
            if (ViewOf(item.Page) is { } v)
                RefreshOverlay(v);
            if (_editOnClick)
                EditSelectedText();   // deferred entry for the already-selected item
            return;
        }
        ApplyItemBox(item, _itemBoxBefore, item.Box);
    }

    /// <summary>Rubber-band select: everything mostly inside the rectangle.</summary>
    internal void FinishMarquee()
    {
        var box = _marquee;
        _marquee = null;
        int page = _dragPage;
        // A band narrower or shorter than 3 screen pixels selects nothing.
        if (box is { } r && r.W * Scale > 3 && r.H * Scale > 3)
        {
            var pg = Session!.Pages[page];
            var hits = ItemsOf(page).Where(i => (i.Box.W < pg.Width * 0.9 || i.Box.H < pg.Height * 0.9)
                && Overlap(i.Box, r) >= 0.6 * Math.Max(0.01, i.Box.W * i.Box.H)).ToList();
            if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0)
                hits = SelectedItems.Where(s => s.Page == page).Concat(hits.Where(p => !IsSelected(p))).ToList();
            SelectItems(page, hits);
        }
        if (ViewOf(page) is { } v)
            RefreshOverlay(v);
    }

    #endregion
}
