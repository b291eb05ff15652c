/*
 * Fills the dashboard each time it is shown and, while it stays on screen, rotates two lines of
 * text. On load it reads per-library summaries and the newest scan record from the asset
 * repository, and loads the saved settings. From these it fills the stat cards, sets the icon
 * colours, builds a four-column status strip and builds the library rows in code. Once that
 * finishes, a five-minute timer fades in the next discovery phrase and footer quote. Each access
 * picks the Portuguese or English array by the current language. The rotation indices belong to
 * the page instance and carry over between visits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;
using DRANOTRA.Data.Repositories;
using DRANOTRA.Studio.Localization;

namespace DRANOTRA.Studio.Views;

public partial class DashboardPage : Page
{
    /// <summary>
    /// The language is checked on every access, so a language switch shows up at the next tick
    /// without rebuilding the page. The index is not reset on a switch, so it must stay in range
    /// for both arrays; that holds because each array holds 20 phrases.
    /// </summary>
    private static string[] DiscoveryPhrases =>
        LocalizationManager.CurrentLanguage == LocalizationManager.English
            ? DiscoveryPhrasesEn : DiscoveryPhrasesPt;

    /// <summary>
    /// Both footer arrays hold a single quote, so the footer text is set once in the constructor
    /// and rotation leaves it alone.
    /// </summary>
    private static string[] FooterQuotes =>
        LocalizationManager.CurrentLanguage == LocalizationManager.English
            ? FooterQuotesEn : FooterQuotesPt;
    /// <summary>
    /// Each page instance creates its own repository and settings service, and the load below uses
    /// them.
    /// </summary>
    private readonly IAssetRepository _assetRepository = new AssetRepository();
    private readonly SettingsService _settingsService  = new();
    /// <summary>
    /// Only the interval is set here; the Tick handler is attached in the constructor, and Loaded
    /// and Unloaded start and stop the timer. DispatcherTimer raises Tick on the UI thread, so the
    /// handler can change controls directly.
    /// </summary>
    private readonly DispatcherTimer _rotationTimer      =
        new() { Interval = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Positions in the current language's arrays. RotatePhrases advances and wraps them, and they
    /// are not reset when the page is shown again.
    /// </summary>
    private int _discoveryIndex  = 0;
    private int _footerQuoteIndex = 0;

    public DashboardPage()
    {
        // InitializeComponent creates the named XAML controls, so it has to run before the lines
        // below that use them.
        InitializeComponent();

        // The first entries are shown at once so the text is not blank for the five minutes before
        // the first tick.
        DiscoveryText.Text  = DiscoveryPhrases[0];
        FooterQuoteText.Text = FooterQuotes[0];

        // The handler is attached once here, not in Loaded, so starting the timer again on a later
        // visit does not add a second handler.
        _rotationTimer.Tick += (_, _) => RotatePhrases();

        // Loaded fires each time the page enters the visual tree, so stats reload on every visit.
        // The timer starts only after they finish, and only if the page is still loaded by then.
        // Stopping it on Unloaded keeps it from ticking while the page is off screen.
        Loaded   += async (_, _) => { await LoadStatsAsync(); if (IsLoaded) _rotationTimer.Start(); };
        Unloaded += (_, _)        => _rotationTimer.Stop();
    }

    /// <summary>
    /// Fades the block to transparent over 500 ms, sets the new text only when that fade completes,
    /// then fades back in over 500 ms, so one swap takes about a second. Calling BeginAnimation
    /// again on OpacityProperty replaces whatever opacity animation is running on that element.
    /// </summary>
    private static void FadeSwapText(TextBlock target, string newText)
    {
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500));
        fadeOut.Completed += (_, _) =>
        {
            // The text changes while the block is fully transparent, so the swap itself is never
            // seen.
            target.Text = newText;
            target.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500)));
        };
        target.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    /// <summary>
    /// Advances each index by one and wraps it, so with 20 phrases index 19 becomes (19 + 1) % 20 =
    /// 0. The Length &gt; 1 check skips any array with a single entry, such as the footer quotes,
    /// so no pointless fade runs. It also keeps an empty array from reaching the modulo by zero.
    /// </summary>
    private void RotatePhrases()
    {
        // Discovery
        if (DiscoveryPhrases.Length > 1)
        {
            // The index is taken modulo the current language's length, so it stays in range even
            // if the language changed since the last tick.
            _discoveryIndex = (_discoveryIndex + 1) % DiscoveryPhrases.Length;
            FadeSwapText(DiscoveryText, DiscoveryPhrases[_discoveryIndex]);
        }

        // Footer quote
        if (FooterQuotes.Length > 1)
        {
            _footerQuoteIndex = (_footerQuoteIndex + 1) % FooterQuotes.Length;
            FadeSwapText(FooterQuoteText, FooterQuotes[_footerQuoteIndex]);
        }
    }

    // ── Discovery phrases — rotate every 5 minutes ──────
    private static readonly string[] DiscoveryPhrasesPt =
    [
        "Sua próxima grande ideia pode já estar na sua biblioteca.",
        "Menos tempo procurando. Mais tempo criando.",
        "Grandes projetos começam quando a criatividade encontra a vegetação certa.",
        "Descubra hoje uma espécie que você ainda nunca utilizou.",
        "Cada vegetação encontrada em segundos representa mais tempo para criar.",
        "Transforme sua biblioteca em novas possibilidades para cada projeto.",
        "A criatividade cresce quando encontrar a planta certa deixa de ser um desafio.",
        "Hoje pode ser o dia de descobrir aquela espécie perfeita para o seu próximo projeto.",
        "Sua biblioteca está pronta para surpreender você.",
        "Cada projeto merece uma combinação única de espécies.",
        "Explore novas possibilidades. Sua melhor composição pode estar a poucos cliques.",
        "O DRANOTRA ajuda você a criar mais, procurando menos.",
        "Toda vegetação tem potencial. Descubra o momento certo para utilizá-la.",
        "Uma biblioteca inteligente inspira decisões mais criativas.",
        "Encontre em segundos aquilo que antes levava minutos para localizar.",
        "Mais inspiração. Mais produtividade. Mais tempo para projetar.",
        "A melhor vegetação nem sempre é a mais conhecida. Descubra novas possibilidades.",
        "Cada busca é uma oportunidade de criar um projeto diferente.",
        "Sua biblioteca evolui quando você explora todo o potencial dela.",
        "Transformando bibliotecas em criatividade. Transformando conhecimento em produtividade.",
    ];

    private static readonly string[] DiscoveryPhrasesEn =
    [
        "Your next big idea might already be in your library.",
        "Less time searching. More time creating.",
        "Great projects begin when creativity meets the right vegetation.",
        "Discover a species today that you've never used before.",
        "Every vegetation found in seconds means more time to create.",
        "Turn your library into new possibilities for every project.",
        "Creativity grows when finding the right plant stops being a challenge.",
        "Today could be the day you discover the perfect species for your next project.",
        "Your library is ready to surprise you.",
        "Every project deserves a unique combination of species.",
        "Explore new possibilities. Your best composition may be a few clicks away.",
        "DRANOTRA helps you create more by searching less.",
        "Every plant has potential. Discover the right moment to use it.",
        "A smart library inspires more creative decisions.",
        "Find in seconds what used to take minutes to locate.",
        "More inspiration. More productivity. More time to design.",
        "The best vegetation isn't always the most familiar. Discover new possibilities.",
        "Every search is a chance to create a different project.",
        "Your library evolves as you explore its full potential.",
        "Turning libraries into creativity. Turning knowledge into productivity.",
    ];

    // ── Footer quotes — rotate with the discovery phrases ─
    private static readonly string[] FooterQuotesPt =
    [
        "O verdadeiro patrimônio do seu escritório não é a quantidade de vegetações que você possui. É a capacidade de encontrá-las quando mais precisa.",
    ];

    private static readonly string[] FooterQuotesEn =
    [
        "The true wealth of your office isn't how much vegetation you own. It's the ability to find it exactly when you need it.",
    ];

    /// <summary>
    /// Runs on each Loaded. The two repository calls are awaited one after the other, and the code
    /// after them resumes on the UI thread, so it can write to controls directly. The timer is
    /// started only after this method completes.
    /// </summary>
    private async Task LoadStatsAsync()
    {
        var summaries   = await _assetRepository.GetLibrarySummariesAsync();
        // Only the newest scan record is needed; lastScan[0] is read further down only when the
        // list is not empty.
        var lastScan    = await _assetRepository.GetRecentScanHistoryAsync(1);
        // Totals are summed over every library summary; an empty list gives 0 for both.
        int totalAssets = summaries.Sum(s => s.AssetCount);
        int totalFavs   = summaries.Sum(s => s.FavoriteCount);

        // Settings are read again on every load, so changes saved elsewhere show up the next time
        // the page is shown.
        var settings = _settingsService.Load();
        // A configured library slot, or any one of the five fixed paths being non-blank, marks
        // libraries as configured. Whitespace-only counts as unset.
        bool librariesConfiguradas =
            settings.GetConfiguredLibraries().Count > 0         ||
            !string.IsNullOrWhiteSpace(settings.MaxtreePath)     ||
            !string.IsNullOrWhiteSpace(settings.GlobePlantsPath) ||
            !string.IsNullOrWhiteSpace(settings.ExtraPath01)     ||
            !string.IsNullOrWhiteSpace(settings.ExtraPath02)     ||
            !string.IsNullOrWhiteSpace(settings.ExtraPath03);

        // Stat cards
        TotalAssetsText.Text    = totalAssets.ToString("N0");
        // This count comes from the repository summaries. It can differ from
        // librariesConfiguradas, which is worked out from settings only.
        TotalLibrariesText.Text = summaries.Count.ToString();
        // Favourites use plain ToString with no group separators, while the asset total uses "N0"
        // (for example 12345 shows as 12,345 under en-US).
        TotalFavoritesText.Text = totalFavs.ToString();
        // The last-scan time uses a fixed day/month/year, 24-hour pattern in either language. When
        // there is no scan, a localized "none" string is shown.
        LastScanText.Text       = lastScan.Count > 0
            ? $"{lastScan[0].ScannedAt:dd/MM/yyyy HH:mm}"
            : LocalizationManager.Get("DB_LastScanNone");

        // Icon active state
        SetIconActive(AssetsIconText,   totalAssets > 0);
        // An icon shows the accent colour only when its count is positive or a scan exists; there
        // is no icon state for favourites.
        SetIconActive(LibrariesIconText, summaries.Count > 0);
        SetIconActive(LastScanIconText,  lastScan.Count > 0);

        // System status
        bool iaConfigurada = !string.IsNullOrWhiteSpace(settings.GeminiApiKey);
        // The AI and 3ds Max status flags only check that the setting is not blank; the key or
        // folder itself is never validated.
        bool maxIntegracaoAtiva = !string.IsNullOrWhiteSpace(settings.MaxScriptsFolder);
        // The flags are passed in the order of the four status columns; the third is true once any
        // scan record exists.
        RenderSystemStatus(librariesConfiguradas, iaConfigurada, lastScan.Count > 0, maxIntegracaoAtiva);

        // The library list is rebuilt from the same summaries used for the totals above.
        RenderLibraries(summaries);

        // The asset count is formatted with "N0" before it goes into the localized pattern; with
        // zero assets a separate message is shown.
        FooterStatusText.Text = totalAssets > 0
            ? string.Format(LocalizationManager.Get("DB_FooterHasAssetsFormat"), totalAssets.ToString("N0"))
            : LocalizationManager.Get("DB_FooterNoAssets");
    }

    /// <summary>
    /// Looks up the accent or secondary brush in the application resources, so the icon follows the
    /// app theme.
    /// </summary>
    private static void SetIconActive(TextBlock icon, bool active)
    {
        icon.Foreground = active
            ? (Brush)Application.Current.Resources["DranotraAccentBrush"]
            : (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"];
    }

    /// <summary>
    /// Clears the panel and adds the four items again, so repeated loads do not stack duplicates.
    /// Only the first item is marked isFirst, which leaves it without the left divider.
    /// </summary>
    private void RenderSystemStatus(
        bool librariesConfiguradas, bool iaConfigurada,
        bool bancoAtualizado, bool maxIntegracaoAtiva)
    {
        SystemStatusPanel.Children.Clear();
        AddStatusItem(LocalizationManager.Get("DB_Status1"),    librariesConfiguradas, isFirst: true);
        AddStatusItem(LocalizationManager.Get("DB_Status2"),     iaConfigurada,         isFirst: false);
        AddStatusItem(LocalizationManager.Get("DB_Status3"),   bancoAtualizado,       isFirst: false);
        AddStatusItem(LocalizationManager.Get("DB_Status4"),     maxIntegracaoAtiva,    isFirst: false);
    }

    /// <summary>
    /// Builds one status column: an 18 px round badge with a check mark or a ring, followed by the
    /// label. When done is true the badge uses the accent background and the label uses primary
    /// text; otherwise both use muted colours.
    /// </summary>
    private void AddStatusItem(string label, bool done, bool isFirst)
    {
        var sp = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        sp.Children.Add(new Border
        {
            Width        = 18, Height = 18,
            CornerRadius = new CornerRadius(9),
            Background   = done
                ? (Brush)Application.Current.Resources["DranotraAccentBrush"]
                : (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"],
            Margin = new Thickness(0, 0, 10, 0),
            Child  = new TextBlock
            {
                Text                = done ? "✓" : "○",
                FontSize            = 10,
                Foreground          = done
                    ? new SolidColorBrush(Color.FromRgb(16, 18, 20))
                    : (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            }
        });

        sp.Children.Add(new TextBlock
        {
            Text              = label,
            FontSize          = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground        = done
                ? (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"]
                : (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
        });

        // Coluna do UniformGrid
        SystemStatusPanel.Children.Add(new Border
        {
            BorderBrush     = (Brush)Application.Current.Resources["DranotraBorderBrush"],
            BorderThickness = isFirst ? new Thickness(0) : new Thickness(1, 0, 0, 0),
            Padding         = new Thickness(isFirst ? 0 : 20, 0, 0, 0),
            Child           = sp
        });
    }

    /// <summary>
    /// Clears the panel first. An empty list shows EmptyStateText and adds no rows; otherwise the
    /// empty text is hidden and one rounded row is added per summary, in list order.
    /// </summary>
    private void RenderLibraries(List<LibrarySummary> summaries)
    {
        LibrariesPanel.Children.Clear();
        if (summaries.Count == 0)
        { EmptyStateText.Visibility = Visibility.Visible; return; }

        EmptyStateText.Visibility = Visibility.Collapsed;

        foreach (var s in summaries)
        {
            // Linha da biblioteca
            var row = new Grid();
            // Column 0 is star-sized and takes the remaining width for the name, while the two
            // auto columns shrink to fit the counts and the arrow, so those line up on the right.
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // No Grid.SetColumn call is made here, so the name stays in the default column 0.
            row.Children.Add(new TextBlock
            {
                Text              = s.Library,
                Foreground        = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
                FontWeight        = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The asset count is passed already formatted with "N0", while the favourite count is
            // passed as a raw int.
            var countTxt = new TextBlock
            {
                Text              = string.Format(LocalizationManager.Get("DB_LibraryCountFormat"), s.AssetCount.ToString("N0"), s.FavoriteCount),
                Foreground        = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(countTxt, 1);
            row.Children.Add(countTxt);

            var arrow = new TextBlock
            {
                Text              = "›",
                Foreground        = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"],
                FontSize          = 16,
                Margin            = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(arrow, 2);
            row.Children.Add(arrow);

            // Cada item em seu próprio Border
            LibrariesPanel.Children.Add(new Border
            {
                Background      = (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"],
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(16, 10, 16, 10),
                Margin          = new Thickness(0, 0, 0, 8),
                Child           = row
            });
        }
    }
}
