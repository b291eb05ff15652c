namespace DRANOTRA.Core.Models;

/// <summary>
/// The Visual Scan of a reference image, as GeminiImageAnalysisService parses it.
/// </summary>
public class ImageAnalysisResult
{
    public string Style { get; set; } = "";
    public List<string> ColorPalette { get; set; } = new();
    public string DensityLabel { get; set; } = "";
    public int Layers { get; set; }
    public int AverageHeightMinCm { get; set; }
    public int AverageHeightMaxCm { get; set; }
    public int GroundCoveragePercent { get; set; }
    public List<string> IdentifiedSpecies { get; set; } = new();
    public List<string> SuggestedPlants { get; set; } = new();
}
