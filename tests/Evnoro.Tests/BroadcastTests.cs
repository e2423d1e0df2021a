/*
 * Runs PlaybackManager against the real audio, music and radio services and records every
 * EventCompleted pair of item and success flag. One event has nothing it can play and must still
 * succeed and return to Idle; the other has a chime file that is not audio and must fail and stay
 * in Error until EmergencyStop. Both tests also check the start, finish and error lines written to
 * the log.
 */
using Evnoro.Models;
using Evnoro.Services;

namespace Evnoro.Tests;

public class BroadcastTests
{
    private readonly LogService _log = new();
    private readonly PlaybackManager _playback;
    private readonly List<(ScheduleItem Item, bool Success)> _completed = new();

    public BroadcastTests()
    {
        _playback = new PlaybackManager(new AudioService(), new BgmPlayer(), _log);
        _playback.SetRadio(new RadioPlayer());
        _playback.EventCompleted += (item, success) => _completed.Add((item, success));
    }

    [Fact]
    public async Task EventWithNothingToPlayCompletesAndEndsIdle()
    {
        // The chime path does not exist and the TTS text is empty, so no playable part is left,
        // yet the event must still count as a success.
        var item = new ScheduleItem { Name = "조회", EventType = EventType.ChimeThenTts, ChimeFilePath = "/no/such/chime.wav", TtsText = "" };

        await _playback.PlayScheduledEventAsync(item);

        Assert.Equal((item, true), Assert.Single(_completed));
        Assert.Equal(PlaybackState.Idle, _playback.State);
        Assert.Contains(_log.Entries, e => e.Message.StartsWith("방송 시작") && e.Message.Contains("조회"));
        Assert.Contains(_log.Entries, e => e.Message == "방송 완료: 조회 (성공)");
    }

    [Fact]
    public async Task ChimeThatIsNotAudioEndsInErrorUntilEmergencyStop()
    {
        var chime = Path.Combine(TestData.TempFolder(), "chime.wav");
        // The file has a .wav name but text content, so opening it as audio fails.
        File.WriteAllText(chime, "this is not a wave file");
        var item = new ScheduleItem { Name = "종례", EventType = EventType.ChimeOnly, ChimeFilePath = chime };

        await _playback.PlayScheduledEventAsync(item);

        Assert.Equal((item, false), Assert.Single(_completed));
        Assert.Equal(PlaybackState.Error, _playback.State);
        Assert.Contains(_log.Entries, e => e.Level == "ERROR" && e.Message.StartsWith("방송 오류: 종례"));

        // The Error state persists until an emergency stop moves it to Stopped.
        _playback.EmergencyStop();
        Assert.Equal(PlaybackState.Stopped, _playback.State);
    }
}
