using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using PrileLia.Core.Dwf;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Text;
using Color = ACadSharp.Color;
using Point = System.Windows.Point;

namespace PrileLia.Core.Dwg;

// ---------------------------------------------------------------------------
//  Fonts.
// ---------------------------------------------------------------------------

/// <summary>A resolved font together with its metrics at em = 1.</summary>
internal sealed record FontInfo(Typeface Face, double Cap, double Descent);

// ---------------------------------------------------------------------------
//  The walk's state.
// ---------------------------------------------------------------------------

/// <summary>
/// The walk's running state, threaded down explicitly.
/// </summary>
internal sealed record Ctx(
    Aff M,
    Layer? Parent,
    Rgba BlockColor,
    double BlockWeightMm,
    LineType? BlockLt,
    Layer? Root,
    int Depth)
{
    /// <summary>The root context: no transform, no override, no layer.</summary>
    public static readonly Ctx Top = new(Aff.I, null, Rgba.Black, 0.25, null, null, 0);
}

/// <summary>Renders a DWG — each layout's paper space — to a vector PDF by walking
/// the geometry ACadSharp decoded and drawing it with the platform shaper /
/// tessellator. No Autodesk engine or AutoCAD install required.</summary>
internal sealed class DwgRenderer
{
    private readonly CadDocument _cad;
    private readonly double _ltScale;
    private readonly List<string> _warnings = [];
    private readonly Dictionary<TextStyle, FontInfo> _fonts = [];
    private readonly Dictionary<(LineType, double), double[]?> _dashes = [];
    private FontInfo? _defaultFont;

    public DwgRenderer(CadDocument cad)
    {
        _cad = cad;
        // A non-positive header linetype scale counts as 1.
        _ltScale = cad.Header.LineTypeScale > 0 ? cad.Header.LineTypeScale : 1;
    }

    /// <summary>Each layout → one paper-space page, in tab order. A drawing with
    /// no usable layouts falls back to a single model-space page.</summary>
    public DwfConversion Run(string kind)
    {
        using var pdf = PdfDocument.CreateNew();
        var pages = 0;
        List<Prim>? model = null;
        foreach (var layout in _cad.Layouts.OrderBy(l => l.TabOrder))
        {
            var block = layout.AssociatedBlock;
            // The Model layout and any layout pointing at model space are skipped; model space is
            // shown only through viewports or the fallback page.
            if (block is null || ReferenceEquals(block, _cad.ModelSpace)
                || layout.Name.Equals("Model", StringComparison.OrdinalIgnoreCase))
                continue;
            var prims = new List<Prim>();
            foreach (var e in Sorted(block))
            {
                if (e is Viewport vp)
                {
                    // Skip the viewport that stands for the sheet itself.
                    if (vp.RepresentsPaper || vp.Id == 1 || ReferenceEquals(vp, layout.PaperViewport))
                        continue;
                    // Model space is collected once, lazily, and shared by every viewport on every
                    // sheet; its prims stay in model coordinates until AddViewport maps them.
                    model ??= CollectModel();
                    AddViewport(prims, vp, model);
                }
                else Collect(e, Ctx.Top, prims);
            }
            // A sheet that produced nothing gets no page.
            if (prims.Count == 0) continue;
            // Paper units: inches are 25.4 mm, anything else millimetres; 72/25.4 points per mm.
            double unitMm = layout.PaperUnits.ToString().StartsWith("Inch", StringComparison.OrdinalIgnoreCase) ? 25.4 : 1;
            if (WritePaperPage(pdf, pages, prims, 72 / 25.4 * unitMm)) pages++;
        }
        // The model page appears only when no sheet produced a page.
        if (pages == 0)
        {
            model ??= CollectModel();
            if (model.Count > 0 && WriteModelPage(pdf, pages, model)) pages++;
        }
        if (pages == 0) throw new InvalidDataException("The drawing is empty.");
        // Each warning is added once per offending entity, so the list is deduplicated here.
        return new DwfConversion(pdf.SaveToBytes(false), pages, [.. _warnings.Distinct()], kind);
    }

    private List<Prim> CollectModel()
    {
        var prims = new List<Prim>();
        foreach (var e in Sorted(_cad.ModelSpace)) Collect(e, Ctx.Top, prims);
        return prims;
    }

    /// <summary>AutoCAD's draw order for a space: the sort table when the block
    /// has one, otherwise document order.</summary>
    private static IEnumerable<Entity> Sorted(BlockRecord b)
    {
        if (b.SortEntitiesTable is null)
            return b.Entities;
        // ToList runs the sort inside the try, so a failure while enumerating falls back too, not
        // only one thrown by the call.
        try { return b.GetSortedEntities().ToList(); }
        catch (Exception) { return b.Entities; }   // a handle the sort table names isn't here
    }

    private void Collect(Entity e, in Ctx c, List<Prim> outp)
    {
        if (e.IsInvisible) return;
        var layer = EffLayer(e, c);
        // A block on an off layer still draws its children on their own layers;
        // only a frozen layer hides the whole insert.
        if (e is Insert)
        {
            if (layer is not null && layer.Flags.HasFlag(LayerFlags.Frozen)) return;
        }
        else if (!Visible(layer)) return;
        // One bad entity adds a warning instead of dropping the whole page.
        try { CollectOne(e, c, layer, outp); }
        catch (Exception) { _warnings.Add("Some " + e.GetType().Name + " objects could not be drawn."); }
    }

    private void CollectOne(Entity e, in Ctx c, Layer? layer, List<Prim> outp)
    {
        switch (e)
        {
            case Line l: Stroke(e, c, layer, outp, Aff.I, [new(l.StartPoint.X, l.StartPoint.Y), new(l.EndPoint.X, l.EndPoint.Y)], false); break;
            case Arc a:
                Stroke(e, c, layer, outp, Ocs(a.Normal), ArcPts(a.Center.X, a.Center.Y, a.Radius, a.StartAngle, a.EndAngle), false);
                break;
            case Circle ci:
            {
                // A full sweep ends on its own start point; that duplicate is removed because the
                // stroke is closed.
                var pts = ArcPts(ci.Center.X, ci.Center.Y, ci.Radius, 0, Math.PI * 2);
                pts.RemoveAt(pts.Count - 1);
                Stroke(e, c, layer, outp, Ocs(ci.Normal), pts, true);
                break;
            }
            case Ellipse el: Stroke(e, c, layer, outp, Aff.I, EllipsePts(el), el.IsFullEllipse); break;
            case LwPolyline lw:
            {
                var v = lw.Vertices;
                if (v.Count < 2) break;
                var pts = new List<Pt> { new(v[0].Location.X, v[0].Location.Y) };
                // A closed polyline gets a wrap segment from the last vertex back to the first,
                // whose endpoint then duplicates the first and is removed after the loop.
                var n = lw.IsClosed ? v.Count : v.Count - 1;
                for (var k = 0; k < n; k++)
                {
                    var a = v[k]; var b = v[(k + 1) % v.Count];
                    Bulge(pts, new(a.Location.X, a.Location.Y), new(b.Location.X, b.Location.Y), a.Bulge);
                }
                if (lw.IsClosed) pts.RemoveAt(pts.Count - 1);
                // Constant width in OCS units, scaled by the block transform like
                // any other length; zero keeps the hairline a line in every band.
                var width = lw.ConstantWidth > 0 ? lw.ConstantWidth
                    : v.All(x => Math.Abs(x.StartWidth - v[0].StartWidth) < 1e-9 && Math.Abs(x.EndWidth - v[0].StartWidth) < 1e-9)
                        ? v[0].StartWidth : 0;
                Stroke(e, c, layer, outp, Ocs(lw.Normal), pts, lw.IsClosed, width);
                break;
            }
            case Polyline2D pl:
            {
                // Vertices whose flags name SplineFrame are left out; only the others are drawn.
                var v = pl.Vertices.Where(x => !x.Flags.ToString().Contains("SplineFrame")).ToList();
                if (v.Count < 2) break;
                var pts = new List<Pt> { new(v[0].Location.X, v[0].Location.Y) };
                var n = pl.IsClosed ? v.Count : v.Count - 1;
                for (var k = 0; k < n; k++)
                    Bulge(pts, new(v[k].Location.X, v[k].Location.Y),
                               new(v[(k + 1) % v.Count].Location.X, v[(k + 1) % v.Count].Location.Y), v[k].Bulge);
                if (pl.IsClosed) pts.RemoveAt(pts.Count - 1);
                // Constant segment width, in the same record's OCS units.
                var width = pl.StartWidth > 0 && Math.Abs(pl.StartWidth - pl.EndWidth) < 1e-9
                    ? pl.StartWidth : 0;
                Stroke(e, c, layer, outp, Ocs(pl.Normal), pts, pl.IsClosed, width);
                break;
            }
            case Polyline3D p3:
            {
                var pts = p3.Vertices.Select(x => new Pt(x.Location.X, x.Location.Y)).ToList();
                if (pts.Count < 2) break;
                Stroke(e, c, layer, outp, Aff.I, pts, p3.IsClosed);
                break;
            }
            case Spline sp:
            {
                // Eight samples per control point, kept between 16 and 400: 5 control points give
                // 40 and 100 give 400.
                var steps = Math.Clamp(sp.ControlPoints.Count * 8, 16, 400);
                List<Pt>? pts;
                if (sp.TryPolygonalVertexes(steps, out var vs) && vs.Count >= 2)
                    pts = vs.Select(x => new Pt(x.X, x.Y)).ToList();
                else if (sp.FitPoints.Count >= 2)
                    pts = sp.FitPoints.Select(x => new Pt(x.X, x.Y)).ToList();
                else pts = sp.ControlPoints.Select(x => new Pt(x.X, x.Y)).ToList();
                if (pts.Count < 2) break;
                Stroke(e, c, layer, outp, Aff.I, pts, sp.IsClosed);
                break;
            }
            case Hatch h: HatchPrims(h, c, layer, outp); break;
            case Solid s:
            {
                // SOLID stores its third and fourth corners crossed, so they are swapped to trace
                // the outline in order. The corners are mapped here because AddFill does not
                // transform.
                var m = Ocs(s.Normal).Then(c.M);
                List<Pt> poly = [m.Map(s.FirstCorner.X, s.FirstCorner.Y), m.Map(s.SecondCorner.X, s.SecondCorner.Y),
                                 m.Map(s.FourthCorner.X, s.FourthCorner.Y), m.Map(s.ThirdCorner.X, s.ThirdCorner.Y)];
                AddFill(outp, [poly], Col(e, c, layer), layer, c);
                break;
            }
            case Face3D f:
            {
                List<Pt> pts = [new(f.FirstCorner.X, f.FirstCorner.Y), new(f.SecondCorner.X, f.SecondCorner.Y),
                                new(f.ThirdCorner.X, f.ThirdCorner.Y), new(f.FourthCorner.X, f.FourthCorner.Y)];
                Stroke(e, c, layer, outp, Aff.I, pts, true);   // 4 == 3 corners for a triangle
                break;
            }
            case MText mt: MTextPrims(mt, c, layer, outp); break;
            // This case has to stay ahead of TextEntity, which would otherwise take definitions;
            // attached attributes still go through TextEntity.
            case AttributeDefinition: break;                                      // invisible template
            case TextEntity t: TextPrims(t, c, layer, outp); break;
            case Dimension d when d.Block is not null:
                // The dimension block is already in world coordinates, so it goes in with an
                // identity local frame.
                Recurse(d.Block, e, c, layer, Aff.I, outp); break;              // DIMENSION geometry block
            case Dimension: break;
            case Insert ins: InsertPrims(ins, c, layer, outp); break;
            case Leader ld: LeaderPrims(ld, c, layer, outp); break;
            case MultiLeader ml: MultiLeaderPrims(ml, c, layer, outp); break;
            case Wipeout w:
            {
                var bnd = ImageBoundary(w);
                if (bnd.Count < 3) break;
                // mask keeps the white as white; Ink would otherwise turn near-white fills black.
                AddFill(outp, [bnd.Select(c.M.Map).ToList()], new Rgba(255, 255, 255, 255), layer, c, mask: true);
                break;
            }
            case RasterImage:
                _warnings.Add("Pictures inside the drawing are not shown."); break;
            case Viewport:
            // Points draw nothing, and rays and xlines are unbounded, so they are skipped too.
            case ACadSharp.Entities.Point or Ray or XLine: break;
            default:
                // Structural entities (region/mesh/3D body) need an ACIS engine;
                // surface once rather than per instance.
                var tn = e.GetType().Name;
                if (tn.Contains("Solid3D") || tn.Contains("Region") || tn.Contains("Body")
                    || tn.Contains("Mesh") || tn.Contains("Polyface"))
                    _warnings.Add("3D objects in the drawing are not shown.");
                break;
        }
    }

    /// <summary>Explodes a block's content inside a parent frame; the owner
    /// supplies the BYBLOCK colour, weight and linetype.</summary>
    private void Recurse(BlockRecord block, Entity? owner, in Ctx c, Layer? layer, Aff local, List<Prim> outp)
    {
        // A self-referencing block stops after 25 levels instead of recursing forever.
        if (c.Depth > 24) return;   // pathological nesting / self-reference
        // The child frame is the local transform followed by the parent's. The owner's resolved
        // colour, weight and linetype become the BYBLOCK values for its children.
        var next = new Ctx(local.Then(c.M), layer, Col(owner, c, layer), Weight(owner, c, layer),
            ActiveLt(owner, c, layer), c.Root ?? layer, c.Depth + 1);
        foreach (var e in Sorted(block)) Collect(e, next, outp);
    }

    private void InsertPrims(Insert ins, in Ctx c, Layer? layer, List<Prim> outp)
    {
        var block = ins.Block;
        if (block is null) return;
        var bp = block.BlockEntity?.BasePoint ?? XYZ.Zero;
        var rows = Math.Max(1, ins.RowCount);
        var cols = Math.Max(1, ins.ColumnCount);
        // Arrays over 10000 copies are cut to at most 100 by 100: 200 × 80 becomes 100 × 80.
        if ((long)rows * cols > 10000) { rows = Math.Min(rows, 100); cols = Math.Min(cols, 100); }
        // A zero scale counts as 1; negative scales stay and mirror the block.
        var sx = ins.XScale == 0 ? 1 : ins.XScale;
        var sy = ins.YScale == 0 ? 1 : ins.YScale;
        for (var rw = 0; rw < rows; rw++)
            for (var cl = 0; cl < cols; cl++)
            {
                // Base point to origin, scale, array offset, rotation, insertion
                // point, then the insert's OCS.
                var local = Aff.Translate(-bp.X, -bp.Y)
                    .Then(Aff.Scale(sx, sy))
                    .Then(Aff.Translate(cl * ins.ColumnSpacing, rw * ins.RowSpacing))
                    .Then(Aff.Rotate(ins.Rotation))
                    .Then(Aff.Translate(ins.InsertPoint.X, ins.InsertPoint.Y))
                    .Then(Ocs(ins.Normal));   // hosting-record OCS → world
                Recurse(block, ins, c, layer, local, outp);
            }
        // Attached ATTRIB entities carry visible text (callout tags).
        if (ins.HasAttributes)
        {
            // Attributes are not part of the block, so they use the parent frame, not the insert's
            // local one. Parent is set so those on layer 0 take the insert's layer.
            var actx = c with { Parent = layer, BlockColor = Col(ins, c, layer), BlockWeightMm = Weight(ins, c, layer),
                BlockLt = ActiveLt(ins, c, layer), Root = c.Root ?? layer };
            foreach (var a in ins.Attributes)
                if (!a.Flags.HasFlag(AttributeFlags.Hidden)) Collect(a, actx, outp);
        }
    }

    private void HatchPrims(Hatch h, in Ctx c, Layer? layer, List<Prim> outp)
    {
        var m = Ocs(h.Normal).Then(c.M);
        var rings = new List<List<Pt>>();
        foreach (var b in h.Paths)
        {
            var pts = new List<Pt>();
            // Each boundary path is sampled with GetPoints(32); paths with fewer than 3 points are
            // dropped.
            foreach (var q in b.GetPoints(32)) pts.Add(m.Map(q.X, q.Y));
            if (pts.Count >= 3) rings.Add(pts);
        }
        var fill = Col(h, c, layer);
        if (h.IsSolid)
        {
            if (rings.Count > 0) AddFill(outp, rings, fill, layer, c);
            return;
        }
        // Real pattern lines — the architectural look worth keeping. A tile hatch
        // can explode into tens of thousands of lines; past the budget (or when
        // the pattern can't be exploded) fall back to a translucent fill.
        if (EstimatePatternLines(h) <= 60000d)
        {
            try
            {
                var w = Weight(h, c, layer);
                foreach (var ln in h.ExplodePattern())
                {
                    if (ln is null) continue;
                    var sp = new StrokePrim { Pts = [m.Map(ln.StartPoint.X, ln.StartPoint.Y), m.Map(ln.EndPoint.X, ln.EndPoint.Y)],
                        Color = fill, WeightMm = w, Layer = layer, Root = c.Root ?? layer };
                    // Bounds are grown here because this prim is built directly instead of through
                    // Stroke.
                    foreach (var q in sp.Pts) sp.Grow(q);
                    outp.Add(sp);
                }
                return;
            }
            catch (Exception) { /* degenerate pattern — shade it */ }
        }
        // Alpha 70 of 255 is about 27 % opacity, so the shading reads lighter than a solid fill.
        if (rings.Count > 0) { var tint = fill with { A = 70 }; AddFill(outp, rings, tint, layer, c); }
    }

    /// <summary>Rough count of the lines exploding the pattern would produce,
    /// taken before the explode so huge tile hatches can be shaded instead.</summary>
    private static double EstimatePatternLines(Hatch h)
    {
        try
        {
            var ext = h.GetBoundingBox();
            // span is the bounding box diagonal, an upper bound on any pattern line's length
            // inside the hatch.
            var span = Math.Sqrt(Math.Pow(ext.Max.X - ext.Min.X, 2) + Math.Pow(ext.Max.Y - ext.Min.Y, 2));
            double total = 0;
            foreach (var l in h.Pattern?.Lines ?? [])
            {
                // Pattern period in world units: unit offset × the hatch's own
                // scale (how many world units one offset unit drives).
                var period = Math.Sqrt(l.Offset.X * l.Offset.X + l.Offset.Y * l.Offset.Y)
                             * (h.PatternScale > 0 ? h.PatternScale : 1);
                // A zero offset never advances between lines, so the count is unbounded and
                // MaxValue forces the shaded fallback.
                if (period <= 1e-12) return double.MaxValue;
                var dashes = Math.Max(1, l.DashLengths?.Count ?? 1);   // each dash is a drawn line piece
                // A long line repeats its dash pattern many times, each repeat a separate piece.
                var dashSpan = l.DashLengths?.Sum(d => Math.Abs(d)) * (h.PatternScale > 0 ? h.PatternScale : 1);
                // Lines ≈ span/period × dashes, times one more factor for every 50 pattern repeats
                // along the span. Span 1000, period 10, 2 dashes, dash span 20 gives 100·2·1 =
                // 200. Span 10000, period 10, dash span 5 gives 1000·2·20 = 40000.
                total += span / period * dashes * Math.Max(1, span / Math.Max(period, dashSpan ?? span) / 50);
            }
            return total;
        }
        catch (Exception) { return double.MaxValue; }
    }

    private void TextPrims(TextEntity t, in Ctx c, Layer? layer, List<Prim> outp)
    {
        var s = Decode(t.Value);
        if (string.IsNullOrWhiteSpace(s)) return;
        // Height comes from the entity, then the style, then 2.5.
        var h = t.Height > 0 ? t.Height : (t.Style is { Height: > 0 } st ? st.Height : 2.5);
        // Any alignment other than left/baseline anchors the text at the alignment
        // point; Aligned and Fit stretch from the insert point instead.
        var stretch = t.HorizontalAlignment is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit;
        var hAdj = t.HorizontalAlignment != TextHorizontalAlignment.Left;
        var vAdj = t.VerticalAlignment != TextVerticalAlignmentType.Baseline;
        // Aligned and Fit are anchored at the insert point and stretched toward the alignment
        // point; other non-default alignments anchor at the alignment point.
        XYZ at = (hAdj || vAdj) && !stretch ? t.AlignmentPoint : t.InsertPoint;
        var ha = t.HorizontalAlignment is TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle ? 1 :
                 t.HorizontalAlignment == TextHorizontalAlignment.Right ? 2 : 0;
        // "Middle" centres both ways; otherwise the vertical alignment decides.
        var va = t.HorizontalAlignment == TextHorizontalAlignment.Middle ? 2
               : t.VerticalAlignment switch { TextVerticalAlignmentType.Bottom => 1, TextVerticalAlignmentType.Middle => 2, TextVerticalAlignmentType.Top => 3, _ => 0 };
        double fit = 0;
        var wf = t.WidthFactor > 0 ? t.WidthFactor : 1;
        if (stretch)
        {
            va = 0;
            var span = Math.Sqrt(Math.Pow(t.AlignmentPoint.X - t.InsertPoint.X, 2) + Math.Pow(t.AlignmentPoint.Y - t.InsertPoint.Y, 2));
            // fit is the stretch length in baseline units (height × width factor): a span of 50 at
            // h 2.5 and width factor 1 gives 20.
            fit = span / h / wf;
        }
        AddText(outp, s, Font(t.Style), Ocs(t.Normal).Then(c.M), new Pt(at.X, at.Y),
            t.Rotation, h, wf, ha, va, fit, Col(t, c, layer), layer, c);
    }

    private void MTextPrims(MText mt, in Ctx c, Layer? layer, List<Prim> outp)
    {
        string[] lines;
        try { lines = mt.GetPlainTextLines(); }
        catch (Exception) { lines = (mt.PlainText ?? mt.Value ?? "").Split('\n'); }
        var font = Font(mt.Style);
        var h = mt.Height > 0 ? mt.Height : (mt.Style is { Height: > 0 } st ? st.Height : 2.5);
        // Orientation comes from the alignment (direction) vector when it is set,
        // else from the stored rotation.
        var rot = mt.AlignmentPoint.X * mt.AlignmentPoint.X + mt.AlignmentPoint.Y * mt.AlignmentPoint.Y > 1e-18
                  ? Math.Atan2(mt.AlignmentPoint.Y, mt.AlignmentPoint.X) : mt.Rotation;
        // Attachment values outside 1..9 clamp to top-left or bottom-right.
        var att = Math.Clamp((int)mt.AttachmentPoint, 1, 9);
        var all = new List<string>();
        foreach (var raw in lines.Select(Decode))
            all.AddRange(mt.RectangleWidth > 0 ? Wrap(raw, font, h, mt.RectangleWidth) : new[] { raw });
        AddParagraph(outp, all, font, c.M, new Pt(mt.InsertPoint.X, mt.InsertPoint.Y), rot, h,
            mt.LineSpacing, att, Col(mt, c, layer), layer, c);
    }

    /// <summary>MText lines as one paragraph: the insert point anchors the
    /// attachment corner, lines step down from there along the direction.</summary>
    private void AddParagraph(List<Prim> outp, List<string> lines, FontInfo font, Aff m, Pt at, double rot, double h,
        double spacing, int att, Rgba color, Layer? layer, in Ctx c)
    {
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines.RemoveAt(lines.Count - 1);
        // Trailing blank lines were trimmed just above, so they do not add to span and cannot
        // shift middle or bottom attachments.
        if (lines.Count == 0) return;
        // Attachment 1..9 is read row by row: hAlign is the column (0 left, 1 centre, 2 right) and
        // vAlign is the row (0 top, 1 middle, 2 bottom). For example, 5 gives (1,1) and 9 gives
        // (2,2).
        int hAlign = (att - 1) % 3, vAlign = (att - 1) / 3;
        // Line pitch is 5/3 of the text height at spacing factor 1.
        var step = 5.0 / 3 * h * (spacing > 0 ? spacing : 1);
        // span runs from the cap top of the first line to the last baseline. For 3 lines at h 2.5,
        // span = 2.5 + 2·4.167 = 10.83.
        var span = h + (lines.Count - 1) * step;
        // MText's middle attachments sit between the top and bottom edges rather
        // than on the first/last baseline.
        double top = vAlign switch { 0 => -h, 1 => span / 2 - h, _ => (lines.Count - 1) * step };
        var rm = Aff.Rotate(rot);
        for (var k = 0; k < lines.Count; k++)
        {
            // A blank line inside the paragraph draws nothing but still takes up one step, because
            // k keeps counting.
            if (string.IsNullOrWhiteSpace(lines[k])) continue;
            var off = rm.Vec(0, top - k * step);
            AddText(outp, lines[k], font, m, new Pt(at.X + off.X, at.Y + off.Y),
                rot, h, 1, hAlign, 0, 0, color, layer, c);
        }
    }

    /// <summary>One text run at its anchor with its own basis: Ux along the
    /// baseline (height × width factor), Uy up (height), both mapped to the page.</summary>
    private static void AddText(List<Prim> outp, string text, FontInfo font, Aff m, Pt anchor,
        double rot, double h, double wf, int ha, int va, double fit, Rgba color, Layer? layer, in Ctx c)
    {
        // H stays 1 because the height is built into Ux and Uy. For rot 0, h 2.5 and wf 0.8, Ux =
        // (2, 0) and Uy = (0, 2.5) before m.
        var tp = new TextPrim { Text = text, Font = font, H = 1, HAlign = ha, VAlign = va, FitWidth = fit,
            Color = color, Layer = layer, Root = c.Root ?? layer,
            At = m.Map(anchor), Ux = m.Vec(Math.Cos(rot) * h * wf, Math.Sin(rot) * h * wf),
            Uy = m.Vec(-Math.Sin(rot) * h, Math.Cos(rot) * h) };
        GrowText(tp);
        outp.Add(tp);
    }

    /// <summary>Cheap bounds covering a text run so the page extents include it
    /// without laying the glyphs out.</summary>
    private static void GrowText(TextPrim tp)
    {
        // A rough box: 0.7 Ux per character on both sides of the anchor, so any horizontal
        // alignment fits, and from 1 height below to 2 above. Ten characters reach ±7 Ux.
        var pad = Math.Max(1, tp.Text.Length) * 0.7;
        foreach (var (hf, vf) in new[] { (-pad, -1.0), (pad, -1.0), (-pad, 2.0), (pad, 2.0) })
            tp.Grow(new(tp.At.X + tp.Ux.X * hf + tp.Uy.X * vf, tp.At.Y + tp.Ux.Y * hf + tp.Uy.Y * vf));
    }

    /// <summary>Glyph outlines of a text run, shifted by the alignment, stretched
    /// for Fit/Aligned, and mapped through the text's own basis into page ops.</summary>
    private static void TextOps(TextPrim t, List<PathOp> ops, Func<char, Pt, PathOp> P)
    {
        var lay = new FormattedText(t.Text, CultureInfo.GetCultureInfo("en-US"), TextLayout.IsRtl(t.Text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            t.Font.Face, 100, Brushes.Black, 1);
        var g = lay.BuildGeometry(new(0, -lay.Baseline));
        if (g.IsEmpty()) return;
        // q turns the 100-unit layout into cap heights, so one cap height maps to one Ux/Uy unit.
        // The requested text height is therefore a cap height: with cap 0.716, q = 1/71.6.
        var q = 1.0 / (t.Font.Cap * 100);
        var adv = lay.Width;
        var dx = -adv * t.HAlign / 2;
        // A right-to-left run's outline starts left of zero; move it back onto the anchor.
        if (lay.FlowDirection == FlowDirection.RightToLeft) dx -= g.Bounds.Left;
        // VAlign 1 puts the descender bottom on the anchor, 2 the middle of the caps, 3 the cap
        // top. 0 leaves the baseline, which sits at y = 0 after the shift on the BuildGeometry
        // call.
        var dy = t.VAlign switch { 1 => -t.Font.Descent * 100, 2 => t.Font.Cap * 100 / 2, 3 => t.Font.Cap * 100, _ => 0 };
        // fx stretches the run so its advance, measured in cap heights, equals FitWidth. For
        // example, an advance of 8 heights with FitWidth 20 gives fx = 2.5.
        var fx = t.FitWidth > 0 && adv > 0 ? t.FitWidth / (adv * q) : 1;
        Pt Map(Point p)
        {
            var ux = (p.X + dx) * q * fx;
            // WPF layout Y runs downward, so it is negated here to give Y up in the text basis. P
            // flips it again for the PDF page.
            var uy = -(p.Y + dy) * q;
            return new(t.At.X + t.Ux.X * ux + t.Uy.X * uy, t.At.Y + t.Ux.Y * ux + t.Uy.Y * uy);
        }
        foreach (var f in PathGeometry.CreateFromGeometry(g).Figures)
        {
            ops.Add(P('M', Map(f.StartPoint)));
            // prev tracks the current point because quadratic segments store no start point, and
            // the degree elevation in Quad needs one.
            var prev = f.StartPoint;
            foreach (var seg in f.Segments)
            {
                if (seg is LineSegment ls) { ops.Add(P('L', Map(ls.Point))); prev = ls.Point; }
                else if (seg is PolyLineSegment pl)
                {
                    foreach (var q2 in pl.Points) ops.Add(P('L', Map(q2)));
                    if (pl.Points.Count > 0) prev = pl.Points[^1];
                }
                else if (seg is BezierSegment be) { Cubic(ops, P, Map, be.Point1, be.Point2, be.Point3); prev = be.Point3; }
                else if (seg is PolyBezierSegment pb)
                {
                    // Points are taken in triples; a trailing one or two points that do not form a
                    // full cubic are ignored.
                    for (var i = 0; i + 2 < pb.Points.Count; i += 3)
                        Cubic(ops, P, Map, pb.Points[i], pb.Points[i + 1], pb.Points[i + 2]);
                    if (pb.Points.Count > 0) prev = pb.Points[^1];
                }
                else if (seg is QuadraticBezierSegment qb) { Quad(ops, P, Map, prev, qb.Point1, qb.Point2); prev = qb.Point2; }
                else if (seg is PolyQuadraticBezierSegment qp)
                    for (var i = 0; i + 1 < qp.Points.Count; i += 2)
                    {
                        Quad(ops, P, Map, prev, qp.Points[i], qp.Points[i + 1]);
                        prev = qp.Points[i + 1];
                    }
            }
            if (f.IsClosed) ops.Add(PathOp.Close());
        }
    }

    /// <summary>A quadratic segment as the equivalent cubic (exact degree elevation).</summary>
    private static void Quad(List<PathOp> ops, Func<char, Pt, PathOp> P, Func<Point, Pt> map, Point p0, Point c, Point p2)
    {
        // Elevating before mapping is exact only because Map is affine, so control points map the
        // same way curve points do.
        var k = 2.0 / 3;
        var c1 = new Point(p0.X + k * (c.X - p0.X), p0.Y + k * (c.Y - p0.Y));
        var c2 = new Point(p2.X + k * (c.X - p2.X), p2.Y + k * (c.Y - p2.Y));
        Cubic(ops, P, map, c1, c2, p2);
    }

    private static void Cubic(List<PathOp> ops, Func<char, Pt, PathOp> P, Func<Point, Pt> map, Point a, Point b, Point c)
    {
        // P is called only to reach page coordinates; the 'L' ops it builds are thrown away and
        // just their X1/Y1 are read.
        var h1 = P('L', map(a)); var h2 = P('L', map(b)); var h3 = P('L', map(c));
        ops.Add(PathOp.Cubic(h1.X1, h1.Y1, h2.X1, h2.Y1, h3.X1, h3.Y1));
    }

    /// <summary>A leader is a chain of vertices, not a closed loop; with its
    /// arrowhead enabled it carries one at the first vertex.</summary>
    private void LeaderPrims(Leader ld, in Ctx c, Layer? layer, List<Prim> outp)
    {
        var pts = ld.Vertices.Select(v => new Pt(v.X, v.Y)).ToList();
        if (pts.Count < 2) return;
        Stroke(ld, c, layer, outp, Aff.I, pts, false);
        if (ld.ArrowHeadEnabled)
        {
            // The default is 2.5; otherwise ArrowSize × the style's scale factor, with a
            // non-positive factor counting as 1.
            double arrow = 2.5;
            try { if (ld.Style is { } ds) arrow = ds.ArrowSize * (ds.ScaleFactor > 0 ? ds.ScaleFactor : 1); }
            catch (Exception) { /* unreadable style — default size */ }
            // The arrow size is scaled by the frame's size factor so it grows with the insert.
            Arrow(outp, c.M.Map(pts[0]), c.M.Map(pts[1]), arrow * c.M.Size, Col(ld, c, layer), layer, c);
        }
    }

    private void MultiLeaderPrims(MultiLeader ml, in Ctx c, Layer? layer, List<Prim> outp)
    {
        var ctx = ml.ContextData;
        if (ctx is null) return;
        var col = Col(ml, c, layer);
        foreach (var root in ctx.LeaderRoots)
        {
            // Each leader line runs from its points to the root's connection
            // point; the arrowhead sits at the first point.
            foreach (var ln in root.Lines)
            {
                var pts = ln.Points.Select(p => new Pt(p.X, p.Y)).ToList();
                // The root's connection point closes each line, so a line with no points of its
                // own yields one point and is skipped.
                pts.Add(new(root.ConnectionPoint.X, root.ConnectionPoint.Y));
                if (pts.Count < 2) continue;
                Stroke(ml, c, layer, outp, Aff.I, pts, false);
                if (ctx.ArrowheadSize > 0)
                    Arrow(outp, c.M.Map(pts[0]), c.M.Map(pts[1]), ctx.ArrowheadSize * c.M.Size, col, layer, c);
            }
            if (ml.EnableLanding && root.LandingDistance > 0)
            {
                var p0 = new Pt(root.ConnectionPoint.X, root.ConnectionPoint.Y);
                var p1 = new Pt(p0.X + root.Direction.X * root.LandingDistance,
                    p0.Y + root.Direction.Y * root.LandingDistance);
                Stroke(ml, c, layer, outp, Aff.I, [p0, p1], false);
            }
        }
        if (ctx.HasTextContents && !string.IsNullOrWhiteSpace(ctx.TextLabel))
        {
            // The label is MTEXT markup: let MText split it into plain lines.
            var t = new MText { Value = ctx.TextLabel };
            string[] lines;
            try { lines = t.GetPlainTextLines(); }
            catch (Exception) { lines = ctx.TextLabel.Split('\n'); }
            var font = Font(ctx.TextStyle ?? ml.TextStyle);
            var h = ctx.TextHeight > 0 ? ctx.TextHeight : 2.5;
            var all = new List<string>();
            foreach (var raw in lines.Select(Decode))
                // The column width wins over the boundary width when both are set.
                all.AddRange(ctx.ColumnWidth > 0 ? Wrap(raw, font, h, ctx.ColumnWidth)
                    : ctx.BoundaryWidth > 0 ? Wrap(raw, font, h, ctx.BoundaryWidth)
                    : new[] { raw });
            var rot = ctx.Direction.X * ctx.Direction.X + ctx.Direction.Y * ctx.Direction.Y > 1e-18
                ? Math.Atan2(ctx.Direction.Y, ctx.Direction.X) : ctx.TextRotation;
            // Labels always use attachment 1, top-left at the text location.
            AddParagraph(outp, all, font, c.M, new Pt(ctx.TextLocation.X, ctx.TextLocation.Y), rot, h,
                ctx.LineSpacingFactor, 1, col, layer, c);
        }
        if (ctx.HasContentsBlock && ctx.BlockContent is not null)
        {
            var bp = ctx.BlockContent.BlockEntity?.BasePoint ?? XYZ.Zero;
            var sc = ctx.BlockContentScale;
            var local = Aff.Translate(-bp.X, -bp.Y)
                .Then(Aff.Scale(sc.X == 0 ? 1 : sc.X, sc.Y == 0 ? 1 : sc.Y))
                .Then(Aff.Rotate(ctx.BlockContentRotation))
                .Then(Aff.Translate(ctx.BlockContentLocation.X, ctx.BlockContentLocation.Y));
            Recurse(ctx.BlockContent, ml, c, layer, local, outp);
        }
    }

    /// <summary>Closed arrowhead: tip at the leader's first point, two base
    /// corners one sixth of its length off the axis.</summary>
    private static void Arrow(List<Prim> outp, Pt tip, Pt from, double size, Rgba color, Layer? layer, in Ctx c)
    {
        var dx = tip.X - from.X; var dy = tip.Y - from.Y;
        var d = Math.Sqrt(dx * dx + dy * dy);
        if (d < 1e-12 || size <= 0) return;
        dx /= d; dy /= d;
        var b = new Pt(tip.X - dx * size, tip.Y - dy * size);
        // For size 3 the base sits 3 back from the tip and 0.5 either side of the axis.
        var w = size / 6;
        List<Pt> ring = [tip, new(b.X - dy * w, b.Y + dx * w), new(b.X + dy * w, b.Y - dx * w)];
        var fp = new FillPrim { Rings = [ring], Color = color, Layer = layer, Root = c.Root ?? layer };
        foreach (var p in ring) fp.Grow(p);
        outp.Add(fp);
    }

    /// <summary>The wipeout's mask polygon: its clip boundary (two vertices mean
    /// opposite corners of an axis-aligned rectangle), else the whole image.</summary>
    private static List<Pt> ImageBoundary(CadWipeoutBase w)
    {
        var pts = w.ClipBoundaryVertices.Select(v => new Pt(v.X, v.Y)).ToList();
        if (pts.Count == 2)
            pts = [new(pts[0].X, pts[0].Y), new(pts[1].X, pts[0].Y), new(pts[1].X, pts[1].Y), new(pts[0].X, pts[1].Y)];
        if (pts.Count == 0)
            pts = [new(-0.5, -0.5), new(0.5, -0.5), new(0.5, 0.5), new(-0.5, 0.5)];
        // Boundary vertices are in pixel space with Y running down from the top;
        // map them through the image's U/V vectors from its insert point.
        var imgH = w.Size.Y > 0 ? w.Size.Y : 1;
        return pts.Select(v =>
        {
            // The +0.5 moves pixel centres to pixel corners, and Y is flipped from top-down pixel
            // rows. For a height of 1, (−0.5, −0.5) becomes InsertPoint + VVector.
            var ux = v.X + 0.5; var uy = imgH - (v.Y + 0.5);
            return new Pt(w.InsertPoint.X + ux * w.UVector.X + uy * w.VVector.X,
                          w.InsertPoint.Y + ux * w.UVector.Y + uy * w.VVector.Y);
        }).ToList();
    }

    // ---- styling ----------------------------------------------------------

    /// <summary>widthUnits is a wide polyline's constant width in its own units;
    /// the transform scales it like any other length.</summary>
    private void Stroke(Entity? e, in Ctx c, Layer? layer, List<Prim> outp, Aff local, List<Pt> pts, bool closed,
        double widthUnits = 0)
    {
        if (pts.Count < 2) return;
        var m = local.Then(c.M);
        // widthUnits times the frame's size factor puts the polyline width into page-world units.
        var sp = new StrokePrim { Pts = new(pts.Count), Closed = closed,
            Color = Col(e, c, layer), WeightMm = Weight(e, c, layer), WidthUnits = widthUnits * m.Size, Dash = DashOf(e, c, layer),
            Layer = layer, Root = c.Root ?? layer };
        foreach (var p in pts)
        {
            var q = m.Map(p);
            sp.Pts.Add(q);
            sp.Grow(q);
        }
        outp.Add(sp);
    }

    private static void AddFill(List<Prim> outp, List<List<Pt>> rings, Rgba color, Layer? layer, in Ctx c, bool mask = false)
    {
        var fp = new FillPrim { Rings = rings, Color = color, Mask = mask, Layer = layer, Root = c.Root ?? layer };
        foreach (var ring in rings) foreach (var p in ring) fp.Grow(p);
        outp.Add(fp);
    }

    private static List<Pt> ArcPts(double cx, double cy, double r, double a0, double a1)
    {
        const double step = 3.0 / 180 * Math.PI;   // 3° per segment
        // The span is brought into (0, 2π]: an end before the start wraps counter-clockwise, and
        // equal angles draw a full circle. A 90° arc gets 30 chords.
        var span = a1 - a0;
        while (span <= 1e-12) span += Math.PI * 2;     // counter-clockwise, 0-length means full
        while (span > Math.PI * 2 + 1e-9) span -= Math.PI * 2;
        var n = Math.Clamp((int)Math.Ceiling(span / step), 2, 240);
        var pts = new List<Pt>(n + 1);
        for (var k = 0; k <= n; k++)
        {
            var a = a0 + span * k / n;
            pts.Add(new(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
        return pts;
    }

    /// <summary>An ellipse in its own plane: the major axis vector plus
    /// ratio × (normal × major) as the minor. Full ellipses sweep 0..2π.</summary>
    private static List<Pt> EllipsePts(Ellipse el)
    {
        var n = el.Normal;
        var nl = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
        // A zero normal counts as +Z.
        var nx = nl > 0 ? n.X / nl : 0; var ny = nl > 0 ? n.Y / nl : 0; var nz = nl > 0 ? n.Z / nl : 1;
        var m = el.MajorAxisEndPoint;
        var ratio = el.RadiusRatio > 0 ? el.RadiusRatio : 1;
        // The minor axis is N × major, scaled by the ratio; only its X and Y are used, so a tilted
        // ellipse is projected.
        var minorX = (ny * m.Z - nz * m.Y) * ratio; var minorY = (nz * m.X - nx * m.Z) * ratio;   // N×M minor direction
        var param0 = el.IsFullEllipse ? 0 : el.StartParameter;
        var span = (el.IsFullEllipse ? Math.PI * 2 : el.EndParameter) - param0;
        while (span <= 1e-12) span += Math.PI * 2;
        if (span > Math.PI * 2 + 1e-9) span = Math.PI * 2;
        // Clamped so a corrupt read (haywire start/end params) can't produce huge point lists.
        var steps = Math.Clamp((int)Math.Ceiling(span / (3.0 / 180 * Math.PI)), 4, 240);
        var pts = new List<Pt>(steps + 1);
        for (var k = 0; k <= steps; k++)
        {
            var t = param0 + span * k / steps;
            pts.Add(new(el.Center.X + Math.Cos(t) * m.X + Math.Sin(t) * minorX,
                        el.Center.Y + Math.Cos(t) * m.Y + Math.Sin(t) * minorY));
        }
        if (el.IsFullEllipse) pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    /// <summary>DWG bulge vertex: bulge = tan(θ/4); positive bulges toward the
    /// left of travel. θ per segment, chord count clamped — a wild bulge must
    /// not produce a giant vertex buffer.</summary>
    private static void Bulge(List<Pt> pts, Pt a, Pt b, double bulge)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Near-zero bulges (and zero-length segments) are straight chords.
        if (Math.Abs(bulge) < 1e-9 || len < 1e-12) { pts.Add(b); return; }
        // θ = 4·atan(bulge), so a bulge of 1 gives θ = π, a semicircle, and a negative bulge
        // sweeps clockwise.
        var theta = 4 * Math.Atan(bulge);
        // h is the signed distance from the chord midpoint to the centre along the chord's left
        // normal. For a chord of 2 and bulge 1, h = 0 and r = 2·2/4 = 1: the centre is the
        // midpoint.
        var h = len * (1 - bulge * bulge) / (4 * bulge);
        var cx = (a.X + b.X) / 2 - dy / len * h;
        var cy = (a.Y + b.Y) / 2 + dx / len * h;
        var r = len * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
        var start = Math.Atan2(a.Y - cy, a.X - cx);
        // One chord per 3° of sweep, kept between 2 and 240, so a semicircle gets 60.
        var n = Math.Clamp((int)Math.Ceiling(Math.Abs(theta) / (3.0 / 180 * Math.PI)), 2, 240);
        // The loop starts at 1 and stops before n because the caller has already added a and b is
        // appended after the loop, so shared vertices are never doubled.
        for (var k = 1; k < n; k++)
        {
            var t = start + theta * k / n;
            pts.Add(new(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
        }
        pts.Add(b);
    }

    /// <summary>Arbitrary-axis algorithm: the 2D part of an entity's OCS → world
    /// transform. A +Z normal is the identity.</summary>
    private static Aff Ocs(XYZ n)
    {
        // Only a normal pointing along +Z takes this shortcut; a −Z normal still goes through the
        // full rule below and comes out mirrored.
        if (Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12 && n.Z >= 0) return Aff.I;   // Identity
        var l = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
        if (l < 1e-12) return Aff.I;
        double nx = n.X / l, ny = n.Y / l, nz = n.Z / l;
        double ax, ay, az;
        // Arbitrary-axis rule: when the normal lies within 1/64 of the Z axis, Ax = Wy × N = (nz,
        // 0, −nx); otherwise Ax = Wz × N = (−ny, nx, 0).
        if (Math.Abs(nx) < 1.0 / 64 && Math.Abs(ny) < 1.0 / 64) { ax = nz; ay = 0; az = -nx; }
        else { ax = -ny; ay = nx; az = 0; }
        var al = Math.Sqrt(ax * ax + ay * ay + az * az);
        ax /= al; ay /= al; az /= al;
        // B = N × A, the OCS Y axis; A was normalised first, so B is unit length too.
        var bx = ny * az - nz * ay; var by = nz * ax - nx * az;     // N × A
        // Only the X and Y parts of A and B are kept, so the OCS plane is projected onto world XY.
        // A normal of (0,0,−1) gives A = (−1,0) and B = (0,1), which mirrors X.
        return new(ax, ay, bx, by, 0, 0);
    }

    private static Layer? EffLayer(Entity e, in Ctx c)
    {
        var l = e.Layer;
        // An entity on layer 0, or on no layer, inside a block takes the parent's layer; at the
        // top level Parent is null and the entity keeps its own.
        return l is not null && l.Name != "0" || c.Parent is null ? l : c.Parent;
    }

    /// <summary>
    /// A null layer is drawn; off, frozen or non-plotting layers hide.
    /// </summary>
    private static bool Visible(Layer? l) => l is null
        || l.IsOn && !l.Flags.HasFlag(LayerFlags.Frozen) && l.PlotFlag;

    private static Rgba Col(Entity? e, in Ctx c, Layer? layer)
    {
        var col = e?.Color ?? Color.ByLayer;
        if (col.IsByBlock) return c.BlockColor;
        // BYLAYER with no layer falls back to black.
        if (col.IsByLayer && layer is null) return Rgba.Black;
        if (col.IsByLayer) col = layer!.Color;
        return ToRgba(col);
    }

    private static Rgba ToRgba(Color c)
    {
        if (c.IsTrueColor) return new(c.R, c.G, c.B, 255);
        // Abs undoes the negative index stored for a layer that is off; index 0 and anything above
        // 255 become 7.
        var i = Math.Abs((int)c.Index);
        if (i > 255 || i == 0) i = 7;
        var rgb = Color.GetIndexRGB((byte)i);
        return new(rgb[0], rgb[1], rgb[2], 255);
    }

    private static double Weight(Entity? e, in Ctx c, Layer? layer)
    {
        var w = e?.LineWeight ?? LineWeightType.ByLayer;
        if (w == LineWeightType.ByLayer) w = layer?.LineWeight ?? LineWeightType.Default;
        if (w == LineWeightType.ByBlock) return c.BlockWeightMm;        // the children's block/insert
        var v = (int)w;
        // The enum value is in hundredths of a millimetre (25 is 0.25 mm); negative special values
        // fall back to 0.25 mm.
        return v >= 0 ? v / 100.0 : 0.25;
    }

    private static LineType? ActiveLt(Entity? e, in Ctx c, Layer? layer)
    {
        var lt = e?.LineType;
        // A missing or BYLAYER linetype resolves through the layer.
        if (lt is null || lt.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return layer?.LineType;
        if (lt.Name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return c.BlockLt;
        return lt;
    }

    /// <summary>Dash pattern in drawing units (absolute lengths, dash first).
    /// Null = continuous. Cached per (linetype, scale) — block content asks the
    /// same question many times.</summary>
    private double[]? DashOf(Entity? e, in Ctx c, Layer? layer)
    {
        var lt = ActiveLt(e, c, layer);
        if (lt is null || lt.Name.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) return null;
        // The scale is the entity's linetype scale, non-positive counting as 1, times the header
        // scale. For example, 0.5 × 10 = 5, and the pattern lengths are multiplied by that.
        var k = (e?.LineTypeScale > 0 ? e!.LineTypeScale : 1) * _ltScale;
        if (_dashes.TryGetValue((lt, k), out var cached)) return cached;
        var segs = new List<double>();
        bool? on = null;
        foreach (var s in lt.Segments)
        {
            var pen = s.Length >= 0;
            var l = Math.Abs(s.Length) * k;
            // Adjacent segments with the same pen state merge, so dash 2 + dash 3 becomes a single
            // 5. Zero-length dots count as pen-down.
            if (on == pen) segs[^1] += l;             // DWG may split one pattern position into several segments
            else { segs.Add(l); on = pen; }
        }
        double[]? dash = null;
        if (segs.Count >= 2 && segs.Sum() > 0)
        {
            // With an odd count, first and last are the same pen state across the wrap, so they
            // merge before any rotation: [5, 2, 1] becomes [6, 2].
            if (segs.Count % 2 == 1) { segs[0] += segs[^1]; segs.RemoveAt(segs.Count - 1); }          // odd counts merge at the wrap
            // A gap-first pattern is rotated so the array starts with a dash: [gap 2, dash 5]
            // becomes [5, 2].
            if (lt.Segments.First().Length < 0) { var f = segs[0]; segs.RemoveAt(0); segs.Add(f); }   // gap-first patterns start on a gap
            if (segs.Count >= 2) dash = [.. segs];
        }
        // A null result is cached too, so a linetype that reduces to continuous is not rebuilt on
        // every call.
        _dashes[(lt, k)] = dash;
        return dash;
    }

    // ---- fonts & text -----------------------------------------------------

    private FontInfo Font(TextStyle? st)
    {
        if (st is null) return DefaultFont;
        if (_fonts.TryGetValue(st, out var f)) return f;
        // A style whose font cannot be loaded is cached with the default, so the lookup runs only
        // once per style.
        f = LoadFont(st) ?? DefaultFont;
        _fonts[st] = f;
        return f;
    }
    private FontInfo DefaultFont => _defaultFont ??= FromFamily("Arial", false, false);

    private static FontInfo? LoadFont(TextStyle st)
    {
        var file = (st.Filename ?? "").Trim();
        // An SHX CAD font never opens as a GlyphTypeface, so those styles land
        // on the default face.
        if (file.Length > 0 && Path.GetExtension(file).ToLowerInvariant() is "" or ".ttf" or ".ttc" or ".otf")
        {
            // A name without an extension is tried as .ttf.
            var withExt = Path.GetExtension(file) == "" ? file + ".ttf" : file;
            // Only the system and per-user font folders are searched.
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts") })
            {
                // Only the file name is kept, so any directory in the style is ignored.
                var p = Path.Combine(dir, Path.GetFileName(withExt));
                if (!File.Exists(p)) continue;
                try
                {
                    var gt = new GlyphTypeface(new Uri(p));
                    var fam = gt.Win32FamilyNames.TryGetValue(CultureInfo.GetCultureInfo("en-US"), out var n)
                        ? n : gt.FamilyNames.Values.First();
                    return new(new Typeface(new(fam), gt.Style, gt.Weight, gt.Stretch),
                        gt.CapsHeight is > 0 ? gt.CapsHeight : 0.70, Math.Max(0, gt.Height - gt.Baseline));
                }
                catch (Exception) { continue; }
            }
        }
        // Otherwise a system family named like the style.
        var fam2 = Fonts.SystemFontFamilies.FirstOrDefault(ff => ff.Source.Equals(st.Name, StringComparison.OrdinalIgnoreCase));
        return fam2 is null ? null : FromFamily(fam2.Source, false, false);
    }

    private static FontInfo FromFamily(string family, bool bold, bool italic)
    {
        var tf = new Typeface(new(family), italic ? FontStyles.Italic : FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // Used when the family yields no glyph typeface.
        var cap = 0.716;                 // typical sans cap height as a fallback
        var d = 0.21;
        if (tf.TryGetGlyphTypeface(out var gt))
        {
            cap = gt.CapsHeight is > 0 ? gt.CapsHeight : cap;
            d = Math.Max(0, gt.Height - gt.Baseline);
        }
        return new(tf, cap, d);
    }

    /// <summary>Decodes TEXT/MTEXT control codes: %%c/%%d/%%p as their symbols,
    /// the %%u/%%o toggles dropped, %%% as a percent sign, and \U+XXXX as the
    /// code point itself.</summary>
    private static string Decode(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.Contains("%%"))
            s = s.Replace("%%c", "Ø", StringComparison.OrdinalIgnoreCase)
                 .Replace("%%d", "°", StringComparison.OrdinalIgnoreCase)
                 .Replace("%%p", "±", StringComparison.OrdinalIgnoreCase)
                 .Replace("%%u", "", StringComparison.OrdinalIgnoreCase)
                 .Replace("%%o", "", StringComparison.OrdinalIgnoreCase)
                 .Replace("%%%", "%");
        if (s.Contains("\\U+", StringComparison.OrdinalIgnoreCase))
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[Uu]\+([0-9A-Fa-f]{4})",
                static m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        // Carriage returns go so "\r\n" text splits like "\n".
        return s.Replace("\r", "");
    }

    private static double Measure(string text, FontInfo font, double h)
        => new FormattedText(text, CultureInfo.GetCultureInfo("en-US"), TextLayout.IsRtl(text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                font.Face, 100, Brushes.Black, 1).WidthIncludingTrailingWhitespace / 100 * (h / font.Cap);

    private static IEnumerable<string> Wrap(string line, FontInfo font, double h, double width)
    {
        // A 2 % tolerance avoids wrapping lines that only just exceed the width.
        if (Measure(line, font, h) <= width * 1.02) { yield return line; yield break; }
        var cur = "";
        foreach (var w in line.Split(' '))
        {
            var next = cur.Length == 0 ? w : cur + " " + w;
            // A single word wider than the width stays on its own line, unbroken.
            if (cur.Length > 0 && Measure(next, font, h) > width * 1.02) { yield return cur; cur = w; }
            else cur = next;
        }
        if (cur.Length > 0) yield return cur;
    }

    // ---- viewport → model-space frame -------------------------------------

    /// <summary>Model space seen through a paper-space viewport: the view target
    /// and center, the twist and the zoom map model prims onto the sheet. Prims
    /// on layers frozen in the viewport are skipped, the rest clipped to the
    /// viewport rectangle.</summary>
    private void AddViewport(List<Prim> outp, Viewport vp, List<Prim> model)
    {
        // The negated comparisons also reject NaN sizes.
        if (!(vp.Width > 0) || !(vp.Height > 0) || !(vp.ViewHeight > 0)) return;
        // Paper units per model unit: a 100-high viewport showing a 400-high view gives 0.25.
        var s = vp.Height / vp.ViewHeight;
        if (Math.Abs(vp.ViewDirection.X) > 1e-9 || Math.Abs(vp.ViewDirection.Y) > 1e-9)
            _warnings.Add("3D views are shown from above.");
        var tw = vp.TwistAngle;
        // The view centre is stored in the twisted view frame; rotating it by the twist and adding
        // the target gives the model point that lands on the viewport centre.
        var vcd = Aff.Rotate(tw).Vec(vp.ViewCenter.X, vp.ViewCenter.Y);
        var tx = vp.ViewTarget.X + vcd.X;
        var ty = vp.ViewTarget.Y + vcd.Y;
        // Model point to origin, undo the twist, zoom, then move to the viewport centre on the
        // sheet.
        var m = Aff.Translate(-tx, -ty).Then(Aff.Rotate(-tw)).Then(Aff.Scale(s, s))
            .Then(Aff.Translate(vp.Center.X, vp.Center.Y));
        // The viewport clip rectangle in paper space.
        (double MinX, double MinY, double MaxX, double MaxY) rect = (vp.Center.X - vp.Width / 2, vp.Center.Y - vp.Height / 2,
            vp.Center.X + vp.Width / 2, vp.Center.Y + vp.Height / 2);
        // Layers frozen in this viewport hide their model geometry here only.
        var fl = vp.FrozenLayers;
        HashSet<Layer>? frozen = fl is { Count: > 0 } ? new HashSet<Layer>(fl) : null;
        foreach (var p in model)
        {
            // Either the prim's own layer or its outermost insert's layer being frozen here hides
            // it.
            if (frozen is not null && (p.Layer is not null && frozen.Contains(p.Layer) || p.Root is not null && frozen.Contains(p.Root)))
                continue;
            double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
            // The prim's bounds are mapped by their four corners, since a twist turns the box; the
            // result is the axis-aligned box around them.
            foreach (var q in new[] { m.Map(p.X1, p.Y1), m.Map(p.X2, p.Y1), m.Map(p.X1, p.Y2), m.Map(p.X2, p.Y2) })
            {
                x1 = Math.Min(x1, q.X); y1 = Math.Min(y1, q.Y);
                x2 = Math.Max(x2, q.X); y2 = Math.Max(y2, q.Y);
            }
            if (x2 < rect.MinX || x1 > rect.MaxX || y2 < rect.MinY || y1 > rect.MaxY) continue;   // fully outside
            // Prims fully inside skip clipping and keep their closed flag. Clipped runs are open,
            // so Closed is set only when inside.
            var inside = x1 >= rect.MinX && x2 <= rect.MaxX && y1 >= rect.MinY && y2 <= rect.MaxY;
            switch (p)
            {
                case StrokePrim sp:
                {
                    var pts = sp.Pts.Select(m.Map).ToList();
                    var pieces = inside ? [pts] : ClipPolyline(pts, sp.Closed, rect);
                    foreach (var piece in pieces)
                    {
                        if (piece.Count < 2) continue;
                        var ns = new StrokePrim { Pts = piece, Closed = inside && sp.Closed, Color = sp.Color, WeightMm = sp.WeightMm,
                            WidthUnits = sp.WidthUnits * s, Dash = sp.Dash, Layer = sp.Layer, Root = sp.Root };
                        foreach (var q in piece) ns.Grow(q);
                        outp.Add(ns);
                    }
                    break;
                }
                case FillPrim fp:
                {
                    var rings = new List<List<Pt>>();
                    foreach (var ring in fp.Rings)
                    {
                        var r = ring.Select(m.Map).ToList();
                        if (!inside) r = ClipPolygon(r, rect);
                        if (r.Count >= 3) rings.Add(r);
                    }
                    if (rings.Count == 0) break;
                    var nf = new FillPrim { Rings = rings, Color = fp.Color, Mask = fp.Mask, Layer = fp.Layer, Root = fp.Root };
                    foreach (var ring in rings) foreach (var q in ring) nf.Grow(q);
                    outp.Add(nf);
                    break;
                }
                case TextPrim tp:
                {
                    // Text is kept or dropped whole, by its anchor.
                    var at = m.Map(tp.At);
                    // Text is kept or dropped by its anchor alone, so a run near the edge may
                    // stick out past the viewport.
                    if (at.X < rect.MinX || at.X > rect.MaxX || at.Y < rect.MinY || at.Y > rect.MaxY) break;
                    var nt = new TextPrim { Text = tp.Text, Font = tp.Font, H = tp.H, HAlign = tp.HAlign, VAlign = tp.VAlign,
                        FitWidth = tp.FitWidth, Color = tp.Color, Layer = tp.Layer, Root = tp.Root,
                        At = at, Ux = m.Vec(tp.Ux), Uy = m.Vec(tp.Uy) };
                    GrowText(nt);
                    outp.Add(nt);
                    break;
                }
            }
        }
    }

    /// <summary>Clips a polyline to a rectangle, splitting it into the runs that
    /// stay inside.</summary>
    private static List<List<Pt>> ClipPolyline(List<Pt> pts, bool closed, (double MinX, double MinY, double MaxX, double MaxY) r)
    {
        var runs = new List<List<Pt>>();
        List<Pt>? cur = null;
        var n = closed ? pts.Count : pts.Count - 1;
        for (var k = 0; k < n; k++)
        {
            var a = pts[k];
            var b = pts[(k + 1) % pts.Count];
            if (!ClipSegment(ref a, ref b, r, out var aMoved, out var bMoved)) { cur = null; continue; }
            // A new run starts when there is none or when the segment's start was clipped, meaning
            // it came back in from outside.
            if (cur is null || aMoved) { cur = [a]; runs.Add(cur); }
            cur.Add(b);
            // A segment leaving the rectangle ends the run.
            if (bMoved) cur = null;
        }
        return runs;
    }

    /// <summary>Liang–Barsky segment clip; false when the segment misses the rectangle.</summary>
    private static bool ClipSegment(ref Pt a, ref Pt b, (double MinX, double MinY, double MaxX, double MaxY) r, out bool aMoved, out bool bMoved)
    {
        aMoved = bMoved = false;
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        double t0 = 0, t1 = 1;
        // Pairs for the left, right, bottom and top edges: p is the direction along that edge's
        // inward normal, q the distance to it.
        foreach (var (p, q) in new[] { (-dx, a.X - r.MinX), (dx, r.MaxX - a.X), (-dy, a.Y - r.MinY), (dy, r.MaxY - a.Y) })
        {
            // A segment parallel to an edge is outside whenever its start is.
            if (Math.Abs(p) < 1e-15)
            {
                if (q < 0) return false;
                continue;
            }
            var t = q / p;
            if (p < 0)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
        }
        var start = a;
        // Both new ends are computed from the unclipped start.
        if (t1 < 1) { b = new(start.X + t1 * dx, start.Y + t1 * dy); bMoved = true; }
        if (t0 > 0) { a = new(start.X + t0 * dx, start.Y + t0 * dy); aMoved = true; }
        return true;
    }

    /// <summary>Sutherland–Hodgman polygon clip against the rectangle's four edges.</summary>
    private static List<Pt> ClipPolygon(List<Pt> ring, (double MinX, double MinY, double MaxX, double MaxY) r)
    {
        var result = ring;
        // Each lambda is ≥ 0 inside one half-plane of the rectangle.
        foreach (var side in new Func<Pt, double>[] { p => p.X - r.MinX, p => r.MaxX - p.X, p => p.Y - r.MinY, p => r.MaxY - p.Y })
        {
            if (result.Count == 0) break;
            var src = result;
            result = new List<Pt>(src.Count + 4);
            for (var k = 0; k < src.Count; k++)
            {
                var a = src[k];
                var b = src[(k + 1) % src.Count];
                var da = side(a);
                var db = side(b);
                if (da >= 0) result.Add(a);
                if (da >= 0 != db >= 0)
                {
                    // t is where the edge is crossed: da = 2, db = −2 gives the midpoint.
                    var t = da / (da - db);
                    result.Add(new(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)));
                }
            }
        }
        return result;
    }

    private static (double MinX, double MinY, double MaxX, double MaxY)? Bounds(List<Prim> prims)
    {
        double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
        foreach (var p in prims)
        {
            // Prims with inverted or non-finite bounds do not count toward the extents.
            if (p.X2 < p.X1 || !double.IsFinite(p.X1) || !double.IsFinite(p.X2) || !double.IsFinite(p.Y1) || !double.IsFinite(p.Y2))
                continue;
            minx = Math.Min(minx, p.X1);
            miny = Math.Min(miny, p.Y1);
            maxx = Math.Max(maxx, p.X2);
            maxy = Math.Max(maxy, p.Y2);
        }
        return maxx < minx ? null : (minx, miny, maxx, maxy);
    }

    /// <summary>False when no prim has usable bounds, so no page was written.</summary>
    private bool WritePaperPage(PdfDocument pdf, int index, List<Prim> prims, double ptPerUnit)
    {
        var b = Bounds(prims);
        if (b is null) return false;
        var (minx, miny, maxx, maxy) = b.Value;
        // A 400 × 300 extent gets a 4-unit margin on every side.
        var margin = 0.01 * Math.Max(maxx - minx, maxy - miny);   // 1 % of the larger side
        var s = ptPerUnit;
        var w = (maxx - minx + 2 * margin) * s;
        var h = (maxy - miny + 2 * margin) * s;
        // Keep the page within PDF's 200-inch limit and at least one inch.
        var big = Math.Max(w, h);
        // 14400 pt = 200 in. A 6000 mm sheet would be 17008 pt, so the scale drops by a factor of
        // 0.847.
        if (big > 14400)
        {
            s *= 14400 / big;
            w = (maxx - minx + 2 * margin) * s;
            h = (maxy - miny + 2 * margin) * s;
        }
        // A page under 72 pt on its longer side is scaled up to exactly one inch there.
        if (Math.Max(w, h) < 72)
        {
            var k = 72 / Math.Max(w, h);
            s *= k; w *= k; h *= k;
        }
        pdf.InsertBlankPage(index, w, h);
        Emit(pdf, index, prims, s, minx - margin, miny - margin, h);
        return true;
    }

    private bool WriteModelPage(PdfDocument pdf, int index, List<Prim> prims)
    {
        var b = Bounds(prims);
        if (b is null) return false;
        var (minx, miny, maxx, maxy) = b.Value;
        const double margin = 24;   // 1/3 in
        // The 1e-9 floor keeps a single point or a straight line from dividing by zero.
        var w = Math.Max(1e-9, maxx - minx);
        var h = Math.Max(1e-9, maxy - miny);
        var land = w >= h;
        // 1191 × 842 pt is A3 (420 × 297 mm), landscape when the drawing is at least as wide as it
        // is tall.
        var pageW = land ? 1191.0 : 842.0;   // A3, turned to the drawing's aspect
        var pageH = land ? 842.0 : 1191.0;
        // Uniform scale fitting the larger ratio inside the 24 pt margins.
        var s = Math.Min((pageW - 2 * margin) / w, (pageH - 2 * margin) / h);
        pdf.InsertBlankPage(index, pageW, pageH);
        // The origin is chosen so the drawing sits centred: minx maps to (pageW − w·s)/2.
        Emit(pdf, index, prims, s, minx - (pageW - w * s) / 2 / s, miny - (pageH - h * s) / 2 / s, pageH);
        return true;
    }

    /// <summary>Near-white ink (colour 7 on a dark screen) prints black on the
    /// white page; every other colour stays as it is.</summary>
    private static Rgba Ink(Rgba c)
        => c.R > 235 && c.G > 235 && c.B > 235 ? new Rgba(0, 0, 0, c.A) : c;

    private static void Emit(PdfDocument pdf, int page, List<Prim> prims, double s, double ox, double oy, double pageH)
    {
        var paths = new List<VectorPath>();
        // One path per (ink, pen width, dash pattern): width snapped to hundredths
        // of a point so near-identical widths still batch.
        var strokes = new Dictionary<(Rgba, int, string), (List<PathOp> Ops, double Width, float[]? Dash)>();
        var texts = new Dictionary<Rgba, List<PathOp>>();
        // Page coordinates are points with Y flipped: y = oy lands on the bottom edge, pageH.
        PathOp P(char kind, Pt p) => new(kind, s * (p.X - ox), pageH - s * (p.Y - oy), 0, 0, 0, 0);
        void FlushStrokes()
        {
            // Within one flush, all stroke batches go down before all text batches.
            foreach (var (key, g) in strokes)
                if (g.Ops.Count > 0) paths.Add(new(g.Ops, key.Item1, g.Width, null, false, g.Dash));
            strokes.Clear();
            foreach (var (ink, ops) in texts)
                if (ops.Count > 0) paths.Add(new(ops, null, 0, ink, false, null));
            texts.Clear();
        }
        foreach (var prim in prims)
        {
            switch (prim)
            {
                case StrokePrim sp:
                {
                    // Pen width in points: the line weight or a wide polyline's
                    // width, never thinner than a 0.24 pt hairline.
                    var w = Math.Max(0.24, Math.Max(sp.WeightMm * 72 / 25.4, sp.WidthUnits * s));
                    float[]? dash = null;
                    if (sp.Dash is not null)
                    {
                        // The 0.01 pt minimum keeps zero-length dots from collapsing to nothing in
                        // the dash array.
                        dash = sp.Dash.Select(d => (float)Math.Max(0.01, d * s)).ToArray();
                        var period = dash.Sum(d => (double)d);
                        // Too fine to see or too long to read as a pattern: draw it solid.
                        if (period < 1.5 || period > 2000) dash = null;
                    }
                    var ink = Ink(sp.Color);
                    // The width key is in hundredths of a point (0.709 pt gives 71), and dashes
                    // are compared to two decimals, so near-identical pens share one path.
                    var key = (ink, (int)Math.Round(w * 100),
                        dash is null ? "" : string.Join(",", dash.Select(d => d.ToString("F2", CultureInfo.InvariantCulture))));
                    if (!strokes.TryGetValue(key, out var sg))
                    {
                        sg = (new List<PathOp>(), w, dash);
                        strokes[key] = sg;
                    }
                    sg.Ops.Add(P('M', sp.Pts[0]));
                    for (var i = 1; i < sp.Pts.Count; i++) sg.Ops.Add(P('L', sp.Pts[i]));
                    if (sp.Closed) sg.Ops.Add(PathOp.Close());
                    // Once a batch passes 40000 ops it is written out and its key removed, so the
                    // next stroke with that pen starts a new batch.
                    if (sg.Ops.Count > 40000)
                    {
                        paths.Add(new(sg.Ops, ink, w, null, false, dash));
                        strokes.Remove(key);
                    }
                    break;
                }
                case FillPrim fp:
                {
                    // Everything batched so far goes down first, keeping draw order.
                    FlushStrokes();
                    var ops = new List<PathOp>();
                    foreach (var ring in fp.Rings)
                    {
                        ops.Add(P('M', ring[0]));
                        for (var i = 1; i < ring.Count; i++) ops.Add(P('L', ring[i]));
                        ops.Add(PathOp.Close());
                    }
                    // Masks keep their paper colour; other fills get the ink mapping.
                    paths.Add(new(ops, null, 0, fp.Mask ? fp.Color : Ink(fp.Color), true, null));
                    break;
                }
                case TextPrim tp:
                {
                    var ink = Ink(tp.Color);
                    if (!texts.TryGetValue(ink, out var ops)) { ops = []; texts[ink] = ops; }
                    TextOps(tp, ops, P);
                    if (ops.Count > 40000)
                    {
                        // Long text batches are split by op count the way stroke paths are.
                        paths.Add(new(ops, null, 0, ink, false, null));
                        texts.Remove(ink);
                    }
                    break;
                }
            }
        }
        FlushStrokes();
        // Paths are handed to the writer in chunks.
        const int PathsPerStream = 4000;
        // For example, 9000 paths go out as 4000, 4000 and 1000.
        for (var i = 0; i < paths.Count; i += PathsPerStream)
            pdf.AddPaths(page, paths.Skip(i).Take(PathsPerStream));
    }
}
