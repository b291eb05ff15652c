namespace DRANOTRA.Core.Models;

/// <summary>
/// Assets keyed by a caller-chosen key, kept in insertion order.
/// </summary>
public class AssetLibrary
{
    private readonly Dictionary<string, Asset> _byKey = new();
    private readonly List<Asset> _assets = new();

    public List<Asset> GetAll() => _assets.ToList();

    /// <summary>
    /// Returns the asset stored under the key; the factory runs only when the key is new.
    /// </summary>
    public Asset GetOrCreate(string key, Func<Asset> factory)
    {
        if (!_byKey.TryGetValue(key, out var asset))
        {
            asset = factory();
            _byKey[key] = asset;
            _assets.Add(asset);
        }
        return asset;
    }

    /// <summary>
    /// Every word of the text must appear, ignoring case, in the name, category, scientific name
    /// or a tag.
    /// </summary>
    public List<Asset> Search(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return _assets
            .Where(a => words.All(w =>
                new[] { a.Name, a.Category, a.Metadata.ScientificName }.Concat(a.Metadata.Tags)
                    .Any(field => field.Contains(w, StringComparison.OrdinalIgnoreCase))))
            .ToList();
    }
}
