using ACadSharp;
using ACadSharp.IO;
using PrileLia.Core.Dwf;

namespace PrileLia.Core.Dwg;

/// <summary>
/// Native reading and rendering of AutoCAD drawings. No external program is
/// involved: the binary <c>.dwg</c> format is read by <c>ACadSharp</c> and the
/// plain-text <c>.dxf</c> alternative by ACadSharp as well.
/// </summary>
public static class DwgConverter
{
    /// <summary>True for a path that is one of the two supported extensions.</summary>
    public static bool IsDwgFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".dwg" or ".dxf";
    }

    /// <summary>
    /// Reads the drawing at <paramref name="path"/> and renders it.
    /// Throws <see cref="InvalidDataException"/> when the file cannot be parsed,
    /// so the pipeline reports an unreadable drawing as a failed job rather than
    /// leaving the user with nothing.
    /// </summary>
    public static DwfConversion Convert(string path)
    {
        // The file's own header decides, not its extension: a drawing saved
        // with the wrong extension must still open.
        var ascii = !LooksLikeDwg(path);
        CadDocument doc;
        try
        {
            if (ascii)
                using (var reader = new DxfReader(path))
                    doc = reader.Read();
            else
                using (var reader = new DwgReader(path))
                    doc = reader.Read();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"The drawing could not be read: {ex.Message}", ex);
        }
        // The label follows the header check, not the extension.
        return new DwgRenderer(doc).Run(ascii ? "DXF" : "DWG");
    }

    private static bool LooksLikeDwg(string path)
    {
        // This open runs before the try in Convert, so a missing or locked file throws its own I/O
        // exception, not InvalidDataException.
        using var fs = File.OpenRead(path);
        var head = new byte[4];
        // Only the first three bytes are compared; a file shorter than four bytes counts as not
        // binary and goes to the text reader.
        return fs.Read(head, 0, 4) == 4
            && head[0] == 'A' && head[1] == 'C' && head[2] == '1';
    }
}
