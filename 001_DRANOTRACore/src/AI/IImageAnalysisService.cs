using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.AI;

/// <summary>
/// The API key is passed on each call, not held by the service, so one instance can serve different
/// keys.
/// </summary>
public interface IImageAnalysisService
{
    // Recebe o caminho local da imagem de referência e a chave decifrada,
    // devolve os dados estruturados do Visual Scan.
    Task<ImageAnalysisResult> AnalyzeAsync(string imagePath, string apiKey);

    // Recebe caminhos locais de várias fotos de plantas e devolve, pra cada
    // imagem (na mesma ordem recebida), as palavras-chave geradas pela IA
    // (tipo, cores, porte, formato da copa).
    Task<List<List<string>>> DescribeImagesAsync(IReadOnlyList<string> imagePaths, string apiKey, bool useHigherQualityModel = false);
}
