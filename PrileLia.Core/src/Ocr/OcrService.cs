using PrileLia.Core.Pdfium;
using PrileLia.Core.Text;
using Tesseract;

namespace PrileLia.Core.Ocr;

/// <summary>
/// Makes scanned PDFs searchable: renders each text-less page, recognizes its words with
/// the Tesseract LSTM engine, and adds an invisible (Tr 3) text layer at the word boxes.
/// </summary>
public static class OcrService
{
	/// <summary>Folder holding the .traineddata files (default: "tessdata" next to the
	/// app).</summary>
	public static string DataFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "tessdata");

	/// <summary>True if every requested language's traineddata is present.</summary>
	public static bool IsAvailable(string languages = "ara+eng")
		=> languages.Split('+').All(l => File.Exists(Path.Combine(DataFolder, l + ".traineddata")));

	/// <summary>
	/// OCRs the selected pages (default: those without a text layer) and appends an
	/// invisible text layer. The caller saves. Throws <see cref="DllNotFoundException"/>
	/// if the native engine isn't installed.
	/// </summary>
	public static OcrResult MakeSearchable(PdfDocument doc, OcrOptions? options = null,
		IProgress<(int done, int total)>? progress = null, CancellationToken ct = default)
	{
		options ??= new OcrOptions();
		int count = doc.PageCount;
		var pages = options.Pages?.ToList()
				?? Enumerable.Range(0, count).Where(p => !HasText(doc, p)).ToList();
		var skipped = Enumerable.Range(0, count).Except(pages).ToList();
		int words = 0, done = 0;
		// Returning here means the Tesseract engine is never created, so a run with nothing to
		// read succeeds even without the native engine.
		if (pages.Count == 0) return new OcrResult(0, 0, skipped);

		// One LSTM engine for the whole run.
		using var engine = new TesseractEngine(DataFolder, options.Languages, EngineMode.LstmOnly);
		foreach (int p in pages)
		{
			// Cancellation is checked between pages. Pages finished before it keep their new text
			// layer in the document, and the caller decides whether to save.
			ct.ThrowIfCancellationRequested();
			progress?.Report((done, pages.Count));
			IReadOnlyList<OcrWord> recognized = ReadPage(engine, doc, p, options);
			words += AddTextLayer(doc, p, recognized);
			done++;
		}
		// This final report means a completed run always ends at done == total.
		progress?.Report((done, pages.Count));
		return new OcrResult(done, words, skipped);
	}

	/// <summary>True when the page already carries text (likely a born-digital page to skip).</summary>
	public static bool HasText(PdfDocument doc, int page) => doc.GetText(page).Count(c => !char.IsWhiteSpace(c)) > 8;

	/// <summary>Renders a page and runs LSTM recognition; boxes come back in PDF points.</summary>
	public static IReadOnlyList<OcrWord> ReadPage(TesseractEngine engine, PdfDocument doc, int page, OcrOptions options)
	{
		PageGeometry geo = doc.GetGeometry(page);
		// Pixels per PDF point; at 300 dpi this is about 4.167.
		double scale = options.Dpi / 72.0;
		// Cap the raster so a weird size can't blow up memory.
		if (Math.Max(geo.Width, geo.Height) * scale > 7000) scale *= 7000 / (Math.Max(geo.Width, geo.Height) * scale);
		// For example, A4 (595×842 pt) at 300 dpi renders 2479×3508 px. A page 2000 pt tall would
		// need 8333 px, so it is capped to 7000 px (scale 3.5).
		int w = (int)Math.Round(geo.Width * scale), h = (int)Math.Round(geo.Height * scale);
		RenderedBitmap bmp = doc.Render(page, w, h);

		// The raster is re-encoded as PNG because Pix loads it from memory in that form.
		byte[] png = new Imaging.BgraImage(bmp.Width, bmp.Height, bmp.Pixels).EncodePng();
		var words = new List<OcrWord>();
		using var img = Pix.LoadFromMemory(png);
		using Page result = engine.Process(img, PageSegMode.Auto);
		using ResultIterator it = result.GetIterator();
		it.Begin();
		do
		{
			// Inside a do-while, continue jumps to the while condition, so skipped words still
			// advance the iterator.
			if (!it.TryGetBoundingBox(PageIteratorLevel.Word, out Rect bb)) continue;
			string? text = it.GetText(PageIteratorLevel.Word)?.Trim();
			if (string.IsNullOrEmpty(text)) continue;
			float conf = it.GetConfidence(PageIteratorLevel.Word);
			if (conf < options.MinConfidence) continue;
			// Pixel box -> PDF points.
			words.Add(new OcrWord(text,
				new DisplayRect(bb.X1 / scale, bb.Y1 / scale, bb.Width / scale, bb.Height / scale), conf));
		} while (it.Next(PageIteratorLevel.Word));
		return words;
	}

	/// <summary>Adds one invisible text span per word; returns how many were placed.</summary>
	public static int AddTextLayer(PdfDocument doc, int page, IReadOnlyList<OcrWord> words)
	{
		// With no words, no writer is created and nothing is committed to the page.
		if (words.Count == 0) return 0;
		var tw = new PdfTextWriter(doc, page);
		int placed = 0;
		foreach (OcrWord w in words)
		{
			// Size the run to just fit the recognized box (height ≈ glyph height), then
			// stretch horizontally so it covers exactly where the ink is.
			double size = Math.Max(2, w.Box.H * 1.05);
			TextLayoutResult lay = TextLayout.Layout(new TextSpec { Text = w.Text, FontFamily = "Arial", Size = size });
			// Words that lay out to nothing would make the stretch below divide by zero, so they
			// are left out.
			if (lay.Width <= 0 || lay.Runs.Count == 0) continue;
			// For example, a 50 pt box over a 40 pt layout gives a stretch of 1.25.
			double hs = w.Box.W / lay.Width;                               // horizontal stretch
			double baseline = w.Box.Bottom - lay.Baseline;                  // sit on the box's bottom edge
			tw.Add(lay, w.Box.X, baseline, hs, true, "NorneriaOcr", null);
			placed++;
		}
		// One commit per page, after all spans have been added.
		tw.Commit();
		return placed;
	}
}
