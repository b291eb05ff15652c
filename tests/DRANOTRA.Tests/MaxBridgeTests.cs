/*
 * Tests the bridge to the Max application. It checks that the shipped listener script is installed
 * into per-version user script folders and that a stale copy is detected. It checks which of an
 * asset's model files is chosen for the configured render engine, that imports and exports are
 * refused while the licence is unconfirmed, and that the model-count cache is read and written.
 * Settings are saved through SettingsService before each AssetImportCoordinator is built on that
 * same service.
 */
using DRANOTRA.Core.Logging;
using DRANOTRA.Core.MaxBridge;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;

namespace DRANOTRA.Tests;

public class MaxBridgeTests
{
    private readonly SettingsService _settings = new();

    /// <summary>
    /// An empty path defaults to /lib/&lt;engine&gt;.max, which lies under the "/lib" library saved
    /// in the resolve test.
    /// </summary>
    private static AssetFile FileFor(string engine, string path = "") =>
        new() { FilePath = path == "" ? $"/lib/{engine}.max" : path, Extension = ".max", RenderEngine = engine };

    private static Asset AssetWith(params AssetFile[] files) => new() { Name = "Acer", Library = "Lib", Files = files.ToList() };

    [Fact]
    public void ListenerIsShippedAndInstalledIntoMaxUserFolders()
    {
        var script = SettingsService.FindBridgeScript(AppContext.BaseDirectory);
        Assert.NotNull(script);
        Assert.Contains("fn dranotraImportGroupToLayer2", File.ReadAllText(script));

        // Creating this folder gives the installer a target; the result for it is then picked out
        // by its startup folder.
        var scripts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "3dsMax", "2024 - 64bit", "ENU", "scripts");
        Directory.CreateDirectory(scripts);

        var result = Assert.Single(MaxScriptInstaller.Install(script), r => r.Target.StartupFolder.StartsWith(scripts));
        Assert.True(result.Success);
        Assert.Equal("3ds Max 2024 (ENU)", result.Target.DisplayName);
        var installed = Path.Combine(scripts, "startup", MaxScriptInstaller.ListenerFileName);
        Assert.True(MaxScriptInstaller.IsInstalled(result.Target, script));

        // A copy with CRLF line endings still counts as installed, so the comparison ignores line
        // endings; any other change makes it stale.
        File.WriteAllText(installed, File.ReadAllText(script).Replace("\n", "\r\n"));
        Assert.True(MaxScriptInstaller.IsInstalled(result.Target, script));
        File.AppendAllText(installed, "-- changed");
        Assert.False(MaxScriptInstaller.IsInstalled(result.Target, script));
    }

    [Fact]
    public void ResolveFilePrefersEngineThenUnknownThenFallback()
    {
        _settings.Save(new SettingsModel { RenderEngine = "V-Ray", Libraries = { new LibrarySlot { Name = "Lib", Path = "/lib" } } });
        var coordinator = new AssetImportCoordinator(_settings, new MaxBridgeService());

        // The engine match ignores case ("v-ray" against "V-Ray"), and libraryRootPath is "/lib"
        // because the file lies under the configured library.
        var exact = coordinator.ResolveFile(AssetWith(FileFor("Corona"), FileFor("Unknown"), FileFor("v-ray")));
        Assert.Equal(("v-ray", "/lib", false), (exact.file!.RenderEngine, exact.libraryRootPath, exact.needsMaterialConversion));
        // With no exact engine match, an Unknown file is chosen before another engine's file.
        Assert.Equal("Unknown", coordinator.ResolveFile(AssetWith(FileFor("Corona"), FileFor("Unknown"))).file!.RenderEngine);

        // With neither an exact nor an Unknown file, Corona is chosen ahead of Octane, and no
        // material conversion is flagged.
        var fallback = coordinator.ResolveFile(AssetWith(FileFor("Octane"), FileFor("Corona")));
        Assert.Equal(("Corona", false), (fallback.file!.RenderEngine, fallback.needsMaterialConversion));

        _settings.Save(new SettingsModel { RenderEngine = "Corona" });
        // Under Corona, FStorm is chosen ahead of Octane and of a V-Ray file with a blank path.
        // The result is flagged for conversion, and libraryRootPath is empty because these
        // settings list no libraries.
        var converted = coordinator.ResolveFile(AssetWith(FileFor("Octane"), FileFor("FStorm"), FileFor("V-Ray", " ")));
        Assert.Equal(("FStorm", "", true), (converted.file!.RenderEngine, converted.libraryRootPath, converted.needsMaterialConversion));

        // An asset with no files yields a null file and an error key instead of throwing.
        var none = coordinator.ResolveFile(AssetWith());
        Assert.Null(none.file);
        Assert.Equal("CORE_NenhumMaxParaAsset", none.errorMessage);
    }

    [Fact]
    public void ImportsAreRefusedByTheLicenceCheckAndWriteNothing()
    {
        var folder = TestEnvironment.NewFolder();
        var bridge = Path.Combine(folder, "bridge");
        var model = Path.Combine(folder, "Acer_Corona.max");
        File.WriteAllText(model, "");
        // The bridge folder is not created here, so its absence at the end proves that no refused
        // call wrote anything.
        _settings.Save(new SettingsModel { MaxScriptsFolder = bridge });
        var coordinator = new AssetImportCoordinator(_settings, new MaxBridgeService());
        var assets = new[] { AssetWith(FileFor("Corona", model)), AssetWith(FileFor("Corona", model)) };

        var (ok, message) = coordinator.TryImport(assets[0]);
        Assert.False(ok);
        Assert.Equal("CORE_LicencaNaoConfirmada", message);

        Assert.Equal("CORE_ImportComErrosFormat", coordinator.ImportMany(assets));

        Assert.Equal("CORE_ErroExportarFormat", coordinator.ExportGroupToMax(assets));
        // The export failure is logged, and the licence key ends the first log entry.
        Assert.EndsWith("CORE_LicencaNaoConfirmada", AppLogService.GetEntries()[0].Message);

        Assert.False(Directory.Exists(bridge));
    }

    [Fact]
    public void ModelCountsAreReadBackAndEstimated()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ModelCountService.CacheFile)!);
        // Cache lines are "count|path", and "#done|id" marks a finished batch.
        File.WriteAllLines(ModelCountService.CacheFile, new[]
        {
            "12|/lib/a.max", "0|/lib/b.max", "many|/lib/c_MESH_9.max", "#done|old", "7|/lib/A.MAX"
        });

        var counts = new ModelCountService();

        // The later "/lib/A.MAX" line overrides the 12 given for "/lib/a.max", so lookups ignore
        // case and the last line wins.
        Assert.Equal((7, true), counts.GetCount("/lib/a.max"));
        // A stored 0 reads back as 1.
        Assert.Equal((1, true), counts.GetCount("/lib/b.max"));
        // A count that is not a number falls back to MeshEstimate and is reported as not counted.
        Assert.Equal((ModelCountService.MeshEstimate, false), counts.GetCount("/lib/c_MESH_9.max"));
        // "#done" lines are batch markers, not model entries.
        Assert.False(counts.IsCounted("#done"));

        var script = ModelCountService.BuildCountScript(new[] { "/lib/d.max" }, "batch42");
        // The script's last line containing "format" writes the done marker for its batch id.
        Assert.Contains("#done|batch42", script.Split('\n').Reverse().First(l => l.Contains("format")));
        Assert.False(ModelCountService.IsScanDone("batch42"));
        File.AppendAllText(ModelCountService.CacheFile, "#done|batch42\n");
        // IsScanDone turns true only once the marker for that batch is in the cache file.
        Assert.True(ModelCountService.IsScanDone("batch42"));
    }
}
