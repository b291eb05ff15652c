using DRANOTRA.Core.Models;
using DRANOTRA.Data.Repositories;
using static DRANOTRA.Tests.TestEnvironment;

namespace DRANOTRA.Tests;

public class AssetRepositoryTests
{
    private readonly AssetRepository _repository = new();
    /// <summary>
    /// A fresh library name per test instance keeps tests that share one store from seeing each
    /// other's assets.
    /// </summary>
    private readonly string _library = "Lib-" + Guid.NewGuid().ToString("N");

    [Fact]
    public async Task SyncInsertsUpdatesAndRemoves()
    {
        // The first sync inserts a and b. The second updates a, adds c, and must delete b because
        // the new scan no longer has it.
        await _repository.SyncScanResultAsync(_library, LibraryOf(
            NewAsset("a", "Acer", "", "/lib/a.max"),
            NewAsset("b", "Betula", "", "/lib/b.max")));

        await _repository.SyncScanResultAsync(_library, LibraryOf(
            NewAsset("a", "Acer palmatum", "/lib/a.jpg", "/lib/a_Corona.max", "/lib/a_VRay.max"),
            NewAsset("c", "Cordia", "", "/lib/c.max")));

        var assets = await _repository.GetAssetsByLibraryAsync(_library);
        Assert.Equal(new[] { "Acer palmatum", "Cordia" }, assets.Select(a => a.Name));
        var acer = assets[0];
        Assert.Equal("/lib/a.jpg", acer.Metadata.ThumbnailPath);
        // The files of a are replaced as a whole: the old a.max is gone. The sort is there because
        // the stored order of files is not asserted.
        Assert.Equal(new[] { "/lib/a_Corona.max", "/lib/a_VRay.max" }, acer.Files.Select(f => f.FilePath).OrderBy(p => p));
        Assert.All(assets, a => Assert.Equal(_library, a.Library));
    }

    [Fact]
    public async Task FavouriteTagsAndManualThumbnailAreStored()
    {
        await _repository.SyncScanResultAsync(_library, LibraryOf(NewAsset("a", "Acer", "/lib/scan.jpg", "/lib/a.max"), NewAsset("b", "Betula")));

        await _repository.SetFavoriteAsync(_library, "a", true);
        await _repository.SetTagsAsync(_library, "a", new List<string> { "tree", "red" });
        await _repository.SetManualThumbnailAsync(_library, "a", "/mine.png");

        var acer = (await _repository.GetAssetsByLibraryAsync(_library)).Single(a => a.InternalKey == "a");
        Assert.True(acer.IsFavorite);
        Assert.Equal(new[] { "tree", "red" }, acer.Metadata.Tags);
        Assert.Equal("/mine.png", acer.Metadata.ThumbnailPath);
        Assert.True(acer.Metadata.IsThumbnailManual);

        var summary = (await _repository.GetLibrarySummariesAsync()).Single(s => s.Library == _library);
        Assert.Equal((2, 1), (summary.AssetCount, summary.FavoriteCount));
    }

    [Fact]
    public async Task ScanHistoryComesNewestFirst()
    {
        await _repository.AddScanHistoryAsync(_library, new LibraryScanResult { FolderCount = 1, FileCount = 2, AssetCount = 3, ScanTime = TimeSpan.FromSeconds(1.5) });
        // The delay keeps the two ScannedAt stamps apart, so newest-first order can be seen.
        await Task.Delay(20);
        await _repository.AddScanHistoryAsync(_library, new LibraryScanResult { FolderCount = 4 });

        var mine = (await _repository.GetRecentScanHistoryAsync()).Where(h => h.Library == _library).ToList();

        Assert.Equal(new[] { 4, 1 }, mine.Select(h => h.FolderCount));
        // A ScanTime of 1.5 s is stored as 1500 ms.
        Assert.Equal((2, 3, 1500L), (mine[1].FileCount, mine[1].AssetCount, mine[1].DurationMs));
        Assert.True(mine[0].ScannedAt >= mine[1].ScannedAt);
    }

    [Fact]
    public async Task AiIndexBookkeeping()
    {
        // The status counts span all libraries, so the assertion compares against the values read
        // before this test's inserts.
        var (totalBefore, indexedBefore) = await _repository.GetAiIndexStatusAsync();
        await _repository.SyncScanResultAsync(_library, LibraryOf(
            NewAsset("a", "Acer", "/lib/a.jpg"), NewAsset("b", "Betula", "/lib/b.jpg"), NewAsset("c", "No thumbnail")));
        await _repository.SetTagsAsync(_library, "a", new List<string> { "Tree" });

        // c has no thumbnail, so it is never pending AI indexing. a is still pending although it
        // already carries a user tag.
        var pending = (await _repository.GetAssetsPendingAiIndexAsync()).Where(a => a.Library == _library);
        Assert.Equal(new[] { "a", "b" }, pending.Select(a => a.InternalKey).OrderBy(k => k));

        // Existing "Tree" merged with "tree", "Oak", " ", "oak" gives Tree, Oak: blanks are
        // dropped and case-only duplicates are not added.
        await _repository.SaveAiTagsAsync(_library, "a", new List<string> { "tree", "Oak", " ", "oak" });

        var acer = (await _repository.GetAssetsByLibraryAsync(_library)).Single(a => a.InternalKey == "a");
        Assert.Equal(new[] { "Tree", "Oak" }, acer.Metadata.Tags);
        Assert.DoesNotContain((await _repository.GetAssetsPendingAiIndexAsync()), a => a.Library == _library && a.InternalKey == "a");
        // Only the two assets with thumbnails add to the total, and only a counts as indexed.
        Assert.Equal((totalBefore + 2, indexedBefore + 1), await _repository.GetAiIndexStatusAsync());
    }

    [Fact]
    public async Task NameBasedTagsAreAddedOnce()
    {
        await _repository.SyncScanResultAsync(_library, LibraryOf(NewAsset("a", "Acer_palmatum 01")));
        await _repository.SetTagsAsync(_library, "a", new List<string> { "Acer" });

        // The call runs over every library, so the first result may include other tests' assets.
        // The second call returning 0 shows it adds nothing twice.
        Assert.True(await _repository.ApplyNameBasedTagsAsync() >= 1);
        Assert.Equal(0, await _repository.ApplyNameBasedTagsAsync());

        var acer = (await _repository.GetAssetsByLibraryAsync(_library)).Single();
        // "Acer" is already present and is not duplicated. "palmatum" comes from the name, and the
        // trailing "01" is not added.
        Assert.Equal(new[] { "Acer", "palmatum", "arvores" }, acer.Metadata.Tags);
    }

    [Fact]
    public async Task PruneRemovesLibrariesNoLongerConfigured()
    {
        // The suffix keeps the pruned library name unique as well.
        var gone = _library + "-gone";
        await _repository.SyncScanResultAsync(_library, LibraryOf(NewAsset("a", "Acer")));
        await _repository.SyncScanResultAsync(gone, LibraryOf(NewAsset("b", "Betula")));
        await _repository.AddScanHistoryAsync(gone, new LibraryScanResult());
        var collections = new CollectionRepository();
        var collection = await collections.CreateAsync("Pruned");
        await collections.AddAssetAsync(collection.Id, (await _repository.GetAssetsByLibraryAsync(gone)).Single().Id);

        // Pruning drops the library's assets, its scan history and its collection memberships
        // together.
        await _repository.PruneLibrariesNotInAsync(new List<string> { _library });

        Assert.Single(await _repository.GetAssetsByLibraryAsync(_library));
        Assert.Empty(await _repository.GetAssetsByLibraryAsync(gone));
        Assert.DoesNotContain(await _repository.GetRecentScanHistoryAsync(), h => h.Library == gone);
        // The collection itself survives with zero assets.
        Assert.Equal(0, (await collections.GetAllAsync()).Single(c => c.Id == collection.Id).AssetCount);
    }
}
