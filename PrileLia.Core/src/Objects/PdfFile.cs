namespace PrileLia.Core.Objects;

/// <summary>
/// An in-memory model of a PDF document: every indirect object, the trailer, and the version.
/// </summary>
public sealed class PdfFile
{
    /// <summary>All indirect objects by object number.</summary>
    public Dictionary<int, PdfObj> Objects { get; } = new();

    /// <summary>The trailer dictionary; holds /Root, /Info and /ID.</summary>
    public PdfDict Trailer { get; set; } = new();

    public string Version { get; set; } = "1.7";

    /// <summary>The untouched source bytes.</summary>
    public byte[] Original { get; init; } = [];

    /// <summary>Resolves an indirect reference to its object; passes anything else through.</summary>
    public PdfObj Resolve(PdfObj o, int depth = 0)
    {
        // Follows a chain of references. A missing target becomes PdfNull rather than an
        // exception.
        while (o is PdfRef r)
        {
            // Stops after 32 hops so that a reference cycle cannot loop forever. The reference
            // reached at that point is returned unresolved.
            if (depth++ >= 32) break;
            o = Objects.TryGetValue(r.Num, out var v) ? v : PdfNull.Value;
        }
        return o;
    }

    public PdfDict? Dict(PdfObj o) => Resolve(o) as PdfDict;
    public PdfArray? Array(PdfObj o) => Resolve(o) as PdfArray;

    /// <summary>The catalog dictionary.</summary>
    public PdfDict Root => Dict(Trailer["Root"]) ?? throw new FormatException("The document has no catalog.");

    /// <summary>The next free object number.</summary>
    public int NextNumber() => (Objects.Count == 0 ? 0 : Objects.Keys.Max()) + 1;

    /// <summary>Adds a new indirect object and returns a reference to it.</summary>
    public PdfRef Add(PdfObj o)
    {
        // Object numbers are one past the highest key, so keys {1, 5} give 6. Gaps are never
        // filled, and the generation is always 0.
        int n = NextNumber();
        Objects[n] = o;
        return new PdfRef(n, 0);
    }

    /// <summary>Every leaf page with its reference, in document order.</summary>
    public List<(PdfRef Ref, PdfDict Page)> Pages()
    {
        var list = new List<(PdfRef, PdfDict)>();
        // Object numbers already visited. A Kids cycle, or a node listed twice, is walked only
        // once.
        var seen = new HashSet<int>();
        void Walk(PdfObj node, int depth)
        {
            // Bounds recursion on very deep or malformed page trees.
            if (depth > 64) return;
            PdfRef? r = node as PdfRef;
            if (r != null && !seen.Add(r.Num)) return;
            var d = Dict(node);
            if (d == null) return;
            string? type = d.NameOf("Type");
            // A node without /Type counts as a page only when it has no Kids. Untyped intermediate
            // nodes are still descended into.
            if (type == "Page" || (type == null && !d.ContainsKey("Kids")))
                list.Add((r!, d));
            else if (Array(d["Kids"]) is { } kids)
                foreach (var k in kids.Items) Walk(k, depth + 1);
        }
        Walk(Root["Pages"], 0);
        return list;
    }

    /// <summary>
    /// Applies a stream's filters to its data. Only flate is supported; any other filter in the
    /// chain throws <see cref="NotSupportedException"/>.
    /// </summary>
    public static byte[] Decode(PdfStream s, PdfFile? file = null)
    {
        var filters = new List<string>();
        // The filter entry may itself be a reference. Without a file it is taken as it stands.
        var f = file?.Resolve(s["Filter"]) ?? s["Filter"];
        if (f is PdfName n) filters.Add(n.Name);
        else if (f is PdfArray a) filters.AddRange(a.Items.OfType<PdfName>().Select(x => x.Name));
        byte[] data = s.Data;
        // Filters run in array order, each one on the previous filter's output.
        foreach (var filter in filters)
        {
            data = filter switch
            {
                "FlateDecode" or "Fl" => Inflate(data),
                _ => throw new NotSupportedException($"Filter {filter} is not supported here.")
            };
        }
        return data;
    }

    /// <summary>Inflates zlib data, keeping what was decoded when the tail is damaged.</summary>
    public static byte[] Inflate(byte[] data)
    {
        using var inp = new MemoryStream(data);
        using var z = new System.IO.Compression.ZLibStream(inp, System.IO.Compression.CompressionMode.Decompress);
        using var outp = new MemoryStream();
        // Partial output is kept only when something was decoded. Corrupt data that yields nothing
        // still throws.
        try { z.CopyTo(outp); }
        catch (InvalidDataException) when (outp.Length > 0) { /* truncated tail; keep what we have */ }
        return outp.ToArray();
    }

    /// <summary>zlib at the strongest level .NET offers.</summary>
    public static byte[] Deflate(byte[] data)
    {
        using var outp = new MemoryStream();
        // leaveOpen keeps outp readable after the zlib stream is disposed. Disposing first is what
        // writes the final block and checksum before ToArray.
        using (var z = new System.IO.Compression.ZLibStream(
            outp, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(data, 0, data.Length);
        return outp.ToArray();
    }
}
