/*
 * Draws each page view's overlay canvas and edits the stamps and form fields shown on it.
 * RefreshOverlay rebuilds a page's canvas in a fixed order: search hits, text selection,
 * text-block outlines, items, annotations, form controls, stamps, then the inline editor. Later
 * children draw on top. Stamp edits go through Session.EditStamps with a localized undo label and
 * then reset SelectedStamp. Text blocks and form fields are read lazily and cached by page number;
 * ReloadPages invalidates those caches when the session swaps in a new document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PrileLia.App.Services;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;

namespace PrileLia.App.Viewer;

public sealed partial class PdfViewer : Grid
{
    // ---------- overlay rendering ----------

    private void RefreshOverlay(PageView v)
    {
        var o = v.Overlay;
        // The canvas is rebuilt from scratch on each call, so no element from an earlier pass
        // survives; with no session it stays empty.
        o.Children.Clear();
        if (Session is null) return;
        int page = v.Page;
        // One hair is 1/Scale page units, so strokes keep a steady on-screen width when the canvas
        // is drawn at Scale; at Scale 2 a hair is 0.5 units.
        double hair = 1.0 / Scale;

        if (_searchRects.TryGetValue(page, out var hits))
            foreach (var h in hits)
            {
                // The active hit is matched by page number and rectangle equality; it is drawn
                // orange and the other hits yellow.
                var active = _activeHit is { Item1: var p, Item2: var r } && p == page && r == h;
                Add(o, new Rectangle { Width = h.W, Height = h.H, Fill = new SolidColorBrush(
                    active ? Color.FromArgb(150, 255, 140, 0) : Color.FromArgb(100, 255, 214, 0)),
                    IsHitTestVisible = false }, h.X, h.Y);
            }
        // Selection rectangles belong to a single page, so they are drawn only when the
        // selection's page is this one.
        if (_selection is { Page: var sp } && sp == page)
            foreach (var r in _selectionRects)
                Add(o, new Rectangle { Width = r.W, Height = r.H,
                    Fill = (Brush)FindResource("NorneriaSelectionBrush"), IsHitTestVisible = false }, r.X, r.Y);
        // Each outline is padded 2 units on every side (width plus 4, origin minus 2). The hovered
        // block gets a solid 2-hair stroke and a faint fill; the others get a dashed 1-hair
        // stroke.
        if (Tool == ViewerTool.EditText)
            foreach (var b in Blocks(page))
            {
                bool hover = _hoverBlock == b;
                Add(o, new Rectangle
                {
                    Width = b.Box.W + 4, Height = b.Box.H + 4,
                    Stroke = (Brush)FindResource("NorneriaAccentBrush"),
                    StrokeThickness = (hover ? 2 : 1) * hair,
                    StrokeDashArray = hover ? null : [4, 3],
                    Fill = hover ? new SolidColorBrush(Color.FromArgb(18, 35, 64, 240)) : Brushes.Transparent,
                    IsHitTestVisible = false
                }, b.Box.X - 2, b.Box.Y - 2);
            }

        AddItemOverlay(o, page);
        AddAnnotOverlay(o, page);

        // Live form controls exist only under the Select tool, so other tools get plain clicks on
        // the page.
        if (Tool == ViewerTool.Select)
            AddFormControls(o, page);

        foreach (var st in Session.Stamps.Where(x => x.Page == page))
            AddStamp(o, st);

        // The editor element is reused across refreshes. If it sits on another page's canvas it is
        // detached first, because an element can have only one parent. If it was on this canvas,
        // Children.Clear above already removed it, so it is added back.
        if (_editor is not null && _editorTarget is { Item1: var ep } && ep == page)
        {
            if (_editor.Parent is Canvas parent && parent != o)
                parent.Children.Remove(_editor);
            if (_editor.Parent is null)
                Add(o, _editor, _editorTarget.Value.Item2.X, _editorTarget.Value.Item2.Y);
        }
    }

    private static void Add(Canvas c, UIElement e, double x, double y)
    {
        // The attached Left/Top are set before adding, so the element is placed in page units from
        // its first layout.
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        c.Children.Add(e);
    }

    private IReadOnlyList<Core.Text.TextBlock> Blocks(int page)
    {
        if (Session is null) return [];
        // Extraction runs at most once per page. A failure is cached as an empty list, so it is
        // not retried until the cache is cleared.
        if (!_blocksCache.TryGetValue(page, out var v))
        {
            try { v = Core.Text.PageObjects.GetTextBlocks(Session.Doc, page); }
            catch { v = []; }
            _blocksCache[page] = v;
        }
        return v;
    }

    private void AddStamp(Canvas o, StampPlacement s)
    {
        var img = Session!.StampImage(s.AssetId);
        // A stamp whose image cannot be produced is simply not drawn.
        if (img is null) return;
        // The rotation pivots on the image centre. Tag carries the placement so hit-testing code
        // can find it. The image only takes mouse input under the Select tool.
        var image = new Image
        {
            Source = img.ToSource(96), Width = s.Rect.W, Height = s.Rect.H, Stretch = Stretch.Fill,
            Opacity = s.Opacity, RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(s.Rotation),
            Tag = s, Cursor = Tool == ViewerTool.Select ? Cursors.SizeAll : null,
            IsHitTestVisible = Tool == ViewerTool.Select
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        Add(o, image, s.Rect.X, s.Rect.Y);

        if (SelectedStamp?.Id == s.Id)
        {
            // A dashed frame marks a stamp that belongs to a group.
            AddSelectionChrome(o, s.Rect, s.Rotation, rotatable: true, linked: s.Group is not null);
        }
    }

    private void AddSelectionChrome(Canvas o, DisplayRect r, double rotation, bool rotatable = false, bool linked = false)
    {
        double hair = 1.0 / Scale;
        double handle = 9.0 / Scale;
        // The chrome lives in its own canvas the size of the rectangle and turns about its centre
        // by the same angle as the stamp, so the frame and handles follow a rotated stamp. Tags
        // "resize:nw" etc. and "rotate" tell mouse handlers which handle was grabbed.
        var g = new Canvas { Width = r.W, Height = r.H, RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(rotation) };
        var accent = (Brush)FindResource("NorneriaAccentBrush");
        g.Children.Add(new Rectangle
        {
            Width = r.W, Height = r.H, Stroke = accent, StrokeThickness = 1.5 * hair,
            StrokeDashArray = linked ? [5, 3] : null, IsHitTestVisible = false
        });
        foreach (var (cx, cy, tag) in new[] { (0.0, 0.0, "nw"), (r.W, 0.0, "ne"), (0.0, r.H, "sw"), (r.W, r.H, "se") })
        {
            var h = new Rectangle
            {
                Width = handle, Height = handle, Fill = Brushes.White, Stroke = accent,
                StrokeThickness = 1.5 * hair, Tag = "resize:" + tag,
                Cursor = tag is "nw" or "se" ? Cursors.SizeNWSE : Cursors.SizeNESW
            };
            // Each handle is centred on its corner: at Scale 1 the handle is 9 units, so the nw
            // handle sits at -4.5, -4.5.
            Canvas.SetLeft(h, cx - handle / 2);
            Canvas.SetTop(h, cy - handle / 2);
            g.Children.Add(h);
        }
        if (rotatable)
        {
            // The rotation knob hangs 22 screen units above the top edge's midpoint.
            g.Children.Add(new Line
            {
                X1 = r.W / 2, Y1 = 0, X2 = r.W / 2, Y2 = -22.0 / Scale,
                Stroke = accent, StrokeThickness = 1.5 * hair, IsHitTestVisible = false
            });
            var dot = new Ellipse
            {
                Width = handle * 1.3, Height = handle * 1.3, Fill = accent,
                Tag = "rotate", Cursor = Cursors.Hand
            };
            // The dot is 1.3 handles wide, so offsetting by 0.65 handle centres it on the line's
            // end.
            Canvas.SetLeft(dot, r.W / 2 - handle * 0.65);
            Canvas.SetTop(dot, -22.0 / Scale - handle * 0.65);
            g.Children.Add(dot);
        }
        Add(o, g, r.X, r.Y);
    }

    // ---------- stamps ----------

    public void SelectStamp(StampPlacement? s)
    {
        SelectedStamp = s;
        // Every view is refreshed so the chrome also disappears from the previously selected
        // stamp's page.
        foreach (var v in _views.Values) RefreshOverlay(v);
        SelectionChanged?.Invoke();
    }

    public void PlaceStamp(int page, Point at, string assetId)
    {
        if (Session is null) return;
        const double wMm = 40;
        var asset = AppServices.Library.Find(assetId);
        var img = Session!.StampImage(assetId);
        if (img is null) return;
        // 40 mm is used when the library has no entry for the asset or no width for it.
        double w = Core.Stamps.Units.MmToPt(asset?.WidthMm ?? wMm);
        // Height follows the image's aspect. For example, w = 113.4 pt with a 400x200 image gives
        // h = 56.7. Max(1, …) keeps a zero-width image from dividing by zero.
        double h = w * img.Height / Math.Max(1, img.Width);
        var geo = Session!.Pages[page];
        // The stamp is centred on the click point, then kept inside the page by Clamp.
        var r = PlacementPlanner.Clamp(new DisplayRect(at.X - w / 2, at.Y - h / 2, w, h),
            geo.Width, geo.Height);
        var st = new StampPlacement { AssetId = assetId, Page = page, Rect = r };
        Session.EditStamps(Services.Loc.T("Undo.PlaceStamp"),
            list => list.Add(st));
        AppServices.Library.Touch(assetId);
        SelectStamp(st);
    }

    public void UpdateStamp(StampPlacement before, StampPlacement after, string label, bool onlyThis = true)
    {
        if (Session is null) return;
        var pages = Session.Pages;
        Session.EditStamps(label, list =>
        {
            // The stamp is found by Id. When it is absent, nothing is replaced, and i is -1, so no
            // group member is excluded from the shift below.
            int i = list.FindIndex(x => x.Id == before.Id);
            if (i >= 0) list[i] = after;
            if (onlyThis || before.Group is null) return;
            // The rest of the group moves by the same offset, each kept on its own page.
            double dx = after.Rect.X - before.Rect.X, dy = after.Rect.Y - before.Rect.Y;
            // For example, if x moves from 100 to 130, then dx = 30 and each other member shifts
            // 30 and is clamped to its own page, so a member near an edge may move less.
            for (int k = 0; k < list.Count; k++)
                if (k != i && list[k].Group == before.Group)
                    list[k] = list[k] with { Rect = PlacementPlanner.Clamp(list[k].Rect with
                        { X = list[k].Rect.X + dx, Y = list[k].Rect.Y + dy },
                        pages[list[k].Page].Width, pages[list[k].Page].Height) };
        });
        // The selection is re-read by Id after the edit. It becomes null if the stamp is no longer
        // in the list.
        SelectedStamp = Session.Stamps.FirstOrDefault(x => x.Id == after.Id);
        SelectionChanged?.Invoke();
    }

    /// <summary>Sets the selected stamp's width in millimetres; the height keeps its aspect.</summary>
    public void ResizeSelected(double widthMm)
    {
        if (SelectedStamp is not { } s || Session is null) return;
        double w = Core.Stamps.Units.MmToPt(widthMm);
        // Changes below 0.01 pt are ignored, so no empty undo step is recorded; rotation and
        // opacity do the same.
        if (Math.Abs(w - s.Rect.W) < 0.01) return;
        var geo = Session.Pages[s.Page];
        // Height scales by the same ratio as width: 100x50 set to 150 wide becomes 150x75.
        // Max(0.01, …) guards a zero width.
        var r = PlacementPlanner.Clamp(s.Rect with { W = w, H = w * s.Rect.H / Math.Max(0.01, s.Rect.W) }, geo.Width, geo.Height);
        UpdateStamp(s, s with { Rect = r }, Services.Loc.T("Undo.ResizeStamp"));
    }

    /// <summary>Turns the selected stamp to an angle in degrees, stored as 0..360.</summary>
    public void RotateSelectedTo(double degrees)
    {
        if (SelectedStamp is not { } s) return;
        // C# % keeps the dividend's sign, hence the second step: -90 becomes 270 and 450 becomes
        // 90.
        double a = (degrees % 360 + 360) % 360;
        if (Math.Abs(a - s.Rotation) < 0.01) return;
        UpdateStamp(s, s with { Rotation = a }, Services.Loc.T("Undo.RotateStamp"));
    }

    /// <summary>Sets the selected stamp's opacity.</summary>
    public void SetOpacity(double value)
    {
        if (SelectedStamp is not { } s || Math.Abs(value - s.Opacity) < 0.001) return;
        UpdateStamp(s, s with { Opacity = value }, Services.Loc.T("Props.Opacity"));
    }

    public void DeleteStamp(StampPlacement s, bool wholeGroup)
    {
        // The stamp itself is always removed, and its group as well when wholeGroup is set and it
        // has one. The selection is then cleared.
        Session?.EditStamps(Services.Loc.T("Undo.DeleteStamp"),
            list => list.RemoveAll(x => x.Id == s.Id
                || (wholeGroup && s.Group is not null && x.Group == s.Group)));
        SelectStamp(null);
    }

    private void CopyStamp()
    {
        // Copy keeps the placement in a field of this viewer; the system clipboard is not used.
        _clipboardStamp = SelectedStamp;
        Status?.Invoke(Services.Loc.T("Status.Copied"));
    }

    public void PasteStamp()
    {
        if (_clipboardStamp is null || Session is null) return;
        var geo = Session!.Pages[CurrentPage];
        // A paste gets a new Id, lands on the current page outside any group, and is offset 12
        // units. It is then clamped to the current page's size, even if it came from a larger
        // page.
        var st = _clipboardStamp with
        {
            Id = Guid.NewGuid(), Page = CurrentPage, Group = null,
            Rect = PlacementPlanner.Clamp(_clipboardStamp.Rect with
            {
                X = _clipboardStamp.Rect.X + 12,
                Y = _clipboardStamp.Rect.Y + 12
            }, geo.Width, geo.Height)
        };
        Session.EditStamps(Services.Loc.T("Undo.PlaceStamp"), list => list.Add(st));
        SelectStamp(st);
    }

    // ---------- editing: context menu for stamps ----------

    private ContextMenu StampMenu(StampPlacement s)
    {
        // The menu follows the localized reading direction.
        var cm = new ContextMenu { FlowDirection = Services.Loc.Flow };
        // The host's dialog picks the target pages.
        var apply = Item("Stamp.ApplyToPages", () => ApplyToPagesRequested?.Invoke(s), "DocumentCopy24");
        apply.FontWeight = FontWeights.SemiBold;
        cm.Items.Add(apply);
        cm.Items.Add(new Separator());
        cm.Items.Add(Item("Stamp.Rotate90", () =>
        {
            // The action runs only if the stamp is still selected, since s is captured when the
            // menu is built. Adding 90 wraps 270 to 0.
            if (SelectedStamp?.Id != s.Id) return;
            UpdateStamp(s, s with { Rotation = (s.Rotation + 90) % 360 }, Services.Loc.T("Undo.Rotate"));
        }, "ArrowRotateClockwise24"));
        cm.Items.Add(Item("Stamp.Duplicate", () =>
        {
            // A duplicate is offset 18 units with a new Id and no group, and is not clamped to the
            // page.
            var copy = s with { Id = Guid.NewGuid(), Group = null,
                Rect = s.Rect with { X = s.Rect.X + 18, Y = s.Rect.Y + 18 } };
            Session?.EditStamps(Services.Loc.T("Undo.PlaceStamp"), list => list.Add(copy));
            SelectStamp(copy);
        }, "Copy24"));
        if (s.Group is not null)
        {
            // The group size is counted when the menu is built and shown in the "delete all"
            // label.
            int n = Session!.Stamps.Count(x => x.Group == s.Group);
            cm.Items.Add(new Separator());
            cm.Items.Add(Item("Stamp.DeleteThis", () => DeleteStamp(s, false), "Delete24"));
            var deleteAll = Item("Stamp.DeleteAll", () => DeleteStamp(s, true), "DeleteDismiss24");
            deleteAll.Header = Services.Loc.F("Stamp.DeleteAllN", n);
            cm.Items.Add(deleteAll);
        }
        else
        {
            cm.Items.Add(new Separator());
            cm.Items.Add(Item("Stamp.Delete", () => DeleteStamp(s, false), "Delete24"));
        }
        return cm;
    }

    /// <summary>A menu entry: a string key, its action and the name of its SymbolRegular icon.</summary>
    private static MenuItem Item(string key, Action onClick, string symbolName)
        => Services.Menus.Item(Services.Loc.T(key), onClick, Enum.Parse<Wpf.Ui.Controls.SymbolRegular>(symbolName));

    // ---------- AcroForm ----------

    private IReadOnlyList<Core.Forms.FormField> Fields(int page)
    {
        // A document whose FormType is 0 yields no fields; otherwise fields are cached per page
        // like text blocks, with failures cached as empty.
        if (Session is null || Session.Doc.FormType == 0) return [];
        if (!_fieldsCache.TryGetValue(page, out var v))
        {
            try { v = Core.Forms.FormFields.ReadPage(Session.Doc, page); }
            catch { v = []; }
            _fieldsCache[page] = v;
        }
        return v;
    }

    private void AddFormControls(Canvas o, int page)
    {
        foreach (var f in Fields(page))
        {
            // Read-only fields get no control, so only the rendered page shows them.
            if (f.ReadOnly) continue;
            var r = f.Rect;
            switch (f.Kind)
            {
                case Core.Forms.FieldKind.Text:
                    var tb = new TextBox
                    {
                        Text = f.Value,
                        Width = r.W, Height = r.H,
                        FontSize = f.FontSize > 0 ? f.FontSize : Math.Clamp(r.H * 0.62, 6, 14),
                        FontFamily = new FontFamily("Arial"),
                        Padding = new Thickness(1, 0, 1, 0),
                        BorderThickness = new Thickness(0),
                        Background = new SolidColorBrush(Color.FromArgb(40, 35, 64, 240)),
                        Foreground = Brushes.Black,
                        VerticalContentAlignment = f.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
                        AcceptsReturn = f.Multiline,
                        TextWrapping = f.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        FlowDirection = Core.Text.TextLayout.IsRtl(f.Value) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                        CaretBrush = Brushes.Black,
                        ToolTip = f.Name
                    };
                    if (f.Password) tb.FontFamily = new FontFamily("Segoe UI Symbol");
                    // Every keystroke is written to the form, and Commit runs when focus leaves
                    // the box.
                    tb.TextChanged += (_, _) => Session?.Forms.SetText(f.Name, tb.Text);
                    tb.GotFocus += (_, _) =>
                    {
                        // Focus makes this field's page current only under the Select tool.
                        if (Tool != ViewerTool.Select) return;
                        Activate(page);
                        Session?.Forms.FocusField(f.Name);
                    };
                    tb.LostFocus += (_, _) => Session?.Forms.Commit();
                    // Fields holding right-to-left text get an opaque white background instead of
                    // the tint.
                    if (Core.Text.TextLayout.ContainsRtl(f.Value))
                        tb.Background = Brushes.White;
                    Add(o, tb, r.X, r.Y);
                    break;

                case Core.Forms.FieldKind.CheckBox:
                case Core.Forms.FieldKind.Radio:
                    var check = new Border
                    {
                        Width = r.W, Height = r.H,
                        Background = new SolidColorBrush(Color.FromArgb(30, 35, 64, 240)),
                        Cursor = Cursors.Hand, ToolTip = f.Name
                    };
                    // The toggle happens on button up and passes the field's export value. Marking
                    // both down and up as handled stops the routed events from reaching handlers
                    // further up the tree.
                    check.MouseLeftButtonUp += (_, e) =>
                    {
                        if (Tool != ViewerTool.Select) return;
                        Activate(page);
                        Session!.Forms.Toggle(f.Name, f.ExportValue);
                        e.Handled = true;
                    };
                    check.MouseLeftButtonDown += (_, e) => e.Handled = true;
                    Add(o, check, r.X, r.Y);
                    break;

                case Core.Forms.FieldKind.ComboBox:
                case Core.Forms.FieldKind.ListBox:
                    // Height is at least 14 units. List boxes are shown as combo boxes too, and
                    // only the first selected index is shown.
                    var cb = new ComboBox
                    {
                        Width = r.W, Height = Math.Max(r.H, 14),
                        FontSize = Math.Clamp(r.H * 0.6, 6, 13),
                        ItemsSource = f.Options,
                        SelectedIndex = f.Selected.Count > 0 ? f.Selected[0] : -1,
                        Padding = new Thickness(2, 0, 2, 0), MinHeight = 0,
                        ToolTip = f.Name,
                        FlowDirection = f.Options.Any(Core.Text.TextLayout.IsRtl) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
                    };
                    cb.SelectionChanged += (_, _) =>
                    {
                        // When FixupIfInert returns a document, the views are rebuilt over it and
                        // this choice is not written.
                        if (Session?.Forms.FixupIfInert() is { } fresh) { ReloadPages(fresh); return; }
                        Session?.Forms.SetChoice(f.Name, cb.SelectedIndex);
                    };
                    Add(o, cb, r.X, r.Y);
                    break;
            }
        }
    }

    /// <summary>Makes the page of the form field being worked in the current page, without scrolling.</summary>
    private void Activate(int page)
    {
        // CurrentPageChanged fires only when the page actually changes.
        if (page == CurrentPage) return;
        CurrentPage = page;
        CurrentPageChanged?.Invoke();
    }

    /// <summary>Rebuilds every page view over a document the session has just swapped in.</summary>
    private void ReloadPages(PdfDocument fresh)
    {
        // A document that is no longer the session's is ignored. Caches are invalidated before the
        // views are cleared and laid out again.
        if (Session?.Doc != fresh) return;
        InvalidateCaches();
        ClearViews();
        Relayout(true);
    }
}
