using System.Windows;
using Microsoft.Win32;
using PrileLia.Core;
using Wpf.Ui.Controls;
using UiTheme = Wpf.Ui.Appearance.ApplicationTheme;

namespace PrileLia.App.Services;

public static class ThemeService
{
    /// <summary>True when the resolved theme is dark.</summary>
    public static bool IsDark { get; private set; }

    public static event Action? Changed;

    private static AppTheme _mode;   // requested mode
    private static bool _hooked;

    /// <summary>Resolves the system mode against the registry and swaps the palette everywhere.</summary>
    public static void Apply(AppTheme mode)
    {
        _mode = mode;
        var target = mode switch
        {
            AppTheme.Light => UiTheme.Light,
            AppTheme.Dark => UiTheme.Dark,
            _ => IsSystemDark() ? UiTheme.Dark : UiTheme.Light,
        };

        // 1. Tell WPF UI which theme the palette represents.
        Wpf.Ui.Appearance.ApplicationThemeManager.Apply(target, WindowBackdropType.None, false);

        // 2. Our design tokens on top.
        IsDark = target == UiTheme.Dark;
        // This runs after the WPF UI theme switch, so the brand tokens and accent it writes are
        // the last ones applied.
        Brand.Apply(IsDark);

        // 3. Re-theme open windows.
        foreach (Window w in System.Windows.Application.Current.Windows)
            if (w is FluentWindow fw)
            {
                Wpf.Ui.Appearance.WindowBackgroundManager.UpdateBackground(fw, target, Wpf.Ui.Controls.WindowBackdropType.None);
                // Bind the window background to our palette brush.
                fw.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "NorneriaWindowBackgroundBrush");
            }

        // Apply re-enters itself from the handler below. Without this flag, every call would
        // subscribe another handler.
        if (!_hooked)
        {
            _hooked = true;
            SystemEvents.UserPreferenceChanged += (_, e) =>
            {
                // The event can arrive off the UI thread, so the re-apply is marshalled through
                // the dispatcher.
                if (e.Category == UserPreferenceCategory.General)
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // The mode is re-checked when the callback runs, so an explicit Light or
                        // Dark choice made since then is not overridden.
                        if (_mode == AppTheme.System) Apply(AppTheme.System);
                    });
            };
        }
        Changed?.Invoke();
    }

    public static bool IsSystemDark()
    {
        try
        {
            // A missing key or value, or any registry failure, reads as light.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // 0 = dark, 1 = light. No pref reads as light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }
}
