namespace PrileLia.Core.Stamps;

/// <summary>
/// How a stamp relates to page size.
/// </summary>
public enum SizeMode
{
    /// <summary>The stamp always draws at its configured <c>Size</c>.</summary>
    Fixed,

    /// <summary>The stamp's drawing scales with the page relative to a configurable base page.</summary>
    ScaleWithPage,
}
