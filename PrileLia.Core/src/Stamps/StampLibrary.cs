/*
 * Keeps stamp images as PNG files in a folder, with a JSON index holding asset metadata and
 * profiles. The constructor creates the folder and loads the index. Each mutating method edits the
 * in-memory index, writes image files where needed, then calls Save, which rewrites the whole
 * index and raises Changed. Decoded images are cached by asset id. Callers get the index's own
 * asset objects, so in-place edits persist only after Update.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrileLia.Core.Imaging;

namespace PrileLia.Core.Stamps;

/// <summary>The user's stamp shelf on disk (generic PNG assets + profiles).</summary>
public sealed class StampLibrary
{
    /// <summary>
    /// Filled by Add, Replace and the first GetImage of an id; entries are dropped only by Remove.
    /// </summary>
    private readonly Dictionary<string, BgraImage> _cache = [];
    private Index _index = new();

    public string Folder { get; }
    /// <summary>
    /// Sorted by Order, then Created for ties; each read builds a new list over the same asset
    /// objects.
    /// </summary>
    public IReadOnlyList<StampAsset> Assets
        => _index.Assets.OrderBy(a => a.Order).ThenBy(a => a.Created).ToList();
    public IReadOnlyList<StampProfile> Profiles => _index.Profiles;

    private string IndexPath => Path.Combine(Folder, "library.json");

    public event Action? Changed;

    public StampLibrary(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        Load();
    }

    public void Load()
    {
        try
        {
            if (File.Exists(IndexPath))
                _index = JsonSerializer.Deserialize<Index>(File.ReadAllText(IndexPath), Json) ?? new();
        }
        catch (Exception) // corrupted index: start fresh, keep a copy
        {
            // Overwrites any earlier .damaged copy; a failed copy is ignored so loading still ends
            // with an empty index.
            try { File.Copy(IndexPath, IndexPath + ".damaged", true); } catch { }
            _index = new();
        }
        // drop assets whose files vanished
        _index.Assets.RemoveAll(a => !File.Exists(Path.Combine(Folder, a.FileName)));
    }

    public void Save()
    {
        // Writing a temp file and moving it over library.json means an interrupted write leaves
        // the previous index whole.
        var tmp = IndexPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_index, Json));
        File.Move(tmp, IndexPath, true);
        Changed?.Invoke();
    }

    public StampAsset Add(BgraImage image, string name, StampKind kind, double widthMm)
    {
        // Order is one past the current maximum, so orders 0, 2 and 5 give 6; an empty library
        // gives 0.
        var asset = new StampAsset
        {
            Name = name,
            Kind = kind,
            WidthMm = widthMm,
            Order = _index.Assets.Count == 0 ? 0 : _index.Assets.Max(a => a.Order) + 1
        };
        asset.FileName = asset.Id + ".png";
        File.WriteAllBytes(Path.Combine(Folder, asset.FileName), image.EncodePng());
        _cache[asset.Id] = image;
        _index.Assets.Add(asset);
        Save();
        return asset;
    }

    /// <summary>Replace the stored image of an existing asset (colour adjustments) — the
    /// identity (and any profile items referencing it) is preserved.</summary>
    public void Replace(StampAsset asset, BgraImage image)
    {
        File.WriteAllBytes(Path.Combine(Folder, asset.FileName), image.EncodePng());
        _cache[asset.Id] = image;
        Save();
    }

    public void Remove(StampAsset asset)
    {
        // Profile items that point at the asset go too, so no profile keeps a dangling reference.
        _index.Assets.RemoveAll(a => a.Id == asset.Id);
        foreach (var p in _index.Profiles)
            p.Items.RemoveAll(i => i.AssetId == asset.Id);
        _cache.Remove(asset.Id);
        try { File.Delete(Path.Combine(Folder, asset.FileName)); }
        catch { /* the file may still be held open */ }
        Save();
    }

    /// <summary>Asset metadata changed in place (e.g. width/favorite) — persist.</summary>
    public void Update(StampAsset asset) => Save();

    public StampAsset? Find(string id) => _index.Assets.FirstOrDefault(a => a.Id == id);

    public BgraImage? GetImage(string id)
    {
        // Returns null for an unknown id or an unreadable file; failures are not cached, so a
        // later call retries the load.
        if (_cache.TryGetValue(id, out var img)) return img;
        var asset = Find(id);
        if (asset is null) return null;
        try
        {
            img = BgraImage.Load(Path.Combine(Folder, asset.FileName));
            _cache[id] = img;
            return img;
        }
        catch { return null; }
    }

    public void Touch(string id)
    {
        var asset = Find(id);
        if (asset is { })
        {
            asset.LastUsed = DateTime.Now;
            Save();
        }
    }

    public void SaveProfile(StampProfile profile)
    {
        // Acts as an upsert by Id; a replaced profile moves to the end of the list.
        _index.Profiles.RemoveAll(p => p.Id == profile.Id);
        _index.Profiles.Add(profile);
        Save();
    }

    public void RemoveProfile(StampProfile profile)
    {
        _index.Profiles.RemoveAll(p => p.Id == profile.Id);
        Save();
    }

    /// <summary>Height (mm) of an asset at <paramref name="widthMm"/> wide, by its pixel aspect.</summary>
    public double HeightFor(StampAsset a, double widthMm)
    {
        var img = GetImage(a.Id);
        // A 40 mm width on an 800×400 px image gives 20 mm; with no image or zero width the height
        // equals the width.
        return img is { Width: > 0 } ? widthMm * img.Height / img.Width : widthMm;
    }

    private sealed class Index
    {
        public List<StampAsset> Assets { get; set; } = [];
        public List<StampProfile> Profiles { get; set; } = [];
    }

    /// <summary>
    /// Enums are stored as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
