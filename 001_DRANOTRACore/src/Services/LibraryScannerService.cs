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
        /// The engine part is a whole word of the file name: "_Corona", "-VRay", " V-Ray", "_fstorm".
        /// </summary>
        private static readonly Regex EnginePart = new(@"[_\-\s.]+(corona|v-?ray|fstorm|octane)(?=$|[_\-\s.])", RegexOptions.IgnoreCase);

        /// <summary>
        /// Throws when the folder does not exist. InternalKey is the model's path relative to the
        /// root without the engine part, so it stays the same across rescans.
        /// </summary>
        public LibraryScanResult Scan(string rootPath, string libraryName)
        {
            if (!Directory.Exists(rootPath))
                throw new DirectoryNotFoundException(CoreText.Format("CORE_PastaBibliotecaNaoEncontradaFormat", rootPath));

            var watch = Stopwatch.StartNew();
            var root = Path.GetFullPath(rootPath);
            var result = new LibraryScanResult();
            result.Root = ScanFolder(root, root, libraryName, result);
            result.AssetCount = result.AssetLibrary.GetAll().Count;
            result.ScanTime = watch.Elapsed;
            return result;
        }

        private static FolderNode ScanFolder(string folder, string root, string libraryName, LibraryScanResult result)
        {
            var node = new FolderNode { Name = Path.GetFileName(folder.TrimEnd('\\', '/')), FullPath = folder };
            var files = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            result.FileCount += files.Count;
            var images = files.Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();

            foreach (var file in files.Where(f => string.Equals(Path.GetExtension(f), ".max", StringComparison.OrdinalIgnoreCase)))
            {
                var stem = Path.GetFileNameWithoutExtension(file);
                var engine = EnginePart.Match(stem);
                var model = engine.Success ? stem.Remove(engine.Index, engine.Length) : stem;
                var key = Path.GetRelativePath(root, Path.Combine(folder, model)).Replace('\\', '/');

                var asset = result.AssetLibrary.GetOrCreate(key, () => new Asset
                {
                    InternalKey = key,
                    Name = Regex.Replace(model, @"[_\-\s]+", " ").Trim(),
                    Library = libraryName,
                    Category = node.Name,
                    Metadata = new AssetMetadata { ThumbnailPath = FindThumbnail(images, model) }
                });
                asset.Files.Add(new AssetFile
                {
                    FilePath = file,
                    Extension = Path.GetExtension(file).ToLowerInvariant(),
                    RenderEngine = engine.Success ? EngineName(engine.Groups[1].Value) : "Unknown"
                });
            }

            foreach (var child in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                result.FolderCount++;
                node.Children.Add(ScanFolder(child, root, libraryName, result));
            }

            return node;
        }

        // Imagem com o nome do modelo primeiro; senao, a primeira imagem da pasta.
        private static string FindThumbnail(List<string> images, string model) =>
            images.FirstOrDefault(i => string.Equals(Path.GetFileNameWithoutExtension(i), model, StringComparison.OrdinalIgnoreCase))
            ?? images.FirstOrDefault()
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
