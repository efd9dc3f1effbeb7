using System.Collections.Generic;
namespace PrileLia.Core.Dwf
{
    /// <summary>
    /// Describes the result of converting a drawing to PDF.
    /// </summary>
    public sealed record DwfConversion(byte[] Pdf, int Sheets, IReadOnlyList<string> Warnings, string Kind);
}
