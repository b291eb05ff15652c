/*
 * Guides the user through four steps: pick a reference image or type a keyword, analyse it, match
 * the result against assets from every configured library, and export the checked assets.
 * Analisar_Click drives the run: it awaits the image analysis when an image is set, adds the
 * keyword to the identified species, then RenderPlantMatchesAsync loads the assets and calls
 * FindMatches twice. RenderPlantsList then builds one row per match through CreatePlantRow, which
 * records each checkbox and asset pair in _plantRows for Export_Click to read. _selectedImagePath,
 * _isAnalyzing and _plantRows are state shared across the handlers, and UpdateStepper marks
 * progress after each stage.
 */
using DRANOTRA.Core.AI;
using DRANOTRA.Core.MaxBridge;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;
using DRANOTRA.Data.Repositories;
using DRANOTRA.Studio.Localization;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace DRANOTRA.Studio.Views
{
    public partial class AIPanelPage : Page
    {
        /// <summary>
        /// Each page instance creates its own services. Settings are read through Load on each
        /// analysis rather than cached here, so a changed API key or library list takes effect on
        /// the next run.
        /// </summary>
        private readonly SettingsService _settingsService = new();
        private readonly IImageAnalysisService _analysisService = new GeminiImageAnalysisService();
        private readonly IAssetRepository _assetRepository = new AssetRepository();
        private readonly IMaxBridgeService _maxBridgeService = new MaxBridgeService();
        /// <summary>
        /// Assigned in the constructor because it needs the settings and bridge instances created
        /// by the field initializers above.
        /// </summary>
        private readonly AssetImportCoordinator _importCoordinator;

        /// <summary>
        /// Parallel lists: index i holds the circle and the label of step i+1. BuildStepper fills
        /// both in the same order, and UpdateStepper relies on that.
        /// </summary>
        private readonly List<Border> _stepCircles = new();
        private readonly List<TextBlock> _stepTexts = new();
        /// <summary>
        /// Localization keys, one per step. Their count sets the number of steps that are built and
        /// coloured, here four.
        /// </summary>
        private static readonly string[] StepLabels = new[]
        {
            "AI_StepRef", "AI_StepAnalise", "AI_StepPlantas", "AI_StepExportar"
        };

        /// <summary>
        /// Stays null until a chosen file decodes in TrocarImagem_Click, and this class never
        /// resets it to null afterwards.
        /// </summary>
        private string? _selectedImagePath;
        /// <summary>True while Analisar_Click runs, so a second analysis never starts beside it.</summary>
        private bool _isAnalyzing;
        /// <summary>
        /// One entry per row that CreatePlantRow builds, cleared on each new list. Rows in the
        /// collapsed companion panel stay here too, so a box checked there and then hidden is still
        /// exported.
        /// </summary>
        private readonly List<(CheckBox Checkbox, Asset Asset)> _plantRows = new();

        public AIPanelPage()
        {
            // Must run first so that StepperPanel and the other named elements exist before
            // BuildStepper touches them.
            InitializeComponent();
            _importCoordinator = new AssetImportCoordinator(_settingsService, _maxBridgeService);
            BuildStepper();
            UpdateStepper(1);
        }

        private void BuildStepper()
        {
            // Clearing all three collections first lets the stepper be rebuilt without duplicating
            // circles or leaving stale references.
            StepperPanel.Children.Clear();
            _stepCircles.Clear();
            _stepTexts.Clear();

            for (int index = 0; index < StepLabels.Length; index++)
            {
                // A separator goes before every step except the first, so four steps get three
                // separators.
                if (index > 0)
                {
                    StepperPanel.Children.Add(new TextBlock
                    {
                        Text = "  ›  ",
                        Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }

                // A radius of half the 22-pixel size makes the border round. UpdateStepper casts
                // Child back to TextBlock, so the child must stay a TextBlock.
                var circle = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"],
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new TextBlock
                    {
                        Text = (index + 1).ToString(),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };

                var label = new TextBlock
                {
                    Text = LocalizationManager.Get(StepLabels[index]),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"]
                };

                var stepPanel = new StackPanel { Orientation = Orientation.Horizontal };
                stepPanel.Children.Add(circle);
                stepPanel.Children.Add(label);

                StepperPanel.Children.Add(stepPanel);
                _stepCircles.Add(circle);
                _stepTexts.Add(label);
            }
        }

        /// <summary>Marca passos concluídos (&lt;= activeStep, 1-based) com a cor de destaque, mantendo os demais cinza.</summary>
        private void UpdateStepper(int activeStep)
        {
            for (int index = 0; index < _stepCircles.Count; index++)
            {
                // Example: activeStep 2 gives indices 0 and 1 the accent colour (steps 1 and 2)
                // and leaves indices 2 and 3 gray. Passing 0 would leave every step gray.
                bool isDone = index < activeStep;
                _stepCircles[index].Background = isDone
                    ? (Brush)Application.Current.Resources["DranotraAccentBrush"]
                    : (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"];

                var innerText = (TextBlock)_stepCircles[index].Child;
                // Done steps use a fixed dark digit on the accent background. Every other brush
                // comes from the application resources.
                innerText.Foreground = isDone
                    ? new SolidColorBrush(Color.FromRgb(0x10, 0x12, 0x14))
                    : (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"];

                _stepTexts[index].Foreground = isDone
                    ? (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"]
                    : (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"];
            }
        }

        private void TrocarImagem_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = LocalizationManager.Get("AI_SelecionarImagem"),
                Filter = LocalizationManager.Get("AI_FiltroImagens") + "|*.jpg;*.jpeg;*.png;*.webp;*.bmp"
            };

            // ShowDialog returns a nullable bool, so both cancel and null leave the page
            // unchanged.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var bitmap = new BitmapImage();
            try
            {
                bitmap.BeginInit();
                // The dialog returns an absolute path, which the Uri constructor turns into a file
                // URI.
                bitmap.UriSource = new Uri(dialog.FileName);
                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards, and an undecodable file throws here.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
            }
            catch (Exception ex)
            {
                // The previous image, if any, stays selected.
                AnalysisStatusText.Text = string.Format(LocalizationManager.Get("AI_ErroAbrirImagemFormat"), ex.Message);
                AnalysisStatusText.Visibility = Visibility.Visible;
                return;
            }

            // The path is stored only after decoding succeeds, so a failed file never replaces a
            // working selection.
            _selectedImagePath = dialog.FileName;
            ReferenceImage.Source = bitmap;
            ReferenceImage.Visibility = Visibility.Visible;
            NoImageText.Visibility = Visibility.Collapsed;
            // Keeps the button disabled if an analysis is still running; otherwise a valid image
            // alone is enough to enable it.
            AnalyzeButton.IsEnabled = !_isAnalyzing;
            // Choosing a new image resets the stepper to step 1 even after a previous run reached
            // step 3 or 4. The old plant list and analysis panels stay as they were.
            UpdateStepper(1);
        }

        private void KeywordHintTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While an analysis runs the button stays disabled. Otherwise, once an image is chosen,
            // it stays enabled whatever the text; without an image, it is enabled only when the
            // keyword has non-blank characters.
            AnalyzeButton.IsEnabled = !_isAnalyzing && (_selectedImagePath != null
                || !string.IsNullOrWhiteSpace(KeywordHintTextBox.Text));
        }

        private async void Analisar_Click(object sender, RoutedEventArgs e)
        {
            string keyword = KeywordHintTextBox.Text.Trim();
            // Re-checks the enable rule in the handler as well. This blocks a second run while one
            // is in flight and a click with neither an image nor a keyword.
            if (_isAnalyzing || (_selectedImagePath == null && string.IsNullOrWhiteSpace(keyword)))
            {
                return;
            }

            // Settings are loaded at click time, so the API key passed below reflects the latest
            // saved value.
            var settings = _settingsService.Load();
            _isAnalyzing = true;
            AnalyzeButton.IsEnabled = false;
            AnalysisStatusText.Visibility = Visibility.Visible;
            StartSpinner();

            try
            {
                // identifiedSpecies feeds the direct matches and companionSpecies feeds the
                // suggestions hidden behind the toggle button.
                var identifiedSpecies = new List<string>();
                var companionSpecies = new List<string>();

                if (_selectedImagePath != null)
                {
                    AnalysisStatusText.Text = LocalizationManager.Get("AI_Analisando");
                    // The continuation after this await resumes on the UI thread, so the controls
                    // below can be updated directly.
                    ImageAnalysisResult result = await _analysisService.AnalyzeAsync(_selectedImagePath, settings.GeminiApiKey);
                    RenderAnalysis(result);
                    identifiedSpecies.AddRange(result.IdentifiedSpecies);
                    companionSpecies.AddRange(result.SuggestedPlants);
                }
                else
                {
                    // Só palavra-chave, sem imagem — pula a análise visual e vai direto à correspondência.
                    ShowTextOnlyAnalysis(keyword);
                }

                // The keyword joins the identified species whether or not an image was analysed.
                // Example: an analysis returning "Monstera deliciosa" plus the keyword "fern"
                // gives ["Monstera deliciosa", "fern"].
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    identifiedSpecies.Add(keyword);
                }

                // Step 2 lights once the analysis or keyword stage is done; step 3 lights only
                // after the plant list has been rendered.
                UpdateStepper(2);
                AnalysisStatusText.Text = LocalizationManager.Get("AI_BuscandoPlantas");
                await RenderPlantMatchesAsync(identifiedSpecies, companionSpecies);

                UpdateStepper(3);
                AnalysisStatusText.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // On failure the status text stays visible with the message, and the stepper stays
                // at the last step reached. A failure during analysis leaves any earlier plant
                // list in place.
                AnalysisStatusText.Text = string.Format(LocalizationManager.Get("AI_ErroAnaliseFormat"), ex.Message);
            }
            finally
            {
                StopSpinner();
                _isAnalyzing = false;
                // Re-enabled in every case, success or failure; the guard at the top of the method
                // still rejects a click with no image and no keyword.
                AnalyzeButton.IsEnabled = true;
            }
        }

        private void StartSpinner()
        {
            SpinnerIcon.Visibility = Visibility.Visible;
            // One full turn per second, repeating until StopSpinner removes the animation.
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            SpinnerRotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private void StopSpinner()
        {
            // Passing null removes the animation from the angle property, so the rotation stops
            // and the angle returns to its base value.
            SpinnerRotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
            SpinnerIcon.Visibility = Visibility.Collapsed;
        }

        private void RenderAnalysis(ImageAnalysisResult result)
        {
            StyleText.Text = result.Style;
            DensityText.Text = result.DensityLabel;
            // Builds three lines joined by newlines: the layer count, the min–max average height,
            // and the ground coverage percentage.
            StructureText.Text = string.Format(LocalizationManager.Get("AI_CamadasFormat"), result.Layers) + "\n"
                + string.Format(LocalizationManager.Get("AI_AlturaMediaFormat"), result.AverageHeightMinCm, result.AverageHeightMaxCm) + "\n"
                + string.Format(LocalizationManager.Get("AI_CoberturaSoloFormat"), result.GroundCoveragePercent);

            PaletteColorsPanel.Children.Clear();
            // Each palette entry becomes a 28-pixel round swatch. Strings that raise
            // FormatException are skipped; any other exception reaches the catch in
            // Analisar_Click.
            foreach (string hex in result.ColorPalette)
            {
                try
                {
                    var color = (Color)ColorConverter.ConvertFromString(hex);
                    PaletteColorsPanel.Children.Add(new Border
                    {
                        Width = 28,
                        Height = 28,
                        CornerRadius = new CornerRadius(14),
                        Background = new SolidColorBrush(color),
                        Margin = new Thickness(0, 0, 6, 0)
                    });
                }
                catch (FormatException)
                {
                    // Ignora cores inválidas retornadas pela IA.
                }
            }

            NoAnalysisText.Visibility = Visibility.Collapsed;
            AnalysisResultsPanel.Visibility = Visibility.Visible;
        }

        private void ShowTextOnlyAnalysis(string keyword)
        {
            // Hides the results panel so that values from an earlier image analysis are not shown
            // beside a keyword-only run.
            AnalysisResultsPanel.Visibility = Visibility.Collapsed;
            NoAnalysisText.Text = string.Format(LocalizationManager.Get("AI_SoPalavraChaveFormat"), keyword);
            NoAnalysisText.Visibility = Visibility.Visible;
        }

        // Corresponde espécies identificadas/sugeridas a assets reais (nome, categoria ou metadados), entre
        // TODAS as bibliotecas configuradas — referência visual → correspondência → pronto pra exportar.
        private async Task RenderPlantMatchesAsync(List<string> identifiedSpecies, List<string> companionSpecies)
        {
            // Settings are loaded again here; only the library name of each configured pair is
            // used to query assets.
            var settings = _settingsService.Load();
            var libraries = settings.GetConfiguredLibraries();

            var allAssets = new List<Asset>();
            foreach ((string libraryName, _) in libraries)
            {
                // Libraries are queried one after another, and all of their assets are held in a
                // single in-memory list for matching.
                allAssets.AddRange(await _assetRepository.GetAssetsByLibraryAsync(libraryName));
            }

            // Direct matches are found first with nothing excluded. Companion matching then
            // excludes them, so an asset appears in at most one of the two lists.
            List<Asset> directMatches = FindMatches(identifiedSpecies, allAssets, new List<Asset>());
            List<Asset> companionMatches = FindMatches(companionSpecies, allAssets, directMatches);

            RenderPlantsList(directMatches, companionMatches, identifiedSpecies, companionSpecies);
            // Export is enabled when either list has an asset, even if only the hidden companion
            // list does.
            ExportButton.IsEnabled = directMatches.Count > 0 || companionMatches.Count > 0;
        }

        private static List<Asset> FindMatches(List<string> suggestions, List<Asset> allAssets, List<Asset> exclude)
        {
            // An asset matches when any token of any suggestion occurs as a substring of its
            // searchable text. Example: "Monstera deliciosa" gives tokens monstera and deliciosa,
            // which match an asset named "Monstera Plant". Substring matching also lets "ros" hit
            // "rosemary".
            var matches = new List<Asset>();
            foreach (string species in suggestions)
            {
                // A suggestion whose tokens are all shorter than three characters yields an empty
                // list and is skipped without scanning any assets.
                List<string> words = TokenizeForMatching(species).ToList();
                if (words.Count == 0)
                {
                    continue;
                }

                foreach (Asset asset in allAssets)
                {
                    // Checking the matches list prevents duplicates within one result when several
                    // suggestions hit the same asset. Both Contains calls scan lists linearly
                    // using Asset's equality.
                    if (matches.Contains(asset) || exclude.Contains(asset))
                    {
                        continue;
                    }

                    string haystack = BuildSearchableText(asset);
                    if (words.Any(word => haystack.Contains(word)))
                    {
                        matches.Add(asset);
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Lower-cases the text, splits it on spaces and common punctuation, and drops tokens under
        /// three characters. Example: "Ficus (lyrata)" gives ficus and lyrata, while "Ilex x" keeps
        /// only ilex.
        /// </summary>
        private static IEnumerable<string> TokenizeForMatching(string text)
            => text.ToLowerInvariant()
                .Split(new[] { ' ', '-', '_', '\'', '"', '.', ',', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(word => word.Length >= 3);

        /// <summary>
        /// Joins the name, category, scientific name and every tag with spaces, then lower-cases
        /// the result. string.Join treats null entries as empty.
        /// </summary>
        private static string BuildSearchableText(Asset asset)
            => string.Join(" ", new[] { asset.Name, asset.Category, asset.Metadata.ScientificName }
                .Concat(asset.Metadata.Tags)).ToLowerInvariant();

        private void RenderPlantsList(List<Asset> directMatches, List<Asset> companionMatches, List<string> identifiedSpecies, List<string> companionSpecies)
        {
            PlantsPanel.Children.Clear();
            CompanionPlantsPanel.Children.Clear();
            _plantRows.Clear();

            // When nothing matched, the count line and toggle button are hidden. The companion
            // panel's visibility is not changed in this branch.
            if (directMatches.Count == 0 && companionMatches.Count == 0)
            {
                PlantsEmptyText.Text = LocalizationManager.Get("AI_NenhumAssetCombina");
                PlantsEmptyText.Visibility = Visibility.Visible;
                PlantsCountText.Visibility = Visibility.Collapsed;
                ToggleCompanionsButton.Visibility = Visibility.Collapsed;
                return;
            }

            PlantsEmptyText.Visibility = Visibility.Collapsed;

            foreach (Asset asset in directMatches)
            {
                PlantsPanel.Children.Add(CreatePlantRow(asset));
            }

            // With direct matches, shows a pluralised count. Without them, shows either a "no
            // species" message when nothing was identified or the searched names, for example
            // "Rosa, fern".
            PlantsCountText.Text = directMatches.Count == 0
                ? identifiedSpecies.Count == 0
                    ? LocalizationManager.Get("AI_NenhumaEspecie")
                    : string.Format(LocalizationManager.Get("AI_NenhumResultadoParaFormat"), string.Join(", ", identifiedSpecies))
                : LocalizationManager.Plural("AI_CorrespondenciasFormat", directMatches.Count);
            PlantsCountText.Visibility = Visibility.Visible;

            // Sugestões acompanhantes começam ocultas atrás de um botão. Só aparece se houver match.
            if (companionMatches.Count > 0)
            {
                foreach (Asset asset in companionMatches)
                {
                    CompanionPlantsPanel.Children.Add(CreatePlantRow(asset));
                }

                // The companion panel is collapsed on every render so that it agrees with the
                // "show" label given to the toggle button.
                CompanionPlantsPanel.Visibility = Visibility.Collapsed;
                ToggleCompanionsButton.Content = string.Format(LocalizationManager.Get("AI_VerSugestoesFormat"), companionMatches.Count);
                ToggleCompanionsButton.Visibility = Visibility.Visible;
            }
            else
            {
                ToggleCompanionsButton.Visibility = Visibility.Collapsed;
            }
        }

        private void ToggleCompanions_Click(object sender, RoutedEventArgs e)
        {
            bool isVisible = CompanionPlantsPanel.Visibility == Visibility.Visible;
            // The number of rows in the panel equals the number of companion matches, so the label
            // keeps the count that was first shown.
            int count = CompanionPlantsPanel.Children.Count;
            CompanionPlantsPanel.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            // The label describes what the next click will do: "hide" while the list is shown and
            // "show" while it is collapsed.
            ToggleCompanionsButton.Content = isVisible
                ? string.Format(LocalizationManager.Get("AI_VerSugestoesFormat"), count)
                : string.Format(LocalizationManager.Get("AI_OcultarSugestoesFormat"), count);
        }

        private Grid CreatePlantRow(Asset asset)
        {
            // Three columns: checkbox and thumbnail sized to their content, with the remaining
            // width given to the name and library text.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            var checkbox = new CheckBox { IsChecked = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            row.Children.Add(checkbox);

            // Clicar na miniatura abre a pré-visualização sem marcar a caixa.
            var thumbnail = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(4),
                Background = (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"],
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(thumbnail, 1);

            // A relative or unreadable thumbnail path throws and is caught below. That row then
            // has no image and no preview click.
            if (!string.IsNullOrWhiteSpace(asset.Metadata.ThumbnailPath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(asset.Metadata.ThumbnailPath);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    thumbnail.Child = new Image { Source = bitmap, Stretch = Stretch.UniformToFill };
                    thumbnail.Cursor = Cursors.Hand;
                    // The handler captures this asset and the already decoded bitmap, so the
                    // preview reuses the image without loading it again.
                    thumbnail.MouseLeftButtonUp += (_, _) => ShowPlantPreview(asset, bitmap);
                }
                catch
                {
                    // Miniatura ausente/ilegível: mantém o fundo neutro.
                }
            }

            row.Children.Add(thumbnail);

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = asset.Name,
                Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            info.Children.Add(new TextBlock
            {
                Text = asset.Library + " · " + asset.Category,
                Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                FontSize = 11
            });
            Grid.SetColumn(info, 2);
            row.Children.Add(info);

            // Every row built here, whether direct or companion, is registered so Export_Click can
            // find its checkbox.
            _plantRows.Add((checkbox, asset));
            return row;
        }

        private void ShowPlantPreview(Asset asset, BitmapImage bitmap)
        {
            // The preview reuses the thumbnail bitmap. The overlay stays open until a left click
            // on it closes it.
            PreviewImage.Source = bitmap;
            PreviewNameText.Text = asset.Name;
            PreviewInfoText.Text = asset.Library + " · " + asset.Category;
            PreviewOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Any left click on the overlay closes it, including a click on the preview image itself.
        /// </summary>
        private void PreviewOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PreviewOverlay.Visibility = Visibility.Collapsed;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // The comparison with true is needed because IsChecked is nullable; unchecked and
            // indeterminate boxes are left out.
            var selected = _plantRows
                .Where(r => r.Checkbox.IsChecked == true)
                .Select(r => r.Asset)
                .ToList();

            // With nothing checked, only a prompt is shown. The coordinator is not called and the
            // stepper stays where it was.
            if (selected.Count == 0)
            {
                ExportStatusText.Text = LocalizationManager.Get("AI_MarquePlanta");
                ExportStatusText.Visibility = Visibility.Visible;
                return;
            }

            // Exporta o grupo inteiro num passe só.
            ExportButton.IsEnabled = false;
            ExportStatusText.Text = LocalizationManager.Get("AI_EnviandoExportacao");
            ExportStatusText.Visibility = Visibility.Visible;

            try
            {
                // The coordinator runs synchronously on the UI thread, receiving the checked
                // assets and the fixed group string, and its returned text becomes the status.
                ExportStatusText.Text = _importCoordinator.ExportGroupToMax(selected, "DranotraLandscape");
                // Step 4 lights only when the export call returns without an exception. Either
                // way, the finally block re-enables the button.
                UpdateStepper(4);
            }
            finally
            {
                ExportButton.IsEnabled = true;
            }
        }
    }
}
