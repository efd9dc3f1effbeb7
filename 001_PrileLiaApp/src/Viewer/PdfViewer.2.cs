using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrileLia.App.Services;
using PrileLia.Core.Pdfium;
using Wpf.Ui.Controls;

using PrileLia.App.Documents;
namespace PrileLia.App.Viewer;

/// <summary>Continuous-scroll multi-page viewer with tiled high-DPI rendering.</summary>
public sealed partial class PdfViewer : System.Windows.Controls.Grid
{
    public DocumentSession? Session { get; private set; }
    private readonly List<Rect> _rects = [];
    private readonly Dictionary<int, PageView> _views = [];

    public PdfViewer()
    {
        // The whole UI follows the app language; the canvas itself never mirrors.
        FlowDirection = System.Windows.FlowDirection.LeftToRight;
        SetResourceReference(BackgroundProperty, "NorneriaViewerBackgroundBrush");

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
        // Every scroll can expose new pages and makes any high-zoom tile stale, so scrolling
        // realizes views and restarts the tile countdown.
        _scroll.ScrollChanged += (_, _) => { UpdateVisible(); ScheduleTiles(); };
        // Re-fit the fit-width zoom when the viewport is resized (e.g. comments panel opens),
        // but never on pure vertical changes - that creates a relayout feedback loop.
        SizeChanged += (_, e) =>
        {
            if (_fitWidth && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
            {
                // Deferred so the refit reads the ScrollViewer's viewport width after this resize
                // has been laid out.
                Dispatcher.BeginInvoke(FitWidth, DispatcherPriority.Render);
            }
            else
            {
                // Other size changes only re-place the pages and keep the reading position on the
                // current page.
                Relayout(keepPage: true);
            }
        };
        _tileTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(160) };
        // The timer stops itself, so a burst of scroll or zoom events renders tiles once, 160 ms
        // after the last one.
        _tileTimer.Tick += (_, _) => { _tileTimer.Stop(); RenderTiles(); };
        // Preview event, so Ctrl+wheel is seen and can be marked handled before the ScrollViewer
        // scrolls.
        PreviewMouseWheel += OnWheel;
        InitInput();
    }
    private readonly Dictionary<int, IReadOnlyList<PrileLia.Core.Pdfium.AnnotInfo>> _annotsCache = [];

    System.Windows.Controls.ContextMenu CommentMenu(int page, AnnotInfo a)
    {
        var m = PrileLia.App.Services.Menus.Create();
        // Text annotations are notes with their own popup; other subtypes only offer editing when
        // they already hold contents.
        if (a.Subtype == AnnotInfo.Types.Text)
        {
            PrileLia.App.Services.Menus.Add(m, PrileLia.App.Services.Menus.Item(
                Loc.T("Note.Open"), () => OpenNotePopup(page, a), SymbolRegular.CommentNote24, null, true, true));
        }
        if (!string.IsNullOrWhiteSpace(a.Contents) && a.Subtype != AnnotInfo.Types.Text)
        {
            PrileLia.App.Services.Menus.Add(m, PrileLia.App.Services.Menus.Item(
                Loc.T("Note.EditComment"), () => OpenNotePopup(page, a), SymbolRegular.ChatAdd24));
        }
        var colors = NoteColors.Select(c =>
        {
            var it = PrileLia.App.Services.Menus.Item(Loc.T(c.Label), () =>
            {
                // The colour change goes through the session with an undo label and the affected
                // page. The page's annotation cache is then dropped, so the next read sees the new
                // colour.
                Session!.Mutate(Loc.T("Undo.CommentColor"), d => d.UpdateAnnotation(page, a.Index,
                    color: new PrileLia.Core.Pdfium.Rgba(c.Color.R, c.Color.G, c.Color.B, c.Color.A)), new[] { page });
                _annotsCache.Remove(page);
            });
            // The swatch is drawn opaque; the alpha is only applied to the annotation itself.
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
    public ScrollViewer Scroller => _scroll;
    public event Action? CurrentPageChanged;
    public event Action? ZoomChanged;

    public Rgba InkColor { get; set; } = new(35, 64, 240, 255);
    public double InkWidth { get; set; } = 2;
    public Rgba MarkupColor { get; set; } = new(255, 214, 0, 255);
    public string TextFont { get; set; } = "Arial";
    public double TextSize { get; set; } = 12;
    public Rgba TextColor { get; set; } = Rgba.Black;

    public void Attach(DocumentSession session)
    {
        // Unsubscribe from the previous session first, or its edits would keep driving this
        // viewer.
        if (Session is not null)
        {
            Session.Changed -= OnDocumentChanged;
        }
        Session = session;
        session.Changed += OnDocumentChanged;
        ClearViews();
        Relayout(false);
        // Fitting waits until layout has run, so the viewport width is known.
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
        // Pages is non-null here: a null Pages without StampsOnly took the full rebuild above, and
        // StampsOnly returned.
        foreach (var page in change.Pages)
        {
            if (_views.TryGetValue(page, out var v))
            {
                // Only realized pages are redrawn; pages without a view render when they are
                // scrolled into range.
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
        var anchorPage = CurrentPage;
        // Fraction of the anchor page already scrolled past, so the same spot stays in view after
        // a zoom. Example: page at Y 1000 with height 800 and offset 1200 gives 0.25; at double
        // zoom (Y 2000, height 1600) it restores offset 2400. Math.Max avoids dividing by a zero
        // height.
        var anchorRatio = keepPage && anchorPage < _rects.Count
            ? (_scroll.VerticalOffset - _rects[anchorPage].Y) / Math.Max(1, _rects[anchorPage].Height)
            : 0;

        _rects.Clear();
        double maxW = 0;
        foreach (var g in Session.Pages)
        {
            maxW = Math.Max(maxW, g.Width * Scale);
        }
        // The surface is at least the widest page plus a 32 px margin, or the viewport width if
        // that is larger. ActualWidth stands in before the ScrollViewer has measured.
        var totalW = Math.Max(maxW + 32, _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : ActualWidth);
        double y = Gap;
        foreach (var g in Session.Pages)
        {
            var w = g.Width * Scale;
            var h = g.Height * Scale;
            // Pages are centred horizontally and stacked with Gap above, between and below them.
            _rects.Add(new Rect((totalW - w) / 2, y, w, h));
            y += h + Gap;
        }
        _surface.Width = totalW;
        _surface.Height = Math.Max(y, 1);

        // Re-place realized views.
        foreach (var (index, view) in _views.ToList())
        {
            // Views for pages that no longer exist, for example after a delete, are dropped rather
            // than placed.
            if (index >= _rects.Count)
            {
                Unrealize(index);
                continue;
            }
            Place(view, index);
            // Not forced, so the page is only re-rendered when its pixel width changed.
            RequestRender(view, force: false);
            RefreshOverlay(view);
        }

        if (keepPage && anchorPage < _rects.Count)
        {
            _scroll.ScrollToVerticalOffset(_rects[anchorPage].Y + anchorRatio * _rects[anchorPage].Height);
        }
        UpdateVisible();
    }

    private void Place(PageView v, int i)
    {
        var r = _rects[i];
        Canvas.SetLeft(v, r.X);
        Canvas.SetTop(v, r.Y);
        v.SetSize(r.Width, r.Height, Scale);
    }

    /// <summary>Realize views for pages intersecting the viewport (plus one screen of margin).</summary>
    private void UpdateVisible()
    {
        if (Session is null || _rects.Count == 0)
        {
            return;
        }
        // Pages within 400 px above or below the viewport are realized too, so short scrolls show
        // pages that are already rendered.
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
        // Snapshot the keys, because Unrealize removes entries from the dictionary being
        // enumerated.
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
            var v = new PageView(i);
            _views[i] = v;
            _surface.Children.Add(v);
            Place(v, i);
            RequestRender(v, true);
            RefreshOverlay(v);
        }

        // The reading line sits one third down the viewport. The current page is the last page
        // whose top is at or above it, which relies on the rects being in ascending Y order.
        var reading = _scroll.VerticalOffset + _scroll.ViewportHeight / 3;
        var current = 0;
        for (var i = 0; i < _rects.Count; i++)
        {
            if (_rects[i].Top - Gap <= reading)
            {
                current = i;
            }
        }
        if (current != CurrentPage)
        {
            CurrentPage = current;
            CurrentPageChanged?.Invoke();
        }
    }

    private void Unrealize(int i)
    {
        if (!_views.Remove(i, out var v))
        {
            return;
        }
        // Bumping the generation makes pending render and tile callbacks for this view discard
        // their result.
        v.Generation++; // cancel in-flight renders
        _surface.Children.Remove(v);
    }

    private void ClearViews()
    {
        foreach (var i in _views.Keys.ToList())
        {
            Unrealize(i);
        }
        _surface.Children.Clear();
    }

    // ---- Rendering -------------------------------------------------------------------

    private double DeviceScale =>
        VisualTreeHelper.GetDpi(this) is { } dpi ? dpi.DpiScaleX : 1.0;

    private void RequestRender(PageView v, bool force)
    {
        if (Session is null || v.Page >= Session.PageCount)
        {
            return;
        }
        var g = Session.Pages[v.Page];
        // Device pixels per PDF point. Example: a 612 pt wide page at zoom 1 is 816 DIPs, or 1224
        // px at 150% display scaling.
        var pxScale = Scale * DeviceScale;
        var w = (int)Math.Round(g.Width * pxScale);
        var h = (int)Math.Round(g.Height * pxScale);
        if (w > MaxFullPixels || h > MaxFullPixels) // cap texture area for extreme zoom
        {
            // Shrinks both sides by the same factor, so the aspect ratio is kept and the longer
            // side equals MaxFullPixels.
            var f = (double)MaxFullPixels / Math.Max(w, h);
            w = (int)(w * f);
            h = (int)(h * f);
        }
        // Only the width is compared; pages at the cap stay at the same width and are not
        // re-rendered as zoom grows.
        if (!force && v.RenderedWidth == w)
        {
            return;
        }
        // The generation is checked on the worker before rendering and on the UI thread after it,
        // so a newer request or an unrealize wins.
        var gen = ++v.Generation;
        var doc = Session.Doc;
        var page = v.Page;
        // Any tile belongs to the old scale, so it is cleared before the new render.
        v.ClearTile();
        _ = Task.Run(() =>
        {
            if (gen != v.Generation)
            {
                return null;
            }
            try
            {
                // A failed render yields null, and the view keeps whatever image it had.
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
            v.SetImage(Imaging.ToBitmap(t.Result), w);
        }, TaskScheduler.FromCurrentSynchronizationContext());
        ScheduleTiles();
    }

    private void ScheduleTiles()
    {
        // Stop then Start restarts the interval, which makes the timer a debounce.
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
            // Pages that render fully within the cap need no tile.
            if (g.Width * px <= MaxFullPixels && g.Height * px <= MaxFullPixels)
            {
                v.ClearTile();
                continue;
            }
            var pageRect = _rects[v.Page];
            var inter = Rect.Intersect(pageRect, viewport);
            if (inter.IsEmpty || inter.Width < 1 || inter.Height < 1)
            {
                v.ClearTile();
                continue;
            }
            // The visible part of the page is converted from surface pixels to page points by
            // dividing by Scale.
            var clip = new DisplayRect(
                (inter.X - pageRect.X) / Scale, (inter.Y - pageRect.Y) / Scale,
                inter.Width / Scale, inter.Height / Scale);
            // The current generation is read, not incremented: a later full render or an unrealize
            // discards this tile, but the tile never cancels the full render.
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
        // Zoom is kept within 0.1 to 16. A change smaller than 0.0001 counts as no change.
        zoom = Math.Clamp(zoom, 0.1, 16.0);
        if (Math.Abs(zoom - Zoom) < 0.0001 || Session is null)
        {
            return;
        }
        var a = anchor ?? new Point(_scroll.ViewportWidth / 2, _scroll.ViewportHeight / 2);
        // Document position under the anchor at the old zoom. After relayout the view scrolls so
        // the same position sits under the anchor again.
        var docX = (_scroll.HorizontalOffset + a.X) / Zoom;
        var docY = (_scroll.VerticalOffset + a.Y) / Zoom;
        Zoom = zoom;
        Relayout(keepPage: false);
        // Scrolling follows Relayout so the surface already has its new size and the offsets are
        // not clamped to the old extent.
        _scroll.ScrollToHorizontalOffset(docX * Zoom - a.X);
        _scroll.ScrollToVerticalOffset(docY * Zoom - a.Y);
        ZoomChanged?.Invoke();
    }

    public void ZoomIn()
    {
        // Any manual zoom leaves fit-width mode, so resizes stop refitting.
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
            // The 0.001 tolerance moves a zoom that is exactly on a step to the next one. Past the
            // last step the result is the 16 or 0.1 limit.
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
        var viewport = _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : ActualWidth;
        var maxW = Session.Pages.Max(g => g.Width) * 96f / 72f;
        // Example: a 852 px viewport and a widest page of 612 pt (816 DIPs) give (852 - 36) / 816
        // = 1.0.
        SetZoom(Math.Max(0.1, (viewport - 32 - 4) / maxW));
        // Set after SetZoom; when there is no session or no page, the mode flag is left unchanged.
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
        var zw = (viewport - 32) / (g.Width * 96f / 72f);
        var zh = (height - 32) / (g.Height * 96f / 72f);
        // Saved first, because the relayout in SetZoom can move CurrentPage before GoToPage runs.
        var page = CurrentPage;
        SetZoom(Math.Max(0.1, Math.Min(zw, zh)));
        _fitWidth = false;
        GoToPage(page);
    }

    // ---- Navigation ------------------------------------------------------------------

    public void GoToPage(int page)
    {
        if (page < 0 || page >= _rects.Count)
        {
            return;
        }
        // Leaves 8 px of the gap above the page top visible.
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
        var y = pr.Y + r.Y * Scale;
        var x = pr.X + r.X * Scale;
        // Only scrolls when the rect is not fully visible, and then places it one third down the
        // viewport.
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
        e.Handled = true;
        var p = e.GetPosition(_scroll);
        _fitWidth = false;
        SetZoom(e.Delta > 0 ? NextStep(Zoom, +1) : NextStep(Zoom, -1), p);
    }

    private (int page, Point pagePoint)? HitPage(Point surfacePoint)
    {
        for (var i = 0; i < _rects.Count; i++)
        {
            var r = _rects[i];
            if (r.Contains(surfacePoint))
            {
                // The first page whose rect contains the point wins. A point in the gaps between
                // pages returns null.
                return (i, new Point((surfacePoint.X - r.X) / Scale, (surfacePoint.Y - r.Y) / Scale));
            }
        }
        return null;
    }

    /// <summary>Convert a surface point on a known page to page-space top-left points.</summary>
    private Point ToPagePoint(int page, Point surfacePoint)
    {
        var r = _rects[page];
        return new Point((surfacePoint.X - r.X) / Scale, (surfacePoint.Y - r.Y) / Scale);
    }

    internal PageView? ViewOf(int page) => _views.GetValueOrDefault(page);

    public void RedrawAll()
    {
        foreach (var v in _views.Values)
        {
            RequestRender(v, true);
            RefreshOverlay(v);
        }
    }

    /// <summary>Match highlights drawn above a page (search results).</summary>
    // a page can hold several highlights
    private readonly Dictionary<int, List<DisplayRect>> _searchRects = [];
    private List<DisplayRect> _selectionRects = [];
    private readonly List<Point> _inkPoints = [];

    // ---- Tools -----------------------------------------------------------------------

    public ViewerTool Tool
    {
        get => _tool;
        set
        {
            // Any open editor is committed even when the same tool is set again.
            CommitEditor();
            if (value != _tool)
            {
                HideGhost();
                _ghostSource = null;
                // Tool-specific state is reset only on an actual change of tool.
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
            _hoverBlock = null;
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
        // Clearing the ghost source forces the preview to be rebuilt from the new stamp.
        set { _stampAssetId = value; _ghostSource = null; HideGhost(); }
    }

    /// <summary>The currently selected overlay placement, if any.</summary>
    public PrileLia.Core.Stamps.StampPlacement? SelectedStamp { get; private set; }

    private void InitInput()
    {
        _surface.MouseLeftButtonDown += OnDown;
        _surface.MouseMove += OnMove;
        _surface.MouseLeftButtonUp += OnUp;
        _surface.MouseRightButtonUp += OnRightUp;
        KeyDown += OnKey;
    }

    public void SetSearchResults(IEnumerable<(int page, DisplayRect rect)> hits,
        (int page, DisplayRect rect)? active)
    {
        // Each call replaces all previous matches.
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
        if (active is { } a)
        {
            Reveal(a.page, a.rect);
        }
    }

    // ---- Clipboard and selection query ------------------------------------------------

    /// <summary>Copy the selected text to the clipboard, or the selected stamp when no text is selected.</summary>
    public void CopySelection()
    {
        var text = SelectedText;
        if (text.Length > 0)
        {
            // Clipboard failures are ignored, and "Copied" is still reported.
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
        // A null list means every page's cached data is dropped.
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
    private string _itemHandle = "";
    private string _resizeCorner = "";
    private int _ghostPage = -1;
}
