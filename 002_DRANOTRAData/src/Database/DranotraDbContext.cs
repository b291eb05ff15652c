using DRANOTRA.Core.Services;
using DRANOTRA.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DRANOTRA.Data.Database;

/// <summary>
/// Contexto de EF Core para la base de datos SQLite de DRANOTRA Browser.
/// Cada consumidor debe tomar su propia instancia con <c>using</c>.
/// </summary>
public class DranotraDbContext : DbContext
{
    /// <summary>
    /// These paths are resolved once per process, on first use of the context type.
    /// </summary>
    private static readonly string DatabasePath   = AppPaths.DatabasePath;
    private static readonly string DatabaseFolder = Path.GetDirectoryName(DatabasePath)!;

    /// <summary>Assets indexados en todas las bibliotecas.</summary>
    public DbSet<AssetEntity> Assets => Set<AssetEntity>();

    /// <summary>Archivos físicos asociados a cada asset.</summary>
    public DbSet<AssetFileEntity> AssetFiles => Set<AssetFileEntity>();

    /// <summary>Historial de escaneos ejecutados por biblioteca.</summary>
    public DbSet<ScanHistoryEntity> ScanHistory => Set<ScanHistoryEntity>();

    /// <summary>Colecciones de assets.</summary>
    public DbSet<CollectionEntity> Collections => Set<CollectionEntity>();

    /// <summary>Relaciones N:M entre colecciones y assets.</summary>
    public DbSet<CollectionAssetEntity> CollectionAssets => Set<CollectionAssetEntity>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // This runs for every new context. SQLite creates a missing database file but not missing
        // folders, and the call does nothing if the folder already exists.
        Directory.CreateDirectory(DatabaseFolder);
        optionsBuilder.UseSqlite($"Data Source={DatabasePath}");
    }

    /// <summary>
    /// CollectionAssetEntity has no navigations, so no foreign key or cascade ties it to
    /// collections or assets. Its rows must be removed explicitly.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Índice único compuesto para evitar duplicados por biblioteca + clave interna
        modelBuilder.Entity<AssetEntity>()
            .HasIndex(a => new { a.Library, a.InternalKey })
            .IsUnique();

        // FK hacia el asset padre — se borran en cascada
        modelBuilder.Entity<AssetEntity>()
            .HasMany(a => a.Files)
            .WithOne()
            .HasForeignKey(f => f.AssetEntityId)
            .OnDelete(DeleteBehavior.Cascade);

        // Un asset no puede estar dos veces en la misma colección
        modelBuilder.Entity<CollectionAssetEntity>()
            .HasIndex(ca => new { ca.CollectionId, ca.AssetEntityId })
            .IsUnique();
    }
}
