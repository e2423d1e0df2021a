/*
 * Fires scheduled broadcasts from a 500 ms dispatcher timer. Each tick checks every item against
 * the current minute and the item's date rules. A match is recorded by Id and date, so the item
 * fires once per day even though its minute spans many ticks. The record is cleared when the date
 * changes. A match starts playback without waiting for it and raises AlertTriggered. Also defines
 * the result type of speech playback, whose log message PlaybackManager reads.
 */
using System.Windows.Threading;
using Evnoro.Models;

namespace Evnoro.Services;

public class SchedulerService
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly PlaybackManager _playback;
    /// <summary>
    /// UpdateSchedule stores the caller's list itself.
    /// </summary>
    private List<ScheduleItem> _items = [];
    private readonly HashSet<string> _playedToday = new();
    private DateTime _lastDate = DateTime.Today;

    public event Action<ScheduleItem>? AlertTriggered;
    public bool IsRunning { get; private set; }

    public SchedulerService(PlaybackManager playback)
    {
        _playback = playback;
        // DispatcherTimer ticks on the UI thread, so OnTick and the events it raises run there.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += OnTick;
    }

    public void UpdateSchedule(List<ScheduleItem> items) => _items = items;

    public void Start()
    {
        IsRunning = true;
        _timer.Start();
    }

    public void Stop()
    {
        IsRunning = false;
        _timer.Stop();
    }

    public int GetRemainingCount()
    {
        var now = DateTime.Now;
        // Counts today's items still ahead: at 10:30:15, an item at 10:30 no longer counts, but
        // one at 10:31 does.
        return _items.Count(i => i.IsEnabled && i.ShouldPlayOn(now) && i.Time > now.TimeOfDay);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var now = DateTime.Now;
        // The first tick on a new date starts a fresh record.
        if (now.Date != _lastDate)
        {
            _playedToday.Clear();
            _lastDate = now.Date;
        }

        foreach (var item in _items)
        {
            if (!item.ShouldPlayOn(now)) continue;
            var key = $"{item.Id}_{now:yyyyMMdd}";
            if (_playedToday.Contains(key)) continue;

            // Seconds are dropped on both sides, so an item fires on any tick within its minute.
            // An item whose minute gets no tick is not played later.
            var itemTime = new TimeSpan(item.Time.Hours, item.Time.Minutes, 0);
            var nowTime = new TimeSpan(now.Hour, now.Minute, 0);

            if (itemTime == nowTime)
            {
                _playedToday.Add(key);
                _ = _playback.PlayScheduledEventAsync(item);
                AlertTriggered?.Invoke(item);
            }
        }
    }
}

/// <summary>
/// Outcome of a speech playback: flags for how audio was produced, plus UI and log messages. The
/// defaults report success with an empty log message.
/// </summary>
public sealed class TtsPlaybackResult
{
    public bool Success { get; init; } = true;
    public bool UsedGemini { get; init; }
    public bool UsedCache { get; init; }
    public bool UsedFallback { get; init; }
    public bool IsError { get; init; }
    public string UiMessage { get; init; } = "대기";
    public string LogMessage { get; init; } = "";
}
