/*
 * Reloads the database page each time it is shown. It fetches the per-library summaries and up to
 * 30 recent scan records, and adds one bordered summary chip per library. The scan records are
 * turned into rows of preformatted text and bound to the history grid. The footer shows the total
 * asset count and how many history rows were loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DRANOTRA.Core.Models;
using DRANOTRA.Data.Repositories;
using DRANOTRA.Studio.Localization;

namespace DRANOTRA.Studio.Views;

public partial class DatabasePage : Page
{
    private readonly IAssetRepository _assetRepository = new AssetRepository();

    public DatabasePage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        var summaries  = await _assetRepository.GetLibrarySummariesAsync();
        // Scan history is capped at 30 records, so the footer count is at most 30.
        var scanHistory = await _assetRepository.GetRecentScanHistoryAsync(30);

        RenderSummary(summaries);
        // Each record becomes a row of preformatted strings. DurationMs is divided by 1000.0 and
        // shown with two decimals, so 1534 becomes "1.53s", using the culture's decimal separator.
        // ToList builds the list once before it is bound.
        ScanHistoryGrid.ItemsSource = scanHistory.Select(h => new ScanHistoryRow
        {
            Library          = h.Library,
            ScannedAtDisplay = h.ScannedAt.ToString("dd/MM/yyyy HH:mm:ss"),
            FolderCount      = h.FolderCount,
            FileCount        = h.FileCount,
            AssetCount       = h.AssetCount,
            DurationDisplay  = $"{h.DurationMs / 1000.0:F2}s"
        }).ToList();

        // The total asset count goes in as a raw int, without the "N0" grouping used on the
        // dashboard.
        FooterStatusText.Text = string.Format(LocalizationManager.Get("DBASE_FooterFormat"),
            summaries.Sum(s => s.AssetCount), scanHistory.Count);
    }

    private void RenderSummary(List<LibrarySummary> summaries)
    {
        SummaryPanel.Children.Clear();
        // With no summaries, a single localized message takes the place of the chips.
        if (summaries.Count == 0)
        {
            SummaryPanel.Children.Add(new TextBlock
            {
                Text       = LocalizationManager.Get("DBASE_NenhumDado"),
                Foreground = (Brush)Application.Current.Resources["DranotraTextSecondaryBrush"]
            });
            return;
        }

        foreach (var s in summaries)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = "🗂", FontSize = 13, Margin = new Thickness(0,0,8,0), VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock
            {
                Text       = string.Format(LocalizationManager.Get("DBASE_SummaryFormat"), s.Library, s.AssetCount, s.FavoriteCount),
                Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
                VerticalAlignment = VerticalAlignment.Center
            });

            SummaryPanel.Children.Add(new Border
            {
                Background      = (Brush)Application.Current.Resources["DranotraSurfaceBrush"],
                BorderBrush     = (Brush)Application.Current.Resources["DranotraBorderBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(14, 8, 14, 8),
                Margin          = new Thickness(0, 0, 12, 0),
                Child           = sp
            });
        }
    }

    /// <summary>
    /// A flat display row for the history grid, so the grid shows the formatted time and duration
    /// strings instead of raw values.
    /// </summary>
    private class ScanHistoryRow
    {
        public string Library          { get; set; } = string.Empty;
        public string ScannedAtDisplay { get; set; } = string.Empty;
        public int FolderCount         { get; set; }
        public int FileCount           { get; set; }
        public int AssetCount          { get; set; }
        public string DurationDisplay  { get; set; } = string.Empty;
    }
}
