using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRANOTRA.Core.Interfaces;
using DRANOTRA.Core.Models;
using DRANOTRA.Data.Database;
using DRANOTRA.Data.Entities;
using DRANOTRA.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace DRANOTRA.Data.Repositories
{
    public class AssetRepository : IAssetRepository
    {
        /// <summary>
        /// Written so it can run on every start: each statement either checks for existence or
        /// tolerates an object that already exists.
        /// </summary>
        public void EnsureDatabase()
        {
            using var db = new DranotraDbContext();
            // On a brand-new file this creates every table from the model, which may already
            // include the tables and columns added below, so those statements must cope with
            // finding them present.
            db.Database.EnsureCreated();

            // EnsureCreated는 기존 DB에 테이블이 없으면 아무것도 안 함 → 컬렉션 테이블 별도 보장
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""Collections"" (
                ""Id"" TEXT NOT NULL PRIMARY KEY,
                ""Name"" TEXT NOT NULL,
                ""CreatedAt"" TEXT NOT NULL
            );");
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS ""CollectionAssets"" (
                ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_CollectionAssets"" PRIMARY KEY AUTOINCREMENT,
                ""CollectionId"" TEXT NOT NULL,
                ""AssetEntityId"" TEXT NOT NULL
            );");
            // The unique index on the pair stops one asset from being listed twice in the same
            // collection, so inserting a duplicate pair fails in the database.
            db.Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CollectionAssets_CollectionId_AssetEntityId""
              ON ""CollectionAssets"" (""CollectionId"", ""AssetEntityId"");");

            // Add AiIndexedAt column to Assets if not exists
            try
            {
                // SQLite's ALTER TABLE has no IF NOT EXISTS for columns, so the statement is
                // attempted and the SqliteException is caught.
                db.Database.ExecuteSqlRaw(@"ALTER TABLE ""Assets"" ADD COLUMN ""AiIndexedAt"" TEXT NULL;");
            }
            catch (SqliteException)
            {
                // Column already exists, do nothing
            }

            // Add IsThumbnailManual column to Assets if not exists
            try
            {
                // A NOT NULL column needs a default, so existing rows get 0 (false) and their
                // thumbnails stay under scan control.
                db.Database.ExecuteSqlRaw(@"ALTER TABLE ""Assets"" ADD COLUMN ""IsThumbnailManual"" INTEGER NOT NULL DEFAULT 0;");
            }
            catch (SqliteException)
            {
                // Column already exists, do nothing
            }
        }

        public async Task<List<Asset>> GetAssetsByLibraryAsync(string library)
        {
            using var db = new DranotraDbContext();
            var entities = await db.Assets
                .Include(a => a.Files)
                .Where(a => a.Library == library)
                .ToListAsync();
            // Sorting by Name happens in memory, after entities are mapped to domain objects.
            return entities.Select(ToDomain).OrderBy(a => a.Name).ToList();
        }

        public async Task SyncScanResultAsync(string library, AssetLibrary scanned)
        {
            using var db = new DranotraDbContext();
            // ToDictionaryAsync throws on duplicate keys, so InternalKey must be unique within a
            // library.
            var existing = await db.Assets
                .Include(a => a.Files)
                .Where(a => a.Library == library)
                .ToDictionaryAsync(a => a.InternalKey);

            // Every key seen in the scan is recorded, and any stored asset whose key is missing
            // from this set is deleted below.
            var scannedKeys = new HashSet<string>();

            foreach (var asset in scanned.GetAll())
            {
                scannedKeys.Add(asset.InternalKey);

                if (existing.TryGetValue(asset.InternalKey, out var entity))
                {
                    ApplyToEntity(asset, entity);

                    // File rows are not matched one by one: the old set is cleared and the scan's
                    // files are added as new entities.
                    entity.Files.Clear();
                    foreach (var file in asset.Files)
                        entity.Files.Add(ToFileEntity(file));
                }
                else
                {
                    // Library is only set when the asset is created, because ApplyToEntity never
                    // writes it.
                    var newEntity = new AssetEntity { Library = library };
                    ApplyToEntity(asset, newEntity);
                    foreach (var file in asset.Files)
                        newEntity.Files.Add(ToFileEntity(file));
                    db.Assets.Add(newEntity);
                }
            }

            // 폴더에서 사라진 에셋은 DB에서도 제거 (컬렉션 멤버십 포함)
            var stale = existing.Values.Where(e => !scannedKeys.Contains(e.InternalKey)).ToList();
            // Example: stored keys A, B and C with a scan of A, C and D leaves A and C updated,
            // inserts D, and deletes B along with its collection memberships.
            var staleIds = stale.Select(e => e.Id).ToList();
            // The CollectionAssets table created above declares no foreign key, so memberships of
            // deleted assets are removed explicitly.
            db.CollectionAssets.RemoveRange(db.CollectionAssets.Where(ca => staleIds.Contains(ca.AssetEntityId)));
            db.Assets.RemoveRange(stale);

            // One SaveChangesAsync call commits all inserts, updates and deletions together.
            await db.SaveChangesAsync();
        }

        public async Task SetFavoriteAsync(string library, string internalKey, bool isFavorite)
        {
            using var db = new DranotraDbContext();
            var entity = await db.Assets.FirstOrDefaultAsync(a => a.Library == library && a.InternalKey == internalKey);
            // An unknown library or key returns quietly, with no exception and nothing saved.
            if (entity == null) return;
            entity.IsFavorite = isFavorite;
            await db.SaveChangesAsync();
        }

        public async Task SetManualThumbnailAsync(string library, string internalKey, string thumbnailPath)
        {
            using var db = new DranotraDbContext();
            var entity = await db.Assets.FirstOrDefaultAsync(a => a.Library == library && a.InternalKey == internalKey);
            if (entity == null) return;
            entity.ThumbnailPath = thumbnailPath;
            // The flag makes ApplyToEntity skip ThumbnailPath on later syncs, so a chosen
            // thumbnail survives rescans.
            entity.IsThumbnailManual = true;
            await db.SaveChangesAsync();
        }

        public async Task SetTagsAsync(string library, string internalKey, List<string> tags)
        {
            using var db = new DranotraDbContext();
            var entity = await db.Assets.FirstOrDefaultAsync(a => a.Library == library && a.InternalKey == internalKey);
            if (entity == null) return;
            // Replaces every tag. Readers split on commas and drop empty entries, so a tag that
            // contains a comma comes back as separate tags, and an empty list is stored as an
            // empty string.
            entity.TagsCsv = string.Join(",", tags);
            await db.SaveChangesAsync();
        }

        public async Task AddScanHistoryAsync(string library, LibraryScanResult result)
        {
            using var db = new DranotraDbContext();
            db.ScanHistory.Add(new ScanHistoryEntity
            {
                Library = library,
                ScannedAt = DateTime.Now,
                FolderCount = result.FolderCount,
                FileCount = result.FileCount,
                AssetCount = result.AssetCount,
                DurationMs = (long)result.ScanTime.TotalMilliseconds
            });
            await db.SaveChangesAsync();
        }

        public async Task<List<LibrarySummary>> GetLibrarySummariesAsync()
        {
            using var db = new DranotraDbContext();
            // Grouping and counting run in the database, so a library with no assets has no
            // summary row.
            return await db.Assets
                .GroupBy(a => a.Library)
                .Select(g => new LibrarySummary
                {
                    Library = g.Key,
                    AssetCount = g.Count(),
                    FavoriteCount = g.Count(a => a.IsFavorite)
                })
                .OrderBy(s => s.Library)
                .ToListAsync();
        }

        public async Task<List<ScanHistoryEntry>> GetRecentScanHistoryAsync(int take = 20)
        {
            using var db = new DranotraDbContext();
            // Newest entries come first, ordered by the local-time ScannedAt values, and at most
            // take rows are returned.
            return await db.ScanHistory
                .OrderByDescending(s => s.ScannedAt)
                .Take(take)
                .Select(s => new ScanHistoryEntry
                {
                    Library = s.Library,
                    ScannedAt = s.ScannedAt,
                    FolderCount = s.FolderCount,
                    FileCount = s.FileCount,
                    AssetCount = s.AssetCount,
                    DurationMs = s.DurationMs
                })
                .ToListAsync();
        }

        // 스캔 대상에서 빠진(config prune으로 사라진) 라이브러리의 데이터를 통째로 정리
        public async Task PruneLibrariesNotInAsync(List<string> keepLibraryNames)
        {
            using var db = new DranotraDbContext();

            // Removes every asset whose library is not in the list; an empty list selects all
            // assets.
            var staleAssets = await db.Assets.Where(a => !keepLibraryNames.Contains(a.Library)).ToListAsync();
            // History is only cleaned here for libraries that still have assets, so if no stale
            // asset exists the method returns before any history is touched.
            if (staleAssets.Count == 0) return;

            var staleAssetIds = staleAssets.Select(a => a.Id).ToList();
            // Library names for the history cleanup come from the stale assets themselves.
            var staleLibraryNames = staleAssets.Select(a => a.Library).Distinct().ToList();

            var staleMemberships = await db.CollectionAssets
                .Where(ca => staleAssetIds.Contains(ca.AssetEntityId))
                .ToListAsync();
            var staleHistory = await db.ScanHistory
                .Where(s => staleLibraryNames.Contains(s.Library))
                .ToListAsync();

            db.CollectionAssets.RemoveRange(staleMemberships);
            db.ScanHistory.RemoveRange(staleHistory);
            db.Assets.RemoveRange(staleAssets);

            await db.SaveChangesAsync();
        }

        public async Task<List<Asset>> GetAssetsPendingAiIndexAsync()
        {
            using var db = new DranotraDbContext();
            var entities = await db.Assets
                .Include(a => a.Files)
                .Where(a => a.AiIndexedAt == null && a.ThumbnailPath != "")
                .ToListAsync();
            return entities.Select(ToDomain).ToList();
        }

        public async Task SaveAiTagsAsync(string library, string internalKey, List<string> newTags)
        {
            using var db = new DranotraDbContext();
            var entity = await db.Assets.FirstOrDefaultAsync(a => a.Library == library && a.InternalKey == internalKey);
            if (entity == null) return;

            // Existing tags are kept and new ones appended. Matching ignores case, so an existing
            // "Oak" blocks a new "oak", and blank or whitespace tags are skipped.
            var existingTags = string.IsNullOrWhiteSpace(entity.TagsCsv)
                ? new List<string>()
                : entity.TagsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            foreach (var tag in newTags)
            {
                if (!string.IsNullOrWhiteSpace(tag) && !existingTags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                {
                    existingTags.Add(tag);
                }
            }

            entity.TagsCsv = string.Join(",", existingTags);
            // AiIndexedAt is set even when no tag was added, which moves the asset out of
            // GetAssetsPendingAiIndexAsync's results.
            entity.AiIndexedAt = DateTime.Now;
            await db.SaveChangesAsync();
        }

        public async Task<(int Total, int Indexed)> GetAiIndexStatusAsync()
        {
            using var db = new DranotraDbContext();
            // Two separate queries. Indexed uses the same thumbnail filter as total, so it can't
            // exceed total unless data changes between the queries.
            int total = await db.Assets.CountAsync(a => a.ThumbnailPath != "");
            int indexed = await db.Assets.CountAsync(a => a.ThumbnailPath != "" && a.AiIndexedAt != null);
            return (total, indexed);
        }

        public async Task<int> ApplyNameBasedTagsAsync()
        {
            using var db = new DranotraDbContext();
            // Loads assets from every library, without their files, because only Name, Category
            // and TagsCsv are used.
            var entities = await db.Assets.ToListAsync();
            int updatedCount = 0;

            foreach (var entity in entities)
            {
                var extractedTags = AssetNameTagExtractor.ExtractTags(entity.Name, entity.Category);
                if (extractedTags.Count == 0) continue;

                var existingTags = string.IsNullOrWhiteSpace(entity.TagsCsv)
                    ? new List<string>()
                    : entity.TagsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

                // The list only grows, so a changed count means at least one new tag. Only then is
                // TagsCsv rewritten and the asset counted. Example: existing "Tree,oak" with
                // extracted ["Oak","Broadleaf"] adds only Broadleaf, so the count goes from 2 to 3
                // and updatedCount rises by one.
                int initialCount = existingTags.Count;
                foreach (var tag in extractedTags)
                {
                    if (!existingTags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                    {
                        existingTags.Add(tag);
                    }
                }

                if (existingTags.Count != initialCount)
                {
                    entity.TagsCsv = string.Join(",", existingTags);
                    updatedCount++;
                }
            }

            // All changed assets are saved in one call, and the return value counts assets, not
            // tags.
            await db.SaveChangesAsync();
            return updatedCount;
        }

        /// <summary>
        /// Copies only the fields a scan owns. IsFavorite, tags and AiIndexedAt are left alone, so
        /// user and AI edits survive a resync.
        /// </summary>
        private static void ApplyToEntity(Asset asset, AssetEntity entity)
        {
            entity.InternalKey = asset.InternalKey;
            entity.Name = asset.Name;
            entity.Category = asset.Category;
            if (!entity.IsThumbnailManual)
            {
                entity.ThumbnailPath = asset.Metadata.ThumbnailPath;
            }
        }

        private static AssetFileEntity ToFileEntity(AssetFile file)
        {
            return new AssetFileEntity
            {
                FilePath = file.FilePath,
                Extension = file.Extension,
                RenderEngine = file.RenderEngine
            };
        }

        /// <summary>
        /// Maps an entity to its domain object. Files are copied from entity.Files, which the
        /// callers in this class load with Include before mapping.
        /// </summary>
        internal static Asset ToDomain(AssetEntity entity)
        {
            return new Asset
            {
                Id = entity.Id,
                InternalKey = entity.InternalKey,
                Name = entity.Name,
                Library = entity.Library,
                Category = entity.Category,
                IsFavorite = entity.IsFavorite,
                Metadata = new AssetMetadata
                {
                    ScientificName = entity.ScientificName,
                    Description = entity.Description,
                    ThumbnailPath = entity.ThumbnailPath,
                    IsThumbnailManual = entity.IsThumbnailManual,
                    Height = entity.Height,
                    CrownDiameter = entity.CrownDiameter,
                    Tags = string.IsNullOrWhiteSpace(entity.TagsCsv)
                        ? new List<string>()
                        : entity.TagsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
                },
                Files = entity.Files.Select(f => new AssetFile
                {
                    FilePath = f.FilePath,
                    Extension = f.Extension,
                    RenderEngine = f.RenderEngine
                }).ToList()
            };
        }
    }
}
