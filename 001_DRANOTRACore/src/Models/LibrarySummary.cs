namespace DRANOTRA.Core.Models;

public class LibrarySummary
{
    public string Library { get; set; } = "";
    public int AssetCount { get; set; }
    public int FavoriteCount { get; set; }
}

public class ScanHistoryEntry
{
    public string Library { get; set; } = "";
    public DateTime ScannedAt { get; set; }
    public int FolderCount { get; set; }
    public int FileCount { get; set; }
    public int AssetCount { get; set; }
    public long DurationMs { get; set; }
}
