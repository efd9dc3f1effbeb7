using System.Globalization;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;

namespace PrileLia.Core.Stamps;

/// <summary>Writes stamp placements into a document. Editable stamps become real STAMP
/// annotations carrying a rotation-free tag (the exact rotated image + bounds); flattened
/// stamps draw the rotated image directly into the page content.</summary>
public static class StampWriter
{
    private const string TagPrefix = "norneria-stamp;";

    public static void Write(PdfDocument doc, IEnumerable<StampPlacement> placements,
        Func<string, BgraImage?> images, bool editable)
    {
        foreach (var p in placements)
        {
            var img = images(p.AssetId);
            if (img is null) continue;
            // The baked image already carries the rotation, so it is placed at the rotated bounds,
            // not at Rect.
            var bounds = p.RotatedBounds();
            // render the stamp rasterised to ~300 dpi of its on-page size (capped so page
            // content stays bounded); the image on the page keeps its exact visual
            // rotation/opacity baked in.
            var px = (int)Math.Clamp(Math.Max(p.Rect.W, p.Rect.H) / 72.0 * 300.0, 64, 2400);
            var baked = img.Limit(px).Rotate(p.Rotation).WithOpacity(p.Opacity);
            if (editable)
            {
                doc.AddStampAnnotation(p.Page, baked.Pixels, baked.Width, baked.Height,
                    bounds, Tag(p), "PrileLia");
            }
            else
                doc.AddImage(p.Page, baked.Pixels, baked.Width, baked.Height, bounds, "NorneriaStamp", null);
        }
    }

    /// <summary>
    /// Invariant formatting keeps '.' as the decimal separator, matching the InvariantCulture parse
    /// in TakeEditable. A missing group is written empty, fails Guid.TryParse and reads back as
    /// null.
    /// </summary>
    private static string Tag(StampPlacement p) => string.Create(CultureInfo.InvariantCulture,
        $"{TagPrefix}asset={p.AssetId};group={p.Group?.ToString("N") ?? ""};" +
        $"rot={p.Rotation:0.###};op={p.Opacity:0.###};x={p.Rect.X:0.###};y={p.Rect.Y:0.###};" +
        $"w={p.Rect.W:0.###};h={p.Rect.H:0.###}");

    /// <summary>Editable stamps previously written by this app, recovered as placements +
    /// their images (removed from the document so explorer/reflow treat them as stamps).</summary>
    public static List<(StampPlacement Placement, BgraImage Image)> TakeEditable(PdfDocument doc)
    {
        var list = new List<(StampPlacement, BgraImage)>();
        for (var page = 0; page < doc.PageCount; page++)
        {
            foreach (var annot in doc.GetAnnotations(page)
                .Where(a => a.NorneriaTag?.StartsWith(TagPrefix) == true)
                .OrderByDescending(a => a.Index)) // back-to-front: removal keeps earlier indices
            {
                // The limit of 2 keeps any '=' inside a value. Pieces without '=' are dropped.
                var values = annot.NorneriaTag![TagPrefix.Length..].Split(';')
                    .Select(kv => kv.Split('=', 2))
                    .Where(kv => kv.Length == 2)
                    .ToDictionary(kv => kv[0], kv => kv[1]);
                // A missing or unparsable value falls back to the given default, which is the
                // annotation rect or zero rotation.
                double D(string k, double def) => values.TryGetValue(k, out var v) &&
                    double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : def;
                var image = doc.GetStampImage(page, annot.Index);
                // An annotation whose image cannot be read is skipped before removal, so it stays
                // in the document.
                if (image is null) continue;
                var placement = new StampPlacement
                {
                    // use the tag's asset id; fall back to a fresh identity for tags without one
                    AssetId = values.GetValueOrDefault("asset") is { Length: > 0 } a ? a : "file-" + Guid.NewGuid().ToString("N"),
                    Page = page,
                    // the annotation rect is the rotated bounds — the tag holds the unrotated rect
                    Rect = new DisplayRect(D("x", annot.Rect.X), D("y", annot.Rect.Y), D("w", annot.Rect.W), D("h", annot.Rect.H)),
                    Rotation = D("rot", 0),
                    Opacity = 1,
                    Group = values.TryGetValue("group", out var g) && Guid.TryParse(g, out var gid) ? gid : null
                };
                // the preview image is the rotated bounds; convert back to the unrotated stamp
                var img = new BgraImage(
                    image.Value.Width,
                    image.Value.Height,
                    image.Value.Pixels);
                if (Math.Abs(placement.Rotation) > 0.01)
                {
                    // The scale is pixels per point of the rotated bounds, applied to the
                    // unrotated size. Rotating back leaves the stamp centred, so the middle cw×ch
                    // is cropped. For example, 200 px over 100 pt bounds gives scale 2, so an
                    // 80×40 pt stamp crops to 160×80 px.
                    double scale = img.Width / Math.Max(1e-6, placement.RotatedBounds().W);
                    var cw = (int)Math.Round(placement.Rect.W * scale);
                    var ch = (int)Math.Round(placement.Rect.H * scale);
                    var un = img.Rotate(-placement.Rotation);
                    img = un.Crop((un.Width - cw) / 2, (un.Height - ch) / 2, cw, ch);
                }
                list.Add((placement, img));
                doc.RemoveAnnotation(page, annot.Index);
            }
        }
        return list;
    }

    /// <summary>Duplicate a stamp onto planned cells, creating (or joining) its group.</summary>
    public static (StampPlacement Source, List<StampPlacement> Copies) MakeCopies(
        StampPlacement source, IReadOnlyList<PlannedCopy> plan)
    {
        // A source without a group gets a new one. Callers must keep the returned Source so it
        // shares the group with its copies. Copies change only Id, Page and Rect.
        var group = source.Group ?? Guid.NewGuid();
        var src = source with { Group = group };
        var copies = plan.Select(c => src with { Id = Guid.NewGuid(), Page = c.Page, Rect = c.Rect }).ToList();
        return (src, copies);
    }
}
