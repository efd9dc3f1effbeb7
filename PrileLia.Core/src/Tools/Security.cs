using PrileLia.Core.Objects;

namespace PrileLia.Core.Tools;

/// <summary>The parameters for encrypting a document: passwords and what the opening reader may do.</summary>
public sealed record ProtectOptions
{
    /// <summary>Needed to open the document (document-open encryption); empty means none.</summary>
    public string OpenPassword { get; init; } = "";

    /// <summary>Extra rights over the document (rights owner); empty means none.</summary>
    public string OwnerPassword { get; init; } = "";

    /// <summary>What a reader opening the document with only the open password may do.</summary>
    public PdfPermissions Permissions { get; init; } = PdfPermissions.All;
}

/// <summary>
/// Standalone protection, outside the save pipeline; unlike there, duplicate streams are not merged
/// here.
/// </summary>
public static class Security
{
    /// <summary>Encrypts the document and serialises it.</summary>
    public static byte[] Protect(byte[] pdf, ProtectOptions options)
    {
        var file = PdfParser.Parse(pdf);
        // Empty passwords mean no password of that kind, as ProtectOptions describes.
        var encryption = new PdfEncryption(options.OpenPassword, options.OwnerPassword, options.Permissions);
        return PdfWriter.Write(file, new RewriteOptions
        {
            Encryption = encryption,
            CompressStreams = true,
            MergeDuplicateStreams = false,
        });
    }
}
