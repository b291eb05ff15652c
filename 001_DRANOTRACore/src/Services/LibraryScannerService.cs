using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using DRANOTRA.Core.Localization;
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Services
{
    /// <summary>
    /// Varre a pasta de uma biblioteca: cada .max e um modelo, e os arquivos do mesmo modelo
    /// feitos para varias engines ("Acer_01_Corona.max", "Acer_01_VRay.max") viram um so asset.
    /// </summary>
    public class LibraryScannerService
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };

        /// <summary>
        /// An engine word may carry a version and stand in brackets: "Corona", "vray5", "(Corona)".
        /// </summary>
        private const string EngineWord = @"[(\[]?(corona|v-?ray|fstorm|octane)\d*[)\]]?";

        /// <summary>
        /// The engine part is a whole word of the file name: "_Corona", "-VRay", " V-Ray", "_fstorm".
        /// </summary>
        private static readonly Regex EnginePart = new(@"[_\-\s.]+" + EngineWord + @"(?=$|[_\-\s.])", RegexOptions.IgnoreCase);

        /// <summary>
        /// A folder whose whole name is an engine word ("Acer/Corona/Acer_01.max").
        /// </summary>
        private static readonly Regex EngineFolder = new("^" + EngineWord + "$", RegexOptions.IgnoreCase);

        // Pastas que nao podem ser lidas (System Volume Information, $RECYCLE.BIN) sao puladas.
        private static readonly EnumerationOptions SkipUnreadable = new();

        /// <summary>
        /// Throws when the folder does not exist. InternalKey is the model's path relative to the
        /// root without the engine part or engine folders, so it stays the same across rescans.
        /// </summary>
        public LibraryScanResult Scan(string rootPath, string libraryName)
        {
            if (!Directory.Exists(rootPath))
                throw new DirectoryNotFoundException(CoreText.Format("CORE_PastaBibliotecaNaoEncontradaFormat", rootPath));

            var watch = Stopwatch.StartNew();
            var root = Path.GetFullPath(rootPath);
            var result = new LibraryScanResult();
            result.Root = ScanFolder(root, "", null, null, libraryName, result);
            result.AssetCount = result.AssetLibrary.GetAll().Count;
            result.ScanTime = watch.Elapsed;
            return result;
        }

        // keyFolder: the folder's path in the key, without engine folders; category and folderEngine
        // come from above when this folder or one above it is an engine folder.
        private static FolderNode ScanFolder(string folder, string keyFolder, string? category, string? folderEngine, string libraryName, LibraryScanResult result)
        {
            var node = new FolderNode { Name = Path.GetFileName(folder.TrimEnd('\\', '/')), FullPath = folder };
            category ??= node.Name;
            var files = Directory.GetFiles(folder, "*", SkipUnreadable).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            result.FileCount += files.Count;
            var images = files.Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
            var models = files.Where(f => string.Equals(Path.GetExtension(f), ".max", StringComparison.OrdinalIgnoreCase))
                .Select(f => (file: f, stem: Path.GetFileNameWithoutExtension(f), engine: EnginePart.Match(Path.GetFileNameWithoutExtension(f))))
                .Select(m => (m.file, m.engine, model: m.engine.Success ? m.stem.Remove(m.engine.Index, m.engine.Length) : m.stem))
                .ToList();
            var singleModel = models.Select(m => m.model).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;

            foreach (var (file, engine, model) in models)
            {
                var key = Path.Combine(keyFolder, model).Replace('\\', '/');

                var asset = result.AssetLibrary.GetOrCreate(key, () => new Asset
                {
                    InternalKey = key,
                    Name = Regex.Replace(model, @"[_\-\s]+", " ").Trim(),
                    Library = libraryName,
                    Category = category,
                    Metadata = new AssetMetadata { ThumbnailPath = FindThumbnail(images, model, file, singleModel) }
                });
                asset.Files.Add(new AssetFile
                {
                    FilePath = file,
                    Extension = Path.GetExtension(file).ToLowerInvariant(),
                    RenderEngine = engine.Success ? EngineName(engine.Groups[1].Value) : folderEngine ?? "Unknown"
                });
            }

            foreach (var child in Directory.GetDirectories(folder, "*", SkipUnreadable).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                result.FolderCount++;
                var engineFolder = EngineFolder.Match(Path.GetFileName(child));
                node.Children.Add(engineFolder.Success
                    ? ScanFolder(child, keyFolder, category, EngineName(engineFolder.Groups[1].Value), libraryName, result)
                    : ScanFolder(child, Path.Combine(keyFolder, Path.GetFileName(child)), null, folderEngine, libraryName, result));
            }

            return node;
        }

        // Imagem com o nome do modelo ou do arquivo; senao, uma que comece pelo nome do modelo; a
        // primeira imagem da pasta so quando a pasta tem um unico modelo; senao, nenhuma.
        private static string FindThumbnail(List<string> images, string model, string file, bool singleModel) =>
            images.FirstOrDefault(i => new[] { model, Path.GetFileNameWithoutExtension(file) }.Contains(Path.GetFileNameWithoutExtension(i), StringComparer.OrdinalIgnoreCase))
            ?? images.FirstOrDefault(i => Regex.IsMatch(Path.GetFileNameWithoutExtension(i), "^" + Regex.Escape(model) + @"[_\-\s.]", RegexOptions.IgnoreCase))
            ?? (singleModel ? images.FirstOrDefault() : null)
            ?? "";

        private static string EngineName(string part) => part.ToLowerInvariant() switch
        {
            "corona" => "Corona",
            "fstorm" => "FStorm",
            "octane" => "Octane",
            _ => "V-Ray"
        };
    }
}
