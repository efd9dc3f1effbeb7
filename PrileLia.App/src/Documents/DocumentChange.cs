namespace PrileLia.App.Documents;

/// <summary>
/// What one edit touched: <paramref name="Pages"/> (null = every page), whether the page layout
/// (count, size, rotation) changed, or only the stamp overlay.
/// </summary>
public sealed record DocumentChange(IReadOnlyList<int>? Pages, bool Layout, bool StampsOnly)
{
    /// <summary>The whole document, layout included: after a replace, undo or redo the page count
    /// itself may differ.</summary>
    public static DocumentChange All { get; } = new(null, true, false);
}
