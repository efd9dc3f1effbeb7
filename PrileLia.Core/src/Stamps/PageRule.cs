namespace PrileLia.Core.Stamps;

/// <summary>
/// High-level page selection. Use <see cref="Range"/> to select explicit pages.
/// </summary>
public enum PageRule
{
    All,
    AllExceptCurrent,
    Odd,
    Even,
    First,
    Last,
    /// <summary>
    /// Only this rule selects explicit pages; the others follow fixed patterns.
    /// </summary>
    Range,
}
