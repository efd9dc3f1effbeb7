namespace PrileLia.Core.Stamps;

/// <summary>ختم/توقيع محفوظ في المكتبة.</summary>
public sealed class StampAsset
{
    /// <summary>
    /// This is 32 hex digits without dashes, and ProfileItem.AssetId refers to it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public StampKind Kind { get; set; }
    public double WidthMm { get; set; } = 40;
    /// <summary>اسم ملف الصورة داخل مجلد المكتبة.</summary>
    public string FileName { get; set; } = "";
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime? LastUsed { get; set; }
    public int Order { get; set; }
}

/// <summary>
/// مجموعة ختومات بمواقعها لإعادة استعمالها.
/// </summary>
public sealed class StampProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<ProfileItem> Items { get; set; } = [];

    // خيارات التطبيق على عدة صفحات تُحفظ مع المجموعة.
    public PageRule Rule { get; set; }
    /// <summary>
    /// This may be null, unlike ApplyOptions.Range. Select treats null as an empty range, which
    /// selects no pages.
    /// </summary>
    public string? Range { get; set; }
    public SizeMode Size { get; set; }
    public bool AvoidText { get; set; } = true;
    public bool SkipBlankPages { get; set; }
}

/// <summary>عنصر مفرد في مجموعة ختومات.</summary>
public sealed class ProfileItem
{
    public string AssetId { get; set; } = "";
    /// <summary>
    /// By default an item sits bottom right, 15mm in from both edges, and measures 40×40mm.
    /// </summary>
    public HAnchor H { get; set; } = HAnchor.Right;
    public VAnchor V { get; set; } = VAnchor.Bottom;
    public double DxMm { get; set; } = 15;
    public double DyMm { get; set; } = 15;
    public double WidthMm { get; set; } = 40;
    public double HeightMm { get; set; } = 40;
    public double Opacity { get; set; } = 1;
    public double Rotation { get; set; }
}
