using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrileLia.App.Services;
using PrileLia.App.ViewModels;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;
using PathOp = PrileLia.Core.Pdfium.PathOp;
using TextBlock = PrileLia.Core.Text.TextBlock;

namespace PrileLia.App.Viewer;

/// <summary>WPF wrapper around the pdfium render host. Owns the pointer model:
/// tools, drags, handles, editor, snaps and guides.</summary>
public sealed partial class PdfViewer : Grid
{
    private void OnKey(object sender, KeyEventArgs e)
    {
        // While the inline editor has focus, only Escape and Ctrl+Enter are handled here. Every
        // other key, including a plain Enter, goes to the text box and never reaches page objects.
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
        // Other text boxes keep their own keys.
        if (e.OriginalSource is TextBox)
            return;
        // Only one thing is deleted per keypress: a stamp first, then the selected item, then a
        // note.
        if (e.Key == Key.Delete)
        {
            if (SelectedStamp is not null)
            {
                DeleteStamp(SelectedStamp);
                e.Handled = true;
            }
            else if (DeleteSelectedItem())
                e.Handled = true;
            else if (DeleteSelectedNote())
                e.Handled = true;
        }
        else if (Tool == ViewerTool.EditObjects && e.Key == Key.Escape && _selectedItem is not null)
        {
            // In EditObjects mode, Escape only clears the selection and leaves the tool unchanged.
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
            SelectNextItem((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Any other Escape drops a pending picture, the ghost, the note popup and the
            // selection, and goes back to the Select tool.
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
            // Shift moves 10 units instead of 1. Up lowers Y.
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
        var start = ToPagePoint(_dragPage, _dragStart);
        var pageSize = Session.Pages[original.Page];
        switch (kind)
        {
            case Drag.MoveStamp:
            {
                // The stamp moves by the pointer's travel since the drag started, clamped to the
                // page.
                DisplayRect moved = original.Rect with { X = original.Rect.X + p.X - start.X, Y = original.Rect.Y + p.Y - start.Y };
                return original with { Rect = PlacementPlanner.Clamp(moved, pageSize.Width, pageSize.Height) };
            }
            case Drag.RotateStamp:
            {
                double cx = original.Rect.X + original.Rect.W / 2, cy = original.Rect.Y + original.Rect.H / 2;
                // Atan2(dx, -dy) measures from straight up and grows clockwise, because page Y
                // grows downward. A pointer directly right of the centre gives 90.
                double a = Math.Atan2(p.X - cx, -(p.Y - cy)) * 180 / Math.PI;
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    a = Math.Round(a / 15) * 15;
                // Maps the -180..180 result of Atan2 into 0..360, so -90 becomes 270.
                return original with { Rotation = (a + 360) % 360 };
            }
            default:
                // Resizing keeps the aspect ratio, so the pointer's Y is ignored. The 0.01 floor
                // avoids dividing by a zero width. Example: a 100x50 stamp dragged 60 from the
                // fixed corner becomes 60x30, and never narrower than 8.
                double ratio = original.Rect.H / Math.Max(0.01, original.Rect.W);
                // The corner opposite the dragged handle stays put. A 'w' handle pins the right
                // edge and an 'n' handle pins the bottom edge.
                double fixedX = _resizeCorner.Contains('w') ? original.Rect.Right : original.Rect.X;
                double fixedY = _resizeCorner.Contains('n') ? original.Rect.Bottom : original.Rect.Y;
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
        // Only the overlay image moves; the document is unchanged until the drag is committed.
        foreach (var img in v.Overlay.Children.OfType<Image>().Where(i => i.Tag is StampPlacement t && t.Id == preview.Id))
        {
            Canvas.SetLeft(img, preview.Rect.X);
            Canvas.SetTop(img, preview.Rect.Y);
            img.Width = preview.Rect.W;
            img.Height = preview.Rect.H;
            img.RenderTransform = new RotateTransform(preview.Rotation);
        }
        if (v.Overlay.Children.OfType<Canvas>().LastOrDefault() is { } marquee) v.Overlay.Children.Remove(marquee);
        AddSelectionChrome(v.Overlay, preview.Rect, preview.Rotation, snap: true, group: preview.Group is not null);
    }

    private double ToPdfX(int page, Point pt) => Session.Pages[page].ToPage(pt.X, pt.Y).X;
    private double ToPdfY(int page, Point pt) => Session.Pages[page].ToPage(pt.X, pt.Y).Y;

    private void ApplyMarkup(ViewerTool kind)
    {
        // Needs both a selection and at least one rectangle; otherwise nothing happens.
        if (_selection is not { } sel || _selectionRects.Count == 0)
            return;
        // Any tool other than Underline and StrikeOut gets subtype 9. For the colour, anything
        // other than Underline and Highlight gets the red-brown.
        int subtype = kind switch { ViewerTool.Underline => 10, ViewerTool.StrikeOut => 12, _ => 9 };
        // Copied because _selectionRects is cleared just below, while the mutation still needs the
        // rectangles.
        var rects = _selectionRects.ToList();
        var color = kind switch
        {
            ViewerTool.Underline => new Rgba(35, 64, 240, 255),
            ViewerTool.Highlight => MarkupColor,
            _ => new Rgba(194, 61, 22, 255),
        };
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
            Canvas.SetLeft(_preview, Math.Min(start.X, p.X));
            Canvas.SetTop(_preview, Math.Min(start.Y, p.Y));
            _preview.Width = Math.Abs(p.X - start.X);
            _preview.Height = Math.Abs(p.Y - start.Y);
        }
    }

    private void CommitShape(Point p)
    {
        var start = ToPagePoint(_dragPage, _dragStart);
        // A drag shorter than 3 units counts as a click: the preview is dropped and nothing is
        // added.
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
                // The usual factor for drawing a quarter circle as a cubic Bezier. The path is
                // four such arcs, starting at the rightmost point.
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
                // The barb length grows with the stroke width: width 2 gives 14. Each barb sits
                // 0.45 rad off the shaft, pointing back from the tip.
                double ang = Math.Atan2(p.Y - start.Y, p.X - start.X), head = 8 + InkWidth * 3;
                ops.Add(PathOp.Move(p.X - head * Math.Cos(ang - 0.45), p.Y - head * Math.Sin(ang - 0.45)));
                ops.Add(PathOp.Line(p.X, p.Y));
                ops.Add(PathOp.Line(p.X - head * Math.Cos(ang + 0.45), p.Y - head * Math.Sin(ang + 0.45)));
                break;
        }
        // Copied into locals so the mutation uses the values at commit time, not fields that may
        // change later.
        int page = _dragPage;
        var color = InkColor;
        double width = InkWidth;
        Session.Mutate(Loc.T("Undo.Draw"), doc => doc.AddPath(page, ops, color, width), [page]);
    }

    private async Task AddNote(int page, Point pt)
    {
        // The rest of this method runs after the current input handler has returned.
        await Task.Yield();
        // Counting before and after means the popup opens only when a note was really added. The
        // newest note of that subtype is taken as the new one.
        int before = CommentsOf(page).Count(a => a.Subtype == 1);
        Session.Mutate(Loc.T("Undo.Note"), d => d.AddNote(page, pt.X - 10, pt.Y - 10, "", NoteColors[0].Color), [page]);
        _annotsCache.Remove(page);
        Tool = ViewerTool.Select;
        var added = CommentsOf(page).Where(a => a.Subtype == 1).LastOrDefault();
        if (added is not null && CommentsOf(page).Count(a => a.Subtype == 1) > before)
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
            img = BgraImage.Load(path).Limit(3000);
        }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("Error.Title"), ex.Message);
            return;
        }
        var pageSize = Session.Pages[page];
        // Pixels are treated as 150 dpi and converted to points, capped at half the page width. A
        // 1500 px wide picture gives 720, but only 306 on a 612-wide page. The height follows the
        // picture's aspect ratio.
        double w = Math.Min(pageSize.Width * 0.5, img.Width * 72 / 150.0);
        double h = w * img.Height / img.Width;
        var rect = PlacementPlanner.Clamp(new DisplayRect(pt.X - w / 2, pt.Y - h / 2, w, h), pageSize.Width, pageSize.Height);
        Session.Mutate(Loc.T("Undo.Image"), d => d.AddImage(page, img.Pixels, img.Width, img.Height, rect), [page]);
        Tool = ViewerTool.EditObjects;
    }

    private async Task OpenLink(string uri)
    {
        // Only http, https and mailto links are offered. Any other scheme is ignored without a
        // prompt.
        if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return;
        if (await Dialogs.Confirm(Loc.T("Link.Title"), Loc.F("Link.Body", uri), Loc.T("Link.Open")))
            Dialogs.OpenUrl(uri);
    }

    private void OpenEditor(int page, DisplayRect box, TextBlock? block)
    {
        // Any editor that is already open is committed first, so only one exists and its edits are
        // kept.
        CommitEditor();
        double fontSize = block?.FontSize ?? TextSize;
        string fontName = block?.FontFamily ?? TextFont;
        var foreground = block?.Color ?? TextColor;
        var editor = new TextBox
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
        _editor = editor;
        // the digits you type are the digits the page shows, whatever the locale says
        NumberSubstitution.SetSubstitution(_editor, NumberSubstitutionMethod.European);
        _editor.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        // A new box, or a block with one line and no newline, grows sideways instead of wrapping.
        bool oneLine = block is null || (block.Lines <= 1 && !block.Text.Contains('\n'));
        if (block is null && _editor.FlowDirection == FlowDirection.RightToLeft)
            box = box with { X = box.X - box.W }; // grow leftwards from the clicked right edge
        if (oneLine)
        {
            // the box grows with the text instead of wrapping it
            _editor.TextWrapping = TextWrapping.NoWrap;
            // At least four ems wide, plus 2. For example, a 30-wide box at font size 12 gives 50.
            _editor.MinWidth = Math.Max(box.W, fontSize * 4) + 2;
            bool rtlBox = _editor.FlowDirection == FlowDirection.RightToLeft;
            // For a right-to-left one-line box, the right edge stays at box.Right + 1 while the
            // width grows with the text.
            _editor.SizeChanged += (_, _) => { if (_editor is not null && rtlBox) Canvas.SetLeft(_editor, box.Right + 1 - _editor.ActualWidth); };
        }
        else
        {
            _editor.TextWrapping = TextWrapping.Wrap;
            _editor.Width = Math.Max(box.W, fontSize * 4) + 2;
        }
        // Only a line height larger than the font size is applied, as a fixed spacing between
        // lines.
        if (block?.LineHeight is { } lh && lh > fontSize)
        {
            System.Windows.Controls.TextBlock.SetLineHeight(_editor, lh);
            System.Windows.Controls.TextBlock.SetLineStackingStrategy(
                _editor, LineStackingStrategy.BlockLineHeight);
        }
        _editor.TextChanged += (_, _) =>
        {
            // The handler can still fire after the editor has been cancelled or replaced.
            if (_editor is null) return;
            // keep the reading direction of what is being typed
            if (_editor.Text.Length > 0)
                _editor.FlowDirection = TextLayout.IsRtl(_editor.Text)
                    || (block?.RightToLeft == true && TextLayout.ContainsRtl(_editor.Text))
                    ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        };
        _editorTarget = (page, box, block);
        if (ViewOf(page) is { } v)
            RefreshOverlay(v);
        // Focus is deferred until the current work has been processed. SelectAll makes the first
        // keystroke replace the existing text.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            _editor?.Focus();
            _editor?.SelectAll();
        });
        Status?.Invoke(Loc.T("Status.EditorHint"));
    }

    private void CancelEditor()
    {
        // Discards the editor without committing its text.
        if (_editor?.Parent is Canvas p)
            p.Children.Remove(_editor);
        _editor = null;
        _editorTarget = null;
    }
}
