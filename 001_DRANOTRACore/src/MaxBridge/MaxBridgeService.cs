/*
 * Turns import requests into MaxScript files written to a scripts folder. Each public method first
 * passes the license gate, then checks the folder and the .max paths, builds the script text,
 * writes it under a unique name and returns the full path. The scripts call MaxScript functions
 * such as dranotraPostMergeFixup and dranotraImportGroupToLayer, which must be defined wherever
 * the script runs.
 */
using DRANOTRA.Core.Localization;
using System.Text;

namespace DRANOTRA.Core.MaxBridge;

public class MaxBridgeService : IMaxBridgeService
{
    public string SendMergeCommand(string scriptsFolder, string maxFilePath, string libraryRootPath, string engineName, bool convertMaterials = false)
    {
        // The license check comes first, so an unlicensed machine throws before any path check or
        // disk write.
        BridgeContext.EnsureReady();

        if (string.IsNullOrWhiteSpace(scriptsFolder))
            throw new InvalidOperationException(CoreText.Get("CORE_PastaScriptsNaoConfigurada"));

        if (!File.Exists(maxFilePath))
            throw new FileNotFoundException(CoreText.Get("CORE_MaxNaoEncontrado"), maxFilePath);

        Directory.CreateDirectory(scriptsFolder);

        var scriptContent = BuildMergeScript(maxFilePath, libraryRootPath, engineName, convertMaterials);
        // The name is a millisecond timestamp plus a process-wide counter, so two calls in the
        // same millisecond still differ, for example _000041 and _000042.
        var seq = Interlocked.Increment(ref _sequence);
        var fileName = $"dranotra_import_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{seq:D6}.ms";
        var fullPath = Path.Combine(scriptsFolder, fileName);

        File.WriteAllText(fullPath, scriptContent, Encoding.UTF8);
        return fullPath;
    }

    public string SendGroupImportCommand(
        string scriptsFolder,
        IReadOnlyList<(string filePath, string libraryRootPath, bool convertMaterials)> items,
        string engineName,
        string layerName)
    {
        BridgeContext.EnsureReady();

        if (string.IsNullOrWhiteSpace(scriptsFolder))
            throw new InvalidOperationException(CoreText.Get("CORE_PastaScriptsNaoConfigurada"));

        if (items.Count == 0)
            throw new InvalidOperationException(CoreText.Get("CORE_NenhumCompativel"));

        // Every path is checked before anything is written, so one missing file aborts the whole
        // group and writes no script.
        foreach (var (filePath, _, _) in items)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException(CoreText.Get("CORE_MaxNaoEncontrado"), filePath);
        }

        Directory.CreateDirectory(scriptsFolder);

        var scriptContent = BuildGroupImportScript(items, engineName, layerName);
        var seq      = Interlocked.Increment(ref _sequence);
        var fileName = $"dranotra_export_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{seq:D6}.ms";
        var fullPath = Path.Combine(scriptsFolder, fileName);

        File.WriteAllText(fullPath, scriptContent, Encoding.UTF8);
        return fullPath;
    }

    static string BuildGroupImportScript(
        IReadOnlyList<(string filePath, string libraryRootPath, bool convertMaterials)> items,
        string engineName,
        string layerName)
    {
        var filesArr    = string.Join(", ", items.Select(i => $"\"{EscapeMaxString(i.filePath)}\""));
        var rootsArr    = string.Join(", ", items.Select(i => $"\"{EscapeMaxString(i.libraryRootPath)}\""));
        // This array runs parallel to the file array. It falls back to the library root when
        // GetDirectoryName returns null, as it does for a root path.
        var foldersArr  = string.Join(", ", items.Select(i => $"\"{EscapeMaxString(Path.GetDirectoryName(i.filePath) ?? i.libraryRootPath)}\""));
        var convertArr  = string.Join(", ", items.Select(i => i.convertMaterials ? "true" : "false"));
        var engine      = EscapeMaxString(engineName);
        var layer       = EscapeMaxString(layerName);

        // The four globals are parallel arrays indexed by item. The newer function is used when it
        // is defined. The fallback call takes no convert array, so per-item conversion flags are
        // dropped in that branch.
        return $"global dranotraExportFiles = #({filesArr})\n"
             + $"global dranotraExportAssetFolders = #({foldersArr})\n"
             + $"global dranotraExportLibRoots = #({rootsArr})\n"
             + $"global dranotraExportConvert = #({convertArr})\n"
             + "if (dranotraImportGroupToLayer2 != undefined) then "
             + $"(dranotraImportGroupToLayer2 dranotraExportFiles dranotraExportAssetFolders dranotraExportLibRoots dranotraExportConvert \"{engine}\" \"{layer}\") "
             + "else "
             + $"(dranotraImportGroupToLayer dranotraExportFiles dranotraExportAssetFolders dranotraExportLibRoots \"{engine}\" \"{layer}\")\n"
             + "completeRedraw()\n";
    }

    static string BuildMergeScript(string maxFilePath, string libraryRootPath, string engineName, bool convertMaterials)
    {
        var assetFolder = Path.GetDirectoryName(maxFilePath) ?? libraryRootPath;
        // Snapshotting the objects before the merge lets the next steps collect, select and log
        // only the objects the merge added.
        return "global dranotraObjectsBefore = for o in objects collect o\n"
             + $"mergeMaxFile \"{EscapeMaxString(maxFilePath)}\" #neverReparent #useSceneMtlDups #autoRenameDups\n"
             + "global dranotraNewObjects = for o in objects where (findItem dranotraObjectsBefore o == 0) collect o\n"
             + "select dranotraNewObjects\n"
             + "dranotraLog (\"DRANOTRA Bridge: \" + (dranotraNewObjects.count as string) + \" objeto(s) novo(s) detectado(s) e selecionado(s) apos o merge\")\n"
             + $"dranotraPostMergeFixup \"{EscapeMaxString(assetFolder)}\" \"{EscapeMaxString(libraryRootPath)}\" \"{EscapeMaxString(engineName)}\"\n"
             + (convertMaterials ? "if (dranotraConvertNodesToCorona != undefined) do dranotraConvertNodesToCorona dranotraNewObjects\n" : "")
             + "completeRedraw()\n";
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslash added for a quote is not doubled;
    /// for example C:\a"b becomes C:\\a\"b.
    /// </summary>
    static string EscapeMaxString(string? value) =>
        (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Shared by both send methods and incremented through Interlocked, so concurrent calls get
    /// distinct numbers.
    /// </summary>
    private static long _sequence;
}
