using DRANOTRA.Core.Logging;

namespace DRANOTRA.Tests;

public class AppLogServiceTests
{
    [Fact]
    public void KeepsNewest500AndAppendsToTheDayFile()
    {
        // The log is shared across tests and days, so a unique marker picks out only this run's
        // lines.
        var marker = Guid.NewGuid().ToString("N");
        for (var i = 1; i <= 510; i++)
            AppLogService.Info("Test", $"{marker} {i}");
        AppLogService.Warning("Test", marker + " last");

        var entries = AppLogService.GetEntries();
        Assert.Equal(500, entries.Count);
        Assert.Equal((AppLogLevel.Warning, marker + " last"), (entries[0].Level, entries[0].Message));
        Assert.Equal(marker + " 510", entries[1].Message);
        // 511 entries go in and the newest 500 are kept, newest first: the warning, then 510 down
        // to 12.
        Assert.Equal(marker + " 12", entries[^1].Message);

        var lines = File.ReadAllLines(Path.Combine(AppLogService.LogsFolderPath, $"dranotra_{DateTime.Now:yyyyMMdd}.log"));
        // The day file keeps every line, unlike the capped in-memory list.
        Assert.Equal(511, lines.Count(l => l.Contains(marker)));
        Assert.EndsWith($"[Warning] [Test] {marker} last", lines[^1]);
    }
}
