using System.IO.Compression;

namespace PrileLia.Core.Objects;

/// <summary>What a rewrite can change beyond plain recompression.</summary>
public sealed class RewriteOptions
{
    /// <summary>
    /// Compression and merging default to on. Metadata is kept unless StripMetadata is set.
    /// </summary>
    public bool CompressStreams { get; init; } = true;
    public bool MergeDuplicateStreams { get; init; } = true;
    public bool StripMetadata { get; init; }

    /// <summary>Encryption to apply to the output, if any.</summary>
    public PdfEncryption? Encryption { get; init; }
}
