/*
 * Shrinks a PDF by re-encoding its 8-bit gray or RGB images as JPEG, downsampled to a resolution
 * tied to the largest page each image appears on. Compress parses the bytes, MaxDisplaySizes walks
 * every page's resources, including nested forms, to map image object numbers to a page side in
 * inches, and Recompress then decodes, resizes and re-encodes each eligible stream in place on the
 * parsed file. Images not reached from any page keep their data. The modified file is rewritten,
 * and the original bytes are returned whenever the rewrite is not smaller.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrileLia.Core.Imaging;
using PrileLia.Core.Objects;

namespace PrileLia.Core.Tools;

public sealed record CompressOptions
{
    public CompressionLevel Level { get; init; } = CompressionLevel.Balanced;
    public bool Grayscale { get; init; }
    /// <summary>
    /// Any level other than Light or Strong, including Balanced, falls to 150; an 11.69 inch page
    /// side at 150 dpi allows about 1754 pixels.
    /// </summary>
    public int TargetDpi => Level switch { CompressionLevel.Light => 220, CompressionLevel.Strong => 100, _ => 150 };
    public int JpegQuality => Level switch { CompressionLevel.Light => 85, CompressionLevel.Strong => 55, _ => 72 };
}

public sealed record CompressResult(byte[] Output, long Before, long After, int ImagesReduced)
{
    /// <summary>
    /// Fraction of bytes removed, e.g. Before 1000 and After 600 give 0.4; a zero Before yields 0
    /// instead of dividing by zero.
    /// </summary>
    public double Saved => Before == 0 ? 0 : 1 - (double)After / Before;
}

/// <summary>Image downsampling and re-encoding. Parses the file, recompresses large images as
/// JPEG, rewrites - and falls back to the original if the result is not smaller.</summary>
public static class Compressor
{
    public static CompressResult Compress(byte[] pdf, CompressOptions options,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var file = PdfParser.Parse(pdf);
        var maxInches = MaxDisplaySizes(file);
        int count = 0, done = 0;
        var images = file.Objects.Where(kv => kv.Value is PdfStream s && s.NameOf("Subtype") == "Image").ToList();
        foreach (var (num, obj) in images)
        {
            ct.ThrowIfCancellationRequested();
            // Image work spans 0 to 0.9 of progress, and the final 0.1 is reported after writing;
            // done is incremented after use, so the first report is 0.
            progress?.Report(images.Count == 0 ? 1 : 0.9 * done++ / images.Count);
            // Images missing from maxInches were not found in any page's resources and are
            // skipped.
            if (obj is not PdfStream s || !maxInches.TryGetValue(num, out var size)) continue;
            // An exception while processing one image is swallowed, so the loop continues with the
            // next image.
            try { if (Recompress(file, s, size, options)) count++; }
            catch { }
        }
        // Metadata is stripped only at the Strong level.
        var output = PdfWriter.Write(file, new RewriteOptions
        {
            CompressStreams = true, MergeDuplicateStreams = true,
            StripMetadata = options.Level == CompressionLevel.Strong
        });
        progress?.Report(1);
        // If the rewrite is not smaller, the input array itself becomes the output, so After never
        // exceeds Before.
        if (output.Length >= pdf.Length) output = pdf;
        return new CompressResult(output, pdf.LongLength, output.LongLength, count);
    }

    static Dictionary<int, (double w, double h)> MaxDisplaySizes(PdfFile file)
    {
        var result = new Dictionary<int, (double w, double h)>();
        foreach (var (_, page) in file.Pages())
        {
            // CropBox is preferred over MediaBox, and both are looked up through the Parent chain;
            // A4 in inches is the default when neither yields four entries.
            var box = file.Array(Inherited(file, page, "CropBox")) ?? file.Array(Inherited(file, page, "MediaBox"));
            double w = 8.27, h = 11.69;
            if (box != null && box.Count == 4)
            {
                double n(int i) => (file.Resolve(box[i]) as PdfNum)?.Value ?? 0;
                // PDF units are 1/72 inch, so a box of [0 0 612 792] gives 8.5 by 11 inches.
                w = Math.Abs(n(2) - n(0)) / 72.0;
                h = Math.Abs(n(3) - n(1)) / 72.0;
            }
            Walk(Inherited(file, page, "Resources"), 0);
            void Walk(PdfObj? resources, int depth)
            {
                // The depth cap stops recursion through deeply nested or self-referencing form
                // XObjects.
                if (depth > 8) return;
                var rd = file.Dict(resources);
                var xo = file.Dict(rd?["XObject"]);
                if (xo == null) return;
                foreach (var item in xo.Items)
                {
                    // Only indirect references to stream objects are considered, since the map is
                    // keyed by object number.
                    if (item.Value is PdfRef r && file.Objects.TryGetValue(r.Num, out var o) && o is PdfStream s)
                    {
                        var sub = s.NameOf("Subtype");
                        if (sub == "Image")
                        {
                            double side = Math.Max(w, h);
                            // Both stored values are the longer page side, maximised over every
                            // page using the image; an image on 8.5x11 and 11.69x16.54 pages ends
                            // as (16.54, 16.54).
                            result[r.Num] = result.TryGetValue(r.Num, out var e) ? (Math.Max(e.w, side), Math.Max(e.h, side)) : (side, side);
                        }
                        else if (sub == "Form") Walk(s["Resources"], depth + 1);
                    }
                }
            }
        }
        return result;
    }

    static PdfObj? Inherited(PdfFile file, PdfDict page, string key)
    {
        PdfDict? d = page;
        // At most 32 Parent links are followed, which bounds the walk if the chain loops.
        for (int i = 0; i < 32 && d != null; i++, d = file.Dict(d["Parent"]))
            if (d[key] is { } v) return v;
        return null;
    }

    static bool Recompress(PdfFile file, PdfStream s, (double w, double h) sizeInches, CompressOptions o)
    {
        int w = (int)((file.Resolve(s["Width"]) as PdfNum)?.Long ?? 0);
        int h = (int)((file.Resolve(s["Height"]) as PdfNum)?.Long ?? 0);
        int bpc = (int)((file.Resolve(s["BitsPerComponent"]) as PdfNum)?.Long ?? 8);
        // Only images of at least 16 pixels per side with 8 bits per component are handled.
        if (w < 16 || h < 16 || bpc != 8) return false;
        // Stencil masks, Decode arrays and color-key Mask arrays change how samples are
        // interpreted, so such images are left untouched.
        if ((s["ImageMask"] is PdfBool b && b.Value) || s["Decode"] != null || s["Mask"] is PdfArray) return false;
        int comps = Components(file, s["ColorSpace"]);
        // CMYK (4) and unrecognised color spaces (0) are rejected.
        if (comps != 1 && comps != 3) return false;
        var filters = FilterNames(file, s["Filter"]);
        BgraImage img;
        // Only a single DCT filter, a single Flate filter or no filter can be decoded; filter
        // chains are rejected.
        if (filters.Count == 1 && (filters[0] == "DCTDecode" || filters[0] == "DCT"))
            img = DecodeJpeg(s.Data)!;
        else if (filters.Count is 0 or 1 && (filters.Count == 0 || filters[0] is "FlateDecode" or "Fl"))
            img = DecodeRaw(file, s, w, h, comps)!;
        else return false;
        // The decoders return null for CMYK JPEGs, predictor 2 and truncated sample data.
        if (img == null) return false;

        double targetPx = Math.Max(sizeInches.w, sizeInches.h) * o.TargetDpi;
        // Ratio is capped at 1 so images are never upscaled; a 3508 pixel image for a 1754 pixel
        // target gets 0.5.
        double ratio = Math.Min(1.0, targetPx / Math.Max(w, h));
        // An existing JPEG needing under 5% reduction is kept unless Strong or Grayscale is
        // requested.
        if (filters.Count == 1 && (filters[0] == "DCTDecode" || filters[0] == "DCT") && ratio > 0.95 && o.Level != CompressionLevel.Strong && !o.Grayscale)
            return false;
        if (ratio < 0.999)
            img = img.Resize((int)Math.Round(w * ratio), (int)Math.Round(h * ratio));
        bool gray = comps == 1 || o.Grayscale || img.IsGray();
        var jpeg = img.EncodeJpeg(o.JpegQuality, gray);
        // The stream changes only if the new JPEG is at most 90% of the current data length.
        if (jpeg.Length > s.Data.Length * 0.9) return false;
        s.Data = jpeg;
        s["Filter"] = new PdfName("DCTDecode");
        // Old DecodeParms described the previous filter's predictor and no longer match DCT data.
        s.Remove("DecodeParms");
        s["Width"] = new PdfNum(img.Width);
        s["Height"] = new PdfNum(img.Height);
        s["BitsPerComponent"] = new PdfNum(8);
        s["ColorSpace"] = new PdfName(gray ? "DeviceGray" : "DeviceRGB");
        s["Length"] = new PdfNum(jpeg.Length);
        return true;
    }

    static int Components(PdfFile file, PdfObj? cs)
    {
        cs = file.Resolve(cs);
        // A return of 0 marks a color space this code cannot map to a component count.
        if (cs is PdfName n) return n.Name switch { "DeviceGray" or "G" or "CalGray" => 1, "DeviceRGB" or "RGB" or "CalRGB" => 3, "DeviceCMYK" or "CMYK" => 4, _ => 0 };
        if (cs is PdfArray a && a.Count > 0 && a[0] is PdfName f)
        {
            if (f.Name == "ICCBased" && a.Count > 1 && file.Resolve(a[1]) is PdfStream p) return (int)((file.Resolve(p["N"]) as PdfNum)?.Long ?? 0);
            if (f.Name == "CalRGB") return 3;
            if (f.Name == "CalGray") return 1;
        }
        return 0;
    }

    static List<string> FilterNames(PdfFile file, PdfObj? f)
    {
        f = file.Resolve(f);
        if (f is PdfName n) return new() { n.Name };
        if (f is PdfArray a) return a.Items.Select(x => file.Resolve(x)).OfType<PdfName>().Select(x => x.Name).ToList();
        return new();
    }

    static BgraImage? DecodeJpeg(byte[] data)
    {
        using var ms = new MemoryStream(data);
        // OnLoad caching decodes the whole frame before the MemoryStream is disposed at method
        // exit.
        var dec = new JpegBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        var frame = dec.Frames[0];
        if (frame.Format == PixelFormats.Cmyk32) return null;
        return BgraImage.FromSource(frame);
    }

    static BgraImage? DecodeRaw(PdfFile file, PdfStream s, int w, int h, int comps)
    {
        var raw = PdfFile.Decode(s, file);
        // DecodeParms may be a dictionary or an array parallel to the filters; only the first
        // array entry is used.
        var parms = file.Dict(s["DecodeParms"]) ?? (file.Array(s["DecodeParms"]) is { Count: > 0 } a ? file.Dict(a[0]) : null);
        int predictor = (int)((file.Resolve(parms?["Predictor"]) as PdfNum)?.Long ?? 1);
        int stride = w * comps;
        // Predictors of 10 and above are PNG row filters; TIFF predictor 2 is unsupported and
        // aborts decoding.
        if (predictor >= 10) raw = PngUnfilter(raw, stride, comps, h);
        else if (predictor == 2) return null;
        if (raw.Length < stride * h) return null;
        var img = new BgraImage(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // For w=100 and comps=3, pixel (2,1) reads source offset 306 and writes
                // destination offset 408.
                int p = y * stride + x * comps, q = (y * w + x) * 4;
                if (comps == 1) { img.Pixels[q] = img.Pixels[q + 1] = img.Pixels[q + 2] = raw[p]; }
                else { img.Pixels[q + 2] = raw[p]; img.Pixels[q + 1] = raw[p + 1]; img.Pixels[q] = raw[p + 2]; }
                img.Pixels[q + 3] = 255;
            }
        return img;
    }

    internal static byte[] PngUnfilter(byte[] data, int rowBytes, int bpp, int rows)
    {
        var result = new byte[rowBytes * rows];
        var prev = new byte[rowBytes];
        // Each encoded row is one filter-type byte followed by rowBytes bytes; if data ends early,
        // the remaining rows stay zero.
        for (int y = 0, at = 0; y < rows && at < data.Length; y++)
        {
            int f = data[at++];
            var row = new byte[rowBytes];
            // A truncated final row is zero-padded, and at moves past the full row length anyway.
            int n = Math.Min(rowBytes, data.Length - at);
            Array.Copy(data, at, row, 0, n);
            at += rowBytes;
            for (int x = 0; x < rowBytes; x++)
            {
                // Bytes left of the row start and above the first row count as zero.
                int left = x >= bpp ? row[x - bpp] : 0, up = prev[x], ul = x >= bpp ? prev[x - bpp] : 0;
                // Filter type 0 and unknown types leave the bytes unchanged; sums wrap modulo 256
                // through the byte cast.
                row[x] = f switch
                {
                    1 => (byte)(row[x] + left),
                    2 => (byte)(row[x] + up),
                    3 => (byte)(row[x] + ((left + up) >> 1)),
                    4 => (byte)(row[x] + Paeth(left, up, ul)),
                    _ => row[x]
                };
            }
            Array.Copy(row, 0, result, y * rowBytes, rowBytes);
            prev = row;
        }
        return result;
    }

    static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Returns the neighbour closest to a+b-c, preferring a, then b on ties; a=10, b=20, c=15
        // gives p=15, so c wins with distance 0.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
