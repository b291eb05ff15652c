namespace DRANOTRA.Core.Services;

/// <summary>
/// Where the program keeps its data: the DRANOTRA folder in the user's application data, the same
/// one ModelCountService writes its counts to.
/// </summary>
public static class AppPaths
{
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRANOTRA");

    public static string DatabasePath => Path.Combine(DataFolder, "dranotra.db");

    public static string SettingsPath => Path.Combine(DataFolder, "settings.json");

    public static string DownloadedPresetsFolder => Path.Combine(DataFolder, "Presets");
}
