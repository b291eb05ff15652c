using DRANOTRA.Core.Models;


namespace DRANOTRA.Data.Repositories;

/// <summary>
/// Contrato de persistencia para <see cref="Asset"/>.
/// Cada llamada a un método debe crear y liberar su propio contexto en su interior.
/// </summary>
public interface IAssetRepository
{
    /// <summary>Garantiza que la BD exista y aplica migraciones pendientes.</summary>
    void EnsureDatabase();

    /// <summary>Obtiene todos los assets de una biblioteca con sus archivos físicos.</summary>
    Task<List<Asset>> GetAssetsByLibraryAsync(string library);

    /// <summary>Sincroniza un resultado de escaneo: inserta, actualiza y elimina assets.</summary>
    Task SyncScanResultAsync(string library, AssetLibrary scanned);

    /// <summary>Actualiza el estado de favorito de un asset.</summary>
    Task SetFavoriteAsync(string library, string internalKey, bool isFavorite);

    /// <summary>
    /// Sobreescribe la miniatura de un asset y lo marca como
    /// seleccionado manualmente para que no sea reemplazado en escaneos futuros.
    /// </summary>
    Task SetManualThumbnailAsync(string library, string internalKey, string thumbnailPath);

    /// <summary>Reemplaza la lista de tags de un asset en el repositorio.</summary>
    Task SetTagsAsync(string library, string internalKey, List<string> tags);

    /// <summary>Registra un escaneo en el historial.</summary>
    Task AddScanHistoryAsync(string library, LibraryScanResult result);

    /// <summary>Obtiene resúmenes de todas las bibliotecas indexadas.</summary>
    Task<List<LibrarySummary>> GetLibrarySummariesAsync();

    /// <summary>Obtiene el historial de escaneos, más recientes primero.</summary>
    Task<List<ScanHistoryEntry>> GetRecentScanHistoryAsync(int take = 20);

    /// <summary>Elimina assets de bibliotecas que ya no existen en disco.</summary>
    Task PruneLibrariesNotInAsync(List<string> keepLibraryNames);

    /// <summary>Devuelve los assets que aún no han sido procesados por el motor de IA.</summary>
    Task<List<Asset>> GetAssetsPendingAiIndexAsync();

    /// <summary>Guarda los tags del motor de IA para un asset y lo marca como procesado.</summary>
    Task SaveAiTagsAsync(string library, string internalKey, List<string> newTags);

    /// <summary>Devuelve (<c>Total</c>, <c>Indexed</c>) de assets para el indexado con IA.</summary>
    Task<(int Total, int Indexed)> GetAiIndexStatusAsync();

    /// <summary>
    /// Aplica tags basados en palabras clave del filepath a los assets de la BD.
    /// </summary>
    /// <returns>Número de assets modificados.</returns>
    Task<int> ApplyNameBasedTagsAsync();
}
