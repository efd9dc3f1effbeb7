using System.Reflection;
using System.Windows;
using PrileLia.App.Views;
using PrileLia.Core.Update;

namespace PrileLia.App.Services;

/// <summary>Asks the release feed (the UpdateFeed setting) for a newer version.</summary>
public static class UpdateService
{
    private static Version Current => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

    /// <summary>The startup check: silent unless an update is available, then a toast with a download action.</summary>
    public static async Task CheckInBackground(Window owner)
    {
        if (!AppServices.Settings.AutoCheckUpdates) return;
        var r = await UpdateChecker.CheckAsync(AppServices.Settings.UpdateFeed, Current);
        if (r.Status == UpdateCheckStatus.Available && owner is MainWindow main)
            main.ShowToast(Loc.F("Update.Available", r.Version!), 10,
                (Loc.T("Update.Download"), () => Dialogs.OpenUrl(r.Download!)));
    }

    /// <summary>The check the user asked for: always says what it found.</summary>
    public static async Task CheckNow(Window owner)
    {
        var r = await UpdateChecker.CheckAsync(AppServices.Settings.UpdateFeed, Current);
        await Dialogs.Info(Loc.T("Update.Title"), r.Status switch
        {
            UpdateCheckStatus.Available => Loc.F("Update.AvailableAt", r.Version!, r.Download!),
            UpdateCheckStatus.TooOld => Loc.F("Update.TooOld", r.Version!),
            UpdateCheckStatus.UpToDate => Loc.T("Update.UpToDate"),
            _ => Loc.T("Update.Unavailable"),
        });
    }
}
