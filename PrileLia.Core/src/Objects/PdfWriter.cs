/*
 * Turns an in-memory PDF object graph into file bytes. Serialize renders one object as PDF syntax,
 * recursing into arrays and dictionaries, and can pass references through a renumbering function
 * and strings through a byte transform; WriteName and WriteString handle escaping. Write walks the
 * graph from the trailer's Root and Info, can fold identical streams, and numbers the survivors
 * from 1 in visit order. It then emits the header, the objects, an optional encryption dictionary,
 * a cross-reference table and the trailer into one memory stream. With metadata stripping or
 * encryption on, Write edits objects reached through the given file, so the caller's PdfFile
 * changes.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrileLia.Core.Objects;

/// <summary>Serializes PDF objects and writes complete, spec-exact files.</summary>
public static class PdfWriter
{
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// map returns the reference to write for each indirect reference, and null means write null.
    /// str, when given, supplies the bytes for every string, and those strings are then always
    /// written as hex.
    /// </summary>
    public static void Serialize(
        PdfObj o, StringBuilder sb,
        Func<PdfRef, PdfRef?>? map = null, Func<PdfStr, byte[]>? str = null)
    {
        switch (o)
        {
            case PdfNull:
                sb.Append("null");
                break;
            case PdfBool b:
                sb.Append(b.Value ? "true" : "false");
                break;
            case PdfNum n:
                // Integers use invariant-culture digits; every other number goes through Num.F.
                sb.Append(n.IsInt
                    ? n.Long.ToString(CultureInfo.InvariantCulture) : Num.F(n.Value));
                break;
            case PdfName nm:
                WriteName(nm.Name, sb);
                break;
            case PdfStr s:
                WriteString(
                    str != null ? str(s) : s.Bytes, s.Hex || str != null, sb);
                break;
            case PdfRef r:
                // Maps through the rewrite table. A reference that maps
                // to nothing is written as null.
                PdfRef? m = map != null ? map(r) : r;
                if (m == null)
                {
                    sb.Append("null");
                }
                else
                {
                    sb.Append(m.Num).Append(' ')
                        .Append(m.Gen).Append(" R");
                }
                break;
            case PdfArray a:
                sb.Append('[');
                for (int i = 0; i < a.Items.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(' ');
                    }
                    Serialize(a.Items[i], sb, map, str);
                }
                sb.Append(']');
                break;
            case PdfDict d:
                sb.Append("<<");
                foreach (var kv in d.Items)
                {
                    // Entries are written back to back with no separator; the next key's leading
                    // slash delimits the previous value.
                    WriteName(kv.Key, sb);
                    sb.Append(' ');
                    Serialize(kv.Value, sb, map, str);
                }
                sb.Append(">>");
                break;
        }
    }

    /// <summary>
    /// Encodes the name as UTF-8 and writes each byte outside 0x21..0x7E, each '#' and each byte
    /// PdfParser.IsDelimiter accepts as # plus two uppercase hex digits, so "A B" becomes /A#20B.
    /// </summary>
    private static void WriteName(string name, StringBuilder sb)
    {
        sb.Append('/');
        foreach (byte b in Encoding.UTF8.GetBytes(name))
        {
            if (b < 0x21 || b > 0x7E || b == '#' || PdfParser.IsDelimiter(b))
            {
                sb.Append('#').Append(b.ToString("X2"));
            }
            else
            {
                sb.Append((char)b);
            }
        }
    }

    /// <summary>
    /// Uses hex when asked, or when any byte is outside printable ASCII 32..126, so control and
    /// high bytes never appear raw. Otherwise it writes a literal string that escapes parentheses
    /// and backslash, so a(b becomes (a\(b). An empty array gives () or &lt;&gt;.
    /// </summary>
    private static void WriteString(byte[] bytes, bool hex, StringBuilder sb)
    {
        if (hex || bytes.Any(x => x < 32 || x > 126))
        {
            sb.Append('<');
            foreach (byte x in bytes)
            {
                sb.Append(x.ToString("X2"));
            }
            sb.Append('>');
            return;
        }
        sb.Append('(');
        foreach (byte x in bytes)
        {
            if (x is (byte)'(' or (byte)')' or (byte)'\\')
            {
                sb.Append('\\');
            }
            sb.Append((char)x);
        }
        sb.Append(')');
    }

    /// <summary>
    /// Writes <paramref name="file"/> to a complete PDF: reachable objects
    /// renumbered gaplessly, fresh trailer and a single classic cross-
    /// reference table.
    /// </summary>
    public static byte[] Write(PdfFile file, RewriteOptions? options = null)
    {
        options ??= new RewriteOptions();
        var trailer = file.Trailer;

        // Optional housekeeping: drop the document metadata and the
        // page thumbnails.
        if (options.StripMetadata)
        {
            file.Root.Remove("Metadata");
            foreach (var (_, pg) in file.Pages())
            {
                pg.Remove("Thumb");
            }
        }

        // ---- reachability
        var order = new List<int>();
        var seen = new HashSet<int>();
        var queue = new Queue<PdfObj>();
        void Enqueue(PdfObj? o) { if (o != null) { queue.Enqueue(o); } }
        // order records each reachable object number once, in breadth-first first-visit order.
        // That order later fixes both the new numbers and the output sequence.
        Enqueue(trailer["Root"]); Enqueue(trailer["Info"]);
        while (queue.Count > 0)
        {
            var o = queue.Dequeue();
            switch (o)
            {
                case PdfRef r:
                    // The number is marked seen before the lookup, so a reference to a missing
                    // object is tried once and kept out of order; such references later serialize
                    // as null through remap.
                    if (!seen.Add(r.Num) || !file.Objects.TryGetValue(r.Num, out var t))
                    {
                        break;
                    }
                    order.Add(r.Num);
                    queue.Enqueue(t);
                    break;
                case PdfArray a:
                    foreach (var i in a.Items)
                    {
                        queue.Enqueue(i);
                    }
                    break;
                case PdfDict d:
                    foreach (var kv in d.Items)
                    {
                        queue.Enqueue(kv.Value);
                    }
                    break;
            }
        }

        // ---- duplicate-stream merging. Streams with the same dictionary
        // (apart from /Length) and the same data are written once and
        // the rest point at that copy.
        var canonical = new Dictionary<int, int>();
        // canonical maps the old number of a duplicate stream to the old number of the first copy
        // met in order; only duplicates appear as keys.
        if (options.MergeDuplicateStreams)
        {
            var seenStreams = new Dictionary<string, int>();
            foreach (int num in order)
            {
                if (file.Objects[num] is not PdfStream s)
                {
                    continue;
                }
                var d = new PdfDict();
                foreach (var kv in s.Items)
                {
                    if (kv.Key != "Length")
                    {
                        d[kv.Key] = kv.Value;
                    }
                }
                // The key is SHA-256 over the Latin-1 text of the dictionary without Length,
                // followed by the raw data, so a differing Length alone does not prevent a merge.
                string key = Convert.ToHexString(SHA256.HashData(
                    Latin1.GetBytes(d.ToString()).Concat(s.Data).ToArray()));
                if (seenStreams.TryGetValue(key, out int other))
                {
                    canonical[num] = other;
                }
                else
                {
                    seenStreams[key] = num;
                }
            }
        }

        // ---- renumbering, densely 1..n
        var newNum = new Dictionary<int, int>();
        foreach (int num in order)
        {
            // Non-duplicates get 1, 2, 3 and so on in visit order; if streams 4 and 9 are
            // identical, 9 gets no number and its references go to the new number of 4.
            if (!canonical.ContainsKey(num))
            {
                newNum[num] = newNum.Count + 1;
            }
        }

        var enc = options.Encryption;

        // The encryption dictionary, if any, takes the next number.
        int size = newNum.Count;
        int extra = 0;
        if (enc != null)
        {
            // size becomes the highest object number; with encryption the dictionary takes count +
            // 1, and extra records that number.
            extra = size = size + 1;
        }

        // Encrypted output is always written as version 1.7.
        string version = enc != null
            ? "1.7"
            : (file.Version.Length == 3 ? file.Version : "1.7");

        using var ms = new MemoryStream();
        // Text is written as Latin-1, so each character below 256 becomes exactly one byte, and
        // ms.Position stays equal to the byte offsets recorded for the cross-reference table.
        Action<string> raw = s =>
        {
            byte[] b = Latin1.GetBytes(s);
            ms.Write(b, 0, b.Length);
        };

        // The header marks this writer version in effect, which
        // makes the extension-level declaration below legitimate.
        raw(enc != null ? "%PDF-1.7\n" : $"%PDF-{version}\n");
        // High-bit bytes in a comment mark the file as binary.
        ms.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

        // Indexed by new object number; slot 0 stays unused because entry 0 is the free entry.
        var offsets = new long[size + 1];

        // Encryption is declared as the ADBE extension level 8 on top
        // of base version 1.7.
        if (enc != null)
        {
            var cat = new PdfDict();
            cat["BaseVersion"] = new PdfName("1.7");
            cat["ExtensionLevel"] = new PdfNum(8);
            var ext = new PdfDict();
            ext["ADBE"] = cat;
            // Set before any object is serialized, so the catalog is written with this entry.
            file.Root["Extensions"] = ext;
        }

        // remap first redirects a duplicate to its first copy, then translates the old number to
        // the new one. Numbers that never got one, because the object was unreachable or missing,
        // come back null and print as null.
        PdfRef? remap(PdfRef r)
        {
            int c = canonical.TryGetValue(r.Num, out int c2) ? c2 : r.Num;
            return newNum.TryGetValue(c, out int n) ? new PdfRef(n, 0) : null;
        }

        // ---- objects
        foreach (int num in order)
        {
            if (canonical.ContainsKey(num))
            {
                continue;
            }
            int n = newNum[num];
            var obj = file.Objects[num];
            // The offset is taken before the "n 0 obj" header, which is where the cross-reference
            // entry must point.
            offsets[n] = ms.Position;

            Func<PdfStr, byte[]>? crypt;
            // Strings inside objects are passed through EncryptBytes and, because str is then set,
            // written as hex.
            crypt = enc == null ? null : s => enc.EncryptBytes(s.Bytes);

            var body = new StringBuilder();
            body.Append(n).Append(" 0 obj\n");
            if (obj is PdfStream s)
            {
                byte[] data = s.Data;
                // A fresh dictionary, so the Filter, DecodeParms and Length changes below stay out
                // of the source stream object.
                var d = new PdfDict();
                foreach (var kv in s.Items)
                {
                    d[kv.Key] = kv.Value;
                }
                bool meta = s.NameOf("Type") == "Metadata";
                // Optional repacking: unfiltered streams other than
                // metadata are deflated when that makes them smaller.
                if (options.CompressStreams && d["Filter"] == null && !meta && data.Length > 32)
                {
                    byte[] z = PdfFile.Deflate(data);
                    // Deflated data is kept only when it is strictly shorter than the original.
                    if (z.Length < data.Length)
                    {
                        data = z;
                        d["Filter"] = new PdfName("FlateDecode");
                        d.Remove("DecodeParms");
                    }
                }
                if (enc != null)
                {
                    // Encryption comes after compression, and Length is set from the final bytes,
                    // so it always matches the bytes written.
                    data = enc.EncryptBytes(data);
                }
                d["Length"] = new PdfNum(data.Length);
                Serialize(d, body, remap, crypt);
                body.Append("\nstream\n");
                raw(body.ToString());
                // Stream data goes to the stream as raw bytes between the text parts, not through
                // the Latin-1 conversion.
                ms.Write(data, 0, data.Length);
                raw("\nendstream\nendobj\n");
            }
            else
            {
                Serialize(obj, body, remap, crypt);
                body.Append("\nendobj\n");
                raw(body.ToString());
            }
        }

        if (enc != null)
        {
            offsets[extra] = ms.Position;
            var ed = new StringBuilder();
            ed.Append(extra).Append(" 0 obj\n");
            // The encryption dictionary is serialized with no remap and no string transform, so
            // its strings are not encrypted and its references are written as they stand.
            Serialize(enc.Dictionary, ed, null, null);
            ed.Append("\nendobj\n");
            raw(ed.ToString());
        }

        // ---- single fresh cross-reference table and trailer
        long xref = ms.Position;
        var sb = new StringBuilder();
        // One subsection starting at 0 covers size + 1 entries. Each entry is exactly 20 bytes: a
        // ten-digit offset, a five-digit generation, the type letter, then CR LF.
        sb.Append("xref\n0 ").Append(size + 1).Append('\n');
        sb.Append("0000000000 65535 f\r\n");
        for (int n = 1; n <= size; n++)
        {
            sb.Append(offsets[n].ToString("D10")).Append(" 00000 n\r\n");
        }

        var tr = new PdfDict();
        tr["Size"] = new PdfNum(size + 1);
        // The cast requires the trailer's Root to be an indirect reference and throws otherwise.
        tr["Root"] = remap((PdfRef)trailer["Root"]!);
        // Info is written only when its object was reachable and received a new number.
        if (trailer["Info"] is PdfRef info
            && newNum.ContainsKey(info.Num))
        {
            tr["Info"] = remap(info);
        }
        if (enc != null)
        {
            tr["Encrypt"] = new PdfRef(extra, 0);
            // With encryption the identifier comes from the encryption object, not from the source
            // trailer.
            tr["ID"] = enc.IdArray;
        }
        // Otherwise the source identifier is kept, or a fresh random
        // one is made when the source has none.
        else if (trailer["ID"] is PdfArray id)
        {
            tr["ID"] = id;
        }
        else
        {
            tr["ID"] = NewId();
        }
        sb.Append("trailer\n");
        Serialize(tr, sb, null, null);
        // startxref gives the byte offset of the xref keyword that was recorded above.
        sb.Append("\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        raw(sb.ToString());

        return ms.ToArray();
    }

    /// <summary>
    /// A fresh genuine random 128-bit file identifier, hexadecimal.
    /// </summary>
    public static PdfArray NewId()
    {
        // The same 16 random bytes fill both identifier entries, each written as a hex string.
        byte[] id = RandomNumberGenerator.GetBytes(16);
        return new PdfArray(new PdfObj[]
        {
            new PdfStr(id, true), new PdfStr(id, true)
        });
    }
}
