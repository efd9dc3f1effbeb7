namespace PrileLia.Core.Export;

/// <summary>Rasterisation & fidelity options shared by every per-page exporter.</summary>
public sealed record ExportOptions
{
    /// <summary>Render resolution in DPI.</summary>
    public int Dpi { get; init; } = 200;

    /// <summary>Word look: true = desktop look, false = web look.</summary>
    public bool WordExactLook { get; init; } = true;

    /// <summary>Pages to export; <c>null</c> = every page.</summary>
    public IReadOnlyList<int>? Pages { get; init; }

    /// <summary>Source filename shown in document metadata / DWF sections.</summary>
    public string SourceName { get; init; } = "Document.pdf";

    /// <summary>Excel sheet-name template; {0} is replaced by the 1-based page number.</summary>
    public string SheetName { get; init; } = "Page {0}";
}
