namespace PrileLia.Core.Tools;

/// <summary>Trade-off between file size and fidelity when compressing a PDF.</summary>
public enum CompressionLevel
{
    /// <summary>Safe, lossless optimization — stream recompression, dedup, metadata strip. No visible change.</summary>
    Light,

    /// <summary>Light plus re-encoding and scaling of images. A small fidelity cost for usefully smaller output.</summary>
    Balanced,

    /// <summary>Maximum size reduction; images are heavily re-encoded and downscaled.</summary>
    Strong,
}
