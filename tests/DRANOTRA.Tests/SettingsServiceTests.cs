/*
 * Checks SettingsService persistence: each field set on a saved SettingsModel comes back from
 * Load, and a settings file that is not valid JSON loads as defaults instead of throwing.
 */
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;

namespace DRANOTRA.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void SavedSettingsLoadBackWhole()
    {
        var service = new SettingsService();
        service.Save(new SettingsModel
        {
            Libraries = { new LibrarySlot { Name = "Maxtree", Path = "/lib/maxtree" } },
            RenderEngine = "V-Ray",
            GeminiApiKey = "key",
            IsGeminiKeyPaid = true,
            MaxScriptsFolder = "/bridge",
            Language = "en-US",
            LicenseLastValidatedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc)
        });

        var loaded = service.Load();

        // GetConfiguredLibraries yields (Name, Path) pairs built from the saved slots.
        Assert.Equal(("Maxtree", "/lib/maxtree"), Assert.Single(loaded.GetConfiguredLibraries()));
        Assert.Equal("V-Ray", loaded.RenderEngine);
        Assert.Equal("key", loaded.GeminiApiKey);
        Assert.True(loaded.IsGeminiKeyPaid);
        Assert.Equal("/bridge", loaded.MaxScriptsFolder);
        Assert.Equal("en-US", loaded.Language);
        // The UTC DateTime survives the save and load unchanged.
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), loaded.LicenseLastValidatedAt);
    }

    [Fact]
    public void UnreadableSettingsFileGivesDefaults()
    {
        Directory.CreateDirectory(AppPaths.DataFolder);
        // The broken text goes straight into the file that Load reads.
        File.WriteAllText(AppPaths.SettingsPath, "{ not json");

        var loaded = new SettingsService().Load();

        Assert.Empty(loaded.Libraries);
        // The defaults are no libraries, the "Corona" engine and an empty licence key.
        Assert.Equal("Corona", loaded.RenderEngine);
        Assert.Equal("", loaded.LicenseKey);
    }
}
