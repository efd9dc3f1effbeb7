namespace PrileLia.Core.Stamps;

/// <summary>
/// Which family of stamp an overlay item is, for the editor UI.
/// </summary>
public enum StampKind
{
    /// <summary>A vector or image watermark (text, shape, rubber stamp, "confidential", logo).</summary>
    Stamp,

    /// <summary>A drawn freehand signature captured in the editor.</summary>
    Signature,

    /// <summary>Short initials captured in the editor.</summary>
    Initials,
}
