using System.Windows;
using System.Windows.Media.Imaging;
using PrileLia.App.Services;
using PrileLia.App.Views;
using PrileLia.Core;
using PrileLia.Core.Stamps;

namespace PrileLia.App;

/// <summary>Starts the program: settings, stamp library, language and theme, then the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Views read the settings, strings and Norneria* brushes in their constructors, so all
        // of these come before the first window.
        AppServices.Settings = AppSettings.Load();
        AppServices.Library = new StampLibrary(Path.Combine(AppInfo.DataDir, "Stamps"));
        Loc.Apply(AppServices.Settings.Language);
        ThemeService.Apply(AppServices.Settings.Theme);

        var main = new MainWindow { Icon = BitmapFrame.Create(new Uri(Brand.IconPack)) };
        MainWindow = main;
        main.Show();
        // Inside Application, MainWindow names the property, so the type is qualified here.
        foreach (var path in e.Args.Where(Views.MainWindow.IsSupported))
            _ = main.OpenFileAsync(path);
        main.StartBackgroundTasks();
    }
}
