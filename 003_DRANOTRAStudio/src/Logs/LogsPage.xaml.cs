/*
 * Shows two log views. One is a grid of application log entries that stays live through
 * AppLogService.EntryAdded. The other is the tail of a debug log file in the configured scripts
 * folder, re-read every three seconds while its tab is selected. The constructor loads the
 * existing entries, subscribes to the event and fills the bridge text once. The Unloaded handler
 * undoes the subscription and stops polling.
 */
using DRANOTRA.Core.Logging;
using DRANOTRA.Core.Services;
using DRANOTRA.Studio.Localization;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DRANOTRA.Studio.Logs;

public partial class LogsPage : Page
{
    private readonly SettingsService _settingsService = new();
    private readonly ObservableCollection<AppLogEntry> _entries = [];
    /// <summary>
    /// Runs only while the bridge tab is active. It is started in BridgeTab_Click and stopped in
    /// AppTab_Click and on Unloaded; the constructor refreshes once without starting it.
    /// </summary>
    private readonly DispatcherTimer _bridgeLogTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };

    public LogsPage()
    {
        InitializeComponent();

        AppLogGrid.ItemsSource = _entries;

        foreach (AppLogEntry entry in AppLogService.GetEntries())
        {
            _entries.Add(entry);
        }

        FooterStatusText.Text = LocalizationManager.Plural("LOG_EventosFormat", _entries.Count);

        // The event is static, so the handler is removed on Unloaded; otherwise the page would
        // stay reachable and keep receiving entries.
        AppLogService.EntryAdded += OnAppLogEntryAdded;
        Unloaded += LogsPage_Unloaded;
        _bridgeLogTimer.Tick += (_, _) => RefreshBridgeLog();
        RefreshBridgeLog();
    }

    private void LogsPage_Unloaded(object sender, RoutedEventArgs e)
    {
        AppLogService.EntryAdded -= OnAppLogEntryAdded;
        _bridgeLogTimer.Stop();
    }

    private void OnAppLogEntryAdded(AppLogEntry entry)
    {
        // Invoke runs the insert on the UI thread that owns the bound collection, and the raising
        // thread blocks until it finishes. New entries go to the top.
        Dispatcher.Invoke(() =>
        {
            _entries.Insert(0, entry);
            FooterStatusText.Text = LocalizationManager.Plural("LOG_EventosFormat", _entries.Count);
        });
    }

    private void AppTab_Click(object sender, RoutedEventArgs e)
    {
        AppLogPanel.Visibility = Visibility.Visible;
        BridgeLogPanel.Visibility = Visibility.Collapsed;
        AppTabButton.Style = (Style)FindResource("DranotraLogTabButtonActiveStyle");
        BridgeTabButton.Style = (Style)FindResource("DranotraLogTabButtonStyle");
        _bridgeLogTimer.Stop();
    }

    private void BridgeTab_Click(object sender, RoutedEventArgs e)
    {
        AppLogPanel.Visibility = Visibility.Collapsed;
        BridgeLogPanel.Visibility = Visibility.Visible;
        BridgeTabButton.Style = (Style)FindResource("DranotraLogTabButtonActiveStyle");
        AppTabButton.Style = (Style)FindResource("DranotraLogTabButtonStyle");
        RefreshBridgeLog();
        _bridgeLogTimer.Start();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The application grid updates itself, so Refresh only matters for the bridge view.
        if (BridgeLogPanel.Visibility == Visibility.Visible)
        {
            RefreshBridgeLog();
        }
    }

    private void RefreshBridgeLog()
    {
        // Settings are reloaded on every refresh, so a changed scripts folder takes effect on the
        // next tick.
        var settings = _settingsService.Load();

        if (string.IsNullOrWhiteSpace(settings.MaxScriptsFolder))
        {
            BridgeLogText.Text = LocalizationManager.Get("LOG_PastaNaoConfigurada");
            return;
        }

        var logPath = Path.Combine(settings.MaxScriptsFolder, "DRANOTRA_Debug_Log.txt");

        if (!File.Exists(logPath))
        {
            BridgeLogText.Text = string.Format(LocalizationManager.Get("LOG_NenhumLogBridgeFormat"), logPath);
            return;
        }

        try
        {
            // FileShare.ReadWrite lets the file open while another process still has it open for
            // writing.
            using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);

            var content = reader.ReadToEnd();
            var lines = content.Split('\n');

            // With 1000 split pieces, lines[^400..] keeps pieces 600 to 999. A trailing newline
            // produces an empty last piece that counts toward the 400.
            const int maxLines = 400;

            BridgeLogText.Text = lines.Length > maxLines
                ? string.Join('\n', lines[^maxLines..])
                : content;

            BridgeLogText.ScrollToEnd();
        }
        catch (Exception exception)
        {
            BridgeLogText.Text = string.Format(LocalizationManager.Get("LOG_ErroLerBridgeFormat"), exception.Message);
        }
    }

    private void ClearView_Click(object sender, RoutedEventArgs e)
    {
        // Only the local view is emptied; a new page reloads everything from GetEntries. The next
        // added entry resets the footer to a count starting from 1.
        _entries.Clear();
        FooterStatusText.Text = LocalizationManager.Get("LOG_ExibicaoLimpa");
    }

    private void OpenLogsFolder_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing if the folder exists, and makes sure the shell has a real
        // folder to open.
        Directory.CreateDirectory(AppLogService.LogsFolderPath);

        Process.Start(new ProcessStartInfo
        {
            FileName = AppLogService.LogsFolderPath,
            UseShellExecute = true
        });
    }

    private void OpenBridgeFolder_Click(object sender, RoutedEventArgs e)
    {
        var settings = _settingsService.Load();

        // Does nothing when the folder is unset or missing.
        if (!string.IsNullOrWhiteSpace(settings.MaxScriptsFolder) && Directory.Exists(settings.MaxScriptsFolder))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = settings.MaxScriptsFolder,
                UseShellExecute = true
            });
        }
    }
}
