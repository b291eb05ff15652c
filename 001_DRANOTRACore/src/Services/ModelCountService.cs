using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DRANOTRA.Core.Localization;
using DRANOTRA.Core.Logging;

namespace DRANOTRA.Core.Services
{
    // Takes model counts out of the file name.
    // The name isn't reliable: the same asset can be "..._MESH_794" or "..._MESH_center", and
    // those with ids can be one model with lots of points or a block of separate nodes.
    //
    // The count comes from Max itself — a generated MaxScript opens each file and records
    // getMAXFileObjectNames().count on a line inside %APPDATA%\DRANOTRA\model_counts.txt,
    // which is read back here.
    public class ModelCountService
    {
        // Something in view with no measured count to stand in preview.
        public const int MeshEstimate = 5;

        public static string CacheFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRANOTRA", "model_counts.txt");

        // Ends every batch that the script finished — written by the script, read back here.
        private const string DoneMarker = "#done|";

        /// <summary>
        /// Paths differing only in case share one entry, both on Reload and on lookup.
        /// </summary>
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public ModelCountService()
        {
            Reload();
        }

        public void Reload()
        {
            // Cleared first, so a missing or unreadable file leaves no counts rather than stale
            // ones.
            _counts.Clear();
            try
            {
                if (!File.Exists(CacheFile)) return;
                foreach (var line in File.ReadAllLines(CacheFile, Encoding.UTF8))
                {
                    var bar = line.IndexOf('|');
                    // This skips lines with no bar or nothing before it, and the "#done|" marker
                    // lines.
                    if (bar <= 0 || line.StartsWith('#')) continue;
                    // Zero and non-numeric counts are dropped, leaving the estimate in place. For
                    // example, "12|C:\a.max" stores 12 for C:\a.max.
                    if (int.TryParse(line.Substring(0, bar), out var n) && n > 0)
                        _counts[line.Substring(bar + 1).Trim()] = n; // last one wins: the script appends
                }
            }
            catch (Exception ex)
            {
                // ReadAllLines fails before any entry is added, so a read error leaves the table
                // empty.
                AppLogService.Error(CoreText.Get("LOGCAT_Modelos"), CoreText.Get("CORE_LogFalhaContagem"), ex);
            }
        }

        // "_MESH_" in the name is a hint, nothing more — a thousand-point block named
        // "..._MESH_17300" is still one asset. Only a measured Max count decides the number.
        public static bool IsMultiModelFile(string? path)
        {
            return !string.IsNullOrEmpty(path)
                && Path.GetFileNameWithoutExtension(path).Contains("_MESH_", StringComparison.OrdinalIgnoreCase);
        }

        // Returns the count and whether it came from Max. Without it, a multi-model file costs a guess.
        public (int count, bool measured) GetCount(string? path)
        {
            // A null or empty path counts as one model and is reported as measured.
            if (string.IsNullOrEmpty(path)) return (1, true);
            // A lookup hits only if the path matches, ignoring case, the text the script wrote.
            if (_counts.TryGetValue(path, out var n)) return (n, true);
            return IsMultiModelFile(path) ? (MeshEstimate, false) : (1, true);
        }

        public bool IsCounted(string path) => _counts.ContainsKey(path);

        // MaxScript that counts a list of files and writes it to model_counts.txt. Files
        // that won't open or have no geometry are simply left out — the C# side then falls back to the estimate.
        public static string BuildCountScript(IEnumerable<string> paths, string token)
        {
            var sb = new StringBuilder();
            // Quotes are stripped from the cache path for the same reason as the file paths.
            var cache = CacheFile.Replace("\"","");
            sb.AppendLine("(");
            sb.AppendLine($"  local p = @\"{cache}\"");
            sb.AppendLine("  makeDir (getFilenamePath p) all:true");
            // The file is appended to, so earlier batches survive. Reload keeps the last line for
            // each path.
            sb.AppendLine("  local out = if doesFileExist p then openFile p mode:\"a\" else createFile p");
            foreach (var raw in paths)
            {
                // A MaxScript @"..." string can't hold a double quote, so any is dropped.
                var f = raw.Replace("\"", "");
                // Each file has its own try, so one file that won't open doesn't stop the batch.
                // The line written is "count|path".
                sb.AppendLine($"  try (local n = getMAXFileObjectNames @\"{f}\" quiet:true; format \"%|%\\n\" n.count @\"{f}\" to:out) catch ()");
            }
            // This marker line is reached only if the script runs through every file.
            sb.AppendLine($"  format \"{DoneMarker}{token}\\n\" to:out");
            sb.AppendLine("  close out");
            sb.AppendLine(")");
            return sb.ToString();
        }

        // True once the file carries the token — means Max reached the end of the batch.
        public static bool IsScanDone(string token)
        {
            try
            {
                if (!File.Exists(CacheFile)) return false;
                // ReadWrite sharing lets the file be read while Max may still hold it open for
                // appending.
                using var fs = new FileStream(CacheFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                // Earlier batches stay in the file, so only a token that differs per batch tells
                // this batch apart.
                return sr.ReadToEnd().Contains(DoneMarker + token);
            }
            catch { return false; }
        }
    }
}
