/*
 * Turns a photo or scan of ink on paper into an image where the paper is transparent and the ink
 * keeps an alpha based on its contrast. Clean computes luminance and gets a smooth per-pixel paper
 * estimate from EstimatePaper. It then maps each pixel's darkness relative to that paper, or its
 * saturation, through SmoothStep to an alpha. Colours come either from the pixel with the paper
 * divided out or from a fixed ink tint. RemoveSpecks then edits the alpha buffer before it is
 * written into the output, and the result is optionally cropped to its opaque area.
 */
namespace PrileLia.Core.Imaging;

public enum InkColor
{
    /// <summary>
    /// Native colour retained, with the paper tone divided out.
    /// </summary>
    Original,
    /// <summary>
    /// Blue, Black and Red replace every kept pixel's colour with one fixed triple chosen in Clean.
    /// </summary>
    Blue,
    Black,
    Red
}

/// <summary>
/// Options for the adaptive knockout of the paper tone: how strongly
/// the paper is removed, which colour the surviving ink gets, whether
/// isolated specks are dropped and whether the result is cropped.
/// </summary>
public sealed record CleanupOptions
{
    /// <summary>
    /// Clamped to 0..1 in Clean: 0 keeps the faintest marks and 1 removes the most.
    /// </summary>
    public double Strength { get; init; } = 0.5;

    public InkColor Ink { get; init; } = InkColor.Blue;

    public bool RemoveSpecks { get; init; } = true;

    public bool Crop { get; init; } = true;
}

public static class BackgroundRemover
{
    public static BgraImage Clean(BgraImage input,
        CleanupOptions? options = null)
    {
        options ??= new();
        // All later buffers and the returned image use the dimensions of this scaled image, not
        // those of the input.
        var scaled = input.Limit(2400);
        int w0 = scaled.Width, h0 = scaled.Height;
        var px = scaled.Pixels;
        var lum = new float[w0 * h0];
        for (int i = 0; i < w0 * h0; i++)
        {
            int o = i * 4;
            // BT.601 luma on BGRA byte order, where index 0 is blue and index 2 is red; the
            // weights sum to 1, so values stay in 0..255, which EstimatePaper relies on for its
            // histogram indices.
            lum[i] = 0.114f * px[o] + 0.587f * px[o + 1] + 0.299f * px[o + 2];
        }

        var paper = EstimatePaper(lum, w0, h0);
        // `Strength` moves both band edges together, so a heavier
        // setting knocks out fainter ruling while keeping the span.
        double lo = 0.05 + 0.22 * Math.Clamp(options.Strength, 0, 1);
        // Worked: Strength 0 gives a band of 0.05..0.21, the default 0.5 gives 0.16..0.32 and 1
        // gives 0.27..0.43; the band is never empty, so SmoothStep never divides by zero.
        double hi = lo + 0.16;

        var outPix = new byte[w0 * h0 * 4];
        var alpha = new float[w0 * h0];
        // Each triple is in blue, green, red order to match the pixel layout; the default arm
        // covers Original, whose zeros are never used.
        var (inkB, inkG, inkR) = options.Ink switch
        {
            InkColor.Blue => ((byte)0x9C, (byte)0x30, (byte)0x14),
            InkColor.Black => ((byte)0x1A, (byte)0x16, (byte)0x14),
            InkColor.Red => ((byte)0x2B, (byte)0x2B, (byte)0xC2),
            _ => ((byte)0, (byte)0, (byte)0)
        };

        for (int i = 0; i < w0 * h0; i++)
        {
            int o = i * 4;
            // The floor of 1 keeps the division defined where the paper estimate is black.
            float p = Math.Max(paper[i], 1f);
            // Relative darkness against the local paper: paper 200 and luminance 150 give 0.25,
            // and pixels brighter than the paper give 0.
            double dl = Math.Clamp((p - lum[i]) / p, 0, 1);
            // Strongly coloured pixels count as ink even when light.
            int maxC = Math.Max(px[o + 2], Math.Max(px[o + 1], px[o]));
            int minC = Math.Min(px[o + 2], Math.Min(px[o + 1], px[o]));
            double sat = (maxC - minC) / 255.0;
            // Saturation is scaled by 0.9 before it competes with darkness, so a fully saturated
            // pixel scores 0.9.
            double amt = Math.Max(dl, sat * 0.9);

            // Worked with the default band: amt 0.25 gives t = 0.5625 and an alpha of about 0.59,
            // which is then multiplied by the source alpha; amt at or below 0.16 gives 0.
            double a = SmoothStep(lo, hi, amt) * (px[o + 3] / 255.0);
            alpha[i] = (float)a;
            if (a <= 0)
            {
                // Skipped pixels keep the zeroed output bytes and stay fully transparent.
                continue;
            }

            if (options.Ink == InkColor.Original)
            {
                // Back out the wash under the ink.
                double gain = 255.0 / p;
                double r = Math.Min(255, px[o + 2] * gain);
                double g = Math.Min(255, px[o + 1] * gain);
                double b = Math.Min(255, px[o] * gain);
                // Compositing colour c at alpha a over white gives 255 - a(255 - c), so c = 255 -
                // (255 - r)/a makes faded ink look like r again on white; the 0.2 floor limits the
                // boost to five times.
                r = 255 - (255 - r) / Math.Max(a, 0.2);
                g = 255 - (255 - g) / Math.Max(a, 0.2);
                b = 255 - (255 - b) / Math.Max(a, 0.2);
                outPix[o] = (byte)Math.Clamp(b, 0, 255);
                outPix[o + 1] = (byte)Math.Clamp(g, 0, 255);
                outPix[o + 2] = (byte)Math.Clamp(r, 0, 255);
            }
            else
            {
                outPix[o] = inkB;
                outPix[o + 1] = inkG;
                outPix[o + 2] = inkR;
            }
        }

        // Remove specks: surviving pixels with no supporting neighbourhood.
        if (options.RemoveSpecks)
        {
            // Runs on the float alpha before it is quantized and clears only alpha, so removed
            // pixels keep their colour bytes behind zero alpha.
            RemoveSpecks(alpha, w0, h0);
        }

        for (int i = 0; i < w0 * h0; i++)
        {
            // Alpha is written last so that the speck removal shows in the output.
            outPix[i * 4 + 3] = (byte)Math.Round(alpha[i] * 255);
        }

        var cleaned = new BgraImage(w0, h0, outPix);
        if (options.Crop)
        {
            var b = cleaned.OpaqueBounds(24);
            // Without bounds there is nothing to crop to, and the full-size image is returned.
            if (b != null)
            {
                var (bx, by, bw, bh) = b.Value;
                // The margin is 1% of the longer side and at least 4 pixels: a 2400-pixel side
                // gives 24.
                int margin = Math.Max(4, Math.Max(w0, h0) / 100);
                cleaned = cleaned.Crop(bx - margin, by - margin,
                    bw + (2 * margin), bh + (2 * margin));
            }
        }
        return cleaned;
    }

    /// <summary>
    /// Coarse-tile percentile estimate of the local paper tone, lifted
    /// towards bright neighbouring tiles and bilinearly interpolated.
    /// The high percentile within a wide tile reads the paper even where
    /// ink covers a lot of that tile.
    /// </summary>
    private static float[] EstimatePaper(float[] lum, int w, int h)
    {
        // Tiles are about 1/24 of the longer side and at least 16 px: a 2400x1800 image gets 100
        // px tiles in a 24x18 grid, and the last row and column may be partial.
        int cell = Math.Max(16, Math.Max(w, h) / 24);
        int tw = (w + cell - 1) / cell, th = (h + cell - 1) / cell;
        var tiles = new float[tw * th];
        var hist = new int[256];
        for (int ty = 0; ty < th; ty++)
        {
            for (int tx = 0; tx < tw; tx++)
            {
                Array.Clear(hist);
                int n = 0;
                for (int y = ty * cell; y < Math.Min(h, (ty + 1) * cell); y++)
                {
                    for (int x = tx * cell; x < Math.Min(w, (tx + 1) * cell); x++)
                    {
                        hist[(int)lum[(y * w) + x]]++;
                        n++;
                    }
                }
                // Truncated 88th percentile by count: the first bin where the running total
                // reaches it becomes the tile value. The value therefore lands on paper as long as
                // more than about 12% of the tile is paper, and the brightest 12% cannot pull it
                // up.
                int target = (int)(n * 0.88);
                int acc = 0, val = 255;
                for (int v = 0; v < 256; v++)
                {
                    acc += hist[v];
                    if (acc >= target)
                    {
                        val = v;
                        break;
                    }
                }
                tiles[(ty * tw) + tx] = val;
            }
        }
        // Each tile is raised to at least 85% of the brightest tile
        // within two tiles of it.
        var filled = (float[])tiles.Clone();
        for (int ty = 0; ty < th; ty++)
        {
            for (int tx = 0; tx < tw; tx++)
            {
                // Scans the 5x5 tile window, including the tile itself, clipped at the grid edge.
                // It reads the unlifted tiles, so one lift cannot spread into the next.
                float best = 0;
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        int nx = tx + dx, ny = ty + dy;
                        if (nx >= 0 && ny >= 0 && nx < tw && ny < th)
                        {
                            best = Math.Max(best, tiles[(ny * tw) + nx]);
                        }
                    }
                }
                // Example: a tile of 120 beside a tile of 220 becomes max(120, 187) = 187.
                filled[(ty * tw) + tx] = Math.Max(tiles[(ty * tw) + tx], best * 0.85f);
            }
        }

        var paper = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            // Maps a pixel to tile-centre coordinates: with 100 px tiles, y = 150 gives fy = 1.0,
            // the centre of tile row 1; clamping holds the edge half-tiles at their edge tile's
            // value.
            double fy = Math.Clamp(((y + 0.5) / cell) - 0.5, 0, th - 1);
            int y0 = (int)fy, y1 = Math.Min(th - 1, y0 + 1);
            double wy = fy - y0;
            for (int x = 0; x < w; x++)
            {
                double fx = Math.Clamp(((x + 0.5) / cell) - 0.5, 0, tw - 1);
                // x1 and y1 are clamped so that the last tile interpolates with itself.
                int x0 = (int)fx, x1 = Math.Min(tw - 1, x0 + 1);
                double wx = fx - x0;
                double top = (filled[(y0 * tw) + x0] * (1 - wx)) + (filled[(y0 * tw) + x1] * wx);
                double bot = (filled[(y1 * tw) + x0] * (1 - wx)) + (filled[(y1 * tw) + x1] * wx);
                paper[(y * w) + x] = (float)((top * (1 - wy)) + (bot * wy));
            }
        }
        return paper;
    }

    /// <summary>
    /// Clears the alpha of any visible pixel that has fewer than 3 of its 24 neighbours in the 5x5
    /// window above 0.25. Counts come from a snapshot, so clearing one pixel does not change later
    /// decisions. The two-pixel border is never examined, and images under 5 pixels in either
    /// dimension are left as they are.
    /// </summary>
    private static void RemoveSpecks(float[] a, int w, int h)
    {
        var srcCopy = (float[])a.Clone();
        for (int y = 2; y < h - 2; y++)
        {
            for (int x = 2; x < w - 2; x++)
            {
                int i = (y * w) + x;
                if (srcCopy[i] <= 0)
                {
                    continue;
                }
                int support = 0;
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        if ((dx != 0 || dy != 0) && srcCopy[i + (dy * w) + dx] > 0.25f)
                        {
                            support++;
                        }
                    }
                }
                if (support < 3)
                {
                    a[i] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Hermite smoothstep: 0 at or below e0, 1 at or above e1, with zero slope at both ends; it
    /// requires e1 to differ from e0.
    /// </summary>
    private static double SmoothStep(double e0, double e1, double x)
    {
        double t = Math.Clamp((x - e0) / (e1 - e0), 0, 1);
        return t * t * (3 - (2 * t));
    }
}
