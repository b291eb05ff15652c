using System.Runtime.CompilerServices;
using DRANOTRA.Core.Models;
using DRANOTRA.Data.Repositories;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRANOTRA.Tests;

/// <summary>
/// Points the user's application-data folders at a temporary folder before any test touches
/// AppPaths, so no test reads or writes the real profile, and creates the database there.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dranotra-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // GetFolderPath gives "" for a folder that does not exist yet.
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        new AssetRepository().EnsureDatabase();
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static Asset NewAsset(string key, string name, string thumbnail = "", params string[] files) => new()
    {
        InternalKey = key,
        Name = name,
        Category = "Arvores",
        Metadata = new AssetMetadata { ThumbnailPath = thumbnail },
        Files = files.Select(f => new AssetFile { FilePath = f, Extension = ".max", RenderEngine = "Corona" }).ToList()
    };

    public static AssetLibrary LibraryOf(params Asset[] assets)
    {
        var library = new AssetLibrary();
        foreach (var asset in assets)
            library.GetOrCreate(asset.InternalKey, () => asset);
        return library;
    }
}
