// Stand-in for the ACadSharp library (not served here): the two readers. DxfReader reads
// ASCII DXF (header linetype scale, layers, linetypes, text styles, blocks and the common
// 2D entities); DwgReader refuses binary DWG.
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// Reads an ASCII DXF file from its group-code/value pairs. Entities other than LINE, CIRCLE,
/// ARC, LWPOLYLINE, TEXT, MTEXT, INSERT and its ATTRIBs are skipped, and no OBJECTS are read,
/// so the document has no layouts and is drawn from model space.
/// </summary>
public sealed class DxfReader(string path) : IDisposable
{
    private readonly CadDocument _doc = new();
    private readonly Dictionary<string, Layer> _layers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LineType> _lineTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextStyle> _styles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BlockRecord> _blocks = new(StringComparer.OrdinalIgnoreCase);

    public CadDocument Read()
    {
        _blocks["*Model_Space"] = _doc.ModelSpace;
        var section = "";
        BlockRecord? block = null;
        Insert? lastInsert = null;
        foreach (var (type, g) in Records(File.ReadAllText(path)))
        {
            if (type == "SECTION")
            {
                section = Str(g, 2).ToUpperInvariant();
                if (section == "HEADER")
                    for (var k = 0; k + 1 < g.Count; k++)
                        if (g[k] is (9, "$LTSCALE") && g[k + 1].C == 40) _doc.Header.LineTypeScale = Num(g[k + 1].V);
                continue;
            }
            if (type == "ENDSEC") { section = ""; continue; }
            switch (section)
            {
                case "TABLES": Table(type, g); break;
                case "BLOCKS" when type == "BLOCK":
                    block = Block(Str(g, 2));
                    block.BlockEntity = new Block { BasePoint = Points(g).GetValueOrDefault(10) };
                    break;
                case "BLOCKS" when type == "ENDBLK": block = null; break;
                case "BLOCKS" or "ENTITIES":
                {
                    // Paper-space entities (67=1) belong to layouts, which the stand-in does not read.
                    var owner = section == "BLOCKS" ? block : Str(g, 67) == "1" ? null : _doc.ModelSpace;
                    var e = Build(type, g);
                    if (e is AttributeEntity a) lastInsert?.Attributes.Add(a);
                    else if (e is not null && owner is not null)
                    {
                        owner.Entities.Add(e);
                        lastInsert = e as Insert;
                    }
                    break;
                }
            }
        }
        return _doc;
    }

    public void Dispose() { }

    /// <summary>The file's pairs grouped into records, each starting at a code-0 pair.</summary>
    private static List<(string Type, List<(int C, string V)> G)> Records(string text)
    {
        var lines = text.Split('\n');
        var recs = new List<(string, List<(int, string)>)>();
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                if (string.IsNullOrWhiteSpace(lines[i]) && i + 2 >= lines.Length) break;   // trailing newline
                throw new InvalidDataException("The file is not a DXF text file.");
            }
            var v = lines[i + 1].TrimEnd('\r');
            // Text (1, 3) keeps its spaces; names and numbers do not.
            if (code is not (1 or 3)) v = v.Trim();
            if (code == 0)
            {
                if (v == "EOF") break;
                recs.Add((v, []));
            }
            else if (code != 999)
            {
                if (recs.Count == 0) throw new InvalidDataException("The file is not a DXF text file.");
                recs[^1].Item2.Add((code, v));
            }
        }
        if (recs.Count == 0 || recs[0].Item1 != "SECTION") throw new InvalidDataException("The file is not a DXF text file.");
        return recs;
    }

    private void Table(string type, List<(int C, string V)> g)
    {
        switch (type)
        {
            case "LAYER":
            {
                var l = Layer(Str(g, 2));
                foreach (var (c, v) in g)
                    switch (c)
                    {
                        case 70: l.Flags = (LayerFlags)(Int(v) & 1); break;
                        // A negative colour number marks a layer that is off.
                        case 62: l.Color = new((short)Int(v)); l.IsOn = Int(v) >= 0; break;
                        case 420: l.Color = TrueColor(v); break;
                        case 6: l.LineType = LineType(v); break;
                        case 370: l.LineWeight = (LineWeightType)Int(v); break;
                        case 290: l.PlotFlag = Int(v) != 0; break;
                    }
                break;
            }
            case "LTYPE":
            {
                var lt = LineType(Str(g, 2));
                foreach (var (c, v) in g)
                    if (c == 49) lt.Segments.Add(new() { Length = Num(v) });
                break;
            }
            case "STYLE":
            {
                var st = Style(Str(g, 2));
                foreach (var (c, v) in g)
                    if (c == 40) st.Height = Num(v);
                    else if (c == 3) st.Filename = v;
                break;
            }
        }
    }

    private Entity? Build(string type, List<(int C, string V)> g)
    {
        Entity? e = type switch
        {
            "LINE" => new Line(),
            "CIRCLE" => new Circle(),
            "ARC" => new Arc(),
            "LWPOLYLINE" => new LwPolyline(),
            "TEXT" => new TextEntity(),
            "ATTRIB" => new AttributeEntity(),
            "MTEXT" => new MText(),
            "INSERT" => new Insert(),
            _ => null,
        };
        if (e is null) return null;
        var last = new Dictionary<int, string>();
        var mtext = new StringBuilder();
        foreach (var (c, v) in g)
        {
            last[c] = v;
            switch (c)
            {
                case 8: e.Layer = Layer(v); break;
                case 62: e.Color = new((short)Int(v)); break;
                case 420: e.Color = TrueColor(v); break;
                case 6: e.LineType = LineType(v); break;
                case 48: e.LineTypeScale = Num(v); break;
                case 370: e.LineWeight = (LineWeightType)Int(v); break;
                case 60: e.IsInvisible = Int(v) == 1; break;
                case 3: mtext.Append(v); break;   // MTEXT text ahead of the last chunk (1)
            }
            // Each 10 starts a polyline vertex; its 20 and 40/41/42 follow it.
            if (e is LwPolyline lw && (c == 10 || lw.Vertices.Count > 0))
            {
                if (c == 10) lw.Vertices.Add(new() { Location = new(Num(v), 0) });
                var vx = lw.Vertices[^1];
                switch (c)
                {
                    case 20: vx.Location = vx.Location with { Y = Num(v) }; break;
                    case 40: vx.StartWidth = Num(v); break;
                    case 41: vx.EndWidth = Num(v); break;
                    case 42: vx.Bulge = Num(v); break;
                }
            }
        }
        var p = Points(g);
        double D(int c, double def = 0) => last.TryGetValue(c, out var v) ? Num(v) : def;
        int I(int c) => last.TryGetValue(c, out var v) ? Int(v) : 0;
        // Angles (50, 51) are written in degrees; the renderer works in radians.
        double Rad(int c) => D(c) * Math.PI / 180;
        if (p.TryGetValue(210, out var n)) e.Normal = n;
        switch (e)
        {
            case Line l: l.StartPoint = p.GetValueOrDefault(10); l.EndPoint = p.GetValueOrDefault(11); break;
            case Circle ci:
                ci.Center = p.GetValueOrDefault(10);
                ci.Radius = D(40);
                if (ci is Arc a) { a.StartAngle = Rad(50); a.EndAngle = Rad(51); }
                break;
            case LwPolyline lw: lw.IsClosed = (I(70) & 1) != 0; lw.ConstantWidth = D(43); break;
            case TextEntity t:
                t.Value = last.GetValueOrDefault(1, "");
                t.InsertPoint = p.GetValueOrDefault(10);
                t.AlignmentPoint = p.GetValueOrDefault(11);
                t.Height = D(40);
                t.Rotation = Rad(50);
                t.WidthFactor = D(41, 1);
                if (last.TryGetValue(7, out var ts)) t.Style = Style(ts);
                t.HorizontalAlignment = (TextHorizontalAlignment)I(72);
                // An ATTRIB keeps its vertical alignment in 74 (73 is its field length).
                t.VerticalAlignment = (TextVerticalAlignmentType)I(t is AttributeEntity ? 74 : 73);
                if (t is AttributeEntity at) at.Flags = (AttributeFlags)(I(70) & 1);
                break;
            case MText m:
                m.Value = mtext + last.GetValueOrDefault(1, "");
                m.InsertPoint = p.GetValueOrDefault(10);
                m.AlignmentPoint = p.GetValueOrDefault(11);
                m.Height = D(40);
                m.RectangleWidth = D(41);
                m.Rotation = Rad(50);
                m.LineSpacing = D(44, 1);
                m.AttachmentPoint = (AttachmentPointType)Math.Max(1, I(71));
                if (last.TryGetValue(7, out var ms)) m.Style = Style(ms);
                break;
            case Insert ins:
                ins.Block = Block(last.GetValueOrDefault(2, ""));
                ins.InsertPoint = p.GetValueOrDefault(10);
                ins.XScale = D(41, 1);
                ins.YScale = D(42, 1);
                ins.Rotation = Rad(50);
                ins.ColumnCount = Math.Max(1, I(70));
                ins.RowCount = Math.Max(1, I(71));
                ins.ColumnSpacing = D(44);
                ins.RowSpacing = D(45);
                break;
        }
        return e;
    }

    /// <summary>The record's points by their X code (10..18, 210); the last value of a code wins.</summary>
    private static Dictionary<int, XYZ> Points(List<(int C, string V)> g)
    {
        var p = new Dictionary<int, XYZ>();
        foreach (var (c, v) in g)
        {
            int key, axis;
            if (c is >= 10 and <= 38) (key, axis) = (10 + c % 10, c / 10 - 1);
            else if (c is 210 or 220 or 230) (key, axis) = (210, c / 10 - 21);
            else continue;
            var q = p.GetValueOrDefault(key);
            var x = Num(v);
            p[key] = axis == 0 ? q with { X = x } : axis == 1 ? q with { Y = x } : q with { Z = x };
        }
        return p;
    }

    private Layer Layer(string name) => Get(_layers, name, n => new Layer(n));
    private LineType LineType(string name) => Get(_lineTypes, name, n => new LineType(n));
    private TextStyle Style(string name) => Get(_styles, name, n => new TextStyle(n));
    private BlockRecord Block(string name) => Get(_blocks, name, _ => new BlockRecord());

    // Tables and blocks may be named before they are defined; the definition fills the same object.
    private static T Get<T>(Dictionary<string, T> d, string name, Func<string, T> make)
    {
        if (!d.TryGetValue(name, out var t)) d[name] = t = make(name);
        return t;
    }

    private static string Str(List<(int C, string V)> g, int code)
    {
        foreach (var (c, v) in g) if (c == code) return v;
        return "";
    }

    private static double Num(string v) => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture);
    private static int Int(string v) => (int)Num(v);

    private static Color TrueColor(string v)
    {
        var rgb = Int(v);
        return new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}

/// <summary>Binary DWG is a CAD system's own format that no served package reads; the stand-in refuses it.</summary>
public sealed class DwgReader(string path) : IDisposable
{
    public CadDocument Read() => throw new NotSupportedException(
        $"{Path.GetFileName(path)} is a binary DWG drawing, which is not read. Save it as DXF in the CAD program and open the .dxf file.");

    public void Dispose() { }
}
