/*
 * Plays sound files and spoken text on a chosen output device, one playback at a time: every play
 * method begins with StopCurrent, which cancels pending Gemini synthesis, completes the waiting
 * task with false and disposes the device, readers and synthesizer. Text is first offered to
 * GeminiTtsService, and an existing file it returns plays through PlaySoundAsync; otherwise
 * System.Speech reads a PromptBuilder prompt with pauses. Each TTS outcome is stored in
 * LastTtsResult and raised through TtsStatusChanged.
 */
using System.IO;
using System.Speech.Synthesis;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Evnoro.Models;
using TtsSettings = Evnoro.Models.TtsSettings;
using PlaybackState = NAudio.Wave.PlaybackState;

namespace Evnoro.Services;

public class AudioService : IDisposable
{
    /// <summary>
    /// Opens the file with AudioFileReader and, if that constructor throws, reopens it with
    /// MediaFoundationReader wrapped in a VolumeSampleProvider; the opened reader stays in its
    /// field so StopCurrent can dispose it.
    /// </summary>
    private IWaveProvider? CreateReader(string filePath)
    {
        try {
            _audioReader = new AudioFileReader(filePath) { Volume = _volume };
            return _audioReader;
        } catch {
            _audioReader = null;
            _fallbackReader = new MediaFoundationReader(filePath);
            return new VolumeSampleProvider(_fallbackReader.ToSampleProvider()) { Volume = _volume }.ToWaveProvider();
        }
    }

    private WaveOutEvent? _waveOut;
    private AudioFileReader? _audioReader;
    private MediaFoundationReader? _fallbackReader;
    private SpeechSynthesizer? _synthesizer;
    /// <summary>
    /// The task awaited by the current PlaySoundAsync or fallback speech; StopCurrent completes it
    /// with false so waiting callers return when playback is replaced.
    /// </summary>
    private TaskCompletionSource<bool>? _playbackTcs;
    private float _volume = 0.8f;
    /// <summary>
    /// -1 selects the default WaveOut device; other values are indexes as listed by
    /// GetOutputDevices.
    /// </summary>
    private int _deviceNumber = -1;
    private readonly GeminiTtsService _geminiTts = new();
    private TtsSettings _ttsSettings = new();
    public event Action<TtsPlaybackResult>? TtsStatusChanged;
    public TtsPlaybackResult LastTtsResult { get; private set; } = new();

    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            if (_waveOut != null) _waveOut.Volume = _volume;
        }
    }

    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;

    public void ApplySettings(Models.AppSettings settings)
    {
        // A missing Tts section is replaced by defaults and written back onto settings, so the
        // Gemini service and the fallback rate read the same object.
        settings.Tts ??= new TtsSettings();
        _ttsSettings = settings.Tts;
        _geminiTts.Configure(settings.Tts);
    }

    public Task PrimeTtsEngineAsync(CancellationToken cancellationToken = default)
        => _geminiTts.PrimeEngineAsync(cancellationToken);

    public void SetOutputDevice(int deviceNumber)
    {
        _deviceNumber = deviceNumber;
    }

    public static List<(int Index, string Name)> GetOutputDevices()
    {
        var devices = new List<(int Index, string Name)>();
        // Starting at -1 puts the default device first: with two devices the list holds indexes
        // -1, 0 and 1, and the -1 entry gets a fixed label instead of its product name.
        for (int i = -1; i < WaveOut.DeviceCount; i++)
        {
            var caps = WaveOut.GetCapabilities(i);
            devices.Add((i, i == -1 ? "기본 장치" : caps.ProductName));
        }
        return devices;
    }

    /// <summary>
    /// Fire-and-forget playback with no completion signal; a missing file leaves everything stopped
    /// after StopCurrent.
    /// </summary>
    public void PlaySound(string filePath)
    {
        StopCurrent();
        if (!File.Exists(filePath)) return;

        var reader = CreateReader(filePath)!;

        _waveOut = new WaveOutEvent { DeviceNumber = _deviceNumber };
        _waveOut.Init(reader);
        _waveOut.Play();
    }

    public Task PlaySoundAsync(string filePath)
    {
        StopCurrent();
        if (!File.Exists(filePath)) return Task.CompletedTask;

        // The returned task finishes with true when the device stops on its own and with false
        // when StopCurrent ends it first.
        var tcs = _playbackTcs = new TaskCompletionSource<bool>();

        var reader = CreateReader(filePath);

        _waveOut = new WaveOutEvent { DeviceNumber = _deviceNumber };
        // Completes only this call's source; a stopped device's late event must not end a later playback.
        _waveOut.PlaybackStopped += (_, _) => tcs.TrySetResult(true);
        _waveOut.Init(reader);
        _waveOut.Play();

        return _playbackTcs.Task;
    }

    public void PlayTts(string text)
    {
        _ = PlayTtsDetailedAsync(text);
    }

    public async Task PlayTtsAsync(string text)
    {
        await PlayTtsDetailedAsync(text);
    }

    public async Task<TtsPlaybackResult> PlayTtsDetailedAsync(string text)
    {
        StopCurrent();

        var geminiResult = await _geminiTts.TrySynthesizeWithResultAsync(text);
        // The Gemini attempt is used only when it reports a cache path that exists on disk; any
        // other result, including an empty path, goes to the System.Speech fallback.
        if (!string.IsNullOrEmpty(geminiResult.CachePath) && File.Exists(geminiResult.CachePath))
        {
            var geminiPlayback = CreateGeminiPlaybackResult(geminiResult);
            // Status is published before the file starts, so listeners see it during playback; the
            // method returns only after playback ends or is stopped.
            PublishTtsStatus(geminiPlayback);
            await PlaySoundAsync(geminiResult.CachePath);
            return geminiPlayback;
        }

        var fallbackPlayback = CreateFallbackPlaybackResult(geminiResult);
        PublishTtsStatus(fallbackPlayback);
        try
        {
            var tcs = _playbackTcs = new TaskCompletionSource<bool>();
            _synthesizer = new SpeechSynthesizer();
            _synthesizer.Volume = (int)(_volume * 100);
            _synthesizer.Rate = MapFallbackRate(_ttsSettings.Speed);
            _synthesizer.SelectVoiceByHints(VoiceGender.Female);
            _synthesizer.SpeakCompleted += (_, _) => tcs.TrySetResult(true);

            // 자연스러운 음성을 위해 SSML 대신 PromptBuilder 사용
            var promptBuilder = BuildNaturalPrompt(_synthesizer, text);
            _synthesizer.SpeakAsync(promptBuilder);

            await _playbackTcs.Task;
            return fallbackPlayback;
        }
        catch (Exception ex)
        {
            // Failures while building or starting speech are published as an error result and then
            // rethrown to the awaiting caller.
            var failed = new TtsPlaybackResult
            {
                Success = false,
                IsError = true,
                UiMessage = "음성을 들려주지 못했어요",
                LogMessage = "TTS 실패: " + ex.Message
            };
            PublishTtsStatus(failed);
            throw;
        }
    }

    public Task WarmupTtsCacheAsync(IEnumerable<string> texts, CancellationToken cancellationToken = default)
        => _geminiTts.WarmupCacheAsync(texts, cancellationToken);

    private void PublishTtsStatus(TtsPlaybackResult result)
    {
        LastTtsResult = result;
        TtsStatusChanged?.Invoke(result);
    }

    private static TtsPlaybackResult CreateGeminiPlaybackResult(GeminiTtsService.GeminiTtsAttemptResult result)
    {
        // Only a CacheHit counts as cached; any other outcome that produced a playable file is
        // logged as newly generated.
        var fromCache = result.Outcome == GeminiTtsService.GeminiTtsOutcome.CacheHit;
        return new TtsPlaybackResult
        {
            UsedGemini = true,
            UsedCache = fromCache,
            UiMessage = "음성 재생",
            LogMessage = fromCache
                ? "TTS 재생: 저장된 Gemini 음성 사용"
                : "TTS 재생: Gemini 음성 생성 후 저장"
        };
    }

    private static TtsPlaybackResult CreateFallbackPlaybackResult(GeminiTtsService.GeminiTtsAttemptResult result)
    {
        // A non-empty Detail is appended in parentheses, so Detail "x" gives " (x)"; the Disabled
        // branch leaves it out and unlisted outcomes take the last branch.
        var detail = string.IsNullOrEmpty(result.Detail) ? "" : " (" + result.Detail + ")";
        return result.Outcome switch
        {
            GeminiTtsService.GeminiTtsOutcome.Offline => new TtsPlaybackResult
            {
                UsedFallback = true,
                UiMessage = "기본 음성",
                LogMessage = "TTS: 오프라인" + detail
            },
            GeminiTtsService.GeminiTtsOutcome.Timeout => new TtsPlaybackResult
            {
                UsedFallback = true,
                UiMessage = "기본 음성 (응답 지연)",
                LogMessage = "TTS: 응답 지연" + detail
            },
            GeminiTtsService.GeminiTtsOutcome.NoLicense => new TtsPlaybackResult
            {
                UsedFallback = true,
                UiMessage = "기본 음성",
                LogMessage = "TTS: 라이선스 캐시 없음" + detail
            },
            GeminiTtsService.GeminiTtsOutcome.Disabled => new TtsPlaybackResult
            {
                UsedFallback = true,
                UiMessage = "기본 음성",
                LogMessage = "TTS: 온라인 음성 비활성"
            },
            GeminiTtsService.GeminiTtsOutcome.ProxyError => new TtsPlaybackResult
            {
                UsedFallback = true,
                UiMessage = "기본 음성",
                LogMessage = "TTS: 프록시 오류" + detail
            },
            _ => new TtsPlaybackResult
            {
                UsedFallback = true,
                UiMessage = "기본 음성",
                LogMessage = "TTS: 기본 음성" + detail
            }
        };
    }

    private static int MapFallbackRate(double speed)
    {
        // Windows는 연속 배율보다 고정된 -10~10 단계가 안정적이다.
        // fallback은 5단계로 나눈다.
        var safeSpeed = Math.Clamp(speed, 0.7, 1.3);
        // Speed is bounded to 0.7–1.3 before bucketing: 1.1 gives 1, 1.5 clamps to 1.3 and gives
        // 2, 0.85 gives -1 and 1.0 gives 0.
        if (safeSpeed >= 1.22) return 2;
        if (safeSpeed >= 1.08) return 1;
        if (safeSpeed <= 0.78) return -2;
        if (safeSpeed <= 0.92) return -1;
        return 0;
    }

    /// <summary>
    /// Text is split after . ! ? or 。 with the mark kept, each sentence is split on ASCII or
    /// full-width commas with the commas dropped, parts are joined by 300 ms breaks and every
    /// sentence ends with a 500 ms break. For "Hi, there. Bye" this yields Hi, 300 ms, there., 500
    /// ms, Bye, 500 ms.
    /// </summary>
    private static PromptBuilder BuildNaturalPrompt(SpeechSynthesizer synth, string text)
    {
        var pb = new PromptBuilder();
        pb.StartVoice(synth.Voice);

        // 문장 단위로 분리하여 읽기 끊김 시간 조절
        var sentences = System.Text.RegularExpressions.Regex.Split(text, @"(?<=[.!?。])\s*");
        foreach (var sentence in sentences)
        {
            if (string.IsNullOrWhiteSpace(sentence)) continue;

            var parts = sentence.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Trim();
                if (string.IsNullOrEmpty(part)) continue;

                pb.AppendText(part);
                if (i < parts.Length - 1)
                    pb.AppendBreak(TimeSpan.FromMilliseconds(300));
            }
            pb.AppendBreak(TimeSpan.FromMilliseconds(500));
        }

        pb.EndVoice();
        return pb;
    }

    /// <summary>
    /// Tears down in order: pending Gemini work, the waiting task, the device before the readers it
    /// pulls from, then the synthesizer; each field is nulled after use, so a second call with
    /// nothing active does nothing further.
    /// </summary>
    public void StopCurrent()
    {
        _geminiTts.CancelCurrentSynthesis();
        _playbackTcs?.TrySetResult(false);
        _playbackTcs = null;
        _waveOut?.Stop();
        _waveOut?.Dispose();
        _waveOut = null;
        _audioReader?.Dispose();
        _audioReader = null;
        _fallbackReader?.Dispose();
        _fallbackReader = null;
        _synthesizer?.SpeakAsyncCancelAll();
        _synthesizer?.Dispose();
        _synthesizer = null;
    }

    public void Dispose()
    {
        StopCurrent();
        _geminiTts.Dispose();
    }
}
