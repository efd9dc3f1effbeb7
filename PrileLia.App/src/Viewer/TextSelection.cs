namespace PrileLia.App.Viewer;

/// <summary>Selection endpoints as display line (+ unit) indices on one page.</summary>
public readonly record struct TextSelection(
    int Page, int StartLine, int StartUnit, int EndLine, int EndUnit);
