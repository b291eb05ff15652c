using System.Windows;
using DRANOTRA.Core.Services;
using DRANOTRA.Data.Repositories;
using DRANOTRA.Studio.License;
using DRANOTRA.Studio.Localization;

namespace DRANOTRA.Studio;

public partial class App : Application
{
    /// <summary>
    /// The licence service the whole program shares. The server address comes from
    /// DRANOTRA_LICENSE_URL when it is set.
    /// </summary>
    public static LicenseService License { get; } =
        new(new SettingsService(), new LicenseValidationService(), new HardwareIdService());

    /// <summary>
    /// Settings, language, database and the licence check come first; the main window opens only
    /// once the licence lets the app be used. Until then no window closing ends the app by itself.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = new SettingsService().Load();
        LocalizationManager.SetLanguage(LocalizationManager.ResolveLanguage(settings.Language));
        new AssetRepository().EnsureDatabase();

        var status = await License.CheckOnStartupAsync();
        if (!status.CanUseApp && new LicenseWindow().ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
