namespace PrileLia.Core.Update;

/// <summary>Outcome of checking the release feed for a newer version.</summary>
public enum UpdateCheckStatus
{
    /// <summary>This copy is current (or newer) than the published version.</summary>
    UpToDate,

    /// <summary>A newer version, supported by this version, is ready to download.</summary>
    Available,

    /// <summary>The newer version requires a newer minimum app version than this one (manifest v1).</summary>
    TooOld,

    /// <summary>The package feed is unreachable.</summary>
    Unavailable,
}
