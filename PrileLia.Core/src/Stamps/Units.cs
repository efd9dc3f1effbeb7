namespace PrileLia.Core.Stamps;

/// <summary>
/// وحدات القياس بين العرض والخزن والمستند. النقطة PDF = 1/72 بوصة، والبوصة
/// = 25.4mm بالضبط، ومنه 1mm = 72/25.4 pt.
/// </summary>
public static class Units
{
    /// <summary>
    /// 72/25.4, so 40mm is about 113.39pt.
    /// </summary>
    public const double PointsPerMm = 2.834645669291339; // 72/25.4

    public static double MmToPt(double mm) => mm * PointsPerMm;
    public static double PtToMm(double pt) => pt / PointsPerMm;
}
