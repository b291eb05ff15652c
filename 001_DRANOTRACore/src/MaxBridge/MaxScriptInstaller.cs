/*
 * Copies a MaxScript listener file into 3ds Max startup folders. Targets come from two scans:
 * per-user "scripts" folders under LocalApplicationData\Autodesk\3dsMax\<version>\<language>, and
 * Program Files installs that already hold the listener. Install walks both lists and records one
 * Result per target instead of stopping at the first failure. EnsureBridgeFolder separately
 * chooses a working folder, falling back when the default cannot be created.
 */
using System.Diagnostics;

namespace DRANOTRA.Core.MaxBridge;

public static class MaxScriptInstaller
{
    public const string ListenerFileName = "DRANOTRA_Listener.ms";
    public const string DefaultBridgeFolder = @"C:\DRANOTRA\MaxBridge";

    public record Target(
        string MaxVersion,
        string Language,
        string StartupFolder,
        bool IsSystemFolder)
    {
        public string DisplayName => string.IsNullOrEmpty(Language)
            ? $"3ds Max {MaxVersion}"
            : $"3ds Max {MaxVersion} ({Language})";
    }

    /// <summary>
    /// Error carries the exception message when Success is false and is null otherwise.
    /// </summary>
    public record Result(Target Target, bool Success, string? Error);

    public static List<Target> FindUserTargets()
    {
        var targets = new List<Target>();
        var autodeskRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Autodesk", "3dsMax");
        if (!Directory.Exists(autodeskRoot)) return targets;

        foreach (var versionDir in Directory.GetDirectories(autodeskRoot))
            foreach (var langDir in Directory.GetDirectories(versionDir))
            {
                // Only "scripts" has to exist; its "startup" subfolder is created later by Install
                // if missing.
                var startupDir = Path.Combine(langDir, "scripts");
                if (!Directory.Exists(startupDir)) continue;

                // CleanVersion turns a folder such as "2024 - 64bit" into "2024".
                var versionName = CleanVersion(Path.GetFileName(versionDir));
                targets.Add(new Target(versionName,
                    Path.GetFileName(langDir),
                    Path.Combine(startupDir, "startup"),
                    false));
            }
        return targets.OrderBy(t => t.MaxVersion).ThenBy(t => t.Language).ToList();
    }

    public static List<Target> FindSystemCopies()
    {
        var targets = new List<Target>();
        var programFiles = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Autodesk");
        if (!Directory.Exists(programFiles)) return targets;

        foreach (var dir in Directory.GetDirectories(programFiles, "3ds Max *"))
        {
            var startup = Path.Combine(dir, "scripts", "Startup");
            // System installs are listed only when they already contain the listener, so Install
            // refreshes those copies but never adds the listener to a Program Files install that
            // lacks it.
            if (!File.Exists(Path.Combine(startup, ListenerFileName))) continue;
            // For a folder named "3ds Max 2024", the range slice leaves "2024"; Language is empty,
            // so DisplayName omits the parentheses.
            targets.Add(new Target(
                Path.GetFileName(dir)[("3ds Max ".Length)..],
                "",
                startup,
                true));
        }
        return targets;
    }

    public static bool IsInstalled(Target target, string listenerSource)
    {
        var dest = Path.Combine(target.StartupFolder, ListenerFileName);
        return File.Exists(dest) && SameContent(dest, listenerSource);
    }

    public static List<Result> Install(string listenerSource)
    {
        var results = new List<Result>();
        foreach (var target in FindUserTargets().Concat(FindSystemCopies()))
        {
            try
            {
                // A target whose file already matches is left untouched and still counts as a
                // success.
                if (!IsInstalled(target, listenerSource))
                {
                    Directory.CreateDirectory(target.StartupFolder);
                    // Overwrite is true so an outdated copy is replaced.
                    File.Copy(listenerSource,
                              Path.Combine(target.StartupFolder, ListenerFileName), true);
                }
                results.Add(new Result(target, true, null));
            }
            catch (Exception ex)
            {
                results.Add(new Result(target, false, ex.Message));
            }
        }
        return results;
    }

    public static string EnsureBridgeFolder(string? configured)
    {
        // Errors creating a configured folder propagate; only the default folder has a fallback.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            Directory.CreateDirectory(configured);
            return configured;
        }
        try
        {
            Directory.CreateDirectory(DefaultBridgeFolder);
            return DefaultBridgeFolder;
        }
        catch
        {
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DRANOTRA", "MaxBridge");
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }

    public static bool IsMaxRunning() =>
        Process.GetProcessesByName("3dsmax").Length > 0;

    private static string CleanVersion(string folderName)
    {
        var sep = folderName.IndexOf(" - ", StringComparison.Ordinal);
        // sep > 0 keeps a name that starts with " - " whole.
        return sep > 0 ? folderName[..sep] : folderName;
    }

    private static bool SameContent(string a, string b) =>
        Normalize(File.ReadAllText(a)) == Normalize(File.ReadAllText(b));

    /// <summary>
    /// Line-ending (CRLF vs LF) and leading or trailing whitespace differences count as identical
    /// content.
    /// </summary>
    private static string Normalize(string text) =>
        text.Replace("\r\n", "\n").Trim();
}
