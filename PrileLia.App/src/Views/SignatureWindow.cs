/*
 * Captures a signature either drawn on an ink canvas or typed and rendered in an installed script
 * font. The two radio buttons swap which panel is visible, and at save time the checked one
 * decides which renderer runs. Both renderers draw vector content into a DrawingVisual, rasterize
 * it into a premultiplied BGRA bitmap, convert it to a BgraImage and trim it to its opaque
 * content. The image is added to the library with a default width of 20 for initials and 45
 * otherwise. Create returns that asset only when the dialog closes with true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using PrileLia.App.Services;
using PrileLia.Core.Imaging;
using PrileLia.Core.Stamps;
using PrileLia.Core.Text;
using TextBlock = System.Windows.Controls.TextBlock;

namespace PrileLia.App.Views;

/// <summary>
/// Signature capture. A signature can be *drawn* with the mouse or pen, or
/// *typed* in a script font. Both come out as the same transparent image.
/// </summary>
public sealed class SignatureWindow : NorneriaDialog
{
    private readonly InkCanvas _ink;
    private readonly TextBox _typed;
    private readonly ListBox _fonts;
    private readonly RadioButton _drawTab, _typeTab;
    private readonly Grid _drawPanel, _typePanel;
    private readonly TextBox _name;
    private readonly ComboBox _kind;
    /// <summary>
    /// The single colour used for strokes, font previews and the typed render; nothing in this
    /// class changes it.
    /// </summary>
    private Color _color = Colors.Black;

    public StampAsset? Result { get; private set; }

    // Script fonts for cursive Arabic and Latin, offered when installed.
    private static readonly string[] HandFonts =
    [
        "Segoe Script", "Ink Free", "Lucida Handwriting", "Brush Script MT",
        "Gabriola", "Monotype Corsiva", "Freestyle Script", "Mistral",
        "Aldhabi", "Diwani Letter", "DecoType Thuluth", "Arabic Typesetting",
        "Andalus", "Traditional Arabic",
    ];

    private SignatureWindow() : base(Loc.T("Right.AddSignature"), 640, 640)
    {
        var panel = new StackPanel();
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        // The draw tab is checked here, before its Checked handler is attached, so the starting
        // layout comes from the panels' own initial Visibility.
        _drawTab = Radio(Loc.T("Sign.Draw"), "tab", true);
        _typeTab = Radio(Loc.T("Sign.Type"), "tab");
        _drawTab.Margin = _typeTab.Margin = new Thickness(0, 0, 16, 0);
        tabs.Children.Add(_drawTab);
        tabs.Children.Add(_typeTab);
        panel.Children.Add(tabs);

        _drawPanel = new Grid();
        _drawPanel.RowDefinitions.Add(new RowDefinition());
        _drawPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _ink = new InkCanvas { Height = 220, Background = Brushes.White };
        // FitToCurve smooths the captured strokes into curves.
        _ink.DefaultDrawingAttributes = new DrawingAttributes { Color = _color, Width = 2.5, Height = 2.5, FitToCurve = true };
        _drawPanel.Children.Add(new Border { Child = _ink, BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray, CornerRadius = new CornerRadius(6) });
        var clear = new Button { Content = Loc.T("Sign.Clear"), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        clear.Click += OnClear;
        Grid.SetRow(clear, 1);
        _drawPanel.Children.Add(clear);
        panel.Children.Add(_drawPanel);

        _typePanel = new Grid { Visibility = Visibility.Collapsed };
        _typePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _typePanel.RowDefinitions.Add(new RowDefinition());
        _typed = new TextBox { Height = 34, Margin = new Thickness(0, 0, 0, 8) };
        _typed.TextChanged += OnTypedChanged;
        _typePanel.Children.Add(_typed);
        _fonts = new ListBox { Height = 220 };
        Grid.SetRow(_fonts, 1);
        _typePanel.Children.Add(_fonts);
        panel.Children.Add(_typePanel);

        panel.Children.Add(Label(Loc.T("Common.Name")));
        _name = new TextBox { Height = 32, Margin = new Thickness(0, 4, 0, 8) };
        panel.Children.Add(_name);
        panel.Children.Add(Label(Loc.T("AddStamp.Kind")));
        _kind = new ComboBox { Height = 34, Margin = new Thickness(0, 4, 0, 8) };
        // Only these two kinds are offered for signatures.
        foreach (var kind in new[] { StampKind.Signature, StampKind.Initials })
            _kind.Items.Add(new ComboBoxItem { Content = Loc.T("Kind." + kind), Tag = kind, IsSelected = kind == StampKind.Signature });
        panel.Children.Add(_kind);

        Body = panel;
        PrimaryButton.Content = Loc.T("Common.Save");
        _drawTab.Checked += OnDrawTab;
        // Attached last so the panel swaps run only on user tab changes.
        _typeTab.Checked += OnTypeTab;
    }

    public static StampAsset? Create()
    {
        var win = new SignatureWindow();
        return win.ShowDialog() == true ? win.Result : null;
    }

    /// <summary>
    /// Rebuilds the font list, showing the typed text, or a sample name when it is blank, in each
    /// installed script font.
    /// </summary>
    private void RefreshFonts()
    {
        var sample = string.IsNullOrWhiteSpace(_typed.Text)
            ? (Loc.IsArabic ? "سامي ناصر" : "Sami Nasser") : _typed.Text;

        // Keeps the selected position across the rebuild: index 2 stays 2, and -1 (nothing
        // selected) becomes 0, so the first font is selected by default.
        var keep = Math.Max(0, _fonts.SelectedIndex);
        _fonts.Items.Clear();
        // Family names are compared case-insensitively against HandFonts.
        var installed = Fonts.SystemFontFamilies.Select(f => f.Source)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var name in HandFonts.Where(installed.Contains))
        {
            _fonts.Items.Add(new ListBoxItem
            {
                Content = new TextBlock
                {
                    Text = sample,
                    FontFamily = new FontFamily(name),
                    FontSize = 30,
                    Foreground = new SolidColorBrush(_color),
                    FlowDirection = TextLayout.IsRtl(sample) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                },
                Tag = name, ToolTip = name,
            });
        }
        // With no listed font installed the list stays empty, and RenderTyped then returns null.
        if (_fonts.Items.Count > 0)
            _fonts.SelectedIndex = Math.Min(keep, _fonts.Items.Count - 1);
    }

    protected override Task<bool> OnPrimary()
    {
        // Null covers no strokes, blank text, or no selected font.
        BgraImage? img = _drawTab.IsChecked == true ? RenderInk() : RenderTyped();
        if (img is null)
        {
            FooterNote.Text = Loc.T("Sign.Empty");
            // No asset is created; the footer note tells the user why.
            return Task.FromResult(false);
        }

        var kind = (_kind.SelectedItem as ComboBoxItem)?.Tag is StampKind k ? k : StampKind.Signature;
        // A blank name falls back to the Signature label for both kinds.
        var name = string.IsNullOrWhiteSpace(_name.Text) ? Loc.T("Kind.Signature") : _name.Text.Trim();

        // Importing here means the signature immediately becomes a placeable
        // asset rather than a throwaway.
        Result = AppServices.Library.Add(img, name, kind, kind == StampKind.Initials ? 20 : 45);
        return Task.FromResult(true);
    }

    /// <summary>
    /// The drawn strokes are rendered through a <see cref="DrawingVisual"/>
    /// sized to the stroke bounds plus a small margin.
    /// </summary>
    private BgraImage? RenderInk()
    {
        if (_ink.Strokes.Count == 0) return null;

        var bounds = _ink.Strokes.GetBounds();
        var scale = 4.0;                       // 384 dpi — crisp when placed at print size
        var pad = 16.0;
        // Example: stroke bounds of 200×50 give w = ceil(216×4) = 864 and h = ceil(66×4) = 264
        // pixels.
        int w = (int)Math.Ceiling((bounds.Width + pad) * scale);
        int h = (int)Math.Ceiling((bounds.Height + pad) * scale);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(scale, scale));
            // The later-pushed translate applies first, moving the bounds' top-left corner to (8,
            // 8). The scale then puts it at (32, 32) px, leaving an even margin.
            dc.PushTransform(new TranslateTransform(-bounds.X + pad / 2, -bounds.Y + pad / 2));
            _ink.Strokes.Draw(dc);
        }

        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        return TrimMargins(BgraImage.FromSource(bmp));
    }

    private BgraImage? RenderTyped()
    {
        if (string.IsNullOrWhiteSpace(_typed.Text) || _fonts.SelectedItem is not ListBoxItem fi || fi.Tag is not string font)
            return null;

        var text = _typed.Text.Trim();
        // The text is laid out at 160 DIPs with one pixel per DIP, so geometry units map directly
        // to bitmap pixels.
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            TextLayout.IsRtl(text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            new Typeface(font), 160, new SolidColorBrush(_color), 1);

        var geom = ft.BuildGeometry(new System.Windows.Point(0, 0));
        // Glyph bounds need not start at the origin, so both offsets are subtracted below.
        var b = geom.Bounds;

        const int pad = 20;
        // Example: bounds (3, 40, 500×120) give w = 540 and h = 160, and the translate (17, −20)
        // puts the glyphs' top-left at (20, 20).
        int w = (int)Math.Ceiling(b.Width + pad * 2);
        int h = (int)Math.Ceiling(b.Height + pad * 2);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new TranslateTransform(-b.X + pad, -b.Y + pad));
            dc.DrawGeometry(new SolidColorBrush(_color), null, geom);
        }
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        return TrimMargins(BgraImage.FromSource(bmp));
    }

    /// <summary>Trim empty margins of a render, keeping a 4 px border.</summary>
    private static BgraImage TrimMargins(BgraImage img)
    {
        // Example: opaque bounds at (30, 30) sized 100×50 crop to (26, 26) sized 108×58. With no
        // opaque content found, the render is returned unchanged.
        if (img.OpaqueBounds(24) is { } ob)
            return img.Crop(ob.X - 4, ob.Y - 4, ob.W + 8, ob.H + 8);
        return img;
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // With no strokes left, a later Save shows the empty note instead of saving.
        _ink.Strokes.Clear();
    }

    private void OnTypedChanged(object sender, TextChangedEventArgs e)
    {
        // Right-to-left text such as Arabic is typed and shown in its own direction.
        _typed.FlowDirection = TextLayout.IsRtl(_typed.Text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The previews update to show the new text.
        RefreshFonts();
    }

    private void OnDrawTab(object sender, RoutedEventArgs e)
    {
        _drawPanel.Visibility = Visibility.Visible;
        _typePanel.Visibility = Visibility.Collapsed;
    }

    private void OnTypeTab(object sender, RoutedEventArgs e)
    {
        _drawPanel.Visibility = Visibility.Collapsed;
        _typePanel.Visibility = Visibility.Visible;
        // The list is built each time the tab is shown, not in the constructor.
        RefreshFonts();
    }

}
