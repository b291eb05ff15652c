namespace DRANOTRA.Core.Models;

/// <summary>A configured library: its display name and root folder.</summary>
public class LibrarySlot
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}
