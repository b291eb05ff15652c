using System.Collections.Generic;
using System.Linq;
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Services
{
    // What a species turned out to be after checking the collection.
    public class PresetSpeciesMatch
    {
        public required PresetSpecies Species { get; init; }
        public required PresetMatchKind Kind { get; init; }

        // Every asset that backs it. More than one is fine.
        public List<Asset> Assets { get; init; } = new List<Asset>();

        // The closest species names found, for a similar match.
        public List<string> SimilarSpecies { get; init; } = new List<string>();
    }

    public class PresetLayerMatch
    {
        public required PresetLayer Layer { get; init; }
        public List<PresetSpeciesMatch> Species { get; init; } = new List<PresetSpeciesMatch>();
    }

    public class PresetMatchResult
    {
        public required LandscapePreset Preset { get; init; }
        public List<PresetLayerMatch> Layers { get; init; } = new List<PresetLayerMatch>();

        /// <summary>
        /// This counts species entries across all layers; a species listed in two layers counts
        /// twice.
        /// </summary>
        public int Total => Layers.Sum(l => l.Species.Count);
        /// <summary>
        /// Summed over every kind, this equals Total.
        /// </summary>
        public int Count(PresetMatchKind kind) => Layers.Sum(l => l.Species.Count(s => s.Kind == kind));

        /// <summary>
        /// Returns the first match in layer order, ignoring case, or null when none matches.
        /// </summary>
        public PresetSpeciesMatch? FindSpecies(string scientificName)
            => Layers.SelectMany(l => l.Species)
                     .FirstOrDefault(s => string.Equals(s.Species.ScientificName, scientificName, StringComparison.OrdinalIgnoreCase));
    }
}
