// Stand-in for WPF-UI's Wpf.Ui.Appearance (not served here): the theme calls the App makes. It
// loads no theme dictionaries; the App's palette comes from its own Brand resources.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Light, Dark }

public static class ApplicationThemeManager
{
    /// <summary>No-op here: there is no Fluent theme to switch.</summary>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent) { }
}

public static class WindowBackgroundManager
{
    /// <summary>Binds the window background to the theme's background brush.</summary>
    public static void UpdateBackground(Window window, ApplicationTheme theme, WindowBackdropType backdrop) =>
        window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ApplicationBackgroundBrush");
}

public static class ApplicationAccentColorManager
{
    /// <summary>No-op here: no stand-in control draws with the accent.</summary>
    public static void Apply(Color systemAccent, Color primaryAccent, Color secondaryAccent, Color tertiaryAccent) { }
}
