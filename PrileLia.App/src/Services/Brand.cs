using System.Runtime;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace PrileLia.App.Services;

/// <summary>
/// Design tokens for the PrileLia theme — publishes every color as a Color and a
/// SolidColorBrush app resource (<c>{Name}Color</c>, <c>{Name}Brush</c>), and maps
/// those onto the WPF UI theme resource keys so every stock control inherits the
/// same palette.
/// </summary>
public static class Brand
{
    public const string IconPack = "pack://application:,,,/Assets/Brand/prilelia-icon.ico";

    /// <summary>Hex color string → WPF Color.</summary>
    public static Color Hex(string hex) =>
        (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Returns gray for a missing or non-Color entry, for example before Apply has run.
    /// </summary>
    public static Color Get(string key) =>
        Application.Current.Resources[key + "Color"] is Color c ? c : System.Windows.Media.Colors.Gray;

    /// <summary>Reloads tokens for the theme and refreshes all brushes.</summary>
    public static void Apply(bool dark)
    {
        var r = Application.Current.Resources;

        // 1 · PrileLia brand tokens → *Color / *Brush.
        foreach (var (name, (darkHex, lightHex)) in Colors)
        {
            // Tuples are (dark, light). Eight-digit hex is #AARRGGBB, so the Selection and
            // Highlight tokens are translucent.
            var c = Hex(dark ? darkHex : lightHex);
            r[name + "Color"] = c;
            // A fresh brush replaces the resource on each call. Only dynamic lookups pick up the
            // new palette; static ones keep the old brush.
            r[name + "Brush"] = new SolidColorBrush(c);
        }

        // 2 · WPF UI's *own* tokens → PrileLia, so every stock control follows the palette.
        foreach (var (wpfUi, ours) in WpfUiOverrides)
        {
            // This depends on step 1 having just written every Ours name. The unboxing cast throws
            // if a mapping names a token that is not in Colors.
            var c = (Color)r[ours + "Color"]!;
            // Each WPF UI token is published under its Brush-suffixed, bare and Color-suffixed
            // keys, so a lookup in any of the three forms resolves to the palette.
            r[wpfUi + "Brush"] = new SolidColorBrush(c);
            r[wpfUi] = new SolidColorBrush(c);
            r[wpfUi + "Color"] = c;
        }

        // 3 · Accent — our palette wins over the Windows system accent.
        var accent = dark ? Hex("#3B56F6") : Hex("#2340F0");
        var accentDark = dark ? Hex("#5068F7") : Hex("#1C34CC");
        ApplicationAccentColorManager.Apply(
            accent,
            accentDark,
            accent,
            Hex(dark ? "#7C9BFF" : "#2340F0"));

        // Written after the accent call, so white is the last value this method sets for this key.
        r["TextOnAccentFillColorPrimaryBrush"] = new SolidColorBrush(System.Windows.Media.Colors.White);
        // This follows the accent literal above, not the NorneriaAccent token, which differs from
        // it in dark mode.
        r["NorneriaPrimaryBrush"] = new SolidColorBrush(accent);
    }

    /// <summary>PrileLia tokens (name → hex), dark then light.</summary>
    private static readonly Dictionary<string, (string Dark, string Light)> Colors = new()
    {
        ["NorneriaWindowBackground"] = ("#1E1F22", "#EDEEE9"),
        ["NorneriaSidebarBackground"] = ("#232428", "#F7F7F3"),
        ["NorneriaCardBackground"] = ("#2B2D31", "#FFFFFF"),
        ["NorneriaCardHover"] = ("#313338", "#F7F8FC"),
        ["NorneriaCardBorder"] = ("#3A3C42", "#DEDFD8"),
        ["NorneriaDivider"] = ("#33353A", "#ECECE6"),
        ["NorneriaTextPrimary"] = ("#ECECEE", "#11152A"),
        ["NorneriaTextSecondary"] = ("#B0B3BA", "#474E66"),
        ["NorneriaTextTertiary"] = ("#868A93", "#6E758D"),
        ["NorneriaInputBackground"] = ("#1A1B1E", "#FFFFFF"),
        ["NorneriaNavSelected"] = ("#36383E", "#E9EDFF"),
        ["NorneriaSubtleHover"] = ("#2E3035", "#F0F3FF"),
        ["NorneriaControlBackground"] = ("#2E3035", "#FFFFFF"),
        ["NorneriaControlHover"] = ("#383A40", "#F3F5FB"),
        ["NorneriaControlBorder"] = ("#45474E", "#D6D8DF"),
        ["NorneriaViewerBackground"] = ("#17181A", "#DCDDD6"),
        ["NorneriaAccent"] = ("#7C9BFF", "#2340F0"),
        ["NorneriaAccentSoft"] = ("#2E3550", "#E9EDFF"),
        ["NorneriaMark"] = ("#FF7A52", "#E2542B"),
        ["NorneriaSuccess"] = ("#4FC98A", "#16794A"),
        ["NorneriaWarning"] = ("#F0B456", "#9A5B00"),
        ["NorneriaDanger"] = ("#FF7A52", "#C23D16"),
        ["NorneriaSelection"] = ("#5A7C9BFF", "#402340F0"),
        ["NorneriaHighlight"] = ("#70FFD84D", "#70FFD84D"),
    };

    /// <summary>WPF UI's own theme tokens — which of our tokens they map to.</summary>
    private static readonly (string WpfUi, string Ours)[] WpfUiOverrides =
    [
        ("ApplicationBackground", "NorneriaWindowBackground"),
        ("CardBackgroundFillColorDefault", "NorneriaCardBackground"),
        ("CardBackgroundFillColorSecondary", "NorneriaCardHover"),
        ("CardStrokeColorDefault", "NorneriaCardBorder"),
        ("CardBackground", "NorneriaCardBackground"),
        ("CardBorderBrush", "NorneriaCardBorder"),
        ("LayerFillColorDefault", "NorneriaWindowBackground"),
        ("TextFillColorPrimary", "NorneriaTextPrimary"),
        ("TextFillColorSecondary", "NorneriaTextSecondary"),
        ("TextFillColorTertiary", "NorneriaTextTertiary"),
        ("DividerStrokeColorDefault", "NorneriaDivider"),
        ("SubtleFillColorSecondary", "NorneriaSubtleHover"),
        ("SubtleFillColorTertiary", "NorneriaNavSelected"),
        ("ControlFillColorDefault", "NorneriaControlBackground"),
        ("ControlFillColorSecondary", "NorneriaControlHover"),
        ("ControlFillColorTertiary", "NorneriaControlHover"),
        ("ControlStrokeColorDefault", "NorneriaControlBorder"),
        ("ControlElevationBorder", "NorneriaControlBorder"),
        ("ButtonBackground", "NorneriaControlBackground"),
        ("ButtonBackgroundPointerOver", "NorneriaControlHover"),
        ("ButtonBorder", "NorneriaControlBorder"),
        ("TextControlBackground", "NorneriaInputBackground"),
        ("TextControlBackgroundPointerOver", "NorneriaInputBackground"),
        ("TextControlBackgroundFocused", "NorneriaInputBackground"),
        ("TextControlElevationBorder", "NorneriaControlBorder"),
        ("TextControlBorder", "NorneriaControlBorder"),
        ("ComboBoxBackground", "NorneriaControlBackground"),
        ("ContextMenuBackground", "NorneriaCardBackground"),
    ];
}
