using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PrileLia.App.Documents;
using PrileLia.Core.Dwf;
using PrileLia.Core.Text;
using PrileLia.Core.Pdfium;
using PrileLia.App.Services;
using Wpf.Ui.Controls;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Views;

public sealed partial class DocumentView : UserControl
{
    // ── thumbnails & pages ──────────────────────────────
    private void BuildThumbnails()
    {
        _thumbs.Items.Clear();
        _thumbImages.Clear();
        for (int i = 0; i < _session.PageCount; i++)
        {
            var g = _session.Pages[i];
            // Width is fixed at 136 and height follows the page's aspect ratio. Pages taller than
            // 190 are capped and narrowed instead: a 500×1000 page gives 272, so it becomes
            // 95×190. Math.Max keeps a zero width or height from dividing by zero.
            double w = 136, h = w * g.Height / Math.Max(1f, g.Width);
            if (h > 190) { h = 190; w = h * g.Width / Math.Max(1f, g.Height); }

            var img = new Image { Width = w, Height = h, Stretch = Stretch.Fill };
            var paper = new Border
            {
                Background = Brushes.White,
                BorderThickness = new Thickness(1),
                Child = img,
                Margin = new Thickness(0, 6, 0, 2),
            };
            paper.SetResourceReference(Border.BorderBrushProperty, "NorneriaCardBorderBrush");

            var num = new TextBlock
            {
                Text = (i + 1).ToString(),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4),
            };
            num.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");

            var cell = new StackPanel();
            cell.Children.Add(paper);
            cell.Children.Add(num);

            // Tag holds the zero-based page index. Selection, drop targets, the drop mark and lazy
            // rendering all read it as an int.
            var item = new ListBoxItem
            {
                Content = cell,
                Tag = i,
                Padding = new Thickness(4, 2, 4, 2),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                ToolTip = Loc.F("Left.PageTip", i + 1),
                Style = (Style)FindResource("ThumbItem"),
            };
            _thumbs.Items.Add(item);
            _thumbImages[i] = img;
        }

        // Unsubscribe before subscribing so rebuilding the strip never attaches the handler twice.
        _thumbs.SelectionChanged -= OnThumbSelected;
        _thumbs.SelectionChanged += OnThumbSelected;
        // Hook the panel's scroll once it is loaded.
        _thumbs.Loaded -= OnThumbsLoaded;
        _thumbs.Loaded += OnThumbsLoaded;
    }

    private void OnThumbsLoaded(object sender, RoutedEventArgs e) => HookThumbScroll();

    private void HookThumbnailActions()
    {
        _thumbs.PreviewMouseRightButtonDown += (_, e) =>
        {
            var hit = ItemAt(e);
            // Right-click on an unselected thumbnail selects only it. On a selected one the
            // multi-selection stays, so the menu acts on all of it.
            if (hit is not null && !hit.IsSelected)
            {
                // Set so OnThumbSelected ignores this change and does not navigate.
                _selectingThumb = true;
                _thumbs.SelectedItems.Clear();
                hit.IsSelected = true;
                _selectingThumb = false;
            }
        };
        _thumbs.MouseRightButtonUp += (_, e) =>
        {
            var pages = SelectedThumbPages();
            if (pages.Count == 0) return;
            var menu = Menus.Create();
            Menus.Add(menu, PageActionItems(pages).ToArray());
            Menus.OpenAtMouse(menu, _thumbs);
            e.Handled = true;
        };
        _thumbs.KeyDown += (__, e) =>
        {
            if (e.Key == Key.Delete)
            {
                _ = Pages.Delete(SelectedThumbPages());
                e.Handled = true;
            }
            else if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _thumbs.SelectAll();
                e.Handled = true;
            }
        };

        _thumbs.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _thumbDragFrom = e.GetPosition(_thumbs);
            // A drag can only start if the press began on a thumbnail, not on empty space or the
            // scrollbar.
            _thumbDragArmed = ItemAt(e) is not null;
        };
        _thumbs.PreviewMouseMove += (_, e) =>
        {
            if (!_thumbDragArmed || e.LeftButton != MouseButtonState.Pressed) return;
            var v = e.GetPosition(_thumbs) - _thumbDragFrom;
            // The pointer must move at least 10 px on either axis before this counts as a drag.
            if (Math.Abs(v.Y) < 10 && Math.Abs(v.X) < 10) return; // a drag, not a click
            // Disarmed before DoDragDrop so one press starts at most one drag.
            _thumbDragArmed = false;                              // one drag, once
            var pages = SelectedThumbPages();
            if (pages.Count > 0)
                DragDrop.DoDragDrop(_thumbs, new DataObject("NorneriaPages", pages.ToArray()), DragDropEffects.Move);
        };
        _thumbs.DragOver += (_, e) =>
        {
            // Internal page drags move, dropped files copy, and anything else is refused.
            e.Effects = e.Data.GetDataPresent("NorneriaPages") ? DragDropEffects.Move
                : e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy
                : DragDropEffects.None;
            ShowDropMark(ThumbTarget(e));
            e.Handled = true;
        };
        _thumbs.DragLeave += (_, _) => ShowDropMark(-1);
        _thumbs.Drop += (_, e) =>
        {
            int target = ThumbTarget(e);
            ShowDropMark(-1);
            if (e.Data.GetData("NorneriaPages") is int[] pages)
            {
                Pages.MovePagesTo(pages.ToList(), target);
            }
            else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                // Only .pdf files, matched case-insensitively, and DWF files are kept. If none
                // remain, the drop does nothing.
                var docs = paths
                    .Where(f => Path.GetExtension(f).ToLowerInvariant() == ".pdf" || DwfConverter.IsDwfFile(f))
                    .ToList();
                if (docs.Count > 0) Pages.Insert(docs, target);
            }
            e.Handled = true;
        };
    }

    /// <summary>
    /// Created on first use and then reused.
    /// </summary>
    private PagesView Pages => _pagesView ??= new PagesView(_session, this);

    /// <summary>The thumbnail the pointer is over (the event may start on a child).</summary>
    private ListBoxItem? ItemAt(MouseEventArgs e)
    {
        // The event may start on an inner element, so walk up the tree. The result is null when
        // the pointer is over no thumbnail.
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d is not null && d is not ListBoxItem) d = VisualTreeHelper.GetParent(d);
        return d as ListBoxItem;
    }

    private List<int> SelectedThumbPages() =>
        _thumbs.SelectedItems.Cast<ListBoxItem>().Select(i => (int)i.Tag!).OrderBy(i => i).ToList();

    /// <summary>Where a drop at this point lands — the index the insert should
    /// put pages at.</summary>
    private int ThumbTarget(DragEventArgs e)
    {
        foreach (ListBoxItem item in _thumbs.Items)
        {
            var p = e.GetPosition(item);
            if (p.Y < 0 || p.Y > item.ActualHeight || !item.IsVisible) continue;
            int page = (int)item.Tag!;
            // The lower half of a thumbnail means after it: a drop low on page index 2 gives 3.
            return page + (p.Y > item.ActualHeight / 2 ? 1 : 0);
        }
        // Over no thumbnail, for example below the last one, the pages go to the end.
        return _session.PageCount;
    }

    /// <summary>The insertion point while you drag: the mark goes above the
    /// thumbnail it would land before, below the last one when it would land
    /// at the end.</summary>
    private void ShowDropMark(int target)
    {
        // Skips re-styling every item while the pointer stays at the same target.
        if (target == _dropMark) return;
        _dropMark = target;
        foreach (ListBoxItem item in _thumbs.Items)
        {
            int page = (int)item.Tag!;
            // A top bar marks the item the pages land before. A target equal to PageCount puts a
            // bottom bar on the last item: with 5 pages, target 5 marks index 4. Passing -1 clears
            // every bar.
            item.BorderThickness = new Thickness(0,
                page == target ? 3 : 0, 0,
                page == target - 1 && target == _session.PageCount ? 3 : 0);
            item.SetResourceReference(Control.BorderBrushProperty, "NorneriaAccentBrush");
        }
    }

    /// <summary>Everything page-level you can do to the selected pages. Each item
    /// acts on the WHOLE selection (right-click keeps a multi-select intact).</summary>
    private IEnumerable<object> PageActionItems(List<int> pages)
    {
        var edit = Menus.AppIcon("edit.svg", 14);
        var paste = Menus.Item(Loc.T("Pages.Paste"), () => Pages.PasteAt(pages.Max()), edit);
        // Enabled from the clipboard state when the menu is built, not when it is clicked.
        paste.IsEnabled = App.Clipboard.Has;
        yield return Menus.Item(Loc.T("Badge.Replace"), () => _ = Pages.ReplaceWithFile(pages), Menus.AppIcon("replace.svg", 14));
        yield return Menus.AppItem(Loc.T("Pages.Reverse"), Pages.Reverse, Menus.AppIcon("reverse.svg", 14));
        yield return Menus.AppItem(Loc.T("Export.PdfPages"), () => _ = Mw.ExportPagesAsync(pages), Menus.AppIcon("export.svg", 14));
        yield return Menus.Separator();
        yield return Menus.Item(Loc.T("Common.Copy"), () => Pages.CopyPages(pages), Menus.AppIcon("copy.svg"))!;
        yield return Menus.AppItem(Loc.T("Pages.Cut"), () => _ = Pages.Cut(pages), edit);
        yield return paste;
        yield return Menus.Separator();
        yield return Menus.Item(Loc.T("Common.Rotate"), () => _ = Pages.Rotate(pages, 90), Menus.AppIcon("rotate.svg"))!;
        yield return Menus.Item(Loc.T("Common.Clockwise"), () => _ = Pages.Rotate(pages, 90), Menus.AppSymbol(SymbolRegular.ArrowClockwise24))!;
        yield return Menus.Item(Loc.T("Common.CounterClockwise"), () => _ = Pages.Rotate(pages, -90), Menus.AppSymbol(SymbolRegular.ArrowCounterclockwise24))!;
        yield return Menus.Separator();
        yield return Menus.Item(Loc.T("Pages.Delete"), () => _ = Pages.Delete(pages), Menus.AppIcon("delete.svg", 14))!;
    }

    private IEnumerable<object> PageMenuItems(int page)
    {
        var selection = SelectedThumbPages();
        // The whole selection is used only when the clicked page belongs to a multi-selection;
        // otherwise just that page.
        var pages = selection.Contains(page) && selection.Count > 1 ? selection : new() { page };
        return new object[]
        {
            Menus.Sub(pages.Count == 1 ? Loc.F("PageMenu.Page", page + 1) : Loc.F("PageMenu.Pages", pages.Count),
                SymbolRegular.Document24, PageActionItems(pages).ToArray()),
        };
    }

    // ── comments ────────────────────────────────────────
    private void RefreshComments()
    {
        _comments.Items.Clear();
        int count = 0;
        for (int p = 0; p < _session.PageCount; p++)
        {
            foreach (var a in _viewer.CommentsOf(p))
            {
                var line = new StackPanel { Margin = new Thickness(4, 3, 4, 3) };
                string kind = a.Subtype switch
                {
                    1 => "Comment.Note",
                    9 => "Comment.Highlight",
                    10 => "Comment.Underline",
                    12 => "Comment.StrikeOut",
                    15 => "Comment.Drawing",
                    _ => "Comment.Other",
                };
                var head = new TextBlock
                {
                    Text = $"{Loc.T(kind)} · {Loc.F("Search.Page", p + 1)}",
                    FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                };
                head.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaAccentBrush");
                line.Children.Add(head);
                // Blank or whitespace-only contents show the header alone.
                if (!string.IsNullOrWhiteSpace(a.Contents))
                    line.Children.Add(new TextBlock
                    {
                        Text = a.Contents.Trim(), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                        MaxHeight = 54, TextTrimming = TextTrimming.CharacterEllipsis,
                        FlowDirection = TextLayout.IsRtl(a.Contents) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    });
                _comments.Items.Add(new ListBoxItem { Content = line, Tag = (p, a) });
                count++;
            }
        }
        // The placeholder is disabled so it cannot be selected.
        if (count == 0)
            _comments.Items.Add(new ListBoxItem
            {
                IsEnabled = false,
                Content = new TextBlock
                {
                    Text = Loc.T("Left.NoComments"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                    Opacity = .75, Margin = new Thickness(6),
                },
            });
    }

    // The thumbnails paint lazily, on this panel's scroll — hook it once it's in the tree.
    private void HookThumbScroll()
    {
        // Already hooked: render only, so a repeated Loaded does not add a second ScrollChanged
        // handler.
        if (_thumbHooked) { RenderVisibleThumbs(); return; }
        var sv = FindChild<ScrollViewer>(_thumbs);
        // No template yet; _thumbHooked stays false so the next Loaded tries again.
        if (sv is null) return;
        _thumbHooked = true;
        sv.ScrollChanged += (_, _) => RenderVisibleThumbs();
        RenderVisibleThumbs();
    }

    private void RenderVisibleThumbs()
    {
        foreach (ListBoxItem item in _thumbs.Items)
        {
            if (item.Tag is not int page || _thumbDone.Contains(page) || !item.IsVisible) continue;
            var pos = item.TranslatePoint(new Point(0, 0), _thumbs);
            // Only thumbnails between 400 above and 200 below the visible area are rendered, so
            // pages just out of view are ready before they scroll in.
            if (pos.Y > _thumbs.ActualHeight + 200 || pos.Y < -400) continue;
            // The page is marked before its render finishes, so the next scroll event does not
            // queue it a second time.
            _thumbDone.Add(page);
            var img = _thumbImages[page];
            // Renders at 1.6× the displayed size: a 136×176 thumbnail asks for 217×281 pixels.
            int w = (int)(img.Width * 1.6), h = (int)(img.Height * 1.6);
            var doc = _session.Doc;
            Task.Run(() =>
            {
                // Any exception becomes null, so t.Result never throws in the continuation and the
                // thumbnail just stays blank.
                try { return doc.Render(page, w, h, true, true, false, false, uint.MaxValue); }
                catch { return null; }
            }).ContinueWith(t =>
            {
                // This runs on the UI thread, through FromCurrentSynchronizationContext, because
                // Image.Source must be set there.
                if (t.Result is { } bmp) img.Source = Imaging.ToBitmap(bmp);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    private void RefreshThumbnails(IReadOnlyList<int>? pages)
    {
        // Comments are rebuilt only while their tab is shown.
        if (_commentsTab?.IsChecked == true) RefreshComments();

        // A null list means the whole document changed. A count mismatch means the items no longer
        // line up with pages.
        if (pages is null || _thumbs.Items.Count != _session.PageCount)
        {
            // A different page count: rebuild the strip.
            _thumbDone.Clear();
            BuildThumbnails();
            // Loaded priority waits until layout has run, so TranslatePoint and IsVisible give
            // real values for the new items.
            Dispatcher.BeginInvoke(RenderVisibleThumbs, DispatcherPriority.Loaded);
            return;
        }

        // Only the edited pages' pixels are stale.
        foreach (int page in pages) _thumbDone.Remove(page);
        RenderVisibleThumbs();
    }

    /// <summary>Select a page: thumbnail highlight + viewer position.</summary>
    private void OnThumbSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_selectingThumb) return; // internal sync, not a user action
        // With Shift or Ctrl the user is building a multi-selection, so the viewer does not jump.
        if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0) return; // plain form only
        if (_thumbs.SelectedItems.Count == 1 && _thumbs.SelectedItem is ListBoxItem { Tag: int page })
            GoTo(page);
    }

    private void SelectThumbnail(int page)
    {
        if (page < 0 || page >= _thumbs.Items.Count) return;
        // A page already inside a multi-selection leaves that selection intact.
        if (_thumbs.SelectedItems.Count > 1
            && _thumbs.SelectedItems.Cast<ListBoxItem>().Any(i => (int)i.Tag! == page)) return;
        _selectingThumb = true;
        // The index equals the page because items are added in page order.
        _thumbs.SelectedIndex = page;
        (_thumbs.Items[page] as ListBoxItem)?.BringIntoView();
        _selectingThumb = false;
    }

    // ── outline ─────────────────────────────────────────
    private void BuildOutline()
    {
        _outline.Items.Clear();
        _outlineItems.Clear();
        IReadOnlyList<PdfDocument.Bookmark> bookmarks;
        // A failure reading bookmarks is shown as an empty outline.
        try { bookmarks = _session.Doc.GetBookmarks(); }
        catch { bookmarks = Array.Empty<PdfDocument.Bookmark>(); }

        if (bookmarks.Count == 0)
        {
            _outlineHost.Content = EmptyState(SymbolRegular.TextListNumberedLtr20, Loc.T("Left.NoOutline"));
            return;
        }
        foreach (var b in bookmarks) AddBookmark(_outline, b);
        _outlineHost.Content = _outline;
    }

    /// <summary>Highlight the outline entry for the page on screen.</summary>
    private void SyncOutline(int page)
    {
        // Picks the last bookmark at or before the page. A page before the first bookmark selects
        // nothing.
        var current = _outlineItems
            .Where(x => x.Page <= page)
            .OrderByDescending(x => x.Page)
            .Select(x => x.Item)
            .FirstOrDefault();
        if (current is null || current.IsSelected) return;
        // Lets the outline's selection handler skip this programmatic change. The finally clears
        // the flag even if selecting throws.
        _syncingOutline = true;
        try { current.IsSelected = true; }
        finally { _syncingOutline = false; }
    }

    private static FrameworkElement EmptyState(SymbolRegular icon, string text)
    {
        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = new Thickness(18, 40, 18, 0),
        };
        var g = new SymbolIcon { Symbol = icon, FontSize = 30, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10) };
        g.SetResourceReference(Control.ForegroundProperty, "NorneriaTextTertiaryBrush");
        panel.Children.Add(g);
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            FontSize = 12.5, LineHeight = 18 };
        t.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        panel.Children.Add(t);
        return panel;
    }
}
