namespace PrileLia.Core.Text;

/// <summary>Type of item stored in a per-page drawing list.</summary>
public enum PageItemKind
{
    /// <summary>A run of text rendered with a specific font and colour.</summary>
    Text = 0,

    /// <summary>An image (signature, stamp, logo).</summary>
    Image = 1,

    /// <summary>A composite of multiple text/image/shape items.</summary>
    Group = 2,

    /// <summary>A rectangle, ellipse, line, or arrow drawn as an annotation.</summary>
    Shape = 3,
}
