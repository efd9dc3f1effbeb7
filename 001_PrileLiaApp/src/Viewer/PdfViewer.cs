using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrileLia.App.Services;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Viewer;

public sealed partial class PdfViewer : Grid
{
    public const double Gap = 16;
    private const int MaxFullPixels = 4096;
    /// <summary>
    /// A copy of the note being dragged or edited. While a drag is in progress its Rect is the live
    /// position, not the stored one.
    /// </summary>
    private PrileLia.Core.Pdfium.AnnotInfo? _selectedNote;
    private PrileLia.Core.Pdfium.DisplayRect _noteBoxBefore;
    private Border? _notePopup;
    /// <summary>
    /// The (page, annotation index) pair the editing card belongs to. It is null when no card is
    /// open.
    /// </summary>
    private (int, int)? _notePopupFor;
    /// <summary>
    /// The (page, index) of a note that was just created. When its card closes with only
    /// whitespace, the note is removed.
    /// </summary>
    private (int, int)? _newNote;
    private readonly ScrollViewer _scroll;
    private readonly Canvas _surface;
    private readonly DispatcherTimer _tileTimer;
    private bool _layoutPending, _fitWidth;
    private ViewerTool _tool;
    private string? _stampAssetId;
    private (int page, DisplayRect rect)? _activeHit;
    private TextSelection? _selection;
    private Drag _drag;
    private Point _dragStart, _dragStartScroll, _panStart;
    private int _dragPage;
    private StampPlacement? _dragOriginal;
    private Shape? _preview;
    private TextBox? _editor;
    private (int page, DisplayRect rb, PrileLia.Core.Text.TextBlock block)? _editorTarget;
    private PrileLia.Core.Text.TextBlock? _hoverBlock;
    private StampPlacement? _clipboardStamp;
    private PageItem? _selectedItem;
    private PageItem? _hoverItem;
    private DisplayRect _itemBoxBefore;
    private bool _editOnClick;
    private Point _marqueeStart;
    private DisplayRect? _marquee;
    private double? _guideX, _guideY;
    private ImageSource? _dragSnapshot;
    private FrameworkElement? _ghost;
    private BgraImage? _pendingImage;
    private ImageSource? _ghostSource;
    private Size _ghostSize;

    public IReadOnlyList<AnnotInfo> CommentsOf(int page)
    {
        if (Session == null) return Array.Empty<AnnotInfo>();
        // Results are cached per page. A page that throws is cached as empty too, so it is not
        // read again until its entry is removed.
        if (!_annotsCache.TryGetValue(page, out var a))
        {
            try
            {
                a = Session.Doc.GetAnnotations(page)
                    .Where(x => x.NorneriaTag == null && x.Subtype is (int)AnnotSubtype.Text or (int)AnnotSubtype.FreeText or (int)AnnotSubtype.Line
                                or (int)AnnotSubtype.Square or (int)AnnotSubtype.Circle or (int)AnnotSubtype.Highlight
                                or (int)AnnotSubtype.Underline or (int)AnnotSubtype.Squiggly or (int)AnnotSubtype.StrikeOut
                                or (int)AnnotSubtype.Ink)
                    .ToList();
            }
            catch { a = Array.Empty<AnnotInfo>(); }
            _annotsCache[page] = a;
        }
        return a;
    }

    /// <summary>
    /// The hit box is inflated by 2 so small icons are easier to hit. Text notes win over other
    /// kinds, then the smallest area wins among overlapping ones.
    /// </summary>
    private AnnotInfo? CommentAt(int page, Point pt) =>
        CommentsOf(page).Where(a => a.Rect.Inflate(2).Contains(pt.X, pt.Y))
            .OrderBy(a => a.Subtype is (int)AnnotSubtype.Text ? 0 : 1)
            .ThenBy(a => a.Rect.W * a.Rect.H).FirstOrDefault();

    private void AddAnnotOverlay(Canvas o, int page)
    {
        if (Tool is not (ViewerTool.Comment or ViewerTool.Highlight or ViewerTool.Note))
        {
            // The card can stay open after switching to another tool, so it is re-parented even
            // when no icons are drawn.
            if (_notePopupFor is { } npp && npp.Item1 == page) ReattachPopup(o);
            return;
        }
        foreach (var a in CommentsOf(page).Where(a => a.Subtype == (int)AnnotSubtype.Text))
        {
            // While this note is being dragged, its live rect is drawn instead of the stored one,
            // so the icon follows the mouse before anything is saved.
            var r = _selectedNote is { } sel && sel.Index == a.Index && _drag == Drag.MoveNote && _dragPage == page ? sel.Rect : a.Rect;
            // Icons are at least 14 units in each direction, so empty or tiny rects can still be
            // clicked.
            var ic = new Border { Width = Math.Max(14, r.W), Height = Math.Max(14, r.H),
                Background = Brushes.Transparent, Tag = a, Cursor = Cursors.Hand,
                ToolTip = new ToolTip { Content = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(a.Contents) ? Loc.T("Note.Empty") : a.Contents,
                    MaxWidth = 320, TextWrapping = TextWrapping.Wrap,
                    FlowDirection = TextLayout.IsRtl(a.Contents ?? "") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
                } } };
            if (_selectedNote is { } sl && sl.Index == a.Index && _notePopupFor is { } nf && nf.Item1 == page)
            { ic.BorderBrush = (System.Windows.Media.Brush)FindResource("NorneriaAccentBrush"); ic.BorderThickness = new Thickness(1.5 / Scale); }
            Add(o, ic, r.X, r.Y);
        }
        if (_notePopupFor is { } np && np.Item1 == page) ReattachPopup(o);
    }

    void ReattachPopup(Canvas o)
    {
        if (_notePopup == null) return;
        // An element can have only one parent. When the overlay is rebuilt, the card must be
        // detached from the old canvas before it is added to the new one.
        if (_notePopup.Parent is Canvas prev && prev != o) prev.Children.Remove(_notePopup);
        if (_notePopup.Parent == null) o.Children.Add(_notePopup);
    }

    private bool NoteDown(int page, MouseButtonEventArgs e)
    {
        var a = (e.OriginalSource as FrameworkElement)?.Tag as AnnotInfo;
        if (a == null || a.Subtype != (int)AnnotSubtype.Text) return false;
        _selectedNote = a;
        _noteBoxBefore = a.Rect;
        _dragPage = page;
        _drag = Drag.MoveNote;
        _surface.CaptureMouse();
        e.Handled = true;
        return true;
    }

    private void NoteMove(System.Windows.Point p)
    {
        if (_selectedNote is not { } a) return;
        var start = ToPagePoint(_dragPage, _dragStart);
        var pg = Session!.Pages[_dragPage];
        // The shift is measured in page space, from the press point to the current point, and
        // applied to the rect saved at press time. This keeps rounding errors from adding up over
        // many moves.
        var r = _noteBoxBefore with { X = _noteBoxBefore.X + p.X - start.X, Y = _noteBoxBefore.Y + p.Y - start.Y };
        r = PlacementPlanner.Clamp(r, pg.Width, pg.Height);
        _selectedNote = a with { Rect = r };
        if (ViewOf(_dragPage) is { } v) RefreshOverlay(v);
    }

    private void NoteUp(System.Windows.Point sp)
    {
        if (_selectedNote is not { } a || Session == null) return;
        var page = _dragPage;
        // A movement under 2 units counts as a click. The card opens at the original position and
        // nothing is written.
        if ((sp - _dragStart).Length < 2) { OpenNotePopup(page, a with { Rect = _noteBoxBefore }); return; }
        var before = a.Rect;
        // The whole drag becomes one undo step, written only on release.
        Session.Mutate(Loc.T("Undo.MoveNote"), d => d.UpdateAnnotation(page, a.Index, before, null), new[] { page });
        _annotsCache.Remove(page);
        // The note is re-read after invalidating the cache, so the selection holds the stored
        // state.
        _selectedNote = CommentsOf(page).FirstOrDefault(x => x.Index == a.Index);
    }

    public void OpenNotePopup(int page, AnnotInfo note)
    {
        // Closing first may delete a new note that was left empty.
        CloseNotePopup();
        if (Session == null) return;
        _selectedNote = note;
        var det = Session.Doc.GetAnnotationDetails(page, note.Index);
        var author = det.author; var modified = det.modified;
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
            if (e.Key == Key.Escape) { CloseNotePopup(); e.Handled = true; return; }
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { CommitNotePopup(); e.Handled = true; }
        };
        card.Children.Add(box);
        var act = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = false };
        var del = new Wpf.Ui.Controls.Button { Content = Loc.T("Note.Delete"), Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary, Padding = new Thickness(10, 4, 10, 4) };
        // The card is closed before deleting, so the card's own state is gone before the
        // annotation is removed.
        del.Click += (_, _) => { CloseNotePopup(); DeleteComment(page, note); };
        var save = new Wpf.Ui.Controls.Button { Content = Loc.T("Common.Save"), Appearance = Wpf.Ui.Controls.ControlAppearance.Primary, Padding = new Thickness(12, 4, 12, 4) };
        save.Click += (_, _) => CommitNotePopup();
        DockPanel.SetDock(save, Dock.Right);
        act.Children.Add(save);
        act.Children.Add(del);
        card.Children.Add(act);
        // Tag holds the text box. CommitNotePopup and CloseNotePopup read the text back from it.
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
        // 286 = card width 260 + padding 12×2 + border 1×2. Dividing by Scale converts the card's
        // screen size to page units, because the LayoutTransform cancels zoom.
        double w = 286 / Scale;
        double lx = note.Rect.Right + 6 / Scale;
        // If the card would pass the page's right edge, it is placed to the left of the note
        // instead, no further left than 0.
        if (lx + w > pg.Width) lx = Math.Max(0, note.Rect.X - w - 6 / Scale);
        Canvas.SetLeft(_notePopup, lx);
        Canvas.SetTop(_notePopup, Math.Max(0, note.Rect.Y));
        if (ViewOf(page) is { } v) RefreshOverlay(v);
        // Focus is deferred until the card is in the visual tree. The caret is placed at the end
        // of the text.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => { box.Focus(); box.CaretIndex = box.Text.Length; });
    }

    private void CommitNotePopup()
    {
        if ((_notePopup as FrameworkElement)?.Tag is TextBox tb && _notePopupFor is { } target && Session != null && _selectedNote is { } sel)
        {
            // Unchanged text adds no undo entry.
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
        // The new-note marker is cleared at once, so the empty check runs only for the first close
        // after creation.
        var created = _newNote; _newNote = null;
        bool empty = false;
        if (created is { } cn && _notePopupFor is { } pn && cn == pn && (_notePopup as FrameworkElement)?.Tag is TextBox etb)
            empty = string.IsNullOrWhiteSpace(etb.Text);
        if (_notePopup?.Parent is Canvas c) c.Children.Remove(_notePopup);
        var pg = _notePopupFor?.Item1;
        _notePopup = null; _notePopupFor = null;
        // The note is looked up again because the cache may have been refreshed. It is deleted
        // only if it still exists.
        if (empty && created is { } ncc && Session != null && CommentsOf(ncc.Item1).FirstOrDefault(a => a.Index == ncc.Item2) is { } a)
            DeleteComment(ncc.Item1, a);
        if (pg is { } ip && ViewOf(ip) is { } v) RefreshOverlay(v);
    }

    private bool DeleteSelectedNote()
    {
        // Does nothing while a card is open. _dragPage is taken as the page of the selected note.
        if (_selectedNote is not { } a || _notePopup != null) return false;
        var page = _dragPage;
        if (!CommentsOf(page).Any(x => x.Index == a.Index)) return false;
        DeleteComment(page, a);
        return true;
    }

    public void DeleteComment(int page, AnnotInfo a)
    {
        if (Session == null) return;
        Session.Mutate(Loc.T("Undo.DeleteComment"), d => d.RemoveAnnotation(page, a.Index), new[] { page });
        _annotsCache.Remove(page);
        _selectedNote = null;
    }
}
