/*
 * Runs LibraryScannerService over a small folder tree built on disk, then checks what the scan
 * reports and what AssetRepository stores after syncing. Each test instance gets its own folder
 * and library name. The constructor lays down baseline models, images, a text file and an empty
 * folder, and each test adds its own files before scanning. ScanAndSyncAsync chains a scan into
 * SyncScanResultAsync and reads the stored assets back; the rescan and search tests build on it.
 */
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;
using DRANOTRA.Data.Repositories;

namespace DRANOTRA.Tests;

public class LibraryScannerServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder and library and
    /// never sees another test's files.
    /// </summary>
    private readonly string _root = TestEnvironment.NewFolder();
    private readonly string _library = "Scan-" + Guid.NewGuid().ToString("N");
    private readonly AssetRepository _repository = new();

    public LibraryScannerServiceTests()
    {
        Write("Arvores/Acer_palmatum_01_Corona.max", "Arvores/Acer_palmatum_01_VRay.max", "Arvores/Acer_palmatum_01.jpg",
              "Arvores/Betula_pendula.max", "Arvores/notes.txt",
              "Arbustos/Buxus/Buxus_sempervirens_FStorm.max", "Arbustos/Buxus/preview.png");
        // Palmeiras starts empty; the first test fills it with engine-named subfolders.
        Directory.CreateDirectory(Path.Combine(_root, "Palmeiras"));
    }

    private void Write(params string[] files)
    {
        foreach (var file in files)
        {
            var path = Path.Combine(_root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The files are empty, so everything the scanner reports comes from their paths and
            // names.
            File.WriteAllText(path, "");
        }
    }

    private async Task<List<Asset>> ScanAndSyncAsync()
    {
        // Only the scan's AssetLibrary is synced here; the folder tree and counts are not kept.
        await _repository.SyncScanResultAsync(_library, new LibraryScannerService().Scan(_root, _library).AssetLibrary);
        return await _repository.GetAssetsByLibraryAsync(_library);
    }

    [Fact]
    public async Task ScanFindsAssetsEnginesThumbnailsAndTree()
    {
        Write("Arvores/Cedrus_deodara_vray5.max", "Arvores/Cedrus_deodara (Corona).max", "Arvores/Cedrus_deodara_Corona.jpg",
              "Arvores/Betula_pendula_preview.jpg", "Arvores/casca.jpg", "Arvores/Juglans_regia.max",
              "Palmeiras/Corona7/Phoenix_roebelenii.max", "Palmeiras/VRay/Phoenix_roebelenii.max");
        var result = new LibraryScannerService().Scan(_root, _library);

        // Six folders are the ones below the root: Arbustos, Arbustos/Buxus, Arvores, Palmeiras,
        // Palmeiras/Corona7 and Palmeiras/VRay. Fifteen files counts every file of any type, 7
        // baseline plus 8 added. Six assets remain because engine suffixes and engine folders
        // merge the Acer, Cedrus and Phoenix files into one asset each.
        Assert.Equal((6, 15, 6), (result.FolderCount, result.FileCount, result.AssetCount));
        // The root's children come back in name order.
        Assert.Equal(new[] { "Arbustos", "Arvores", "Palmeiras" }, result.Root.Children.Select(c => c.Name));
        Assert.Equal(Path.Combine(_root, "Arbustos", "Buxus"), Assert.Single(result.Root.Children[0].Children).FullPath);

        await _repository.SyncScanResultAsync(_library, result.AssetLibrary);
        var assets = (await _repository.GetAssetsByLibraryAsync(_library)).ToDictionary(a => a.InternalKey);

        // The key is the path from the root with the engine suffix and extension dropped; the name
        // replaces underscores with spaces.
        var acer = assets["Arvores/Acer_palmatum_01"];
        Assert.Equal(("Acer palmatum 01", "Arvores"), (acer.Name, acer.Category));
        Assert.Equal(new[] { "Corona", "V-Ray" }, acer.Files.Select(f => f.RenderEngine).OrderBy(e => e));
        // An image whose stem equals the model stem, without the engine suffix, becomes the
        // thumbnail.
        Assert.Equal(Path.Combine(_root, "Arvores", "Acer_palmatum_01.jpg"), acer.Metadata.ThumbnailPath);

        var betula = assets["Arvores/Betula_pendula"];
        // A model file with no engine suffix or engine folder gets "Unknown".
        Assert.Equal("Unknown", Assert.Single(betula.Files).RenderEngine);
        Assert.Equal(Path.Combine(_root, "Arvores", "Betula_pendula_preview.jpg"), betula.Metadata.ThumbnailPath);
        // Juglans has no image of its stem in Arvores, and the loose casca.jpg there is not used
        // for it, so its thumbnail stays empty.
        Assert.Equal("", assets["Arvores/Juglans_regia"].Metadata.ThumbnailPath);

        var cedrus = assets["Arvores/Cedrus_deodara"];
        Assert.Equal(new[] { "Corona", "V-Ray" }, cedrus.Files.Select(f => f.RenderEngine).OrderBy(e => e));
        // The suffixes "_vray5" and " (Corona)" both resolve to engines, and an image named with
        // an engine suffix still matches the model.
        Assert.Equal(Path.Combine(_root, "Arvores", "Cedrus_deodara_Corona.jpg"), cedrus.Metadata.ThumbnailPath);

        var phoenix = assets["Palmeiras/Phoenix_roebelenii"];
        Assert.Equal(("Phoenix roebelenii", "Palmeiras"), (phoenix.Name, phoenix.Category));
        Assert.Equal(new[] { "Corona", "V-Ray" }, phoenix.Files.Select(f => f.RenderEngine).OrderBy(e => e));
        // Engine-named subfolders stay in the folder tree even though their files merge into one
        // asset whose key and category skip them.
        Assert.Equal(new[] { "Corona7", "VRay" }, result.Root.Children[2].Children.Select(c => c.Name));

        var buxus = assets["Arbustos/Buxus/Buxus_sempervirens"];
        Assert.Equal(("Buxus", "FStorm"), (buxus.Category, Assert.Single(buxus.Files).RenderEngine));
        // Buxus sits alone in its own folder, so its category is that folder and the folder's lone
        // image preview.png becomes its thumbnail.
        Assert.Equal(Path.Combine(_root, "Arbustos", "Buxus", "preview.png"), buxus.Metadata.ThumbnailPath);
        Assert.Equal(6, assets.Count);
    }

    [Fact]
    public void MissingFolderThrows()
    {
        // A missing root throws instead of returning an empty result.
        Assert.Throws<DirectoryNotFoundException>(() => new LibraryScannerService().Scan(Path.Combine(_root, "nope"), _library));
    }

    [Fact]
    public async Task RescanKeepsUserChoicesAndDropsDeletedModels()
    {
        var betula = (await ScanAndSyncAsync()).Single(a => a.InternalKey == "Arvores/Betula_pendula");
        var collections = new CollectionRepository();
        var collection = await collections.CreateAsync("Rescan");
        await collections.AddAssetAsync(collection.Id, betula.Id);
        // Favourite, tags and manual thumbnail are stored by library and InternalKey, the identity
        // a rescan has to preserve.
        await _repository.SetFavoriteAsync(_library, "Arvores/Acer_palmatum_01", true);
        await _repository.SetTagsAsync(_library, "Arvores/Acer_palmatum_01", new List<string> { "bordo" });
        await _repository.SetManualThumbnailAsync(_library, "Arvores/Acer_palmatum_01", "/chosen.png");
        // Removing Betula's only model file makes it vanish from the next scan.
        File.Delete(Path.Combine(_root, "Arvores", "Betula_pendula.max"));

        var assets = await ScanAndSyncAsync();

        Assert.Equal(new[] { "Acer palmatum 01", "Buxus sempervirens" }, assets.Select(a => a.Name));
        var acer = assets[0];
        Assert.True(acer.IsFavorite);
        Assert.Equal("bordo", Assert.Single(acer.Metadata.Tags));
        // The manual thumbnail wins over the one the rescan finds.
        Assert.Equal("/chosen.png", acer.Metadata.ThumbnailPath);
        // Dropping Betula on sync also removes it from the collection it was added to.
        Assert.Equal(0, (await collections.GetAllAsync()).Single(c => c.Id == collection.Id).AssetCount);
    }

    [Fact]
    public async Task SearchFindsByNameWordAndByTag()
    {
        await ScanAndSyncAsync();
        await _repository.SetTagsAsync(_library, "Arbustos/Buxus/Buxus_sempervirens", new List<string> { "Topiaria" });
        var library = new AssetLibrary();
        foreach (var asset in await _repository.GetAssetsByLibraryAsync(_library))
            library.GetOrCreate($"{asset.Library}::{asset.InternalKey}", () => asset);

        // The name search is case-insensitive and matches a single word of the name; tags are
        // matched the same way.
        Assert.Equal("Betula pendula", Assert.Single(library.Search("PENDULA")).Name);
        Assert.Equal("Buxus sempervirens", Assert.Single(library.Search("topiaria")).Name);
        Assert.Empty(library.Search("quercus"));
    }
}
