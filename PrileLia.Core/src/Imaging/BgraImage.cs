using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace PrileLia.Core.Imaging;

/// <summary>
/// A straight-alpha BGRA8888 pixel buffer.
/// </summary>
public sealed class BgraImage
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    public BgraImage(int width, int height, byte[]? pixels = null)
    {
        Width = width; Height = height;
        // Rows are packed at Width*4 bytes with no padding, which every raster loop relies on.
        Pixels = pixels ?? new byte[width * height * 4];
        if (Pixels.Length != width * height * 4)
            throw new ArgumentException("Pixel buffer size does not match.");
    }

    // ----- decoding / encoding -----

    public static BgraImage Decode(byte[] fileBytes)
    {
        using var ms = new MemoryStream(fileBytes);
        // OnLoad decodes every pixel before the stream is disposed on return. Only the first frame
        // is read, and colour profiles are ignored.
        var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        return FromSource(decoder.Frames[0]);
    }

    public static BgraImage Load(string path) => Decode(File.ReadAllBytes(path));

    public static BgraImage FromSource(BitmapSource src)
    {
        if (src.Format != System.Windows.Media.PixelFormats.Bgra32)
            src = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight;
        var px = new byte[w * h * 4];
        src.CopyPixels(px, w * 4, 0);
        return new BgraImage(w, h, px);
    }

    public BitmapSource ToSource(double dpi = 96)
    {
        var bs = BitmapSource.Create(Width, Height, dpi, dpi,
            System.Windows.Media.PixelFormats.Bgra32, null, Pixels, Width * 4);
        bs.Freeze();
        return bs;
    }

    public byte[] EncodePng()
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(ToSource()));
        using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
    }

    public byte[] EncodeJpeg(int quality, bool gray = false)
    {
        // JPEG has no alpha. Converting drops it, and transparent pixels show whatever colour they
        // store.
        BitmapSource src = ToSource();
        if (gray)
            src = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Gray8, null, 0);
        else
            src = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgr24, null, 0);
        var enc = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        enc.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
    }

    // ----- statistics -----

    /// <summary>
    /// True when more than a small share of pixels is not fully opaque. A
    /// <c>minShare</c> tolerance keeps isolated anti-aliased specks from
    /// forcing an alpha channel / SMask.
    /// </summary>
    public bool HasTransparency(double minShare = 0.02)
    {
        // The threshold truncates. At 100x100 with 0.02 it is 200, so the 201st pixel with alpha
        // under 250 returns true. An empty image returns false.
        int trans = 0, thresh = (int)(Width * Height * minShare);
        for (int i = 3; i < Pixels.Length; i += 4)
            if (Pixels[i] < 250 && ++trans > thresh) return true;
        return false;
    }

    /// <summary>True when every sampled pixel is grey (all channels within tolerance).</summary>
    public bool IsGray(int tolerance = 6)
    {
        // The step of 28 bytes is 7 pixels. Alpha is ignored, and an empty image counts as grey.
        for (int i = 0; i < Pixels.Length; i += 28) // sample every 7th pixel
        {
            byte b = Pixels[i], g = Pixels[i + 1], r = Pixels[i + 2];
            if (Math.Abs(r - g) > tolerance || Math.Abs(g - b) > tolerance) return false;
        }
        return true;
    }

    // ----- geometry / raster ops -----

    /// <summary>Area-averaged (box) resize, weighted by alpha.</summary>
    public BgraImage Resize(int w, int h)
    {
        w = Math.Max(1, w); h = Math.Max(1, h);
        // The same instance is returned, so the result shares its pixel buffer with this image.
        // Limit, WithOpacity and Rotate do the same when nothing changes.
        if (w == Width && h == Height) return this;
        var dst = new byte[w * h * 4];
        double sx = (double)Width / w, sy = (double)Height / h;
        for (int dy = 0; dy < h; dy++)
        {
            // Each destination pixel covers at least one source row, even when upscaling. For
            // example, with Height 3 and h 6, sy is 0.5, so dy 1 covers row 0 only. The Min keeps
            // rounding from running past the last row.
            int y0 = (int)(dy * sy), y1 = Math.Max(y0 + 1, (int)((dy + 1) * sy));
            y1 = Math.Min(y1, Height);
            for (int dx = 0; dx < w; dx++)
            {
                int x0 = (int)(dx * sx), x1 = Math.Max(x0 + 1, (int)((dx + 1) * sx));
                x1 = Math.Min(x1, Width);
                long b = 0, g = 0, r = 0, a = 0, n = 0;
                for (int y = y0; y < y1; y++)
                {
                    int row = y * Width * 4;
                    for (int x = x0; x < x1; x++)
                    {
                        int p = row + x * 4;
                        // premultiply while accumulating so edges do not darken
                        int alpha = Pixels[p + 3];
                        b += Pixels[p] * alpha; g += Pixels[p + 1] * alpha; r += Pixels[p + 2] * alpha;
                        a += alpha; n++;
                    }
                }
                int d = (dy * w + dx) * 4;
                // Colour is the alpha-weighted mean, so transparent pixels add no colour at edges.
                // A fully transparent block keeps colour 0.
                if (a > 0) { dst[d] = (byte)(b / a); dst[d + 1] = (byte)(g / a); dst[d + 2] = (byte)(r / a); }
                // Alpha is the plain mean over all covered pixels.
                dst[d + 3] = (byte)(a / Math.Max(1, n));
            }
        }
        return new BgraImage(w, h, dst);
    }

    /// <summary>Scales down so that the larger side is at most <paramref name="maxSide"/>.</summary>
    public BgraImage Limit(int maxSide)
    {
        int m = Math.Max(Width, Height);
        if (m <= maxSide) return this;
        // For example, 4000x3000 with maxSide 1000 gives f 0.25, so the result is 1000x750.
        double f = (double)maxSide / m;
        return Resize((int)Math.Round(Width * f), (int)Math.Round(Height * f));
    }

    /// <summary>Pre-applies an overlay/watermark opacity by scaling alpha.</summary>
    public BgraImage WithOpacity(double opacity)
    {
        if (opacity >= 0.999) return this;
        var px = (byte[])Pixels.Clone();
        for (int i = 3; i < px.Length; i += 4)
            px[i] = (byte)(px[i] * Math.Clamp(opacity, 0, 1));
        return new BgraImage(Width, Height, px);
    }

    /// <summary>Crops the given region, clamped to the image, into a new buffer (not zero-extended).</summary>
    public BgraImage Crop(int x, int y, int w, int h)
    {
        // Out-of-range input snaps inside, so at least one pixel is always copied. With Width 100,
        // x 150 becomes 99 and w becomes 1. Width and Height must be at least 1.
        x = Math.Clamp(x, 0, Width - 1);
        y = Math.Clamp(y, 0, Height - 1);
        w = Math.Clamp(w, 1, Width - x);
        h = Math.Clamp(h, 1, Height - y);
        var dst = new byte[w * h * 4];
        for (int r = 0; r < h; r++)
            Buffer.BlockCopy(Pixels, ((y + r) * Width + x) * 4, dst, r * w * 4, w * 4);
        return new BgraImage(w, h, dst);
    }

    /// <summary>Rotates by arbitrary degrees (bilinear, transparent outside). The canvas grows to fit.</summary>
    public BgraImage Rotate(double degrees)
    {
        // The angle is normalised into [0, 360), so -90 becomes 270.
        double a = ((degrees % 360) + 360) % 360;
        if (a < 0.01) return this;
        double rad = a * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
        // The canvas is the bounding box of the rotated rectangle. For example, 100x50 at 45
        // degrees gives ceil(70.71 + 35.36) = 107 on both sides. Rounding first drops the float
        // residue of cos 90°, which would otherwise grow a 40x20 image to 21x41.
        int nw = (int)Math.Ceiling(Math.Round(Math.Abs(Width * cos) + Math.Abs(Height * sin), 6));
        int nh = (int)Math.Ceiling(Math.Round(Math.Abs(Width * sin) + Math.Abs(Height * cos), 6));
        var dst = new byte[nw * nh * 4];
        double cx = Width / 2.0, cy = Height / 2.0, ncx = nw / 2.0, ncy = nh / 2.0;
        for (int dy = 0; dy < nh; dy++)
            for (int dx = 0; dx < nw; dx++)
            {
                // Pixel centres sit at +0.5. The -0.5 below turns the source point back into index
                // space, so the floor in Sample picks the right four neighbours.
                double ox = dx + 0.5 - ncx, oy = dy + 0.5 - ncy;
                // inverse mapping from destination back into the source
                double sxp = ox * cos + oy * sin + cx - 0.5;
                double syp = -ox * sin + oy * cos + cy - 0.5;
                Sample(sxp, syp, dst, (dy * nw + dx) * 4);
            }
        return new BgraImage(nw, nh, dst);
    }

    private void Sample(double sx, double sy, byte[] dst, int d)
    {
        int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
        double fx = sx - x0, fy = sy - y0;
        double b = 0, g = 0, r = 0, a = 0;
        for (int k = 0; k < 4; k++)
        {
            int xi = x0 + (k & 1), yi = y0 + (k >> 1);
            // Neighbours outside the image add nothing, so edges fade out into the transparent
            // margin.
            if (xi < 0 || yi < 0 || xi >= Width || yi >= Height) continue;
            double w = ((k & 1) == 1 ? fx : 1 - fx) * ((k >> 1) == 1 ? fy : 1 - fy);
            int p = (yi * Width + xi) * 4;
            double alpha = Pixels[p + 3] * w;
            b += Pixels[p] * alpha; g += Pixels[p + 1] * alpha; r += Pixels[p + 2] * alpha;
            a += alpha;
        }
        if (a > 0) { dst[d] = (byte)(b / a); dst[d + 1] = (byte)(g / a); dst[d + 2] = (byte)(r / a); }
        // Alpha is the bilinear sum of neighbour alphas. The clamp absorbs floating-point
        // overshoot.
        dst[d + 3] = (byte)Math.Round(Math.Clamp(a, 0, 255));
    }

    /// <summary>
    /// Bounding rectangle (in pixels) of the non-transparent area, or null when
    /// the image is fully transparent.
    /// </summary>
    public (int X, int Y, int W, int H)? OpaqueBounds(byte threshold = 24)
    {
        // maxX stays -1 when no alpha exceeds the threshold, which yields null. Alpha equal to the
        // threshold counts as transparent.
        int minX = Width, minY = Height, maxX = -1, maxY = -1;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (Pixels[(y * Width + x) * 4 + 3] > threshold)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        return maxX < 0 ? null : (minX, minY, maxX - minX + 1, maxY - minY + 1);
    }
}
