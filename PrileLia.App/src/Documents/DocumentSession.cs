using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PrileLia.App.Services;
using PrileLia.Core;
using PrileLia.Core.Dwf;
using PrileLia.Core.Imaging;
using PrileLia.Core.Pdfium;
using PrileLia.Core.Stamps;
using PrileLia.Core.Tools;

namespace PrileLia.App.Documents;

/// <summary>
/// A single open document. Owns the live <see cref="PdfDocument"/> and the in-app
/// undo history. Every successful edit snapshots the document's bytes first, so the
/// history is exact without per-edit memento code.
/// </summary>
public sealed partial class DocumentSession : ObservableObject, IDisposable
{
    public PdfDocument Doc { get; private set; }
    public string? Password { get; }

    /// <summary>Set when the document was opened from a .dwf/.dwfx drawing.</summary>
    public string? SourceDrawing { get; init; }

    /// <summary>
    /// This is read from the cached Pages, so it stays stale until RefreshPages runs.
    /// </summary>
    public int PageCount => Pages.Count;

    /// <summary>The document's stamp/seal placements.</summary>
    public List<StampPlacement> Stamps { get; private set; } = new();
    public Dictionary<string, BgraImage> FileStampImages { get; } = new();

    /// <summary>The image behind a stamp asset: a library asset, or one of the stamps
    /// read straight from this document.</summary>
    public BgraImage? StampImage(string assetId)
        => FileStampImages.TryGetValue(assetId, out var img) ? img : AppServices.Library.GetImage(assetId);

    [ObservableProperty] private string? _filePath;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _canRedo;

    /// <summary>Fires after the document changed. Affected pages are given
    /// in <see cref="DocumentChange.Pages"/>; null means "re-render everything visible".</summary>
    public event Action<DocumentChange>? Changed;

    /// <summary>Form filling in this document.</summary>
    public DocumentForms Forms { get; }

    /// <summary>Per-page geometry snapshot. Refreshed when the page layout changes.</summary>
    public IReadOnlyList<PageGeometry> Pages { get; private set; } = Array.Empty<PageGeometry>();

    private const int MaxUndo = 30;
    private readonly Stack<Snapshot> _undo = new();
    private readonly Stack<Snapshot> _redo = new();

    private DocumentSession(PdfDocument doc, string? path, string? password)
    {
        Doc = doc;
        Password = password;
        Forms = new DocumentForms(this);
        FilePath = path;
        Title = path is null ? "" : Path.GetFileName(path);
        RefreshPages();
        // Seed the stamp list with the editable placements stored in the document; images
        // the library doesn't know are kept with this document.
        foreach (var (sp, image) in StampWriter.TakeEditable(doc))
        {
            Stamps.Add(sp);
            // Only placements whose asset the library lacks keep their image here. StampImage
            // checks this map before the library.
            if (AppServices.Library.Find(sp.AssetId) is null)
                FileStampImages[sp.AssetId] = image;
        }
    }

    public static DocumentSession Open(string path, string? password = null)
    {
        // A .dwf/.dwfx drawing is imported as a native document: converted once into a
        // multi-page PDF that then flows through every existing viewer/tool/undo/save
        // code path unchanged. The result is not born "clean" — it was never saved as
        // a PDF, so it carries unsaved changes until the user saves it.
        if (DwfConverter.IsDrawingFile(path))
        {
            var conversion = DwfConverter.Convert(path);
            var imported = PdfDocument.Open(conversion.Pdf, null);
            foreach (var w in conversion.Warnings)
                Log.Warn(Path.GetFileName(path) + ": " + w);
            // A null path leaves FilePath unset, so the import has no save target until MarkSaved.
            return new DocumentSession(imported, null, null)
            {
                SourceDrawing = path,
                Title = Path.GetFileNameWithoutExtension(path) + ".pdf",
                IsDirty = true,
            };
        }

        return new DocumentSession(PdfDocument.Open(path, password), path, password);
    }

    public static DocumentSession FromBytes(byte[] pdf, string title)
        => new DocumentSession(PdfDocument.Open(pdf, null), null, null) { Title = title, IsDirty = true };

    public void RefreshPages()
    {
        Pages = Doc.GetAllGeometry();
    }

    /// <summary>
    /// Apply an edit to the document with a single undo step. The whole edit is rolled
    /// back if <paramref name="edit"/> throws. Pass the affected pages to let the viewer
    /// re-render less; pass layout=true when pages are added/removed/reordered.
    /// </summary>
    public void Mutate(string label, Action<PdfDocument> edit,
        IReadOnlyList<int>? pages = null, bool layout = false,
        Action<List<StampPlacement>>? stamps = null)
    {
        // The snapshot is pushed before the edit runs. That lets the catch block roll back with a
        // plain Undo, which pops this very entry.
        Push(new Snapshot(Doc.SaveToBytes(false), Clone(Stamps), label));
        try
        {
            edit(Doc);
            // Keep the stamp list coherent with what just happened (removals, moves).
            if (stamps is not null)
                stamps(Stamps);
        }
        catch
        {
            // Undo restores the pre-edit bytes and stamps but pushes the half-edited state onto
            // the redo stack. Clearing it keeps a failed edit from being redone.
            Undo();          // never leave a half-edited document
            _redo.Clear();
            UpdateFlags();
            throw;
        }
        // Pages is recomputed only for layout edits; content-only edits keep the cached geometry.
        if (layout) RefreshPages();
        IsDirty = true;
        Changed?.Invoke(new DocumentChange(pages, layout, false));
    }

    /// <summary>Marks a stamp/seal edit: snapshots for undo, notifies so the band
    /// redraws — but doesn't pretend a PDF page changed.</summary>
    public void EditStamps(string label, Action<List<StampPlacement>> edit)
    {
        // A null Bytes field marks a stamps-only step. Step then leaves the PDF alone and skips
        // the reopen.
        Push(new Snapshot(null, Clone(Stamps), label));
        edit(Stamps);
        IsDirty = true;
        Changed?.Invoke(new DocumentChange(null, false, true));
    }

    /// <summary>Replace the whole document (flatten, form fill). Undoable.</summary>
    public void ReplaceDocument(string label, PdfDocument newDoc, List<StampPlacement>? stamps = null)
    {
        Push(new Snapshot(Doc.SaveToBytes(false), Clone(Stamps), label));
        var old = Doc;
        Doc = newDoc;
        // A null stamps argument keeps the current placements across the swap.
        if (stamps is not null) Stamps = stamps;
        // The old document is disposed only after Doc points at the new one.
        old.Dispose();
        RefreshPages();
        IsDirty = true;
        Changed?.Invoke(DocumentChange.All);
    }

    private void Push(Snapshot s)
    {
        _undo.Push(s);
        _redo.Clear();
        // Stack enumerates newest first. With 31 entries, Take(30) drops the oldest, and Reverse
        // restores push order so the newest is back on top.
        if (_undo.Count > MaxUndo)
        {
            // keep only the most recent MaxUndo entries
            var arr = _undo.Take(MaxUndo).Reverse().ToList();
            _undo.Clear();
            foreach (var e in arr) _undo.Push(e);
        }
        UpdateFlags();
    }

    public void Undo() => Step(_undo, _redo);
    public void Redo() => Step(_redo, _undo);

    private void Step(Stack<Snapshot> from, Stack<Snapshot> to)
    {
        if (from.Count == 0) return;
        var snap = from.Pop();
        // The inverse entry mirrors the popped one's kind. Only a step that carried bytes saves
        // the current bytes, so a stamps-only step stays stamps-only in both directions.
        to.Push(new Snapshot(snap.Bytes is not null ? Doc.SaveToBytes(false) : null, Clone(Stamps), snap.Label));
        // The snapshot's list is cloned again so it stays unchanged however the live list is
        // edited later.
        Stamps = Clone(snap.Stamps);
        if (snap.Bytes is not null)
        {
            var old = Doc;
            // The snapshot is reopened with the session's password.
            Doc = PdfDocument.Open(snap.Bytes, Password);
            old.Dispose();
            RefreshPages();
        }
        // This stays dirty even when stepping back to the saved state, because no saved point is
        // tracked.
        IsDirty = true;
        UpdateFlags();
        Changed?.Invoke(snap.Bytes is not null ? DocumentChange.All : new DocumentChange(null, false, true));
    }

    private void UpdateFlags()
    {
        CanUndo = _undo.Count > 0;
        CanRedo = _redo.Count > 0;
    }

    /// <summary>
    /// This is a new list holding the same placements; the placements themselves are not
    /// deep-copied.
    /// </summary>
    private static List<StampPlacement> Clone(List<StampPlacement> list) => list.ToList();

    // ---- save to any format ---------------------------------------------

    /// <summary>
    /// Produce the document in <paramref name="extra"/>'s format and options without
    /// touching the session's own pixels — the live Doc stays editable.
    /// </summary>
    public SaveResult BuildOutput(SaveRequest? extra = null,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The with expression always overrides any stamp settings that extra carried.
        var request = (extra ?? new SaveRequest()) with
        {
            Stamps = Stamps,
            StampImages = StampImage,
            StampsEditable = AppServices.Settings.StampsEditable,
        };
        return SavePipeline.Build(Doc, request, progress, ct);
    }

    public void MarkSaved(string path)
    {
        FilePath = path;
        Title = Path.GetFileName(path);
        IsDirty = false;
    }

    public void Dispose() => Doc.Dispose();

    private sealed record Snapshot(byte[]? Bytes, List<StampPlacement> Stamps, string Label);
}
