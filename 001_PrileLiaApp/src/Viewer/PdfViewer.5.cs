using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrileLia.App.Services;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;

namespace PrileLia.App.Viewer;

public sealed partial class PdfViewer : Grid
{
    private void ObjectsHover(int page, Point pt)
    {
        var item = PageObjects.HitItem(ItemsOf(page), pt.X, pt.Y, HitTolerance);
        // The I-beam shows only over text that is already the sole selection. Null restores the
        // default cursor.
        Cursor = item == null
            ? null
            : item.Block != null && IsSelected(item) && _multi.Count == 0
                ? Cursors.IBeam
                : Cursors.SizeAll;
        // An unchanged hover returns early, so the overlay is not rebuilt on every pointer move.
        if (item != null && _hoverItem != null && Same(item, _hoverItem))
        {
            return;
        }
        // The overlay is also left alone when nothing was or is hovered.
        if (item == null && _hoverItem == null)
        {
            return;
        }
        _hoverItem = item;
        var view = ViewOf(page);
        if (view != null)
        {
            RefreshOverlay(view);
        }
    }

    /// <summary>
    /// Re-selects whatever is now drawn where the edited object went, so a failure does not
    /// leave a second, stale highlight: the view re-reads the items read from the page, and the
    /// old <see cref="PageItem"/> references would point at the old place.
    /// </summary>
    private void ReselectNear(int page, DisplayRect box)
    {
        // The cache is dropped first so `ItemsOf` re-reads the edited page rather than returning
        // the items from before the edit.
        _itemsCache.Remove(page);
        _multi.Clear();
        _selectedItem = BestAt(ItemsOf(page), box);
        var view = ViewOf(page);
        if (view != null)
        {
            RefreshOverlay(view);
        }
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Selects the items now found at a set of boxes, so a moved selection keeps its
    /// members instead of collapsing to one.
    /// </summary>
    private void ReselectMany(int page, IReadOnlyList<DisplayRect> boxes)
    {
        _itemsCache.Remove(page);
        var items = ItemsOf(page);
        var picked = new List<PageItem>();
        foreach (var box in boxes)
        {
            var hit = BestAt(items, box);
            // Two boxes that resolve to the same item add it only once.
            if (hit != null && !picked.Any(p => Same(p, hit)))
            {
                picked.Add(hit);
            }
        }
        SelectItems(page, picked);
    }

    /// <summary>
    /// Picks the item a box most plausibly still is, so a move or resize keeps the selection
    /// on it. Ranked by how much of the box it covers and how close its own size is: pdfium
    /// often reports two objects nearly on top of each other (text drawn once to fill and once
    /// not), and a bare nearest-centre pick then keeps selecting the stale one.
    /// </summary>
    private static PageItem? BestAt(IReadOnlyList<PageItem> items, DisplayRect box)
    {
        // The order ranks and the filter accepts: the best-ranked item that covers more than 30%
        // of the box wins, even if a higher-scored item fails that test. For example, a 100×20 box
        // (area 2000) needs an overlap above 600. An exact match scores 2000. A zero-area box
        // overlaps nothing and selects nothing.
        return items
            .OrderByDescending(i => Overlap(i.Box, box) - 0.25 * Math.Abs((i.Box.W * i.Box.H) - (box.W * box.H)))
            .FirstOrDefault(i => Overlap(i.Box, box) > 0.3 * Math.Max(1, box.W * box.H));
    }

    /// <summary>Area two rectangles share, in user-space units.</summary>
    private static double Overlap(DisplayRect a, DisplayRect b)
    {
        var w = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        var h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        return w <= 0 || h <= 0 ? 0 : w * h;
    }

    /// <summary>Deletes the selected item from its page.</summary>
    public bool DeleteSelectedItem()
    {
        var item = _selectedItem;
        if (item == null || Session == null)
        {
            return false;
        }
        // Page and objects are taken from the captured item, not the field, which is cleared right
        // after.
        Session.Mutate(Loc.T("Undo.DeleteObject"), d => PageObjects.RemoveObjects(d, item.Page, item.Objects), [item.Page]);
        _selectedItem = null;
        _multi.Clear();
        _itemsCache.Remove(item.Page);
        SelectionChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Re-draws the selected text with a new font, size or colour, keeping its place.
    /// </summary>
    public void RestyleSelectedText(string? font = null, double? size = null, Rgba? color = null, bool? bold = null)
    {
        if (SelectedItem is not { } item || item.Block is not { } block || Session == null)
        {
            return;
        }
        var spec = new TextSpec
        {
            Text = block.Text,
            FontFamily = font ?? block.FontFamily,
            Size = size ?? block.FontSize,
            Bold = bold ?? block.Bold,
            Italic = block.Italic,
            Color = color ?? block.Color,
            RightToLeft = block.RightToLeft ? true : null,
        };
        // No undo entry is made when nothing visible changes. Size differences under 0.01 count as
        // equal, and Italic is never altered here.
        if (spec.FontFamily == block.FontFamily && Math.Abs(spec.Size - block.FontSize) < 0.01
            && spec.Color == block.Color && spec.Bold == block.Bold)
        {
            return;
        }
        Session.Mutate(Loc.T("Undo.EditText"), d => PageObjects.ReplaceBlock(d, block, spec), [item.Page]);
        // Text blocks are cached separately from items. `ReselectNear` clears the item cache, but
        // not this one.
        _blocksCache.Remove(item.Page);
        ReselectNear(item.Page, block.Box);
    }

    /// <summary>
    /// Moves the selected object with the arrow keys: one point at a time, ten with Shift.
    /// </summary>
    private bool NudgeSelectedItem(Key key)
    {
        var item = _selectedItem;
        if (item == null)
        {
            return false;
        }
        // Steps are in page units: 1, or 10 with Shift.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10.0 : 1.0;
        var before = item.Box;
        // Keys other than the four arrows give a zero offset.
        var after = item.Box with
        {
            X = item.Box.X + (key == Key.Right ? step : key == Key.Left ? -step : 0),
            Y = item.Box.Y + (key == Key.Down ? step : key == Key.Up ? -step : 0),
        };
        ApplyItemBox(item, before, after);
        return true;
    }

    /// <summary>Commits a move or resize of an object or selection to the document.</summary>
    /// <remarks>
    /// A text block whose width changed is re-drawn into the new box; everything else is
    /// transformed in place.
    /// </remarks>
    private void ApplyItemBox(PageItem it, DisplayRect before, DisplayRect after)
    {
        if (Session == null)
        {
            return;
        }
        var page = it.Page;
        // In a group, only the offset of the drag is applied; any change of size in `after` is
        // ignored.
        if (_multi.Count > 0)
        {
            // Copied before the edit, because reselection replaces the selection and the old boxes
            // are still needed to find the moved members.
            var picks = _multi.ToList();
            var dx = after.X - before.X;
            var dy = after.Y - before.Y;
            var objects = it.Objects;
            Session.Mutate(Loc.T("Undo.MoveObject"), d =>
                PageObjects.TransformObjects(d, page, objects, before, before with { X = before.X + dx, Y = before.Y + dy }),
                [page]);
            // Pdfium reports the same objects after they move, so matching by identity would
            // keep pointing at the old rectangles; the moved picks are re-derived instead.
            ReselectMany(page, picks.Select(m => m.Box with { X = m.Box.X + dx, Y = m.Box.Y + dy }).ToList());
            return;
        }

        // Only a width change of more than half a unit reflows text. A height-only change or a
        // tiny width change falls through and scales the glyphs in place.
        if (it.Block is { } block && Math.Abs(after.W - before.W) > 0.5)
        {
            var spec = new TextSpec
            {
                Text = block.Text,
                FontFamily = block.FontFamily,
                Size = block.FontSize,
                Bold = block.Bold,
                Italic = block.Italic,
                Color = block.Color,
                RightToLeft = block.RightToLeft ? true : null,
            };
            Session.Mutate(
                Loc.T("Undo.ResizeObject"),
                d => PageObjects.ReplaceBlock(d, block, spec, after),
                [page]);
        }
        else
        {
            var objects = it.Objects;
            // The undo label follows the width alone, so a height-only resize is recorded as a
            // move.
            Session.Mutate(Loc.T(Math.Abs(after.W - before.W) > 0.5 ? "Undo.ResizeObject" : "Undo.MoveObject"), d =>
                PageObjects.TransformObjects(d, page, objects, before, after),
                [page]);
        }
        ReselectNear(page, after);
    }

    /// <summary>
    /// Draws the object-editing overlay of a page: pickable items, the dragged object, hover,
    /// selection, guide lines and the rubber band.
    /// </summary>
    private void AddItemOverlay(Canvas o, int page)
    {
        if (Tool != ViewerTool.EditObjects)
        {
            return;
        }
        // Overlay shapes are in page units scaled by the zoom, so 1/Scale stays one screen unit
        // wide at any zoom. At Scale 2 it is 0.5.
        var thin = 1.0 / Scale;
        var accent = (Brush)FindResource("NorneriaAccentBrush");
        // This colour is used when the accent resource is not a solid brush.
        var accentColor = accent is SolidColorBrush sb ? sb.Color : Color.FromRgb(0x23, 0x40, 0xF0);

        // Outline the text and image items on the page, so what can be picked up is visible.
        var live = _drag is Drag.MoveObject or Drag.Resize && _dragSnapshot != null && _selectedItem?.Page == page;
        if (!live)
        {
            var tint = new SolidColorBrush(Color.FromArgb(90, accentColor.R, accentColor.G, accentColor.B));
            foreach (var it in ItemsOf(page))
            {
                // Only text and image items are outlined. Selected ones get their own chrome
                // below.
                if (it.Kind is PageItemKind.Text or PageItemKind.Image && !IsSelected(it))
                {
                    // The outline is padded 2 on each side so the dashes sit outside the object's
                    // edge.
                    Add(o, new System.Windows.Shapes.Rectangle
                    {
                        Width = it.Box.W + 4, Height = it.Box.H + 4,
                        Stroke = tint, StrokeThickness = thin,
                        StrokeDashArray = [2, 3], IsHitTestVisible = false,
                    }, it.Box.X - 2, it.Box.Y - 2);
                }
            }
        }

        // Object editing works on a snapshot of the rendered object, drawn where it now is:
        // the page bitmap cannot be repainted per frame, but the object's own pixels can be
        // moved and stretched, which reads as the object moving.
        if (live)
        {
            var it = _selectedItem!;
            if (_drag == Drag.MoveObject)
            {
                // The original footprint is painted out, so only the moved object remains.
                Add(o, new System.Windows.Shapes.Rectangle
                {
                    Width = _itemBoxBefore.W, Height = _itemBoxBefore.H,
                    Fill = Brushes.White, Opacity = 0.7, IsHitTestVisible = false,
                }, _itemBoxBefore.X, _itemBoxBefore.Y);
            }
            var image = new System.Windows.Controls.Image
            {
                Source = _dragSnapshot,
                Width = it.Box.W,
                Height = it.Box.H,
                Stretch = Stretch.Fill,
                Opacity = 0.9,
                IsHitTestVisible = false,
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            Add(o, image, it.Box.X, it.Box.Y);
        }

        // Hover feedback for the item the pointer would grab.
        if (_hoverItem is { } h && h.Page == page && !IsSelected(h) && !live)
        {
            Add(o, new System.Windows.Shapes.Rectangle
            {
                Width = h.Box.W + 4, Height = h.Box.H + 4,
                Stroke = accent, StrokeThickness = thin,
                StrokeDashArray = [4, 3],
                Fill = new SolidColorBrush(Color.FromArgb(14, accentColor.R, accentColor.G, accentColor.B)),
                IsHitTestVisible = false,
            }, h.Box.X - 2, h.Box.Y - 2);
        }

        if (_selectedItem is { } sel && sel.Page == page)
        {
            if (_multi.Count > 0)
            {
                // The whole selection moves together, so the outlines shift with it.
                var dx = sel.Box.X - _itemBoxBefore.X;
                var dy = sel.Box.Y - _itemBoxBefore.Y;
                if (_drag != Drag.MoveObject)
                {
                    dx = dy = 0;
                }
                foreach (var m in _multi)
                {
                    Add(o, new System.Windows.Shapes.Rectangle
                    {
                        Width = m.Box.W + 2, Height = m.Box.H + 2,
                        Stroke = accent, StrokeThickness = thin, IsHitTestVisible = false,
                    }, m.Box.X - 1 + dx, m.Box.Y - 1 + dy);
                }
                Add(o, new System.Windows.Shapes.Rectangle
                {
                    Width = sel.Box.W + 8, Height = sel.Box.H + 8,
                    Stroke = accent, StrokeThickness = 1.5 * thin,
                    StrokeDashArray = [5, 3], IsHitTestVisible = false,
                }, sel.Box.X - 4, sel.Box.Y - 4);
            }
            else if (sel.Kind == PageItemKind.Text)
            {
                // Edges, not corners, carry the width handles: dragging one scales the block.
                AddTextChrome(o, sel.Box);
            }
            else
            {
                AddSelectionChrome(o, sel.Box, 0);
            }
        }

        // Where a guided move has snapped to the page's constraints.
        if (Session != null && (_selectedItem?.Page == page))
        {
            // Guides span the full page height and width.
            var pg = Session.Pages[page];
            var guide = new SolidColorBrush(Color.FromRgb(0xEC, 0x48, 0x99));

            if (_guideX is { } gx)
            {
                Add(o, new System.Windows.Shapes.Line
                {
                    X1 = gx, Y1 = 0, X2 = gx, Y2 = pg.Height,
                    Stroke = guide, StrokeThickness = thin, IsHitTestVisible = false,
                }, 0, 0);
            }
            if (_guideY is { } gy)
            {
                Add(o, new System.Windows.Shapes.Line
                {
                    X1 = 0, Y1 = gy, X2 = pg.Width, Y2 = gy,
                    Stroke = guide, StrokeThickness = thin, IsHitTestVisible = false,
                }, 0, 0);
            }
        }

        // The rubber band shows only on the page where the drag started.
        if (_marquee is { } band && _dragPage == page)
        {
            Add(o, new System.Windows.Shapes.Rectangle
            {
                Width = band.W, Height = band.H,
                Stroke = accent, StrokeThickness = thin,
                Fill = new SolidColorBrush(Color.FromArgb(28, accentColor.R, accentColor.G, accentColor.B)),
                IsHitTestVisible = false,
            }, band.X, band.Y);
        }
    }

    /// <summary>The same frame as a text editor, with an edge grip to scale the text.</summary>
    private void AddTextChrome(Canvas o, DisplayRect r)
    {
        var thin = 1.0 / Scale;
        var r9 = 9.0 / Scale;
        var accent = (Brush)FindResource("NorneriaAccentBrush");

        Add(o, new System.Windows.Shapes.Rectangle
        {
            Width = r.W + 6, Height = r.H + 6, Stroke = accent,
            StrokeThickness = 1.5 * thin, IsHitTestVisible = false,
        }, r.X - 3, r.Y - 3);

        // Only the sides carry a handle: dragging one widens the text and lets it wrap again.
        foreach (var (hx, tag) in new[] { (r.X - 3, "w"), (r.Right + 3, "e") })
        {
            // The tag names which edge the grip resizes.
            var h = new System.Windows.Shapes.Rectangle
            {
                Width = r9 * 0.8, Height = r9 * 1.6, RadiusX = 2 / Scale, RadiusY = 2 / Scale,
                Fill = Brushes.White, Stroke = accent, StrokeThickness = 1.5 * thin,
                Tag = "resize:" + tag, Cursor = Cursors.SizeWE,
            };
            // The grip is centred on the edge. It is r9×0.8 wide, so it is shifted by half of
            // that, and r9×1.6 tall, so its top sits r9×0.8 above the middle of the box.
            Add(o, h, hx - r9 * 0.4, r.Y + (r.H / 2) - (r9 * 0.8));
        }
    }

    /// <summary>Starts placing a picked image, shown as a ghost following the cursor.</summary>
    public void BeginAddImage()
    {
        var path = Dialogs.OpenImage();
        if (path == null)
        {
            return;
        }
        try
        {
            // On a failed load the message is shown and the tool stays as it was.
            _pendingImage = BgraImage.Load(path).Limit(3000);
        }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("Error.Title"), Loc.T("Stamp.BadImage") + "\n" + ex.Message);
            return;
        }
        // This is cleared so the cached bitmap of a previous stamp or image is not shown for the
        // new one.
        _ghostSource = null;
        Tool = ViewerTool.Image;
        Status?.Invoke(Loc.T("Status.PlaceImageHint"));
    }

    /// <summary>Shows the stamp or picked image under the cursor, on the hovered page.</summary>
    private void UpdateGhost(int page, Point pt)
    {
        if (Session == null)
        {
            return;
        }
        ImageSource? src = null;
        var size = new Size();
        if (Tool == ViewerTool.Stamp && StampAssetId is { } stampId
            && Session.StampImage(stampId) is { } img)
        {
            // The library width is in millimetres, with 40 mm used when the asset is not found.
            // The height keeps the image's aspect, and Max(1) avoids dividing by a zero width.
            var w = Units.MmToPt(AppServices.Library.Find(stampId)?.WidthMm ?? 40);
            size = new Size(w, w * img.Height / Math.Max(1, img.Width));
            // The bitmap is converted once per placement and reused while the ghost follows the
            // pointer.
            src = _ghostSource ??= Imaging.ToBitmap(img);
        }
        else if (Tool == ViewerTool.Image && _pendingImage is { } pending)
        {
            var g = Session.Pages[page];
            // Image pixels are taken as 150 dpi and converted to points, capped at half the page
            // width. A 1500×1000 image on a 612 pt wide page gives 720 pt, capped to 306 × 204.
            var w = Math.Min(g.Width * 0.5, pending.Width * 72.0 / 150);
            size = new Size(w, w * pending.Height / Math.Max(1, pending.Width));
            src = _ghostSource ??= Imaging.ToBitmap(pending);
        }

        if (src == null)
        {
            HideGhost();
            return;
        }

        _ghostSize = size;
        // A new ghost is built when the page changes or the old one has left its canvas.
        if (_ghost == null || _ghostPage != page || _ghost.Parent == null)
        {
            HideGhost();
            _ghost = new Border
            {
                Child = new System.Windows.Controls.Image { Source = src, Stretch = Stretch.Fill },
                Width = size.Width,
                Height = size.Height,
                Opacity = 0.62,
                IsHitTestVisible = false,
                BorderBrush = (Brush)FindResource("NorneriaAccentBrush"),
                BorderThickness = new Thickness(1 / Scale),
            };
            _ghostPage = page;
            ViewOf(page)?.Overlay.Children.Add(_ghost);
        }
        // The ghost is centred on the pointer, matching where `PlacePendingImage` centres the
        // image.
        Canvas.SetLeft(_ghost, pt.X - (size.Width / 2));
        Canvas.SetTop(_ghost, pt.Y - (size.Height / 2));
    }

    private void HideGhost()
    {
        // The ghost is removed only if it is still attached. The fields are reset either way, and
        // -1 means no page.
        if (_ghost?.Parent is Canvas parent)
        {
            parent.Children.Remove(_ghost);
        }
        _ghost = null;
        _ghostPage = -1;
    }

    /// <summary>Commits a picked image at a point, centred there and clamped to the page.</summary>
    private void PlacePendingImage(int page, Point pt)
    {
        var img = _pendingImage;
        if (img == null || Session == null)
        {
            return;
        }
        var geo = Session.Pages[page];
        // This must match the size `UpdateGhost` uses, or the placed image would differ from the
        // ghost the user aimed with.
        var width = Math.Min(geo.Width * 0.5, img.Width * 72.0 / 150);
        var height = width * img.Height / Math.Max(1, img.Width);
        var rect = PlacementPlanner.Clamp(
            new DisplayRect(pt.X - (width / 2), pt.Y - (height / 2), width, height),
            geo.Width,
            geo.Height);
        Session.Mutate(
            Loc.T("Undo.Image"),
            d => d.AddImage(page, img.Pixels, img.Width, img.Height, rect),
            [page]);
        // One pick places one image. Afterwards the viewer returns to object editing with the new
        // image selected.
        _pendingImage = null;
        _ghostSource = null;
        HideGhost();
        Tool = ViewerTool.EditObjects;
        ReselectNear(page, rect);
    }

    // ----- development hooks -------------------------------------------

    internal void DevGhost(int page, Point pt) => UpdateGhost(page, pt);

    internal void DevAddText(int page, Point pt, string text)
    {
        Tool = ViewerTool.AddText;
        // The editor box is at least 160 wide, otherwise 14 × the text size, and 1.6 × the size
        // tall. At size 12 that is 168 × 19.2.
        OpenEditor(page, new DisplayRect(pt.X, pt.Y, Math.Max(160, TextSize * 14), TextSize * 1.6));
        if (_editor != null)
        {
            _editor.Text = text;
        }
        CommitEditor();
    }

    internal void DevEditPdf(string arg)
    {
        // Invariant culture makes "1.5" parse the same in every locale. Two numbers mean a point.
        // Any other count needs at least four, read as x, y, width and height of a marquee.
        var p = arg.Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        if (p.Length == 2)
        {
            EnterEditPdf(0, new Point(p[0], p[1]));
        }
        else
        {
            Tool = ViewerTool.EditObjects;
            _dragPage = 0;
            _marquee = new DisplayRect(p[0], p[1], p[2], p[3]);
            FinishMarquee();
        }
    }
}
