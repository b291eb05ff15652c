namespace DRANOTRA.Data.Entities;

/// <summary>
/// Registro de un escaneo ejecutado sobre una biblioteca.
/// </summary>
public class ScanHistoryEntity
{
    /// <summary>Identificador único autogenerado.</summary>
    public int Id { get; set; }

    /// <summary>Nombre de la biblioteca escaneada (ej: "Urban").</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Fecha y hora en que se realizó el escaneo.</summary>
    public DateTime ScannedAt { get; set; }

    /// <summary>Número de carpetas (assets) encontradas.</summary>
    public int FolderCount { get; set; }

    /// <summary>Número total de archivos escaneados.</summary>
    public int FileCount { get; set; }

    /// <summary>Número de assets válidos detectados.</summary>
    public int AssetCount { get; set; }

    /// <summary>Duración del escaneo en milisegundos.</summary>
    public long DurationMs { get; set; }
}
