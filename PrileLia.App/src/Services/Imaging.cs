using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;

namespace PrileLia.App.Services;

/// <summary>Core pixel buffers as WPF images; the Core's RenderedBitmap stays free of WPF.</summary>
public static class Imaging
{
    /// <summary>A frozen image, so it can be made on a worker thread and shown on the UI thread.</summary>
    public static BitmapSource ToBitmap(this RenderedBitmap bitmap)
    {
        var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null,
            bitmap.Pixels, bitmap.Stride);
        source.Freeze();
        return source;
    }

    public static BitmapSource ToBitmap(BgraImage image) => image.ToSource();
}
