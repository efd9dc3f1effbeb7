/*
 * Shows a print dialog for a document session, with an options column on the left and a preview of
 * one arranged sheet at a time on the right. On load it builds a copy of the document with
 * protection removed on a worker thread and opens it; printing stays disabled until then. Each
 * option change restarts a 200 ms timer. The timer's tick calls Recompute, which picks the
 * orientation and the paper geometry in points, has PrintLayout.Arrange split the selected pages
 * into sheets, and redraws the current sheet. Preview bitmaps are rendered off the UI thread and
 * cached, and printing walks the same sheet list to render each placed page onto the printer's
 * device context.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using PrileLia.App.Documents;
using PrileLia.App.Services;
using PrileLia.Core;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Printing;
using PrileLia.Core.Stamps;
using PrileLia.Core.Tools;
using Image = System.Windows.Controls.Image;

namespace PrileLia.App.Views;

/// <summary>Print dialog: live print-sheet preview, pages-per-sheet N-up, booklet,
/// True Size / Shrink / Fit / Custom scaling, right-to-left reading and black-and-white output,
/// and printer properties (copies with collation, duplex). Printing draws the arranged pages
/// straight onto the printer's device context.</summary>
public sealed partial class PrintWindow : NorneriaDialog
{
    private readonly DocumentSession _session;
    /// <summary>
    /// Used as the single entry returned for the Current page option, alongside the zero-based
    /// indices that SelectedPages produces for the other options.
    /// </summary>
    private readonly int _currentPage;
    /// <summary>
    /// Opened copy of the document, used by both preview rendering and printing; it stays null
    /// until the Loaded handler succeeds and is disposed when the window closes.
    /// </summary>
    private PdfDocument? _printDoc;

    private readonly ComboBox _printer, _paper, _orientation, _scaling, _perSheet, _duplex;
    private readonly System.Windows.Controls.RadioButton _all, _current, _range;
    private readonly System.Windows.Controls.TextBox _rangeBox;
    private readonly NumberBox _copies, _percent;
    private readonly System.Windows.Controls.CheckBox _collate, _booklet, _rtl, _gray;
    private readonly Canvas _sheet;
    private readonly System.Windows.Controls.TextBlock _sheetInfo;
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Result of the last Recompute; DrawSheet, the navigation buttons and OnPrimary all read this
    /// list.
    /// </summary>
    private IReadOnlyList<Sheet> _sheets = new List<Sheet>();
    /// <summary>
    /// Position in _sheets of the previewed sheet; it is clamped into range each time the list or
    /// the navigation changes it.
    /// </summary>
    private int _sheetIndex;
    /// <summary>
    /// Paper width, height and printable rectangle in points (1/72 inch), taken from the last
    /// Recompute.
    /// </summary>
    private (double W, double H, DisplayRect Printable) _paperGeom;
    /// <summary>
    /// Preview bitmaps keyed by page index and pixel width; DrawSheet negates the width for
    /// grayscale renders, so colour and gray bitmaps of the same size get separate entries.
    /// </summary>
    private readonly Dictionary<(int Page, int Px), ImageSource> _cache = new();
    /// <summary>Counts DrawSheet calls, so a draw that a newer one has cleared stops adding pages.</summary>
    private int _drawVersion;

    /// <summary>
    /// Reads device metrics of the printer DC; OnPrimary uses it for resolution and physical
    /// offset.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(nint hdc, int index);

    /// <summary>
    /// Builds every control in code, filling the options column from top to bottom, and wires each
    /// input to Schedule so that any change ends in a debounced Recompute.
    /// </summary>
    private PrintWindow(DocumentSession session, int currentPage) : base(Loc.T("Print.Title"), 1000, 720)
    {
        _session = session;
        _currentPage = currentPage;
        // Created first: the handlers wired below schedule through it.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += OnDebounceTick;
        var options = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };

        // Adds a localized label and a combo of localized items, selecting the first item when
        // keys are given; the printer, paper and per-sheet combos pass no keys and fill their own
        // items.
        ComboBox Combo(string label, params string[] keys)
        {
            options.Children.Add(Label(Loc.T(label)));
            var box = new ComboBox { Height = 34, Margin = new Thickness(0, 4, 0, 10) };
            foreach (var key in keys) box.Items.Add(new ComboBoxItem { Content = Loc.T(key) });
            if (keys.Length > 0) box.SelectedIndex = 0;
            options.Children.Add(box);
            return box;
        }
        // Both Checked and Unchecked schedule a recompute, so toggling either way refreshes the
        // preview.
        System.Windows.Controls.CheckBox Check(string key, bool isChecked = false)
        {
            var box = new System.Windows.Controls.CheckBox { Content = Loc.T(key), IsChecked = isChecked, Margin = new Thickness(0, 4, 0, 4) };
            box.Checked += OptionChecked;
            box.Unchecked += OptionUnchecked;
            options.Children.Add(box);
            return box;
        }
        // The radios share the group "pages", so only Checked is wired: unchecking one in the
        // group comes with checking another.
        System.Windows.Controls.RadioButton Pages(string key, bool isChecked = false)
        {
            var radio = Radio(Loc.T(key), "pages", isChecked);
            radio.Checked += OptionChecked;
            options.Children.Add(radio);
            return radio;
        }

        _printer = Combo("Print.Printer");
        // Printer names are added as plain strings, which is what Printer() reads back from
        // SelectedItem.
        foreach (string name in PrinterSettings.InstalledPrinters) _printer.Items.Add(name);
        // This selection is made before SelectionChanged is wired, so it does not run LoadPapers;
        // the constructor calls LoadPapers itself further down.
        _printer.SelectedItem = new PrinterSettings().PrinterName;
        _printer.SelectionChanged += Printer_SelectionChanged;
        options.Children.Add(Label(Loc.T("Print.Copies")));
        // The 1–999 range matches the clamp applied to Copies in OnPrimary.
        _copies = new NumberBox { Value = 1, Minimum = 1, Maximum = 999, MaxDecimalPlaces = 0, Height = 34, Margin = new Thickness(0, 4, 0, 4) };
        options.Children.Add(_copies);
        _collate = Check("Print.Collate", true);

        options.Children.Add(Label(Loc.T("Common.Pages"), true, 14));
        _all = Pages("Rule.All", true);
        _current = Pages("Common.CurrentPage");
        _range = Pages("Rule.Range");
        // Kept left-to-right so page ranges read the same in a right-to-left UI; focusing it
        // selects the Range option through RangeFocused.
        _rangeBox = new System.Windows.Controls.TextBox { Height = 32, Margin = new Thickness(28, 2, 0, 10), FlowDirection = FlowDirection.LeftToRight, ToolTip = Loc.T("Merge.RangeTip") };
        _rangeBox.TextChanged += RangeTextChanged;
        _rangeBox.GotFocus += RangeFocused;
        options.Children.Add(_rangeBox);

        _paper = Combo("Print.Paper");
        _paper.SelectionChanged += OptionSelected;
        _orientation = Combo("Print.Orientation", "Print.Auto", "Print.Portrait", "Print.Landscape");
        _orientation.SelectionChanged += OptionSelected;
        _scaling = Combo("Print.Scaling", "Print.Fit", "Print.ActualSize", "Print.Shrink", "Print.Custom");
        // Both handlers fire: ScalingChanged shows or hides the percent box, and OptionSelected
        // schedules the recompute.
        _scaling.SelectionChanged += ScalingChanged;
        _scaling.SelectionChanged += OptionSelected;
        // Custom percentage of 10–400, shown only when the Custom scaling item is selected.
        _percent = new NumberBox { Value = 100, Minimum = 10, Maximum = 400, MaxDecimalPlaces = 0, Height = 34, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
        _percent.ValueChanged += PercentValueChanged;
        _percent.LostFocus += PercentLostFocus;
        options.Children.Add(_percent);
        _perSheet = Combo("Print.PerSheet");
        // Items are strings, which Landscape and Options parse with int.Parse.
        foreach (var n in new[] { "1", "2", "4", "6", "9", "16" }) _perSheet.Items.Add(n);
        _perSheet.SelectedIndex = 0;
        _perSheet.SelectionChanged += OptionSelected;
        _booklet = Check("Print.Booklet");
        _rtl = Check("Print.RightToLeft");
        _gray = Check("Print.Gray");
        // No change handler is attached; the value is read only at print time, and LoadPapers and
        // Recompute may overwrite it.
        _duplex = Combo("Print.Duplex", "Print.Simplex", "Print.LongEdge", "Print.ShortEdge");

        // Sized in points by DrawSheet, so page boxes use the layout coordinates unchanged.
        _sheet = new Canvas { Background = Brushes.White };
        _sheetInfo = new System.Windows.Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        var nav = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        nav.Children.Add(NavButton(SymbolRegular.ArrowUp24, -1));
        nav.Children.Add(_sheetInfo);
        nav.Children.Add(NavButton(SymbolRegular.ArrowDown24, 1));
        var right = new DockPanel();
        DockPanel.SetDock(nav, Dock.Bottom);
        right.Children.Add(nav);
        // The sheet is laid out in points; the Viewbox fits it to the pane. The sheet keeps the
        // paper's own direction.
        var paper = new System.Windows.Controls.Border { Child = _sheet, BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, FlowDirection = FlowDirection.LeftToRight };
        right.Children.Add(new Viewbox { Child = paper, Stretch = Stretch.Uniform, Margin = new Thickness(12) });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new ScrollViewer { Content = options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        Body = grid;

        PrimaryButton.Content = Loc.T("Print.Do");
        // Enabled once the print copy of the document is built on load.
        PrimaryButton.IsEnabled = false;
        // Runs after _duplex exists, because it enables or resets the duplex combo for the chosen
        // printer.
        LoadPapers();
        Loaded += PrintWindow_Loaded;
        Closed += PrintWindow_Closed;
    }

    /// <summary>
    /// Shows an error and returns without opening the dialog when no printer is installed;
    /// otherwise the dialog is shown modally.
    /// </summary>
    public static void Run(DocumentSession session, int currentPage)
    {
        if (PrinterSettings.InstalledPrinters.Count == 0)
        {
            Dialogs.Error(Loc.T("Print.Title"), Loc.T("Print.NoPrinter"));
            return;
        }
        new PrintWindow(session, currentPage).ShowDialog();
    }

    /// <summary>
    /// Restarting the timer means a burst of changes produces a single Recompute 200 ms after the
    /// last one.
    /// </summary>
    private void Schedule()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Settings for the selected printer name, falling back to the system default printer when
    /// nothing is selected.
    /// </summary>
    private PrinterSettings Printer() => new()
    {
        PrinterName = _printer.SelectedItem as string ?? new PrinterSettings().PrinterName
    };

    /// <summary>
    /// Refills the paper list for the current printer, skipping sizes without a positive width and
    /// height, and selects the one named like the printer's default paper, or else the first. Each
    /// item's Tag holds the PaperSize that Paper and OnPrimary apply. Errors from the printer query
    /// go to the footer.
    /// </summary>
    private void LoadPapers()
    {
        _paper.Items.Clear();
        try
        {
            var ps = Printer();
            PaperSize? prefer = ps.DefaultPageSettings.PaperSize;
            foreach (PaperSize s in ps.PaperSizes)
            {
                if (s.Width <= 0 || s.Height <= 0)
                {
                    continue;
                }
                var item = new ComboBoxItem { Content = Loc.Ltr(s.PaperName), Tag = s };
                _paper.Items.Add(item);
                if (s.PaperName == prefer.PaperName)
                {
                    _paper.SelectedItem = item;
                }
            }
            if (_paper.SelectedIndex < 0 && _paper.Items.Count > 0)
            {
                _paper.SelectedIndex = 0;
            }
            // A printer without duplex support locks the combo on Simplex.
            _duplex.IsEnabled = ps.CanDuplex;
            if (!ps.CanDuplex)
            {
                _duplex.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            FooterNote.Text = ex.Message;
        }
    }

    /// <summary>
    /// Returns zero-based page indices; for Range the result comes from PageSelector.ParseRange,
    /// and Recompute treats a null or empty result as an invalid range.
    /// </summary>
    private IReadOnlyList<int>? SelectedPages()
    {
        if (_current.IsChecked == true)
        {
            return new[] { _currentPage };
        }
        if (_range.IsChecked == true)
        {
            return PageSelector.ParseRange(_rangeBox.Text, _session.PageCount);
        }
        return Enumerable.Range(0, _session.PageCount).ToList();
    }

    /// <summary>Orientation: the paper orientation (auto picks by the pages’ majority orientation;
    /// booklet and 2 or 6 pages per sheet imply landscape).</summary>
    private bool Landscape(IReadOnlyList<int> pages)
    {
        // Index 1 is Portrait and 2 is Landscape; index 0 (Auto) falls through to the rules below.
        if (_orientation.SelectedIndex == 1)
        {
            return false;
        }
        if (_orientation.SelectedIndex == 2)
        {
            return true;
        }
        if (_booklet.IsChecked == true || int.Parse((string)_perSheet.SelectedItem!) is 2 or 6)
        {
            return true;
        }
        // Strict majority: 3 landscape pages out of 5 gives 6 > 5, so landscape; 2 out of 4 gives
        // 4 > 4 false, so a tie goes to portrait.
        int landscape = pages.Count(p => _session.Pages[p].Width > _session.Pages[p].Height);
        return landscape * 2 > pages.Count;
    }

    /// <summary>
    /// Maps the combo positions to layout options; scaling index 0, or any unexpected index, means
    /// Fit, and an empty percent box counts as 100. With AutoRotate on, placed pages can come back
    /// with Rotated set, which both the preview and printing handle.
    /// </summary>
    private PrintOptions Options(IReadOnlyList<int> pages) => new()
    {
        Pages = pages,
        Scaling = _scaling.SelectedIndex switch { 1 => PrintScaling.ActualSize, 2 => PrintScaling.ShrinkOversized, 3 => PrintScaling.Custom, _ => PrintScaling.Fit },
        CustomPercent = _percent.Value ?? 100,
        PagesPerSheet = int.Parse((string)_perSheet.SelectedItem!),
        Booklet = _booklet.IsChecked == true,
        RightToLeft = _rtl.IsChecked == true,
        AutoRotate = true
    };

    /// <summary>
    /// Works on a clone of the printer's default page settings so the printer object is left
    /// unchanged. Sizes in hundredths of an inch become points, e.g. 850×1100 gives 612×792 pt,
    /// swapped to 792×612 for landscape.
    /// </summary>
    private (double W, double H, DisplayRect Printable) Paper(bool landscape)
    {
        PageSettings ps = (PageSettings)Printer().DefaultPageSettings.Clone();
        if (_paper.SelectedItem is ComboBoxItem ci && ci.Tag is PaperSize pz)
        {
            ps.PaperSize = pz;
        }
        ps.Landscape = landscape;
        double w = ps.PaperSize.Width / 100.0 * 72.0;
        double h = ps.PaperSize.Height / 100.0 * 72.0;
        if (landscape)
        {
            (w, h) = (h, w);
        }
        // PrintableArea is hundredths of an inch, origin at the physical page corner.
        // GDI clips anything outside it, so restrict the layout area to it.
        System.Drawing.RectangleF area;
        try
        {
            area = ps.PrintableArea;
        }
        catch
        {
            // Used when the driver throws on PrintableArea: a quarter-inch (25 hundredths) inset
            // on every side.
            area = new System.Drawing.RectangleF(25f, 25f, ps.PaperSize.Width - 50f, ps.PaperSize.Height - 50f);
        }
        double x = area.X / 100f * 72f, y = area.Y / 100f * 72f;
        double bw = area.Width / 100f * 72f, bh = area.Height / 100f * 72f;
        // Some drivers report the printable area in portrait dimensions even for a landscape
        // page; if its aspect doesn't match the page orientation, rotate it with the paper.
        if (landscape && bw < bh)
        {
            (x, y, bw, bh) = (y, x, bh, bw);
        }
        // An empty printable area falls back to 18pt margins.
        if (bw <= 0 || bh <= 0)
        {
            x = y = 18;
            bw = w - 36;
            bh = h - 36;
        }
        // Keeps the printable rectangle inside the paper, e.g. x = 18 and bw = 600 on a 612 pt
        // wide sheet is cut to 594.
        return (w, h, new DisplayRect(x, y, Math.Min(bw, w - x), Math.Min(bh, h - y)));
    }

    /// <summary>
    /// Does nothing until the print copy is open. Disables printing and shows the range message
    /// when no pages are selected; otherwise it rebuilds the sheets and redraws the preview.
    /// </summary>
    private void Recompute()
    {
        if (_printDoc == null)
        {
            return;
        }
        var pages = SelectedPages();
        if (pages == null || pages.Count == 0)
        {
            FooterNote.Text = Loc.F("Apply.BadRange", _session.PageCount);
            PrimaryButton.IsEnabled = false;
            return;
        }
        PrimaryButton.IsEnabled = true;
        FooterNote.Text = "";
        bool landscape = Landscape(pages);
        _paperGeom = Paper(landscape);
        // Sizes for every page of the session are passed, because the selected page numbers are
        // indices into this list.
        var sizes = _session.Pages.Select(g => ((double)g.Width, (double)g.Height)).ToList();
        _sheets = PrintLayout.Arrange(sizes, _paperGeom.W, _paperGeom.H, _paperGeom.Printable, Options(pages));
        // Keeps the previewed position when it still exists; an empty sheet list gives 0.
        _sheetIndex = Math.Clamp(_sheetIndex, 0, Math.Max(0, _sheets.Count - 1));
        if (_booklet.IsChecked == true)
        {
            // Booklet forces short-edge duplex where the printer supports it, else Simplex,
            // replacing the user's duplex choice on every recompute.
            _duplex.SelectedIndex = _duplex.IsEnabled ? 2 : 0; // short side
        }
        _ = DrawSheet();
    }

    /// <summary>
    /// Clears the canvas and redraws it, first the printable-area outline and then one box per
    /// placed page of the current sheet. Uncached pages are rendered one at a time on a worker
    /// thread, and after each await the version check abandons a draw that a newer one has
    /// superseded.
    /// </summary>
    private async Task DrawSheet()
    {
        int version = ++_drawVersion;
        _sheet.Children.Clear();
        var (w, h, printable) = _paperGeom;
        _sheet.Width = w;
        _sheet.Height = h;
        // Printable area of the paper (shows where the printer can actually print).
        var area = new Rectangle
        {
            Width = printable.W,
            Height = printable.H,
            Stroke = new SolidColorBrush(Color.FromArgb(70, 35, 64, 240)),
            StrokeDashArray = new DoubleCollection { 4, 4 },
            StrokeThickness = 0.8
        };
        Canvas.SetLeft(area, printable.X);
        Canvas.SetTop(area, printable.Y);
        _sheet.Children.Add(area);
        if (_sheets.Count == 0)
        {
            _sheetInfo.Text = "";
            return;
        }
        Sheet sheet = _sheets[_sheetIndex];
        _sheetInfo.Text = Loc.F(_booklet.IsChecked == true ? "Print.SideOf" : "Print.SheetOf", _sheetIndex + 1, _sheets.Count);
        bool gray = _gray.IsChecked == true;
        foreach (PlacedPage pp in sheet.Pages)
        {
            PageGeometry g = _session.Pages[pp.PageIndex];
            // Rotating swaps a paper box, so the page scale follows the rotated geometry.
            double s = pp.Box.W / (pp.Rotated ? g.Height : g.Width);
            double iw = g.Width * s, ih = g.Height * s;
            var img = new Image { Width = iw, Height = ih, Stretch = Stretch.Fill };
            var paperBox = new System.Windows.Controls.Border { Width = pp.Box.W, Height = pp.Box.H, ClipToBounds = false };
            if (pp.Rotated)
            {
                img.RenderTransformOrigin = new Point(0.5, 0.5);
                img.RenderTransform = new RotateTransform(90);
                // Centers the unrotated image on the box so the 90° turn about its middle fills
                // the box: with a 396×306 box and a 306×396 image, the margins are 45 and −45.
                img.Margin = new Thickness((pp.Box.W - iw) / 2, (pp.Box.H - ih) / 2, 0, 0);
                paperBox.Child = new Canvas { Children = { img } };
            }
            else
            {
                paperBox.Child = img;
            }
            Canvas.SetLeft(paperBox, pp.Box.X);
            Canvas.SetTop(paperBox, pp.Box.Y);
            _sheet.Children.Add(paperBox);
            // Renders at 1.6 pixels per point, limited to 60–1400 px; a 306 pt image gives 489 px.
            int px = (int)Math.Clamp(iw * 1.6, 60, 1400), py = (int)Math.Clamp(ih * 1.6, 60, 1400);
            var key = (pp.PageIndex, px * (gray ? -1 : 1));
            if (_cache.TryGetValue(key, out ImageSource? cached))
            {
                img.Source = cached;
                continue;
            }
            // Copied to locals so the worker thread does not read fields that may change while it
            // runs.
            var doc = _printDoc;
            int page = pp.PageIndex;
            RenderedBitmap? r = await Task.Run(() =>
            {
                // A failed render yields null and leaves that page blank in the preview.
                try { return doc!.Render(page, px, py, true, true, gray); } catch { return null; }
            });
            // A newer draw has cleared the sheet meanwhile; its pages are not mixed with these.
            if (version != _drawVersion) return;
            if (r != null)
            {
                ImageSource src = Imaging.ToBitmap(r);
                _cache[key] = src;
                img.Source = src;
            }
        }
    }

    /// <summary>
    /// Builds a System.Drawing print job from the selected printer, copies, collation, duplex,
    /// paper, orientation and colour, then prints the sheets from the last Recompute. Returns false
    /// when there is nothing to print or printing throws, and shows the error in the footer.
    /// </summary>
    protected override Task<bool> OnPrimary()
    {
        if (_printDoc == null || _sheets.Count == 0)
        {
            return Task.FromResult(false);
        }
        IReadOnlyList<int> pages = SelectedPages()!;
        bool landscape = Landscape(pages);
        var doc = new System.Drawing.Printing.PrintDocument { DocumentName = _session.Title };
        doc.PrinterSettings = Printer();
        // Clamped to 1–999 so the value fits the short that Copies takes.
        doc.PrinterSettings.Copies = (short)Math.Clamp((int)(_copies.Value ?? 1), 1, 999);
        doc.PrinterSettings.Collate = _collate.IsChecked == true;
        if (doc.PrinterSettings.CanDuplex)
        {
            // Long-edge binding is System.Drawing's Vertical duplex and short-edge is Horizontal.
            doc.PrinterSettings.Duplex = _duplex.SelectedIndex switch
            {
                1 => System.Drawing.Printing.Duplex.Vertical,
                2 => System.Drawing.Printing.Duplex.Horizontal,
                _ => System.Drawing.Printing.Duplex.Simplex
            };
        }
        doc.DefaultPageSettings.Landscape = landscape;
        if (_paper.SelectedItem is ComboBoxItem ci && ci.Tag is PaperSize pz)
        {
            doc.DefaultPageSettings.PaperSize = pz;
        }
        bool gray = _gray.IsChecked == true;
        if (gray)
        {
            // Asks the driver for monochrome output as well; each page is also rendered in gray
            // through the flag passed to RenderToDC.
            doc.DefaultPageSettings.Color = false;
        }
        doc.OriginAtMargins = false;
        int index = 0;
        // The handler captures these snapshots, so the job prints exactly the sheet list and
        // document that were current when printing began.
        IReadOnlyList<Sheet> sheets = _sheets;
        PdfDocument printDoc = _printDoc;
        doc.PrintPage += (_, e) =>
        {
            // index counts sheets across PrintPage calls, and HasMorePages keeps the job going
            // until the last sheet.
            Sheet sheet = sheets[index];
            nint hdc = e.Graphics!.GetHdc();
            try
            {
                int dpiX = GetDeviceCaps(hdc, 88), dpiY = GetDeviceCaps(hdc, 90);   // LOGPIXELS
                int offX = GetDeviceCaps(hdc, 112), offY = GetDeviceCaps(hdc, 113); // PHYSICALOFFSET
                foreach (PlacedPage pp in sheet.Pages)
                {
                    // Box coordinates are points from the physical paper corner, while the DC
                    // origin sits at the printable corner, so they become device pixels minus the
                    // physical offset: 36 pt at 600 dpi is 300 px, and a 100 px offset puts it at
                    // 200.
                    int x = (int)Math.Round(pp.Box.X / 72.0 * dpiX) - offX;
                    int y = (int)Math.Round(pp.Box.Y / 72.0 * dpiY) - offY;
                    int wsz = (int)Math.Round(pp.Box.W / 72.0 * dpiX);
                    int hsz = (int)Math.Round(pp.Box.H / 72.0 * dpiY);
                    // Passes rotation 1 for pages that the layout turned and 0 otherwise.
                    printDoc.RenderToDC(pp.PageIndex, hdc, x, y, wsz, hsz, pp.Rotated ? 1 : 0, gray);
                }
            }
            finally
            {
                // Released in finally so the Graphics object gets its DC back even when rendering
                // throws.
                e.Graphics.ReleaseHdc(hdc);
            }
            index++;
            e.HasMorePages = index < sheets.Count;
        };
        try
        {
            doc.Print();
            Log.Info($"Printed {sheets.Count} sheet(s) of {_session.Title} on {doc.PrinterSettings.PrinterName}");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            FooterNote.Text = Loc.T("Print.Failed") + " " + ex.Message;
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Clicking into the range box selects the Range option, which then schedules through
    /// OptionChecked.
    /// </summary>
    private void RangeFocused(object s, RoutedEventArgs e) => _range.IsChecked = true;

    /// <summary>
    /// Steps the previewed sheet by d (−1 or +1), clamped to the sheet list, and redraws without
    /// recomputing the layout.
    /// </summary>
    private System.Windows.Controls.Button NavButton(SymbolRegular icon, int d)
    {
        var b = new System.Windows.Controls.Button { Style = (Style)FindResource("ToolButton") };
        b.Content = new SymbolIcon { Symbol = icon, FontSize = 16 };
        b.Click += (_, _) =>
        {
            _sheetIndex = Math.Clamp(_sheetIndex + d, 0, Math.Max(0, _sheets.Count - 1));
            _ = DrawSheet();
        };
        return b;
    }

    /// <summary>
    /// Stopping the timer makes it fire once per burst of changes.
    /// </summary>
    private void OnDebounceTick(object s, EventArgs e)
    {
        _debounce.Stop();
        Recompute();
    }

    private void OptionSelected(object s, SelectionChangedEventArgs e) => Schedule();

    /// <summary>
    /// A new printer changes the available paper sizes and duplex support, so the paper list is
    /// reloaded before the layout is scheduled.
    /// </summary>
    private void Printer_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        LoadPapers();
        Schedule();
    }

    private void OptionChecked(object s, RoutedEventArgs e) => Schedule();

    private void RangeTextChanged(object s, TextChangedEventArgs e) => Schedule();

    private void PercentValueChanged(object s, NumberBoxValueChangedEventArgs e) => Schedule();

    private void PercentLostFocus(object s, RoutedEventArgs e) => Schedule();

    private void OptionUnchecked(object s, RoutedEventArgs e) => Schedule();

    /// <summary>
    /// The percent box is visible only for Custom, index 3.
    /// </summary>
    private void ScalingChanged(object s, SelectionChangedEventArgs e) =>
        _percent.Visibility = _scaling.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Builds the output with protection removed on a worker thread, opens it for preview and
    /// printing, then runs the first Recompute. On failure the message goes to the footer and
    /// printing stays disabled.
    /// </summary>
    private async void PrintWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            byte[] bytes = await Task.Run(() => _session.BuildOutput(new SaveRequest { RemoveProtection = true }).Bytes);
            _printDoc = PdfDocument.Open(bytes);
            FooterNote.Text = "";
            // Recompute may disable printing again right away if the page selection is empty.
            PrimaryButton.IsEnabled = true;
            Recompute();
        }
        catch (Exception ex)
        {
            FooterNote.Text = ex.Message;
        }
    }

    /// <summary>
    /// Disposes the print copy if the Loaded handler managed to open it.
    /// </summary>
    private void PrintWindow_Closed(object? sender, EventArgs e) => _printDoc?.Dispose();
}
