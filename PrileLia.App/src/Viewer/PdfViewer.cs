/*
 * Shows a document session's pages as one vertical stack of PageView controls on a canvas inside a
 * ScrollViewer, and turns pointer and keyboard input into document edits. Relayout gives each page
 * a surface rectangle at the current zoom, and UpdateVisible creates views only for pages near the
 * viewport. RequestRender and RenderTiles fill those views from background renders, and a per-view
 * Generation counter makes stale results be dropped. Gestures keep their state in _drag and the
 * fields beside it, redraw live feedback through RefreshOverlay in page-point coordinates, and
 * commit through Session.Mutate on release. Per-page caches of comments, text lines, blocks,
 * fields and items are filled on first use and dropped by InvalidateCaches when OnDocumentChanged
 * names the changed pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;
using PathOp = PrileLia.Core.Pdfium.PathOp;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Viewer;

/// <summary>Continuous-scroll multi-page viewer with tiled high-DPI rendering: a WPF wrapper around the
/// pdfium render host that owns the pointer model (tools, drags, handles, editor, snaps and guides).</summary>
public sealed partial class PdfViewer : Grid
{
    /// <summary>
    /// Vertical spacing in surface pixels above the first page and after every page; Relayout adds
    /// it unscaled, so it stays the same at every zoom.
    /// </summary>
    public const double Gap = 16;
    /// <summary>
    /// Largest side, in device pixels, of a whole-page bitmap; RequestRender shrinks larger renders
    /// to fit, and RenderTiles covers the visible part of such pages at full density.
    /// </summary>
    private const int MaxFullPixels = 4096;
    private PrileLia.Core.Pdfium.AnnotInfo? _selectedNote;
    /// <summary>The page of <see cref="_selectedNote"/>; later clicks move _dragPage elsewhere.</summary>
    private int _selectedNotePage;
    /// <summary>
    /// The note's rectangle when the press began; NoteMove offsets from it and a click without
    /// movement restores it.
    /// </summary>
    private PrileLia.Core.Pdfium.DisplayRect _noteBoxBefore;
    /// <summary>
    /// The open note card. Its Tag holds the card's TextBox, which CommitNotePopup and
    /// CloseNotePopup read back.
    /// </summary>
    private Border? _notePopup;
    /// <summary>
    /// The (page, annotation index) the open card belongs to, or null when no card is open.
    /// </summary>
    private (int, int)? _notePopupFor;
    /// <summary>
    /// Set only by AddNote to the (page, index) of a note it just created; CloseNotePopup deletes
    /// that note when its card closes with blank text.
    /// </summary>
    private (int, int)? _newNote;
    private readonly ScrollViewer _scroll;
    private readonly Canvas _surface;
    /// <summary>
    /// One-shot debounce timer: ScheduleTiles restarts it, and its tick stops it before calling
    /// RenderTiles.
    /// </summary>
    private readonly DispatcherTimer _tileTimer;
    /// <summary>
    /// _fitWidth stays true after FitWidth until a manual zoom, so a width change of the viewer
    /// re-runs the fit.
    /// </summary>
    private bool _layoutPending, _fitWidth;
    private ViewerTool _tool;
    private string? _stampAssetId;
    /// <summary>
    /// The search hit marked as current, passed in by SetSearchResults.
    /// </summary>
    private (int page, DisplayRect rect)? _activeHit;
    private TextSelection? _selection;
    /// <summary>
    /// The gesture in progress; the move and release handlers branch on it, and it picks which drag
    /// fields are meaningful.
    /// </summary>
    private Drag _drag;
    /// <summary>
    /// _dragStart is in surface coordinates; ToPagePoint turns it into page points for each move.
    /// </summary>
    private Point _dragStart, _dragStartScroll, _panStart;
    private int _dragPage;
    /// <summary>
    /// Copy of the stamp placement when its drag began; StampFromDrag computes every preview from
    /// it rather than from the last preview.
    /// </summary>
    private StampPlacement? _dragOriginal;
    private Shape? _preview;
    private TextBox? _editor;
    /// <summary>
    /// The page, target box and original text block of the inline editor; block is null when new
    /// text is being added.
    /// </summary>
    private (int page, DisplayRect rb, PrileLia.Core.Text.TextBlock block)? _editorTarget;
    private PrileLia.Core.Text.TextBlock? _hoverBlock;
    private StampPlacement? _clipboardStamp;
    private PageItem? _selectedItem;
    private PageItem? _hoverItem;
    /// <summary>
    /// The selected item's box when a move or resize began; the live box in _selectedItem is
    /// derived from it on each move.
    /// </summary>
    private DisplayRect _itemBoxBefore;
    /// <summary>
    /// Set when a single click lands on an already-selected text item; ObjectsUp opens the editor
    /// only if the click ends without a real move.
    /// </summary>
    private bool _editOnClick;
    /// <summary>
    /// Page-point corner where the rubber band started; the band spans from here to the pointer.
    /// </summary>
    private Point _marqueeStart;
    private DisplayRect? _marquee;
    /// <summary>
    /// Page coordinates of the snap lines found by Snap during a move; null when no edge snapped on
    /// that axis.
    /// </summary>
    private double? _guideX, _guideY;
    /// <summary>
    /// A crop of the rendered page taken once per object drag and drawn at the item's live box
    /// while the page itself is not re-rendered.
    /// </summary>
    private ImageSource? _dragSnapshot;
    private FrameworkElement? _ghost;
    /// <summary>
    /// Image loaded by BeginAddImage and waiting to be placed with the Image tool.
    /// </summary>
    private BgraImage? _pendingImage;
    /// <summary>
    /// Cached bitmap of the stamp or pending image used for the ghost; reset whenever the source
    /// changes so the next UpdateGhost rebuilds it.
    /// </summary>
    private ImageSource? _ghostSource;
    private Size _ghostSize;

    public IReadOnlyList<AnnotInfo> CommentsOf(int page)
    {
        // Without a session the list is empty, and nothing is cached.
        if (Session == null) return Array.Empty<AnnotInfo>();
        // The filtered list is cached per page, including an empty list after a read failure, so
        // the document is queried again only after InvalidateCaches or an explicit
        // _annotsCache.Remove.
        if (!_annotsCache.TryGetValue(page, out var a))
        {
            try
            {
                // Keeps only annotations whose NorneriaTag is null and whose subtype is one of the
                // listed comment kinds (notes, free text, shapes, ink and the text markups); every
                // other subtype is left out of the comments list.
                a = Session.Doc.GetAnnotations(page)
                    .Where(x => x.NorneriaTag == null && x.Subtype is (int)AnnotType.Text or (int)AnnotType.FreeText or (int)AnnotType.Line
                                or (int)AnnotType.Square or (int)AnnotType.Circle or (int)AnnotType.Highlight
                                or (int)AnnotType.Underline or (int)AnnotType.Squiggly or (int)AnnotType.StrikeOut
                                or (int)AnnotType.Ink)
                    .ToList();
            }
            catch { a = Array.Empty<AnnotInfo>(); }
            _annotsCache[page] = a;
        }
        return a;
    }

    /// <summary>
    /// Hits within 2 page units of a comment's rectangle. Text notes win over any other kind, then
    /// the smallest area wins: a 100×12 highlight inside a 200×100 square is picked over the square
    /// (1200 against 20000).
    /// </summary>
    private AnnotInfo? CommentAt(int page, Point pt) =>
        CommentsOf(page).Where(a => a.Rect.Inflate(2).Contains(pt.X, pt.Y))
            .OrderBy(a => a.Subtype is (int)AnnotType.Text ? 0 : 1)
            .ThenBy(a => a.Rect.W * a.Rect.H).FirstOrDefault();

    private void AddAnnotOverlay(Canvas o, int page)
    {
        // Note hit targets exist only under the Select and Note tools; under other tools an open
        // card is still re-hung on the rebuilt overlay so it does not vanish.
        if (Tool is not (ViewerTool.Select or ViewerTool.Note))
        {
            if (_notePopupFor is { } npp && npp.Item1 == page) ReattachPopup(o);
            return;
        }
        foreach (var a in CommentsOf(page).Where(a => a.Subtype == (int)AnnotType.Text))
        {
            // During a note drag the selected note's moving copy supplies the position, so the
            // icon follows the pointer before anything is written to the document.
            var r = _selectedNote is { } sel && sel.Index == a.Index && _drag == Drag.MoveNote && _dragPage == page ? sel.Rect : a.Rect;
            // Each icon is at least 14 page units square so small notes stay clickable; its Tag
            // carries the AnnotInfo that NoteDown reads back from the clicked element.
            var ic = new Border { Width = Math.Max(14, r.W), Height = Math.Max(14, r.H),
                Background = Brushes.Transparent, Tag = a, Cursor = Cursors.Hand,
                ToolTip = new ToolTip { Content = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(a.Contents) ? Loc.T("Note.Empty") : a.Contents,
                    MaxWidth = 320, TextWrapping = TextWrapping.Wrap,
                    FlowDirection = TextLayout.IsRtl(a.Contents ?? "") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
                } } };
            // The accent frame marks only the note whose card is open on this page; 1.5 / Scale
            // keeps the frame 1.5 screen pixels wide, because overlay content is laid out in page
            // points.
            if (_selectedNote is { } sl && sl.Index == a.Index && _notePopupFor is { } nf && nf.Item1 == page)
            { ic.BorderBrush = (System.Windows.Media.Brush)FindResource("NorneriaAccentBrush"); ic.BorderThickness = new Thickness(1.5 / Scale); }
            Add(o, ic, r.X, r.Y);
        }
        // Done after the icons are added, so the card sits above them on the overlay.
        if (_notePopupFor is { } np && np.Item1 == page) ReattachPopup(o);
    }

    /// <summary>
    /// A WPF element may have only one parent panel, so the card is taken off the previous overlay
    /// canvas before it is added to the new one; if it is already on this canvas nothing changes.
    /// </summary>
    void ReattachPopup(Canvas o)
    {
        if (_notePopup == null) return;
        if (_notePopup.Parent is Canvas prev && prev != o) prev.Children.Remove(_notePopup);
        if (_notePopup.Parent == null) o.Children.Add(_notePopup);
    }

    /// <summary>
    /// Returns true and starts a MoveNote drag only when the pressed element carries a Text note;
    /// the caller falls through to other handling on false.
    /// </summary>
    private bool NoteDown(int page, MouseButtonEventArgs e)
    {
        var a = (e.OriginalSource as FrameworkElement)?.Tag as AnnotInfo;
        // A press anywhere else drops the note selection, so a later Delete cannot remove it.
        if (a == null || a.Subtype != (int)AnnotType.Text) { _selectedNote = null; return false; }
        _selectedNote = a;
        _selectedNotePage = page;
        _noteBoxBefore = a.Rect;
        _dragPage = page;
        _drag = Drag.MoveNote;
        // Capturing the mouse keeps move and release events coming to the surface even when the
        // pointer leaves the page.
        _surface.CaptureMouse();
        e.Handled = true;
        return true;
    }

    private void NoteMove(System.Windows.Point p)
    {
        // Only the in-memory copy in _selectedNote moves here; the document changes once, in
        // NoteUp.
        if (_selectedNote is not { } a) return;
        var start = ToPagePoint(_dragPage, _dragStart);
        var pg = Session!.Pages[_dragPage];
        // The offset is measured in page points from the press point, so the note keeps the same
        // grab offset under the pointer at any zoom.
        var r = _noteBoxBefore with { X = _noteBoxBefore.X + p.X - start.X, Y = _noteBoxBefore.Y + p.Y - start.Y };
        r = PlacementPlanner.Clamp(r, pg.Width, pg.Height);
        _selectedNote = a with { Rect = r };
        if (ViewOf(_dragPage) is { } v) RefreshOverlay(v);
    }

    private void NoteUp(System.Windows.Point sp)
    {
        if (_selectedNote is not { } a || Session == null) return;
        var page = _dragPage;
        // Less than 2 surface pixels of travel counts as a click: the card opens with the note at
        // its original rectangle and nothing is written.
        if ((sp - _dragStart).Length < 2) { OpenNotePopup(page, a with { Rect = _noteBoxBefore }); return; }
        var before = a.Rect;
        // Only the rectangle is passed; the null contents argument is given for the text.
        Session.Mutate(Loc.T("Undo.MoveNote"), d => d.UpdateAnnotation(page, a.Index, before, null), new[] { page });
        _annotsCache.Remove(page);
        // Re-reads the page so the selection holds the annotation as stored, matched by index.
        _selectedNote = CommentsOf(page).FirstOrDefault(x => x.Index == a.Index);
    }

    public void OpenNotePopup(int page, AnnotInfo note)
    {
        // Any open card is closed first, which may commit nothing but can delete a blank
        // just-created note belonging to that card.
        CloseNotePopup();
        if (Session == null) return;
        _selectedNote = note;
        _selectedNotePage = page;
        // Author and modification time come from a separate details query; a missing author falls
        // back to the Note.Title text and a missing time leaves the date line out.
        var det = Session.Doc.GetAnnotationDetails(page, note.Index);
        var author = det.Author; var modified = det.Modified;
        var card = new StackPanel { Width = 260 };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var close = new Wpf.Ui.Controls.Button
        {
            Content = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Dismiss16, FontSize = 12 },
            Padding = new Thickness(4),
            Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
            ToolTip = Loc.T("Common.Close")
        };
        close.Click += (_, _) => CommitNotePopup();
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var ttl = new TextBlock { Text = string.IsNullOrWhiteSpace(author) ? Loc.T("Note.Title") : author!, FontWeight = FontWeights.SemiBold, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        ttl.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextPrimaryBrush");
        head.Children.Add(ttl);
        card.Children.Add(head);
        if (modified is { } m)
        {
            // The timestamp uses a fixed invariant pattern, so it reads the same whatever the UI
            // culture.
            var ts = new TextBlock { Text = Loc.Ltr(m.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)), FontSize = 11.5, Margin = new Thickness(0, -4, 0, 6) };
            ts.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
            card.Children.Add(ts);
        }
        var box = new TextBox
        {
            Text = note.Contents ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 80, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 13, Padding = new Thickness(6), BorderThickness = new Thickness(1),
            FlowDirection = (TextLayout.IsRtl(note.Contents ?? "") || (string.IsNullOrEmpty(note.Contents) && Loc.IsArabic)) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        box.SetResourceReference(TextBox.BackgroundProperty, "NorneriaInputBackgroundBrush");
        box.SetResourceReference(TextBox.ForegroundProperty, "NorneriaTextPrimaryBrush");
        box.SetResourceReference(TextBox.BorderBrushProperty, "NorneriaControlBorderBrush");
        box.TextChanged += (_, _) => { if (box.Text.Length > 0) box.FlowDirection = TextLayout.IsRtl(box.Text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; };
        box.PreviewKeyDown += (_, e) =>
        {
            // Escape closes without committing, so typed text is discarded; Ctrl+Enter commits
            // like the Save button.
            if (e.Key == Key.Escape) { CloseNotePopup(); e.Handled = true; return; }
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { CommitNotePopup(); e.Handled = true; }
        };
        card.Children.Add(box);
        var act = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = false };
        var del = new Wpf.Ui.Controls.Button { Content = Loc.T("Note.Delete"), Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary, Padding = new Thickness(10, 4, 10, 4) };
        // The card is closed before deleting, so the card's own state is gone before the
        // annotation is removed. The new-note marker is dropped first, so closing does not
        // delete a new empty note that DeleteComment then removes again.
        del.Click += (_, _) => { _newNote = null; CloseNotePopup(); DeleteComment(page, note); };
        var save = new Wpf.Ui.Controls.Button { Content = Loc.T("Common.Save"), Appearance = Wpf.Ui.Controls.ControlAppearance.Primary, Padding = new Thickness(12, 4, 12, 4) };
        save.Click += (_, _) => CommitNotePopup();
        DockPanel.SetDock(save, Dock.Right);
        act.Children.Add(save);
        act.Children.Add(del);
        card.Children.Add(act);
        _notePopup = new Border
        {
            Child = card, Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            FlowDirection = Loc.Flow, Tag = box,
            LayoutTransform = new ScaleTransform(1.0 / Scale, 1.0 / Scale),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .25 }
        };
        _notePopup.SetResourceReference(Border.BackgroundProperty, "NorneriaCardBackgroundBrush");
        _notePopup.SetResourceReference(Border.BorderBrushProperty, "NorneriaCardBorderBrush");
        _notePopup.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        _notePopupFor = (page, note.Index);
        var pg = Session.Pages[page];
        // 286 screen pixels is the card's 260 width plus 2×12 padding and 2×1 border, converted to
        // page points.
        double w = 286 / Scale;
        double lx = note.Rect.Right + 6 / Scale;
        // The card opens 6 screen pixels right of the note and flips to the left when it would
        // pass the page's right edge, never left of 0. At Scale 1.333 on a 612-wide page, a note
        // with Right 500 gives lx 504.5; 504.5 + 214.5 > 612, so the card goes to the note's left.
        if (lx + w > pg.Width) lx = Math.Max(0, note.Rect.X - w - 6 / Scale);
        Canvas.SetLeft(_notePopup, lx);
        Canvas.SetTop(_notePopup, Math.Max(0, note.Rect.Y));
        // The overlay is rebuilt so the note's accent frame and the card appear together.
        if (ViewOf(page) is { } v) RefreshOverlay(v);
        // Focus is deferred to Input priority so the box is in the visual tree before it is
        // focused; the caret goes to the end of the text.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => { box.Focus(); box.CaretIndex = box.Text.Length; });
    }

    private void CommitNotePopup()
    {
        // A commit needs an open card, a session and a selected note; otherwise it only closes.
        if (_notePopup?.Tag is TextBox tb && _notePopupFor is { } target && Session != null && _selectedNote is { } sel)
        {
            // The document is changed only when the text differs from the note's stored contents,
            // so an unchanged close adds no Mutate call.
            if (tb.Text != (sel.Contents ?? ""))
            {
                var txt = tb.Text;
                Session.Mutate(Loc.T("Undo.EditNote"), d => d.UpdateAnnotation(target.Item1, target.Item2, null, txt), new[] { target.Item1 });
                _annotsCache.Remove(target.Item1);
            }
        }
        CloseNotePopup();
    }

    public void CloseNotePopup()
    {
        // The new-note marker is taken and cleared first, so it applies to this close only.
        var created = _newNote; _newNote = null;
        bool empty = false;
        // A blank text counts only when the open card belongs to the note AddNote just made; empty
        // is decided before the card is detached, while its TextBox is still reachable through
        // Tag.
        if (created is { } cn && _notePopupFor is { } pn && cn == pn && _notePopup?.Tag is TextBox etb)
            empty = string.IsNullOrWhiteSpace(etb.Text);
        if (_notePopup?.Parent is Canvas c) c.Children.Remove(_notePopup);
        var pg = _notePopupFor?.Item1;
        // Both popup fields are cleared before DeleteComment runs, so nothing below sees a card as
        // open.
        _notePopup = null; _notePopupFor = null;
        // The note is looked up again by index, so a note already removed from the page is not
        // deleted twice.
        if (empty && created is { } ncc && Session != null && CommentsOf(ncc.Item1).FirstOrDefault(a => a.Index == ncc.Item2) is { } a)
            DeleteComment(ncc.Item1, a);
        if (pg is { } ip && ViewOf(ip) is { } v) RefreshOverlay(v);
    }

    private bool DeleteSelectedNote()
    {
        // Does nothing while a card is open.
        if (_selectedNote is not { } a || _notePopup != null) return false;
        // The note's own page is used, not _dragPage, because later presses can move _dragPage to
        // another page.
        var page = _selectedNotePage;
        // The index must still be present on that page; a stale selection deletes nothing and lets
        // the key fall through.
        if (!CommentsOf(page).Any(x => x.Index == a.Index)) return false;
        DeleteComment(page, a);
        return true;
    }

    public void DeleteComment(int page, AnnotInfo a)
    {
        if (Session == null) return;
        // The page is passed as the changed page, and the local cache entry is dropped right after
        // so the next CommentsOf re-reads it.
        Session.Mutate(Loc.T("Undo.DeleteComment"), d => d.RemoveAnnotation(page, a.Index), new[] { page });
        _annotsCache.Remove(page);
        _selectedNote = null;
    }

    /// <summary>
    /// Null until Attach and again after Detach; most members return early without it.
    /// </summary>
    public DocumentSession? Session { get; private set; }
    /// <summary>
    /// Surface rectangle of every page, indexed by page number and rebuilt by Relayout.
    /// </summary>
    private readonly List<Rect> _rects = [];
    /// <summary>
    /// Realized views keyed by page index; only pages near the viewport have an entry.
    /// </summary>
    private readonly Dictionary<int, PageView> _views = [];

    public PdfViewer()
    {
        // The whole UI follows the app language; the canvas itself never mirrors.
        FlowDirection = System.Windows.FlowDirection.LeftToRight;
        SetResourceReference(BackgroundProperty, "NorneriaViewerBackgroundBrush");
        // Focus() here and in the host gives the viewer the keys; no frame is drawn for it.
        Focusable = true;
        FocusVisualStyle = null;

        _surface = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _surface,
            Focusable = true,
            FocusVisualStyle = null,
        };
        Children.Add(_scroll);
        // Scrolling realizes or drops views and restarts the tile timer, so high-zoom tiles follow
        // the new viewport once scrolling pauses.
        _scroll.ScrollChanged += (_, _) => { UpdateVisible(); ScheduleTiles(); };
        // Re-fit the fit-width zoom when the viewport is resized (e.g. comments panel opens),
        // but never on pure vertical changes - that creates a relayout feedback loop.
        SizeChanged += (_, e) =>
        {
            // A width change of more than 1 pixel in fit-width mode re-runs FitWidth after the
            // current layout pass; any other size change relays out keeping the current page in
            // place.
            if (_fitWidth && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
            {
                Dispatcher.BeginInvoke(FitWidth, DispatcherPriority.Render);
            }
            else
            {
                Relayout(keepPage: true);
            }
        };
        // 160 ms of quiet after the last ScheduleTiles call must pass before tiles are rendered.
        _tileTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(160) };
        _tileTimer.Tick += (_, _) => { _tileTimer.Stop(); RenderTiles(); };
        PreviewMouseWheel += OnWheel;
        // Runs last, after _surface exists, because it hooks the surface's mouse events.
        InitInput();
    }
    /// <summary>
    /// Cache behind CommentsOf, keyed by page index and cleared together with the other page
    /// caches.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<PrileLia.Core.Pdfium.AnnotInfo>> _annotsCache = [];

    System.Windows.Controls.ContextMenu CommentMenu(int page, AnnotInfo a)
    {
        var m = PrileLia.App.Services.Menus.Create();
        // Only Text notes get the Open item; other kinds get the edit item only when they already
        // carry contents.
        if (a.Subtype == (int)AnnotType.Text)
        {
            PrileLia.App.Services.Menus.Add(m, PrileLia.App.Services.Menus.Item(
                Loc.T("Note.Open"), () => OpenNotePopup(page, a), SymbolRegular.CommentNote24, null, true, true));
        }
        if (!string.IsNullOrWhiteSpace(a.Contents) && a.Subtype != (int)AnnotType.Text)
        {
            PrileLia.App.Services.Menus.Add(m, PrileLia.App.Services.Menus.Item(
                Loc.T("Note.EditComment"), () => OpenNotePopup(page, a), SymbolRegular.ChatAdd24));
        }
        // One item per NoteColors entry, each with a small filled circle as its icon; the click
        // sets the colour through Mutate and drops the page's comment cache.
        var colors = NoteColors.Select(c =>
        {
            var it = PrileLia.App.Services.Menus.Item(Loc.T(c.Key), () =>
            {
                Session!.Mutate(Loc.T("Undo.CommentColor"), d => d.UpdateAnnotation(page, a.Index,
                    color: new PrileLia.Core.Pdfium.Rgba(c.Color.R, c.Color.G, c.Color.B, c.Color.A)), new[] { page });
                _annotsCache.Remove(page);
            });
            it.Icon = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.Color.R, c.Color.G, c.Color.B)) };
            return it;
        }).Cast<object>().ToArray();
        PrileLia.App.Services.Menus.Add(m, PrileLia.App.Services.Menus.Sub(Loc.T("Note.Color"), SymbolRegular.Color24, colors));
        PrileLia.App.Services.Menus.Add(m, new System.Windows.Controls.Separator());
        PrileLia.App.Services.Menus.Add(m, PrileLia.App.Services.Menus.Item(
            Loc.T("Note.DeleteComment"), () => DeleteComment(page, a), SymbolRegular.Delete24, "Del", true, false, true));
        return m;
    }

    public int CurrentPage { get; private set; }
    public double Zoom { get; private set; } = 1.0;
    /// <summary>Pixels per PDF point at the current zoom (1.0 == 96 dpi before device scaling).</summary>
    public double Scale => Zoom * 96 / 72;
    /// <summary>
    /// Lets a host reach the inner ScrollViewer directly.
    /// </summary>
    public ScrollViewer Scroller => _scroll;
    public event Action? CurrentPageChanged;
    public event Action? ZoomChanged;

    /// <summary>
    /// Defaults used by the drawing, markup and add-text tools; the text ones can also be changed
    /// through ApplyTextStyle.
    /// </summary>
    public Rgba InkColor { get; set; } = new(35, 64, 240, 255);
    public double InkWidth { get; set; } = 2;
    public Rgba MarkupColor { get; set; } = new(255, 214, 0, 255);
    public string TextFont { get; set; } = "Arial";
    public double TextSize { get; set; } = 12;
    public Rgba TextColor { get; set; } = Rgba.Black;

    public void Attach(DocumentSession session)
    {
        // The old session's Changed handler is removed first, so a replaced session no longer
        // drives this viewer.
        if (Session is not null)
        {
            Session.Changed -= OnDocumentChanged;
        }
        Session = session;
        session.Changed += OnDocumentChanged;
        // Views for the old document are dropped before the new layout is built.
        ClearViews();
        Relayout(false);
        // Fit-width runs at Loaded priority, when the ScrollViewer is more likely to report its
        // real viewport width.
        Dispatcher.BeginInvoke(FitWidth, DispatcherPriority.Loaded);
    }

    public void Detach()
    {
        if (Session is not null)
        {
            Session.Changed -= OnDocumentChanged;
        }
        Session = null;
        ClearViews();
    }

    private void OnDocumentChanged(DocumentChange change)
    {
        // The caches are dropped before anything below redraws an overlay from them.
        if (!change.StampsOnly) InvalidateCaches(change.Pages);
        // Anything affecting layout (page count, page size, structural edits such as
        // delete/insert/rotate) must rebuild the scene first.
        if (change.Layout || (change.Pages is null && !change.StampsOnly))
        {
            ClearViews();
            Relayout(true);
            return;
        }
        if (change.StampsOnly)
        {
            // Stamp edits move fast; refresh only the overlay instead of the whole scene.
            foreach (var v in _views.Values)
            {
                RefreshOverlay(v);
            }
            return;
        }
        // Only realized views are re-rendered; other pages are rendered when they scroll into
        // range.
        foreach (var page in change.Pages)
        {
            if (_views.TryGetValue(page, out var v))
            {
                RequestRender(v, true);
                RefreshOverlay(v);
            }
        }
    }

    /// <summary>Recompute page rectangles at the current zoom and relayout, keeping the visible page.</summary>
    private void Relayout(bool keepPage)
    {
        if (Session is null)
        {
            return;
        }
        // The position inside the anchor page is kept as a fraction of its height, so the same
        // spot stays in view after page sizes change. Example: offset 1600, page top 1088, height
        // 1056 gives 0.485.
        var anchorPage = CurrentPage;
        var anchorRatio = keepPage && anchorPage < _rects.Count
            ? (_scroll.VerticalOffset - _rects[anchorPage].Y) / Math.Max(1, _rects[anchorPage].Height)
            : 0;

        _rects.Clear();
        double maxW = 0;
        foreach (var g in Session.Pages)
        {
            maxW = Math.Max(maxW, g.Width * Scale);
        }
        // The surface is as wide as the widest page plus 32 pixels, but never narrower than the
        // viewport, so narrower pages are centred.
        var totalW = Math.Max(maxW + 32, _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : ActualWidth);
        double y = Gap;
        foreach (var g in Session.Pages)
        {
            var w = g.Width * Scale;
            var h = g.Height * Scale;
            // Pages are centred horizontally and stacked with Gap between them. For 612×792 pages
            // at zoom 1 in a 1000-pixel viewport: width 816, left edge 92, first top 16, second
            // top 16 + 1056 + 16 = 1088.
            _rects.Add(new Rect((totalW - w) / 2, y, w, h));
            y += h + Gap;
        }
        _surface.Width = totalW;
        // Height is at least 1, so an empty document still has a surface.
        _surface.Height = Math.Max(y, 1);

        // Re-place realized views.
        foreach (var (index, view) in _views.ToList())
        {
            // A view whose page no longer exists, for example after pages were deleted, is
            // dropped.
            if (index >= _rects.Count)
            {
                Unrealize(index);
                continue;
            }
            Place(view, index);
            // Not forced: RequestRender skips the render when the bitmap width would be unchanged.
            RequestRender(view, force: false);
            RefreshOverlay(view);
        }

        if (keepPage && anchorPage < _rects.Count)
        {
            // Applies the saved fraction to the anchor page's new rectangle.
            _scroll.ScrollToVerticalOffset(_rects[anchorPage].Y + anchorRatio * _rects[anchorPage].Height);
        }
        UpdateVisible();
    }

    private void Place(PageView v, int i)
    {
        var r = _rects[i];
        Canvas.SetLeft(v, r.X);
        Canvas.SetTop(v, r.Y);
        // SetSize also receives Scale along with the pixel size.
        v.SetSize(r.Width, r.Height, Scale);
    }

    /// <summary>Realize views for pages intersecting the viewport (plus one screen of margin).</summary>
    private void UpdateVisible()
    {
        // Uses the layout from the last Relayout; before the first one nothing is realized.
        if (Session is null || _rects.Count == 0)
        {
            return;
        }
        // Pages within 400 surface pixels above or below the viewport are kept realized, so a
        // short scroll finds them already rendered.
        var top = _scroll.VerticalOffset - 400;
        var bottom = _scroll.VerticalOffset + _scroll.ViewportHeight + 400;
        var visible = new HashSet<int>();
        for (var i = 0; i < _rects.Count; i++)
        {
            if (_rects[i].Bottom < top)
            {
                continue;
            }
            if (_rects[i].Top > bottom)
            {
                continue;
            }
            visible.Add(i);
        }
        // Views outside the range are dropped first, before new ones are made.
        foreach (var drop in _views.Keys.Where(k => !visible.Contains(k)).ToList())
        {
            Unrealize(drop);
        }
        foreach (var i in visible)
        {
            if (_views.ContainsKey(i))
            {
                continue;
            }
            // A new view is added to the surface, placed, rendered at once and given its overlay.
            var v = new PageView(i);
            _views[i] = v;
            _surface.Children.Add(v);
            Place(v, i);
            RequestRender(v, true);
            RefreshOverlay(v);
        }

        // The current page is the last page whose top, less Gap, is at or above a line one third
        // of the way down the viewport; page 0 when none qualifies.
        var reading = _scroll.VerticalOffset + _scroll.ViewportHeight / 3;
        var current = 0;
        for (var i = 0; i < _rects.Count; i++)
        {
            if (_rects[i].Top - Gap <= reading)
            {
                current = i;
            }
        }
        // CurrentPageChanged fires only on an actual change.
        if (current != CurrentPage)
        {
            CurrentPage = current;
            CurrentPageChanged?.Invoke();
        }
    }

    private void Unrealize(int i)
    {
        // Unknown indices are ignored, so it can be called for any page.
        if (!_views.Remove(i, out var v))
        {
            return;
        }
        // Bumping Generation makes pending renders for this view discard their results when they
        // finish.
        v.Generation++; // cancel in-flight renders
        _surface.Children.Remove(v);
    }

    private void ClearViews()
    {
        foreach (var i in _views.Keys.ToList())
        {
            Unrealize(i);
        }
        // Clears every surface child, not only page views.
        _surface.Children.Clear();
    }

    // ---- Rendering -------------------------------------------------------------------

    private double DeviceScale =>
        VisualTreeHelper.GetDpi(this) is { } dpi ? dpi.DpiScaleX : 1.0;

    private void RequestRender(PageView v, bool force)
    {
        // Views whose page index is past the page count are skipped.
        if (Session is null || v.Page >= Session.PageCount)
        {
            return;
        }
        var g = Session.Pages[v.Page];
        // Pixel size includes the monitor's DPI scale, so bitmaps match device pixels.
        var pxScale = Scale * DeviceScale;
        var w = (int)Math.Round(g.Width * pxScale);
        var h = (int)Math.Round(g.Height * pxScale);
        // The larger side is scaled down to MaxFullPixels, keeping the aspect. At zoom 4 with DPI
        // scale 1.5, a 612×792 page would be 4896×6336; f = 4096 / 6336 gives roughly 3165×4096.
        if (w > MaxFullPixels || h > MaxFullPixels) // cap texture area for extreme zoom
        {
            var f = (double)MaxFullPixels / Math.Max(w, h);
            w = (int)(w * f);
            h = (int)(h * f);
        }
        // An unforced request skips the work when the current bitmap already has this width.
        if (!force && v.RenderedWidth == w)
        {
            return;
        }
        // The generation is taken before the task starts; both the task and its continuation check
        // it, so a newer request or an Unrealize drops this result.
        var gen = ++v.Generation;
        var doc = Session.Doc;
        var page = v.Page;
        // Any high-zoom tile from before is cleared, since it may belong to an older layout.
        v.ClearTile();
        _ = Task.Run(() =>
        {
            if (gen != v.Generation)
            {
                return null;
            }
            try
            {
                // Render runs on a thread-pool thread; exceptions become null, which the
                // continuation ignores.
                return doc.Render(page, w, h, true, true, false, false, uint.MaxValue);
            }
            catch (Exception)
            {
                return null;
            }
        }).ContinueWith(t =>
        {
            if (t.Result is null || gen != v.Generation)
            {
                return;
            }
            // The continuation is scheduled on the UI synchronization context captured here, so
            // the bitmap is set on the UI thread.
            v.SetImage(Imaging.ToBitmap(t.Result), w);
        }, TaskScheduler.FromCurrentSynchronizationContext());
        // Every render request restarts the tile timer as well.
        ScheduleTiles();
    }

    private void ScheduleTiles()
    {
        // Stop then Start restarts the interval, so bursts of scrolling produce a single tile
        // pass.
        _tileTimer.Stop();
        _tileTimer.Start();
    }

    /// <summary>For zoom levels beyond the full-page cap, render the visible region at full density.</summary>
    private void RenderTiles()
    {
        if (Session is null)
        {
            return;
        }
        var px = Scale * DeviceScale;
        var viewport = new Rect(_scroll.HorizontalOffset, _scroll.VerticalOffset,
            _scroll.ViewportWidth, _scroll.ViewportHeight);
        foreach (var v in _views.Values)
        {
            var g = Session.Pages[v.Page];
            // Pages within the full-page cap need no tile, and any old tile is cleared.
            if (g.Width * px <= MaxFullPixels && g.Height * px <= MaxFullPixels)
            {
                v.ClearTile();
                continue;
            }
            var pageRect = _rects[v.Page];
            // Only the part of the page inside the viewport is rendered; a sliver under one pixel
            // in either direction clears the tile instead.
            var inter = Rect.Intersect(pageRect, viewport);
            if (inter.IsEmpty || inter.Width < 1 || inter.Height < 1)
            {
                v.ClearTile();
                continue;
            }
            // The intersection is converted from surface pixels to page points relative to the
            // page's top-left. At Scale 2, an intersection starting 200 pixels into the page
            // begins at page point 100.
            var clip = new DisplayRect(
                (inter.X - pageRect.X) / Scale, (inter.Y - pageRect.Y) / Scale,
                inter.Width / Scale, inter.Height / Scale);
            // The current generation is read without incrementing, so a later full render or
            // Unrealize drops this tile.
            var gen = v.Generation;
            var doc = Session.Doc;
            var page = v.Page;
            _ = Task.Run(() =>
            {
                try
                {
                    return doc.RenderRegion(page, px, clip, true, true);
                }
                catch (Exception)
                {
                    return null;
                }
            }).ContinueWith(t =>
            {
                if (t.Result is null || gen != v.Generation)
                {
                    return;
                }
                v.SetTile(Imaging.ToBitmap(t.Result), clip, Scale);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    // ---- Zoom ------------------------------------------------------------------------

    public void SetZoom(double zoom, Point? anchor = null)
    {
        // Zoom is kept between 0.1 and 16, and a change under 0.0001 does nothing.
        zoom = Math.Clamp(zoom, 0.1, 16.0);
        if (Math.Abs(zoom - Zoom) < 0.0001 || Session is null)
        {
            return;
        }
        var a = anchor ?? new Point(_scroll.ViewportWidth / 2, _scroll.ViewportHeight / 2);
        // The anchor's position is divided by the old zoom and multiplied by the new one, so the
        // point under the anchor stays still. Zoom 1 to 2 with vertical offset 100 and anchor Y
        // 300: docY 400, new offset 800 − 300 = 500.
        var docX = (_scroll.HorizontalOffset + a.X) / Zoom;
        var docY = (_scroll.VerticalOffset + a.Y) / Zoom;
        Zoom = zoom;
        // keepPage is false here because the scroll position is set right after from the anchor.
        Relayout(keepPage: false);
        _scroll.ScrollToHorizontalOffset(docX * Zoom - a.X);
        _scroll.ScrollToVerticalOffset(docY * Zoom - a.Y);
        ZoomChanged?.Invoke();
    }

    public void ZoomIn()
    {
        // Any step zoom leaves fit-width mode, so resizing no longer re-fits.
        _fitWidth = false;
        SetZoom(NextStep(Zoom, +1));
    }
    public void ZoomOut()
    {
        _fitWidth = false;
        SetZoom(NextStep(Zoom, -1));
    }

    private static double NextStep(double z, int dir)
    {
        if (dir > 0)
        {
            // The first step strictly above the current zoom, with 0.001 of slack: from 1.0 or
            // 1.05 it goes to 1.10. Past the last step it stays at 16, and below the first it
            // stays at 0.1.
            return Steps.FirstOrDefault(s => s > z + 0.001, 16.0);
        }
        return Steps.LastOrDefault(s => s < z - 0.001, 0.1);
    }

    public void FitWidth()
    {
        if (Session is null || Session.PageCount == 0)
        {
            return;
        }
        // Before layout the viewport width can be 0, so the control's own width is used instead.
        var viewport = _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : ActualWidth;
        var maxW = Session.Pages.Max(g => g.Width) * 96f / 72f;
        // The widest page at zoom 1 is fitted into the viewport less 36 pixels, 32 of which match
        // the margin Relayout adds. A 1000-pixel viewport and a 612-point page give (1000 − 36) /
        // 816 ≈ 1.181.
        SetZoom(Math.Max(0.1, (viewport - 32 - 4) / maxW));
        // Set after SetZoom, so fit-width mode is on once the zoom is applied.
        _fitWidth = true;
    }

    public void FitPage()
    {
        if (Session is null || Session.PageCount == 0)
        {
            return;
        }
        var g = Session.Pages[CurrentPage];
        var viewport = _scroll.ViewportWidth;
        var height = _scroll.ViewportHeight;
        // Both fits keep 32 pixels of margin and the smaller zoom wins, so the whole current page
        // fits in both directions.
        var zw = (viewport - 32) / (g.Width * 96f / 72f);
        var zh = (height - 32) / (g.Height * 96f / 72f);
        // The page is saved before zooming, since SetZoom's centre anchoring and the layout can
        // change CurrentPage.
        var page = CurrentPage;
        SetZoom(Math.Max(0.1, Math.Min(zw, zh)));
        _fitWidth = false;
        GoToPage(page);
    }

    // ---- Navigation ------------------------------------------------------------------

    public void GoToPage(int page)
    {
        // Indices outside the laid-out pages are ignored.
        if (page < 0 || page >= _rects.Count)
        {
            return;
        }
        // Scrolls so the page top sits 8 pixels below the viewport top, and sets CurrentPage
        // directly instead of waiting for UpdateVisible.
        _scroll.ScrollToVerticalOffset(_rects[page].Y - 8);
        CurrentPage = page;
        CurrentPageChanged?.Invoke();
    }

    /// <summary>Scroll a page-space rectangle (display coords) into view - used by search.</summary>
    public void Reveal(int page, DisplayRect r)
    {
        if (page < 0 || page >= _rects.Count)
        {
            return;
        }
        var pr = _rects[page];
        // The page-point rectangle is converted to surface pixels with the page's origin and
        // Scale.
        var y = pr.Y + r.Y * Scale;
        var x = pr.X + r.X * Scale;
        // Scrolls only on the axes where the rectangle is not fully visible, and then puts it a
        // third of the way into the viewport.
        if (y < _scroll.VerticalOffset || y + r.H * Scale > _scroll.VerticalOffset + _scroll.ViewportHeight)
        {
            _scroll.ScrollToVerticalOffset(y - _scroll.ViewportHeight / 3);
        }
        if (x < _scroll.HorizontalOffset || x + r.W * Scale > _scroll.HorizontalOffset + _scroll.ViewportWidth)
        {
            _scroll.ScrollToHorizontalOffset(x - _scroll.ViewportWidth / 3);
        }
    }

    // ---- Input -----------------------------------------------------------------------

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl+wheel zooms around the cursor; plain wheel scrolls (handled by ScrollViewer).
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }
        // The event is marked handled so the ScrollViewer does not also scroll; the zoom anchor is
        // the cursor position relative to the ScrollViewer.
        e.Handled = true;
        var p = e.GetPosition(_scroll);
        _fitWidth = false;
        SetZoom(e.Delta > 0 ? NextStep(Zoom, +1) : NextStep(Zoom, -1), p);
    }

    private (int page, Point pt)? HitPage(Point surfacePoint)
    {
        // Gaps between pages return null; a hit gives the page index and the point in page points
        // from that page's top-left.
        for (var i = 0; i < _rects.Count; i++)
        {
            var r = _rects[i];
            if (r.Contains(surfacePoint))
            {
                return (i, new Point((surfacePoint.X - r.X) / Scale, (surfacePoint.Y - r.Y) / Scale));
            }
        }
        return null;
    }

    /// <summary>Convert a surface point on a known page to page-space top-left points.</summary>
    private Point ToPagePoint(int page, Point surfacePoint)
    {
        // Unlike HitPage this does not require the point to lie on the page, so drags that leave
        // the page still give page coordinates, possibly negative or past the edges.
        var r = _rects[page];
        return new Point((surfacePoint.X - r.X) / Scale, (surfacePoint.Y - r.Y) / Scale);
    }

    internal PageView? ViewOf(int page) => _views.GetValueOrDefault(page);

    /// <summary>Re-reads and redraws one page after its content changed outside the session's notice.</summary>
    public void Refresh(int page)
    {
        // Every cache for the page is dropped before the forced render and the overlay rebuild.
        InvalidateCaches([page]);
        if (ViewOf(page) is { } v)
        {
            RequestRender(v, true);
            RefreshOverlay(v);
        }
    }

    public void RedrawAll()
    {
        // Forces a render of every realized view, even when the width is unchanged.
        foreach (var v in _views.Values)
        {
            RequestRender(v, true);
            RefreshOverlay(v);
        }
    }

    /// <summary>Match highlights drawn above a page (search results).</summary>
    // a page can hold several highlights
    private readonly Dictionary<int, List<DisplayRect>> _searchRects = [];
    /// <summary>
    /// Page-point bands of the current text selection, rebuilt by UpdateSelectionRects and turned
    /// into markup by ApplyMarkup.
    /// </summary>
    private List<DisplayRect> _selectionRects = [];
    /// <summary>
    /// Points gathered while an ink stroke is drawn.
    /// </summary>
    private readonly List<Point> _inkPoints = [];

    // ---- Tools -----------------------------------------------------------------------

    public ViewerTool Tool
    {
        get => _tool;
        set
        {
            // The inline editor is committed on every assignment, even when the tool stays the
            // same.
            CommitEditor();
            if (value != _tool)
            {
                // On a real change the ghost and its cached bitmap are dropped; the pending image
                // survives only for the Image tool and object selections only for EditObjects.
                HideGhost();
                _ghostSource = null;
                if (value != ViewerTool.Image)
                {
                    _pendingImage = null;
                }
                if (value != ViewerTool.EditObjects)
                {
                    _selectedItem = null;
                    _hoverItem = null;
                    _multi.Clear();
                    _marquee = null;
                }
            }
            _tool = value;
            // The hover block is reset every time, and every realized overlay is rebuilt because
            // what it shows depends on the tool.
            _hoverBlock = null;
            // Hand shows the hand cursor, the text tools the I-beam, and any tool not listed
            // (shapes, ink, markups, notes) the crosshair; null leaves the inherited cursor.
            Cursor = value switch
            {
                ViewerTool.Hand => System.Windows.Input.Cursors.Hand,
                ViewerTool.Select => null,
                ViewerTool.AddText or ViewerTool.EditText => System.Windows.Input.Cursors.IBeam,
                ViewerTool.Stamp or ViewerTool.Image or ViewerTool.EditObjects => null,
                _ => System.Windows.Input.Cursors.Cross,
            };
            foreach (var v in _views.Values)
            {
                RefreshOverlay(v);
            }
            ToolChanged?.Invoke();
        }
    }
    public event Action? ToolChanged;
    public event Action? SelectionChanged;
    /// <summary>Request the current placement be applied to other pages (dialog picks targets).</summary>
    public event Action<PrileLia.Core.Stamps.StampPlacement>? ApplyToPagesRequested;
    /// <summary>Raised with short user feedback such as "Copied".</summary>
    public event Action<string>? Status;

    /// <summary>Stamp chosen in the library; used by the Stamp tool (overlay-only, not flattened).</summary>
    public string? StampAssetId
    {
        get => _stampAssetId;
        // A new stamp asset clears the cached ghost bitmap and hides the ghost, so the next
        // pointer move builds one from the new stamp.
        set { _stampAssetId = value; _ghostSource = null; HideGhost(); }
    }

    /// <summary>The currently selected overlay placement, if any.</summary>
    public PrileLia.Core.Stamps.StampPlacement? SelectedStamp { get; private set; }

    private void InitInput()
    {
        // Left-button handlers carry the tools; right-button release goes to OnRightUp.
        _surface.MouseLeftButtonDown += OnDown;
        _surface.MouseMove += OnMove;
        _surface.MouseLeftButtonUp += OnUp;
        // The middle button pans with any tool.
        _surface.MouseDown += (s, e) => { if (e.ChangedButton == MouseButton.Middle) OnDown(s, e); };
        _surface.MouseUp += (s, e) => { if (e.ChangedButton == MouseButton.Middle) OnUp(s, e); };
        _surface.MouseRightButtonUp += OnRightUp;
        // Preview, because the ScrollViewer inside handles the arrow keys before they bubble here.
        PreviewKeyDown += OnKey;
    }

    public void SetSearchResults(IEnumerable<(int page, DisplayRect rect)> hits,
        (int page, DisplayRect rect)? active)
    {
        // Old results are replaced, not merged; hits are grouped per page, so a page can have
        // several.
        _searchRects.Clear();
        foreach (var (p, r) in hits)
        {
            if (!_searchRects.TryGetValue(p, out var l))
            {
                _searchRects[p] = l = [];
            }
            l.Add(r);
        }
        _activeHit = active;
        foreach (var v in _views.Values)
        {
            RefreshOverlay(v);
        }
        // Only the active hit is scrolled into view.
        if (active is { } a)
        {
            Reveal(a.page, a.rect);
        }
    }

    // ---- Clipboard and selection query ------------------------------------------------

    /// <summary>Copy the selected text to the clipboard, or the selected stamp when no text is selected.</summary>
    public void CopySelection()
    {
        // Text wins over a stamp; CopyStamp runs only when nothing of the text is selected.
        var text = SelectedText;
        if (text.Length > 0)
        {
            // Any exception from SetText is swallowed, so the call does not throw.
            try { System.Windows.Clipboard.SetText(text); }
            catch { }
            Status?.Invoke(Loc.T("Status.Copied"));
            return;
        }
        if (SelectedStamp is not null)
        {
            CopyStamp();
        }
    }

    /// <summary>Clear any highlighted text, overlay selections, and hover captions.</summary>
    public void ClearSelection()
    {
        // Clears the text selection, the stamp selection and object selections together, then
        // rebuilds every realized overlay.
        _selection = null;
        _selectionRects.Clear();
        SelectStamp(null);
        _selectedItem = null;
        _hoverItem = null;
        _multi.Clear();
        _marquee = null;
        foreach (var v in _views.Values)
        {
            RefreshOverlay(v);
        }
    }

    // ---- Derived data caches ----------------------------------------------------------
    // These read the whole page and are consulted from input handling paths, so they are
    // computed once per page and dropped whenever the underlying page content changes.

    private readonly Dictionary<int, IReadOnlyList<PrileLia.Core.Text.TextBlock>> _blocksCache = [];
    private readonly Dictionary<int, IReadOnlyList<PrileLia.Core.Forms.FormField>> _fieldsCache = [];
    private readonly Dictionary<int, IReadOnlyList<PrileLia.Core.Text.TextLine>> _linesCache = [];
    private readonly Dictionary<int, IReadOnlyList<PrileLia.Core.Text.PageItem>> _itemsCache = [];
    /// <summary>Drop cached layout data for changed (or all) pages.</summary>
    public void InvalidateCaches(IEnumerable<int>? pages = null)
    {
        // With no page list every cache is cleared; otherwise only the named pages' entries go,
        // across all five caches.
        if (pages is null)
        {
            _blocksCache.Clear();
            _fieldsCache.Clear();
            _linesCache.Clear();
            _itemsCache.Clear();
            _annotsCache.Clear();
            return;
        }
        foreach (var p in pages)
        {
            _blocksCache.Remove(p);
            _fieldsCache.Remove(p);
            _linesCache.Remove(p);
            _itemsCache.Remove(p);
            _annotsCache.Remove(p);
        }
    }

    // Selected objects, for multi-select + align + distribute.
    private readonly List<PrileLia.Core.Text.PageItem> _multi = [];
    /// <summary>
    /// Handle letters taken from a "resize:" tag in ObjectsDown; ObjectsMove checks them for 'w'
    /// and 'n' to pick the fixed corner.
    /// </summary>
    private string _itemHandle = "";
    /// <summary>
    /// Letters of the stamp corner being dragged; StampFromDrag checks them for 'w' and 'n'.
    /// </summary>
    private string _resizeCorner = "";
    /// <summary>
    /// Page the ghost is attached to, or -1 when there is none; a different page makes UpdateGhost
    /// build a new ghost there.
    /// </summary>
    private int _ghostPage = -1;

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While the inline editor has focus only Escape and Ctrl+Enter are taken; every other key
        // goes to the editor untouched.
        if (_editor is not null && _editor.IsKeyboardFocusWithin)
        {
            if (e.Key == Key.Escape)
            {
                CancelEditor();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                CommitEditor();
                e.Handled = true;
            }
            return;
        }
        // Keys typed into any other text box, such as the note card, are left alone.
        if (e.OriginalSource is TextBox)
            return;
        // Delete works in this order: the selected stamp, then the selected object, then the
        // selected note; the first that applies takes the key.
        if (e.Key == Key.Delete)
        {
            if (SelectedStamp is not null)
            {
                DeleteStamp(SelectedStamp, false);
                e.Handled = true;
            }
            else if (DeleteSelectedItem())
                e.Handled = true;
            else if (DeleteSelectedNote())
                e.Handled = true;
        }
        else if (Tool == ViewerTool.EditObjects && e.Key == Key.Escape && _selectedItem is not null)
        {
            // Escape in object editing with a selection only deselects and keeps the tool.
            ClearSelection();
            SelectionChanged?.Invoke();
            e.Handled = true;
        }
        else if (Tool == ViewerTool.EditObjects && e.Key is Key.Enter or Key.F2
                 && SelectedItem?.Block is not null)
        {
            EditSelectedText();
            e.Handled = true;
        }
        else if (Tool == ViewerTool.EditObjects && e.Key == Key.Tab)
        {
            // Tab walks forward through the page's items and Shift+Tab backward.
            SelectNextItem((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // A general Escape drops the pending image, the ghost, the note card and all
            // selections, and returns to the Select tool.
            _pendingImage = null;
            HideGhost();
            CloseNotePopup();
            ClearSelection();
            Tool = ViewerTool.Select;
            e.Handled = true;
        }
        else if (_selectedItem is not null && e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            // arrow keys nudge the selected object
            NudgeSelectedItem(e.Key);
            e.Handled = true;
        }
        else if (SelectedStamp is not null && e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            // A stamp moves 1 page point per press, 10 with Shift; the move goes through
            // UpdateStamp with the MoveStamp label.
            double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
            var p = SelectedStamp;
            var moved = p.Rect with
            {
                X = p.Rect.X + (e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0),
                Y = p.Rect.Y + (e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0),
            };
            UpdateStamp(p, p with { Rect = moved }, Loc.T("Undo.MoveStamp"), true);
            e.Handled = true;
        }
    }

    private StampPlacement StampFromDrag(Point p, Drag kind)
    {
        var original = _dragOriginal;
        // The press point is converted with the current layout, so the drag offset is measured in
        // page points.
        var start = ToPagePoint(_dragPage, _dragStart);
        var pageSize = Session.Pages[original.Page];
        switch (kind)
        {
            case Drag.MoveStamp:
            {
                // Moving offsets the original rectangle by the pointer travel and clamps it to the
                // page.
                DisplayRect moved = original.Rect with { X = original.Rect.X + p.X - start.X, Y = original.Rect.Y + p.Y - start.Y };
                return original with { Rect = PlacementPlanner.Clamp(moved, pageSize.Width, pageSize.Height) };
            }
            case Drag.RotateStamp:
            {
                double cx = original.Rect.X + original.Rect.W / 2, cy = original.Rect.Y + original.Rect.H / 2;
                // Atan2 with (dx, −dy) measures clockwise from straight up, in degrees: pointer
                // above the centre gives 0, to the right 90, below 180, and to the left −90, which
                // becomes 270 after the wrap below.
                double a = Math.Atan2(p.X - cx, -(p.Y - cy)) * 180 / Math.PI;
                // Shift rounds to 15° steps, so 52° becomes 45°.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    a = Math.Round(a / 15) * 15;
                return original with { Rotation = (a + 360) % 360 };
            }
            default:
                // Resize keeps the original height-to-width ratio and follows the pointer's X
                // only; the corner opposite the dragged one stays fixed. A 100×50 stamp at (10,
                // 10) dragged by its south-east corner to X 210 becomes 200×100, still at (10,
                // 10).
                double ratio = original.Rect.H / Math.Max(0.01, original.Rect.W);
                double fixedX = _resizeCorner.Contains('w') ? original.Rect.Right : original.Rect.X;
                double fixedY = _resizeCorner.Contains('n') ? original.Rect.Bottom : original.Rect.Y;
                // Width is never below 8 page points; dragging past the fixed edge mirrors the
                // distance instead of flipping the rectangle.
                double w = Math.Max(8, Math.Abs(p.X - fixedX));
                double h = w * ratio;
                double nx = _resizeCorner.Contains('w') ? fixedX - w : fixedX;
                double ny = _resizeCorner.Contains('n') ? fixedY - h : fixedY;
                return original with { Rect = new DisplayRect(nx, ny, w, h) };
        }
    }

    private void PreviewStampDrag(Point p)
    {
        // drag only moves a preview
        var preview = StampFromDrag(p, _drag);
        var v = ViewOf(_dragPage);
        if (v is null) return;
        // Only overlay images tagged with a placement of the same Id are moved, so other stamps
        // stay put during the drag.
        foreach (var img in v.Overlay.Children.OfType<Image>().Where(i => i.Tag is StampPlacement t && t.Id == preview.Id))
        {
            Canvas.SetLeft(img, preview.Rect.X);
            Canvas.SetTop(img, preview.Rect.Y);
            img.Width = preview.Rect.W;
            img.Height = preview.Rect.H;
            img.RenderTransform = new RotateTransform(preview.Rotation);
        }
        // The last Canvas child on the overlay is taken as the selection chrome and replaced with
        // chrome at the preview's position.
        if (v.Overlay.Children.OfType<Canvas>().LastOrDefault() is { } chrome) v.Overlay.Children.Remove(chrome);
        AddSelectionChrome(v.Overlay, preview.Rect, preview.Rotation, rotatable: true, linked: preview.Group is not null);
    }

    private double ToPdfX(int page, Point pt) => Session.Pages[page].ToPage(pt.X, pt.Y).X;
    private double ToPdfY(int page, Point pt) => Session.Pages[page].ToPage(pt.X, pt.Y).Y;

    private void ApplyMarkup(ViewerTool kind)
    {
        // Needs a selection that produced at least one band.
        if (_selection is not { } sel || _selectionRects.Count == 0)
            return;
        // Any tool other than Underline and StrikeOut gets Highlight. For the colour, anything
        // other than Underline and Highlight gets the red-brown.
        int subtype = kind switch { ViewerTool.Underline => (int)AnnotType.Underline, ViewerTool.StrikeOut => (int)AnnotType.StrikeOut, _ => (int)AnnotType.Highlight };
        // The bands are copied, because the list is cleared right after.
        var rects = _selectionRects.ToList();
        var color = kind switch
        {
            ViewerTool.Underline => new Rgba(35, 64, 240, 255),
            ViewerTool.Highlight => MarkupColor,
            _ => new Rgba(194, 61, 22, 255),
        };
        // The markup is added on the selection's page, and the selection is dropped afterwards.
        Session.Mutate(Loc.T("Undo.Markup"), d => d.AddMarkup(sel.Page, subtype, rects, color), [sel.Page]);
        _selection = null;
        _selectionRects.Clear();
        if (ViewOf(sel.Page) is { } v)
            RefreshOverlay(v);
        SelectionChanged?.Invoke();
    }

    private static Brush Brush(Rgba c) => new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));

    private void UpdateShapePreview(Point p)
    {
        // Preview coordinates are page points relative to the drag page.
        var start = ToPagePoint(_dragPage, _dragStart);
        if (_preview is Line l)
        {
            l.X1 = start.X;
            l.Y1 = start.Y;
            l.X2 = p.X;
            l.Y2 = p.Y;
        }
        else if (_preview is not null)
        {
            // Boxes are normalized so dragging up or left still gives positive width and height.
            Canvas.SetLeft(_preview, Math.Min(start.X, p.X));
            Canvas.SetTop(_preview, Math.Min(start.Y, p.Y));
            _preview.Width = Math.Abs(p.X - start.X);
            _preview.Height = Math.Abs(p.Y - start.Y);
        }
    }

    private void CommitShape(Point p)
    {
        var start = ToPagePoint(_dragPage, _dragStart);
        // A drag shorter than 3 page points counts as a click: the preview is taken off and
        // nothing is drawn.
        if ((p - start).Length < 3)
        {
            if (_preview is not null)
                ViewOf(_dragPage)?.Overlay.Children.Remove(_preview);
            return;
        }
        var ops = new List<PathOp>();
        double x = Math.Min(start.X, p.X), y = Math.Min(start.Y, p.Y);
        double w = Math.Abs(p.X - start.X), h = Math.Abs(p.Y - start.Y);
        switch (Tool)
        {
            case ViewerTool.Rectangle:
                ops.AddRange([PathOp.Move(x, y), PathOp.Line(x + w, y), PathOp.Line(x + w, y + h), PathOp.Line(x, y + h), PathOp.Close()]);
                break;
            case ViewerTool.Ellipse:
                // 0.5523 is the usual control-point factor for approximating a quarter ellipse
                // with one cubic Bézier; four of them, one per quadrant, go around from the
                // rightmost point.
                const double k = 0.5523;
                double cx = x + w / 2, cy = y + h / 2, rw = w / 2, rh = h / 2;
                ops.Add(PathOp.Move(cx + rw, cy));
                ops.Add(PathOp.Cubic(cx + rw, cy + k * rh, cx + k * rw, cy + rh, cx, cy + rh));
                ops.Add(PathOp.Cubic(cx - k * rw, cy + rh, cx - rw, cy + k * rh, cx - rw, cy));
                ops.Add(PathOp.Cubic(cx - rw, cy - k * rh, cx - k * rw, cy - rh, cx, cy - rh));
                ops.Add(PathOp.Cubic(cx + k * rw, cy - rh, cx + rw, cy - k * rh, cx + rw, cy));
                ops.Add(PathOp.Close());
                break;
            case ViewerTool.Line:
                ops.AddRange([PathOp.Move(start.X, start.Y), PathOp.Line(p.X, p.Y)]);
                break;
            case ViewerTool.Arrow:
                ops.AddRange([PathOp.Move(start.X, start.Y), PathOp.Line(p.X, p.Y)]);
                // Head wings are 8 + 3 × InkWidth long (14 for width 2), at ±0.45 radians to the
                // shaft, drawn back from the tip.
                double ang = Math.Atan2(p.Y - start.Y, p.X - start.X), head = 8 + InkWidth * 3;
                ops.Add(PathOp.Move(p.X - head * Math.Cos(ang - 0.45), p.Y - head * Math.Sin(ang - 0.45)));
                ops.Add(PathOp.Line(p.X, p.Y));
                ops.Add(PathOp.Line(p.X - head * Math.Cos(ang + 0.45), p.Y - head * Math.Sin(ang + 0.45)));
                break;
        }
        // Page, colour and width are copied into locals, so the Mutate lambda uses the values at
        // commit time.
        int page = _dragPage;
        var color = InkColor;
        double width = InkWidth;
        Session.Mutate(Loc.T("Undo.Draw"), doc => doc.AddPath(page, ops, color, width, null), [page]);
    }

    private async Task AddNote(int page, Point pt)
    {
        // Yielding lets the current input handler finish before the note is created and its card
        // opened.
        await Task.Yield();
        // Counting Text notes before and after tells whether the add really produced one; the last
        // Text note on the page is taken as the new one.
        int before = CommentsOf(page).Count(a => a.Subtype == (int)AnnotType.Text);
        // The note is placed 10 page points up and left of the click, with the first NoteColors
        // entry.
        Session.Mutate(Loc.T("Undo.Note"), d => d.AddNote(page, pt.X - 10, pt.Y - 10, "", NoteColors[0].Color), [page]);
        _annotsCache.Remove(page);
        // The tool goes back to Select before the card opens, so the note's icon is shown as a
        // target.
        Tool = ViewerTool.Select;
        var added = CommentsOf(page).Where(a => a.Subtype == (int)AnnotType.Text).LastOrDefault();
        if (added is not null && CommentsOf(page).Count(a => a.Subtype == (int)AnnotType.Text) > before)
        {
            _newNote = (page, added.Index);
            OpenNotePopup(page, added);
        }
    }

    private void AddImage(int page, Point pt)
    {
        // a picture goes only through the file picker
        string? path = Dialogs.OpenImage();
        if (path is null)
            return;
        BgraImage img;
        try
        {
            // The image is passed through Limit(3000); load failures are shown as an error dialog
            // and nothing is added.
            img = BgraImage.Load(path).Limit(3000);
        }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("Error.Title"), ex.Message);
            return;
        }
        var pageSize = Session.Pages[page];
        // The image is sized as if it were 150 dpi, capped at half the page width, and centred on
        // the click. A 1500-pixel-wide image would be 720 pt; on a 612-pt page it becomes 306 pt,
        // with height keeping the aspect.
        double w = Math.Min(pageSize.Width * 0.5, img.Width * 72 / 150.0);
        double h = w * img.Height / img.Width;
        var rect = PlacementPlanner.Clamp(new DisplayRect(pt.X - w / 2, pt.Y - h / 2, w, h), pageSize.Width, pageSize.Height);
        Session.Mutate(Loc.T("Undo.Image"), d => d.AddImage(page, img.Pixels, img.Width, img.Height, rect), [page]);
        Tool = ViewerTool.EditObjects;
    }

    private async Task OpenLink(string uri)
    {
        // Only http, https and mailto links are considered, and each needs the user's confirmation
        // before opening.
        if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return;
        if (await Dialogs.Confirm(Loc.T("Link.Title"), Loc.F("Link.Body", uri), Loc.T("Link.Open")))
            Dialogs.OpenUrl(uri);
    }

    private void OpenEditor(int page, DisplayRect box, PrileLia.Core.Text.TextBlock? block)
    {
        // Any editor already open is committed first, so only one exists at a time.
        CommitEditor();
        // An existing block supplies its own font, size, colour, weight and style; new text uses
        // the viewer's text defaults.
        double fontSize = block?.FontSize ?? TextSize;
        string fontName = block?.FontFamily ?? TextFont;
        var foreground = block?.Color ?? TextColor;
        _editor = new TextBox
        {
            Text = block?.Text ?? "",
            FontFamily = new FontFamily(fontName),
            FontSize = fontSize,
            FontWeight = block?.Bold == true ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = block?.Italic == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
            Foreground = Brush(foreground),
            // a white plate over the page, so nothing from it shows through the box
            Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
            BorderBrush = (Brush)FindResource("NorneriaAccentBrush"),
            BorderThickness = new Thickness(1 / Scale),
            Padding = new Thickness(0),
            // never shorter than the target box
            MinHeight = box.H,
            AcceptsReturn = true,
            FlowDirection = block?.RightToLeft == true || TextLayout.IsRtl(block?.Text ?? "")
                || (block is null && Loc.IsArabic) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            CaretBrush = Brushes.Black,
        };
        // the digits you type are the digits the page shows, whatever the locale says
        NumberSubstitution.SetSubstitution(_editor, NumberSubstitutionMethod.European);
        // The editor's language is fixed to en-US.
        _editor.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        // Text counts as one line when it is new, or has at most one line and no line break; such
        // boxes grow sideways instead of wrapping.
        bool oneLine = block is null || (block.Lines <= 1 && !block.Text.Contains('\n'));
        if (block is null && _editor.FlowDirection == FlowDirection.RightToLeft)
            box = box with { X = box.X - box.W }; // grow leftwards from the clicked right edge
        if (oneLine)
        {
            // the box grows with the text instead of wrapping it
            _editor.TextWrapping = TextWrapping.NoWrap;
            // Minimum width is the larger of the box width and four times the font size, plus 2;
            // at size 12 with a 30-wide box that is 50.
            _editor.MinWidth = Math.Max(box.W, fontSize * 4) + 2;
            bool rtlBox = _editor.FlowDirection == FlowDirection.RightToLeft;
            // A right-to-left one-line box is re-anchored on every size change so its right edge
            // stays at box.Right + 1 while it grows.
            _editor.SizeChanged += (_, _) => { if (_editor is not null && rtlBox) Canvas.SetLeft(_editor, box.Right + 1 - _editor.ActualWidth); };
        }
        else
        {
            _editor.TextWrapping = TextWrapping.Wrap;
            _editor.Width = Math.Max(box.W, fontSize * 4) + 2;
        }
        // Line height is set only when the block reports one larger than its font size.
        if (block?.LineHeight is { } lh && lh > fontSize)
        {
            System.Windows.Controls.TextBlock.SetLineHeight(_editor, lh);
            System.Windows.Controls.TextBlock.SetLineStackingStrategy(
                _editor, LineStackingStrategy.BlockLineHeight);
        }
        _editor.TextChanged += (_, _) =>
        {
            if (_editor is null) return;
            // keep the reading direction of what is being typed
            if (_editor.Text.Length > 0)
                _editor.FlowDirection = TextLayout.IsRtl(_editor.Text)
                    || (block?.RightToLeft == true && TextLayout.ContainsRtl(_editor.Text))
                    ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        };
        // The target is stored before the overlay rebuild, which shows the editor.
        _editorTarget = (page, box, block);
        if (ViewOf(page) is { } v)
            RefreshOverlay(v);
        // Focus and select-all run at Input priority, once the editor is in the visual tree.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            _editor?.Focus();
            _editor?.SelectAll();
        });
        Status?.Invoke(Loc.T("Status.EditorHint"));
    }

    private void CancelEditor()
    {
        // Only the editor element and its target are dropped; nothing is written.
        if (_editor?.Parent is Canvas p)
            p.Children.Remove(_editor);
        _editor = null;
        _editorTarget = null;
    }

    // ============================================================
    //  Text editing (in place, Acrobat style)
    // ============================================================

    #region Editor

    /// <summary>Closes the inline editor, applying its content to the document — an existing text block is replaced, a new one added.</summary>
    public void CommitEditor()
    {
        // Without an editor, a target or a session the editor is just removed.
        if (_editor is null || _editorTarget is not (var pg, var box, var block) || Session is null)
        {
            CancelEditor();
            return;
        }
        // Every value is read before CancelEditor, which clears _editor; trailing whitespace and
        // blank lines are trimmed.
        var content = _editor.Text.TrimEnd();
        var family = _editor.FontFamily.Source;
        double size = _editor.FontSize;
        bool bold = _editor.FontWeight == FontWeights.Bold;
        bool italic = _editor.FontStyle == FontStyles.Italic;
        var color = _editor.Foreground is SolidColorBrush b
            ? new Rgba(b.Color.R, b.Color.G, b.Color.B, b.Color.A)
            : Rgba.Black;
        bool rtlEditor = _editor.FlowDirection == FlowDirection.RightToLeft;

        CancelEditor();

        if (block is not null)
        {
            // An existing block is rewritten only when text, font, size, weight, style or colour
            // differ.
            if (content == block.Text && family == block.FontFamily && Math.Abs(size - block.FontSize) < 0.01
                && bold == block.Bold && italic == block.Italic && color == block.Color)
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

        // New text that is empty after trimming adds nothing.
        if (content.Length == 0)
            return;

        var newSpec = new TextSpec
        {
            Text = content, FontFamily = family, Size = size,
            Bold = bold, Italic = italic, Color = color,
            Align = TextAlign.Start,
            RightToLeft = rtlEditor && TextLayout.ContainsRtl(content) ? true : null, // Arabic editor → shaped
        };
        var layout = TextLayout.Layout(newSpec);

        // The box was a click point: anchor at its left edge going down (RTL → at its right edge).
        double x = layout.RightToLeft ? box.Right - layout.Width : box.X;
        double y = box.Y;

        // The first 12 of the 32 hex digits of a new GUID serve as the id passed to the writer.
        var id = System.Guid.NewGuid().ToString("N")[..12];
        Session.Mutate(Loc.T("Undo.AddText"), d =>
        {
            var w = new PdfTextWriter(d, pg);
            w.Add(layout, x, y, 1, false, null, id);
            w.Commit();
        }, new[] { pg });
        _blocksCache.Remove(pg);
        // After adding, the tool switches to object editing and selects whatever now lies at the
        // new text's box.
        Tool = ViewerTool.EditObjects;
        ReselectNear(pg, new DisplayRect(x, y, layout.Width, layout.Height));
        Status?.Invoke(Loc.T("Status.TextItemHint"));
    }

    public void ApplyTextStyle(string? font = null, double? size = null, Rgba? color = null, bool? bold = null)
    {
        // The defaults are updated even without an open editor; bold changes only the editor and
        // is not kept as a default.
        if (font is not null) TextFont = font;              // the style applies to the next text even outside the editor
        if (size is not null) TextSize = size.Value;
        if (color is not null) TextColor = color.Value;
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
    /// <summary>
    /// With a group selected, this lists the members; with one item, that item alone; otherwise it
    /// is empty.
    /// </summary>
    public IReadOnlyList<PageItem> SelectedItems => _multi.Count > 0 ? _multi
        : _selectedItem is { } s ? new[] { s } : Array.Empty<PageItem>();

    /// <summary>
    /// 5 screen pixels in page units, never below 1.5 points: 3.75 at Scale 1.333, but 1.5 at Scale
    /// 5.33.
    /// </summary>
    private double HitTolerance => Math.Max(1.5, 5 / Scale);

    /// <summary>
    /// Items are cached per page; a read failure is cached as an empty list until the page's cache
    /// entry is dropped.
    /// </summary>
    private IReadOnlyList<PageItem> ItemsOf(int page)
    {
        if (Session is null)
            return Array.Empty<PageItem>();
        if (!_itemsCache.TryGetValue(page, out var items))
        {
            try { items = PageObjects.GetItems(Session.Doc, page); }
            catch { items = Array.Empty<PageItem>(); }
            _itemsCache[page] = items;
        }
        return items;
    }

    /// <summary>Same page and same handles — items come recomputed as fresh records, so we compare by content.</summary>
    private static bool Same(PageItem a, PageItem b)
        => a.Page == b.Page && a.Objects.SequenceEqual(b.Objects);

    /// <summary>
    /// With a group selected, membership is checked against the group; otherwise against the single
    /// item.
    /// </summary>
    private bool IsSelected(PageItem i) => _multi.Count > 0
        ? _multi.Any(m => Same(m, i))
        : _selectedItem is not null && Same(_selectedItem, i);

    private void SelectItem(PageItem? item)
    {
        // Selecting one item, or null, always ends any group.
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
        // Zero or one item falls back to single selection.
        if (items.Count <= 1)
        {
            SelectItem(items.FirstOrDefault());
            return;
        }
        _multi.Clear();
        _multi.AddRange(items);
        // The union of member boxes becomes the synthetic item's box, and its object list holds
        // every member's objects without duplicates, so move and delete act on the whole group.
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
        // Switching the tool first makes the object overlay active before anything is selected.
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
        // Items at least 90% of the page in both directions are left out as background; an item
        // large in only one direction is kept.
        SelectItems(page, ItemsOf(page)
            .Where(i => i.Box.W < g.Width * 0.9 || i.Box.H < g.Height * 0.9)   // not the background
            .ToList());
    }

    private void SelectNextItem(bool back)
    {
        int page = _selectedItem?.Page ?? CurrentPage;
        // Items are ordered in rows by rounding Y / 6, then by X: tops at 100 and 102 both round
        // to 17 and share a row.
        var list = ItemsOf(page).OrderBy(i => System.Math.Round(i.Box.Y / 6)).ThenBy(i => i.Box.X).ToList();
        if (list.Count == 0)
            return;
        int idx = _selectedItem is null || _multi.Count > 0 ? -1 : list.FindIndex(i => Same(i, _selectedItem));
        // The index wraps around; without a single selection, forward starts at the first item and
        // backward at the last.
        idx = idx < 0 ? (back ? list.Count - 1 : 0) : (idx + (back ? -1 : 1) + list.Count) % list.Count;
        SelectItem(list[idx]);
        // The chosen item is scrolled into view.
        Reveal(page, list[idx].Box);
    }

    public void EditSelectedText()
    {
        if (SelectedItem is not { Block: { } block } item)
            return;
        // The object selection is dropped so its chrome does not show around the editor.
        SelectItem(null);
        OpenEditor(item.Page, block.Box, block);
    }

    private bool ObjectsDown(int page, Point pt, MouseButtonEventArgs e)
    {
        // _editOnClick is reset for each press; only a click on an already-selected text item sets
        // it again.
        _editOnClick = false;
        var mods = Keyboard.Modifiers;
        bool cycle = (mods & ModifierKeys.Alt) != 0;
        bool keepGroup = (mods & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;

        // 1) Handle of the selected item.
        if (e.OriginalSource is FrameworkElement hel && hel.Tag is string h &&
            h.StartsWith("resize:") && _multi.Count == 0 && _selectedItem is { Page: var pg2 } && pg2 == page)
        {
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
            // Shift or Ctrl on empty space keeps the selection so the rubber band can add to it.
            if (!keepGroup)
                SelectItem(null);
            _marqueeStart = pt;
            _marquee = null;
            _drag = Drag.Marquee;
            _surface.CaptureMouse();
            return true;
        }

        var item = hits[0];
        // Alt on a stack of items selects the one after the current selection in hit order,
        // wrapping around.
        if (cycle && _multi.Count == 0 && _selectedItem is not null && hits.Count > 1)
        {
            int i = hits.ToList().FindIndex(u => Same(u, _selectedItem));
            if (i >= 0)
                item = hits[(i + 1) % hits.Count];  // cycle through stacked items
        }

        // Shift or Ctrl toggles the hit item in or out of the page's selection and starts dragging
        // the result.
        if (keepGroup)
        {
            var list = SelectedItems.Where(s => s.Page == page).ToList();
            int at = list.FindIndex(s => Same(s, item));
            if (at >= 0)
                list.RemoveAt(at);     // ctrl on a selected group → take it out, ctrl again → back in
            else
                list.Add(item);
            SelectItems(page, list);
            if (_selectedItem is not null)
                BeginItemDrag(Drag.MoveObject);   // drag the whole group at once, like Acrobat
            return true;
        }

        // A double click on text opens the editor on the block's box.
        if (e.ClickCount >= 2 && item.Block is not null)
        {
            // Only a double click opens the editor — a single click just selects and drags the text.
            SelectItem(null);
            OpenEditor(page, item.Block.Box, item.Block);
            return true;
        }

        if (!(_multi.Count == 0 && _selectedItem is not null && Same(_selectedItem, item)))
            SelectItem(item);                  // a different item is selected → select it here too
        else if (item.Block is not null)
            _editOnClick = true;               // single click on an already-selected text: enter it when released
        BeginItemDrag(Drag.MoveObject);
        return true;
    }

    private void BeginItemDrag(Drag kind)
    {
        // The box before the drag is saved; the snapshot waits for the first real move.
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
            // The band is normalized from the start corner to the pointer, so it can be drawn in
            // any direction.
            var origin = _marqueeStart;
            _marquee = new DisplayRect(Math.Min(origin.X, p.X), Math.Min(origin.Y, p.Y),
                Math.Abs(p.X - origin.X), Math.Abs(p.Y - origin.Y));
            if (ViewOf(_dragPage) is { } mv) RefreshOverlay(mv);
            return;
        }
        if (_selectedItem is not { } item)
            return;
        var start = ToPagePoint(_dragPage, _dragStart);
        // Travel under 2 screen pixels is ignored until the snapshot exists; after that every move
        // counts.
        if ((p - start).Length * Scale < 2 && _dragSnapshot is null)
            return;                                   // a couple of pixels of jitter isn't a move
        // Once the item really moves, release no longer opens the editor.
        _editOnClick = false;
        var pg = Session!.Pages[item.Page];
        var orig = _itemBoxBefore;
        _guideX = _guideY = null;

        DisplayRect box;
        if (_drag == Drag.MoveObject)
        {
            box = orig with { X = orig.X + p.X - start.X, Y = orig.Y + p.Y - start.Y };
            // Snapping is on unless Alt is held.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                box = Snap(item.Page, box);
        }
        else
        {
            // Resize: the opposite corner is fixed; dragged corner follows the cursor.
            if (item.Kind == PageItemKind.Text)
            {
                double left = orig.X, right = orig.Right;
                // Text resizes only horizontally, keeping its height and at least 20 points of
                // width.
                if (_itemHandle!.Contains('w'))
                    left = Math.Min(p.X, right - 20);
                else
                    right = Math.Max(p.X, left + 20);
                box = new DisplayRect(left, orig.Y, right - left, orig.H);
            }
            else
            {
                // Operator precedence makes this (Kind == Group) XOR Shift: groups (form objects
                // holding an image) keep their aspect ratio by default and Shift frees them, while
                // other items are free by default and Shift locks the ratio.
                bool keepRatio = item.Kind == PageItemKind.Group ^ (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                double fx = _itemHandle!.Contains('w') ? orig.Right : orig.X;
                double fy = _itemHandle.Contains('n') ? orig.Bottom : orig.Y;
                // Non-text items keep at least 4 points in each direction; with keepRatio, height
                // follows width by the original proportion.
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
        // The live box is clamped to the page; only the in-memory copy changes until ObjectsUp.
        _selectedItem = item with { Box = PlacementPlanner.Clamp(box, pg.Width, pg.Height) };
        if (ViewOf(item.Page) is { } v)
            RefreshOverlay(v);
    }

    private DisplayRect Snap(int page, DisplayRect r)
    {
        var pg = Session!.Pages[page];
        // Snap reach is 6 screen pixels expressed in page units: 4.5 points at Scale 1.333.
        double reach = 6 / Scale;
        // Items sharing any object with the moving one are skipped, so it cannot snap to its own
        // edges.
        var movingIds = _selectedItem!.Objects.ToHashSet();   // the dragged object's own boxes aren't targets

        // The page's centre lines are always targets, along with each other item's two edges and
        // centre.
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
        // Both axes run the same edge-against-target search independently, and each snap records
        // its guide line for the overlay.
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

    /// <summary>Snap state shared by the X and Y passes of one move.</summary>
    private struct SnapHit
    {
        /// <summary>The farthest an edge may sit from a target line and still snap, in page units.</summary>
        public double reach;
    }

    /// <summary>
    /// Snaps whichever edge (start, end or centre) lies nearest a target line within reach: the
    /// shift that puts it on the line and the line itself for the guide, or (0, null) when none is
    /// in reach.
    /// </summary>
    private static (double delta, double? guide) Snap(double[] edges, List<double> targets, ref SnapHit hit)
    {
        // Every edge is tried against every target; a closer pair replaces the previous one, and
        // with <= a later pair at equal distance wins. Edges 10, 50, 30 against target 52 with
        // reach 4.5 give shift +2 and guide 52.
        double best = hit.reach;
        (double, double?) found = (0, null);
        foreach (var e in edges)
            foreach (var t in targets)
                if (Math.Abs(t - e) <= best)
                {
                    best = Math.Abs(t - e);
                    found = (t - e, t);
                }
        return found;
    }

    private ImageSource? Snapshot(int page, DisplayRect box)
    {
        try
        {
            // Without a rendered bitmap for the page there is no snapshot, and the overlay draws
            // no floating copy.
            if (ViewOf(page)?.Bitmap is not { } bmp || Session is null)
                return null;
            // sx is bitmap pixels per page point, used for both axes; the crop is widened by one
            // pixel and clipped to the bitmap. For a 1632-pixel bitmap of a 612-pt page, sx ≈
            // 2.667, and box (100, 200, 50, 20) gives x 266, y 533, w 135, h 55.
            double sx = bmp.PixelWidth / Session.Pages[page].Width;
            int x = (int)Math.Floor(Math.Max(0, box.X) * sx), y = (int)Math.Floor(Math.Max(0, box.Y) * sx);
            int w = Math.Min(bmp.PixelWidth - x, (int)Math.Ceiling(box.W * sx) + 1);
            int h = Math.Min(bmp.PixelHeight - y, (int)Math.Ceiling(box.H * sx) + 1);
            if (w <= 0 || h <= 0)
                return null;
            var c = new CroppedBitmap(bmp, new Int32Rect(x, y, w, h));
            // Freezing makes the cropped bitmap immutable.
            c.Freeze();
            return c;
        }
        catch { return null; }
    }

    private void ObjectsUp(Point sp)
    {
        // Guides and snapshot are cleared first, so the next overlay rebuild shows neither.
        _guideX = _guideY = null;
        _dragSnapshot = null;
        if (_selectedItem is not { } item || Session is null)
            return;
        // A click under 2 surface pixels, or a drag that ended where it began, restores the
        // original box and writes nothing.
        if ((sp - _dragStart).Length < 2 || item.Box == _itemBoxBefore)
        {
            _selectedItem = item with { Box = _itemBoxBefore };   // click without a real move
            if (ViewOf(item.Page) is { } v)
                RefreshOverlay(v);
            if (_editOnClick)
                EditSelectedText();   // deferred entry for the already-selected item
            return;
        }
        // A real move or resize is committed from the saved box to the live box.
        ApplyItemBox(item, _itemBoxBefore, item.Box);
    }

    /// <summary>Rubber-band select: everything mostly inside the rectangle.</summary>
    internal void FinishMarquee()
    {
        var box = _marquee;
        _marquee = null;
        int page = _dragPage;
        // The band must exceed 3 screen pixels in both directions, so a plain click does not
        // rubber-band select.
        if (box is { } r && r.W * Scale > 3 && r.H * Scale > 3)
        {
            var pg = Session!.Pages[page];
            // An item is taken when at least 60% of its area lies inside the band, and backgrounds
            // are skipped: a 100×20 item with 1300 of its 2000 inside qualifies.
            var hits = ItemsOf(page).Where(i => (i.Box.W < pg.Width * 0.9 || i.Box.H < pg.Height * 0.9)
                && Overlap(i.Box, r) >= 0.6 * Math.Max(0.01, i.Box.W * i.Box.H)).ToList();
            // Shift or Ctrl adds the new hits to what is already selected on the page, without
            // duplicates.
            if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0)
                hits = SelectedItems.Where(s => s.Page == page).Concat(hits.Where(p => !IsSelected(p))).ToList();
            SelectItems(page, hits);
        }
        if (ViewOf(page) is { } v)
            RefreshOverlay(v);
    }

    #endregion

    private void ObjectsHover(int page, Point pt)
    {
        // The cursor turns to an I-beam over the text item that alone is selected, and to move
        // arrows over any other item.
        var item = PageObjects.HitItem(ItemsOf(page), pt.X, pt.Y, HitTolerance);
        Cursor = item == null
            ? null
            : item.Block != null && IsSelected(item) && _multi.Count == 0
                ? Cursors.IBeam
                : Cursors.SizeAll;
        // The overlay is rebuilt only when the hovered item changes.
        if (item != null && _hoverItem != null && Same(item, _hoverItem))
        {
            return;
        }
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
        // The page's items are re-read, since those held before the edit describe the old state.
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
        // Each box is matched to its best item once; two boxes that land on the same item keep one
        // entry.
        _itemsCache.Remove(page);
        var items = ItemsOf(page);
        var picked = new List<PageItem>();
        foreach (var box in boxes)
        {
            var hit = BestAt(items, box);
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
        // Score is the overlap minus a quarter of the area difference, and the winner must cover
        // more than 30% of the box (at least 0.3). For a 100×20 box, an identical item scores 2000
        // and a 100×40 item covering it 1500.
        return items
            .OrderByDescending(i => Overlap(i.Box, box) - 0.25 * Math.Abs((i.Box.W * i.Box.H) - (box.W * box.H)))
            .FirstOrDefault(i => Overlap(i.Box, box) > 0.3 * Math.Max(1, box.W * box.H));
    }

    /// <summary>Area two rectangles share, in user-space units.</summary>
    private static double Overlap(DisplayRect a, DisplayRect b)
    {
        // Non-overlapping rectangles, or ones only touching along an edge, share 0 area.
        var w = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        var h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        return w <= 0 || h <= 0 ? 0 : w * h;
    }

    /// <summary>Deletes the selected item from its page.</summary>
    public bool DeleteSelectedItem()
    {
        // With a group selected, _selectedItem is the synthetic union item, so all members'
        // objects are removed together.
        var item = _selectedItem;
        if (item == null || Session == null)
        {
            return false;
        }
        Session.Mutate(Loc.T("Undo.DeleteObject"), d => PageObjects.RemoveObjects(d, item.Page, item.Objects), [item.Page]);
        _selectedItem = null;
        _multi.Clear();
        _itemsCache.Remove(item.Page);
        SelectionChanged?.Invoke();
        return true;
    }

    /// <summary>Deletes the selected object; for buttons that take an action.</summary>
    public void DeleteSelectedObject() => DeleteSelectedItem();

    /// <summary>Re-draws the selected text in another font, weight or size.</summary>
    public void SetSelectedFont(string family, bool bold, double? size = null)
        => RestyleSelectedText(family, size, null, bold);

    /// <summary>Re-draws the selected text in another colour.</summary>
    public void SetSelectedTextColor(Rgba color) => RestyleSelectedText(color: color);

    /// <summary>
    /// Re-draws the selected text with a new font, size or colour, keeping its place.
    /// </summary>
    public void RestyleSelectedText(string? font = null, double? size = null, Rgba? color = null, bool? bold = null)
    {
        // Needs a single selected text item; during a group selection SelectedItem is null and
        // nothing happens.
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
        // Italic and the text itself are kept from the block; when font, size, colour and weight
        // all match nothing is written.
        if (spec.FontFamily == block.FontFamily && Math.Abs(spec.Size - block.FontSize) < 0.01
            && spec.Color == block.Color && spec.Bold == block.Bold)
        {
            return;
        }
        Session.Mutate(Loc.T("Undo.EditText"), d => PageObjects.ReplaceBlock(d, block, spec), [item.Page]);
        _blocksCache.Remove(item.Page);
        // The block's old box is used to find the redrawn text again.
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
        // One page point per press, ten with Shift, applied straight to the document through
        // ApplyItemBox.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10.0 : 1.0;
        var before = item.Box;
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
        if (_multi.Count > 0)
        {
            // For a group only the position change is applied: every object is moved by (dx, dy)
            // while keeping the original size.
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

        // A text block whose width changed by more than 0.5 points is laid out again into the new
        // box instead of being stretched.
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
            // The Undo label is the resize one when the width changed by more than 0.5 points,
            // otherwise the move one.
            Session.Mutate(Loc.T(Math.Abs(after.W - before.W) > 0.5 ? "Undo.ResizeObject" : "Undo.MoveObject"), d =>
                PageObjects.TransformObjects(d, page, objects, before, after),
                [page]);
        }
        // The selection then follows whatever now lies at the new box.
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
        // One screen pixel in page units, so outlines keep their on-screen width at every zoom.
        var thin = 1.0 / Scale;
        var accent = (Brush)FindResource("NorneriaAccentBrush");
        var accentColor = accent is SolidColorBrush sb ? sb.Color : Color.FromRgb(0x23, 0x40, 0xF0);

        // Outline the text and image items on the page, so what can be picked up is visible.
        var live = _drag is Drag.MoveObject or Drag.ResizeObject && _dragSnapshot != null && _selectedItem?.Page == page;
        if (!live)
        {
            // Pickable text and image items get a faint dashed outline, except those selected.
            var tint = new SolidColorBrush(Color.FromArgb(90, accentColor.R, accentColor.G, accentColor.B));
            foreach (var it in ItemsOf(page))
            {
                if (it.Kind is PageItemKind.Text or PageItemKind.Image && !IsSelected(it))
                {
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
            // The snapshot is stretched to the live box, so a resize scales its pixels.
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
                // A dashed frame, 4 points outside the group box, marks the whole selection.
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

        // The band belongs to _dragPage, so it shows only on the page where it was started.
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
        // Grips are 9 screen pixels in page units, so they keep their screen size at every zoom.
        var handle = 9.0 / Scale;
        var accent = (Brush)FindResource("NorneriaAccentBrush");

        Add(o, new System.Windows.Shapes.Rectangle
        {
            Width = r.W + 6, Height = r.H + 6, Stroke = accent,
            StrokeThickness = 1.5 * thin, IsHitTestVisible = false,
        }, r.X - 3, r.Y - 3);

        // Only the sides carry a handle: dragging one widens the text and lets it wrap again.
        foreach (var (hx, tag) in new[] { (r.X - 3, "w"), (r.Right + 3, "e") })
        {
            var h = new System.Windows.Shapes.Rectangle
            {
                Width = handle * 0.8, Height = handle * 1.6, RadiusX = 2 / Scale, RadiusY = 2 / Scale,
                Fill = Brushes.White, Stroke = accent, StrokeThickness = 1.5 * thin,
                Tag = "resize:" + tag, Cursor = Cursors.SizeWE,
            };
            // The grip is centred on the edge. It is handle×0.8 wide, so it is shifted by half of
            // that, and handle×1.6 tall, so its top sits handle×0.8 above the middle of the box.
            Add(o, h, hx - handle * 0.4, r.Y + (r.H / 2) - (handle * 0.8));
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
            // The image is passed through Limit(3000); a load error shows the BadImage message and
            // leaves the current tool unchanged.
            _pendingImage = BgraImage.Load(path).Limit(3000);
        }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("Error.Title"), Loc.T("Stamp.BadImage") + "\n" + ex.Message);
            return;
        }
        // The ghost bitmap is reset so the next UpdateGhost builds one from the new image.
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
        // A stamp is sized by its library width in millimetres, 40 if it has none, converted to
        // points, with height keeping the image's aspect.
        if (Tool == ViewerTool.Stamp && StampAssetId is { } stampId
            && Session.StampImage(stampId) is { } img)
        {
            var w = Units.MmToPt(AppServices.Library.Find(stampId)?.WidthMm ?? 40);
            size = new Size(w, w * img.Height / Math.Max(1, img.Width));
            src = _ghostSource ??= Imaging.ToBitmap(img);
        }
        else if (Tool == ViewerTool.Image && _pendingImage is { } pending)
        {
            // A pending image uses the same sizing as PlacePendingImage, so the ghost matches what
            // will be placed.
            var g = Session.Pages[page];
            var w = Math.Min(g.Width * 0.5, pending.Width * 72.0 / 150);
            size = new Size(w, w * pending.Height / Math.Max(1, pending.Width));
            src = _ghostSource ??= Imaging.ToBitmap(pending);
        }

        // With no source for the current tool, any ghost is removed.
        if (src == null)
        {
            HideGhost();
            return;
        }

        _ghostSize = size;
        // A new ghost is built when there is none, when the pointer moved to another page, or when
        // an overlay rebuild took it off its canvas.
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
        // The ghost is centred on the pointer, the same way the placed image is centred.
        Canvas.SetLeft(_ghost, pt.X - (size.Width / 2));
        Canvas.SetTop(_ghost, pt.Y - (size.Height / 2));
    }

    private void HideGhost()
    {
        if (_ghost?.Parent is Canvas parent)
        {
            parent.Children.Remove(_ghost);
        }
        _ghost = null;
        // _ghostPage goes back to -1, so the next UpdateGhost always builds anew.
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
        // Same size rule as AddImage: 150 dpi in points, at most half the page width, centred on
        // the point and clamped to the page.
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
        // The pending image and ghost are cleared before the tool switch so nothing keeps
        // following the pointer.
        _pendingImage = null;
        _ghostSource = null;
        HideGhost();
        Tool = ViewerTool.EditObjects;
        // The new image is then selected under EditObjects.
        ReselectNear(page, rect);
    }

    // ----- development hooks -------------------------------------------

    internal void DevGhost(int page, Point pt) => UpdateGhost(page, pt);

    internal void DevAddText(int page, Point pt, string text)
    {
        Tool = ViewerTool.AddText;
        // The test box is at least 160 points wide, or 14 × the text size if wider (168 at size
        // 12), and 1.6 × the text size tall.
        OpenEditor(page, new DisplayRect(pt.X, pt.Y, Math.Max(160, TextSize * 14), TextSize * 1.6), null);
        if (_editor != null)
        {
            _editor.Text = text;
        }
        CommitEditor();
    }

    internal void DevEditPdf(string arg)
    {
        // Numbers are parsed with the invariant culture: two values mean a click at (x, y) on page
        // 0, and four a rubber band (x, y, w, h) on page 0.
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

    /// <summary>
    /// Development: starts moving the selected object on <paramref name="page"/>, grabbed at its
    /// centre, through the real pointer path; the object under <paramref name="at"/> is selected
    /// first when nothing there is.
    /// </summary>
    internal void BeginObjectDrag(int page, Point at)
    {
        // A selection already on this page is kept; otherwise the item at the point is selected
        // first.
        if (_selectedItem?.Page != page) EnterEditPdf(page, at);
        // A zero-offset DevDragPreview begins the drag at the item's centre.
        DevDragPreview(0, 0);
    }

    /// <summary>Development: moves the drag begun by BeginObjectDrag so the object's centre is at a page point.</summary>
    internal void UpdateObjectDrag(Point to) => ObjectsMove(to);

    // ---- text selection state ---------------------------------------------

    /// <summary>Test hook: drags the selected object by (dx,dy) through the real pointer path.</summary>
    internal void DevDragPreview(double dx, double dy)
    {
        var item = _selectedItem;
        if (item is null) return;
        _dragPage = item.Page;
        // The press point is the item's centre in surface coordinates, so the move below is
        // measured from there.
        _dragStart = new Point(_rects[item.Page].X + (item.Box.X + item.Box.W / 2) * Scale, _rects[item.Page].Y + (item.Box.Y + item.Box.H / 2) * Scale);
        BeginItemDrag(Drag.MoveObject);
        // Capture is released at once, since no real button is down during the test.
        _surface.ReleaseMouseCapture();
        ObjectsMove(ToPagePoint(item.Page, _dragStart) + new Vector(dx, dy));
    }

    /// <summary>Test hook: markups applied by the real right-click menu code path.</summary>
    internal void DevMarkup(int page, int firstLine, int lines, ViewerTool kind)
    {
        // Requests starting past the last line are ignored; the last line is clamped to the page's
        // lines.
        var all = LinesOf(page);
        if (firstLine >= all.Count) return;
        var last = Math.Min(all.Count - 1, firstLine + lines - 1);
        var first = all[firstLine];
        int lineStart = first.RightToLeft ? first.Visual.Count - 1 : 0;
        int mid = first.Visual.Count / 2;
        // A one-line request runs from the line's middle back to its visual start; a longer one
        // runs from the first line's start to two thirds along the last line (one third for
        // right-to-left lines).
        _selection = new TextSelection(page, firstLine, lines == 1 ? mid : lineStart, last, lines == 1 ? (first.RightToLeft ? first.Visual.Count - 1 : 0) : (all[last].RightToLeft ? all[last].Visual.Count / 3 : all[last].Visual.Count * 2 / 3));
        UpdateSelectionRects();
        ApplyMarkup(kind);
    }

    /// <summary>Text lines for a page, cached per page; empty when no document is open or the
    /// page's text cannot be read.</summary>
    public IReadOnlyList<Core.Text.TextLine> LinesOf(int page)
    {
        // Lines are cached per page, and a read failure is cached as an empty list.
        if (Session is null) return [];
        if (!_linesCache.TryGetValue(page, out var lines))
        {
            try { lines = Core.Text.PageText.Read(Session.Doc, page); }
            catch { lines = []; }
            _linesCache[page] = lines;
        }
        return lines;
    }

    public bool HasTextSelection => _selection is not null;

    public string SelectedText
    {
        get
        {
            // Empty without a selection or session; otherwise one piece per selected line,
            // skipping empty ones, joined by Environment.NewLine.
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
            // A line is padded by a quarter of its size vertically and by its full size
            // horizontally. In strict mode only points inside that area count; loose mode ranks
            // every line by distance.
            double slack = 0.25 * l.Size;
            double vOut = pt.Y < l.Top - slack ? l.Top - slack - pt.Y : pt.Y > l.Bottom + slack ? pt.Y - l.Bottom - slack : 0;
            double hOut = pt.X < l.Left - l.Size ? l.Left - l.Size - pt.X : pt.X > l.Right + l.Size ? pt.X - l.Right - l.Size : 0;
            if (!loose && (vOut > 0 || hOut > 0)) continue;
            // Vertical distance weighs four times the horizontal, so the line beside the pointer
            // beats one above it: 2.5 points below a size-10 line's padding scores 10.
            var score = vOut * 4 + hOut;  // vertical distance dominates
            if (score < bestScore) { bestScore = score; best = i; }
        }
        if (best < 0) return null;
        // The line's UnitAt picks the unit; a negative result means no hit.
        int unit = lines[best].UnitAt(pt.X);
        return unit < 0 ? null : (best, unit);
    }

    private void StartTextSelection(int page, Point pt, int clicks)
    {
        // A miss clears any selection and reports the change.
        if (HitText(page, pt, false) is not { } hit)
        {
            _selection = null; _selectionRects.Clear(); if (ViewOf(page) is { } clr) RefreshOverlay(clr);
            SelectionChanged?.Invoke(); return;
        }
        _selection = new TextSelection(page, hit.Line, hit.Unit, hit.Line, hit.Unit);
        // A double click widens the selection to the word, a triple click to the whole line.
        if (clicks >= 2) { SelectWordAround(page, hit.Line, hit.Unit, clicks >= 3); }
        _drag = Drag.SelectText;
        _surface.CaptureMouse();
        UpdateSelectionRects();
    }

    private void SelectWordAround(int page, int line, int unit, bool wholeLine)
    {
        var l = LinesOf(page)[line];
        // The word grows both ways until a space unit or the line's end.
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
        if (HitText(sel.Page, pt, loose: true) is not { } hit) return;
        // A hit on the same end unit changes nothing and skips the redraw.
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
        // A selection whose lines no longer exist, for example after the page changed, gives no
        // ranges.
        if (s.StartLine >= lines.Count || s.EndLine >= lines.Count) return ranges;
        int aL = s.StartLine, aU = s.StartUnit, bL = s.EndLine, bU = s.EndUnit;
        // The ends are swapped when the selection was dragged upwards, so aL is always the upper
        // line.
        if (aL > bL) (aL, bL, aU, bU) = (bL, aL, bU, aU);
        if (aL == bL) { ranges.Add((lines[aL], Math.Min(aU, bU), Math.Max(aU, bU))); return ranges; }
        // middle lines only when they overlap the horizontal extent of the first and last lines
        var first = lines[aL];
        var end = lines[bL];
        // Lines between the first and last are included only when they reach the horizontal span
        // of those two lines, widened by the first line's size, so text in another column is
        // skipped.
        double lo = Math.Min(first.Left, end.Left) - first.Size, hi = Math.Max(first.Right, end.Right) + first.Size;
        for (int i = aL; i <= bL; i++)
        {
            var l = lines[i];
            if (i != aL && i != bL && (l.Right < lo || l.Left > hi)) continue;
            int last = l.Visual.Count - 1;
            // On a right-to-left line the range runs from visual index 0 to the anchor unit,
            // because reading starts at the high index.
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
                // Bands narrower than 0.2 points are dropped so empty ranges draw nothing.
                if (band.W > 0.2) _selectionRects.Add(band);
            }
            if (ViewOf(s.Page) is { } pv) RefreshOverlay(pv);
        }
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Selects from the first line's reading start to the last line's reading end, choosing visual
    /// indices by each line's direction.
    /// </summary>
    public void SelectAllText(int page)
    {
        var lines = LinesOf(page);
        if (lines.Count == 0) return;
        var top = lines[0];
        var bottom = lines[^1];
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

    /// <summary>
    /// Zoom steps used by ZoomIn, ZoomOut and Ctrl+wheel, spanning the same 0.1 to 16 range that
    /// SetZoom clamps to.
    /// </summary>
    private static readonly double[] Steps = [0.10, 0.25, 0.33, 0.50, 0.67, 0.75, 0.90, 1.0, 1.10, 1.25, 1.50, 1.75,
        2.0, 2.50, 3.0, 4.0, 5.0, 6.0, 8.0, 10.0, 12.0, 16.0];

    /// <summary>
    /// The gesture kinds held in _drag; None means no gesture is in progress.
    /// </summary>
    private enum Drag { None, Pan, SelectText, MoveStamp, ResizeStamp, RotateStamp, Shape, Ink, MoveObject, ResizeObject, Marquee, MoveNote }
}
