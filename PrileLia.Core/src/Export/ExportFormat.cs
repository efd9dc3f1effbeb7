namespace PrileLia.Core.Export;

/// <summary>A format a document can be exported to; a null format means PDF itself.</summary>
public enum ExportFormat { Png, Jpeg, Tiff, Word, Excel, Dwf }
