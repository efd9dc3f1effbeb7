/*
 * Turns mouse input on the page surface into the active tool's action: pan, text selection, stamp
 * and object manipulation, ink, shapes, notes, editors and context menus. OnDown decides what a
 * press starts and stores the drag state in shared fields (_drag, _dragPage, _dragStart,
 * _dragStartScroll, _panStart, _dragOriginal, _preview). OnMove reads _drag to continue that drag,
 * or gives hover feedback when no drag is active. OnUp clears _drag, releases mouse capture and
 * then commits whatever the finished drag produced. OnRightUp picks a stamp, comment or page menu,
 * and PageMenu builds the page menu from the current tool and selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PrileLia.App.Services;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;
using Wpf.Ui.Controls;

namespace PrileLia.App.Viewer;

public sealed partial class PdfViewer
{
    /// <summary>
    /// Checks run in a fixed order: pan, press off any page, an open note popup, notes, stamp
    /// handles and bodies, committing an open editor, and then the per-tool action. A step that
    /// returns early keeps every later step from seeing the press.
    /// </summary>
    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (Session is null)
            return;
        Focus();
        // HitPage maps the surface point to a page index and a page-local point, or returns null
        // when the press falls between or outside pages.
        Point surface = e.GetPosition(_surface);
        (int page, Point pt)? hit ;
        hit = HitPage(surface);
        _dragStart = surface;
        // Scroll offsets and the viewer-relative pointer position are saved for the pan arithmetic
        // in OnMove, which reads its position against the same element (this).
        _dragStartScroll = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
        _panStart = e.GetPosition(this);

        // Pan takes precedence.
        if (Tool == ViewerTool.Hand || e.ChangedButton == MouseButton.Middle)
        {
            _drag = Drag.Pan;
            _surface.CaptureMouse();
            return;
        }

        // A press that hits no page only clears the selection.
        if (!hit.HasValue)
        {
            ClearSelection();
            return;
        }

        var (page, pt) = hit.Value;
        _dragPage = page;

        // While a note popup is open, a click inside it is left to the popup. A click elsewhere
        // commits the popup and then falls through, so the same click still acts.
        if (_notePopup is not null)
        {
            if (e.OriginalSource is not DependencyObject o || !IsInside(o, _notePopup))
                CommitNotePopup();
            else
                return;
        }
        // The pattern covers only the two tools, so NoteDown runs only for Select or Note. When
        // NoteDown returns true, the click was consumed by a note.
        if (Tool is ViewerTool.Select or ViewerTool.Note && NoteDown(page, e))
            return;

        // Object handles and stamp interaction (Select tool).
        if (Tool == ViewerTool.Select && e.OriginalSource is FrameworkElement fe)
        {
            // Stamp handles carry string tags. "rotate" starts a rotation and any other string
            // starts a resize; the 7-character "resize:" prefix is cut off to leave the corner
            // name, and other tags leave it empty. _dragOriginal keeps the stamp as it was so OnUp
            // can compare against it.
            if (fe.Tag is string tag && SelectedStamp is not null)
            {
                _dragOriginal = SelectedStamp;
                _drag = tag == "rotate" ? Drag.RotateStamp : Drag.ResizeStamp;
                _resizeCorner = tag.StartsWith("resize:", StringComparison.Ordinal) ? tag[7..] : "";
                _surface.CaptureMouse();
                e.Handled = true;
                return;
            }
            // A press on a stamp body selects that stamp, unless it is already selected, and
            // starts a move.
            if (fe.Tag is StampPlacement sp)
            {
                if (SelectedStamp?.Id != sp.Id)
                    SelectStamp(sp);
                _dragOriginal = sp;
                _drag = Drag.MoveStamp;
                _surface.CaptureMouse();
                e.Handled = true;
                return;
            }
        }

        // Commit an open editor when clicking elsewhere.
        if (_editor is not null
            && (e.OriginalSource is not DependencyObject o2 || !IsInside(o2, _editor)))
        {
            // The tool is read before committing, because committing new text switches it to
            // EditObjects.
            bool adding = Tool == ViewerTool.AddText;
            CommitEditor();
            if (adding)
                return; // the first click only commits
        }

        // Only tools listed here react; any other tool does nothing further on a press.
        switch (Tool)
        {
            case ViewerTool.Select:
                // Before any link is followed, the stamp selection is cleared. Link lookup needs
                // PDF coordinates, so the page point is converted first.
                SelectStamp(null);
                var link = Session.Doc.LinkAt(page, ToPdfX(page, pt), ToPdfY(page, pt));
                // Only a single click follows a link; a web URI wins over an internal page target,
                // and a negative page means no target. Double and triple clicks fall through to
                // text selection with their click count.
                if (link is { } hitLink && e.ClickCount == 1)
                {
                    if (hitLink.Uri is not null)
                    {
                        OpenLink(hitLink.Uri);
                        return;
                    }
                    if (hitLink.Page >= 0)
                    {
                        GoToPage(hitLink.Page);
                        return;
                    }
                }
                StartTextSelection(page, pt, e.ClickCount);
                break;

            // Markup tools first select text like Select does; the markup itself is applied in
            // OnUp once the drag ends.
            case ViewerTool.Highlight:
            case ViewerTool.Underline:
            case ViewerTool.StrikeOut:
                StartTextSelection(page, pt, e.ClickCount);
                break;

            case ViewerTool.Stamp:
                // Nothing happens unless an asset is armed. The placement ghost is hidden before
                // the stamp is placed.
                if (StampAssetId is not null)
                {
                    HideGhost();
                    PlaceStamp(page, pt, StampAssetId);
                    // One stamp per arming: drop back to Select.
                    Tool = ViewerTool.Select;
                }
                break;

            case ViewerTool.AddText:
                // The editor box starts slightly above the click and scales with TextSize. For
                // TextSize 12: top is 2.4 above the point, width is max(160, 168) = 168 and height
                // is 19.2. For TextSize 10, the width stays at the 160 minimum.
                OpenEditor(page, new DisplayRect(pt.X, pt.Y - TextSize * 0.2,
                                                 Math.Max(160, TextSize * 14), TextSize * 1.6), null);
                break;

            case ViewerTool.EditText:
                // Each block's box is grown by 3 units on every side so near misses still hit; the
                // first match wins, and a miss opens nothing.
                var block = Blocks(page).FirstOrDefault(b => b.Box.Inflate(3).Contains(pt.X, pt.Y));
                if (block is not null)
                    OpenEditor(page, block.Box, block);
                break;

            case ViewerTool.Note:
                AddNote(page, pt);
                break;

            case ViewerTool.Image:
                // With no image pending, the first click starts choosing an image; a click after
                // that places it.
                if (_pendingImage is not null)
                    PlacePendingImage(page, pt);
                else
                    BeginAddImage();
                break;

            case ViewerTool.Draw:
                // _inkPoints holds page-local points for the commit in OnUp. The preview polyline
                // shows the stroke meanwhile and is kept out of hit testing on the page overlay.
                _drag = Drag.Ink;
                _inkPoints.Clear();
                _inkPoints.Add(pt);
                _preview = new Polyline
                {
                    Stroke = Brush(InkColor),
                    StrokeThickness = InkWidth,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false,
                };
                ((Polyline)_preview).Points.Add(pt);
                ViewOf(page)?.Overlay.Children.Add(_preview);
                _surface.CaptureMouse();
                break;

            case ViewerTool.Rectangle:
            case ViewerTool.Ellipse:
            case ViewerTool.Line:
            case ViewerTool.Arrow:
                _drag = Drag.Shape;
                // Line and Arrow both preview as a plain Line.
                _preview = Tool switch
                {
                    ViewerTool.Ellipse => new Ellipse(),
                    ViewerTool.Rectangle => new Rectangle(),
                    _ => new Line(),
                };
                _preview.Stroke = Brush(InkColor);
                _preview.StrokeThickness = InkWidth;
                _preview.IsHitTestVisible = false;
                ViewOf(page)?.Overlay.Children.Add(_preview);
                UpdateShapePreview(pt);
                _surface.CaptureMouse();
                break;

            case ViewerTool.EditObjects:
                ObjectsDown(page, pt, e);
                break;
        }
    }

    /// <summary>
    /// Walks up the visual tree from d and reports whether container is d itself or one of its
    /// ancestors. A null start returns false.
    /// </summary>
    private static bool IsInside(DependencyObject? d, DependencyObject container)
    {
        for (var cur = d; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            if (ReferenceEquals(cur, container))
                return true;
        return false;
    }

    /// <summary>
    /// Continues the drag begun in OnDown. Every page-based drag maps the pointer with _dragPage,
    /// the page of the press, even when the pointer has moved onto another page.
    /// </summary>
    private void OnMove(object sender, MouseEventArgs e)
    {
        if (Session is null)
            return;
        Point surface = e.GetPosition(_surface);

        switch (_drag)
        {
            case Drag.Pan:
                Point now = e.GetPosition(this);
                // Offsets move against the pointer so the content follows it. From a scroll of
                // 200, dragging 50 to the right gives 200 - 50 = 150.
                _scroll.ScrollToHorizontalOffset(_dragStartScroll.X - (now.X - _panStart.X));
                _scroll.ScrollToVerticalOffset(_dragStartScroll.Y - (now.Y - _panStart.Y));
                break;

            case Drag.SelectText:
                ExtendTextSelection(ToPagePoint(_dragPage, surface));
                break;

            case Drag.MoveStamp:
            case Drag.ResizeStamp:
            case Drag.RotateStamp:
                if (_dragOriginal is not null)
                    PreviewStampDrag(ToPagePoint(_dragPage, surface));
                break;

            case Drag.Ink:
                if (_preview is Polyline ink)
                {
                    Point p = ToPagePoint(_dragPage, surface);
                    // A point is kept only if it lies more than 0.8 units from the last kept
                    // point, which drops near-duplicate samples from slow movement.
                    if (_inkPoints.Count == 0 || (p - _inkPoints[^1]).Length > 0.8)
                    {
                        _inkPoints.Add(p);
                        ink.Points.Add(p);
                    }
                }
                break;

            case Drag.Shape:
                UpdateShapePreview(ToPagePoint(_dragPage, surface));
                break;

            case Drag.MoveObject:
            case Drag.ResizeObject:
            case Drag.Marquee:
                ObjectsMove(ToPagePoint(_dragPage, surface));
                break;

            // With no drag in progress, moving the pointer only gives hover feedback for the
            // current tool.
            case Drag.None:
                if (Tool == ViewerTool.EditText)
                {
                    var hit = HitPage(surface);
                    var hover = hit is { } h
                        ? Blocks(h.page).FirstOrDefault(b => b.Box.Inflate(3).Contains(h.pt.X, h.pt.Y))
                        : null;
                    // Overlays are redrawn only when the hovered block changes, not on every move.
                    if (hover != _hoverBlock)
                    {
                        var previous = _hoverBlock;
                        _hoverBlock = hover;
                        // The page of the block left behind is redrawn too, so its highlight goes.
                        if (previous is not null && previous.Page != hover?.Page && ViewOf(previous.Page) is { } lv)
                            RefreshOverlay(lv);
                        if (hit is { } h2 && ViewOf(h2.page) is { } v)
                            RefreshOverlay(v);
                    }
                }
                else if (Tool == ViewerTool.Select)
                {
                    // Over a link the cursor is a hand, over a stamp or annotation it is size-all,
                    // and elsewhere on a page it is an I-beam. Off the pages the cursor is left as
                    // it was.
                    if (HitPage(surface) is { } hv)
                        Cursor = Session.Doc.LinkAt(hv.page, ToPdfX(hv.page, hv.pt), ToPdfY(hv.page, hv.pt)) is not null
                            ? System.Windows.Input.Cursors.Hand
                            : e.OriginalSource is FrameworkElement ofe && ofe.Tag is StampPlacement or AnnotInfo
                                ? System.Windows.Input.Cursors.SizeAll
                                : System.Windows.Input.Cursors.IBeam;
                }
                else if (Tool == ViewerTool.EditObjects)
                {
                    if (HitPage(surface) is { } h)
                        ObjectsHover(h.page, h.pt);
                }
                else if (Tool is ViewerTool.Stamp or ViewerTool.Image)
                {
                    // Track the cursor while a stamp or image placement is armed.
                    if (HitPage(surface) is { } h)
                        UpdateGhost(h.page, h.pt);
                    else
                        HideGhost();
                }
                break;
            case Drag.MoveNote:
                NoteMove(ToPagePoint(_dragPage, surface));
                break;
        }
    }

    /// <summary>
    /// _drag is reset and capture released before any commit, so a case that breaks early still
    /// leaves no drag active.
    /// </summary>
    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (Session is null)
            return;
        Point surface = e.GetPosition(_surface);
        var done = _drag;
        _drag = Drag.None;
        _surface.ReleaseMouseCapture();

        switch (done)
        {
            case Drag.SelectText:
                if (Tool is ViewerTool.Highlight or ViewerTool.Underline or ViewerTool.StrikeOut)
                    ApplyMarkup(Tool);
                break;

            case Drag.MoveStamp:
            case Drag.ResizeStamp:
            case Drag.RotateStamp:
                if (_dragOriginal is not null)
                {
                    // Movement under 1.5 surface units counts as a click, so the stamp is not
                    // rewritten.
                    if ((surface - _dragStart).Length < 1.5)
                    {
                        _dragOriginal = null; // a click: leave the stamp untouched
                        break;
                    }
                    // StampFromDrag works out the final stamp for the kind of drag that ended.
                    // onlyThis is false only for moves, which lets the stamp's group move with it.
                    var updated = StampFromDrag(ToPagePoint(_dragPage, surface), done);
                    // An undo step is recorded only when the stamp actually changed. A move
                    // takes the stamp's group along.
                    if (updated != _dragOriginal)
                        UpdateStamp(_dragOriginal, updated,
                                    Loc.T(done == Drag.RotateStamp ? "Undo.RotateStamp"
                                        : done == Drag.MoveStamp ? "Undo.MoveStamp" : "Undo.ResizeStamp"),
                                    onlyThis: done != Drag.MoveStamp);
                    _dragOriginal = null;
                }
                break;

            case Drag.Ink:
                // A stroke needs at least two points, so a bare click draws nothing. The page,
                // color and width are copied to locals so the mutation uses the values from the
                // moment of release.
                if (_inkPoints.Count > 1)
                {
                    var pts = _inkPoints.Select(p => (p.X, p.Y)).ToList();
                    int page = _dragPage;
                    var color = InkColor;
                    var width = InkWidth;
                    Session!.Mutate(Loc.T("Undo.Draw"),
                        d => d.AddInk(page, [pts], color, width), [page]);
                }
                _preview = null;
                break;

            case Drag.Shape:
                CommitShape(ToPagePoint(_dragPage, surface));
                _preview = null;
                break;

            case Drag.MoveObject:
            case Drag.ResizeObject:
                ObjectsUp(surface);
                break;

            case Drag.Marquee:
                FinishMarquee();
                break;

            case Drag.MoveNote:
                NoteUp(surface);
                break;
        }
    }

    /// <summary>Host-provided per-page context menu entries.</summary>
    public Func<int, IEnumerable<object>>? PageActions { get; set; }

    /// <summary>
    /// Menus are chosen in order: a stamp under the pointer, then a comment (except in
    /// EditObjects), then the page menu. A right click off every page is not marked handled.
    /// </summary>
    private void OnRightUp(object sender, MouseButtonEventArgs e)
    {
        if (Session is null)
            return;
        Point surface = e.GetPosition(_surface);
        if (HitPage(surface) is not { } h)
            return;
        var (page, pt) = h;
        e.Handled = true;

        // A stamp's menu opens against the stamp element itself. The other two menus open at the
        // mouse position.
        if (e.OriginalSource is FrameworkElement { Tag: StampPlacement sp })
        {
            SelectStamp(sp);
            var smenu = StampMenu(sp);
            smenu.PlacementTarget = (UIElement)e.OriginalSource;
            smenu.IsOpen = true;
            return;
        }
        if (CommentAt(page, pt) is { } ca && Tool != ViewerTool.EditObjects)
        {
            Services.Menus.OpenAtMouse(CommentMenu(page, ca), this);
            return;
        }
        Services.Menus.OpenAtMouse(PageMenu(page, pt), this);
    }

    /// <summary>
    /// Builds the page menu for the first state that matches. With several objects selected,
    /// including the one clicked, it offers a group delete. A single object gets delete and, for
    /// text blocks, edit. Empty space under EditObjects offers adding content. A text selection
    /// offers copy and markup, and otherwise the general page actions are shown.
    /// </summary>
    private ContextMenu PageMenu(int page, Point pt)
    {
        var m = Services.Menus.Create();
        // Objects are hit-tested only under the EditObjects tool, using HitTolerance.
        var objHit = Tool == ViewerTool.EditObjects
            ? PageObjects.HitItem(ItemsOf(page), pt.X, pt.Y, HitTolerance)
            : null;
        if (objHit is not null && _multi.Count > 0 && IsSelected(objHit))
        {
            Services.Menus.Add(m,
                Services.Menus.Item(Loc.F("Menu.DeleteObjects", _multi.Count), () => DeleteSelectedItem(),
                                    SymbolRegular.Delete24, "Del", true, false, true),
                new Separator());
        }
        else if (objHit is { } oh)
        {
            // The clicked object becomes the selection first, so the Delete entry acts on it. Edit
            // text clears that selection before opening the editor on the block.
            SelectItem(oh);
            if (oh.Block is { } ob)
                Services.Menus.Add(m, Services.Menus.Item(Loc.T("Menu.EditText"), () =>
                {
                    SelectItem(null);
                    OpenEditor(page, ob.Box, ob);
                }, SymbolRegular.Edit24, "Enter", enabled: true, primary: true));
            Services.Menus.Add(m,
                Services.Menus.Item(Loc.T("Menu.DeleteObject"), () => DeleteSelectedItem(),
                                    SymbolRegular.Delete24, "Del", true, false, true),
                new Separator());
        }
        else if (Tool == ViewerTool.EditObjects)
        {
            Services.Menus.Add(m,
                Services.Menus.Item(Loc.T("Menu.SelectAllObjects"), () => SelectAllItems(page),
                                    SymbolRegular.SelectAllOn24, "Ctrl+A"),
                Services.Menus.Item(Loc.T("Menu.AddTextHere"), () =>
                {
                    // Switching to AddText before opening the editor matches how OnDown opens new
                    // text editors, so committing later is treated as adding text.
                    Tool = ViewerTool.AddText;
                    OpenEditor(page, new DisplayRect(pt.X, pt.Y - TextSize * 0.2,
                                                     Math.Max(160, TextSize * 14), TextSize * 1.6), null);
                }, SymbolRegular.TextNumberFormat24),
                Services.Menus.Item(Loc.T("Menu.AddImage"), BeginAddImage, SymbolRegular.ImageAdd24),
                new Separator());
        }
        else if (_selection is not null)
        {
            Services.Menus.Add(m,
                Services.Menus.Item(Loc.T("Menu.Copy"), CopySelection, SymbolRegular.Copy24, "Ctrl+C",
                                    enabled: true, primary: true),
                Services.Menus.Item(Loc.T("Tool.Highlight"), () => ApplyMarkup(ViewerTool.Highlight),
                                    SymbolRegular.Highlight24),
                Services.Menus.Item(Loc.T("Tool.Underline"), () => ApplyMarkup(ViewerTool.Underline),
                                    SymbolRegular.TextUnderline24),
                Services.Menus.Item(Loc.T("Tool.StrikeOut"), () => ApplyMarkup(ViewerTool.StrikeOut),
                                    SymbolRegular.TextStrikethrough24),
                new Separator());
        }
        else
        {
            Services.Menus.Add(m,
                Services.Menus.Item(Loc.T("Menu.EditPdf"), () => EnterEditPdf(page, pt),
                                    SymbolRegular.EditSettings24, "E", enabled: true, primary: true),
                new Separator());
            Services.Menus.Add(m,
                Services.Menus.Item(Loc.T("Menu.AddTextHere"), () =>
                {
                    Tool = ViewerTool.AddText;
                    OpenEditor(page, new DisplayRect(pt.X, pt.Y - TextSize * 0.2,
                                                     Math.Max(160, TextSize * 14), TextSize * 1.6), null);
                }, SymbolRegular.TextNumberFormat24),
                Services.Menus.Item(Loc.T("Menu.AddNoteHere"), () => AddNote(page, pt),
                                    SymbolRegular.CommentNote24),
                Services.Menus.Item(Loc.T("Menu.AddImage"), BeginAddImage, SymbolRegular.ImageAdd24),
                new Separator(),
                Services.Menus.Item(Loc.T("Menu.SelectAll"), () => SelectAllText(page),
                                    SymbolRegular.SelectAllOn24, "Ctrl+A", LinesOf(page).Count > 0),
                new Separator());
        }
        // Host-provided actions go last.
        if (PageActions is { } pa)
        {
            // A null result from the host adds nothing.
            var extra = pa(page);
            if (extra is not null)
                Services.Menus.Add(m, extra.ToArray());
        }
        // Removes separators left at the end, for example when no host actions follow; the loop
        // handles several in a row.
        while (m.Items.Count > 0 && m.Items[^1] is Separator)
            m.Items.RemoveAt(m.Items.Count - 1);
        return m;
    }

    /// <summary>
    /// Development: opens the page menu centred on the viewer; with
    /// <paramref name="editObjects"/>, first switches to the object tool and
    /// selects the item at the point.
    /// </summary>
    internal void DevPageMenu(int page, Point pt, bool editObjects = false)
    {
        // Uses a fixed tolerance of 2.0 instead of HitTolerance to find the item, and does nothing
        // more when no item is hit.
        if (editObjects)
        {
            Tool = ViewerTool.EditObjects;
            var hit = PrileLia.Core.Text.PageObjects.HitItem(ItemsOf(page), pt.X, pt.Y, 2.0);
            if (hit is not null)
                SelectItem(hit);
        }
        var m = PageMenu(page, pt);
        m.PlacementTarget = this;
        // The menu is centred on the viewer rather than opened at the mouse.
        m.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
        m.IsOpen = true;
    }
}
