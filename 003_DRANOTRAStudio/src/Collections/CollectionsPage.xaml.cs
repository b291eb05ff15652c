/*
 * Lists the stored collections, lets the user create, rename and delete them, and shows the assets
 * of the chosen collection in a grid with a details panel for the current selection. All list
 * drawing goes through RenderCollectionsList, which rebuilds every row from the fields
 * _collections, _activeCollection and _renamingCollectionId. Each change first goes to the
 * collection repository, then calls RefreshCollectionsAsync to re-read the list and redraw it, and
 * reloads the grid when the active collection is affected. Selection events from the grid fill
 * _selectedAssets and _selectedAsset, which the import, remove and open-folder buttons act on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DRANOTRA.Core.MaxBridge;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;
using DRANOTRA.Data.Repositories;
using DRANOTRA.Studio.Controls;
using DRANOTRA.Studio.Localization;
using Collection = DRANOTRA.Core.Models.Collection;

namespace DRANOTRA.Studio.Collections
{
    public partial class CollectionsPage : Page
    {
        /// <summary>
        /// Each page instance creates its own services and repositories directly rather than
        /// receiving them.
        /// </summary>
        private readonly SettingsService _settingsService = new();
        private readonly ICollectionRepository _collectionRepository = new CollectionRepository();
        private readonly IAssetRepository _assetRepository = new AssetRepository();
        private readonly IMaxBridgeService _maxBridgeService = new MaxBridgeService();
        /// <summary>
        /// Assigned in the constructor, not inline, because it needs the settings and bridge
        /// instances created by the field initializers above.
        /// </summary>
        private readonly AssetImportCoordinator _importCoordinator;
        /// <summary>
        /// Replaced as a whole on each refresh; row closures hold objects from the render that
        /// created them.
        /// </summary>
        private List<Collection> _collections = new();
        /// <summary>
        /// After each refresh this points to the freshly loaded object with the same Id, or becomes
        /// null if that Id is no longer returned.
        /// </summary>
        private Collection? _activeCollection;
        /// <summary>
        /// Non-null only when exactly one asset is selected; the open-folder button uses it.
        /// </summary>
        private Asset? _selectedAsset;
        private List<Asset> _selectedAssets = new();
        /// <summary>
        /// Id of the one collection whose row is in edit mode, or null when none is; only one row
        /// can be edited at a time.
        /// </summary>
        private Guid? _renamingCollectionId;

        public CollectionsPage()
        {
            InitializeComponent();

            _importCoordinator = new AssetImportCoordinator(_settingsService, _maxBridgeService);
            AssetsGrid.SelectionChanged += AssetsGrid_SelectionChanged;
            AssetsGrid.FavoriteToggleRequested += ToggleFavorite;
            AssetsGrid.OpenFolderRequested += OpenFolder;

            // The list is read when the page is loaded rather than in the constructor, and again
            // on every later Loaded event.
            Loaded += async (_, _) => await RefreshCollectionsAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The refresh may set the active collection to null if it was removed, so assets are
            // reloaded only if it still exists.
            await RefreshCollectionsAsync();
            if (_activeCollection is not null)
                await LoadCollectionAssetsAsync(_activeCollection);
        }

        private async Task RefreshCollectionsAsync()
        {
            // Only the reference is swapped here; the grid and header are updated separately by
            // LoadCollectionAssetsAsync.
            _collections = await _collectionRepository.GetAllAsync();

            if (_activeCollection is not null)
                _activeCollection = _collections.FirstOrDefault(c => c.Id == _activeCollection.Id);

            RenderCollectionsList();
        }

        private void RenderCollectionsList()
        {
            // Every call discards all rows and builds them again, so a change to the active or
            // renaming state shows only after this runs.
            CollectionsPanel.Children.Clear();

            if (_collections.Count == 0)
            {
                CollectionsPanel.Children.Add(new TextBlock
                {
                    Text = LocalizationManager.Get("COL_NenhumaColecaoAinda"),
                    Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                });
                // An empty list shows only the message and no rows.
                return;
            }

            foreach (var collection in _collections)
            {
                // The active row gets the accent background with a fixed near-black text color;
                // other rows use the theme's primary text and light surface brushes.
                var isActive = _activeCollection?.Id == collection.Id;
                var rowTextBrush = isActive
                    ? new SolidColorBrush(Color.FromRgb(16, 18, 20))
                    : (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"];
                var rowBackground = isActive
                    ? (Brush)Application.Current.Resources["DranotraAccentBrush"]
                    : (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"];

                // A row being renamed is replaced entirely by the edit row, which has no click
                // handler for activating the collection.
                if (_renamingCollectionId == collection.Id)
                {
                    CollectionsPanel.Children.Add(CreateRenameRow(collection, rowTextBrush, rowBackground));
                    continue;
                }

                var rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition());
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The label shows the name and stored asset count, for example "Trees (12)",
                // trimmed with an ellipsis when too wide.
                rowGrid.Children.Add(new TextBlock
                {
                    Text = $"{collection.Name} ({collection.AssetCount})",
                    Foreground = rowTextBrush,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                var editButton = new Button
                {
                    Content = "✎",
                    Width = 20,
                    Height = 20,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = rowTextBrush,
                    Cursor = Cursors.Hand
                };
                Grid.SetColumn(editButton, 1);
                editButton.Click += (s, e) =>
                {
                    e.Handled = true;
                    // Entering edit mode only records the Id; the next render turns this row into
                    // a text box.
                    _renamingCollectionId = collection.Id;
                    RenderCollectionsList();
                };
                rowGrid.Children.Add(editButton);

                var deleteButton = new Button
                {
                    Content = "×",
                    Width = 20,
                    Height = 20,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = rowTextBrush,
                    Cursor = Cursors.Hand
                };
                Grid.SetColumn(deleteButton, 2);
                deleteButton.Click += async (s, e) =>
                {
                    e.Handled = true;
                    // The confirmation dialog is shown inside DeleteCollectionAsync, so a click
                    // alone never deletes.
                    await DeleteCollectionAsync(collection);
                };
                rowGrid.Children.Add(deleteButton);

                var rowButton = new Border
                {
                    Background = rowBackground,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 8, 8),
                    Margin = new Thickness(0, 0, 0, 8),
                    Cursor = Cursors.Hand,
                    Child = rowGrid
                };
                // Clicking the row activates the collection captured when this row was built.
                rowButton.MouseLeftButtonUp += async (s, e) => await CollectionRowClickAsync(collection);

                CollectionsPanel.Children.Add(rowButton);
            }
        }

        /// <summary>
        /// Builds the edit row: Enter or the check button commits through CommitRenameAsync, while
        /// Escape or the cross button leaves edit mode by clearing the Id and redrawing without
        /// saving.
        /// </summary>
        private Border CreateRenameRow(Collection collection, Brush textBrush, Brush rowBackground)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textBox = new TextBox
            {
                Text = collection.Name,
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = (Brush)Application.Current.Resources["DranotraBackgroundBrush"],
                Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
                BorderBrush = (Brush)Application.Current.Resources["DranotraBorderBrush"]
            };

            textBox.KeyDown += async (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    await CommitRenameAsync(collection, textBox);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    _renamingCollectionId = null;
                    RenderCollectionsList();
                }
            };

            Grid.SetColumn(textBox, 0);
            grid.Children.Add(textBox);

            var confirmButton = new Button
            {
                Content = "✓",
                Width = 20,
                Height = 20,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = textBrush,
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(confirmButton, 1);
            confirmButton.Click += async (s, e) =>
            {
                e.Handled = true;
                await CommitRenameAsync(collection, textBox);
            };
            grid.Children.Add(confirmButton);

            var cancelButton = new Button
            {
                Content = "×",
                Width = 20,
                Height = 20,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = textBrush,
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(cancelButton, 2);
            cancelButton.Click += (s, e) =>
            {
                e.Handled = true;
                _renamingCollectionId = null;
                RenderCollectionsList();
            };
            grid.Children.Add(cancelButton);

            var border = new Border
            {
                Background = rowBackground,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Child = grid
            };

            // The text box is only added to the panel after this method returns, so focusing and
            // selecting its text is queued on the dispatcher until it is in the tree.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                textBox.Focus();
                textBox.SelectAll();
            }), DispatcherPriority.Input);

            return border;
        }

        private async Task CommitRenameAsync(Collection collection, TextBox textBox)
        {
            // Surrounding spaces are removed, so "  Rocks " is saved as "Rocks".
            var newName = textBox.Text.Trim();

            // A blank name, or one equal to the current name, skips the repository call, but edit
            // mode is still left below.
            if (!string.IsNullOrWhiteSpace(newName) && newName != collection.Name)
                await _collectionRepository.RenameAsync(collection.Id, newName);

            _renamingCollectionId = null;
            // The list is re-read even when nothing was saved, which redraws the row in its normal
            // form.
            await RefreshCollectionsAsync();
            // The collection on show also gets its new name in the header and status.
            if (_activeCollection is not null && _activeCollection.Id == collection.Id)
                await LoadCollectionAssetsAsync(_activeCollection);
        }

        private async Task CollectionRowClickAsync(Collection collection)
        {
            _activeCollection = collection;
            // Redrawing before the load shows the highlight at once, while the assets are still
            // being fetched.
            RenderCollectionsList();
            await LoadCollectionAssetsAsync(collection);
        }

        private async Task LoadCollectionAssetsAsync(Collection collection)
        {
            var assets = await _collectionRepository.GetAssetsInCollectionAsync(collection.Id);
            AssetsGrid.LoadAssets(assets);

            // The header combines the name with a pluralized count, and the status line repeats
            // both name and count.
            ActiveCollectionText.Text = collection.Name + " — " + LocalizationManager.Plural("PRE_HastesFormat", assets.Count);
            StatusText.Text = string.Format(LocalizationManager.Get("COL_StatusColecaoFormat"), collection.Name, assets.Count);
        }

        private async Task DeleteCollectionAsync(Collection collection)
        {
            var result = MessageBox.Show(
                string.Format(LocalizationManager.Get("COL_ExcluirConfirmFormat"), collection.Name),
                "DRANOTRA Landscape AI",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Closing the dialog or choosing No leaves the collection untouched.
            if (result != MessageBoxResult.Yes) return;

            await _collectionRepository.DeleteAsync(collection.Id);

            // When the deleted collection was on show, the grid, header and status are cleared
            // before the list is refreshed.
            if (_activeCollection?.Id == collection.Id)
            {
                _activeCollection = null;
                AssetsGrid.LoadAssets(Enumerable.Empty<Asset>());
                ActiveCollectionText.Text = LocalizationManager.Get("COL_SelecioneEsquerda");
                StatusText.Text = LocalizationManager.Get("COL_ColecaoExcluida");
            }

            await RefreshCollectionsAsync();
        }

        private void AddCollection_Click(object sender, RoutedEventArgs e)
        {
            // The task is not awaited; creation errors are caught and shown by the method itself.
            _ = AddCollectionFromInputAsync();
        }

        private void NewCollectionTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter triggers creation; other keys pass through to the text box.
            if (e.Key == Key.Enter)
                _ = AddCollectionFromInputAsync();
        }

        /// <summary>
        /// Blank input is ignored. On success the input box is cleared and the list is refreshed;
        /// a failure is shown in the status bar and the input is kept.
        /// </summary>
        private async Task AddCollectionFromInputAsync()
        {
            var name = NewCollectionTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
                return;

            try
            {
                await _collectionRepository.CreateAsync(name);
            }
            catch (Exception exception)
            {
                StatusText.Text = string.Format(LocalizationManager.Get("LIB_ErroCriarColecaoFormat"), exception.Message);
                return;
            }
            NewCollectionTextBox.Clear();
            await RefreshCollectionsAsync();
        }

        private void AssetsGrid_SelectionChanged(IReadOnlyList<Asset> selection)
        {
            // The selection is copied so later changes to the grid's list do not alter it.
            _selectedAssets = selection.ToList();
            // With two or more assets there is no single asset, so open-folder has nothing to act
            // on.
            _selectedAsset = _selectedAssets.Count == 1 ? _selectedAssets[0] : null;

            if (_selectedAssets.Count == 0)
            {
                ShowNoSelection();
                return;
            }

            if (_selectedAssets.Count == 1)
            {
                ShowSingleSelection(_selectedAssets[0]);
                return;
            }

            ShowMultiSelection(_selectedAssets);
        }

        /// <summary>
        /// Resets every label to its bare caption, shows the no-preview text and disables all three
        /// action buttons.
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

            PreviewImportButton.Content = LocalizationManager.Get("LIB_ImportarParaMax");
            RemoveFromCollectionButton.Content = LocalizationManager.Get("COL_RemoverDaColecao");
            PreviewOpenFolderButton.IsEnabled = false;
            RemoveFromCollectionButton.IsEnabled = false;
            PreviewImportButton.IsEnabled = false;
        }

        /// <summary>
        /// Fills each caption with the asset's value, loads its thumbnail and enables all three
        /// buttons.
        /// </summary>
        private void ShowSingleSelection(Asset asset)
        {
            SelectedAssetNameText.Text = asset.Name;
            SelectedAssetCategoryText.Text = LocalizationManager.Get("LIB_Categoria") + " " + asset.Category;
            SelectedAssetLibraryText.Text = LocalizationManager.Get("LIB_Biblioteca") + " " + asset.Library;
            SelectedAssetEnginesText.Text = LocalizationManager.Get("LIB_Engines") + " " + GetEnginesText(asset);
            SelectedAssetFilesText.Text = $"{LocalizationManager.Get("LIB_Arquivos")} {asset.Files.Count}";

            LoadSelectedPreview(asset);

            PreviewImportButton.Content = LocalizationManager.Get("LIB_ImportarParaMax");
            RemoveFromCollectionButton.Content = LocalizationManager.Get("COL_RemoverDaColecao");
            PreviewOpenFolderButton.IsEnabled = true;
            RemoveFromCollectionButton.IsEnabled = true;
            PreviewImportButton.IsEnabled = true;

            StatusText.Text = string.Format(LocalizationManager.Get("LIB_SelecionadoFormat"), asset.Name);
        }

        private void ShowMultiSelection(List<Asset> assets)
        {
            SelectedAssetNameText.Text = LocalizationManager.Plural("LIB_AssetsSelecionadosFormat", assets.Count);

            // At most four names are listed; with six assets the text is four names followed by a
            // pluralized "others" note for 2.
            var namesSample = string.Join(", ", assets.Take(4).Select(a => a.Name));
            if (assets.Count > 4)
                namesSample += " " + LocalizationManager.Plural("LIB_OutrosFormat", assets.Count - 4);

            SelectedAssetCategoryText.Text = namesSample;
            // Each library appears once however many selected assets share it.
            SelectedAssetLibraryText.Text = string.Format(LocalizationManager.Get("LIB_BibliotecasListaFormat"), string.Join(", ", assets.Select(a => a.Library).Distinct()));
            SelectedAssetEnginesText.Text = "";
            // The file total adds the file counts of all selected assets, so assets with 2 and 3
            // files give 5.
            SelectedAssetFilesText.Text = string.Format(LocalizationManager.Get("LIB_TotalArquivosFormat"), assets.Sum(a => a.Files.Count));

            SelectedPreviewImage.Visibility = Visibility.Collapsed;
            SelectedNoPreviewText.Visibility = Visibility.Visible;

            PreviewImportButton.Content = LocalizationManager.Plural("LIB_ImportarVariosFormat", assets.Count);
            RemoveFromCollectionButton.Content = string.Format(LocalizationManager.Get("COL_RemoverVariosFormat"), assets.Count);
            // Open-folder stays disabled because it acts on one asset only.
            PreviewOpenFolderButton.IsEnabled = false;
            RemoveFromCollectionButton.IsEnabled = true;
            PreviewImportButton.IsEnabled = true;

            StatusText.Text = LocalizationManager.Plural("LIB_AssetsSelecionadosFormat", assets.Count);
        }

        private void PreviewImportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedAssets.Count == 0) return;

            if (_selectedAssets.Count == 1)
            {
                // For one asset the success flag is discarded and only the returned message is
                // shown.
                var (_, message) = _importCoordinator.TryImport(_selectedAssets[0]);
                StatusText.Text = message;
                return;
            }

            // For several assets the coordinator returns one summary text for the status line.
            StatusText.Text = _importCoordinator.ImportMany(_selectedAssets);
        }

        private async void RemoveFromCollectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeCollection is null || _selectedAssets.Count == 0) return;

            // The collection and count are taken first because the refresh below replaces
            // _activeCollection and reloads the grid.
            var collection = _activeCollection;
            var removedCount = _selectedAssets.Count;

            // Removals run one after another, each awaited before the next asset.
            foreach (var asset in _selectedAssets)
                await _collectionRepository.RemoveAssetAsync(collection.Id, asset.Id);

            await RefreshCollectionsAsync();
            if (_activeCollection is not null)
                await LoadCollectionAssetsAsync(_activeCollection);

            // The status reports the count taken before the reload, not the new size of the
            // collection.
            StatusText.Text = LocalizationManager.Plural("COL_RemovidosFormat", removedCount);
        }

        private void PreviewOpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedAsset is not null)
                OpenFolder(_selectedAsset);
        }

        private async void ToggleFavorite(Asset asset)
        {
            // The flag is flipped in memory first and then saved, keyed by library and internal
            // key rather than by Id.
            asset.IsFavorite = !asset.IsFavorite;
            await _assetRepository.SetFavoriteAsync(asset.Library, asset.InternalKey, asset.IsFavorite);
            // These two messages are fixed text rather than localized entries.
            StatusText.Text = asset.IsFavorite ? "Adicionado aos favoritos: " + asset.Name : "Removido dos favoritos: " + asset.Name;
        }

        private void OpenFolder(Asset asset)
        {
            // Only the asset's first file is used; an asset with no files, or whose first file is
            // missing on disk, gets a not-found message.
            var file = asset.Files.FirstOrDefault();
            if (file is null || !File.Exists(file.FilePath))
            {
                StatusText.Text = LocalizationManager.Get("LIB_ArquivoNaoEncontrado");
                return;
            }

            try
            {
                // Explorer's /select switch opens the folder with the file highlighted; the path
                // is quoted so spaces in it do not split the argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{file.FilePath}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                StatusText.Text = string.Format(LocalizationManager.Get("LIB_ErroAbrirPastaFormat"), exception.Message);
            }
        }

        private void LoadSelectedPreview(Asset asset)
        {
            // A blank thumbnail path shows the no-preview text without trying to load anything.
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
                bitmap.UriSource = new Uri(asset.Metadata.ThumbnailPath);
                // OnLoad reads the whole image during EndInit, so loading errors surface inside
                // this try block.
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

        private static string GetEnginesText(Asset asset)
        {
            // Collects the engine of every file, drops blanks and "Unknown", removes duplicates
            // and sorts them; files with engines B, A, A and Unknown give A and B.
            var engines = asset.Files
                .Select(f => f.RenderEngine)
                .Where(e => !string.IsNullOrWhiteSpace(e) && e != "Unknown")
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            // The example above becomes "A  •  B"; an empty list gives an empty string, which
            // selects the localized fallback below.
            var text = string.Join("  •  ", engines);

            return string.IsNullOrWhiteSpace(text)
                ? LocalizationManager.Get("LIB_EngineNaoIdentificada")
                : text;
        }
    }
}
