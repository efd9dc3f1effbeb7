/*
 * In-memory PDF object model: null, boolean, number, string, name, array, dictionary, stream and
 * indirect-reference values all derive from PdfObj, whose ToString hands the object to
 * PdfWriter.Serialize. PdfDict keeps its entries in insertion order in a list, and PdfStream is a
 * dictionary with a raw byte payload added. Names and references override Equals and GetHashCode
 * to compare by value, so they can serve as hash keys.
 */
namespace PrileLia.Core.Objects;

/// <summary>Base COS object. Indirect objects are referenced by number.</summary>
public abstract class PdfObj { public override string ToString() { var sb = new System.Text.StringBuilder(); PdfWriter.Serialize(this, sb, null, null); return sb.ToString(); } }

public sealed class PdfNull : PdfObj { public static readonly PdfNull Value = new(); public PdfNull() { } }
public sealed class PdfBool : PdfObj { public bool Value { get; } public PdfBool(bool v) => Value = v; }
public sealed class PdfNum : PdfObj
{
	public double Value { get; }
	public bool IsInt { get; }
	public PdfNum(double v, bool isInt) { Value = v; IsInt = isInt; }
	/// <summary>
	/// The long overload marks the number as an integer, while the double overload marks it as real
	/// even for whole values such as 2.0.
	/// </summary>
	public PdfNum(long v) { Value = v; IsInt = true; }
	public PdfNum(double v) { Value = v; IsInt = false; }
	/// <summary>
	/// The cast truncates toward zero, so 3.9 gives 3 and -3.9 gives -3.
	/// </summary>
	public long Long => (long)Value;
}
public sealed class PdfStr : PdfObj
{
	public byte[] Bytes { get; set; }
	public bool Hex { get; }
	public PdfStr(byte[] bytes, bool hex = false) { Bytes = bytes; Hex = hex; }
	/// <summary>Ink-ready: ASCII text literal, or UTF-16BE hex when needed.</summary>
	public static PdfStr Text(string s)
	{
		// Only printable ASCII (space through '~') stays a literal string; anything else, such as
		// a tab or "é", becomes hex UTF-16BE with the FE FF byte order mark that AsText checks
		// for.
		if (s.All(c => c >= ' ' && c < 127)) return new PdfStr(System.Text.Encoding.ASCII.GetBytes(s), false);
		var b = new List<byte> { 0xFE, 0xFF };
		b.AddRange(System.Text.Encoding.BigEndianUnicode.GetBytes(s));
		return new PdfStr(b.ToArray(), true);
	}
	/// <summary>Reads a PDF text string: BOM-marked text → Unicode, else Latin-1.</summary>
	public string AsText() =>
		Bytes.Length >= 2 && Bytes[0] == 0xFE && Bytes[1] == 0xFF ? System.Text.Encoding.BigEndianUnicode.GetString(Bytes, 2, Bytes.Length - 2)
		: Bytes.Length >= 3 && Bytes[0] == 0xEF && Bytes[1] == 0xBB && Bytes[2] == 0xBF ? System.Text.Encoding.UTF8.GetString(Bytes, 3, Bytes.Length - 3)
		: System.Text.Encoding.Latin1.GetString(Bytes);
}
public sealed class PdfName : PdfObj
{
	public string Name { get; }
	public PdfName(string name) => Name = name;
	public override bool Equals(object? obj) => obj is PdfName o && o.Name == Name;
	public override int GetHashCode() => Name.GetHashCode();
}
public sealed class PdfArray : PdfObj
{
	public List<PdfObj> Items { get; } = new();
	public PdfObj this[int i] => Items[i];
	public int Count => Items.Count;
	public PdfArray() { }
	public PdfArray(IEnumerable<PdfObj> items) => Items.AddRange(items);
}
public class PdfDict : PdfObj
{
	// Ordered: incremental saves and digests depend on deterministic key order.
	private readonly List<KeyValuePair<string, PdfObj>> _items = new();
	public IEnumerable<KeyValuePair<string, PdfObj>> Items => _items;
	public int Count => _items.Count;

	public PdfObj? this[string key]
	{
		// A linear scan that returns null when the key is missing.
		get { foreach (var kv in _items) if (kv.Key == key) return kv.Value; return null; }
		set
		{
			int i = _items.FindIndex(kv => kv.Key == key);
			// Assigning null removes the entry, which is how Remove works; replacing an existing
			// key keeps its original position in the order.
			if (value == null) { if (i >= 0) _items.RemoveAt(i); return; }
			if (i >= 0) _items[i] = new(key, value);
			else _items.Add(new(key, value));
		}
	}
	public bool ContainsKey(string key) => _items.Any(kv => kv.Key == key);
	public void Remove(string key) => this[key] = null;

	/// <summary>/Name lookup shortcut.</summary>
	public string? NameOf(string key) => this[key] is PdfName n ? n.Name : null;
}
/// <summary>A stream: dict entries describe it, Data is the payload.</summary>
public sealed class PdfStream : PdfDict
{
	public byte[] Data { get; set; } = Array.Empty<byte>();   //payload
}
/// <summary>Indirect reference "N 0 R".</summary>
public sealed class PdfRef : PdfObj
{
	public int Num { get; }
	public int Gen { get; }
	public PdfRef(int num, int gen = 0) { Num = num; Gen = gen; }
	/// <summary>
	/// Equality uses only Num and Gen, so two separately created references to the same object are
	/// equal.
	/// </summary>
	public override bool Equals(object? obj) => obj is PdfRef r && r.Num == Num && r.Gen == Gen;
	public override int GetHashCode() => HashCode.Combine(Num, Gen);
}
