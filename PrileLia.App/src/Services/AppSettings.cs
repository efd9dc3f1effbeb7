using System.Text.Json;
using System.Text.Json.Serialization;
using PrileLia.Core;

namespace PrileLia.App.Services;

/// <summary>The user's preferences, kept as settings.json in <see cref="AppInfo.DataDir"/>.</summary>
public sealed class AppSettings
{
    private const int MaxRecent = 30;
    private static readonly string FilePath = Path.Combine(AppInfo.DataDir, "settings.json");
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Most recent first.</summary>
    public List<string> RecentFiles { get; set; } = [];
    public bool AskDefaultApp { get; set; } = true;
    public bool AvoidTextByDefault { get; set; } = true;
    public bool StampsEditable { get; set; } = true;
    public bool ShowPagesPanel { get; set; } = true;
    /// <summary>"system", "en" or "ar".</summary>
    public string Language { get; set; } = "system";
    public AppTheme Theme { get; set; } = AppTheme.System;
    public bool AutoCheckUpdates { get; set; } = true;
    /// <summary>Where the signed release manifest is fetched from; a try can point it at this machine.</summary>
    public string UpdateFeed { get; set; } = "https://pdfmaker.example/releases/manifest-v1.txt";

    /// <summary>The saved settings; defaults when there is no file or it cannot be read.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (Exception ex) { Log.Error("Settings could not be read; using defaults", ex); }
        return new();
    }

    /// <summary>Moves <paramref name="path"/> to the top of the list, once, ignoring case.</summary>
    public void AddRecent(string path)
    {
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecent) RecentFiles.RemoveRange(MaxRecent, RecentFiles.Count - MaxRecent);
    }

    public void Save()
    {
        // Saves run from click handlers: a locked or read-only file is logged, not thrown.
        try
        {
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, FilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Settings could not be saved", ex);
        }
    }
}
