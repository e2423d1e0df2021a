/*
 * Turns text into WAV audio by posting it to a configured proxy endpoint, and keeps each result as
 * a file under local app data so repeated text is served from disk. Every public entry point goes
 * through the private TrySynthesizeWithResultAsync. That method checks the cache, lets one cache
 * miss at a time through a one-slot semaphore, sends a single request with a timeout, and maps
 * each failure to a GeminiTtsOutcome. The token source of the request in flight is shared with
 * CancelCurrentSynthesis under a lock, so another thread can cancel it. Settings passed to
 * Configure decide both the cache file name and whether the proxy is called. The license key comes
 * from LicenseService's local record.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evnoro.Models;

namespace Evnoro.Services;

public sealed class GeminiTtsService : IDisposable
{
    /// <summary>
    /// Per-request limit for ordinary synthesis; warmup uses the longer WarmupTimeout. Both limits
    /// are applied through a linked token, not through HttpClient.
    /// </summary>
    private static readonly TimeSpan DefaultSynthesisTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan WarmupTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The shared client has no built-in timeout, so the only time limit is the per-request token
    /// set with CancelAfter; a Timeout here would also cap warmup calls.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// One slot, so at most one cache miss talks to the proxy at a time; that also means at most
    /// one request source is ever held in _currentRequestCts.
    /// </summary>
    private readonly SemaphoreSlim _synthesisLock = new(1, 1);
    private readonly object _requestSync = new();
    /// <summary>
    /// Token source of the request in flight, or null; it is only read or written under
    /// _requestSync.
    /// </summary>
    private CancellationTokenSource? _currentRequestCts;
    private TtsSettings _settings = new();

    public void Configure(TtsSettings settings)
    {
        // A null argument falls back to default settings instead of throwing.
        _settings = settings ?? new TtsSettings();
        Directory.CreateDirectory(GetCacheDirectory());
    }

    public Task PrimeEngineAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(GetCacheDirectory());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the WAV path for CacheHit or Generated and null for every other outcome, so callers
    /// of this overload can't tell a timeout from disabled settings.
    /// </summary>
    public async Task<string?> TrySynthesizeAsync(string text, CancellationToken cancellationToken = default)
    {
        var result = await TrySynthesizeWithResultAsync(text, DefaultSynthesisTimeout, cancellationToken);
        return result.CachePath;
    }

    public Task<GeminiTtsAttemptResult> TrySynthesizeWithResultAsync(string text, CancellationToken cancellationToken = default)
        => TrySynthesizeWithResultAsync(text, DefaultSynthesisTimeout, cancellationToken);

    public async Task WarmupCacheAsync(IEnumerable<string> texts, CancellationToken cancellationToken = default)
    {
        if (!CanCallProxy()) return;

        // Blank entries are dropped and the rest trimmed before de-duplication, the same trim
        // synthesis applies, so "hi" and " hi " cost only one request.
        var uniqueTexts = texts
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.Ordinal);

        foreach (var text in uniqueTexts)
        {
            // Checked between items because a cached text returns without awaiting anything that
            // would observe the token.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Warmup is best effort. Missing one cached line must not disable initial voice setup.
                await TrySynthesizeWithResultAsync(text, WarmupTimeout, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Only caller cancellation reaches this catch, because timeouts come back as
                // results; rethrowing ends the whole warmup, while any other exception only skips
                // that text.
                throw;
            }
            catch
            {
            }
        }
    }

    public void CancelCurrentSynthesis()
    {
        // The lock keeps the source from being swapped between the null check and Cancel; any
        // exception from Cancel, such as one thrown by a registered callback, is discarded.
        lock (_requestSync)
        {
            try { _currentRequestCts?.Cancel(); }
            catch { }
        }
    }

    public void Dispose()
    {
        // Cancelling first lets an in-flight request unwind; its later Release on the disposed
        // semaphore is absorbed in that method's outer finally.
        CancelCurrentSynthesis();
        lock (_requestSync)
        {
            _currentRequestCts?.Dispose();
            _currentRequestCts = null;
        }
        _synthesisLock.Dispose();
    }

    private async Task<GeminiTtsAttemptResult> TrySynthesizeWithResultAsync(string text, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text)) return GeminiTtsAttemptResult.InvalidInput();

        var normalizedText = text.Trim();
        // The key is built from the trimmed text, so leading or trailing spaces don't create
        // separate cache files.
        var cachePath = GetCachePath(normalizedText);
        // This runs before the enabled test, so audio generated earlier is still returned after
        // UseGeminiWhenOnline is turned off.
        if (File.Exists(cachePath)) return GeminiTtsAttemptResult.CacheHit(cachePath);
        if (!_settings.UseGeminiWhenOnline || string.IsNullOrWhiteSpace(_settings.GeminiEndpoint))
            return GeminiTtsAttemptResult.Disabled();

        Directory.CreateDirectory(GetCacheDirectory());

        // Cache misses are serialized to avoid bursts against the proxy and Gemini quotas.
        await _synthesisLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again after the wait, so a caller queued for the same text finds the file
            // the previous holder wrote and skips a second request.
            if (File.Exists(cachePath)) return GeminiTtsAttemptResult.CacheHit(cachePath);

            // The linked source fires on caller cancellation, on the timeout, or through
            // CancelCurrentSynthesis. It is disposed at the end of the outer try, after the inner
            // finally has unpublished it.
            using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            requestCts.CancelAfter(timeout);
            lock (_requestSync)
            {
                // Normally already null, because the previous request's finally cleared it.
                _currentRequestCts?.Dispose();
                _currentRequestCts = requestCts;
            }

            try
            {
                var wavBytes = await RequestWaveFromProxyAsync(normalizedText, requestCts.Token);
                if (wavBytes.Length == 0) return GeminiTtsAttemptResult.ProxyError("empty audio");

                // Writing to a .tmp file and then moving it means cachePath only appears once it
                // is complete, so the File.Exists checks never pick up a half-written WAV. The
                // write uses the caller's token, so the timeout cannot interrupt it.
                var tempPath = cachePath + ".tmp";
                await File.WriteAllBytesAsync(tempPath, wavBytes, cancellationToken);
                File.Move(tempPath, cachePath, overwrite: true);
                return GeminiTtsAttemptResult.Generated(cachePath);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached when requestCts fired but the caller's token did not: either the timeout
                // or CancelCurrentSynthesis, and both are reported as Timeout. Caller cancellation
                // is not caught here and propagates.
                return GeminiTtsAttemptResult.Timeout();
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("No active license cache", StringComparison.OrdinalIgnoreCase))
            {
                // Matches the message RequestWaveFromProxyAsync throws when no key is stored.
                // Because the filter tests message text, a proxy error body containing the same
                // phrase also lands here. It must come before the general HttpRequestException
                // catch.
                return GeminiTtsAttemptResult.NoLicense();
            }
            catch (HttpRequestException ex) when (IsLikelyOffline(ex))
            {
                // Only DNS and connection failures count as offline. The status-code exceptions
                // built in RequestWaveFromProxyAsync carry no such error kind and fall through to
                // ProxyError.
                return GeminiTtsAttemptResult.Offline(ex.Message);
            }
            catch (HttpRequestException ex)
            {
                return GeminiTtsAttemptResult.ProxyError(ex.Message);
            }
            catch (JsonException ex)
            {
                return GeminiTtsAttemptResult.ProxyError(ex.Message);
            }
            finally
            {
                lock (_requestSync)
                {
                    // Cleared only if it is still this request's source, so a newer one is never
                    // dropped.
                    if (ReferenceEquals(_currentRequestCts, requestCts))
                        _currentRequestCts = null;
                }
            }
        }
        finally
        {
            // Dispose may have run while this request was in flight; the result still goes back.
            try { _synthesisLock.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    private async Task<byte[]> RequestWaveFromProxyAsync(string text, CancellationToken cancellationToken)
    {
        // The key is read from the license file on every request, so activating or deactivating
        // takes effect without calling Configure again.
        var cache = LicenseService.LoadCache();
        var licenseKey = cache?.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new HttpRequestException("No active license cache available for Gemini TTS.");

        var request = new ProxyTtsRequest
        {
            Text = text,
            VoiceName = string.IsNullOrWhiteSpace(_settings.GeminiVoice) ? "Kore" : _settings.GeminiVoice.Trim(),
            Speed = _settings.Speed,
            LicenseKey = licenseKey,
            HwId = LicenseService.GetMachineId()
        };

        // JsonOptions uses web defaults, so the body is sent with camelCase names: text,
        // voiceName, speed, licenseKey, hwId.
        var json = JsonSerializer.Serialize(request, JsonOptions);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _settings.GeminiEndpoint)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        httpRequest.Headers.Accept.ParseAdd("audio/wav");

        // ResponseHeadersRead returns once headers arrive; the body read below uses the same
        // token, so the timeout also covers the download.
        using var response = await Http.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            string errorBody = "";
            // Reading the error body is best effort. A 429 with body "quota" becomes the message
            // "Proxy 429: quota", which maps to ProxyError.
            try { errorBody = await response.Content.ReadAsStringAsync(cancellationToken); }
            catch { /* ignore */ }
            throw new HttpRequestException($"Proxy {(int)response.StatusCode}: {errorBody}");
        }

        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Same test as the one inside TrySynthesizeWithResultAsync; warmup uses it to skip the whole
    /// list, even texts already cached.
    /// </summary>
    private bool CanCallProxy()
        => _settings.UseGeminiWhenOnline && !string.IsNullOrWhiteSpace(_settings.GeminiEndpoint);

    private static bool IsLikelyOffline(HttpRequestException ex)
        => ex.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError;

    private string GetCachePath(string text)
    {
        // Endpoint, voice, speed and text all feed the key, so changing any of them points to new
        // files instead of reusing old audio. Speed keeps up to three decimals: 1.0 gives "1",
        // 1.25 gives "1.25", 1.23456 gives "1.235".
        var voiceSpeed = $"{_settings.GeminiVoice}|{_settings.Speed:0.###}";
        var cacheKey = $"gemini-proxy|v1|{_settings.GeminiEndpoint}|{voiceSpeed}|{text}";
        // The hex SHA-256 gives a fixed 64-character lowercase name that is a valid file name
        // whatever the text contains; changing the "v1" literal leaves every existing file
        // unreachable.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(cacheKey));
        var fileName = Convert.ToHexString(bytes).ToLowerInvariant() + ".wav";
        return Path.Combine(GetCacheDirectory(), fileName);
    }

    private static string GetCacheDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evnoro",
            "tts",
            "gemini",
            "cache");

    private sealed class ProxyTtsRequest
    {
        public string Text { get; set; } = "";
        public string VoiceName { get; set; } = "Kore";
        public double Speed { get; set; } = 1.0;
        public string LicenseKey { get; set; } = "";
        public string HwId { get; set; } = "";
    }

    public enum GeminiTtsOutcome
    {
        CacheHit,
        Generated,
        Disabled,
        Offline,
        NoLicense,
        Timeout,
        ProxyError,
        InvalidInput
    }

    /// <summary>
    /// CachePath is set only by CacheHit and Generated, and Detail only by Offline and ProxyError.
    /// </summary>
    public sealed class GeminiTtsAttemptResult
    {
        public GeminiTtsOutcome Outcome { get; init; }
        public string? CachePath { get; init; }
        public string Detail { get; init; } = "";

        public static GeminiTtsAttemptResult CacheHit(string cachePath) => new() { Outcome = GeminiTtsOutcome.CacheHit, CachePath = cachePath };
        public static GeminiTtsAttemptResult Generated(string cachePath) => new() { Outcome = GeminiTtsOutcome.Generated, CachePath = cachePath };
        public static GeminiTtsAttemptResult Disabled() => new() { Outcome = GeminiTtsOutcome.Disabled };
        public static GeminiTtsAttemptResult Offline(string detail = "") => new() { Outcome = GeminiTtsOutcome.Offline, Detail = detail };
        public static GeminiTtsAttemptResult NoLicense() => new() { Outcome = GeminiTtsOutcome.NoLicense };
        public static GeminiTtsAttemptResult Timeout() => new() { Outcome = GeminiTtsOutcome.Timeout };
        public static GeminiTtsAttemptResult ProxyError(string detail) => new() { Outcome = GeminiTtsOutcome.ProxyError, Detail = detail };
        public static GeminiTtsAttemptResult InvalidInput() => new() { Outcome = GeminiTtsOutcome.InvalidInput };
    }
}
