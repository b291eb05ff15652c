namespace DRANOTRA.Data.Entities;

/// <summary>
/// Relación N:M entre <see cref="CollectionEntity"/> y <see cref="AssetEntity"/>.
/// Un asset puede pertenecer a varias colecciones y una colección puede contener varios assets.
/// </summary>
public class CollectionAssetEntity
{
    /// <summary>Identificador único autogenerado.</summary>
    public int Id { get; set; }

    /// <summary>Clave foránea hacia la colección.</summary>
    public Guid CollectionId { get; set; }

    /// <summary>Clave foránea hacia el asset.</summary>
    public Guid AssetEntityId { get; set; }
}
