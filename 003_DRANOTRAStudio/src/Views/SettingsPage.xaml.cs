/*
 * Backs a settings page that edits the saved settings: up to ten library folder rows, the Gemini
 * key and tier, the render engine, the UI language and the 3ds Max scripts folder. The constructor
 * loads settings through SettingsService, builds the controls from them, checks which Max
 * installations already hold the listener script, and subscribes to the shared AI indexing
 * progress event. Edits stay in the controls until Save_Click copies them into _settings and
 * persists it, while a language change and a Max install save at once. AI indexing and name-based
 * tagging both run against the asset repository and report into one shared progress text block.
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
using DRANOTRA.Core.AI;
using DRANOTRA.Core.Interfaces;
using DRANOTRA.Core.Logging;
using DRANOTRA.Core.MaxBridge;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;
using DRANOTRA.Data.Repositories;
using DRANOTRA.Studio.Localization;
using DRANOTRA.Studio.Services;
using Microsoft.Win32;

namespace DRANOTRA.Studio.Views;

public partial class SettingsPage : Page
{
    /// <summary>
    /// Caps the rows that AddLibrary_Click will create; rows loaded from saved settings are all
    /// rendered, and the add button is then simply disabled once the count reaches this value.
    /// </summary>
    private const int MaxLibraries = 10;
    private readonly ISettingsService _settingsService;
    private readonly IAssetRepository _assetRepository = new AssetRepository();
    private readonly LibraryAiIndexingService _aiIndexingService;
    /// <summary>
    /// Pairs each row's container with its two text boxes, so Save_Click can read values back in
    /// visual order and RemoveLibraryRow can find an entry by container reference.
    /// </summary>
    private readonly List<(Border Row, TextBox Name, TextBox Path)> _libraryRows = [];

    /// <summary>
    /// Working copy that is changed in place by Save_Click, the language change and the Max
    /// install, and is then saved as a whole object.
    /// </summary>
    private SettingsModel _settings;

    public SettingsPage()
    {
        InitializeComponent();
        _settingsService = new SettingsService();
        _settings = _settingsService.Load();
        _aiIndexingService = new LibraryAiIndexingService(new GeminiImageAnalysisService(), _assetRepository);

        LoadSettings();

        RefreshMaxInstallStatus();
        // The index counts come from an awaited repository query, which a constructor cannot
        // await, so they are read once the page has loaded.
        Loaded += async (_, _) => await RefreshAiIndexStatusAsync();

        // Se uma indexação já estiver em andamento, mostra o estado atual.
        if (LibraryAiIndexingService.IsRunning)
        {
            RunAiIndexButton.IsEnabled = false;
            AiIndexProgressText.Visibility = Visibility.Visible;
            AiIndexProgressText.Text = LibraryAiIndexingService.LastProgressMessage ?? LocalizationManager.Get("SET_IndexacaoEmAndamento");
        }

        // The event is static, so it is detached on Unloaded to stop it calling into a page that
        // is no longer shown.
        LibraryAiIndexingService.ProgressChanged += OnGlobalIndexingProgress;
        Unloaded += (_, _) => LibraryAiIndexingService.ProgressChanged -= OnGlobalIndexingProgress;
    }

    /// <summary>
    /// Progress can arrive from a non-UI thread, so updates go through the Dispatcher; the button
    /// is re-enabled only once the shared service reports that it is no longer running.
    /// </summary>
    private void OnGlobalIndexingProgress(string message) => Dispatcher.Invoke(() =>
    {
        AiIndexProgressText.Visibility = Visibility.Visible;
        AiIndexProgressText.Text = message;
        RunAiIndexButton.IsEnabled = !LibraryAiIndexingService.IsRunning;
    });

    private void LoadSettings()
    {
        RenderLibraryRows();
        TxtGeminiApiKey.Password = _settings.GeminiApiKey;
        TxtMaxScriptsFolder.Text = _settings.MaxScriptsFolder;

        if (_settings.IsGeminiKeyPaid)
        {
            GeminiTierPaidRadio.IsChecked = true;
        }
        else
        {
            GeminiTierFreeRadio.IsChecked = true;
        }

        // Matches the saved engine name against the item text, ignoring case; if nothing matches,
        // the selection set in XAML stays as it is.
        foreach (ComboBoxItem c in CmbRenderEngine.Items)
        {
            if (string.Equals(c.Content?.ToString(), _settings.RenderEngine, StringComparison.OrdinalIgnoreCase))
            {
                CmbRenderEngine.SelectedItem = c;
                break;
            }
        }

        // 0 = Portuguese, 1 = English
        CmbLanguage.SelectedIndex = LocalizationManager.CurrentLanguage == LocalizationManager.English ? 1 : 0;
        UpdateAiTierStatus();
    }

    private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // O evento também dispara durante a construção do componente; só troca o idioma
        // depois que a página terminou de carregar.
        if (!IsLoaded)
        {
            return;
        }

        // Index 1 maps to English and any other index, including -1 for no selection, maps to
        // Portuguese.
        var language = CmbLanguage.SelectedIndex == 1 ? LocalizationManager.English : LocalizationManager.Portuguese;
        // Leaves the method when the language has not changed, so no save is made.
        if (language == LocalizationManager.CurrentLanguage)
        {
            return;
        }

        LocalizationManager.SetLanguage(language);
        // Only _settings is saved here, and control values reach it only through Save_Click, so
        // unsaved edits in the other fields are not written by this save.
        _settings.Language = language;
        _settingsService.Save(_settings);
        // Re-reads the status text so that it appears in the newly selected language.
        UpdateAiTierStatus();
    }

    private void UpdateAiTierStatus()
    {
        // Reads the key stored in _settings, not the password box, so a key that is typed but not
        // saved leaves the grey inactive dot in place.
        if (string.IsNullOrWhiteSpace(_settings.GeminiApiKey))
        {
            AiTierStatusDot.Fill = new SolidColorBrush(Color.FromRgb(156, 156, 156)); // #9C9C9C
            AiTierStatusText.Text = LocalizationManager.Get("SET_IAInativa");
            return;
        }

        AiTierStatusDot.Fill = new SolidColorBrush(Color.FromRgb(46, 196, 90)); // #2EC45A
        AiTierStatusText.Text = _settings.IsGeminiKeyPaid
            ? LocalizationManager.Get("SET_IAAtivaPaga")
            : LocalizationManager.Get("SET_IAAtivaGratuita");
    }

    private void RenderLibraryRows()
    {
        // Clearing the panel and the list together keeps the visual rows and _libraryRows in step
        // before they are rebuilt from _settings.Libraries.
        LibrariesPanel.Children.Clear();
        _libraryRows.Clear();

        foreach (var lib in _settings.Libraries)
        {
            AddLibraryRow(lib.Name, lib.Path);
        }

        UpdateAddButtonState();
    }

    private void AddLibraryRow(string name, string path)
    {
        var nameBox = new TextBox
        {
            Text = name,
            Height = 36,
            Width = 200,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"],
            Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
            BorderBrush = (Brush)Application.Current.Resources["DranotraBorderBrush"]
        };

        var pathBox = new TextBox
        {
            Text = path,
            Height = 36,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = (Brush)Application.Current.Resources["DranotraBackgroundBrush"],
            Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
            BorderBrush = (Brush)Application.Current.Resources["DranotraBorderBrush"]
        };

        var browseButton = new Button
        {
            Content = LocalizationManager.Get("SET_Procurar"),
            Height = 36,
            Width = 90,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // Each browse button writes only into the path box of its own row.
        browseButton.Click += (_, _) => BrowseFolder(pathBox);

        var removeButton = new Button
        {
            Content = "✕",
            Height = 36,
            Width = 36,
            Margin = new Thickness(6, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
            Cursor = Cursors.Hand
        };

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The single star-sized column lets the path box take whatever width is left beside the
        // auto-sized name box and buttons.
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(nameBox, 0);
        Grid.SetColumn(pathBox, 1);
        Grid.SetColumn(browseButton, 2);
        Grid.SetColumn(removeButton, 3);

        row.Children.Add(nameBox);
        row.Children.Add(pathBox);
        row.Children.Add(browseButton);
        row.Children.Add(removeButton);

        var rowContainer = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Child = row
        };

        // The Border is the identity used for removal, so the handler captures that exact
        // container.
        removeButton.Click += (_, _) => RemoveLibraryRow(rowContainer);

        LibrariesPanel.Children.Add(rowContainer);
        _libraryRows.Add((rowContainer, nameBox, pathBox));
    }

    private void RemoveLibraryRow(Border row)
    {
        LibrariesPanel.Children.Remove(row);
        // Removes by reference equality on the container, so rows that share a name or path are
        // still told apart.
        _libraryRows.RemoveAll(r => r.Row == row);
        UpdateAddButtonState();
    }

    private void AddLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (_libraryRows.Count >= MaxLibraries)
        {
            return;
        }

        // The default name is numbered from the current count plus one; with three rows the new
        // one gets 4, and after a removal that number can repeat an existing name.
        AddLibraryRow(string.Format(LocalizationManager.Get("SET_BibliotecaNovaFormat"), _libraryRows.Count + 1), "");
        UpdateAddButtonState();
    }

    private void UpdateAddButtonState()
    {
        AddLibraryButton.IsEnabled = _libraryRows.Count < MaxLibraries;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Values are trimmed, and rows with a blank name are dropped even if they hold a path,
        // while a named row with an empty path is kept.
        _settings.Libraries = _libraryRows
            .Select(r => new LibrarySlot { Name = r.Name.Text.Trim(), Path = r.Path.Text.Trim() })
            .Where(l => !string.IsNullOrWhiteSpace(l.Name))
            .ToList();

        _settings.GeminiApiKey = TxtGeminiApiKey.Password;
        _settings.MaxScriptsFolder = TxtMaxScriptsFolder.Text.Trim();
        // Falls back to "Corona" when no engine item is selected.
        _settings.RenderEngine = (CmbRenderEngine.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Corona";
        _settings.IsGeminiKeyPaid = GeminiTierPaidRadio.IsChecked == true;

        _settingsService.Save(_settings);
        UpdateAiTierStatus();
        MessageBox.Show(LocalizationManager.Get("SET_Salvas"), "DRANOTRA Landscape AI");
    }

    private async Task RefreshAiIndexStatusAsync()
    {
        // ConfigureAwait(true) resumes on the UI thread, which the text assignment below needs.
        var (total, indexed) = await _assetRepository.GetAiIndexStatusAsync().ConfigureAwait(true);
        // With no thumbnails the "none" message is shown; otherwise the format gets indexed and
        // total, for example 40 and 120.
        AiIndexStatusText.Text = total == 0
            ? LocalizationManager.Get("SET_NenhumThumb")
            : string.Format(LocalizationManager.Get("SET_IndexadosFormat"), indexed, total);
    }

    private async void RunAiIndex_Click(object sender, RoutedEventArgs e)
    {
        // Usa a chave digitada agora (pode não ter sido salva), sem persistir nada.
        var apiKey = TxtGeminiApiKey.Password;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            AiIndexProgressText.Text = LocalizationManager.Get("SET_ConfigureChave");
            AiIndexProgressText.Visibility = Visibility.Visible;
            return;
        }

        // IsRunning is static and shared with indexing started from other screens, so a second run
        // is refused here instead of starting in parallel.
        if (LibraryAiIndexingService.IsRunning)
        {
            AiIndexProgressText.Text = LocalizationManager.Get("SET_JaEmAndamento");
            AiIndexProgressText.Visibility = Visibility.Visible;
            return;
        }

        RunAiIndexButton.IsEnabled = false;
        AiIndexProgressText.Visibility = Visibility.Visible;

        try
        {
            // The tier also comes from the radio button's current state, not from saved settings.
            await _aiIndexingService.RunAsync(apiKey, GeminiTierPaidRadio.IsChecked == true, message =>
            {
                // The callback may be raised off the UI thread, so the text is set through the
                // Dispatcher.
                Dispatcher.Invoke(() => AiIndexProgressText.Text = message);
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AiIndexProgressText.Text = string.Format(LocalizationManager.Get("SET_ErroIndexarFormat"), ex.Message);
        }
        finally
        {
            // Reflete o estado real: se uma indexação feita nesta tela ou na biblioteca ainda
            // estiver rodando, o botão continua bloqueado, pois o pipeline é um só.
            RunAiIndexButton.IsEnabled = !LibraryAiIndexingService.IsRunning;
            // The counts are refreshed after both success and failure, since a failed run may
            // still have indexed some items.
            await RefreshAiIndexStatusAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Unlike AI indexing, this does not check the shared running flag; it locks only its own
    /// button while writing into the same progress text.
    /// </summary>
    private async void RunNameTags_Click(object sender, RoutedEventArgs e)
    {
        RunNameTagsButton.IsEnabled = false;
        AiIndexProgressText.Visibility = Visibility.Visible;
        AiIndexProgressText.Text = LocalizationManager.Get("SET_GerandoTagsNome");

        try
        {
            var taggedAssets = await _assetRepository.ApplyNameBasedTagsAsync().ConfigureAwait(true);
            AppLogService.Info(LocalizationManager.Get("LOGCAT_TagsNome"), string.Format(LocalizationManager.Get("SET_LogTagsNomeFormat"), taggedAssets));
            // Plural picks the message form from the number of tagged assets.
            AiIndexProgressText.Text = LocalizationManager.Plural("SET_TagsNomeConcluidoFormat", taggedAssets);
        }
        catch (Exception ex)
        {
            AppLogService.Error(LocalizationManager.Get("LOGCAT_TagsNome"), LocalizationManager.Get("SET_LogFalhaTagsNome"), ex);
            AiIndexProgressText.Text = string.Format(LocalizationManager.Get("SET_ErroTagsNomeFormat"), ex.Message);
        }
        finally
        {
            RunNameTagsButton.IsEnabled = true;
        }
    }

    private void BrowseMaxScriptsFolder_Click(object sender, RoutedEventArgs e)
    {
        BrowseFolder(TxtMaxScriptsFolder);
    }

    /// <summary>
    /// Caminho de <c>DRANOTRA_Listener.ms</c> ao lado do script da ponte, ou <c>null</c> se não for encontrado.
    /// </summary>
    private static string? FindListenerSource()
    {
        // Searches for the bridge script starting from the app's base directory; the listener is
        // expected to sit in that same folder.
        var bridge = SettingsService.FindBridgeScript(AppContext.BaseDirectory);
        if (bridge == null)
        {
            return null;
        }

        var listener = Path.Combine(Path.GetDirectoryName(bridge)!, MaxScriptInstaller.ListenerFileName);
        return File.Exists(listener) ? listener : null;
    }

    /// <summary>Mostra em quais instalações do 3ds Max o script já está presente.</summary>
    private void RefreshMaxInstallStatus()
    {
        // Any exception is logged and the status is blanked, so a failure here does not stop the
        // constructor from building the page.
        try
        {
            var source = FindListenerSource();
            if (source == null)
            {
                MaxInstallStatusText.Text = string.Empty;
                return;
            }

            // A target counts as installed when IsInstalled reports that it holds this source; the
            // display names of all such targets are joined for the message.
            var installed = MaxScriptInstaller
                .FindUserTargets()
                .Where(t => MaxScriptInstaller.IsInstalled(t, source))
                .Select(t => t.DisplayName)
                .ToList();

            if (installed.Count > 0)
            {
                ShowMaxStatus(string.Format(LocalizationManager.Get("SET_MaxJaInstalado"), string.Join(", ", installed)), success: true);
            }
            else
            {
                ShowMaxStatus(LocalizationManager.Get("SET_MaxAindaNao"), success: false);
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("3ds Max", LocalizationManager.Get("SET_LogFalhaConferirMax"), ex);
            MaxInstallStatusText.Text = string.Empty;
        }
    }


    private void InstallMax_Click(object sender, RoutedEventArgs e)
    {
        var source = FindListenerSource();
        if (source == null)
        {
            ShowMaxStatus(LocalizationManager.Get("SET_MaxScriptNaoAchado"), success: false);
            return;
        }

        List<MaxScriptInstaller.Result> results;
        try
        {
            results = MaxScriptInstaller.Install(source);
        }
        catch (Exception ex)
        {
            AppLogService.Error("3ds Max", LocalizationManager.Get("SET_LogFalhaInstalarMax"), ex);
            ShowMaxStatus(string.Format(LocalizationManager.Get("SET_MaxFalhouEm"), "3ds Max", ex.Message), success: false);
            return;
        }

        // Successful copies into system folders are left out of this list, so only user-folder
        // successes decide whether the install counts and which names are shown.
        var successful = results.Where(r => r.Success && !r.Target.IsSystemFolder).ToList();
        var failures = new List<string>();

        // Every failure is logged, and a failure in a system folder is reported with the full path
        // of the listener file there, instead of the target name and error.
        foreach (var failure in results.Where(r => !r.Success))
        {
            AppLogService.Error("3ds Max", string.Format(LocalizationManager.Get("SET_LogFalhaGravarFormat"), failure.Target.StartupFolder, failure.Error));
            failures.Add(failure.Target.IsSystemFolder
                ? string.Format(LocalizationManager.Get("SET_MaxCopiaSistemaFalhou"), Path.Combine(failure.Target.StartupFolder, MaxScriptInstaller.ListenerFileName))
                : string.Format(LocalizationManager.Get("SET_MaxFalhouEm"), failure.Target.DisplayName, failure.Error));
        }

        // When no user target succeeded, the failures are shown; if there were none either, no
        // installation was found, and that message is shown instead.
        if (successful.Count == 0)
        {
            if (failures.Count == 0)
            {
                failures.Add(LocalizationManager.Get("SET_MaxNaoEncontrado"));
            }

            ShowMaxStatus(string.Join("\n", failures), success: false);
            return;
        }

        string bridgeFolder;
        try
        {
            // EnsureBridgeFolder may return a different path from the one typed, and that returned
            // path replaces the text box value below.
            bridgeFolder = MaxScriptInstaller.EnsureBridgeFolder(TxtMaxScriptsFolder.Text.Trim());
        }
        catch (Exception ex)
        {
            AppLogService.Error("3ds Max", LocalizationManager.Get("SET_LogFalhaPastaPonte"), ex);
            ShowMaxStatus(string.Format(LocalizationManager.Get("SET_MaxPastaFalhou"), TxtMaxScriptsFolder.Text.Trim()), success: false);
            return;
        }

        TxtMaxScriptsFolder.Text = bridgeFolder;
        _settings.MaxScriptsFolder = bridgeFolder;

        // Reloads the stored settings and changes only MaxScriptsFolder, so other unsaved edits on
        // this page are not persisted, while _settings above also gets the new folder.
        var latest = _settingsService.Load();
        latest.MaxScriptsFolder = bridgeFolder;
        _settingsService.Save(latest);

        var names = string.Join(", ", successful.Select(r => r.Target.DisplayName));
        AppLogService.Info("3ds Max", string.Format(LocalizationManager.Get("SET_LogScriptInstaladoFormat"), names, bridgeFolder));
        var message = new List<string> { string.Format(LocalizationManager.Get("SET_MaxInstaladoEm"), names, bridgeFolder) };
        message.AddRange(failures);
        // The final line depends on whether 3ds Max is running at this moment.
        message.Add(LocalizationManager.Get(MaxScriptInstaller.IsMaxRunning() ? "SET_MaxReabrir" : "SET_MaxProximaVez"));

        ShowMaxStatus(string.Join("\n", message), success: true);

        // Avisa a janela principal para recalcular o estado do sistema na hora.
        if (Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.RefreshSystemStatus();
        }
    }

    private void ShowMaxStatus(string text, bool success)
    {
        MaxInstallStatusText.Text = text;
        // Success uses the accent brush, and every other status uses the secondary text brush.
        MaxInstallStatusText.Foreground = success
            ? (Brush)Application.Current.Resources["DranotraAccentBrush"]
            : (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"];
    }

    private void OpenMaxScriptFolder_Click(object sender, RoutedEventArgs e)
    {
        // Uses a fixed MaxScripts folder under the base directory, unlike FindListenerSource,
        // which locates the folder through the bridge script search.
        var listenerPath = Path.Combine(AppContext.BaseDirectory, "MaxScripts", MaxScriptInstaller.ListenerFileName);
        if (File.Exists(listenerPath))
        {
            // When the listener exists, Explorer opens with that file selected; otherwise the
            // folder itself is opened.
            Process.Start("explorer.exe", $"/select,\"{listenerPath}\"");
            return;
        }

        Process.Start("explorer.exe", Path.Combine(AppContext.BaseDirectory, "MaxScripts"));
    }

    private static void BrowseFolder(TextBox target)
    {
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationManager.Get("SET_SelecionarPastaBiblioteca"),
            InitialDirectory = Directory.Exists(target.Text) ? target.Text : string.Empty
        };

        // A cancelled dialog leaves the text box unchanged.
        if (dialog.ShowDialog() == true)
        {
            target.Text = dialog.FolderName;
        }
    }
}
