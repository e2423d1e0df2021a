/*
 * Checks the music side of the program. RadioPlayer must turn PLS and M3U playlist links into the
 * stream address, and the station chosen last must win over a slower one still loading. BgmPlayer
 * must keep only its music files, sorted, and random mode must give the same set. BgmScheduler in
 * radio mode must start the station at the selected index and none when that index is out of
 * range.
 */
using Evnoro.Models;
using Evnoro.Services;

namespace Evnoro.Tests;

public class MusicTests
{
    [Fact]
    public async Task PlaylistFilesOfRadioStationsAreResolvedToTheirStream()
    {
        // Each fake server answers with a playlist whose only entry points to a stream address;
        // the stream itself is never reached.
        using var pls = new FakeServer("[playlist]\nNumberOfEntries=1\nFile1=http://127.0.0.1:1/pls-stream\nTitle1=Test\n");
        using var m3u = new FakeServer("#EXTM3U\n#EXTINF:-1,Test\n\nhttp://127.0.0.1:1/m3u-stream\n");
        using var radio = new RadioPlayer();

        await radio.PlayAsync("PLS", pls.Url + "station.pls");
        Assert.Equal("http://127.0.0.1:1/pls-stream", radio.CurrentUrl);

        await radio.PlayAsync("M3U", m3u.Url + "station.m3u");
        Assert.Equal("http://127.0.0.1:1/m3u-stream", radio.CurrentUrl);

        // A plain stream address is used as it is.
        await radio.PlayAsync("Plain", "http://127.0.0.1:1/live");
        Assert.Equal("http://127.0.0.1:1/live", radio.CurrentUrl);

        // A station chosen while the one before is still resolving its playlist wins.
        var answer = new TaskCompletionSource();
        // The server holds its answer until the task completes, which keeps the first playlist
        // resolving while another station is chosen.
        using var slow = new FakeServer("[playlist]\nFile1=http://127.0.0.1:1/slow-stream\n") { Hold = answer.Task };
        // Not awaited yet, so the second PlayAsync starts while this one is still waiting.
        var first = radio.PlayAsync("Slow", slow.Url + "slow.pls");
        await radio.PlayAsync("Plain", "http://127.0.0.1:1/live");
        answer.SetResult();
        await first;
        Assert.Equal("http://127.0.0.1:1/live", radio.CurrentUrl);
    }

    /// <summary>
    /// Walks the playlist with Next(); each track fails to open here (no sound device), after the index moved.
    /// </summary>
    private static List<string> Walk(BgmPlayer player)
    {
        var files = new List<string>();
        for (int i = 0; i < player.TrackCount; i++)
        {
            // Next throws because the track cannot open, but the current file has already moved
            // on, so the exception is ignored and the file name is still read.
            try { player.Next(); } catch { }
            files.Add(Path.GetFileName(player.CurrentFile!));
        }
        return files;
    }

    [Fact]
    public void FolderKeepsOnlyMusicFilesSortedAndRandomKeepsTheSameFiles()
    {
        var folder = TestData.TempFolder();
        // Only a.mp3, b.WAV and c.wma may be kept: the text, image and .ogg files are dropped, and
        // the upper-case .WAV extension still counts.
        foreach (var name in new[] { "c.wma", "a.mp3", "notes.txt", "b.WAV", "cover.jpg", "d.ogg" })
            File.WriteAllText(Path.Combine(folder, name), "x");
        using var player = new BgmPlayer();

        player.LoadFolder(folder, BgmPlayMode.Sequential);
        Assert.Equal(new[] { "a.mp3", "b.WAV", "c.wma" }, Walk(player));

        player.LoadFolder(folder, BgmPlayMode.Random);
        // Random order is only compared after sorting, so it must contain the same three files
        // once each.
        Assert.Equal(new[] { "a.mp3", "b.WAV", "c.wma" }, Walk(player).Order());
    }

    [Fact]
    public void RadioModeStartsTheSelectedStationOnly()
    {
        using var player = new BgmPlayer();
        using var radio = new RadioPlayer();
        var scheduler = new BgmScheduler(player, radio, new LogService());
        var settings = new BgmSettings
        {
            SourceMode = BgmSourceMode.Radio,
            RadioStations = { new() { Name = "하나", Url = "http://127.0.0.1:1/one" }, new() { Name = "둘", Url = "http://127.0.0.1:1/two" } },
            SelectedRadioIndex = 1
        };

        scheduler.UpdateSettings(settings);
        scheduler.StartBgm();
        Assert.Equal("둘", radio.CurrentStationName);

        // Stopped first so the next assertion sees only what the second StartBgm does.
        radio.Stop();
        // Index 2 is out of range for two stations, so no station starts and the name stays empty.
        settings.SelectedRadioIndex = 2;
        scheduler.UpdateSettings(settings);
        scheduler.StartBgm();
        Assert.Equal("", radio.CurrentStationName);
    }
}
