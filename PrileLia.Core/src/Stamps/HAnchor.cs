namespace PrileLia.Core.Stamps;

/// <summary>Horizontal anchor for the 3x3 position grid.</summary>
public enum HAnchor { Left = 0, Center = 1, Right = 2 }
