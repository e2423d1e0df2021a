/*
 * Checks that an update download writes the whole file with progress ending at 100, that an
 * unreachable update check returns null, and how the log trims its entries.
 */
using Evnoro.Services;

namespace Evnoro.Tests;

public class UpdateAndLogTests
{
    [Fact]
    public async Task UpdateDownloadWritesTheWholeFileAndEndsAt100()
    {
        // The fixed seed makes the bytes repeatable, and the size gives progress room for more
        // than one report.
        var installer = new byte[200_000];
        new Random(7).NextBytes(installer);
        using var server = new FakeServer(200, installer);
        var progress = new List<int>();

        var path = await new UpdateService("1.0.0").DownloadUpdateAsync(server.Url + "setup.exe", progress.Add);

        Assert.Equal(installer, File.ReadAllBytes(path!));
        Assert.Equal(100, progress.Last());
        Assert.True(progress.Count > 1);
    }

    [Fact]
    public async Task UpdateCheckGivesNothingWhileItsServerIsOutOfReach()
        => Assert.Null(await new UpdateService("1.0.0").CheckForUpdateAsync());

    [Fact]
    public void LogKeepsTheLast200EntriesAndWritesEachToTheDayFile()
    {
        // 206 entries are written, so the first six leave Entries, but the day file still holds
        // the first one.
        var log = new LogService();
        for (int i = 0; i < 205; i++)
            log.Info($"기록 {i}");
        log.Error("기록 오류");

        Assert.Equal(200, log.Entries.Count);
        Assert.Equal("기록 6", log.Entries[0].Message);
        var file = File.ReadAllText(Path.Combine(TestData.AppDataPath, "logs", $"{DateTime.Today:yyyyMMdd}.log"));
        Assert.Contains("[INFO] 기록 0\n", file);
        Assert.Contains("[ERROR] 기록 오류\n", file);
    }
}
