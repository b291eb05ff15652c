namespace DRANOTRA.Core.Models;

/// <summary>
/// One model of a library, with one AssetFile per render engine it was saved for.
/// </summary>
public class Asset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Unique within its library and stable across rescans.</summary>
    public string InternalKey { get; set; } = "";
    public string Name { get; set; } = "";
    public string Library { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsFavorite { get; set; }
    public AssetMetadata Metadata { get; set; } = new();
    public List<AssetFile> Files { get; set; } = new();
}

public class AssetMetadata
{
    public string ScientificName { get; set; } = "";
    public string Description { get; set; } = "";
    public string ThumbnailPath { get; set; } = "";
    public bool IsThumbnailManual { get; set; }
    public double? Height { get; set; }
    public double? CrownDiameter { get; set; }
    public List<string> Tags { get; set; } = new();
}

public class AssetFile
{
    public string FilePath { get; set; } = "";
    public string Extension { get; set; } = "";
    /// <summary>"Corona", "V-Ray", "FStorm", "Octane" or "Unknown".</summary>
    public string RenderEngine { get; set; } = "";
}
