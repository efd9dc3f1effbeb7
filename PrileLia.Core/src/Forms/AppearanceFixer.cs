/*
 * Finds AcroForm text fields whose value contains right-to-left text and gives each such widget a
 * new normal appearance: a form XObject that fills the shaped glyph outlines. FixRtlTextFields
 * starts a recursive Walk over the field tree. An Inherited record carries FT, V, DA, Q and Ff
 * down to the kids, so each kid takes any of these it does not set from its parent. For each
 * qualifying text widget, Rebuild reads colour and size from /DA, shrinks the font until the text
 * fits, places it and writes path operators. It returns the number of rebuilt widgets.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using PrileLia.Core.Objects;
using PrileLia.Core.Text;

namespace PrileLia.Core.Forms;

/// <summary>
/// Rebuilds the appearance streams of text fields whose value contains
/// right-to-left text: the text is shaped and drawn as outlines, so it
/// renders without embedded font programs.
/// </summary>
public static partial class AppearanceFixer
{
    public static int FixRtlTextFields(PdfFile file, string fontFamily = "Arial")
    {
        // Returns 0 when the catalog has no AcroForm dictionary or it has no Fields array. The
        // form-level /DA is the fallback for fields with none of their own.
        var root = file.Dict(file.Root["AcroForm"]);
        if (root is null) return 0;
        int count = 0;
        var fields = file.Array(root["Fields"]);
        if (fields is null) return 0;
        var rootDa = (file.Resolve(root["DA"]) as PdfStr)?.AsText();
        foreach (var f in fields.Items)
            Walk(file, f, null, rootDa, ref count, fontFamily, 0);
        // NeedAppearances is removed only when something was rebuilt, so a viewer is not asked to
        // regenerate appearances over the new streams.
        if (count > 0) root.Remove("NeedAppearances");
        return count;
    }

    /// <summary>
    /// Q and Ff become 0 when neither the node nor any ancestor sets them.
    /// </summary>
    private sealed record Inherited(string? FT, PdfObj? V, string? DA, int Q, int Ff);

    private static void Walk(PdfFile file, PdfObj node, Inherited? parent,
                             string? defaultDa, ref int count, string font, int depth)
    {
        // The depth cap stops recursion on cyclic or very deep Kids chains.
        if (depth > 32) return;
        var d = file.Dict(node);
        if (d is null) return;
        // Inheritable field attributes flow down the /Parent chain.
        string? ft = d.NameOf("FT") ?? parent?.FT;
        var v = d["V"] ?? parent?.V;
        var da = (file.Resolve(d["DA"]) as PdfStr)?.AsText() ?? parent?.DA ?? defaultDa;
        int q = (int)((file.Resolve(d["Q"]) as PdfNum)?.Long ?? parent?.Q ?? 0);
        int ff = (int)((file.Resolve(d["Ff"]) as PdfNum)?.Long ?? parent?.Ff ?? 0);
        var cur = new Inherited(ft, v, da, q, ff);

        var kids = file.Array(d["Kids"]);
        var isWidget = d.NameOf("Subtype") == "Widget";

        // A node may be a field and its widget at once, so the check uses its own Subtype with the
        // inherited FT.
        if (isWidget && cur.FT == "Tx")
        {
            var val = (file.Resolve(cur.V) as PdfStr)?.AsText();
            if (val is not null && TextLayout.ContainsRtl(val) && Rebuild(file, d, val, cur, font))
                count++;
        }

        if (kids is not null)
            foreach (var k in kids.Items)
                Walk(file, k, cur, defaultDa, ref count, font, depth + 1);
    }

    // ----- /DA parsing -----

    [GeneratedRegex(@"([0-9.]+)\s+Tf")]
    private static partial Regex FontSizeRx();
    [GeneratedRegex(@"([0-9.]+)\s+([0-9.]+)\s+([0-9.]+)\s+rg")]
    private static partial Regex RgbRx();
    [GeneratedRegex(@"([0-9.]+)\s+g(\s|$)")]
    private static partial Regex GrayRx();

    /// <summary>Shapes <paramref name="text"/> and installs its outline-drawn appearance stream on the widget.</summary>
    private static bool Rebuild(PdfFile file, PdfDict widget, string text, Inherited inh, string fontFamily)
    {
        var rect = file.Array(widget["Rect"]);
        if (rect is null || rect.Count != 4) return false;
        double At(int i) => (file.Resolve(rect[i]) as PdfNum)?.Value ?? 0;
        double x0 = At(0), y0 = At(1), x1 = At(2), y1 = At(3);
        double w = Math.Abs(x1 - x0), h = Math.Abs(y1 - y0);
        // Abs makes the Rect corner order irrelevant. Widgets under 2 units on a side are skipped.
        if (w < 2 || h < 2) return false;

        // Fill colour operator parsed out of /DA, e.g. "0 0 0 rg" or "0 g".
        string fill = "0 g";
        var da = inh.DA ?? "";
        var mRgb = RgbRx().Match(da);
        // For example, a DA of "/Helv 0 Tf 0 0 1 rg" gives the fill "0 0 1 rg". With no match, the
        // fill stays "0 g" (black).
        if (mRgb.Success) fill = $"{mRgb.Groups[1].Value} {mRgb.Groups[2].Value} {mRgb.Groups[3].Value} rg";
        else { var mG = GrayRx().Match(da); if (mG.Success) fill = mG.Groups[1].Value + " g"; }

        // The mask 1<<12 tests bit 13 of Ff, the multiline flag.
        bool multiline = (inh.Ff & (1 << 12)) != 0;
        double availW = w - 4;

        double size;
        var fs = FontSizeRx().Match(da);
        // A Tf size of 0 means automatic sizing. Single-line text then starts at 68% of the
        // height, clamped to 4..14; for example, h=20 gives 13.6. Multiline text starts at 12.
        if (fs.Success && double.Parse(fs.Groups[1].Value, CultureInfo.InvariantCulture) > 0)
            size = double.Parse(fs.Groups[1].Value, CultureInfo.InvariantCulture);
        else
            size = multiline ? 12 : Math.Max(4, Math.Min(h * 0.68, 14));

        bool rtl = TextLayout.IsRtl(text);
        var align = inh.Q switch { 1 => TextAlignment.Center, 2 => rtl ? TextAlignment.Left : TextAlignment.Right, _ => TextAlignment.Left };

        FormattedText ft;
        while (true)
        {
            ft = new FormattedText(text, CultureInfo.GetCultureInfo("ar"),
                rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                new Typeface(fontFamily), size, System.Windows.Media.Brushes.Black, 1.0)
            { TextAlignment = align };
            if (multiline) ft.MaxTextWidth = availW;
            bool sizeFixed = fs.Success && double.Parse(fs.Groups[1].Value, CultureInfo.InvariantCulture) > 0;
            if (sizeFixed) break;
            // Each pass scales the size by 0.9 until the text fits the width (single line) or the
            // height (multiline), stopping once the size reaches 4 or below. For example, 14
            // becomes 12.6, then 11.34. A fixed /DA size leaves the loop on the first pass.
            if ((multiline ? ft.Height <= h - 4 : ft.WidthIncludingTrailingWhitespace <= availW) || size <= 4)
                break;
            size *= 0.9;
        }

        // Anchor so the visible ink sits inside the widget rect.
        System.Windows.Point org;
        if (multiline) org = new System.Windows.Point(2, 2);
        else
        {
            var gb = ft.BuildGeometry(new System.Windows.Point(0, 0)).Bounds;
            double adv = ft.WidthIncludingTrailingWhitespace;
            // A negative left ink bound moves the origin right, so ink that starts before the pen
            // position stays inside the box.
            double lsb = gb.IsEmpty ? 0 : Math.Min(0, gb.Left);
            bool onRight = inh.Q == 2 || (inh.Q == 0 && TextLayout.IsRtl(text));
            // For example, with w=100 and adv=40: centred text gives inkLeft 30, right-placed text
            // 58, and left-placed text 2. The text is centred vertically using ft.Height.
            double inkLeft = inh.Q == 1 ? (w - adv) / 2 : onRight ? w - 2 - adv : 2;
            org = new System.Windows.Point(inkLeft - lsb, (h - ft.Height) / 2);
        }

        // Outline geometry is y-down; form space is y-up — mirror with a y-flip.
        string glyphs = GeometryPath.ToPdfOps(ft.BuildGeometry(org), p => new System.Windows.Point(p.X, h - p.Y));

        var sb = new StringBuilder();
        // The path is clipped to the rect inset by 1 on each side. For example, w=100 and h=20
        // gives "1 1 98 18 re W n".
        sb.Append("/Tx BMC\nq\n1 1 ").Append(N(w - 2)).Append(' ').Append(N(h - 2)).Append(" re W n\n");
        sb.Append(fill).Append('\n').Append(glyphs).Append("f\nQ\nEMC\n");

        var s = new PdfStream { Data = Encoding.ASCII.GetBytes(sb.ToString()) };
        s["Type"] = new PdfName("XObject");
        s["Subtype"] = new PdfName("Form");
        s["BBox"] = new PdfArray(new PdfObj[] { new PdfNum(0), new PdfNum(0), new PdfNum(w), new PdfNum(h) });
        // Resources is empty because the stream draws filled paths only and uses no fonts.
        s["Resources"] = new PdfDict();
        var refObj = file.Add(s);
        var ap = new PdfDict();
        ap["N"] = refObj;
        // The new /AP holds only N, so any earlier down or rollover appearances are dropped.
        widget["AP"] = ap;

        return true;
    }

    /// <summary>
    /// N prints up to three decimals in the invariant culture, so the decimal separator is always
    /// '.'.
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
