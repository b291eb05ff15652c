namespace DRANOTRA.Data.Entities;

/// <summary>
/// Representa un asset (línea de la base de datos) dentro de una biblioteca.
/// </summary>
public class AssetEntity
{
    /// <summary>Identificador único autogenerado.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Clave interna única dentro de la biblioteca (ej: "CDCT0004").</summary>
    public string InternalKey { get; set; } = string.Empty;

    /// <summary>Nombre común del asset.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Biblioteca a la que pertenece este asset (ej: "Urban").</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Categoría del asset (ej: "ARBOL", "PROPS", "VEHICULO").</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>Nombre científico de la especie (ej: "CORDIA SEBESTENA").</summary>
    public string ScientificName { get; set; } = string.Empty;

    /// <summary>Descripción del asset.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Ruta al archivo de miniatura.</summary>
    public string ThumbnailPath { get; set; } = string.Empty;

    /// <summary>Tags separados por comas (ej: "trees,tropical,small").</summary>
    public string TagsCsv { get; set; } = string.Empty;

    /// <summary>Indica si el asset ha sido marcado como favorito.</summary>
    public bool IsFavorite { get; set; }

    /// <summary>Alto del asset. Null si no tiene metadatos.</summary>
    public double? Height { get; set; }

    /// <summary>Diámetro de copa. Null si no tiene metadatos.</summary>
    public double? CrownDiameter { get; set; }

    /// <summary>Indica si la imagen fue seleccionada manualmente por el usuario.</summary>
    public bool IsThumbnailManual { get; set; }

    /// <summary>
    /// Fecha/hora en que fue indexado por el motor de IA.
    /// Null = pendiente de indexar. Non-null = ya procesado.
    /// </summary>
    public DateTime? AiIndexedAt { get; set; }

    /// <summary>Archivos físicos asociados a este asset.</summary>
    public List<AssetFileEntity> Files { get; set; } = new();
}
