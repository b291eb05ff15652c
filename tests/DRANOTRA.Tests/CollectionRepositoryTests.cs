/*
 * Walks one collection through its whole life against the shared test database. Two assets are
 * synced into a fresh library, then a collection is created, filled, renamed, listed, trimmed and
 * deleted. Each step works on the state the step before it left, so the test also fixes the order
 * in which the repository calls can be made.
 */
using DRANOTRA.Data.Repositories;
using static DRANOTRA.Tests.TestEnvironment;

namespace DRANOTRA.Tests;

public class CollectionRepositoryTests
{
    [Fact]
    public async Task CollectionLifecycle()
    {
        // A unique library name keeps these rows apart from other tests' rows in the single
        // database TestEnvironment creates.
        var library = "Lib-" + Guid.NewGuid().ToString("N");
        var assets = new AssetRepository();
        await assets.SyncScanResultAsync(library, LibraryOf(NewAsset("a", "Acer"), NewAsset("b", "Betula")));
        var stored = await assets.GetAssetsByLibraryAsync(library);
        var repository = new CollectionRepository();

        var collection = await repository.CreateAsync("Jardim");
        await repository.AddAssetAsync(collection.Id, stored[0].Id);
        // The duplicate add must not count twice: after three AddAssetAsync calls the listed
        // AssetCount is 2.
        await repository.AddAssetAsync(collection.Id, stored[0].Id);
        await repository.AddAssetAsync(collection.Id, stored[1].Id);
        await repository.RenameAsync(collection.Id, "Jardim tropical");

        var listed = (await repository.GetAllAsync()).Single(c => c.Id == collection.Id);
        Assert.Equal(("Jardim tropical", 2), (listed.Name, listed.AssetCount));
        Assert.Contains(collection.Id, await repository.GetCollectionIdsForAssetAsync(stored[0].Id));

        await repository.RemoveAssetAsync(collection.Id, stored[0].Id);
        Assert.Equal("Betula", Assert.Single(await repository.GetAssetsInCollectionAsync(collection.Id)).Name);

        await repository.DeleteAsync(collection.Id);
        Assert.DoesNotContain(await repository.GetAllAsync(), c => c.Id == collection.Id);
        // The asset still in the collection at deletion has no memberships left afterwards, so
        // deleting a collection also drops its memberships.
        Assert.Empty(await repository.GetCollectionIdsForAssetAsync(stored[1].Id));
    }
}
