using System.Security.Cryptography;
using System.Text;
namespace PrileLia.Core.Objects;

/// <summary>
/// PDF encryption — the Standard security handler, revision 6 (AES-256).
///
/// Needs only AES-256 (CBC/ECB) and SHA-256/384/512. No RC4, no MD5, no smart-card or
/// public-key handlers.
/// </summary>
public sealed class PdfEncryption
{
	private readonly byte[] _fileKey;          // the 32-byte key everything is encrypted with

	/// <summary>The /Encrypt dictionary, to be referenced from the trailer.</summary>
	public PdfDict Dictionary { get; }

	/// <summary>The trailer /ID array — encrypted files need SOME ID in
	/// the trailer or strict readers refuse to open them.</summary>
	public PdfArray IdArray { get; }

	/// <summary>
	/// Builds the R6 (AES-256) security handler per ISO 32000-2 §7.6.3.4 algorithms 8/10:
	/// a random 256-bit file key is wrapped twice — AES-256-CBC-NoPad under keys derived
	/// from the user password and again under keys derived from the owner password — and
	/// the declared permissions are sealed in a 16-byte AES-256-ECB /Perms block.
	/// </summary>
	public PdfEncryption(string userPassword, string ownerPassword, PdfPermissions permissions)
	{
		// An empty owner password becomes 32 random hex digits that are never returned, so owner
		// rights cannot be gained by entering an empty password.
		if (string.IsNullOrEmpty(ownerPassword)) ownerPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

		_fileKey = RandomNumberGenerator.GetBytes(32);            // the real key: random per file

		byte[] upw = Password(userPassword), opw = Password(ownerPassword);
		byte[] uvs = RandomNumberGenerator.GetBytes(8), uks = RandomNumberGenerator.GetBytes(8);
		// U is 48 bytes: a 32-byte hash, then the 8-byte validation salt and the 8-byte key salt.
		byte[] U = Concat(Hash(upw, uvs, Array.Empty<byte>()), uvs, uks);
		// The 32-byte file key is exactly two AES blocks, so no padding is needed.
		byte[] UE = AesNoPad(Hash(upw, uks, Array.Empty<byte>()), _fileKey);

		byte[] ovs = RandomNumberGenerator.GetBytes(8), oks = RandomNumberGenerator.GetBytes(8);
		// The owner hashes take the finished U as extra input, so U must be built first.
		byte[] O = Concat(Hash(opw, ovs, U), ovs, oks);
		byte[] OE = AesNoPad(Hash(opw, oks, U), _fileKey);

		// /P: -3904 = 0xFFFFF0C0, the required must-be-1 and must-be-0 bits, combined with the permission flags.
		int P = -3904 | (int)permissions;
		// The /Perms block holds P in bytes 0-3, 0xFF in bytes 4-7, 'T' (EncryptMetadata) in byte
		// 8, "adb" in bytes 9-11, and random bytes in 12-15.
		byte[] perms = new byte[16];
		BitConverter.GetBytes(P).CopyTo(perms, 0);
		perms[4] = perms[5] = perms[6] = perms[7] = 0xFF;
		perms[8] = (byte)'T'; perms[9] = (byte)'a'; perms[10] = (byte)'d'; perms[11] = (byte)'b';   //EncryptMetadata=true
		RandomNumberGenerator.GetBytes(4).CopyTo(perms, 12);
		using (Aes aes = Aes.Create()) { aes.Key = _fileKey; perms = aes.EncryptEcb(perms, PaddingMode.None); }  // /Perms is AES-256-ECB over exactly one block

		var cf = new PdfDict();
		var stdcf = new PdfDict();
		stdcf["AuthEvent"] = new PdfName("DocOpen"); stdcf["CFM"] = new PdfName("AESV3"); stdcf["Length"] = new PdfNum(32);
		cf["StdCF"] = stdcf;

		Dictionary = new PdfDict();
		Dictionary["Filter"] = new PdfName("Standard");
		Dictionary["V"] = new PdfNum(5); Dictionary["R"] = new PdfNum(6); Dictionary["Length"] = new PdfNum(256);   // R6 ⇒ /Length 256
		Dictionary["CF"] = cf; Dictionary["StmF"] = new PdfName("StdCF"); Dictionary["StrF"] = new PdfName("StdCF");
		Dictionary["O"] = new PdfStr(O, true); Dictionary["U"] = new PdfStr(U, true);
		Dictionary["OE"] = new PdfStr(OE, true); Dictionary["UE"] = new PdfStr(UE, true);
		Dictionary["Perms"] = new PdfStr(perms, true);
		Dictionary["P"] = new PdfNum(P);
		// This must agree with the 'T' written into the /Perms block.
		Dictionary["EncryptMetadata"] = new PdfBool(true);
		IdArray = PdfWriter.NewId();
	}

	/// <summary>
	/// AES-256-CBC encrypt: random 16-byte IV prefixed, PKCS7 padding — the wire format
	/// of every encrypted stream and string (IV || ciphertext).
	/// </summary>
	public byte[] EncryptBytes(byte[] data)
	{
		using Aes aes = Aes.Create();
		aes.Key = _fileKey;
		// A fresh IV per call makes equal plaintexts encrypt differently. Output is 16 bytes plus
		// the padded length, so 20 bytes of data become 48.
		byte[] iv = RandomNumberGenerator.GetBytes(16);
		byte[] ct = aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
		return Concat(iv, ct);
	}

	// ---------------- R6 algorithm internals ----------------
	private static byte[] Password(string s)
	{
		// NFKC maps equivalent forms of the same password to the same bytes, so each form opens
		// the file. Bytes past 127 are cut off.
		byte[] bytes = Encoding.UTF8.GetBytes(s.Normalize(NormalizationForm.FormKC));
		return bytes.Length > 127 ? bytes[..127] : bytes;     //UTF-8 password, capped at 127 bytes
	}

	/// <summary>R6 hardened hash (algorithm 2.B): SHA-256 seed, then at least 64 rounds of
	/// AES-128-CBC expansion rehashed with SHA-256/384/512.</summary>
	internal static byte[] Hash(byte[] password, byte[] salt, byte[] udata)
	{
		byte[] k = SHA256.HashData(Concat(password, salt, udata));
		using Aes aes = Aes.Create();
		int round = 0;
		byte[] e;
		do
		{
			byte[] k1 = Concat(password, k, udata);
			byte[] repeated = new byte[k1.Length * 64];
			for (int i = 0; i < 64; i++) k1.CopyTo(repeated, i * k1.Length);
			// K supplies two halves: the first 16 bytes are the AES-128 key and the next 16 are
			// the IV.
			aes.Key = k[..16];
			e = aes.EncryptCbc(repeated, k[16..32], PaddingMode.None);
			int sum = 0;
			// The byte sum mod 3 equals the 128-bit big-endian value mod 3, because 256 ≡ 1 (mod
			// 3).
			for (int i = 0; i < 16; i++) sum += e[i];
			k = (sum % 3) switch
			{
				0 => SHA256.HashData(e),
				1 => SHA384.HashData(e),
				_ => SHA512.HashData(e),
			};
			round++;
		} while (round < 64 || e[^1] > round - 32);
		// K may be 32, 48 or 64 bytes long; only the first 32 are the result.
		return k[..32];
	}

	private static byte[] AesNoPad(byte[] key, byte[] data)
	{
		using Aes aes = Aes.Create();
		aes.Key = key;
		return aes.EncryptCbc(data, new byte[16], PaddingMode.None);  //zero IV, single block — the spec's idiosyncratic use
	}
	private static byte[] Concat(params byte[][] parts)
	{
		byte[] o = new byte[parts.Sum(p => p.Length)];
		int pos = 0;
		foreach (byte[] p in parts) { p.CopyTo(o, pos); pos += p.Length; }
		return o;
	}
}
