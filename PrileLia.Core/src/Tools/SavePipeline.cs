using System.IO;
using PrileLia.Core.Forms;
using PrileLia.Core.Imaging;
using PrileLia.Core.Objects;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;

namespace PrileLia.Core.Tools;

/// <summary>What the UI asks to do when it saves: stamps, protection, compression, form flattening.</summary>
public sealed record SaveRequest
{
    public IReadOnlyList<StampPlacement> Stamps { get; init; } = Array.Empty<StampPlacement>();
    public Func<string, BgraImage>? StampImages { get; init; }
    public bool StampsEditable { get; init; } = true;
    public ProtectOptions? Protect { get; init; }
    public bool RemoveProtection { get; init; }
    public CompressOptions? Compress { get; init; }
    public bool FlattenForms { get; init; }
}

public sealed record SaveResult(byte[] Bytes, IReadOnlyList<string> Warnings);

/// <summary>
/// The save pipeline in one place: the open document is saved through PDFium, stamps are
/// then drawn into that result, form fields are flattened when asked, and the bytes are read
/// back through PrileLia.Core.Objects, which compresses, encrypts and writes the final file.
/// </summary>
public static class SavePipeline
{
    /// <summary>
    /// The original document's encryption state and permissions are read up front, because the
    /// later steps work only on copies of its bytes.
    /// </summary>
    public static SaveResult Build(PdfDocument doc, SaveRequest request, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var warnings = new List<string>();
        bool wasEncrypted = doc.IsEncrypted;
        uint permissions = doc.Permissions;

        byte[] sourceBytes = doc.SaveToBytes(true);

        PdfFile pdf;
        // The document is reopened only for stamps or flattening; otherwise the first save goes
        // straight to the parser.
        if (request.Stamps.Count > 0 || request.FlattenForms)
        {
            using var edited = PdfDocument.Open(sourceBytes);
            // Stamps are drawn only when an image lookup is supplied; without one the placements
            // are skipped.
            if (request.Stamps.Count > 0 && request.StampImages is not null)
                StampWriter.Write(edited, request.Stamps, request.StampImages, request.StampsEditable);
            if (request.FlattenForms)
                for (int i = 0; i < edited.PageCount; i++)
                    edited.FlattenPage(i);
            // The edited copy's bytes replace the source bytes before the copy is disposed at the
            // end of this block.
            sourceBytes = edited.SaveToBytes(false);
        }

        progress?.Report(0.3);
        // The PDFium stage cannot be interrupted, so cancellation is first checked here; after
        // this point only compression observes the token.
        ct.ThrowIfCancellationRequested();

        try
        {
            pdf = PdfParser.Parse(sourceBytes);
        }
        catch (Exception ex)
        {
            // Without a parse the PDFium bytes are saved as they are; protection needs the parse.
            warnings.Add("Optimisation skipped: " + ex.Message);
            // If protection was asked for, an unprotected file is never returned; the save fails
            // instead.
            if (request.Protect is not null)
                throw new InvalidOperationException("The document could not be protected.", ex);
            return new SaveResult(sourceBytes, warnings);
        }

        // This runs on every save that parses, whether or not compression or protection was
        // requested.
        AppearanceFixer.FixRtlTextFields(pdf, "Arial");

        if (request.Compress is not null)
        {
            // Compression runs inside the save pipeline so progress covers the whole operation.
            var starting = PdfWriter.Write(pdf, new RewriteOptions());
            var compressed = Compressor.Compress(
                starting,
                request.Compress,
                new Progress<double>(p => progress?.Report(0.3 + 0.5 * p)),
                ct);
            // The compressed output is parsed again so that the final write, and any encryption,
            // works on the compressed objects.
            pdf = PdfParser.Parse(compressed.Output);
        }

        progress?.Report(0.85);

        PdfEncryption? encryption = null;
        // Explicit protection takes precedence; RemoveProtection matters only when no new
        // protection is given.
        if (request.Protect is not null)
        {
            encryption = new PdfEncryption(
                request.Protect.OpenPassword,
                request.Protect.OwnerPassword,
                request.Protect.Permissions);
        }
        else if (wasEncrypted && !request.RemoveProtection)
        {
            // The document was protected: its open password and its permissions are kept,
            // and the permissions password, which the document does not know, is renewed.
            encryption = new PdfEncryption(doc.Password ?? "", "", (PdfPermissions)permissions & PdfPermissions.All);
            warnings.Add("Protection kept with the open password; the permissions password was renewed.");
        }

        // Streams are compressed and duplicates merged on every save, with or without encryption.
        var output = PdfWriter.Write(pdf, new RewriteOptions
        {
            Encryption = encryption,
            CompressStreams = true,
            MergeDuplicateStreams = true,
        });
        progress?.Report(1);
        return new SaveResult(output, warnings);
    }

    /// <summary>
    /// Writes atomically, beside the target, so that a power failure or a full disk cannot
    /// leave a half-written PDF.
    /// </summary>
    public static void WriteFile(string path, byte[] bytes)
    {
        // The full path guarantees a directory for the temporary file even when a bare file name
        // is given.
        string full = Path.GetFullPath(path);
        string temp = Path.Combine(
            Path.GetDirectoryName(full)!,
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..6] + ".tmp");
        try
        {
            // Written inside the try, so a full disk also removes the partial temporary file.
            File.WriteAllBytes(temp, bytes);
            // File.Replace needs an existing destination, so a new file is moved into place
            // instead.
            if (File.Exists(path))
                File.Replace(temp, path, null, ignoreMetadataErrors: true);
            else
                File.Move(temp, path);
        }
        catch
        {
            try
            { File.Delete(temp); }
            catch
            { /* best effort */
            }

            // The original exception is rethrown after the cleanup attempt.
            throw;
        }
    }
}
