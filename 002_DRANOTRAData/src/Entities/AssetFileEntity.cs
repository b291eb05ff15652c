namespace DRANOTRA.Data.Entities;

/// <summary>
/// Representa un archivo físico asociado a un asset.
/// Cada asset puede tener múltiples archivos (uno por cada motor de render/exportación).
/// </summary>
public class AssetFileEntity
{
    /// <summary>Identificador único autogenerado.</summary>
    public int Id { get; set; }

    /// <summary>Referencia al asset padre.</summary>
    public Guid AssetEntityId { get; set; }

    /// <summary>Ruta completa al archivo físico en disco.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>Extensión del archivo (ej: ".max", ".fbx", ".c4d").</summary>
    public string Extension { get; set; } = string.Empty;

    /// <summary>
    /// Motor de render asociado.
    /// Ejemplos: "3ds Max Vray", "C4D Vray", "Blender", "FBX Engine", "Texture", "HDR".
    /// </summary>
    public string RenderEngine { get; set; } = string.Empty;
}
