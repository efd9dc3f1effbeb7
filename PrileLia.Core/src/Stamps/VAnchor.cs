namespace PrileLia.Core.Stamps;

/// <summary>Vertical anchor for the 3x3 position grid.</summary>
public enum VAnchor { Top = 0, Middle = 1, Bottom = 2 }
