using PrileLia.Core.Stamps;

namespace PrileLia.App.Services;

/// <summary>
/// The state every window shares: the user's settings and stamp library (a "Stamps" folder under
/// AppInfo.DataDir). The start sets both before the first window.
/// </summary>
public static class AppServices
{
    public static AppSettings Settings { get; set; } = null!;
    public static StampLibrary Library { get; set; } = null!;
}
