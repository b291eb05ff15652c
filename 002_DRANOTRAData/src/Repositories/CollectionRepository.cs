using DRANOTRA.Core.Models;
using DRANOTRA.Data.Database;
using DRANOTRA.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DRANOTRA.Data.Repositories;

/// <summary>
/// Implementación EF Core de <see cref="ICollectionRepository"/>.
/// Cada operación crea su propio contexto (aislamiento total).
/// </summary>
public class CollectionRepository : ICollectionRepository
{
    public async Task<List<Collection>> GetAllAsync()
    {
        using var db = new DranotraDbContext();
        // AssetCount is a correlated count over the link table for each collection, so a
        // collection with no links gets 0.
        return await db.Collections
            .OrderBy(c => c.Name)
            .Select(c => new Collection
            {
                Id         = c.Id,
                Name       = c.Name,
                CreatedAt  = c.CreatedAt,
                AssetCount = db.CollectionAssets.Count(ca => ca.CollectionId == c.Id),
            })
            .ToListAsync();
    }

    public async Task<Collection> CreateAsync(string name)
    {
        using var db     = new DranotraDbContext();
        var entity = new CollectionEntity { Name = name, CreatedAt = DateTime.Now };
        db.Collections.Add(entity);
        await db.SaveChangesAsync();
        // The Guid is assigned by the entity initializer before saving. AssetCount is left unset
        // because a new collection has no links.
        return new Collection { Id = entity.Id, Name = entity.Name, CreatedAt = entity.CreatedAt };
    }

    public async Task RenameAsync(Guid collectionId, string newName)
    {
        using var db     = new DranotraDbContext();
        var entity = await db.Collections.FindAsync(collectionId);
        if (entity == null) return;
        entity.Name = newName;
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid collectionId)
    {
        using var db     = new DranotraDbContext();
        var entity = await db.Collections.FindAsync(collectionId);
        if (entity == null) return;
        // The model configures no cascade from collections to link rows, so the links are removed
        // explicitly before the collection.
        var links = db.CollectionAssets.Where(ca => ca.CollectionId == collectionId);
        db.CollectionAssets.RemoveRange(links);
        db.Collections.Remove(entity);
        await db.SaveChangesAsync();
    }

    public async Task AddAssetAsync(Guid collectionId, Guid assetId)
    {
        using var db     = new DranotraDbContext();
        // This check avoids a duplicate insert. If a duplicate pair still reaches the database,
        // the unique index on (CollectionId, AssetEntityId) makes SaveChangesAsync throw.
        bool alreadyExists = await db.CollectionAssets
            .AnyAsync(ca => ca.CollectionId == collectionId && ca.AssetEntityId == assetId);
        if (alreadyExists) return;
        db.CollectionAssets.Add(new CollectionAssetEntity
        {
            CollectionId  = collectionId,
            AssetEntityId = assetId,
        });
        await db.SaveChangesAsync();
    }

    public async Task RemoveAssetAsync(Guid collectionId, Guid assetId)
    {
        using var db     = new DranotraDbContext();
        var entity = await db.CollectionAssets
            .FirstOrDefaultAsync(ca => ca.CollectionId == collectionId && ca.AssetEntityId == assetId);
        if (entity == null) return;
        db.CollectionAssets.Remove(entity);
        await db.SaveChangesAsync();
    }

    public async Task<List<Guid>> GetCollectionIdsForAssetAsync(Guid assetId)
    {
        using var db     = new DranotraDbContext();
        // Returns an empty list when the asset belongs to no collection.
        return await db.CollectionAssets
            .Where(ca => ca.AssetEntityId == assetId)
            .Select(ca => ca.CollectionId)
            .ToListAsync();
    }

    /// <summary>Obtiene los assets de una colección ordenados por nombre.</summary>
    public async Task<List<Asset>> GetAssetsInCollectionAsync(Guid collectionId)
    {
        using var db     = new DranotraDbContext();
        var assetIds = await db.CollectionAssets
            .Where(ca => ca.CollectionId == collectionId)
            .Select(ca => ca.AssetEntityId)
            .ToListAsync();
        var entities = await db.Assets
            .Include(a => a.Files)
            .Where(a => assetIds.Contains(a.Id))
            .ToListAsync();
        return entities.Select(AssetRepository.ToDomain).OrderBy(a => a.Name).ToList();
    }
}
