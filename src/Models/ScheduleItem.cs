/*
 * Describes one scheduled broadcast: a time of day, what to play (chime, audio, speech) and which
 * dates it runs on. ShouldPlayOn folds the enabled flag, date range, exclusions and repeat mode
 * into a single yes or no for a date, and the scheduler calls it on each tick. The display
 * properties build labels for lists. They are JsonIgnore, so only the core data is serialized with
 * Newtonsoft.
 */
using Newtonsoft.Json;

namespace Evnoro.Models;

public class ScheduleItem
{
    /// <summary>
    /// A new GUID string per instance; the scheduler's once-per-day record is keyed on Id plus
    /// date.
    /// </summary>
    public string Id      { get; set; } = Guid.NewGuid().ToString();
    public string Name    { get; set; } = "";
    /// <summary>
    /// The scheduler compares only hours and minutes, so seconds here have no effect.
    /// </summary>
    public TimeSpan Time  { get; set; }
    public bool IsEnabled { get; set; } = true;
    public EventType EventType { get; set; }
    public string? ChimeFilePath  { get; set; }
    public string? AudioFilePath  { get; set; }
    /// <summary>
    /// 0 plays the audio file to its end; a positive value stops it after that many seconds.
    /// </summary>
    public int AudioDurationSeconds { get; set; } = 0;
    public string? TtsText        { get; set; }
    public RepeatMode Repeat           { get; set; } = RepeatMode.Daily;
    /// <summary>
    /// Read only when Repeat is CustomDays.
    /// </summary>
    public List<DayOfWeek> Days        { get; set; } = new();
    public DateTime? StartDate         { get; set; }
    public DateTime? EndDate           { get; set; }
    /// <summary>
    /// Matched by date only, so the time part of each entry is ignored.
    /// </summary>
    public List<DateTime> ExcludeDates { get; set; } = new();

    [JsonIgnore]
    public int Order { get; set; }

    [JsonIgnore]
    public string TimeDisplay => Time.ToString(@"hh\:mm");

    /// <summary>
    /// For CustomDays, short day labels are joined with commas in the order they are stored in
    /// Days.
    /// </summary>
    [JsonIgnore]
    public string RepeatDisplay => Repeat switch
    {
        RepeatMode.Daily       => "매일",
        RepeatMode.Weekdays    => "평일",
        RepeatMode.CustomDays  => string.Join(", ", Days.Select(DayName)),
        _                      => "매일"
    };

    [JsonIgnore]
    public string EventTypeDisplay => EventType switch
    {
        EventType.ChimeOnly       => "차임",
        EventType.TtsOnly         => "음성",
        EventType.ChimeThenTts    => "차임 + 음성",
        EventType.AudioOnly       => "음원",
        EventType.AudioThenTts    => "음원 + 음성",
        EventType.ChimeThenAudioThenTts => "차임 + 음원 + 음성",
        _ => ""
    };

    /// <summary>
    /// A chime-plus-audio event shows only the chime name, and speech-only shows nothing.
    /// </summary>
    [JsonIgnore]
    public string FileNameDisplay => EventType switch
    {
        EventType.ChimeOnly       => GetChimeName(),
        EventType.TtsOnly         => "",
        EventType.ChimeThenTts    => GetChimeName(),
        EventType.AudioOnly       => GetAudioName(),
        EventType.AudioThenTts    => GetAudioName(),
        EventType.ChimeThenAudioThenTts => GetChimeName(),
        _ => ""
    };

    private string GetChimeName()
        => string.IsNullOrEmpty(ChimeFilePath) ? "" : Path.GetFileNameWithoutExtension(ChimeFilePath);

    private string GetAudioName()
        => string.IsNullOrEmpty(AudioFilePath) ? "" : Path.GetFileNameWithoutExtension(AudioFilePath);

    /// <summary>
    /// Checks run in this order: disabled, before StartDate, after EndDate, excluded date, then the
    /// repeat rule. All date checks ignore the time. Example: a Weekdays item returns false on a
    /// Saturday, and a CustomDays item with an empty Days list never plays.
    /// </summary>
    public bool ShouldPlayOn(DateTime dateTime)
    {
        if (!IsEnabled) return false;
        if (StartDate.HasValue && dateTime.Date < StartDate.Value.Date) return false;
        if (EndDate.HasValue && dateTime.Date > EndDate.Value.Date) return false;
        if (ExcludeDates.Any(d => d.Date == dateTime.Date)) return false;

        return Repeat switch
        {
            RepeatMode.Daily      => true,
            RepeatMode.Weekdays   => dateTime.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
            RepeatMode.CustomDays => Days.Contains(dateTime.DayOfWeek),
            _                     => true
        };
    }

    /// <summary>
    /// Short label for each day; any other value gives an empty string.
    /// </summary>
    private static string DayName(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday    => "월",
        DayOfWeek.Tuesday   => "화",
        DayOfWeek.Wednesday => "수",
        DayOfWeek.Thursday  => "목",
        DayOfWeek.Friday    => "금",
        DayOfWeek.Saturday  => "토",
        DayOfWeek.Sunday    => "일",
        _ => ""
    };
}
