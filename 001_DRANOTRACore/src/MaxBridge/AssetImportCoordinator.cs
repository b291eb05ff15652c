using DRANOTRA.Core.Localization;
using DRANOTRA.Core.Logging;
using DRANOTRA.Core.Models;
using DRANOTRA.Core.Services;

namespace DRANOTRA.Core.MaxBridge;

/// <summary>
/// Coordena importacao de assets no 3ds Max, escolhendo o arquivo .max correto
/// conforme a engine de rendering configurada no DRANOTRA.
/// Regras:
///   - Se asset tem arquivo para a engine do DRANOTRA -> usa ele (sem conversao).
///   - Se nao tem -> procura fallback por ordem de prioridade e, quando a engine
///     do DRANOTRA e Corona, converte os materiais ao importar.
/// </summary>
public class AssetImportCoordinator
{
    private readonly SettingsService _settingsService;
    private readonly IMaxBridgeService _maxBridgeService;

    public AssetImportCoordinator(SettingsService settingsService, IMaxBridgeService maxBridgeService)
    {
        _settingsService  = settingsService;
        _maxBridgeService = maxBridgeService;
    }

    /// <summary>
    /// Retorna o melhor arquivo .max para a engine configurada no DRANOTRA.
    /// Null se nenhum arquivo compativel existir.
    /// O ultimo item retornado indica se precisa de conversao de material.
    /// </summary>
    public (AssetFile? file, string libraryRootPath, string? errorMessage, bool needsMaterialConversion) ResolveFile(Asset asset)
    {
        var settings     = _settingsService.Load();
        var targetEngine = settings.RenderEngine;

        bool needsConversion = false;

        // 1. Tenta engine exata
        var exactMatch = asset.Files
            .FirstOrDefault(f => string.Equals(f.RenderEngine, targetEngine, StringComparison.OrdinalIgnoreCase));

        // 2. Tenta "Unknown" como segunda opcao (arquivo sem engine identificada)
        if (exactMatch == null)
            exactMatch = asset.Files
                .FirstOrDefault(f => string.Equals(f.RenderEngine, "Unknown", StringComparison.OrdinalIgnoreCase));

        var resolved = exactMatch;

        // 3. Fallback: qualquer engine disponivel com conversao de materiais
        if (resolved == null)
        {
            // Files with a blank path are skipped here. Engines missing from FallbackEngineOrder
            // sort last, and OrderBy is stable, so ties keep the asset's file order. Example:
            // files [Octane, V-Ray] with target Corona pick V-Ray and set conversion.
            resolved = asset.Files
                .Where(f => !string.IsNullOrWhiteSpace(f.FilePath))
                .OrderBy(f =>
                {
                    var idx = Array.FindIndex(FallbackEngineOrder, e =>
                        string.Equals(e, f.RenderEngine, StringComparison.OrdinalIgnoreCase));
                    return idx >= 0 ? idx : int.MaxValue;
                })
                .FirstOrDefault();

            if (resolved == null)
            {
                return (null, "", CoreText.Get("CORE_NenhumMaxParaAsset"), false);
            }

            needsConversion = string.Equals(targetEngine, "Corona", StringComparison.OrdinalIgnoreCase);
        }

        // A library with no configured entry yields the default tuple, whose null Path becomes "".
        var libraryRootPath = settings.GetConfiguredLibraries()
                                  .FirstOrDefault(l => l.Name == asset.Library).Path ?? "";

        return (resolved, libraryRootPath, null, needsConversion);
    }

    /// <summary>
    /// A file tagged "Unknown" does not count as another engine, so it adds no engine note for the
    /// user.
    /// </summary>
    private static bool IsOtherEngine(AssetFile file, string targetEngine)
    {
        return !string.Equals(file.RenderEngine, targetEngine, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(file.RenderEngine, "Unknown", StringComparison.OrdinalIgnoreCase);
    }

    public (bool ok, string message) TryImport(Asset asset)
    {
        var (file, libraryRootPath, errorMsg, needsConversion) = ResolveFile(asset);

        if (file == null)
            return (false, errorMsg);

        var settings = _settingsService.Load();

        try
        {
            _maxBridgeService.SendMergeCommand(
                settings.MaxScriptsFolder,
                file.FilePath,
                libraryRootPath,
                settings.RenderEngine,
                needsConversion);

            AppLogService.Info(CoreText.Get("LOGCAT_Importacao"), CoreText.Format("CORE_LogEnviadoFormat", asset.Name, file.RenderEngine));

            return (true,
                CoreText.Format("CORE_ImportEnviadoFormat", asset.Name, file.RenderEngine)
                + OtherEngineNote(IsOtherEngine(file, settings.RenderEngine) ? 1 : 0, needsConversion ? 1 : 0, settings.RenderEngine));
        }
        catch (Exception ex)
        {
            AppLogService.Error(CoreText.Get("LOGCAT_Importacao"), CoreText.Format("CORE_LogFalhaImportarFormat", asset.Name), ex);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The converted message is chosen only when every other-engine file was also converted. For
    /// example, 3 other-engine files with 2 converted give the plain note.
    /// </summary>
    private static string OtherEngineNote(int otherEngineCount, int convertedCount, string targetEngine)
    {
        if (otherEngineCount == 0)
            return string.Empty;

        if (convertedCount != otherEngineCount)
            return CoreText.Format("CORE_OutraEngineFormat", otherEngineCount, targetEngine);

        return CoreText.Format("CORE_OutraEngineConvertidaFormat", otherEngineCount, targetEngine);
    }

    /// <summary>Importa varios assets de uma vez. Erros individuais sao coletados e reportados no final.</summary>
    public string ImportMany(IReadOnlyList<Asset> assets)
    {
        int ok = 0;
        var failures = new List<string>();

        foreach (var asset in assets)
        {
            var (success, message) = TryImport(asset);
            if (success)
                ok++;
            else
                failures.Add($"{asset.Name} ({message})");
        }

        if (failures.Count > 0)
            return CoreText.Format("CORE_ImportComErrosFormat", ok, failures.Count, string.Join("; ", failures));

        return CoreText.Format("CORE_ImportVariosFormat", ok);
    }

    /// <summary>
    /// Exporta todos os assets de um grupo como uma layer no 3ds Max.
    /// Usa o arquivo .max resolvido para cada asset.
    /// </summary>
    public string ExportGroupToMax(IReadOnlyList<Asset> assets, string layerName = "DranotraLandscape")
    {
        var settings = _settingsService.Load();
        var items    = new List<(string filePath, string libraryRootPath, bool convertMaterials)>();
        var skipped  = new List<string>();
        int otherEngine = 0;
        int convertedCount = 0;

        // Assets with no usable file are skipped instead of aborting the group. The command is
        // sent only if at least one item remains.
        foreach (var asset in assets)
        {
            var (file, libraryRootPath, errorMsg, needsConversion) = ResolveFile(asset);

            if (file == null)
            {
                skipped.Add($"{asset.Name} ({errorMsg})");
                continue;
            }

            if (IsOtherEngine(file, settings.RenderEngine))
                otherEngine++;
            if (needsConversion)
                convertedCount++;

            items.Add((file.FilePath, libraryRootPath, needsConversion));
        }

        if (items.Count == 0)
        {
            AppLogService.Warning(CoreText.Get("LOGCAT_Exportacao"), CoreText.Format("CORE_NenhumCompativelErrosFormat", string.Join("; ", skipped)));
            return CoreText.Format("CORE_NenhumCompativelErrosFormat", string.Join("; ", skipped));
        }

        try
        {
            // The service checks the licence and every file path before writing anything. If it
            // throws, nothing is sent and the error is returned as a message.
            _maxBridgeService.SendGroupImportCommand(
                settings.MaxScriptsFolder,
                items,
                settings.RenderEngine,
                layerName);

            AppLogService.Info(CoreText.Get("LOGCAT_Exportacao"), CoreText.Format("CORE_LogEspeciesEnviadasFormat", items.Count, layerName));

            var engineNote = OtherEngineNote(otherEngine, convertedCount, settings.RenderEngine);

            return skipped.Count == 0
                ? CoreText.Format("CORE_ExportEnviadoFormat", items.Count, layerName) + engineNote
                : CoreText.Format("CORE_ExportComIgnoradasFormat", items.Count, skipped.Count, string.Join("; ", skipped)) + engineNote;
        }
        catch (Exception ex)
        {
            AppLogService.Error(CoreText.Get("LOGCAT_Exportacao"), CoreText.Get("CORE_LogFalhaExportarGrupo"), ex);
            return CoreText.Format("CORE_ErroExportarFormat", ex.Message);
        }
    }

    // Ordem de prioridade para fallback de engine quando nao ha arquivo da engine ativa
    private static readonly string[] FallbackEngineOrder =
        { "V-Ray", "Corona", "FStorm", "Octane" };
}
