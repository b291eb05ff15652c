/*
 * Covers the two jobs of PresetService. Loading: a downloaded file replaces the shipped preset
 * with the same id only when its version is higher, and unreadable files are passed over.
 * Matching: each species of a preset is sorted into Exact, Substitute, Similar or Missing against
 * a catalogue of assets.
 */
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;

namespace DRANOTRA.Tests;

public class PresetServiceTests
{
    private static void WriteDownloaded(string file, string json)
    {
        Directory.CreateDirectory(AppPaths.DownloadedPresetsFolder);
        File.WriteAllText(Path.Combine(AppPaths.DownloadedPresetsFolder, file), json);
    }

    /// <summary>
    /// The id "Jardim-Tropical" differs in case from the shipped "jardim-tropical" yet still
    /// replaces it.
    /// </summary>
    private static string Preset(int version, string role) =>
        $"{{ \"id\": \"Jardim-Tropical\", \"version\": {version}, \"layers\": [ {{ \"role\": \"{role}\", \"plantType\": \"Flores\", \"species\": [] }} ] }}";

    [Fact]
    public void ShippedPresetIsReplacedOnlyByAHigherDownloadedVersion()
    {
        var shipped = Assert.Single(new PresetService().LoadAll());
        Assert.Equal(("jardim-tropical", 1), (shipped.Id, shipped.Version));
        // The shipped first layer resolves EffectivePlantType to "arvores".
        Assert.Equal("arvores", shipped.Layers[0].EffectivePlantType);
        Assert.Equal(new[] { 8.0, 15.0 }, shipped.Layers[0].Species[0].HeightM);

        // Broken JSON is skipped without stopping the load.
        WriteDownloaded("broken.json", "{ \"id\": ");
        WriteDownloaded("tropical.json", Preset(2, "baixado"));
        Assert.Equal("baixado", Assert.Single(new PresetService().LoadAll()).Layers[0].Role);

        WriteDownloaded("tropical.json", Preset(0, "antigo"));
        // Version 0 is not higher than 1, so the shipped preset comes back.
        Assert.Equal(1, Assert.Single(new PresetService().LoadAll()).Version);
        // Removing the folder leaves only the shipped preset for other tests.
        Directory.Delete(AppPaths.DownloadedPresetsFolder, true);
    }

    [Fact]
    public void MatchGivesExactSubstituteSimilarAndMissing()
    {
        var preset = new LandscapePreset
        {
            Layers =
            {
                new PresetLayer
                {
                    PlantType = "Árvores",
                    Species =
                    {
                        new PresetSpecies { ScientificName = "Acer palmatum" },
                        new PresetSpecies { ScientificName = "Acer rubrum" },
                        new PresetSpecies { ScientificName = "Jacaranda mimosifolia", Look = { "roxo" }, HeightM = { 10 } },
                        new PresetSpecies { ScientificName = "Pinus pinea" },
                        new PresetSpecies { ScientificName = "Bordo", Synonyms = { "Acer-palmatum" } }
                    }
                }
            }
        };
        var catalogue = new List<Asset>
        {
            new() { Name = "Acer palmatum 01" },
            new() { Name = "Ipe 02", Metadata = { Tags = { "Tabebuia", "árvore florida", "alto", "roxo" } } },
            new() { Name = "Grama", Metadata = { Tags = { "Zoysia", "grama", "baixo" } } }
        };

        var result = new PresetService().Match(preset, catalogue);

        // Exact covers Acer palmatum by name and Bordo through its synonym "Acer-palmatum". Acer
        // rubrum is a Substitute, Jacaranda is Similar, and Pinus pinea, with no related asset, is
        // Missing.
        Assert.Equal(new[] { 2, 1, 1, 1 }, new[] { PresetMatchKind.Exact, PresetMatchKind.Substitute, PresetMatchKind.Similar, PresetMatchKind.Missing }.Select(result.Count));
        // FindSpecies ignores case, and the substitute is the only asset whose name shares the
        // species' first word.
        Assert.Equal("Acer palmatum 01", Assert.Single(result.FindSpecies("acer rubrum")!.Assets).Name);
        var similar = result.FindSpecies("Jacaranda mimosifolia")!;
        Assert.Equal(PresetMatchKind.Similar, similar.Kind);
        // Ipe 02 carries the look tag "roxo" that Jacaranda asks for, and its tag "Tabebuia" is
        // reported as the similar species.
        Assert.Equal("Tabebuia", Assert.Single(similar.SimilarSpecies));
        Assert.Equal(PresetMatchKind.Missing, result.FindSpecies("Pinus pinea")!.Kind);
        Assert.Equal(PresetMatchKind.Exact, result.FindSpecies("Bordo")!.Kind);
    }
}
