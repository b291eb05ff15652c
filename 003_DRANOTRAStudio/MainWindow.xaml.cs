using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using DRANOTRA.Core.Services;
using DRANOTRA.Studio.Collections;
using DRANOTRA.Studio.Help;
using DRANOTRA.Studio.Library;
using DRANOTRA.Studio.Localization;
using DRANOTRA.Studio.Logs;
using DRANOTRA.Studio.Views;

namespace DRANOTRA.Studio;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DarkTitleBar.Apply(this);
        MainFrame.Navigate(new DashboardPage());
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Each visit builds a fresh page, so it loads its data again.
        MainFrame.Navigate((string)((Button)sender).Tag switch
        {
            "Library" => new LibraryPage(),
            "Collections" => new CollectionsPage(),
            "AI" => new AIPanelPage(),
            "Settings" => new SettingsPage(),
            "Database" => new DatabasePage(),
            "Logs" => new LogsPage(),
            "Help" => new HelpPage(),
            _ => (Page)new DashboardPage()
        });
    }

    private void MainFrame_Navigated(object sender, NavigationEventArgs e)
    {
        // Sem botao de voltar: o historico so prenderia as paginas antigas na memoria.
        while (MainFrame.CanGoBack)
            MainFrame.RemoveBackEntry();
        RefreshSystemStatus();
    }

    /// <summary>
    /// One line from the saved settings and the licence: licence kind, configured libraries and
    /// the 3ds Max bridge folder.
    /// </summary>
    public void RefreshSystemStatus()
    {
        var settings = new SettingsService().Load();
        SystemStatusText.Text = string.Format(LocalizationManager.Get("MAIN_StatusFormat"),
            LocalizationManager.Get(App.License.Current.IsTrial ? "MAIN_LicencaTeste" : "MAIN_LicencaAtiva"),
            settings.GetConfiguredLibraries().Count,
            string.IsNullOrWhiteSpace(settings.MaxScriptsFolder)
                ? LocalizationManager.Get("MAIN_PonteNaoConfigurada")
                : settings.MaxScriptsFolder);
    }
}
