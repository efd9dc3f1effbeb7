using System.Globalization;
using System.Windows;

namespace PrileLia.App.Services;

/// <summary>
/// Runtime localization: swaps one Strings.*.xaml dictionary through the whole
/// app. Views and bindings call <see cref="T"/> to look up their text; the
/// built-in WPF controls are template-driven and follow xml:lang / FlowDirection.
/// </summary>
public static class Loc
{
    /// <summary>The active UI language — "en" or "ar" (resolved, never "system").</summary>
    public static string Language { get; private set; } = "en";
    public static bool IsArabic => Language == "ar";

    /// <summary>Raised after a language switch.</summary>
    public static event Action? Changed;

    /// <summary>Current flow for the window, sidebars and custom chrome.</summary>
    public static FlowDirection Flow => IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    private static ResourceDictionary? _current, _english;

    /// <summary>The system's UI culture, taken before <see cref="Apply"/> first replaces it, so
    /// "system" still means the system after a switch.</summary>
    private static readonly CultureInfo SystemUiCulture = CultureInfo.CurrentUICulture;

    /// <summary>Resolves the Language setting ("system" / "en" / "ar") to "en" or "ar".</summary>
    public static string Resolve(string setting) => setting switch
    {
        "ar" => "ar",
        "en" => "en",
        _ => CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "ar"
             || SystemUiCulture.TwoLetterISOLanguageName == "ar"
                ? "ar" : "en",
    };

    /// <summary>Swaps the catalog; safe to call from anywhere on the UI thread.</summary>
    public static void Apply(string setting)
    {
        var lang = Resolve(setting);
        var app = System.Windows.Application.Current.Resources;
        // English is loaded once and the same instance is kept, so the Contains and Remove calls
        // below can find it.
        _english ??= Load("en");

        // English is the base dictionary; the active Arabic dictionary shadows it
        // and holds the same keys.
        if (_current is not null) app.MergedDictionaries.Remove(_current);
        // The check keeps repeated calls from merging English twice.
        if (!app.MergedDictionaries.Contains(_english)) app.MergedDictionaries.Add(_english);
        _current = null;
        if (lang != "en")
        {
            _current = Load(lang);
            // Added after English, so its keys take precedence over English for the same key.
            app.MergedDictionaries.Add(_current);
        }

        Language = lang;
        // {x:Static} can't pick up a retranslation, so the direction lives in a
        // dynamic resource.
        app["AppFlowDirection"] = Flow;
        // Only the UI culture is changed; CurrentCulture, and with it number and date formatting,
        // is left as it was.
        var culture = new CultureInfo(lang == "ar" ? "ar-EG" : "en-US");
        CultureInfo.CurrentUICulture = culture;
        // This also covers threads started later, which would otherwise take the system UI
        // culture.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Changed?.Invoke();
    }

    private static ResourceDictionary Load(string lang) => new()
    {
        Source = new Uri($"pack://application:,,,/Localization/Strings.{lang}.xaml"),
    };

    /// <summary>Localized string for <paramref name="key"/>; the key itself when missing.</summary>
    public static string T(string key) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? key;

    /// <summary>Formats the localized template for <paramref name="key"/>.
    ///  A broken template degrades to the raw template rather than blanking the UI.</summary>
    public static string F(string key, params object?[] args)
    {
        // Arguments are formatted with the invariant culture in both languages. A missing key
        // formats the key text itself, as T returns it.
        try { return string.Format(CultureInfo.InvariantCulture, T(key), args); }
        catch (FormatException) { return T(key); }
    }

    /// <summary>Wrap a numeral, path or name so it keeps its own direction inside a
    /// mirrored Arabic sentence — U+202A/U+202C embed it left-to-right. No-op in English.</summary>
    public static string Ltr(string? s) => !string.IsNullOrEmpty(s) && IsArabic ? "\u202A" + s + "\u202C" : s ?? "";

    /// <summary>Human-readable byte count in the active language ("2.4 م.ب").</summary>
    public static string Size(long bytes)
    {
        string[] units = IsArabic ? ["بايت", "ك.ب", "م.ب", "ج.ب"] : ["B", "KB", "MB", "GB"];
        double v = bytes;
        int i = 0;
        // Division stops at the largest unit, so values past 1024 GB stay in GB. Negative counts
        // never enter the loop and show in bytes.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // Bytes print as whole numbers; larger units get one optional decimal. For example, 1536
        // gives "1.5 KB" and 1024 gives "1 KB".
        return Ltr(i == 0 ? $"{v:0} {units[i]}" : $"{v:0.#} {units[i]}");
    }
}
