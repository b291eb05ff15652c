using DRANOTRA.Core.Models;

namespace DRANOTRA.Data.Repositories;

/// <summary>
/// Contrato de persistencia para <see cref="Collection"/>.
/// </summary>
public interface ICollectionRepository
{
    /// <summary>Obtiene todas las colecciones con el conteo de assets que contienen.</summary>
    Task<List<Collection>> GetAllAsync();

    /// <summary>
    /// Collection names need not be unique.
    /// </summary>
    Task<Collection> CreateAsync(string name);
    Task RenameAsync(Guid collectionId, string newName);
    Task DeleteAsync(Guid collectionId);
    /// <summary>
    /// Adding an asset that is already in the collection does nothing.
    /// </summary>
    Task AddAssetAsync(Guid collectionId, Guid assetId);
    Task RemoveAssetAsync(Guid collectionId, Guid assetId);
    Task<List<Guid>> GetCollectionIdsForAssetAsync(Guid assetId);
    Task<List<Asset>> GetAssetsInCollectionAsync(Guid collectionId);
}
