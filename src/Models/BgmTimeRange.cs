/*
 * Time-of-day windows for background music, plus a name-and-URL radio station entry.
 */
namespace Evnoro.Models;

public class BgmTimeRange
{
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }

    public string Display => $"{Start:hh\\:mm} ~ {End:hh\\:mm}";

    public bool IsActiveAt(TimeSpan time)
    {
        // Start is inclusive and End is exclusive, so 09:00~10:00 matches 09:00 but not 10:00.
        return time >= Start && time < End;
    }
}

public class RadioStation
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
