namespace DRANOTRA.Core.Models;

public class Collection
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public int AssetCount { get; set; }
}
