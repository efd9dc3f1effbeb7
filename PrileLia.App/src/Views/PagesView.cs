/*
 * Shows one thumbnail card per page of the session's document and turns toolbar buttons, the
 * Delete key, double-clicks and drag and drop into page edits. Each edit passes Mutate a document
 * action and a matching rewrite of the stamp list, so stamp page indices and positions stay in
 * step with the pages. It then rebuilds the cards with Refresh if the view is visible and
 * reselects the affected pages. Refresh renders thumbnails on background tasks and drops results
 * that belong to an older refresh. Extract writes a new file and leaves the session unchanged.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Tools;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Views;

/// <summary>Page organiser: thumbnails, rotate/delete/extract/insert/import,
/// drag to reorder. Every change goes through DocumentSession.Mutate.</summary>
public sealed class PagesView : UserControl
{
    private readonly DocumentSession _session;
    private readonly DocumentView _owner;
    private readonly ListBox _list;
    private readonly TextBlock _info;
    /// <summary>
    /// Mouse position at the last left press, relative to the list. OnDragMove measures from it to
    /// decide when a drag starts.
    /// </summary>
    private System.Windows.Point _dragFrom;
    /// <summary>
    /// True only when the last press landed inside a page card. It gates OnDragMove.
    /// </summary>
    private bool _dragArmed;
    /// <summary>
    /// Incremented by each Refresh. Render continuations compare it with the value they captured
    /// and discard stale thumbnails.
    /// </summary>
    private int _version;

    public PagesView(DocumentSession session, DocumentView owner)
    {
        // Builds an icon-plus-label button. One localization key supplies both the label and the
        // tooltip.
        Button ToolbarButton(SymbolRegular icon, string key, Action a)
        {
            var b = new Button
            {
                Style = (Style)FindResource("ToolButton"),
                ToolTip = Loc.T(key),
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new SymbolIcon { Symbol = icon, FontSize = 18, Margin = new Thickness(0, 0, 6, 0) });
            sp.Children.Add(new TextBlock { Text = Loc.T(key), VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
            b.Content = sp;
            b.Click += (_, _) => a();
            return b;
        }

        _session = session;
        _owner = owner;
        // Extended selection allows Ctrl and Shift multi-selection, which Selected, the edit
        // actions and page drags work on.
        _list = new ListBox
        {
            SelectionMode = SelectionMode.Extended,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            AllowDrop = true,
        };
        _info = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.5,
            Margin = new Thickness(12, 0, 0, 0),
        };

        var root = new DockPanel();
        var bar = new WrapPanel { Margin = new Thickness(14, 10, 14, 6) };
        bar.Children.Add(ToolbarButton(SymbolRegular.ArrowRotateCounterclockwise24, "Pages.RotateLeft", () => Rotate(-1)));
        bar.Children.Add(ToolbarButton(SymbolRegular.ArrowRotateClockwise24, "Pages.RotateRight", () => Rotate(1)));
        bar.Children.Add(ToolbarButton(SymbolRegular.Delete20, "Pages.Delete", () => Delete()));
        bar.Children.Add(ToolbarButton(SymbolRegular.DocumentExtract20, "Pages.Extract", () => Extract()));
        bar.Children.Add(ToolbarButton(SymbolRegular.DocumentAdd20, "Pages.InsertFile", () => InsertFromFile()));
        bar.Children.Add(ToolbarButton(SymbolRegular.DocumentPageBreak20, "Pages.InsertBlank", () => InsertBlank()));
        bar.Children.Add(ToolbarButton(SymbolRegular.SelectAllOn20, "Pages.SelectAll", () => _list.SelectAll()));
        _info.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        bar.Children.Add(_info);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        var hint = new TextBlock
        {
            Text = Loc.T("Pages.Hint"),
            FontSize = 12.5,
            Margin = new Thickness(16, 0, 16, 6),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextTertiaryBrush");
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        // A WrapPanel items host with the horizontal scrollbar disabled makes cards wrap into
        // rows, so the list scrolls only vertically.
        _list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.Padding = new Thickness(10);
        _list.FlowDirection = FlowDirection.LeftToRight; // drag math below assumes LTR
        // Shows the selected count against the page count. Refresh replaces this text with the
        // page count alone.
        _list.SelectionChanged += (_, _) =>
            _info.Text = Loc.F("Pages.Selected", _list.SelectedItems.Count, _session.PageCount);
        _list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Recorded so OnDragMove can ignore small jitters before starting a drag.
            _dragFrom = e.GetPosition(_list);
            // A drag can only start from a page, not from the scrollbar or empty space.
            _dragArmed = ItemsControl.ContainerFromElement(_list, (DependencyObject)e.OriginalSource) is ListBoxItem;
        };
        _list.PreviewMouseMove += OnDragMove;
        _list.Drop += OnDrop;
        // Runs the same confirmed delete as the toolbar. The returned task is not awaited.
        _list.KeyDown += (_, e) => { if (e.Key == Key.Delete) Delete(); };
        // Tag holds the zero-based page index, so the owner viewer jumps to that page.
        _list.MouseDoubleClick += (_, _) =>
        {
            if (_list.SelectedItem is ListBoxItem { Tag: int p })
                _owner.GoTo(p);
        };
        SetResourceReference(BackgroundProperty, "NorneriaViewerBackgroundBrush");
        root.Children.Add(_list);
        Content = root;
    }

    /// <summary>
    /// Rebuilds every card from scratch. Each ListBoxItem's Tag is its zero-based page index, and
    /// Selected, Reselect and TargetIndex all read it.
    /// </summary>
    public void Refresh()
    {
        // Captured per refresh so renders started by an earlier refresh can tell they are stale.
        var version = ++_version;
        _list.Items.Clear();
        for (var i = 0; i < _session.PageCount; i++)
        {
            var g = _session.Pages[i];
            const double Cell = 150;
            var w = Cell;
            // Fits the page into 150 wide by at most 200 high while keeping its aspect ratio. For
            // a 595×842 page, h = 150·842/595 ≈ 212, which is over 200, so h = 200 and w ≈ 141.
            // Max(1, …) keeps a zero dimension from dividing by zero.
            var h = w * g.Height / Math.Max(1, g.Width);
            if (h > 200)
            {
                h = 200;
                w = h * g.Width / Math.Max(1, g.Height);
            }

            var img = new System.Windows.Controls.Image
            {
                Width = w,
                Height = h,
                Stretch = System.Windows.Media.Stretch.Uniform,
            };
            var frame = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                Child = img,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 8, ShadowDepth = 1, Opacity = 0.2,
                },
            };

            var label = new TextBlock
            {
                Text = (i + 1).ToString(),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 12.5,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
            var card = new StackPanel { Width = 170, Margin = new Thickness(6) };
            // a shared slot keeps numbers aligned whatever the page size
            var slot = new System.Windows.Controls.Grid { Height = 200 + 4 };
            slot.Children.Add(new System.Windows.Controls.Border
            {
                Child = frame,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            // The badge counts the stamps whose Page equals this index. It is left out when the
            // count is zero.
            var count = _session.Stamps.Count(s => s.Page == i);
            if (count > 0)
            {
                var badge = new System.Windows.Controls.Border
                {
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(6, 1, 6, 1),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(0, 4, 8, 0),
                };
                badge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "NorneriaAccentBrush");
                badge.Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new SymbolIcon { Symbol = SymbolRegular.Stamp20, FontSize = 12,
                            Foreground = System.Windows.Media.Brushes.White },
                        new TextBlock { Text = " " + count, Foreground = System.Windows.Media.Brushes.White,
                            FontSize = 11 },
                    },
                };
                slot.Children.Add(badge);
            }
            card.Children.Add(slot);
            card.Children.Add(label);
            var item = new ListBoxItem { Content = card, Tag = i, Padding = new Thickness(2), AllowDrop = true };
            _list.Items.Add(item);

            // A for-loop variable is shared across iterations, so the background lambda needs its
            // own copy of the index.
            var page = i;
            var pdf = _session.Doc;
            // Renders at 1.5 times the display size, and the Uniform stretch scales the bitmap
            // down into the cell.
            var pw = (int)(w * 1.5);
            var ph = (int)(h * 1.5);
            // Rendering runs on the thread pool, and any exception becomes null so that card
            // simply stays blank. The continuation runs on the UI context because img.Source must
            // be set on the UI thread.
            _ = Task.Run(() =>
            {
                try { return pdf.Render(page, pw, ph, true, true, false, false, uint.MaxValue); }
                catch { return null; }
            }).ContinueWith(t =>
            {
                // Skips results from a refresh that has since been superseded, whose img is no
                // longer in the list.
                if (version != _version || t.Result is null)
                    return;
                img.Source = t.Result.ToBitmap();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        _info.Text = Loc.F("Pages.Count", _session.PageCount);
    }

    // --- edit actions ------------------------------------------------------

    private List<int> Selected() =>
        _list.SelectedItems.Cast<ListBoxItem>().Select(i => (int)i.Tag).OrderBy(i => i).ToList();

    /// <summary>
    /// Selected returns ascending zero-based indices, so the rotate, delete and extract paths get
    /// sorted input.
    /// </summary>
    private void Rotate(int quarter) => Rotate(Selected(), quarter);

    private void RefreshIfShown()
    {
        // While hidden, the cards are not rebuilt.
        if (IsVisible)
            Refresh();
    }

    /// <summary>Quarter turns of the selected pages — moves the affected
    /// stamps to the rotated position.</summary>
    internal void Rotate(List<int> pages, int quarter)
    {
        if (pages.Count == 0)
            return;
        // Snapshots page sizes before Mutate runs, so the stamp math uses each page's dimensions
        // from before the turn.
        var sizes = _session.Pages.ToList();
        _session.Mutate(Loc.T("Pages.RotateUndo"),
            d => pages.ForEach(p => d.RotatePage(p, quarter)),
            layout: true,
            stamps: list =>
            {
                for (var i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    if (!pages.Contains(s.Page))
                        continue;
                    var g = sizes[s.Page];
                    double cx = s.Rect.X + s.Rect.W / 2, cy = s.Rect.Y + s.Rect.H / 2;
                    // A clockwise turn maps the centre (cx, cy) to (H − cy, cx), and a
                    // counter-clockwise turn maps it to (cy, W − cx). On a 600×800 page, a centre
                    // at (100, 50) turned clockwise lands at (750, 100). The size stays the same,
                    // so the rect is re-centred on the new point.
                    var (ncx, ncy) = quarter > 0 ? (g.Height - cy, cx) : (cy, g.Width - cx);
                    list[i] = s with
                    {
                        Rect = s.Rect with { X = ncx - s.Rect.W / 2, Y = ncy - s.Rect.H / 2 },
                        Rotation = ((s.Rotation + 90 * quarter) % 360 + 360) % 360,
                    };
                }
            });
        RefreshIfShown();
        Reselect(pages);
    }

    private Task Delete() => Delete(Selected());

    internal async Task Delete(List<int> pages)
    {
        if (pages.Count == 0)
            return;
        // Deleting every page is refused with an error instead of a confirmation.
        if (pages.Count == _session.PageCount)
        {
            await Dialogs.Error(Loc.T("Pages.Delete"), Loc.T("Pages.CannotDeleteAll"));
            return;
        }
        // The single-page message shows the page one-based.
        if (!await Dialogs.Confirm(
            Loc.T("Pages.Delete"),
            pages.Count == 1 ? Loc.F("Pages.DeleteOne", pages[0] + 1) : Loc.F("Pages.DeleteBody", pages.Count),
            Loc.T("Pages.Delete"),
            destructive: true))
            return;
        _session.Mutate(Loc.T("Pages.DeleteUndo"),
            d => { foreach (var p in pages.OrderByDescending(p => p)) d.DeletePage(p); },
            layout: true,
            stamps: list =>
            {
                // Drops stamps on deleted pages, then shifts each remaining stamp down by the
                // number of deleted pages before it. Deleting {1, 3} moves a stamp on page 4 to
                // page 2.
                list.RemoveAll(s => pages.Contains(s.Page));
                for (var i = 0; i < list.Count; i++)
                    list[i] = list[i] with { Page = list[i].Page - pages.Count(p => p < list[i].Page) };
            });
        RefreshIfShown();
    }

    private void Extract() => Extract(Selected());

    internal void Extract(List<int> pages)
    {
        if (pages.Count == 0)
            return;
        // Suggests the document title plus a formatted page list as the file name. It starts in
        // the current file's folder when the session has a path.
        var path = Dialogs.SaveFile(
            Path.GetFileNameWithoutExtension(_session.Title) +
                " (" + Loc.Ltr(PageSelector.Format(pages)) + ").pdf", "PDF|*.pdf",
            _session.FilePath is null ? null : Path.GetDirectoryName(_session.FilePath));
        if (path is null)
            return;
        try
        {
            // Extracts from the bytes BuildOutput produces, reopened with the session password,
            // rather than from _session.Doc.
            var output = _session.BuildOutput(null, null, default);
            using var src = PdfDocument.Open(output.Bytes, _session.Password);
            using var part = src.Extract(pages);
            SavePipeline.WriteFile(path, part.SaveToBytes(false));
            _owner.SetStatus(Loc.F("Pages.Extracted", pages.Count, Loc.Ltr(Path.GetFileName(path))));
        }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("Pages.Extract"), ex.Message);
        }
    }

    public void InsertFromFile()
    {
        var sel = Selected();
        // Inserts after the last selected page, or at the end when nothing is selected.
        InsertFromFileAt(sel.Count > 0 ? sel.Max() + 1 : _session.PageCount);
    }

    internal void InsertFromFileAt(int at)
    {
        var files = Dialogs.OpenFiles(true, Dialogs.OpenFilter);
        if (files.Length == 0) return;
        Insert(files, at);
    }

    internal void Insert(IReadOnlyList<string> files, int at)
    {
        // All sources are opened before Mutate, so a failed or cancelled open leaves the document
        // untouched. The finally block disposes every opened source in all cases.
        var docs = new List<PdfDocument>();
        try
        {
            foreach (var f in files)
            {
                // DWF/DWFX imports converted to PDF in memory first
                if (PrileLia.Core.Dwf.DwfConverter.IsDrawingFile(f))
                    docs.Add(PdfDocument.Open(
                        PrileLia.Core.Dwf.DwfConverter.Convert(f).Pdf, null));
                else
                    docs.Add(OpenWithPassword(f) ?? throw new OperationCanceledException());
            }
            var added = docs.Sum(d => d.PageCount);
            _session.Mutate(Loc.T("Pages.InsertUndo"), d =>
            {
                var pos = at;
                foreach (var src in docs)
                {
                    d.ImportPages(src, null, pos);
                    // Each file lands right after the previous one, keeping the order of files.
                    // With at = 2 and files of 3 and 1 pages, imports go to 2 and 5.
                    pos += src.PageCount;
                }
            }, layout: true, stamps: list =>
            {
                // Stamps at or after the insertion point shift by the total added. In the example
                // above, a stamp on old page 2 moves to 6.
                for (var i = 0; i < list.Count; i++)
                    if (list[i].Page >= at)
                        list[i] = list[i] with { Page = list[i].Page + added };
            });
            RefreshIfShown();
            Reselect(Enumerable.Range(at, added).ToList());
            _owner.SetStatus(Loc.F("Pages.Inserted", added));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("Pages.InsertFile"), ex.Message);
        }
        finally
        {
            foreach (var d in docs)
                d.Dispose();
        }
    }

    /// <summary>
    /// Tries with no password first and prompts after each PdfPasswordException until the open
    /// succeeds. Returns null if the prompt is dismissed. Other exceptions propagate.
    /// </summary>
    internal static PdfDocument? OpenWithPassword(string path)
    {
        string? password = null;
        var asked = false;
        while (true)
        {
            try { return PdfDocument.Open(path, password); }
            catch (PdfPasswordException)
            {
                var win = new PasswordPrompt(Path.GetFileName(path), asked);
                if (win.ShowDialog() != true)
                    return null;
                password = win.Password;
                // The prompt's second argument is false the first time and true after a password
                // has been tried.
                asked = true;
            }
        }
    }

    private void InsertBlank()
    {
        var sel = Selected();
        InsertBlankAt(sel.Count > 0 ? sel.Max() + 1 : _session.PageCount);
    }

    internal void InsertBlankAt(int at)
    {
        // The clamp keeps the insertion point within 0..PageCount.
        at = Math.Clamp(at, 0, _session.PageCount);
        // Copies the size of the page just before the insertion point, or of the first page when
        // inserting at 0. With 5 pages and at = 5, page index 4 is used.
        var size = _session.Pages[Math.Clamp(at == 0 ? 0 : at - 1, 0, _session.PageCount - 1)];
        _session.Mutate(
            Loc.T("Pages.InsertUndo"),
            d => d.InsertBlankPage(at, size.Width, size.Height),
            layout: true,
            stamps: list =>
            {
                for (var i = 0; i < list.Count; i++)
                    if (list[i].Page >= at)
                        list[i] = list[i] with { Page = list[i].Page + 1 };
            });
        RefreshIfShown();
        Reselect([at]);
    }

    internal void Duplicate(List<int> pages)
    {
        if (pages.Count == 0)
            return;
        var at = pages.Max() + 1;
        try
        {
            // The pages are imported from a separately opened copy of the current document's bytes
            // instead of from the document itself.
            var bytes = _session.Doc.SaveToBytes(false);
            using var copy = PdfDocument.Open(bytes, _session.Password);
            _session.Mutate(Loc.T("Pages.DuplicateUndo"), d => d.ImportPages(copy, pages, at),
                layout: true, stamps: list =>
                {
                    // Every selected page is below at, so this shift only moves stamps that come
                    // after the copies.
                    for (var i = 0; i < list.Count; i++)
                        if (list[i].Page >= at)
                            list[i] = list[i] with { Page = list[i].Page + pages.Count };
                    // The copied stamps get new Ids and no Group. Each is placed at at plus its
                    // source page's position in pages. With pages [1, 3] and at = 4, a stamp on 3
                    // is copied to page 5.
                    var copies = list.Where(s => pages.Contains(s.Page))
                        .Select(s => s with { Id = Guid.NewGuid(), Group = null,
                            Page = at + pages.IndexOf(s.Page) })
                        .ToList();
                    list.AddRange(copies);
                });
            RefreshIfShown();
            Reselect(Enumerable.Range(at, pages.Count).ToList());
        }
        catch (Exception ex)
        {
            Dialogs.Error(Loc.T("Pages.Duplicate"), ex.Message);
        }
    }

    internal void MovePagesTo(List<int> pages, int target)
    {
        var sorted = pages.Distinct().OrderBy(p => p).ToList();
        if (sorted.Count == 0)
            return;
        // target is an insertion index in the current order. Moved pages before it don't count.
        // With 6 pages, moving {1, 2} to target 5 gives dest = 3.
        var dest = Math.Clamp(target - sorted.Count(p => p < target), 0, _session.PageCount - sorted.Count);
        // Nothing to do when the pages already form a contiguous block at dest.
        if (sorted.SequenceEqual(Enumerable.Range(dest, sorted.Count)))
            return;
        // old→new mapping so stamps on moved pages follow them
        var order = Enumerable.Range(0, _session.PageCount).Where(p => !sorted.Contains(p)).ToList();
        order.InsertRange(Math.Clamp(dest, 0, order.Count), sorted);
        var newIndex = new int[order.Count];
        for (var i = 0; i < order.Count; i++)
            newIndex[order[i]] = i;
        _session.Mutate(Loc.T("Pages.MoveUndo"),
            d =>
            {
                if (!d.MovePages(sorted, dest))
                    throw new InvalidOperationException("Move failed.");
            }, layout: true, stamps: list =>
            {
                for (var i = 0; i < list.Count; i++)
                    list[i] = list[i] with { Page = newIndex[list[i].Page] };
            });
        RefreshIfShown();
        Reselect(Enumerable.Range(dest, sorted.Count).ToList());
    }

    private void Reselect(List<int> pages)
    {
        // Matches cards by Tag, then scrolls the first selected card into view.
        _list.SelectedItems.Clear();
        foreach (ListBoxItem i in _list.Items)
            if (pages.Contains((int)i.Tag))
                _list.SelectedItems.Add(i);
        if (_list.SelectedItem is ListBoxItem first)
            first.BringIntoView();
    }

    // --- drag & drop -------------------------------------------------------

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragArmed || e.LeftButton != MouseButtonState.Pressed)
            return;
        var d = e.GetPosition(_list) - _dragFrom;
        // A drag starts only after the mouse moves at least 8 pixels on either axis.
        if (Math.Abs(d.X) < 8 && Math.Abs(d.Y) < 8)
            return;
        var sel = Selected();
        if (sel.Count == 0)
            return;
        // The sorted page indices travel under a private format, and OnDrop recognises it. WPF's
        // DoDragDrop returns only once the drag ends.
        var data = new System.Windows.DataObject("NorneriaPages", sel.ToArray());
        System.Windows.DragDrop.DoDragDrop(_list, data, System.Windows.DragDropEffects.Move);
    }

    private void OnDrop(object sender, System.Windows.DragEventArgs e)
    {
        var target = TargetIndex(e);
        // A page drag becomes a move, using the drop point as the insertion index.
        if (e.Data.GetData("NorneriaPages") is int[] pages)
        {
            MovePagesTo([.. pages], target);
            return;
        }
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
        {
            // File drops keep only files with a .pdf extension (any case) or drawing files.
            // Handled is set even when none qualify.
            var pdfs = files.Where(f => Path.GetExtension(f).ToLowerInvariant() == ".pdf" ||
                PrileLia.Core.Dwf.DwfConverter.IsDrawingFile(f)).ToList();
            if (pdfs.Count > 0)
                Insert(pdfs, target);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns an insertion index. The right half of page 3's card gives 4, and its left half gives
    /// 3. A drop over gaps or empty space appends after the last page.
    /// </summary>
    private int TargetIndex(System.Windows.DragEventArgs e)
    {
        // Walk the items and pick the one under the cursor; its right half
        // drops after it, its left half before it.
        foreach (ListBoxItem item in _list.Items)
        {
            var p = e.GetPosition(item);
            if (p.X >= 0 && p.Y >= 0 &&
                p.X <= item.ActualWidth && p.Y <= item.ActualHeight)
                return (int)item.Tag + (p.X > item.ActualWidth / 2 ? 1 : 0);
        }
        return _session.PageCount;
    }
}
