/*
 * Plays an internet radio stream through NAudio. PlayAsync first stops whatever is playing. It
 * then resolves a playlist URL (.pls, .m3u, .m3u8) to its first stream entry and opens a
 * MediaFoundationReader into a WaveOutEvent on the chosen device. A generation counter raised by
 * Stop lets a slow playlist download see that it was superseded. Connection errors are caught, so
 * a failure shows only as IsPlaying staying false.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using NAudio.Wave;

namespace Evnoro.Services;

public class RadioPlayer : IDisposable
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private WaveOutEvent? _waveOut;
    private MediaFoundationReader? _reader;
    private bool _isConnecting;
    /// <summary>
    /// -1 selects the system default output device in WaveOutEvent.
    /// </summary>
    private int _deviceNumber = -1;
    private string? _currentUrl;
    private string? _currentName;
    private float _volume = 0.5f;
    /// <summary>
    /// Raised by every Stop, so a PlayAsync whose playlist lookup outlasts a later Stop or PlayAsync starts nothing.
    /// </summary>
    private int _playGeneration;

    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;
    public bool IsConnecting => _isConnecting;
    public string CurrentStationName => _currentName ?? "";
    public string? CurrentUrl => _currentUrl;

    public float Volume
    {
        get => _volume;
        set
        {
            // Clamped to 0–1 (1.5 becomes 1); the value applies to live output at once and is kept
            // for the next stream.
            _volume = Math.Clamp(value, 0f, 1f);
            if (_waveOut != null) _waveOut.Volume = _volume;
        }
    }

    public void SetOutputDevice(int deviceNumber)
    => _deviceNumber = deviceNumber;

    public async Task PlayAsync(string name, string url)
    {
        Stop();
        // Read after Stop so that it equals the value Stop just set.
        var generation = _playGeneration;
        _isConnecting = true;
        _currentName = name;

        try
        {
            var streamUrl = await ResolveStreamUrl(url);
            // Returns without touching the fields that a newer Stop or PlayAsync now owns.
            if (generation != _playGeneration) return;
            if (string.IsNullOrEmpty(streamUrl)) { _isConnecting = false; return; }

            // Stores the resolved stream rather than the playlist, so a restart through CurrentUrl
            // skips resolving again.
            _currentUrl = streamUrl;
            _reader = new MediaFoundationReader(streamUrl);
            _waveOut = new WaveOutEvent
            {
                DeviceNumber = _deviceNumber,
                Volume = _volume
            };

            _waveOut.Init(_reader);
            _waveOut.Play();
        }
        catch { }
        finally { if (generation == _playGeneration) _isConnecting = false; }
    }

    public void Stop()
    {
        _isConnecting = false;
        _playGeneration++;

        // The fields are cleared before disposal, and each dispose is guarded on its own so one
        // failure does not skip the rest.
        var w = _waveOut;
        var r = _reader;
        _waveOut = null;
        _reader = null;
        _currentUrl = null;
        _currentName = null;

        try { w?.Stop(); } catch { }
        try { w?.Dispose(); } catch { }
        try { r?.Dispose(); }  catch { }
    }
    /// <summary>
    /// Non-playlist URLs pass through unchanged. For .pls the first File1= value is used; for .m3u
    /// or .m3u8, the first line that is neither blank nor starting with #. Relative entries resolve
    /// against the playlist URL, so "live" in a playlist under /a/ becomes /a/live. On a failure,
    /// or when no entry is found, the original URL is returned.
    /// </summary>
    private static async Task<string?> ResolveStreamUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        var lower = url.ToLowerInvariant();
        if (!lower.EndsWith(".pls") && !lower.EndsWith(".m3u") && !lower.EndsWith(".m3u8"))
            return url;
        try
        {
            var content = await _http.GetStringAsync(url);
            if (lower.EndsWith(".pls"))
            {
                foreach (var line in content.Split('\n'))
                {
                    var t = line.Trim();
                    if (t.StartsWith("File1=", StringComparison.OrdinalIgnoreCase))
                        return new Uri(new Uri(url), t[6..].Trim()).AbsoluteUri;
                }
            }
            if (lower.EndsWith(".m3u") || lower.EndsWith(".m3u8"))
            {
                foreach (var line in content.Split('\n'))
                {
                    var t = line.Trim();
                    if (!string.IsNullOrEmpty(t) && !t.StartsWith("#"))
                        return new Uri(new Uri(url), t).AbsoluteUri;
                }
                return url;
            }
        }
        catch { }
        return url;
    }


    /// <summary>
    /// Pings a fixed host with a 2-second timeout; any exception counts as offline.
    /// </summary>
    public static bool IsInternetAvailable()
    {
        try
        {
            using var ping = new Ping();
            return ping.Send("8.8.8.8", 2000).Status == IPStatus.Success;
        }
        catch { return false; }
    }

    public void Dispose() => Stop();
}
