namespace DRANOTRA.Data.Entities;

/// <summary>
/// Entidad de persistencia que representa una colección en la base de datos SQLite.
/// </summary>
public class CollectionEntity
{
    /// <summary>Identificador único autogenerado.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Nombre de la colección.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Fecha de creación.</summary>
    public DateTime CreatedAt { get; set; }
}
