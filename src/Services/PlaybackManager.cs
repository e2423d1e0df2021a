/*
 * Coordinates background music, radio and scheduled broadcasts so that one background source gives
 * way to an event. An event cancels any event still running, then pauses the background music or
 * stops the radio. It plays its chime, audio and speech parts in the order its type sets, and
 * afterwards restores the source it interrupted. State and PauseReason carry over between calls:
 * PauseReason records whether a pause came from the user or from an event, and only event pauses
 * are undone automatically. Listeners follow progress through StateChanged and EventCompleted.
 */
using System.IO;
using Evnoro.Models;

namespace Evnoro.Services;

public class PlaybackManager
{
    private readonly AudioService _audio;
    private readonly BgmPlayer _bgm;
    private readonly LogService _log;
    /// <summary>
    /// Each event sets these two flags at its start and reads them at its end to decide what to
    /// resume.
    /// </summary>
    private bool _bgmWasPlaying;
    private bool _radioWasPlaying;
    /// <summary>
    /// Null until SetRadio is called; every use of the radio tolerates null.
    /// </summary>
    private RadioPlayer? _radio;
    /// <summary>
    /// Replaced for each event; cancelled when a newer event or an emergency stop arrives.
    /// </summary>
    private CancellationTokenSource? _eventCts;

    public PlaybackState State { get; private set; } = PlaybackState.Idle;
    public PauseReason PauseReason { get; private set; } = PauseReason.None;

    public event Action<PlaybackState>? StateChanged;
    public event Action<ScheduleItem, bool>? EventCompleted;

    public BgmPlayer Bgm => _bgm;
    public AudioService Audio => _audio;

    public PlaybackManager(AudioService audio, BgmPlayer bgm, LogService log)
    {
        _audio = audio;
        _bgm = bgm;
        _log = log;
    }

    public void SetRadio(RadioPlayer radio) => _radio = radio;

    public void StartBgm(string filePath)
    {
        _bgm.PlayFile(filePath);
        SetState(PlaybackState.PlayingBgm);
        PauseReason = PauseReason.None;
        _log.Info($"BGM 시작: {Path.GetFileName(filePath)}");
    }

    /// <summary>
    /// Marking the pause as the user's keeps a later event from resuming the music after it ends.
    /// </summary>
    public void PauseBgmByUser()
    {
        _bgm.Pause();
        PauseReason = PauseReason.UserPaused;
        SetState(PlaybackState.Stopped);
        _log.Info("BGM 사용자 일시정지");
    }

    public void ResumeBgmByUser()
    {
        _bgm.Resume();
        PauseReason = PauseReason.None;
        SetState(PlaybackState.PlayingBgm);
        _log.Info("BGM 사용자 재개");
    }

    public void StopBgm()
    {
        _bgm.Stop();
        PauseReason = PauseReason.None;
        SetState(PlaybackState.Idle);
        _log.Info("BGM 정지");
    }

    /// <summary>
    /// Runs one broadcast from start to finish. A second event started while one plays cancels the
    /// first, which throws at its next token check and returns without resuming anything. The newer
    /// call sees the earlier event's pause and so still restores the music afterwards.
    /// </summary>
    public async Task PlayScheduledEventAsync(ScheduleItem item)
    {
        // The previous event is cancelled and its sound cut before the new token is made.
        _eventCts?.Cancel();
        _audio.StopCurrent();

        _eventCts = new CancellationTokenSource();
        var token = _eventCts.Token;

        // A user's pause is not one to resume after the event; a pause for an earlier, cut-off event is.
        _bgmWasPlaying = _bgm.IsPlaying || (_bgm.IsPaused && PauseReason == PauseReason.SystemPausedForEvent);
        _radioWasPlaying = _radio?.IsPlaying ?? false;
        if (_bgm.IsPlaying)
        {
            _bgm.PauseForEvent();
            PauseReason = PauseReason.SystemPausedForEvent;
            _log.Info($"BGM 중지 (방송: {item.Name})");
        }
        // The radio is stopped rather than paused, so its station name and URL are captured first
        // for the restart.
        var radioName = _radio?.CurrentStationName;
        var radioUrl = _radio?.CurrentUrl;
        if (_radioWasPlaying)
        {
            _radio?.Stop();
            PauseReason = PauseReason.SystemPausedForEvent;
            _log.Info($"라디오 중지 (방송: {item.Name})");
        }

        // Uses no token, so a cancellation cannot skip the state change that follows.
        await Task.Delay(100, CancellationToken.None);

        SetState(PlaybackState.PlayingScheduledEvent);
        _log.Info($"방송 시작: {item.TimeDisplay} {item.Name} [{item.EventTypeDisplay}]");

        var success = true;

        try
        {
            // The helpers skip missing parts silently; for example, ChimeThenTts with no chime
            // file only speaks.
            switch (item.EventType)
            {
                case EventType.ChimeOnly:
                    await PlayFileIfExists(item.ChimeFilePath, token);
                    break;
                case EventType.TtsOnly:
                    await PlayTtsIfExists(item.TtsText, token);
                    break;
                case EventType.ChimeThenTts:
                    await PlayFileIfExists(item.ChimeFilePath, token);
                    await PlayTtsIfExists(item.TtsText, token);
                    break;
                case EventType.AudioOnly:
                    await PlayFileWithDuration(item.AudioFilePath, item.AudioDurationSeconds, token);
                    break;
                case EventType.AudioThenTts:
                    await PlayFileWithDuration(item.AudioFilePath, item.AudioDurationSeconds, token);
                    await PlayTtsIfExists(item.TtsText, token);
                    break;
                case EventType.ChimeThenAudioThenTts:
                    await PlayFileIfExists(item.ChimeFilePath, token);
                    await PlayFileWithDuration(item.AudioFilePath, item.AudioDurationSeconds, token);
                    await PlayTtsIfExists(item.TtsText, token);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Returns early with no resume and no EventCompleted; the newer event or the emergency
            // stop sets the state.
            _log.Info($"방송 중단됨 (다음 방송으로 전환): {item.Name}");
            return;
        }
        catch (Exception ex)
        {
            // Marks the event as failed and sets Error; the resume steps below still run.
            success = false;
            _log.Error($"방송 오류: {item.Name} - {ex.Message}");
            SetState(PlaybackState.Error);
        }

        // The music takes priority over the radio. A resume happens only if PauseReason is still
        // the event pause, so a user action during the event blocks it.
        if (_bgmWasPlaying && PauseReason == PauseReason.SystemPausedForEvent)
        {
            await Task.Delay(100, CancellationToken.None);
            _bgm.ResumeFromEvent();
            PauseReason = PauseReason.None;
            SetState(PlaybackState.PlayingBgm);
            _log.Info("BGM 자동 재개");
        }
        else if (_radioWasPlaying && PauseReason == PauseReason.SystemPausedForEvent)
        {
            // Not awaited, so EventCompleted fires while the radio is still connecting.
            _ = _radio?.PlayAsync(radioName!, radioUrl!);
            PauseReason = PauseReason.None;
            SetState(PlaybackState.PlayingBgm);
            _log.Info("라디오 자동 재개");
        }
        else if (State == PlaybackState.PlayingScheduledEvent)
            SetState(_bgm.IsPlaying ? PlaybackState.PlayingBgm : PlaybackState.Idle);

        _log.Info($"방송 완료: {item.Name} ({(success ? "성공" : "실패")})");
        EventCompleted?.Invoke(item, success);
    }

    /// <summary>
    /// Cancels any event, silences every source and clears PauseReason.
    /// </summary>
    public void EmergencyStop()
    {
        _eventCts?.Cancel();
        _audio.StopCurrent();
        _bgm.Stop();
        _radio?.Stop();
        PauseReason = PauseReason.None;
        SetState(PlaybackState.Stopped);
        _log.Info("긴급 정지 실행");
    }

    public void TestPlay() { }

    public void TestPlay(ScheduleItem item)
    {
        // Starts the event without awaiting it, just as a scheduled trigger does.
        _ = PlayScheduledEventAsync(item);
    }

    /// <summary>
    /// With a positive duration the file plays for that many seconds; for example, 30 stops it
    /// after 30000 ms, and the finally stops the sound even on cancellation. With 0 or less it
    /// plays to the end, and a cancellation is noticed only afterwards.
    /// </summary>
    private async Task PlayFileWithDuration(string? filePath, int durationSeconds, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return;

        if (durationSeconds > 0)
        {
            _audio.PlaySound(filePath);
            try
            {
                await Task.Delay(durationSeconds * 1000, token);
            }
            finally
            {
                _audio.StopCurrent();
            }
        }
        else
        {
            await _audio.PlaySoundAsync(filePath);
        }

        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Plays the whole file; the token is checked only before and after playback.
    /// </summary>
    private async Task PlayFileIfExists(string? filePath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return;

        await _audio.PlaySoundAsync(filePath);
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Only null or empty text is skipped, so whitespace-only text is still sent. A non-blank
    /// message from the speech result is logged.
    /// </summary>
    private async Task PlayTtsIfExists(string? text, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        if (string.IsNullOrEmpty(text))
            return;

        var result = await _audio.PlayTtsDetailedAsync(text);
        if (!string.IsNullOrWhiteSpace(result.LogMessage))
            _log.Info(result.LogMessage);

        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Every state change passes through here, so StateChanged fires even when the value is
    /// unchanged.
    /// </summary>
    private void SetState(PlaybackState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }
}
