/*
 * Two commands returning strings: one merges a single file, and the other imports many items
 * together, each with its own library root and material flag, plus an optional layer.
 */
using DRANOTRA.Core.Logging;

namespace DRANOTRA.Core.MaxBridge;

public interface IMaxBridgeService
{
    string SendMergeCommand(
        string scriptsFolder,
        string maxFilePath,
        string libraryRootPath,
        string engineName,
        bool convertMaterials = false);

    string SendGroupImportCommand(
        string scriptsFolder,
        IReadOnlyList<(string filePath, string libraryRootPath, bool convertMaterials)> items,
        string engineName,
        string? layerName);
}
