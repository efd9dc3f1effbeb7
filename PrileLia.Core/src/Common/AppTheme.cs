namespace PrileLia.Core;

/// <summary>The colour theme the user picked; System follows the Windows app setting.</summary>
public enum AppTheme
{
    System,
    Light,
    Dark,
}
