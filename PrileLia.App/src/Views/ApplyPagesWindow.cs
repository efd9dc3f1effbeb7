/*
 * Shows a dialog that copies one stamp placement onto other pages of the document and previews
 * where each copy would land. Each option change restarts a 250 ms debounce timer. Its tick runs
 * Recompute, which reads the controls into ApplyOptions, checks a typed range, runs
 * PlacementPlanner.Plan on a worker thread and then draws the thumbnails. A version counter shared
 * by Recompute and DrawPreview lets only the newest run write the summary, plan and preview. Glyph
 * boxes and rendered thumbnails are cached per page while the window lives. Plan, Options and
 * SaveAsProfileName carry the outcome to whoever opened the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Documents;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;
using PrileLia.App.Services;
using Media = System.Windows.Media;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Views;

/// <summary>Chooses the pages a stamp is copied to; the preview shows the original page followed by the pages it would land on.</summary>
public sealed class ApplyPagesWindow : NorneriaDialog
{
    private readonly DocumentSession _session;
    /// <summary>
    /// The placement being copied. Its Page indexes _session.Pages, its Rect feeds the planner, and
    /// its AssetId, Rotation and Opacity shape the preview.
    /// </summary>
    private readonly StampPlacement _source;
    /// <summary>
    /// CurrentOptions maps whichever of these seven radios is checked to a PageRule, falling back
    /// to AllExceptCurrent when none is.
    /// </summary>
    private readonly RadioButton _allExcept, _all, _odd, _even, _first, _last, _range;
    private readonly TextBox _rangeBox;
    /// <summary>
    /// The three position cards share the radio group "pos" set in PositionCard.
    /// </summary>
    private readonly RadioButton _corner, _exact, _proportional, _fixed, _scale;
    private readonly CheckBox _avoid, _skipBlank, _saveProfile;
    private readonly TextBox _profileName;
    private readonly WrapPanel _preview;
    private readonly TextBlock _summary;
    /// <summary>
    /// Schedule restarts this timer on every change, so a burst of edits produces a single
    /// Recompute 250 ms after the last one.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounce;
    /// <summary>
    /// Rendered page images keyed by page index. Only DrawPreview fills this, on the UI thread, and
    /// nothing clears it, so each page is rendered at most once per window.
    /// </summary>
    private readonly Dictionary<int, Media.ImageSource> _thumbs = [];
    /// <summary>
    /// Glyph boxes per page. The planner's worker thread fills this through TextBoxes, so every
    /// access takes a lock on the dictionary.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<DisplayRect>> _textBoxes = [];
    /// <summary>
    /// Each Recompute increments this and keeps its own copy. Code that resumes after an await
    /// compares the two and stops if a newer run has started.
    /// </summary>
    private int _version;

    /// <summary>
    /// Set only when a recompute finishes for the current version. Options holds the settings that
    /// produced this plan.
    /// </summary>
    public IReadOnlyList<PlannedCopy>? Plan { get; private set; }
    public ApplyOptions? Options { get; private set; }
    /// <summary>
    /// Null unless the save-profile box is checked when the primary button is pressed. Otherwise it
    /// is the trimmed name, which may be empty.
    /// </summary>
    public string? SaveAsProfileName { get; private set; }

    public ApplyPagesWindow(DocumentSession session, StampPlacement source) : base(Loc.T("Stamp.ApplyToPages"), 1000, 720)
    {
        _session = session;
        _source = source;
        var options = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };

        options.Children.Add(Label(Loc.T("Common.Pages"), true, 14));
        // Each radio is appended to the options panel as it is created, so the on-screen order
        // follows the calls below.
        RadioButton Rule(PageRule rule, bool isChecked = false)
        {
            var radio = Radio(Loc.T("Rule." + rule), "rule", isChecked);
            radio.Checked += PageParticipationChanged;
            options.Children.Add(radio);
            return radio;
        }
        // Starting on AllExceptCurrent matches the fallback in CurrentOptions.
        _allExcept = Rule(PageRule.AllExceptCurrent, true);
        _all = Rule(PageRule.All);
        _odd = Rule(PageRule.Odd);
        _even = Rule(PageRule.Even);
        _first = Rule(PageRule.First);
        _last = Rule(PageRule.Last);
        _range = Rule(PageRule.Range);
        // Its text goes into every ApplyOptions, even when another rule is checked. Focusing the
        // box selects the Range rule through RangeFocused.
        _rangeBox = new TextBox { Height = 32, Margin = new Thickness(28, 2, 0, 8), FlowDirection = FlowDirection.LeftToRight, ToolTip = Loc.T("Merge.RangeTip") };
        _rangeBox.TextChanged += RangeChanged;
        _rangeBox.GotFocus += RangeFocused;
        options.Children.Add(_rangeBox);

        options.Children.Add(Label(Loc.T("Apply.Position"), true, 14));
        // The corner description is computed once, from the source placement at construction.
        _corner = PositionCard(PositionMode.SameCorner, "Apply.SameCorner", CornerText(), true);
        _exact = PositionCard(PositionMode.ExactCoordinates, "Apply.Exact", Loc.T("Apply.ExactHint"));
        _proportional = PositionCard(PositionMode.Proportional, "Apply.Proportional", Loc.T("Apply.ProportionalHint"));
        foreach (var card in new[] { _corner, _exact, _proportional })
        {
            card.Checked += PositionChanged;
            options.Children.Add(card);
        }

        options.Children.Add(Label(Loc.T("Apply.Size"), true, 14));
        _fixed = Radio(Loc.T("Apply.Fixed"), "size", true);
        _scale = Radio(Loc.T("Apply.Scale"), "size");
        foreach (var radio in new[] { _fixed, _scale })
        {
            radio.Checked += SizeModeChanged;
            options.Children.Add(radio);
        }

        // Starts from the saved setting; OnPrimary writes the final choice back.
        _avoid = new CheckBox { Content = Loc.T("Apply.AvoidText"), IsChecked = AppServices.Settings.AvoidTextByDefault, Margin = new Thickness(0, 14, 0, 4) };
        _skipBlank = new CheckBox { Content = Loc.T("Apply.SkipBlank"), Margin = new Thickness(0, 4, 0, 4) };
        foreach (var box in new[] { _avoid, _skipBlank })
        {
            box.Checked += BehaviorChanged;
            box.Unchecked += BehaviorChanged;
            options.Children.Add(box);
        }
        _saveProfile = new CheckBox { Content = Loc.T("Apply.SaveProfile"), Margin = new Thickness(0, 10, 0, 4) };
        _saveProfile.Checked += SaveToggled;
        _saveProfile.Unchecked += SaveUntoggled;
        options.Children.Add(_saveProfile);
        // Stays disabled until the save-profile box is checked, through SaveToggled and
        // SaveUntoggled.
        _profileName = new TextBox { Height = 32, Margin = new Thickness(28, 2, 0, 0), IsEnabled = false };
        options.Children.Add(_profileName);

        var right = new DockPanel();
        _summary = new TextBlock { FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(_summary, Dock.Top);
        right.Children.Add(_summary);
        // The border colours of the preview pages.
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var (brush, key) in new[] { ("NorneriaAccentBrush", "Apply.LegendCopy"), ("NorneriaWarningBrush", "Apply.LegendMoved"), ("NorneriaDangerBrush", "Apply.LegendCovers") })
        {
            legend.Children.Add(Dot(brush));
            legend.Children.Add(Small(Loc.T(key)));
        }
        DockPanel.SetDock(legend, Dock.Top);
        right.Children.Add(legend);
        _preview = new WrapPanel();
        right.Children.Add(new ScrollViewer { Content = _preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new ScrollViewer { Content = options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        Body = grid;

        // Recompute later replaces this caption with one that includes the copy count.
        PrimaryButton.Content = Loc.T("Apply.Do");
        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += Ticked;
        // The first plan is computed on Loaded directly, without waiting for the debounce timer.
        Loaded += OnLoaded;
    }

    // ---------------------------------------------------------------- cards

    private RadioButton PositionCard(PositionMode mode, string titleKey, string description, bool isChecked = false)
    {
        var cell = new Grid{Margin = new Thickness(2, 4, 0, 4)};
        cell.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
        cell.ColumnDefinitions.Add(new ColumnDefinition());

        FrameworkElement picture = PositionPicture(mode);
        picture.Margin = new Thickness(0, 0, 10, 0);
        cell.Children.Add(picture);

        var text = new StackPanel{VerticalAlignment = VerticalAlignment.Center};
        text.Children.Add(new TextBlock
        {
            Text = Loc.T(titleKey), FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 13, TextWrapping = TextWrapping.Wrap,
        });
        var sub = new TextBlock
        {
            Text = description, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
        };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        text.Children.Add(sub);
        Grid.SetColumn(text, 1);
        cell.Children.Add(text);

        return new RadioButton
        {
            Content = cell, GroupName = "pos", IsChecked = isChecked,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 3, 0, 3),
        };
    }

    /// <summary>A small page with the stamp in its position, drawn from the same placements the preview uses.</summary>
    private FrameworkElement PositionPicture(PositionMode mode)
    {
        // Sizes and the stamp mark in this picture are measured against the page the stamp already
        // sits on.
        PageGeometry source = _session.Pages[_source.Page];

        // The second page is the source page turned on its side and enlarged, so the mode's effect on a
        // differently shaped page can be seen.
        var sizes = new List<(double w, double h)> {(source.Width, source.Height), (source.Height * 1.41, source.Width * 1.41)};
        // The planner never copies onto the source page 0, so All gives the one copy on page 1.
        PlannedCopy? moved = PlacementPlanner.Plan(_source.Rect, 0, sizes, new ApplyOptions
        {
            Rule = PageRule.All, Position = mode, Size = SizeMode.Fixed, AvoidText = false,
        }).FirstOrDefault();

        // The longer side of the source page is scaled to 30 units. A 595×842 page gives a scale
        // of about 0.0356, so it is drawn about 21×30. Its rotated partner, 1187×839, is drawn
        // about 42×30.
        const double cellW = 30, cellH = 46;
        double scale = cellW / Math.Max(source.Width, source.Height);
        var canvas = new Canvas {Height = cellH};

        void Page(double x, double w, double h, DisplayRect stamp)
        {
            var page = new Border {Width = w, Height = h, Background = Media.Brushes.White, BorderThickness = new Thickness(1)};
            page.SetResourceReference(Border.BorderBrushProperty, "NorneriaControlBorderBrush");
            Canvas.SetLeft(page, x);
            // Both pages are centred vertically in the 46-unit-high canvas.
            Canvas.SetTop(page, (cellH - h) / 2);
            canvas.Children.Add(page);

            var mark = new Border
            {
                Width = Math.Max(3, stamp.W * scale), Height = Math.Max(3, stamp.H * scale), CornerRadius = new CornerRadius(1.5),
            };
            mark.SetResourceReference(Border.BackgroundProperty, "NorneriaAccentBrush");
            Canvas.SetLeft(mark, x + stamp.X * scale);
            Canvas.SetTop(mark, (cellH - h) / 2 + stamp.Y * scale);
            canvas.Children.Add(mark);
        }

        Page(0, source.Width * scale, source.Height * scale, _source.Rect);
        if (moved is not null)
            Page(source.Width * scale + 8, sizes[1].w * scale, sizes[1].h * scale, moved.Rect);
        // The width adds the source page, an 8-unit gap, the second page and 2 units of slack. It
        // is the same whether or not the second page was drawn.
        canvas.Width = source.Width * scale + 8 + sizes[1].w * scale + 2;

        // The Viewbox scales the canvas uniformly to fit 104×60, whatever its drawn width.
        var wrapper = new Viewbox {Child = canvas, Width = 104, Height = 60, Stretch = Media.Stretch.Uniform};
        // The stamp sits where it would sit in the document, so the minigraphic keeps the document's direction.
        wrapper.FlowDirection = System.Windows.FlowDirection.LeftToRight;
        return wrapper;
    }

    private static FrameworkElement Dot(string brush)
    {
        var dot = new Border
        {
            Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        dot.SetResourceReference(Border.BackgroundProperty, brush);
        return dot;
    }

    private static TextBlock Small(string text)
    {
        var small = new TextBlock
        {
            Text = text, FontSize = 12, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        small.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
        return small;
    }

    /// <summary>The corner the stamp is already in, with its distances from the edges in millimetres.</summary>
    private string CornerText()
    {
        PageGeometry page = _session.Pages[_source.Page];
        Anchor anchor = Anchor.Of(_source.Rect, page.Width, page.Height);
        // The offsets are shown as absolute values rounded to whole numbers, so only their size is
        // shown and not their sign.
        return Loc.F("Apply.CornerNow", Loc.T("Anchor." + anchor.V.ToString()), Loc.T("Anchor." + anchor.H.ToString()),
            Math.Round(Units.PtToMm(Math.Abs(anchor.Dx))), Math.Round(Units.PtToMm(Math.Abs(anchor.Dy))));
    }

    // ------------------------------------------------------------ recomputation

    private void Schedule()
    {
        // Stopping before starting resets the interval, so the tick is pushed back on every call.
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Reads only control state, so it runs on the UI thread before the planning is handed to a
    /// worker.
    /// </summary>
    private ApplyOptions CurrentOptions() => new()
    {
        Rule = _allExcept.IsChecked == true ? PageRule.AllExceptCurrent
            : _all.IsChecked == true ? PageRule.All
            : _odd.IsChecked == true ? PageRule.Odd
            : _even.IsChecked == true ? PageRule.Even
            : _first.IsChecked == true ? PageRule.First
            : _last.IsChecked == true ? PageRule.Last
            : _range.IsChecked == true ? PageRule.Range
            : PageRule.AllExceptCurrent,
        Range = _rangeBox.Text,
        Position = _exact.IsChecked == true ? PositionMode.ExactCoordinates
            : _proportional.IsChecked == true ? PositionMode.Proportional
            : PositionMode.SameCorner,
        Size = _scale.IsChecked == true ? SizeMode.ScaleWithPage : SizeMode.Fixed,
        AvoidText = _avoid.IsChecked == true,
        SkipBlankPages = _skipBlank.IsChecked == true,
    };

    private async Task Recompute()
    {
        int version = ++_version;
        ApplyOptions options = CurrentOptions();
        // A null result from ParseRange means the typed range is unusable, and an empty box is
        // passed as "". Plan and Options keep their previous values here; the disabled button is
        // what blocks applying.
        if (options.Rule == PageRule.Range && PageSelector.ParseRange(options.Range ?? "", _session.PageCount) is null)
        {
            _summary.Text = Loc.F("Apply.BadRange", _session.PageCount);
            PrimaryButton.IsEnabled = false;
            _preview.Children.Clear();
            return;
        }

        // Text lookups and blank-page checks read the document; keep them off the UI thread.
        PdfDocument doc = _session.Doc;
        // The sizes, document and source are copied into locals on the UI thread so the worker
        // lambda reads no control or session state.
        List<(double w, double h)> sizes = [.. _session.Pages.Select(g => ((double)g.Width, (double)g.Height))];
        StampPlacement src = _source;
        // The old plan no longer matches the options: the button comes back with the new plan,
        // and stays off when planning fails.
        PrimaryButton.IsEnabled = false;
        // The text and blank-page callbacks are passed only when their options are on; otherwise
        // the planner gets null for them.
        IReadOnlyList<PlannedCopy> plan = await Task.Run(() =>
        {
            return PlacementPlanner.Plan(src.Rect, src.Page, sizes, options,
                options.AvoidText ? p => TextBoxes(doc, p) : null,
                options.SkipBlankPages ? p => PageObjects.IsBlank(doc, p) : null);
        });
        // A newer Recompute started during planning, so this result is dropped and the newer run
        // sets the plan and summary.
        if (version != _version) return;

        Plan = plan;
        Options = options;
        int moved = plan.Count(c => c.Moved), covering = plan.Count(c => c.CoversText);
        // The summary gets up to three sentences. For example, a plan of 10 copies with 2 moved
        // and 1 covering text shows the count sentence followed by the moved and covering
        // sentences, joined by spaces.
        _summary.Text = plan.Count == 0
            ? Loc.T("Apply.NoPages")
            : Loc.F("Apply.Summary", plan.Count) + (moved > 0 ? " " + Loc.F("Apply.SummaryMoved", moved) : "")
                                                 + (covering > 0 ? " " + Loc.F("Apply.SummaryCovers", covering) : "");
        PrimaryButton.IsEnabled = plan.Count > 0;
        PrimaryButton.Content = plan.Count > 0 ? Loc.F("Apply.DoN", plan.Count) : Loc.T("Apply.Do");
        FooterNote.Text = Loc.T("Apply.LinkedNote");
        // The same version is passed on so the preview can stop partway if another recompute
        // begins.
        await DrawPreview(plan, version);
    }

    private IReadOnlyList<DisplayRect> TextBoxes(PdfDocument doc, int page)
    {
        // The lookup and the store take the lock separately, and extraction runs outside it. Two
        // threads asking for the same page may both extract it; the later store wins.
        lock (_textBoxes)
            if (_textBoxes.TryGetValue(page, out IReadOnlyList<DisplayRect>? cached)) return cached;
        IReadOnlyList<DisplayRect> boxes = TextBoxesOf(doc, page);
        lock (_textBoxes) _textBoxes[page] = boxes;
        return boxes;
    }

    /// <summary>The boxes of a page's glyphs in display space, as the planner avoids them.</summary>
    internal static IReadOnlyList<DisplayRect> TextBoxesOf(PdfDocument doc, int page)
    {
        PageGeometry geometry = doc.GetGeometry(page);
        // Whitespace glyphs and glyphs whose right edge is not past their left edge are skipped.
        // Each remaining glyph's L, B, R and T edges are converted through the page geometry.
        return doc.GetChars(page).Where(c => !char.IsWhiteSpace(c.Ch) && c.R > c.L)
            .Select(c => geometry.ToDisplay(c.L, c.B, c.R, c.T)).ToList();
    }

    private async Task DrawPreview(IReadOnlyList<PlannedCopy> plan, int version)
    {
        // A new preview is drawn from scratch; cached thumbnails make redrawing cheap.
        _preview.Children.Clear();
        // If the stamp image is unavailable, pages are still drawn, only without the stamp
        // overlay.
        var img = _session.StampImage(_source.AssetId)?.ToSource(96);

        // The original always leads, so the result is shown next to what it came from. Up to 23 pages out of
        // the plan follow, and the rest go by number.
        List<(int page, DisplayRect rect, int state)> shown = [(_source.Page, _source.Rect, -1)];
        // State codes: -1 is the original, 0 a plain copy, 1 a moved copy and 2 a copy that covers
        // text. Covering text takes priority over moved. The border colour below is chosen from
        // these codes.
        shown.AddRange(plan.Take(23).Select(c => (c.Page, c.Rect, c.CoversText ? 2 : c.Moved ? 1 : 0)));

        foreach ((int page, DisplayRect rect, int state) in shown)
        {
            PageGeometry g = _session.Pages[page];
            double pageW = 118;
            // The page is fitted within 118×168. A 595×842 page scales by 118/595 ≈ 0.198 to about
            // 118×167 and fits. A 500×1000 page would be 236 high, so it scales by 168/1000
            // instead, giving 84×168.
            double scale = pageW / g.Width;
            double pageH = g.Height * scale;
            if (pageH > 168) {scale = 168 / g.Height; pageW = g.Width * scale; pageH = 168;}

            var pageImg = new System.Windows.Controls.Image {Width = pageW, Height = pageH};
            var pageBox = new Canvas {Width = pageW, Height = pageH, Background = Media.Brushes.White, ClipToBounds = true};
            // The thumbnails keep the document's reading direction.
            pageBox.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            // The page image goes in first so the stamp copy added after it draws on top.
            pageBox.Children.Add(pageImg);
            if (img is not null)
            {
                // Show the stamp where the plan puts it, with the source's rotation and opacity.
                var copy = new System.Windows.Controls.Image
                {
                    Source = img, Width = rect.W * scale, Height = rect.H * scale, Stretch = Media.Stretch.Fill,
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new Media.RotateTransform(_source.Rotation),
                    Opacity = _source.Opacity,
                };
                Canvas.SetLeft(copy, rect.X * scale);
                Canvas.SetTop(copy, rect.Y * scale);
                pageBox.Children.Add(copy);
            }

            // The original gets a 1-unit border and every planned copy a 2-unit border.
            var frame = new Border
            {
                Child = pageBox, BorderThickness = new Thickness(state < 0 ? 1 : 2),
                Margin = new Thickness(0, 0, 10, 4),
            };
            frame.SetResourceReference(Border.BorderBrushProperty, state switch {-1 => "NorneriaCardBorderBrush", 1 => "NorneriaWarningBrush", 2 => "NorneriaDangerBrush", _ => "NorneriaAccentBrush"});

            // Page indexes are zero-based, so captions add one.
            string caption = state < 0 ? Loc.F("Apply.Original", page + 1) : Loc.F("Search.Page", page + 1);
            var stack = new StackPanel();
            stack.Children.Add(frame);
            var cap = new TextBlock
            {
                Text = caption, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 10),
            };
            cap.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
            stack.Children.Add(cap);
            _preview.Children.Add(stack);

            // The frame is already in the panel, so it appears at once and the image fills in when
            // rendering finishes.
            if (_thumbs.TryGetValue(page, out Media.ImageSource? cachedImg))
                pageImg.Source = cachedImg;
            else
            {
                PdfDocument doc = _session.Doc;
                // Rendering at 1.6 times the shown size keeps thumbnails sharp. A 118×167 frame is
                // rendered at 188×267 pixels.
                int pw = (int)(pageW * 1.6), ph = (int)(pageH * 1.6);
                // A render that throws becomes null, and that page stays plain white.
                RenderedBitmap? bmp = await Task.Run(() => { try { return doc.Render(page, pw, ph); } catch { return null; } });
                // A newer run owns the panel now, so this one stops without touching it or adding
                // more pages.
                if (version != _version) return;
                if (bmp is not null)
                {
                    var src = bmp.ToBitmap();
                    _thumbs[page] = src;
                    pageImg.Source = src;
                }
            }
        }

        // The plan holds more copies than the 23 previewed, so the rest are shown as a count.
        if (plan.Count > 23)
        {
            var more = new TextBlock
            {
                Text = Loc.F("Apply.More", plan.Count - 23), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 30), FontSize = 13,
            };
            more.SetResourceReference(TextBlock.ForegroundProperty, "NorneriaTextSecondaryBrush");
            _preview.Children.Add(more);
        }
    }

    // ---------------------------------------------------------------- primary / handlers

    protected override Task<bool> OnPrimary()
    {
        // Without a current, non-empty plan, the primary action returns false.
        if (Plan is null || Plan.Count == 0)
            return Task.FromResult(false);
        SaveAsProfileName = _saveProfile.IsChecked == true ? _profileName.Text.Trim() : null;
        // The avoid-text choice becomes the default the next time this dialog opens.
        AppServices.Settings.AvoidTextByDefault = _avoid.IsChecked == true;
        AppServices.Settings.Save();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Checking the Range radio raises Checked, which schedules a recompute like any other rule
    /// change.
    /// </summary>
    private void RangeFocused(object s, RoutedEventArgs _) => _range.IsChecked = true;
    private void SaveToggled(object s, RoutedEventArgs _)
    {
        _profileName.IsEnabled = true;
        _profileName.Focus();
    }
    private void SaveUntoggled(object s, RoutedEventArgs _) => _profileName.IsEnabled = false;
    private void Changed(object s, RoutedEventArgs _) => Schedule();
    private void RangeChanged(object s, TextChangedEventArgs e) => Schedule();
    private void PageParticipationChanged(object s, RoutedEventArgs _) => Schedule();
    private void PositionChanged(object s, RoutedEventArgs _) => Schedule();
    private void BehaviorChanged(object s, RoutedEventArgs _) => Schedule();
    private void SizeModeChanged(object s, RoutedEventArgs _) => Schedule();
    /// <summary>
    /// The timer is stopped so it fires once per burst. Recompute is started without being awaited.
    /// </summary>
    private void Ticked(object s, EventArgs e) { _debounce.Stop(); _ = Recompute(); }

    private void OnLoaded(object s, RoutedEventArgs e) => _ = Recompute();
}
