using System.IO;
using System.Text.Json;
using DRANOTRA.Core.Interfaces;
using DRANOTRA.Core.MaxBridge;
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Services
{
    /// <summary>
    /// Guarda as configuracoes num unico arquivo JSON (AppPaths.SettingsPath).
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public SettingsModel Load()
        {
            try
            {
                if (File.Exists(AppPaths.SettingsPath))
                    return JsonSerializer.Deserialize<SettingsModel>(File.ReadAllText(AppPaths.SettingsPath), JsonOptions) ?? new SettingsModel();
            }
            catch (Exception)
            {
                // Arquivo ilegivel: volta aos valores padrao.
            }
            return new SettingsModel();
        }

        public void Save(SettingsModel settings)
        {
            Directory.CreateDirectory(AppPaths.DataFolder);
            File.WriteAllText(AppPaths.SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }

        /// <summary>
        /// The bridge script shipped in the program's MaxScripts folder, or null when it is missing.
        /// The listener is self-contained, so it is also the bridge script.
        /// </summary>
        public static string? FindBridgeScript(string baseDirectory)
        {
            var script = Path.Combine(baseDirectory, "MaxScripts", MaxScriptInstaller.ListenerFileName);
            return File.Exists(script) ? script : null;
        }
    }
}
