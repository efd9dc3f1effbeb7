/*
 * Settings dialog that fills its controls from AppServices.Settings and writes the user's choices
 * back when Save is pressed. Local helpers append each control to one StackPanel, so the order of
 * calls sets the on-screen order. Saving persists the settings and applies the theme right away. A
 * language change is also applied and followed by a restart notice. Extra buttons start an update
 * check, open the default-app settings, the website or the data folder.
 */
using System.Windows;
using System.Windows.Controls;
using PrileLia.App.Services;
using PrileLia.Core;

namespace PrileLia.App.Views;

public sealed class SettingsWindow : NorneriaDialog
{
    private readonly ComboBox _lang, _theme;
    private readonly CheckBox _editable, _updates, _avoid;

    public SettingsWindow() : base(Loc.T("Settings.Title"), 540, 600)
    {
        var s = AppServices.Settings;
        var panel = new StackPanel();

        // Selects the item whose Tag equals current; if none matches, nothing is selected and
        // OnPrimary uses its fallback.
        ComboBox Combo(string label, object current, params (object Tag, string Key)[] items)
        {
            panel.Children.Add(Label(Loc.T(label), true, 14));
            var box = new ComboBox { Height = 34, Margin = new Thickness(0, 4, 0, 12) };
            foreach (var (tag, key) in items)
                box.Items.Add(new ComboBoxItem { Content = Loc.T(key), Tag = tag, IsSelected = tag.Equals(current) });
            panel.Children.Add(box);
            return box;
        }
        CheckBox Check(string key, bool on)
        {
            var box = new CheckBox { Content = Loc.T(key), IsChecked = on, Margin = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(box);
            return box;
        }
        void Link(string key, RoutedEventHandler click)
        {
            var button = new Button { Content = Loc.T(key), Height = 32, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += click;
            panel.Children.Add(button);
        }

        _lang = Combo("Settings.Language", s.Language, ("system", "Settings.System"), ("en", "Settings.English"), ("ar", "Settings.Arabic"));
        _theme = Combo("Settings.Theme", s.Theme, (AppTheme.System, "Settings.System"), (AppTheme.Light, "Settings.Light"), (AppTheme.Dark, "Settings.Dark"));
        _editable = Check("Settings.StampsEditable", s.StampsEditable);
        _avoid = Check("Settings.AvoidText", s.AvoidTextByDefault);
        _updates = Check("Settings.AutoUpdates", s.AutoCheckUpdates);
        Link("Settings.CheckUpdates", OnCheckUpdate);
        Link("Home.MakeDefault", OpenDefaultAppSettings);
        Link("Settings.Website", OpenWebsite);
        Link("Settings.DataFolder", OpenDataFolder);
        Body = panel;
        PrimaryButton.Content = Loc.T("Common.Save");
    }

    protected override Task<bool> OnPrimary()
    {
        var s = AppServices.Settings;
        // With no selection or a non-string tag, the language falls back to "system"; the theme
        // falls back to AppTheme.System the same way.
        var lang = (_lang.SelectedItem as ComboBoxItem)?.Tag as string ?? "system";
        var theme = (_theme.SelectedItem as ComboBoxItem)?.Tag is AppTheme t ? t : AppTheme.System;
        // Compared before the setting is overwritten, since afterwards the two would always be
        // equal.
        var langChanged = lang != s.Language;
        s.Language = lang;
        s.Theme = theme;
        s.StampsEditable = _editable.IsChecked == true;
        s.AvoidTextByDefault = _avoid.IsChecked == true;
        s.AutoCheckUpdates = _updates.IsChecked == true;
        // Saved before the theme and language are applied.
        s.Save();
        ThemeService.Apply(theme);
        if (langChanged)
        {
            Loc.Apply(lang);
            // Not awaited, so the dialog reports success without waiting for the notice to close;
            // the text is looked up after Loc.Apply.
            _ = Dialogs.Info(Loc.T("Settings.Language"), Loc.T("Settings.RestartForLanguage"));
        }
        return Task.FromResult(true);
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e) => await UpdateService.CheckNow(this);

    private static void OpenDefaultAppSettings(object sender, RoutedEventArgs e) => DefaultApp.OpenSettings();

    private static void OpenWebsite(object sender, RoutedEventArgs e) => Dialogs.OpenUrl("https://pdfmaker.example");

    /// <summary>
    /// The data folder path goes through the same OpenUrl call as the website address.
    /// </summary>
    private static void OpenDataFolder(object sender, RoutedEventArgs e) => Dialogs.OpenUrl(AppInfo.DataDir);
}
