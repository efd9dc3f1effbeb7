using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Services;
using PrileLia.Core;

namespace PrileLia.App.Views;

public sealed class SettingsWindow : NorneriaDialog
{
    private readonly ComboBox _lang, _theme;
    private readonly CheckBox _editable, _updates, _avoid;

    protected override Task<bool> OnPrimary()
    {
        var s = AppServices.Settings;
        // No selection or a missing tag falls back to "system"; the theme falls back the same way.
        var lang = (_lang.SelectedItem as ComboBoxItem)?.Tag as string ?? "system";
        var theme = (_theme.SelectedItem as ComboBoxItem)?.Tag is AppTheme t ? t : AppTheme.System;
        // Compared before the setting is overwritten, or it could never be true.
        var langChanged = lang != s.Language;
        s.Language = lang;
        s.Theme = theme;
        s.StampsEditable = _editable.IsChecked == true;
        s.AvoidTextByDefault = _avoid.IsChecked == true;
        s.AutoCheckUpdates = _updates.IsChecked == true;
        s.Save();
        ThemeService.Apply(theme);
        if (langChanged)
        {
            Loc.Apply(lang);
            // Not awaited, so the dialog closes without waiting for the notice.
            _ = Dialogs.Info(Loc.T("Settings.Language"), Loc.T("Settings.RestartForLanguage"));
        }
        return Task.FromResult(true);
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e) => await UpdateService.CheckNow(this);

    private static void OpenDefaultAppSettings(object sender, RoutedEventArgs e) => DefaultApp.OpenSettings();

    private static void OpenWebsite(object sender, RoutedEventArgs e) => Dialogs.OpenUrl("https://pdfmaker.example");

    private static void OpenDataFolder(object sender, RoutedEventArgs e) => Dialogs.OpenUrl(AppInfo.DataDir);
}
