/*
 * A named set of schedule items with its own GUID string Id.
 */
namespace Evnoro.Models;

public class SchedulePreset
{
    public string Id                   { get; set; } = Guid.NewGuid().ToString();
    public string Name                 { get; set; } = "기본 시간표";
    public List<ScheduleItem> Items    { get; set; } = new();
}
