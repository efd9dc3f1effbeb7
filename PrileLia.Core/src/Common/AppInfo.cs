namespace PrileLia.Core;

/// <summary>Where the program keeps its own files.</summary>
public static class AppInfo
{
    /// <summary>
    /// The per-user data folder (settings, stamp library, log), created on first use so it can be
    /// written to and opened at once.
    /// </summary>
    public static string DataDir { get; } = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileLia")).FullName;
}
