/*
 * Turns raw PDF bytes into a PdfFile without trusting the cross-reference table: Parse scans
 * forward for standalone "obj" and "trailer" keywords, checks each "num gen obj" header by walking
 * backwards, and reads each body with the nested Lexer. Stream bodies take their bytes from a
 * verified /Length or from the nearest end marker. A later body for the same number replaces an
 * earlier one. After the scan, indirect lengths are resolved, object streams are unpacked, and the
 * trailers and XRef stream dictionaries are merged. When none of them names /Root, the catalog is
 * searched for among the objects.
 */
using System.Globalization;
using System.Text;

namespace PrileLia.Core.Objects;

/// <summary>
/// Reads a PDF into a <see cref="PdfFile"/> by scanning the body for <c>obj</c> markers and
/// trailers, which is what makes slightly damaged files still open. Object streams are expanded
/// here as well.
/// </summary>
public static class PdfParser
{
    public static PdfFile Parse(byte[] data)
    {
        // Original keeps the whole input so callers can reach the unparsed bytes later.
        var file = new PdfFile { Original = data };
        // One lexer is shared by every read in the scan; each step sets Pos before reading.
        var lex = new Lexer(data);

        file.Version = ReadVersion(data);

        // Offset of each object; a body found later in the file replaces an earlier one.
        var positions = new Dictionary<int, long>();
        // Streams whose direct /Length could not be confirmed and whose /Length is a reference,
        // kept so they can be cut again once every object is known.
        var streamLengths = new List<(PdfStream S, int LenObj, int DataAt)>();
        PdfDict? trailer = null;
        var trailerDicts = new List<PdfDict>();

        int p = 0;
        // Each pass handles whichever of the two keywords comes first and moves p past it, so the
        // scan always moves forward.
        while (p < data.Length)
        {
            int objAt = IndexOfToken(data, "obj", p);
            int trAt = IndexOfToken(data, "trailer", p);
            if (objAt < 0 && trAt < 0) break;

            if (trAt >= 0 && (objAt < 0 || trAt < objAt))
            {
                // Seven is the length of "trailer"; the dictionary that follows is read, and
                // anything that is not a dictionary is ignored.
                lex.Pos = trAt + 7;
                try { if (lex.ReadObject() is PdfDict td) trailerDicts.Add(td); }
                catch (FormatException) { }
                // Math.Max keeps p moving even when the read failed before moving Pos.
                p = Math.Max(lex.Pos, trAt + 7);
                continue;
            }

            // "N G obj": walk back over whitespace, then the generation, then the number.
            if (!TryReadHeader(data, objAt, out int num, out int gen, out int start))
            { p = objAt + 3; continue; }

            // Reading starts just past "obj", so the header numbers are never read as an object or
            // reference.
            lex.Pos = objAt + 3;
            try
            {
                PdfObj value = lex.ReadObject();
                int headerEnd = lex.Pos;
                lex.SkipWhitespace();
                if (value is PdfDict dict && lex.PeekKeyword("stream"))
                {
                    // Six skips "stream"; then an optional CR and an optional LF are skipped, so
                    // CRLF, LF and CR line endings all leave dataAt on the first data byte.
                    lex.Pos += 6;
                    if (lex.Pos < data.Length && data[lex.Pos] == '\r') lex.Pos++;
                    if (lex.Pos < data.Length && data[lex.Pos] == '\n') lex.Pos++;
                    int dataAt = lex.Pos;

                    var stream = new PdfStream();
                    // The stream copies every dictionary entry, so /Filter, /Type and the rest are
                    // kept on it.
                    foreach (var kv in dict.Items) stream[kv.Key] = kv.Value;

                    int len = -1;
                    // The stated length is trusted only when the end marker really follows it:
                    // with dataAt 100 and /Length 50, EndstreamFollows must find "endstream" at
                    // byte 150 after at most four bytes of CR, LF or space.
                    if (dict["Length"] is PdfNum n && n.IsInt && n.Long >= 0 && dataAt + n.Long <= data.Length
                        && EndstreamFollows(data, dataAt + (int)n.Long))
                        len = dataAt + (int)n.Long;
                    if (len < 0)
                    {
                        // A reference length cannot be resolved yet, so the stream is recorded for
                        // the pass after the scan; meanwhile the body is cut at the end marker.
                        if (dict["Length"] is PdfRef lenRef) streamLengths.Add((stream, lenRef.Num, dataAt));
                        len = FindEndstream(data, dataAt);
                    }
                    stream.Data = data.AsSpan(dataAt, Math.Max(0, len - dataAt)).ToArray();
                    value = stream;

                    // Resuming after the end marker keeps stream bytes from being scanned for
                    // "obj" or "trailer" keywords.
                    int es = IndexOf(data, "endstream", len);
                    lex.Pos = es >= 0 ? es + 9 : len;
                }
                else
                    lex.Pos = headerEnd;

                // An earlier or equal offset gives way, so when the same number appears twice the
                // body further into the file wins, as an incremental update would have it.
                if (!positions.TryGetValue(num, out long prevPos) || prevPos <= objAt)
                { file.Objects[num] = value; positions[num] = objAt; }
                // Cross-reference stream dictionaries carry trailer keys too, so they join the
                // trailer sources.
                if (value is PdfDict sd && sd.NameOf("Type") == "XRef") trailerDicts.Add(sd);

                lex.SkipWhitespace();
                if (lex.PeekKeyword("endobj")) lex.Pos += 6;
                p = Math.Max(lex.Pos, objAt + 3);
            }
            catch (FormatException)
            {
                // A body that cannot be read is dropped; scanning goes on just past this "obj".
                p = objAt + 3;
            }
        }

        // Stream bodies whose /Length we could not verify take their length from the object the
        // dictionary points at, when that object can be found in the finished map.
        foreach (var (stream, lenObj, dataAt) in streamLengths)
            if (file.Objects.TryGetValue(lenObj, out var v) && v is PdfNum n && n.IsInt && n.Long >= 0 && dataAt + n.Long <= data.Length)
                stream.Data = data.AsSpan(dataAt, (int)n.Long).ToArray();

        // Expansion needs the final map and the offsets, because a packed object must not override
        // a plain body written later.
        ExpandObjectStreams(file, positions);

        // The trailer dictionary, merged from every cross-reference section and trailer seen.
        foreach (var t in trailerDicts)
        {
            // Dictionaries are merged in the order they were found, so a later section overrides
            // an earlier one, and only the four keys named below are copied.
            trailer ??= new PdfDict();
            foreach (var kv in t.Items)
                if (kv.Key is "Root" or "Info" or "ID" or "Encrypt")
                    trailer[kv.Key] = kv.Value;
        }
        // A file with no trailer at all still gets an empty dictionary, which the catalog search
        // can fill in.
        trailer ??= new PdfDict();

        // No usable trailer at all: recover it by finding the catalog among the objects.
        if (trailer["Root"] == null)
        {
            // Fallback: the first catalog dictionary found among the objects becomes /Root.
            foreach (var (n, o) in file.Objects)
                if (o is PdfDict d && d.NameOf("Type") == "Catalog") { trailer["Root"] = new PdfRef(n, 0); break; }
        }
        file.Trailer = trailer;

        // The check runs after the merge, so an /Encrypt entry from any trailer or XRef stream
        // stops the parse.
        if (trailer["Encrypt"] != null)
            throw new NotSupportedException("Encrypted files must be decrypted first.");

        return file;
    }

    /// <summary>
    /// Pulls the packed objects out of every object stream and records them as ordinary objects.
    /// </summary>
    private static void ExpandObjectStreams(PdfFile file, Dictionary<int, long> positions)
    {
        // ToList takes a snapshot, because the loop adds packed objects and removes containers
        // while it runs.
        foreach (var (num, obj) in file.Objects.ToList())
        {
            // Only streams typed ObjStm are expanded, and a container whose filters cannot be
            // decoded is left as it is.
            if (obj is not PdfStream s || s.NameOf("Type") != "ObjStm") continue;
            byte[] dec;
            try { dec = PdfFile.Decode(s, file); }
            catch { continue; }

            // A missing or non-numeric /N or /First counts as 0, so no entries are read.
            int n = (int)((file.Resolve(s["N"]) as PdfNum)?.Long ?? 0);
            int first = (int)((file.Resolve(s["First"]) as PdfNum)?.Long ?? 0);
            var lex = new Lexer(dec);
            var starts = new List<(int Num, int Off)>();
            try
            {
                // The decoded data begins with N pairs of object number and offset; the list stops
                // at the first entry that is not a pair of numbers.
                for (int i = 0; i < n; i++)
                {
                    if (lex.ReadObject() is not PdfNum a || lex.ReadObject() is not PdfNum b) break;
                    starts.Add(((int)a.Long, (int)b.Long));
                }
            }
            catch (FormatException) { continue; }
            // A packed object yields to a plain body of the same number written after the container.
            long holderPos = positions.TryGetValue(num, out var hp) ? hp : 0;
            // Each offset is measured from /First, so with First 40 and offset 12 the object is
            // read at byte 52 of the decoded data.
            foreach (var (onum, off) in starts)
            {
                // A plain body found after the container keeps its place; the packed copy is
                // skipped.
                if (positions.TryGetValue(onum, out long op) && op > holderPos) continue;
                if (first < 0 || off < 0 || (long)first + off >= dec.Length) continue;
                try
                {
                    lex.Pos = first + off;
                    file.Objects[onum] = lex.ReadObject();
                    // The packed object is given the container's offset so later comparisons treat
                    // it as if it sat there.
                    positions[onum] = holderPos;
                }
                catch (FormatException) { /* damaged entry; skip it */ }
            }
            // The container itself is dropped once its objects are out, even when some entries
            // were skipped.
            file.Objects.Remove(num);
        }
    }

    private static string ReadVersion(byte[] data)
    {
        int at = IndexOf(data, "%PDF-", 0);
        // Reads the three characters after "%PDF-", for example "1.4"; with no header, or too few
        // bytes after it, the version is "1.7".
        return at < 0 || at + 8 > data.Length ? "1.7" : Encoding.ASCII.GetString(data, at + 5, 3);
    }

    /// <summary>Checks that the end marker follows, allowing up to four bytes of line ending or space.</summary>
    private static bool EndstreamFollows(byte[] data, int at)
    {
        int i = at;
        for (int k = 0; i < data.Length && k < 4; k++, i++)
            if (data[i] is not (10 or 13 or 32)) break;
        return Matches(data, i, "endstream");
    }

    /// <summary>
    /// Where the body ends: just before the end marker, less one trailing line ending.
    /// </summary>
    private static int FindEndstream(byte[] data, int start)
    {
        // With no end marker the body runs to the end of the data.
        int at = IndexOf(data, "endstream", start);
        if (at < 0) return data.Length;
        int end = at;
        // At most one line ending is removed, LF then CR, so "...data\r\nendstream" ends just
        // before the CR.
        if (end > start && data[end - 1] == '\n') end--;
        if (end > start && data[end - 1] == '\r') end--;
        return end;
    }

    /// <summary>Confirms "num gen obj" sits exactly there, returning where the header starts.</summary>
    private static bool TryReadHeader(byte[] data, int objAt, out int num, out int gen, out int start)
    {
        // Works backwards from "obj": whitespace, generation digits, whitespace, object digits.
        // For "12 0 obj" this gives gen 0, num 12, and start on the "1".
        num = gen = 0; start = objAt;
        int i = objAt - 1;
        // At least one whitespace byte must come before "obj", so "0obj" is rejected.
        if (i < 0 || !IsWhite(data[i])) return false;
        while (i >= 0 && IsWhite(data[i])) i--;
        int genEnd = i;
        while (i >= 0 && data[i] >= '0' && data[i] <= '9') i--;
        // No digits where the generation should be means this is not a header.
        if (i == genEnd) return false;
        gen = ParseInt(data, i + 1, genEnd);
        if (i < 0 || !IsWhite(data[i])) return false;
        while (i >= 0 && IsWhite(data[i])) i--;
        int numEnd = i;
        while (i >= 0 && data[i] >= '0' && data[i] <= '9') i--;
        if (i == numEnd) return false;
        num = ParseInt(data, i + 1, numEnd);
        start = i + 1;
        // The byte before the number must not be regular, so "x12 0 obj" is rejected, and an
        // overflowed number (-1) or 0 fails the num > 0 test.
        return num > 0 && (i < 0 || !IsRegular(data[i]));
    }

    private static int ParseInt(byte[] data, int from, int toInclusive)
    {
        long v = 0;
        for (int i = from; i <= toInclusive; i++) v = v * 10 + (data[i] - '0');
        // Values past int.MaxValue come back as -1 instead of wrapping.
        return v > int.MaxValue ? -1 : (int)v;
    }

    /// <summary>Finds a keyword that stands alone rather than inside a longer word.</summary>
    private static int IndexOfToken(byte[] data, string token, int from)
    {
        for (int i = from; ; i++)
        {
            i = IndexOf(data, token, i);
            if (i < 0) return -1;
            // A match counts only when it is bounded by whitespace, a delimiter or the buffer edge
            // on both sides, so "endobj" is never taken as "obj".
            bool before = i == 0 || !IsRegular(data[i - 1]);
            bool after = i + token.Length >= data.Length || !IsRegular(data[i + token.Length]);
            if (before && after) return i;
            // Together with the loop's i++, the next search starts one token length further on.
            i += token.Length - 1;
        }
    }

    internal static int IndexOf(byte[] data, string s, int from)
    {
        if (from < 0) from = 0;
        var needle = Encoding.ASCII.GetBytes(s);
        int at = data.AsSpan(from).IndexOf(needle);
        return at < 0 ? -1 : from + at;
    }

    private static bool Matches(byte[] data, int at, string s)
    {
        if (at < 0 || at + s.Length > data.Length) return false;
        for (int i = 0; i < s.Length; i++)
            if (data[at + i] != s[i]) return false;
        return true;
    }

    /// <summary>
    /// The six PDF whitespace bytes: NUL, tab, LF, form feed, CR and space.
    /// </summary>
    internal static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    internal static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';
    /// <summary>
    /// Regular bytes are everything that can be part of a keyword, number or name.
    /// </summary>
    internal static bool IsRegular(byte b) => !IsWhite(b) && !IsDelimiter(b);

    /// <summary>Reads tokens and objects from a byte buffer.</summary>
    internal sealed class Lexer
    {
        private readonly byte[] _d;
        public int Pos;

        public Lexer(byte[] d) { _d = d; }

        public void SkipWhitespace()
        {
            while (Pos < _d.Length)
            {
                byte b = _d[Pos];
                if (IsWhite(b)) { Pos++; continue; }
                // A comment runs to the end of the line and is skipped like whitespace.
                if (b == '%') { while (Pos < _d.Length && _d[Pos] is not (10 or 13)) Pos++; continue; }
                break;
            }
        }

        /// <summary>
        /// True only when the keyword stands alone, so "streamx" does not match "stream".
        /// </summary>
        public bool PeekKeyword(string k) =>
            Matches(_d, Pos, k) && (Pos + k.Length >= _d.Length || !IsRegular(_d[Pos + k.Length]));

        /// <summary>Reads one object, including a reference that starts with a number.</summary>
        public PdfObj ReadObject()
        {
            SkipWhitespace();
            // Running out of data is a FormatException, which every caller in Parse catches.
            if (Pos >= _d.Length) throw new FormatException("Unexpected end of data.");
            byte b = _d[Pos];
            switch (b)
            {
                case (byte)'/': return ReadName();
                case (byte)'(': return ReadLiteralString();
                case (byte)'[':
                    Pos++;
                    var arr = new PdfArray();
                    while (true)
                    {
                        SkipWhitespace();
                        if (Pos >= _d.Length) throw new FormatException("Unterminated array.");
                        if (_d[Pos] == ']') { Pos++; return arr; }
                        arr.Items.Add(ReadObject());
                    }
                case (byte)'<':
                    if (Pos + 1 < _d.Length && _d[Pos + 1] == '<')
                    {
                        Pos += 2;
                        var d = new PdfDict();
                        while (true)
                        {
                            SkipWhitespace();
                            if (Pos + 1 >= _d.Length) throw new FormatException("Unterminated dictionary.");
                            // A dictionary ends only at ">>"; a single '<' that is not followed by
                            // a second one is read as a hex string instead.
                            if (_d[Pos] == '>' && _d[Pos + 1] == '>') { Pos += 2; return d; }
                            if (_d[Pos] != '/') throw new FormatException("Expected a name in a dictionary.");
                            string key = ReadName().Name;
                            PdfObj val = ReadObject();
                            // A repeated key overwrites the earlier value.
                            d[key] = val;
                        }
                    }
                    return ReadHexString();
                case (byte)'+' or (byte)'-' or (byte)'.' or >= (byte)'0' and <= (byte)'9':
                    var num = ReadNumber();
                    // A non-negative integer might start a reference, so the next two tokens are
                    // checked for "gen R".
                    if (num.IsInt && num.Value >= 0)
                    {
                        int save = Pos;
                        SkipWhitespace();
                        if (Pos < _d.Length && _d[Pos] is >= (byte)'0' and <= (byte)'9')
                        {
                            var gen = ReadNumber();
                            SkipWhitespace();
                            if (gen.IsInt && Pos < _d.Length && _d[Pos] == 'R' &&
                                (Pos + 1 >= _d.Length || !IsRegular(_d[Pos + 1])))
                            {
                                Pos++;
                                return new PdfRef((int)num.Long, (int)gen.Long);
                            }
                        }
                        // Not a reference: Pos goes back so the following numbers are read again
                        // on their own. In "[1 2 3]" the first read returns 1, and 2 and 3 follow.
                        Pos = save;
                    }
                    return num;
                default:
                    string word = ReadWord();
                    return word switch
                    {
                        "true" => new PdfBool(true),
                        "false" => new PdfBool(false),
                        "null" => PdfNull.Value,
                        _ => throw new FormatException($"Unexpected token '{word}'.")
                    };
            }
        }

        private string ReadWord()
        {
            int start = Pos;
            while (Pos < _d.Length && IsRegular(_d[Pos])) Pos++;
            // A lone byte that is not regular is consumed, so a stray ')' becomes the word ")" and
            // ends in a FormatException instead of a stalled position.
            if (Pos == start) { Pos++; return ((char)_d[start]).ToString(); }
            return Encoding.ASCII.GetString(_d, start, Pos - start);
        }

        private PdfNum ReadNumber()
        {
            int start = Pos;
            if (_d[Pos] is (byte)'+' or (byte)'-') Pos++;
            bool hasDot = false;
            while (Pos < _d.Length && (_d[Pos] is >= (byte)'0' and <= (byte)'9' || (_d[Pos] == '.' && !hasDot)))
            {
                if (_d[Pos] == '.') hasDot = true;
                Pos++;
            }
            string txt = Encoding.ASCII.GetString(_d, start, Pos - start);
            // A sign or dot with no digits is read as integer 0.
            if (txt is "+" or "-" or "." or "") return new PdfNum(0, true);
            // A leading dot gets a zero, ".5" becomes "0.5" and "-.5" becomes "-0.5"; a value
            // counts as an integer only when it has no dot.
            return new PdfNum(double.Parse(txt.StartsWith('.') ? "0" + txt : txt.Replace("-.", "-0."),
                NumberStyles.Float, CultureInfo.InvariantCulture), !hasDot);
        }

        private PdfName ReadName()
        {
            Pos++;
            var bytes = new List<byte>();
            while (Pos < _d.Length && IsRegular(_d[Pos]))
            {
                byte c = _d[Pos];
                // "#" followed by two hex digits is one byte, so "/A#20B" reads as "A B".
                if (c == '#' && Pos + 2 < _d.Length && IsHex(_d[Pos + 1]) && IsHex(_d[Pos + 2]))
                {
                    bytes.Add((byte)(HexVal(_d[Pos + 1]) * 16 + HexVal(_d[Pos + 2])));
                    Pos += 3;
                    continue;
                }
                bytes.Add(c);
                Pos++;
            }
            // The collected bytes are decoded as UTF-8.
            return new PdfName(Encoding.UTF8.GetString(bytes.ToArray()));
        }

        private PdfStr ReadLiteralString()
        {
            Pos++;
            var bytes = new List<byte>();
            // Unescaped parentheses nest; only the ')' that brings depth back to zero closes the
            // string, so "(a(b)c)" gives "a(b)c".
            int depth = 1;
            while (Pos < _d.Length)
            {
                byte c = _d[Pos++];
                if (c == '\\')
                {
                    if (Pos >= _d.Length) break;
                    byte e = _d[Pos++];
                    switch (e)
                    {
                        // A backslash before a line ending joins the lines; for CR LF both bytes
                        // are skipped.
                        case 10: continue;
                        case 13: if (Pos < _d.Length && _d[Pos] == 10) Pos++; continue;
                        case (byte)'n': bytes.Add(10); continue;
                        case (byte)'r': bytes.Add(13); continue;
                        case (byte)'t': bytes.Add(9); continue;
                        case (byte)'b': bytes.Add(8); continue;
                        case (byte)'f': bytes.Add(12); continue;
                        case >= (byte)'0' and <= (byte)'7':
                            int o = e - '0';
                            // Up to three octal digits make one byte, so "\101" gives 65; larger
                            // values are cut to their low byte.
                            for (int k = 0; k < 2 && Pos < _d.Length && _d[Pos] is >= (byte)'0' and <= (byte)'7'; k++)
                                o = o * 8 + (_d[Pos++] - '0');
                            bytes.Add((byte)o);
                            continue;
                        default: bytes.Add(e); continue;
                    }
                }
                if (c == '(') depth++;
                else if (c == ')') { depth--; if (depth == 0) break; }
                bytes.Add(c);
            }
            return new PdfStr(bytes.ToArray(), false);
        }

        private PdfStr ReadHexString()
        {
            Pos++;
            var bytes = new List<byte>();
            int hi = -1;
            while (Pos < _d.Length && _d[Pos] != '>')
            {
                byte c = _d[Pos++];
                // Non-hex bytes, whitespace included, are ignored inside the string.
                if (!IsHex(c)) continue;
                if (hi < 0) hi = HexVal(c);
                else { bytes.Add((byte)(hi * 16 + HexVal(c))); hi = -1; }
            }
            // An odd final digit is padded with zero, so "<ABC>" gives AB then C0.
            if (hi >= 0) bytes.Add((byte)(hi * 16));
            // Steps past the closing '>', or past the end when it is missing.
            Pos++;
            return new PdfStr(bytes.ToArray(), true);
        }

        private static bool IsHex(byte b) =>
            b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';
        /// <summary>
        /// OR-ing with 32 lowercases a letter, so 'B' and 'b' both give 11.
        /// </summary>
        private static int HexVal(byte b) => b > '9' ? (b | 32) - 'a' + 10 : b - '0';
    }
}
