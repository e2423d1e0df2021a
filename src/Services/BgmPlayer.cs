/*
 * BgmPlayer plays .mp3, .wav and .wma files from a folder in sorted or shuffled order and moves on
 * when a device reports it stopped, while BgmScheduler, called through Tick, starts and stops that
 * player or a RadioPlayer as the clock enters or leaves configured time ranges. In the player,
 * _manualStop blocks auto-advance, _pausedForEvent means the device is released but the position
 * is kept, and _suppressedStopEvents absorbs stop events caused by internal track switches.
 * Advancing is posted back through the WPF dispatcher.
 */
using NAudio.Wave;
using Evnoro.Models;
using PlaybackState = NAudio.Wave.PlaybackState;

namespace Evnoro.Services;

public class BgmPlayer : IDisposable
{
    private WaveOutEvent? _waveOut;
    private AudioFileReader? _reader;
    private int _deviceNumber = -1;
    private float _volume = 0.5f;
    private List<string> _playlist = new();
    private int _currentIndex = -1;
    private BgmPlayMode _playMode = BgmPlayMode.Sequential;
    private readonly Random _random = new();
    /// <summary>
    /// Set by Pause, Stop, PauseForEvent and Dispose and cleared by every method that starts
    /// playback; while set, a device's stop event does not advance to the next track.
    /// </summary>
    private bool _manualStop;
    /// <summary>
    /// True while the device is released for an event; ResumeFromEvent rebuilds a reader at
    /// _savedPosition.
    /// </summary>
    private bool _pausedForEvent;
    private TimeSpan _savedPosition;
    /// <summary>
    /// Counts stop events expected from internal track switches; OnPlaybackStopped swallows one per
    /// count.
    /// </summary>
    private int _suppressedStopEvents;

    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;
    public bool IsPaused => _pausedForEvent || _waveOut?.PlaybackState == PlaybackState.Paused;
    public string? CurrentFile => (_currentIndex >= 0 && _currentIndex < _playlist.Count) ? _playlist[_currentIndex] : null;

    public TimeSpan CurrentPosition => _pausedForEvent ? _savedPosition : (_reader?.CurrentTime ?? TimeSpan.Zero);
    public TimeSpan TotalDuration => _reader?.TotalTime ?? TimeSpan.Zero;
    public int TrackCount => _playlist.Count;
    public int CurrentTrackIndex => _currentIndex;
    public string CurrentTrackName => CurrentFile != null ? System.IO.Path.GetFileNameWithoutExtension(CurrentFile) : "";
    public event Action? TrackChanged;

    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            if (_reader != null) _reader.Volume = _volume;
        }
    }

    public void SetOutputDevice(int deviceNumber)
    {
        _deviceNumber = deviceNumber;
    }

    /// <summary>
    /// A missing folder leaves the playlist empty, so Play then does nothing; only top-level files
    /// are taken, sorted by path and shuffled once in Random mode, and the current device is not
    /// touched.
    /// </summary>
    public void LoadFolder(string folderPath, BgmPlayMode mode)
    {
        _playMode = mode;
        _playlist.Clear();
        _currentIndex = -1;

        if (!Directory.Exists(folderPath)) return;

        var files = Directory.GetFiles(folderPath)
            .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f)
            .ToList();

        _playlist = files;

        if (_playMode == BgmPlayMode.Random && _playlist.Count > 1)
            ShufflePlaylist();
    }

    /// <summary>
    /// With no track chosen it starts at index 0; otherwise it restarts the current track from the
    /// beginning.
    /// </summary>
    public void Play()
    {
        if (_playlist.Count == 0) return;
        _manualStop = false;
        _pausedForEvent = false;

        if (_currentIndex < 0)
            _currentIndex = 0;
        PlayCurrentTrack();
    }

    public void PlayFile(string filePath)
    {
        // A one-item playlist: when the file ends, auto-advance wraps to index 0 and plays it
        // again.
        _playlist = new List<string> { filePath };
        _currentIndex = 0;
        _manualStop = false;
        _pausedForEvent = false;
        PlayCurrentTrack();
    }

    public void Next()
    {
        if (_playlist.Count == 0) return;
        _manualStop = false;
        _pausedForEvent = false;
        // Wraps past the end: with 3 tracks, index 2 goes to 0, and the initial -1 goes to 0.
        _currentIndex = (_currentIndex + 1) % _playlist.Count;
        PlayCurrentTrack();
    }

    public void Previous()
    {
        if (_playlist.Count == 0) return;
        _manualStop = false;
        _pausedForEvent = false;
        _currentIndex = _currentIndex <= 0 ? _playlist.Count - 1 : _currentIndex - 1;
        PlayCurrentTrack();
    }

    public void Pause()
    {
        if (_waveOut?.PlaybackState == PlaybackState.Playing)
        {
            _manualStop = true;
            _waveOut.Pause();
        }
    }

    /// <summary>
    /// Unlike Pause, this releases the device and reader; the position is read first because
    /// ReleaseDevice disposes the reader, and the flags are set before the release so its stop
    /// event is ignored.
    /// </summary>
    public void PauseForEvent()
    {
        if (_waveOut?.PlaybackState == PlaybackState.Playing || _waveOut?.PlaybackState == PlaybackState.Paused)
        {
            _savedPosition = _reader?.CurrentTime ?? TimeSpan.Zero;
            _pausedForEvent = true;
            _manualStop = true;
            ReleaseDevice();
        }
    }

    public void ResumeFromEvent()
    {
        if (!_pausedForEvent) return;
        _pausedForEvent = false;
        _manualStop = false;
        if (_currentIndex < 0 || _currentIndex >= _playlist.Count) return;
        var filePath = _playlist[_currentIndex];
        if (!File.Exists(filePath)) return;

        _reader = new AudioFileReader(filePath) { Volume = _volume };
        _reader.CurrentTime = _savedPosition;
        _waveOut = new WaveOutEvent { DeviceNumber = _deviceNumber };
        _waveOut.PlaybackStopped += OnPlaybackStopped;
        _waveOut.Init(_reader);
        _waveOut.Play();
    }

    public void Resume()
    {
        if (_pausedForEvent)
        {
            ResumeFromEvent();
        }
        else if (_waveOut?.PlaybackState == PlaybackState.Paused)
        {
            _manualStop = false;
            _waveOut.Play();
        }
    }

    public void Stop()
    {
        // Flags come first so the stop event from the released device is ignored rather than
        // advancing.
        _manualStop = true;
        _pausedForEvent = false;
        ReleaseDevice();
    }

    private void PlayCurrentTrack(int skippedTracks = 0)
    {
        // Suppressed so the old device's stop event is not taken as the track ending.
        ReleaseDevice(suppressPlaybackStopped: true);

        if (_currentIndex < 0 || _currentIndex >= _playlist.Count) return;

        var filePath = _playlist[_currentIndex];
        if (!File.Exists(filePath))
        {
            // A missing file skips forward, trying each track at most once: with 3 missing files
            // it checks 3 and then gives up with nothing playing.
            if (_playlist.Count > 1 && skippedTracks < _playlist.Count - 1) { _currentIndex = (_currentIndex + 1) % _playlist.Count; PlayCurrentTrack(skippedTracks + 1); }
            return;
        }

        _reader = new AudioFileReader(filePath) { Volume = _volume };
        _waveOut = new WaveOutEvent { DeviceNumber = _deviceNumber };
        _waveOut.PlaybackStopped += OnPlaybackStopped;
        _waveOut.Init(_reader);
        _waveOut.Play();
        TrackChanged?.Invoke();
    }

    private void ReleaseDevice(bool suppressPlaybackStopped = false)
    {
        var oldWaveOut = _waveOut;
        var oldReader = _reader;
        // Fields are cleared before the old device stops, so IsPlaying already reads false while
        // it shuts down.
        _waveOut = null;
        _reader = null;

        // Stop() 에서 발생하는 PlaybackStopped 는 사용자가 아닌 내부 교체 신호입니다.
        // 곡 변경마다 호출자를 호출하지 않도록 내부 이벤트만 한 번 무시합니다.
        // 이미 끝까지 재생되어 멈춘 장치는 Stop() 해도 이벤트가 다시 오지 않으므로 세지 않습니다.
        if (suppressPlaybackStopped && oldWaveOut != null && oldWaveOut.PlaybackState != PlaybackState.Stopped)
        {
            Interlocked.Increment(ref _suppressedStopEvents);
        }

        oldWaveOut?.Stop();
        oldWaveOut?.Dispose();
        oldReader?.Dispose();
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (Interlocked.CompareExchange(ref _suppressedStopEvents, 0, 0) > 0)
        {
            Interlocked.Decrement(ref _suppressedStopEvents);
            return;
        }

        // Stops from Pause, Stop, Dispose or an event pause end here without advancing.
        if (_manualStop || _pausedForEvent) return;

        // At the end of the list the index wraps to 0, and Random mode reshuffles first so each
        // pass has a new order.
        int nextIndex = _currentIndex + 1;
        if (nextIndex >= _playlist.Count)
        {
            if (_playMode == BgmPlayMode.Random)
                ShufflePlaylist();
            nextIndex = 0;
        }

        _currentIndex = nextIndex;

        // Continue the next track on a later message pass, still on the UI thread.
        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
        {
            // Checked again because Stop or Pause can run between posting and running; without a
            // WPF Application no next track starts.
            if (!_manualStop && !_pausedForEvent)
                PlayCurrentTrack();
        });
    }

    private void ShufflePlaylist()
    {
        // Fisher–Yates shuffle in place: each position i swaps with a random j from 0 to i.
        for (int i = _playlist.Count - 1; i > 0; i--)
        {
            int j = _random.Next(i + 1);
            (_playlist[i], _playlist[j]) = (_playlist[j], _playlist[i]);
        }
    }

    public void Dispose()
    {
        _manualStop = true;
        ReleaseDevice();
    }
}

/// <summary>
/// Tick acts only when the current time enters or leaves any range, so a manual stop or start
/// inside a window holds until the next boundary.
/// </summary>
public class BgmScheduler
{
    private BgmSettings _settings = new();
    private readonly BgmPlayer _player;
    private readonly RadioPlayer _radio;
    private readonly LogService _log;
    private bool _isUpdatingSettings;
    /// <summary>
    /// Whether the previous check was inside any range; a change from false to true is what starts
    /// playback.
    /// </summary>
    private bool _wasInRange;

    public bool IsEnabled => _settings.Enabled;
    public RadioPlayer Radio => _radio;

    public BgmScheduler(BgmPlayer player, RadioPlayer radio, LogService log)
    {
        _player = player;
        _radio = radio;
        _log = log;
    }

    public void UpdateSettings(BgmSettings settings)
    {
        var oldSettings = _settings;
        _settings = settings;
        _isUpdatingSettings = true;
        // Settings volume is 0 to 100 here, so 50 becomes 0.5 for both players.
        _player.Volume = settings.Volume / 100f;
        _radio.Volume = settings.Volume / 100f;
        var stoppedForNewFolder = false;

        if (settings.SourceMode == BgmSourceMode.Folder)
        {
            // Folder mode silences the radio, and radio mode stops the folder player below, so
            // only one source plays.
            _radio.Stop();
            var changedFolder = !string.Equals(oldSettings.FolderPath, settings.FolderPath, StringComparison.OrdinalIgnoreCase)
                || oldSettings.PlayMode != settings.PlayMode;
            // A playing or paused playlist is reloaded only for a new folder or mode, so it keeps its track.
            if (changedFolder || !(_player.IsPlaying || _player.IsPaused))
                _player.LoadFolder(settings.FolderPath ?? "", settings.PlayMode);

            // Resume 같은 설정 변경이 들어와도 이미 켜져 있는 노래/라디오 인스턴스는 유지합니다.
            // 폴더 자체가 바뀐 경우에만 즉시 세션을 정리하고 다음 스케줄 tick에서 다시 시작합니다.
            if (changedFolder && (_player.IsPlaying || _player.IsPaused))
            {
                // Resetting _wasInRange makes the next Tick see a fresh entry and start the new
                // folder if a range is active.
                _player.Stop();
                _wasInRange = false;
                stoppedForNewFolder = true;
            }
        }
        else
        {
            _player.Stop();
        }

        // 비활성화되거나 재생 조건이 없는 경우만 명시적으로 멈춥니다.
        if (!CanAutoPlay(settings))
        {
            StopAll();
            _wasInRange = false;
        }
        else
        {
            var now = DateTime.Now.TimeOfDay;
            // Marks the current window as already entered, so a settings change inside a window
            // does not start playback on the next Tick, unless music was just stopped for a new folder.
            _wasInRange = !stoppedForNewFolder && settings.TimeRanges.Any(r => r.IsActiveAt(now));
        }

        _isUpdatingSettings = false;
    }

    public void Tick()
    {
        if (_isUpdatingSettings || !CanAutoPlay(_settings)) return;

        var now = DateTime.Now.TimeOfDay;
        var currentlyInRange = _settings.TimeRanges.Any(r => r.IsActiveAt(now));

        // Entering a range starts music only if nothing is playing, paused or connecting; leaving
        // one stops whatever is.
        if (currentlyInRange && !_wasInRange)
        {
            if (!IsAnythingPlaying())
            {
                StartBgm();
                _log.Info($"BGM 자동 시작 ({now:hh\\:mm})");
            }
        }
        else if (!currentlyInRange && _wasInRange)
        {
            if (IsAnythingPlaying())
            {
                StopAll();
                _log.Info($"BGM 자동 정지 ({now:hh\\:mm})");
            }
        }

        _wasInRange = currentlyInRange;
    }

    public void StartBgm()
    {
        if (_settings.SourceMode == BgmSourceMode.Radio)
        {
            if (_settings.SelectedRadioIndex >= 0 && _settings.SelectedRadioIndex < _settings.RadioStations.Count)
            {
                var station = _settings.RadioStations[_settings.SelectedRadioIndex];
                _radio.PlayAsync(station.Name, station.Url);
            }
        }
        else
        {
            _player.Play();
        }
    }

    public void StopAll()
    {
        _player.Stop();
        _radio.Stop();
    }

    public bool IsAnythingPlaying()
    {
        return _player.IsPlaying || _player.IsPaused ||
               _radio.IsPlaying || _radio.IsConnecting;
    }

    /// <summary>
    /// Needs the feature on and at least one range, plus a non-blank folder path in Folder mode, or
    /// a non-negative station index and a non-empty station list in Radio mode; StartBgm ignores an
    /// index past the list end.
    /// </summary>
    private static bool CanAutoPlay(BgmSettings settings)
    {
        if (!settings.Enabled || settings.TimeRanges.Count == 0)
            return false;

        if (settings.SourceMode == BgmSourceMode.Folder)
            return !string.IsNullOrWhiteSpace(settings.FolderPath);

        return settings.SourceMode == BgmSourceMode.Radio &&
               settings.SelectedRadioIndex >= 0 &&
               settings.RadioStations.Count > 0;
    }
}
