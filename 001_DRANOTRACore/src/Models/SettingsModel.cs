using System.Collections.Generic;

namespace DRANOTRA.Core.Models;

public class SettingsModel
{
    public List<LibrarySlot> Libraries { get; set; } = new();
    /// <summary>
    /// Compared case-insensitively by the import code. A file for this engine is used without
    /// material conversion, and only "Corona" turns conversion on when a fallback file is used.
    /// </summary>
    public string RenderEngine { get; set; } = "Corona";
    public string GeminiApiKey { get; set; } = "";
    public bool IsGeminiKeyPaid { get; set; }
    public string MaxScriptsFolder { get; set; } = "";
    public string Language { get; set; } = "";
    /// <summary>Chave de licenca.</summary>
    public string LicenseKey { get; set; } = "";
    /// <summary>Pass emitido pelo licensing-server para essa maquina. Sem ele a ponte de repasse (.ms) nao funciona.</summary>
    public string LicensePass { get; set; } = "";
    public DateTime? LicenseLastValidatedAt { get; set; }
    public DateTime? UpdatePromptAt { get; set; }
    public string UpdatePromptVersion { get; set; } = "";
    /// <summary>Pastas de biblioteca extras (slots fixos sem nome/caminho padrao).</summary>
    public string ExtraPath01 { get; set; } = "";
    public string ExtraPath02 { get; set; } = "";
    public string ExtraPath03 { get; set; } = "";
    /// <summary>Raiz da biblioteca Maxtree.</summary>
    public string MaxtreePath { get; set; } = "";
    /// <summary>Raiz da biblioteca Globe Plants.</summary>
    public string GlobePlantsPath { get; set; } = "";

    /// <summary>
    /// Slots with a blank name or path are dropped, so an asset whose Library names such a slot
    /// resolves to an empty root.
    /// </summary>
    public List<(string Name, string Path)> GetConfiguredLibraries() =>
        Libraries
            .Where(l => !string.IsNullOrWhiteSpace(l.Name) && !string.IsNullOrWhiteSpace(l.Path))
            .Select(l => (l.Name, l.Path))
            .ToList();
}
