// Stand-in for WPF-UI's Wpf.Ui.Controls (not served here): the controls the App uses, built on
// the stock WPF controls with plain behaviour and no Fluent look.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public enum ControlAppearance { Primary, Secondary, Transparent, Danger }

public enum WindowBackdropType { None }

public enum WindowCornerPreference { Round }

/// <summary>A plain Window: the backdrop and corner settings are kept but change nothing.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        // The theme keys Brand.Apply writes, so text stays readable on a dark palette.
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>No-op here: the standard window chrome stays.</summary>
    public bool ExtendsContentIntoTitleBar { get; set; }
    public WindowBackdropType WindowBackdropType { get; set; }
    public WindowCornerPreference WindowCornerPreference { get; set; }
}

/// <summary>A strip that shows its Title; the window buttons stay in the standard chrome.</summary>
public class TitleBar : System.Windows.Controls.Label
{
    public TitleBar()
    {
        VerticalContentAlignment = VerticalAlignment.Center;
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public string Title { get => Content as string ?? ""; set => Content = value; }
    public bool ShowMinimize { get; set; } = true;
    public bool ShowMaximize { get; set; } = true;
}

/// <summary>The icon names the App uses.</summary>
public enum SymbolRegular
{
    Add24, AppsListDetail24, ArrowBottom24, ArrowDown24, ArrowMove20, ArrowRedo24,
    ArrowRotateClockwise24, ArrowRotateCounterclockwise24, ArrowSync24, ArrowTop24, ArrowUndo24,
    ArrowUp24, ArrowUpRight24, ChatAdd24, CheckmarkCircle24, ChevronDown20, ChevronDown24,
    ChevronUp20, ChevronUp24, Circle24, Color24, CommentNote24, ContentView24, Copy24, CopyTo24,
    Cursor24, Delete20, Delete24, DeleteDismiss24, Dismiss16, Dismiss20, Dismiss24, Document24,
    DocumentAdd20, DocumentArrowLeft20, DocumentArrowRight20, DocumentCopy24, DocumentExtract20,
    DocumentPageBreak20, DocumentPageBreak24, DocumentPdf24, Drafting16, Drafts24, Draw24, Edit24,
    EditSettings24, ErrorCircle24, FolderOpen24, FullScreenMaximize24, GridDots24, HandLeft24,
    Highlight24, Home24, Image24, ImageAdd24, Info24, Layer24, Line24, Merge24, MoreHorizontal24,
    Notepad24, PanelLeftExpand24, PanelRightExpand24, Print24, RectangleLandscape24, RotateLeft24,
    RotateRight24, Save24, SaveEdit24, ScanText24, Search24, Search48, SelectAllOn20, SelectAllOn24,
    Settings24, ShieldDismiss24, ShieldKeyhole24, Shrink24, Signature24, Stamp20, Stamp24,
    TextBold24, Textbox24, TextEditStyle24, TextListNumberedLtr20, TextNumberFormat24,
    TextStrikethrough24, TextUnderline24, Warning24, ZoomFit24, ZoomIn24, ZoomOut24,
}

/// <summary>Shows a plain Unicode glyph picked from the symbol's name.</summary>
public class SymbolIcon : System.Windows.Controls.TextBlock
{
    // First name part found wins, so the more specific parts come first.
    private static readonly (string Part, string Glyph)[] Glyphs =
    [
        ("Undo", "↶"), ("Redo", "↷"), ("Save", "💾"), ("More", "⋯"), ("Rectangle", "▭"), ("Cursor", "↖"),
        ("Hand", "✋"), ("ArrowUpRight", "↗"), ("Textbox", "T"),
        ("Counterclockwise", "↺"), ("RotateLeft", "↺"), ("Clockwise", "↻"), ("RotateRight", "↻"),
        ("ZoomOut", "−"), ("Add", "+"), ("ZoomIn", "+"), ("ArrowUp", "↑"), ("ArrowDown", "↓"),
        ("ArrowTop", "⤒"), ("ArrowBottom", "⤓"), ("ChevronUp", "˄"), ("ChevronDown", "˅"),
        ("Dismiss", "✕"), ("Delete", "✕"), ("Search", "⌕"), ("Zoom", "⤢"), ("Print", "⎙"),
        ("Settings", "⚙"), ("Home", "⌂"), ("Edit", "✎"), ("Draw", "✎"), ("Signature", "✍"),
        ("Info", "ℹ"), ("Warning", "⚠"), ("Error", "⊗"), ("Checkmark", "✓"), ("Copy", "⧉"),
        ("Note", "✉"), ("Bold", "B"), ("Underline", "U"), ("Strikethrough", "S"),
        ("Highlight", "▬"), ("Image", "▣"), ("Stamp", "◉"), ("Folder", "▭"), ("PanelLeft", "◧"),
        ("PanelRight", "◨"), ("Document", "▤"), ("Circle", "○"), ("Line", "╱"),
    ];

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Add24, (d, e) => ((SymbolIcon)d).Show()));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe UI Symbol");
        TextAlignment = TextAlignment.Center;
        Show();
    }

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    private void Show()
    {
        var name = Symbol.ToString();
        Text = Glyphs.FirstOrDefault(g => name.Contains(g.Part)).Glyph ?? "•";
    }
}

/// <summary>A stock Button; Appearance and Icon are kept but not drawn.</summary>
public class Button : System.Windows.Controls.Button
{
    public ControlAppearance Appearance { get; set; }
    public object? Icon { get; set; }
}

/// <summary>A stock TextBox that shows its PlaceholderText while empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(""));

    private readonly Placeholder _placeholder;
    private AdornerLayer? _layer;

    public TextBox()
    {
        _placeholder = new Placeholder(this);
        // The adorner follows the box into whichever layer it is shown in.
        Loaded += (_, _) => { if (_layer is null) (_layer = AdornerLayer.GetAdornerLayer(this))?.Add(_placeholder); };
        Unloaded += (_, _) => { _layer?.Remove(_placeholder); _layer = null; };
    }

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    public object? Icon { get; set; }
    public bool ClearButtonEnabled { get; set; }

    protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        _placeholder.Visibility = Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>Shows the placeholder over the empty box; clicks pass through to it.</summary>
    private sealed class Placeholder : Adorner
    {
        private readonly System.Windows.Controls.TextBlock _text = new() { Foreground = Brushes.Gray };

        public Placeholder(TextBox box) : base(box)
        {
            IsHitTestVisible = false;
            _text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding(nameof(PlaceholderText)) { Source = box });
            _text.SetBinding(System.Windows.Controls.TextBlock.FontSizeProperty, new Binding(nameof(FontSize)) { Source = box });
            _text.SetBinding(System.Windows.Controls.TextBlock.FontFamilyProperty, new Binding(nameof(FontFamily)) { Source = box });
            AddVisualChild(_text);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _text;

        protected override Size MeasureOverride(Size constraint)
        {
            _text.Measure(constraint);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size size)
        {
            var pad = ((TextBox)AdornedElement).Padding;
            _text.Arrange(new Rect(pad.Left + 4, (size.Height - _text.DesiredSize.Height) / 2,
                Math.Max(0, size.Width - pad.Left - pad.Right - 8), _text.DesiredSize.Height));
            return size;
        }
    }
}

public delegate void NumberBoxValueChangedEvent(object sender, NumberBoxValueChangedEventArgs args);

public class NumberBoxValueChangedEventArgs(double? newValue) : RoutedEventArgs
{
    public double? NewValue { get; } = newValue;
}

/// <summary>
/// A TextBox holding a <c>double?</c> within Minimum..Maximum. Typed text is taken on Enter or
/// when focus leaves; Up/Down step by SmallChange and PageUp/PageDown by LargeChange.
/// </summary>
public class NumberBox : TextBox
{
    private double? _value;

    public event NumberBoxValueChangedEvent? ValueChanged;

    private double _minimum = double.MinValue, _maximum = double.MaxValue;
    private int _maxDecimalPlaces = 6;

    // A new bound or decimal count re-applies the value, so the order an initializer sets them in
    // does not matter.
    public double Minimum { get => _minimum; set { _minimum = value; Value = _value; } }
    public double Maximum { get => _maximum; set { _maximum = value; Value = _value; } }
    public int MaxDecimalPlaces { get => _maxDecimalPlaces; set { _maxDecimalPlaces = value; Value = _value; } }
    public double SmallChange { get; set; } = 1;
    public double LargeChange { get; set; } = 10;

    public double? Value
    {
        get => _value;
        set
        {
            // Rounded as it is shown, so the value read back is the one on screen.
            var v = value is { } d ? Math.Clamp(Math.Round(d, MaxDecimalPlaces), Minimum, Maximum) : (double?)null;
            var old = _value;
            _value = v;
            Text = v?.ToString("0." + new string('#', MaxDecimalPlaces), CultureInfo.CurrentCulture) ?? "";
            if (old != v) ValueChanged?.Invoke(this, new NumberBoxValueChangedEventArgs(v));
        }
    }

    private void Commit()
    {
        if (Text.Trim().Length == 0) Value = null;
        else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var d)) Value = d;
        else Value = _value;   // unreadable text goes back to the last value
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        Commit();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var step = e.Key switch
        {
            Key.Up => SmallChange, Key.Down => -SmallChange,
            Key.PageUp => LargeChange, Key.PageDown => -LargeChange,
            _ => 0,
        };
        if (e.Key == Key.Enter) Commit();
        else if (step != 0)
        {
            Commit();
            Value = (Value ?? 0) + step;
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }
}
