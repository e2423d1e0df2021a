/*
 * How a schedule item repeats: every day, Monday to Friday, or chosen days.
 */
namespace Evnoro.Models;

public enum RepeatMode
{
    Daily,
    Weekdays,
    CustomDays
}
