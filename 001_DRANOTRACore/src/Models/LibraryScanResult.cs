namespace DRANOTRA.Core.Models;

/// <summary>
/// What one scan of a library folder found: its assets, its folder tree and the counts kept in the
/// scan history.
/// </summary>
public class LibraryScanResult
{
    public AssetLibrary AssetLibrary { get; set; } = new();
    public FolderNode Root { get; set; } = new();
    public int FolderCount { get; set; }
    public int FileCount { get; set; }
    public int AssetCount { get; set; }
    public TimeSpan ScanTime { get; set; }
}

public class FolderNode
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public List<FolderNode> Children { get; set; } = new();
}
