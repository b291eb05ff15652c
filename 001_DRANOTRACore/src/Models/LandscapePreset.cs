using DRANOTRA.Core.Services;

namespace DRANOTRA.Core.Models;

/// <summary>
/// A landscaping preset as read from its JSON file (property names ignore case).
/// </summary>
public class LandscapePreset
{
    public string Id { get; set; } = "";
    public int Version { get; set; }
    public List<PresetLayer> Layers { get; set; } = new();
}

public class PresetLayer
{
    public string Role { get; set; } = "";
    public string PlantType { get; set; } = "";
    public List<PresetSpecies> Species { get; set; } = new();

    /// <summary>PlantType normalized like the match texts: "Árvores" gives "arvores".</summary>
    public string EffectivePlantType => PresetService.Normalize(PlantType);
}

public class PresetSpecies
{
    public string ScientificName { get; set; } = "";
    public List<string> Synonyms { get; set; } = new();
    public List<string> RejectMatches { get; set; } = new();
    public List<string> Look { get; set; } = new();
    public List<double> HeightM { get; set; } = new();
}
