/*
 * Keeps a shared, newest-first in-memory log capped at 500 entries, appends each entry to a
 * per-day UTF-8 text file in a Logs folder beside the application, and notifies subscribers. Info,
 * Warning and Error all go through Add, which stores the entry under SyncLock, trims the oldest,
 * writes the file and then raises EntryAdded. GetEntries hands out a snapshot copy, so readers
 * never hold the lock while other threads log.
 */
using System.IO;
using System.Text;

namespace DRANOTRA.Core.Logging;

public record AppLogEntry(DateTime Timestamp, AppLogLevel Level, string Source, string Message);

public static class AppLogService
{
    private const int MaxEntriesInMemory = 500;
    private static readonly object SyncLock = new();
    private static readonly List<AppLogEntry> Entries = new();

    private static readonly string LogsFolder = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "Logs");

    public static event Action<AppLogEntry>? EntryAdded;

    public static string LogsFolderPath => LogsFolder;

    public static IReadOnlyList<AppLogEntry> GetEntries()
    {
        lock (SyncLock)
        {
            return Entries.ToList();
        }
    }

    public static void Info(string source, string message) => Add(AppLogLevel.Info, source, message);

    public static void Warning(string source, string message) => Add(AppLogLevel.Warning, source, message);

    public static void Error(string source, string message) => Add(AppLogLevel.Error, source, message);

    /// <summary>
    /// Only the exception's Message is kept; the stack trace and inner exceptions are dropped.
    /// </summary>
    public static void Error(string source, string message, Exception ex) =>
        Add(AppLogLevel.Error, source, message + " -- " + ex.Message);

    private static void Add(AppLogLevel level, string source, string message)
    {
        // Local time, which also picks the daily file name and the time shown in each file line.
        var entry = new AppLogEntry(DateTime.Now, level, source, message);

        lock (SyncLock)
        {
            // Inserting at index 0 keeps the newest entry first; when the 501st arrives, the last
            // (oldest) one is removed.
            Entries.Insert(0, entry);
            if (Entries.Count > MaxEntriesInMemory)
                Entries.RemoveAt(Entries.Count - 1);
        }

        // The EntryAdded event runs after the lock is released, and handlers run on the logging
        // caller's thread. The file write takes the lock again, so appends never overlap.
        TryAppendToFile(entry);
        EntryAdded?.Invoke(entry);
    }

    private static void TryAppendToFile(AppLogEntry entry)
    {
        try
        {
            Directory.CreateDirectory(LogsFolder);
            // One file per local calendar day, named from the entry's own timestamp in yyyyMMdd
            // form.
            var filePath = Path.Combine(LogsFolder, $"dranotra_{entry.Timestamp:yyyyMMdd}.log");
            var line = $"[{entry.Timestamp:HH:mm:ss}] [{entry.Level}] [{entry.Source}] {entry.Message}{Environment.NewLine}";
            lock (SyncLock)
                File.AppendAllText(filePath, line, Encoding.UTF8);
        }
        catch
        {
            // Logging must never crash the app.
        }
    }
}
