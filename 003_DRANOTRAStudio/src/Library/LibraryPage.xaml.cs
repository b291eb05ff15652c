/*
 * Lists assets from configured library folders and filters them in a grid, with a preview pane,
 * tag editing and collections. Assets come either from the repository cache (LoadFromCacheAsync,
 * which rebuilds the folder tree from stored file paths) or from a disk scan (ScanAndSyncAsync,
 * which syncs each library to the repository and reads it back). Either way SetCurrentAssets
 * replaces _currentLibrary. ApplyFilters then narrows it by search text, favorites, the selected
 * tree node and the active tags before loading the grid. Handlers that change any of that shared
 * state call ApplyFilters again. The _scanning flag keeps a cache load or a second scan from
 * running beside a scan.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DRANOTRA.Core.Logging;
using DRANOTRA.Core.MaxBridge;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;
using DRANOTRA.Data.Repositories;
using DRANOTRA.Studio.Localization;
using Microsoft.Win32;

namespace DRANOTRA.Studio.Library
{
    public partial class LibraryPage : Page
    {
        /// <summary>
        /// Read again on every load and scan, so edits to the configured libraries take effect on
        /// the next Carregar or Atualizar without a restart.
        /// </summary>
        private readonly SettingsService _settingsService = new();
        private readonly LibraryScannerService _scanner = new();
        /// <summary>
        /// Persistent store behind the cache view; favorites, tags and manual thumbnails are
        /// written here, keyed by library name plus internal key.
        /// </summary>
        private readonly IAssetRepository _assetRepository = new AssetRepository();
        private readonly ICollectionRepository _collectionRepository = new CollectionRepository();
        private readonly IMaxBridgeService _maxBridgeService = new MaxBridgeService();
        /// <summary>
        /// Assigned in the constructor rather than inline because it is built from the settings and
        /// bridge instances held in the fields above.
        /// </summary>
        private readonly AssetImportCoordinator _importCoordinator;

        /// <summary>
        /// The asset set ApplyFilters queries. SetCurrentAssets replaces it whole, with either
        /// every configured library's assets or the contents of one collection.
        /// </summary>
        private AssetLibrary _currentLibrary = new();
        /// <summary>
        /// Non-null only when exactly one asset is selected. Async continuations compare against it
        /// to learn whether the asset they worked on is still the one shown.
        /// </summary>
        private Asset? _selectedAsset;
        /// <summary>
        /// The full grid selection. Import and add-to-collection iterate it, so they work for one
        /// asset or many.
        /// </summary>
        private List<Asset> _selectedAssets = new();
        /// <summary>
        /// Last list loaded by RefreshCollectionsAsync. Collection chips look up names here, so an
        /// id missing from this list gets no chip.
        /// </summary>
        private List<Collection> _collections = new();
        private bool _showFavoritesOnly;
        /// <summary>
        /// Id of the collection whose contents are in _currentLibrary; null means the library view.
        /// Clicking the same collection row again sets it back to null.
        /// </summary>
        private Guid? _activeCollectionId;
        /// <summary>
        /// Filter carried by the selected tree node; null places no folder or library restriction
        /// on the grid.
        /// </summary>
        private TreeFilter? _activeTreeFilter;
        /// <summary>
        /// Case-insensitive, so "Oak" and "oak" count as one filter tag. An asset must carry every
        /// tag in the set to pass.
        /// </summary>
        private readonly HashSet<string> _activeTags = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Chooses which chip form RenderTags builds: removable chips while editing,
        /// filter-toggling chips otherwise.
        /// </summary>
        private bool _editingTags;
        /// <summary>True while ScanAndSyncAsync runs; a scan asked for meanwhile is skipped.</summary>
        private bool _scanning;
        /// <summary>
        /// Each keystroke restarts this timer, so the filter runs once, 300 ms after the last
        /// keystroke, instead of on every character.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };

        public LibraryPage()
        {
            // Must come first: the named controls wired below are created by InitializeComponent.
            InitializeComponent();
            _importCoordinator = new AssetImportCoordinator(_settingsService, _maxBridgeService);
            AssetsGrid.SelectionChanged += AssetsGrid_SelectionChanged;
            // Grid-row actions go to the same handlers as the preview-pane buttons, so both paths
            // persist and refresh alike.
            AssetsGrid.FavoriteToggleRequested += ToggleFavorite;
            AssetsGrid.OpenFolderRequested += OpenFolder;
            _searchDebounceTimer.Tick += (_, _) =>
            {
                // Stopping here makes the timer one-shot; otherwise ApplyFilters would repeat
                // every 300 ms.
                _searchDebounceTimer.Stop();
                ApplyFilters();
            };
            // Stopped on unload so a pending tick does not refilter a page that is no longer
            // shown.
            Unloaded += (_, _) => _searchDebounceTimer.Stop();
            // Assets load before collections; the collection rows then show on top of an already
            // filled grid.
            Loaded += async (_, _) =>
            {
                // Carrega os assets do cache primeiro, de forma instantanea
                await LoadFromCacheAsync();
                await RefreshCollectionsAsync();
            };
        }

        /// <summary>
        /// async void because it is a WPF event handler. Search text, favorites and active tags are
        /// left as they are, so the reloaded list is still filtered by them.
        /// </summary>
        private async void LoadLibraries_Click(object sender, RoutedEventArgs e)
        {
            // Botao "Carregar": recarrega o que ja esta na biblioteca (cache),
            // sem rescanear o disco. Para atualizar com mudancas do disco use
            // o botao "Atualizar".
            _activeCollectionId = null;
            // The tree is rebuilt, so the old node's filter would point at a node that no longer
            // exists.
            _activeTreeFilter = null;
            await LoadFromCacheAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Same reset as Carregar, but the assets then come from a fresh disk scan instead of
            // the cache.
            _activeCollectionId = null;
            _activeTreeFilter = null;
            await ScanAndSyncAsync();
        }

        /// <summary>
        /// Carrega o que ja esta na biblioteca (cache) e reconstroi a arvore
        /// a partir dos assets salvos — sem tocar no disco. Se o cache estiver
        /// vazio, faz o scan inicial uma unica vez.
        /// </summary>
        private async Task LoadFromCacheAsync()
        {
            // A running scan rebuilds the tree and the assets itself when it ends.
            if (_scanning)
            {
                // Returning is enough here: the scan's own ending replaces the tree, assets and
                // status.
                return;
            }

            var settings = _settingsService.Load();
            var libraries = settings.GetConfiguredLibraries();

            // With no libraries the tree and grid keep whatever they showed before; only the
            // status line changes.
            if (libraries.Count == 0)
            {
                StatusText.Text = LocalizationManager.Get("LIB_NenhumaBiblioteca");
                return;
            }

            var allAssets = new List<Asset>();
            // Assets are fetched library by library and concatenated. A library with no cached
            // rows simply adds nothing.
            foreach (var library in libraries)
            {
                allAssets.AddRange(await _assetRepository.GetAssetsByLibraryAsync(library.Name));
            }

            // Only a completely empty cache across all libraries triggers the scan. The scan then
            // sets the tree, assets and status itself, which is why this method returns.
            if (allAssets.Count == 0)
            {
                await ScanAndSyncAsync();
                return;
            }

            // Tree first, then the asset set, then the filter pass that fills the grid from that
            // set.
            RebuildTreeFromCache(libraries, allAssets);
            SetCurrentAssets(allAssets);
            ApplyFilters();

            // N0 formats with the current culture's grouping, e.g. 12345 becomes "12,345" under an
            // English culture.
            StatusText.Text = string.Format(
                LocalizationManager.Get("LIB_CacheCarregadoFormat"),
                allAssets.Count.ToString("N0"), libraries.Count);
        }

        /// <summary>
        /// Monta a arvore de pastas a partir dos caminhos ja salvos nos assets,
        /// sem refazer o scan. Preserva a estrutura de pastas dentro de cada
        /// biblioteca: cada raiz configurada vira um no, e dentro dela pastas
        /// virtuais refletem onde cada render vive.
        /// </summary>
        private void RebuildTreeFromCache(
            List<(string Name, string Path)> libraries,
            List<Asset> allAssets)
        {
            // Cleared before rebuilding, so calling this twice never duplicates library nodes.
            LibraryTree.Items.Clear();

            foreach (var library in libraries)
            {
                // A library with a blank path gets no tree node. Its assets stay in the grid, but
                // no node can select them.
                if (string.IsNullOrWhiteSpace(library.Path))
                {
                    continue;
                }

                // Exact, case-sensitive match on library name, the same comparison ApplyFilters
                // uses for a library node.
                var libraryAssets = allAssets.Where(a => a.Library == library.Name).ToList();

                // The folder tree is derived from asset file paths, so it holds only folders that
                // contain at least one asset file.
                var folderRoot = BuildFolderTreeFromAssets(library.Path, libraryAssets);
                var item = CreateTreeItem(folderRoot);
                // The root shows the configured library name instead of the folder name, and its
                // tag filters by library name. Child nodes keep path-prefix filters.
                item.Header = CreateTreeItemHeader(library.Name);
                item.Tag = new TreeFilter(true, library.Name);

                LibraryTree.Items.Add(item);
            }
        }

        /// <summary>
        /// Reconstroi a arvore de pastas derivando os caminhos dos proprios
        /// assets (sem re-scan): para cada pasta usada por algum asset, garante
        /// que ela exista dentro da arvore vinda da raiz.
        /// </summary>
        private static FolderNode BuildFolderTreeFromAssets(string libraryRoot, List<Asset> assets)
        {
            // Trimming trailing separators makes "D:\Lib\" and "D:\Lib" produce the same key. It
            // also makes Path.GetFileName return "Lib" instead of an empty string.
            string normalizedRoot = libraryRoot.TrimEnd('\\', '/');
            var root = new FolderNode
            {
                Name = Path.GetFileName(normalizedRoot),
                FullPath = normalizedRoot
            };

            // Case-insensitive to match Windows paths. Seeding it with the root makes files
            // directly in the root return at once in EnsureFolderPath.
            var nodeByPath = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase)
            {
                [normalizedRoot] = root
            };

            foreach (var asset in assets)
            {
                foreach (var file in asset.Files)
                {
                    // Each file contributes its own directory, so one asset spread over several
                    // folders creates a node in each of them.
                    var dirPath = Path.GetDirectoryName(file.FilePath);
                    // Files with no directory, or outside this library's root prefix, are skipped
                    // and add no node.
                    if (string.IsNullOrEmpty(dirPath) ||
                        !dirPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Shares nodeByPath across all files, so a folder reached by many files is
                    // created only once.
                    EnsureFolderPath(root, nodeByPath, normalizedRoot, dirPath);
                }
            }

            return root;
        }

        private static void EnsureFolderPath(
            FolderNode root,
            Dictionary<string, FolderNode> nodeByPath,
            string libraryRoot,
            string fullDirPath)
        {
            // Fast exit for a directory already seen, checked before any string splitting.
            if (nodeByPath.ContainsKey(fullDirPath))
            {
                return;
            }

            // Worked example: root "D:\Lib", dir "D:\Lib\Trees\Oak" gives relative "Trees\Oak",
            // segments Trees and Oak.
            var relative = fullDirPath.Substring(libraryRoot.Length).Trim('\\', '/');
            // An empty remainder means the directory is the root itself, written differently (for
            // instance with a trailing separator), so nothing is added.
            if (relative.Length == 0)
            {
                return;
            }

            // RemoveEmptyEntries absorbs doubled separators, so "Trees\\Oak" still yields two
            // segments.
            var segments = relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            var current = root;
            var accumulated = libraryRoot;

            foreach (var segment in segments)
            {
                // The example above accumulates "D:\Lib\Trees" and then "D:\Lib\Trees\Oak". Keys
                // are always joined with backslashes, even when the file path used forward
                // slashes.
                accumulated = $"{accumulated}\\{segment}";

                // Intermediate folders are created on demand and reused. Children are stored in
                // encounter order; CreateTreeItem sorts them later.
                if (!nodeByPath.TryGetValue(accumulated, out var node))
                {
                    node = new FolderNode { Name = segment, FullPath = accumulated };
                    current.Children.Add(node);
                    nodeByPath[accumulated] = node;
                }

                current = node;
            }
        }

        /// <summary>
        /// Scans each configured library in turn, syncs the result into the repository, records
        /// scan history, reads the stored assets back and adds a tree node. A failure in one
        /// library is recorded and the loop moves on to the next.
        /// </summary>
        private async Task ScanAndSyncAsync()
        {
            // A second scan beside the running one would add every library to the tree again.
            if (_scanning)
            {
                return;
            }

            // Settings are reloaded here too, so a scan always covers the current library list.
            var settings = _settingsService.Load();
            var libraries = settings.GetConfiguredLibraries();

            if (libraries.Count == 0)
            {
                StatusText.Text = LocalizationManager.Get("LIB_NenhumaBiblioteca");
                return;
            }

            // Set only after the empty-config check, so that early return never leaves the flag
            // set.
            _scanning = true;
            // The tree is cleared up front, and nodes are appended as each library finishes, so it
            // fills in during the scan.
            LibraryTree.Items.Clear();
            StatusText.Text = LocalizationManager.Get("LIB_Escaneando");

            var allAssets = new List<Asset>();
            var errors = new List<string>();
            int totalFolders = 0;
            int totalFiles = 0;
            // Times scanning, syncing and reading back across all libraries. Grid rendering
            // afterwards is not included.
            var watch = Stopwatch.StartNew();

            foreach (var library in libraries)
            {
                try
                {
                    // Task.Run moves the disk walk to the thread pool. After the await the method
                    // resumes on the UI thread, so the tree and status updates below are allowed.
                    var result = await Task.Run(() => _scanner.Scan(library.Path, library.Name));

                    // Sync and history run before the read-back below, so the assets read back
                    // reflect this scan. If any of these steps throws, this library adds no tree
                    // node and no assets.
                    await _assetRepository.SyncScanResultAsync(library.Name, result.AssetLibrary);
                    await _assetRepository.AddScanHistoryAsync(library.Name, result);

                    // Le a biblioteca do banco (ja com a flag IsFavorite)
                    allAssets.AddRange(await _assetRepository.GetAssetsByLibraryAsync(library.Name));

                    // Built from the scanner's own folder tree rather than derived from asset
                    // paths, as the cache path does.
                    var item = CreateTreeItem(result.Root);
                    item.Header = CreateTreeItemHeader(library.Name);
                    item.Tag = new TreeFilter(true, library.Name);
                    LibraryTree.Items.Add(item);

                    // Counted only for libraries that finished without error, so the summary
                    // covers successful scans only.
                    totalFolders += result.FolderCount;
                    totalFiles += result.FileCount;
                }
                catch (Exception ex)
                {
                    // The message is kept for the status line, and the full exception goes to the
                    // log.
                    errors.Add($"{library.Name}: {ex.Message}");
                    AppLogService.Error("Scan", string.Format(LocalizationManager.Get("LIB_LogScanFalhaFormat"), library.Name), ex);
                }
            }

            watch.Stop();
            AppLogService.Info("Scan",
                string.Format(LocalizationManager.Get("LIB_LogScanFormat"), totalFolders, totalFiles, allAssets.Count, watch.Elapsed.TotalSeconds.ToString("F2")));

            // Stored libraries missing from the configured names are pruned only when every
            // library scanned without error. A single failure skips pruning entirely.
            if (errors.Count == 0)
            {
                await _assetRepository.PruneLibrariesNotInAsync(libraries.Select(l => l.Name).ToList());
            }

            // Even after failures the grid shows whatever libraries succeeded.
            SetCurrentAssets(allAssets);
            ApplyFilters();

            var resumo = string.Format(
                LocalizationManager.Get("LIB_ScanResumoFormat"),
                totalFolders,
                totalFiles.ToString("N0"),
                allAssets.Count.ToString("N0"),
                watch.Elapsed.TotalSeconds.ToString("F2"));

            // On errors the summary is kept and the per-library messages are appended, joined with
            // "; ".
            StatusText.Text = errors.Count == 0
                ? resumo
                : string.Format(LocalizationManager.Get("LIB_ErrosFormat"), resumo, string.Join("; ", errors));
            // Cleared only at the very end, after the tree, grid and status all reflect this scan.
            _scanning = false;
        }

        /// <summary>
        /// Rebuilds the asset set from scratch. Each asset is keyed "library::internal key", e.g.
        /// "Main::oak_01", so equal internal keys from two libraries stay separate entries.
        /// </summary>
        private void SetCurrentAssets(List<Asset> assets)
        {
            _currentLibrary = new AssetLibrary();
            foreach (var asset in assets)
            {
                _currentLibrary.GetOrCreate($"{asset.Library}::{asset.InternalKey}", () => asset);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stop then Start restarts the 300 ms wait from this keystroke.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void FavoritesToggle_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; only an explicit true turns on the favorites-only
            // view.
            _showFavoritesOnly = FavoritesToggleButton.IsChecked == true;
            ApplyFilters();
        }

        /// <summary>
        /// Builds one lazy query — search or all, then favorites, then tree node, then tags — and
        /// materializes it once. Every handler that changes the asset set or a filter calls this to
        /// refresh the grid, the tag bar and the result count.
        /// </summary>
        private void ApplyFilters()
        {
            if (_currentLibrary == null)
            {
                return;
            }

            // Whitespace-only search text counts as empty and shows everything.
            IEnumerable<Asset> query = string.IsNullOrWhiteSpace(SearchBox.Text)
                ? _currentLibrary.GetAll()
                : _currentLibrary.Search(SearchBox.Text);

            if (_showFavoritesOnly)
            {
                query = query.Where(a => a.IsFavorite);
            }

            if (_activeTreeFilter != null)
            {
                // Copied to a local so the lambdas below read this one filter object.
                var filter = _activeTreeFilter;
                // A library node matches assets by library name. A folder node matches an asset if
                // any of its files lies in that folder or any subfolder below it.
                query = filter.IsLibrary
                    ? query.Where(asset => asset.Library == filter.Value)
                    : query.Where(asset => asset.Files.Any(file =>
                        IsInFolder(file.FilePath, filter.Value)));
            }

            if (_activeTags.Count > 0)
            {
                // AND semantics: with active tags {oak, summer}, tags [Oak, Summer, tall] pass,
                // while [oak] alone fails. Comparison ignores case.
                query = query.Where(a => _activeTags.All(tag =>
                    a.Metadata.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)));
            }

            // Evaluated once here; the grid and the count below use the same list.
            var result = query.ToList();

            // Redrawn on every filter pass, so the bar always mirrors _activeTags.
            RenderActiveTagsBar();
            AssetsGrid.LoadAssets(result);

            StatusText.Text = string.Format(
                LocalizationManager.Get("LIB_ResultadosFormat"),
                result.Count.ToString("N0"));
        }

        /// <summary>
        /// Requires a separator right after the folder prefix. "D:\Lib\Tree\a.png" is inside
        /// "D:\Lib\Tree", but "D:\Lib\Trees\a.png" is not, because the next char is 's'. A path
        /// equal to the folder itself fails the length check.
        /// </summary>
        private static bool IsInFolder(string filePath, string folder)
        {
            var prefix = folder.TrimEnd('\\', '/');
            return filePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && filePath.Length > prefix.Length
                && (filePath[prefix.Length] == '\\' || filePath[prefix.Length] == '/');
        }

        /// <summary>
        /// Remove returns false when the tag was absent, so one call toggles: it adds a missing tag
        /// and drops a present one.
        /// </summary>
        private void ToggleTagFilter(string tag)
        {
            if (!_activeTags.Remove(tag))
            {
                _activeTags.Add(tag);
            }

            ApplyFilters();
        }

        private void ClearTagFilter_Click(object sender, RoutedEventArgs e)
        {
            // Drops every tag filter at once; search, favorites and tree filters stay.
            _activeTags.Clear();
            ApplyFilters();
        }

        /// <summary>
        /// The bar is collapsed when no tags are active. Each chip shown removes its own tag from
        /// the filter when clicked.
        /// </summary>
        private void RenderActiveTagsBar()
        {
            ActiveTagsPanel.Children.Clear();
            TagFilterBar.Visibility = _activeTags.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var tag in _activeTags)
            {
                ActiveTagsPanel.Children.Add(CreateTagChip(tag, active: true,
                    LocalizationManager.Get("LIB_TagTirarDoFiltro"),
                    () => ToggleTagFilter(tag),
                    LocalizationManager.Get("LIB_TagTirarDoFiltro"),
                    () => ToggleTagFilter(tag)));
            }
        }

        #region Preview e Acoes

        /// <summary>
        /// async void because the grid raises it as an event. The selection is copied so later grid
        /// changes do not alter the stored list.
        /// </summary>
        private async void AssetsGrid_SelectionChanged(IReadOnlyList<Asset> selection)
        {
            _selectedAssets = selection.ToList();
            // _selectedAsset is set only for a single selection; with none or several it is null,
            // which disables the single-asset actions.
            _selectedAsset = _selectedAssets.Count == 1 ? _selectedAssets[0] : null;

            if (_selectedAssets.Count == 0)
            {
                ShowNoSelection();
            }
            else if (_selectedAssets.Count == 1)
            {
                // Awaited because chip loading queries the repository. A newer selection can
                // arrive meanwhile, which RenderCollectionChipsAsync checks for.
                await ShowSingleSelectionAsync(_selectedAssets[0]);
            }
            else
            {
                ShowMultiSelection(_selectedAssets);
            }
        }

        /// <summary>
        /// Resets the labels to their bare captions and disables every action, since no asset is
        /// there to act on.
        /// </summary>
        private void ShowNoSelection()
        {
            SelectedAssetNameText.Text = LocalizationManager.Get("LIB_NenhumAssetSelecionado");
            SelectedAssetCategoryText.Text = LocalizationManager.Get("LIB_Categoria");
            SelectedAssetLibraryText.Text = LocalizationManager.Get("LIB_Biblioteca");
            SelectedAssetEnginesText.Text = LocalizationManager.Get("LIB_Engines");
            SelectedAssetFilesText.Text = LocalizationManager.Get("LIB_Arquivos");
            SelectedPreviewImage.Visibility = Visibility.Collapsed;
            SelectedNoPreviewText.Visibility = Visibility.Visible;
            TagsPanel.Children.Clear();
            CollectionsChipsPanel.Children.Clear();

            PreviewImportButton.Content = LocalizationManager.Get("LIB_ImportarParaMax");
            PreviewFavoriteButton.IsEnabled = false;
            PreviewOpenFolderButton.IsEnabled = false;
            PreviewImportButton.IsEnabled = false;
            NewTagTextBox.IsEnabled = false;
            AddTagButton.IsEnabled = false;
            // With no asset selected this closes the tag editor and renders no chips.
            SetTagEditing(false);
            EditTagsToggle.IsEnabled = false;
            CollectionPickerCombo.IsEnabled = false;
            AddToCollectionButton.IsEnabled = false;
            ExpandPreviewButton.IsEnabled = false;
            ChangeThumbnailButton.IsEnabled = false;
        }

        /// <summary>
        /// Fills the pane for one asset. Labels, preview, favorite label and tags are set before
        /// the awaited collection query; the buttons are enabled after it.
        /// </summary>
        private async Task ShowSingleSelectionAsync(Asset asset)
        {
            SelectedAssetNameText.Text = asset.Name;
            SelectedAssetCategoryText.Text = LocalizationManager.Get("LIB_Categoria") + " " + asset.Category;
            SelectedAssetLibraryText.Text = LocalizationManager.Get("LIB_Biblioteca") + " " + asset.Library;
            SelectedAssetEnginesText.Text = LocalizationManager.Get("LIB_Engines") + " " + GetEnginesText(asset);
            SelectedAssetFilesText.Text = $"{LocalizationManager.Get("LIB_Arquivos")} {asset.Files.Count}";

            LoadSelectedPreview(asset);
            UpdatePreviewFavoriteButton();
            RenderTags(asset);
            await RenderCollectionChipsAsync(asset);

            PreviewImportButton.Content = LocalizationManager.Get("LIB_ImportarParaMax");
            PreviewFavoriteButton.IsEnabled = true;
            PreviewOpenFolderButton.IsEnabled = true;
            PreviewImportButton.IsEnabled = true;
            NewTagTextBox.IsEnabled = true;
            AddTagButton.IsEnabled = true;
            EditTagsToggle.IsEnabled = true;
            CollectionPickerCombo.IsEnabled = true;
            AddToCollectionButton.IsEnabled = true;
            // Expand is only offered when a thumbnail path is set; the path is not checked for
            // existence here.
            ExpandPreviewButton.IsEnabled = !string.IsNullOrWhiteSpace(asset.Metadata.ThumbnailPath);
            ChangeThumbnailButton.IsEnabled = true;

            StatusText.Text = string.Format(LocalizationManager.Get("LIB_SelecionadoFormat"), asset.Name);
        }

        /// <summary>
        /// Summarizes several assets. With 6 selected the category line shows four names plus the
        /// plural "others" text for the remaining 2.
        /// </summary>
        private void ShowMultiSelection(List<Asset> assets)
        {
            SelectedAssetNameText.Text = LocalizationManager.Plural("LIB_AssetsSelecionadosFormat", assets.Count);
            var sample = string.Join(", ", assets.Take(4).Select(a => a.Name));
            if (assets.Count > 4)
            {
                sample += " " + LocalizationManager.Plural("LIB_OutrosFormat", assets.Count - 4);
            }
            SelectedAssetCategoryText.Text = sample;
            SelectedAssetLibraryText.Text = string.Format(
                LocalizationManager.Get("LIB_BibliotecasListaFormat"),
                string.Join(", ", assets.Select(a => a.Library).Distinct()));
            SelectedAssetEnginesText.Text = "";
            SelectedAssetFilesText.Text = string.Format(LocalizationManager.Get("LIB_TotalArquivosFormat"), assets.Sum(a => a.Files.Count));

            // No preview or tag editing for several assets. Import and add-to-collection stay
            // enabled because they iterate every selected asset.
            SelectedPreviewImage.Visibility = Visibility.Collapsed;
            SelectedNoPreviewText.Visibility = Visibility.Visible;
            ExpandPreviewButton.IsEnabled = false;
            ChangeThumbnailButton.IsEnabled = false;
            TagsPanel.Children.Clear();
            CollectionsChipsPanel.Children.Clear();

            PreviewImportButton.Content = LocalizationManager.Plural("LIB_ImportarVariosFormat", assets.Count);
            PreviewFavoriteButton.IsEnabled = false;
            PreviewOpenFolderButton.IsEnabled = false;
            PreviewImportButton.IsEnabled = true;
            NewTagTextBox.IsEnabled = false;
            AddTagButton.IsEnabled = false;
            SetTagEditing(false);
            EditTagsToggle.IsEnabled = false;
            CollectionPickerCombo.IsEnabled = true;
            AddToCollectionButton.IsEnabled = true;

            StatusText.Text = LocalizationManager.Plural("LIB_AssetsSelecionadosFormat", assets.Count);
        }

        /// <summary>
        /// Reloads the collection list, then redraws the side panel and refreshes the picker from
        /// the same list.
        /// </summary>
        private async Task RefreshCollectionsAsync()
        {
            _collections = await _collectionRepository.GetAllAsync();
            RenderCollectionsList();
            CollectionPickerCombo.ItemsSource = _collections;
        }

        /// <summary>
        /// Rebuilds the collection rows from _collections. The active row gets the accent
        /// background, and each row has its own delete button.
        /// </summary>
        private void RenderCollectionsList()
        {
            CollectionsPanel.Children.Clear();

            if (_collections.Count == 0)
            {
                CollectionsPanel.Children.Add(new TextBlock
                {
                    Text = LocalizationManager.Get("LIB_NenhumaColecao"),
                    Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            foreach (var collection in _collections)
            {
                bool active = _activeCollectionId == collection.Id;
                // The active row uses a fixed dark text brush on the accent background; other rows
                // use the theme text brush.
                Brush textBrush = active
                    ? new SolidColorBrush(Color.FromRgb(16, 18, 20))
                    : (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"];

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                grid.Children.Add(new TextBlock
                {
                    Text = $"{collection.Name} ({collection.AssetCount})",
                    Foreground = textBrush,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                var removeButton = new Button
                {
                    Content = "×",
                    Width = 18,
                    Height = 18,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = textBrush,
                    Cursor = Cursors.Hand
                };
                Grid.SetColumn(removeButton, 1);
                removeButton.Click += async (_, e) =>
                {
                    e.Handled = true;
                    // Each lambda captures its own loop variable, so every button deletes the
                    // collection of its own row.
                    await DeleteCollectionAsync(collection);
                };
                grid.Children.Add(removeButton);

                var row = new Border
                {
                    Background = active
                        ? (Brush)Application.Current.Resources["DranotraAccentBrush"]
                        : (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"],
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 6, 6, 6),
                    Margin = new Thickness(0, 0, 0, 6),
                    Cursor = Cursors.Hand,
                    Child = grid
                };

                // Clicking a row toggles that collection on or off as the asset source.
                row.MouseLeftButtonUp += async (_, _) =>
                {
                    await CollectionRowClickAsync(collection);
                };

                CollectionsPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Switches the grid between the library view and one collection's contents. Search,
        /// favorites, tree and tag filters still apply on top of the collection.
        /// </summary>
        private async Task CollectionRowClickAsync(Collection collection)
        {
            if (_activeCollectionId == collection.Id)
            {
                _activeCollectionId = null;
                // If a scan is running this returns at once, and the scan's own ending replaces
                // the assets.
                await LoadFromCacheAsync();
            }
            else
            {
                _activeCollectionId = collection.Id;
                var assets = await _collectionRepository.GetAssetsInCollectionAsync(collection.Id);
                SetCurrentAssets(assets);
                ApplyFilters();
                StatusText.Text = string.Format(
                    LocalizationManager.Get("COL_StatusColecaoFormat"),
                    collection.Name, assets.Count.ToString("N0"));
            }

            // Redrawn so the highlight follows the new active collection.
            RenderCollectionsList();
        }

        private async Task DeleteCollectionAsync(Collection collection)
        {
            // Deleting asks for Yes; any other answer leaves the collection in place.
            var confirm = MessageBox.Show(
                string.Format(LocalizationManager.Get("COL_ExcluirConfirmFormat"), collection.Name),
                "DRANOTRA Landscape AI",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            await _collectionRepository.DeleteAsync(collection.Id);

            // If the deleted collection was the asset source, the page falls back to the library
            // view.
            if (_activeCollectionId == collection.Id)
            {
                _activeCollectionId = null;
                await LoadFromCacheAsync();
            }

            await RefreshCollectionsAsync();

            // The shown asset's chips are redrawn against the refreshed _collections, so the
            // deleted collection's chip disappears.
            if (_selectedAsset != null)
            {
                await RenderCollectionChipsAsync(_selectedAsset);
            }
        }

        private void AddCollection_Click(object sender, RoutedEventArgs e)
        {
            // Fire-and-forget; the method catches creation errors itself and reports them on the
            // status line.
            _ = AddCollectionFromInputAsync();
        }

        private void NewCollectionTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                _ = AddCollectionFromInputAsync();
            }
        }

        private async Task AddCollectionFromInputAsync()
        {
            // Trimmed first, so a name of only spaces is ignored.
            var name = NewCollectionTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            try
            {
                await _collectionRepository.CreateAsync(name);
            }
            catch (Exception ex)
            {
                // The input is kept, so the user can try again.
                StatusText.Text = string.Format(LocalizationManager.Get("LIB_ErroCriarColecaoFormat"), ex.Message);
                return;
            }
            // Cleared only after a successful create; on failure the return above keeps the typed
            // name.
            NewCollectionTextBox.Clear();
            await RefreshCollectionsAsync();
        }

        private async void AddToCollection_Click(object sender, RoutedEventArgs e)
        {
            // Requires at least one selected asset and a Collection picked in the combo; otherwise
            // nothing happens.
            if (_selectedAssets.Count == 0 || CollectionPickerCombo.SelectedItem is not Collection collection)
            {
                return;
            }

            foreach (var asset in _selectedAssets)
            {
                // Added one at a time, in selection order, each awaited before the next.
                await _collectionRepository.AddAssetAsync(collection.Id, asset.Id);
            }

            // Chips are only shown for a single selection, so only that case redraws them.
            if (_selectedAssets.Count == 1)
            {
                await RenderCollectionChipsAsync(_selectedAssets[0]);
            }
            // Refreshed so the asset counts in the side panel include the additions.
            await RefreshCollectionsAsync();
            StatusText.Text = _selectedAssets.Count == 1
                ? string.Format(LocalizationManager.Get("LIB_AdicionadoColecaoFormat"), _selectedAssets[0].Name, collection.Name)
                : string.Format(LocalizationManager.Get("LIB_VariosAdicionadosColecaoFormat"), _selectedAssets.Count, collection.Name);
        }

        private async Task RenderCollectionChipsAsync(Asset asset)
        {
            // Queried first; the panel is touched only after the result arrives.
            var assetCollectionIds = await _collectionRepository.GetCollectionIdsForAssetAsync(asset.Id);

            // The panel is cleared after the query, and only while this asset is still the one
            // shown, so a slower earlier query neither doubles the chips nor shows stale ones.
            if (_selectedAsset != asset)
            {
                return;
            }

            CollectionsChipsPanel.Children.Clear();

            foreach (var collectionId in assetCollectionIds)
            {
                // Ids are resolved against the cached _collections; an id not in that list gets no
                // chip.
                var collection = _collections.FirstOrDefault(c => c.Id == collectionId);
                if (collection == null)
                {
                    continue;
                }

                var chip = new Border
                {
                    Background = (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"],
                    BorderBrush = (Brush)Application.Current.Resources["DranotraBorderBrush"],
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 3, 4, 3),
                    Margin = new Thickness(0, 0, 6, 6)
                };

                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(new TextBlock
                {
                    Text = collection.Name,
                    Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                });

                var removeButton = new Button
                {
                    Content = "×",
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                    Cursor = Cursors.Hand
                };
                // The closure keeps this asset and collection, so the button removes the right
                // pair even if the selection changes later.
                removeButton.Click += async (_, _) =>
                {
                    await RemoveFromCollectionAsync(asset, collection);
                };
                panel.Children.Add(removeButton);

                chip.Child = panel;
                CollectionsChipsPanel.Children.Add(chip);
            }
        }

        private async Task RemoveFromCollectionAsync(Asset asset, Collection collection)
        {
            // The membership is removed in the repository before any UI update.
            await _collectionRepository.RemoveAssetAsync(collection.Id, asset.Id);

            // Chips are redrawn only if this asset is still the one shown.
            if (_selectedAsset == asset)
            {
                await RenderCollectionChipsAsync(asset);
            }

            // Refreshed so the side panel count drops by one.
            await RefreshCollectionsAsync();

            // When the grid is showing this collection, its contents are reloaded so the removed
            // asset leaves the grid.
            if (_activeCollectionId == collection.Id)
            {
                SetCurrentAssets(await _collectionRepository.GetAssetsInCollectionAsync(collection.Id));
                ApplyFilters();
            }
        }

        private void AddTag_Click(object sender, RoutedEventArgs e)
        {
            AddTagFromInput();
        }

        private void NewTagTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AddTagFromInput();
            }
        }

        /// <summary>
        /// Adds the typed tag to the single selected asset. A case-insensitive duplicate adds
        /// nothing: with [Oak], typing "oak" is ignored, but the input is still cleared.
        /// </summary>
        private void AddTagFromInput()
        {
            if (_selectedAsset == null)
            {
                return;
            }

            var tag = NewTagTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            if (!_selectedAsset.Metadata.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            {
                _selectedAsset.Metadata.Tags.Add(tag);
                // The in-memory list changes first, so the UI updates at once. Saving runs in the
                // background and reports failure on the status line without undoing the change.
                _ = PersistTagsAsync(_selectedAsset);
                RenderTags(_selectedAsset);
                // Refiltered because the new tag may make this asset match or fail the active tag
                // filter.
                ApplyFilters();
            }

            NewTagTextBox.Clear();
        }

        /// <summary>
        /// Called from a chip built for this asset, so tag is the exact string held in its list.
        /// </summary>
        private void RemoveTag(Asset asset, string tag)
        {
            asset.Metadata.Tags.Remove(tag);
            _ = PersistTagsAsync(asset);
            if (_selectedAsset == asset)
            {
                // The asset may no longer be selected when its chip is clicked, so chips are
                // redrawn only if it is still shown.
                RenderTags(asset);
            }
            // Always refiltered, since dropping a tag can take the asset out of an active tag
            // filter.
            ApplyFilters();
        }

        /// <summary>
        /// Writes the asset's whole tag list, keyed by library and internal key.
        /// </summary>
        private async Task PersistTagsAsync(Asset asset)
        {
            try
            {
                await _assetRepository.SetTagsAsync(asset.Library, asset.InternalKey, asset.Metadata.Tags);
            }
            catch (Exception ex)
            {
                StatusText.Text = string.Format(LocalizationManager.Get("LIB_ErroSalvarTagsFormat"), ex.Message);
            }
        }

        /// <summary>
        /// Builds one chip per tag. While editing, chips carry only a remove button; otherwise
        /// clicking a chip toggles that tag as a filter. Tags already in _activeTags are drawn
        /// highlighted.
        /// </summary>
        private void RenderTags(Asset asset)
        {
            TagsPanel.Children.Clear();

            foreach (var tag in asset.Metadata.Tags)
            {
                TagsPanel.Children.Add(_editingTags
                    ? CreateTagChip(tag, _activeTags.Contains(tag), null, null,
                        LocalizationManager.Get("LIB_TagRemoverTooltip"), () => RemoveTag(asset, tag))
                    : CreateTagChip(tag, _activeTags.Contains(tag),
                        LocalizationManager.Get("LIB_TagFiltrarTooltip"), () => ToggleTagFilter(tag)));
            }
        }

        private void EditTagsToggle_Click(object sender, RoutedEventArgs e)
        {
            SetTagEditing(EditTagsToggle.IsChecked == true);
        }

        /// <summary>
        /// Also sets the toggle itself, so code paths such as ShowNoSelection can close the editor.
        /// The selected asset's chips are redrawn in the new mode.
        /// </summary>
        private void SetTagEditing(bool editing)
        {
            _editingTags = editing;
            EditTagsToggle.IsChecked = editing;
            TagEditorPanel.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            // A resource reference, unlike a plain assignment, follows later changes to the keyed
            // string.
            EditTagsToggleText.SetResourceReference(TextBlock.TextProperty,
                editing ? "LIB_ConcluirTags" : "LIB_EditarTags");
            if (_selectedAsset != null)
            {
                RenderTags(_selectedAsset);
            }
            if (editing)
            {
                // Focus moves to the input only when editing starts.
                NewTagTextBox.Focus();
            }
        }

        /// <summary>
        /// Builds one tag chip. Active chips get the accent border, text and a tinted background.
        /// onClick adds hover highlighting and a click action, and onRemove adds a × button with
        /// less right padding.
        /// </summary>
        private static Border CreateTagChip(string tag, bool active, string? tooltip, Action? onClick,
            string? removeTooltip = null, Action? onRemove = null)
        {
            var resources = Application.Current.Resources;
            var accent = (Brush)resources["DranotraAccentBrush"];
            var border = active ? accent : (Brush)resources["DranotraBorderBrush"];

            var chip = new Border
            {
                Background = active
                    ? new SolidColorBrush(Color.FromArgb(0x33, 0xA7, 0xD3, 0x4E))
                    : (Brush)resources["DranotraSurfaceLightBrush"],
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, onRemove != null ? 4 : 8, 3),
                Margin = new Thickness(0, 0, 6, 6),
                ToolTip = tooltip
            };

            if (onClick != null)
            {
                chip.Cursor = Cursors.Hand;
                // On leave the chip goes back to its base border, the accent for active chips.
                chip.MouseEnter += (_, _) => chip.BorderBrush = accent;
                chip.MouseLeave += (_, _) => chip.BorderBrush = border;
                chip.MouseLeftButtonUp += (_, _) => onClick();
            }

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = tag,
                Foreground = active ? accent : (Brush)resources["DranotraTextPrimaryBrush"],
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            if (onRemove != null)
            {
                var removeButton = new Button
                {
                    Content = "×",
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = (Brush)resources["DranotraTextSecondaryBrush"],
                    ToolTip = removeTooltip
                };
                removeButton.Click += (_, _) => onRemove();
                panel.Children.Add(removeButton);
            }

            chip.Child = panel;
            return chip;
        }

        /// <summary>
        /// The preview button acts only on a single selection; the grid calls ToggleFavorite
        /// directly for its rows.
        /// </summary>
        private void PreviewFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedAsset != null)
            {
                ToggleFavorite(_selectedAsset);
            }
        }

        private void PreviewOpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedAsset != null)
            {
                OpenFolder(_selectedAsset);
            }
        }

        /// <summary>
        /// Lets the user pick an image file as the selected asset's thumbnail and stores it as a
        /// manual choice.
        /// </summary>
        private async void ChangeThumbnailButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedAsset == null)
            {
                return;
            }

            // The dialog opens in the folder of the asset's first file when it exists; otherwise
            // the initial directory is left empty.
            var assetFolder = Path.GetDirectoryName(_selectedAsset.Files.FirstOrDefault()?.FilePath);
            var dialog = new OpenFileDialog
            {
                Title = string.Format(LocalizationManager.Get("LIB_EscolherThumbFormat"), _selectedAsset.Name),
                Filter = LocalizationManager.Get("LIB_FiltroImagensTodos"),
                InitialDirectory = !string.IsNullOrWhiteSpace(assetFolder) && Directory.Exists(assetFolder)
                    ? assetFolder
                    : string.Empty
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Held in a local because _selectedAsset can change during the await below.
            var asset = _selectedAsset;
            // Set in memory before saving, so the grid and preview can use the new path right
            // away.
            asset.Metadata.ThumbnailPath = dialog.FileName;
            asset.Metadata.IsThumbnailManual = true;
            await _assetRepository.SetManualThumbnailAsync(asset.Library, asset.InternalKey, dialog.FileName);

            // The preview is reloaded only if the same asset is still selected after saving.
            if (_selectedAsset == asset)
            {
                LoadSelectedPreview(asset);
            }
            // Refiltered so the grid reloads and can show the new thumbnail.
            ApplyFilters();
            StatusText.Text = string.Format(LocalizationManager.Get("LIB_ThumbAtualizadoFormat"), asset.Name);
        }

        /// <summary>
        /// One asset goes through TryImport, whose message is shown and whose success flag is
        /// ignored. Several go through ImportMany, which returns one summary line.
        /// </summary>
        private void PreviewImportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedAssets.Count == 0)
            {
                return;
            }

            if (_selectedAssets.Count == 1)
            {
                var (_, message) = _importCoordinator.TryImport(_selectedAssets[0]);
                StatusText.Text = message;
            }
            else
            {
                StatusText.Text = _importCoordinator.ImportMany(_selectedAssets);
            }
        }

        /// <summary>
        /// async void because it also serves as the grid's favorite event handler. It flips the
        /// flag in memory, saves it, then refilters, which drops the asset from a favorites-only
        /// view.
        /// </summary>
        private async void ToggleFavorite(Asset asset)
        {
            asset.IsFavorite = !asset.IsFavorite;
            await _assetRepository.SetFavoriteAsync(asset.Library, asset.InternalKey, asset.IsFavorite);
            ApplyFilters();
            if (_selectedAsset == asset)
            {
                // The preview button label changes only if this asset is the one shown.
                UpdatePreviewFavoriteButton();
            }

            StatusText.Text = asset.IsFavorite
                ? string.Format(LocalizationManager.Get("LIB_FavoritoAdicionadoFormat"), asset.Name)
                : string.Format(LocalizationManager.Get("LIB_FavoritoRemovidoFormat"), asset.Name);
        }

        /// <summary>
        /// Opens Explorer with the asset's first file selected; any other files of the asset are
        /// not considered.
        /// </summary>
        private void OpenFolder(Asset asset)
        {
            var firstFile = asset.Files.FirstOrDefault();
            // No files, or a first file missing on disk, ends with a status message and no
            // Explorer window.
            if (firstFile == null || !File.Exists(firstFile.FilePath))
            {
                StatusText.Text = LocalizationManager.Get("LIB_ArquivoNaoEncontrado");
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{firstFile.FilePath}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                StatusText.Text = string.Format(LocalizationManager.Get("LIB_ErroAbrirPastaFormat"), ex.Message);
            }
        }

        /// <summary>
        /// Shows the remove label for a favorite and the add label otherwise, including when
        /// nothing is selected.
        /// </summary>
        private void UpdatePreviewFavoriteButton()
        {
            if (_selectedAsset == null)
            {
                PreviewFavoriteButton.Content = LocalizationManager.Get("LIB_Favoritar");
                return;
            }

            PreviewFavoriteButton.Content = _selectedAsset.IsFavorite
                ? LocalizationManager.Get("LIB_RemoverFavoritos")
                : LocalizationManager.Get("LIB_Favoritar");
        }

        /// <summary>
        /// Loads the thumbnail into the preview pane, or shows the no-preview text when there is no
        /// path or the image cannot be read.
        /// </summary>
        private void LoadSelectedPreview(Asset asset)
        {
            if (string.IsNullOrWhiteSpace(asset.Metadata.ThumbnailPath))
            {
                SelectedPreviewImage.Visibility = Visibility.Collapsed;
                SelectedNoPreviewText.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // new Uri needs an absolute path or URI; a relative one throws and falls into the
                // catch below.
                bitmap.UriSource = new Uri(asset.Metadata.ThumbnailPath);
                // OnLoad reads the whole image during EndInit, so the image file is not held open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                SelectedPreviewImage.Source = bitmap;
                SelectedPreviewImage.Visibility = Visibility.Visible;
                SelectedNoPreviewText.Visibility = Visibility.Collapsed;
            }
            catch
            {
                SelectedPreviewImage.Visibility = Visibility.Collapsed;
                SelectedNoPreviewText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Decodes the same thumbnail again for the full-size overlay and fills in the asset's
        /// name, library and category.
        /// </summary>
        private void ExpandPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedAsset == null || string.IsNullOrWhiteSpace(_selectedAsset.Metadata.ThumbnailPath))
            {
                return;
            }

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(_selectedAsset.Metadata.ThumbnailPath);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                PreviewOverlayImage.Source = bitmap;
                PreviewOverlayNameText.Text = _selectedAsset.Name;
                PreviewOverlayInfoText.Text = $"{_selectedAsset.Library} · {_selectedAsset.Category}";
                PreviewOverlay.Visibility = Visibility.Visible;
            }
            catch
            {
                // Ignora se a imagem nao puder ser aberta.
            }
        }

        /// <summary>
        /// A click anywhere on the overlay hides it.
        /// </summary>
        private void PreviewOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PreviewOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Example: file engines ["B", "Unknown", "", "A", "B"] give "A  •  B". If nothing is left,
        /// the localized not-identified text is used instead.
        /// </summary>
        private static string GetEnginesText(Asset asset)
        {
            // Coleta engine dos arquivos e remove vazios, duplicados e "Unknown"
            // (Unknown nao carrega informacao, so ruido visual).
            var engines = asset.Files
                .Select(f => f.RenderEngine)
                .Where(e => !string.IsNullOrWhiteSpace(e) && e != "Unknown")
                .Distinct()
                .OrderBy(e => e);

            var joined = string.Join("  •  ", engines);
            return string.IsNullOrWhiteSpace(joined)
                ? LocalizationManager.Get("LIB_EngineNaoIdentificada")
                : joined;
        }

        private static TextBlock CreateTreeItemHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"]
            };
        }

        /// <summary>
        /// Recursively turns a folder node into tree items, tagging each with a folder filter on
        /// its full path. Children are sorted with NaturalStringComparer.
        /// </summary>
        private TreeViewItem CreateTreeItem(FolderNode node)
        {
            var item = new TreeViewItem
            {
                Header = CreateTreeItemHeader(node.Name),
                Tag = new TreeFilter(false, node.FullPath)
            };

            foreach (var child in node.Children.OrderBy(c => c.Name, NaturalStringComparer.Instance))
            {
                item.Items.Add(CreateTreeItem(child));
            }

            return item;
        }

        /// <summary>
        /// Comparador natural: agrupa digitos em pedacos e compara numericamente
        /// quando ambos os lados sao numeros. Resolve casos como "Pista_2" vs "Pista_10"
        /// onde ordenacao alfabetica normal daria 10 antes de 2.
        /// </summary>
        private sealed class NaturalStringComparer : IComparer<string>
        {
            /// <summary>
            /// Stateless, so one shared instance serves every sort.
            /// </summary>
            public static readonly NaturalStringComparer Instance = new();

            /// <summary>
            /// Walks both strings together, comparing runs of digits as numbers and other
            /// characters case-insensitively. Example: "a9b" vs "a10b" compares runs "9" and "10";
            /// the shorter run is the smaller number, so "a9b" sorts first.
            /// </summary>
            public int Compare(string? x, string? y)
            {
                if (x is null || y is null)
                {
                    // With a null side, string.Compare orders null before any string.
                    return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
                }

                int ix = 0, iy = 0;
                while (ix < x.Length && iy < y.Length)
                {
                    // Se ambos comecam num: compara numericamente (trim de zeros a
                    // esquerda pra "007" equivaler a "7" e "10" > "9").
                    if (char.IsDigit(x[ix]) && char.IsDigit(y[iy]))
                    {
                        int startX = ix;
                        int startY = iy;
                        while (ix < x.Length && char.IsDigit(x[ix])) ix++;
                        while (iy < y.Length && char.IsDigit(y[iy])) iy++;

                        // Leading zeros are dropped, so "File007" and "File7" both compare as "7"
                        // and end up equal.
                        var numX = x.Substring(startX, ix - startX).TrimStart('0');
                        var numY = y.Substring(startY, iy - startY).TrimStart('0');

                        // Comparing lengths instead of parsing to an integer orders digit runs of
                        // any size, with no overflow.
                        if (numX.Length != numY.Length)
                        {
                            return numX.Length - numY.Length;
                        }

                        // For equal-length digit runs, ordinal order is numeric order.
                        int cmp = string.CompareOrdinal(numX, numY);
                        if (cmp != 0)
                        {
                            return cmp;
                        }
                        continue;
                    }

                    // Other characters compare by their lowercased code, so "A" and "a" tie.
                    char cx = char.ToLowerInvariant(x[ix]);
                    char cy = char.ToLowerInvariant(y[iy]);
                    if (cx != cy)
                    {
                        return cx - cy;
                    }
                    ix++;
                    iy++;
                }

                // When one side runs out, the one with fewer characters left sorts first: "abc" vs
                // "abcd" gives 0 - 1 = -1.
                return (x.Length - ix) - (y.Length - iy);
            }
        }

        private void LibraryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A null new value, or an item without a TreeFilter tag, clears the tree filter and
            // shows every asset.
            _activeTreeFilter = (e.NewValue as TreeViewItem)?.Tag as TreeFilter;
            ApplyFilters();
        }

        /// <summary>
        /// Filter held in each tree item's Tag: for a library root, Value is the library name; for
        /// a folder, it is the folder's full path.
        /// </summary>
        private sealed class TreeFilter
        {
            public TreeFilter(bool isLibrary, string value)
            {
                IsLibrary = isLibrary;
                Value = value;
            }

            public bool IsLibrary { get; }

            public string Value { get; }
        }

        #endregion
    }
}
