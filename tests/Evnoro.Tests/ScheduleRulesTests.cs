/*
 * Checks ScheduleItem.ShouldPlayOn against repeat modes, the enabled flag, date bounds and
 * excluded dates, and checks HolidayService against fixed and year-dependent holidays.
 */
using Evnoro.Models;
using Evnoro.Services;

namespace Evnoro.Tests;

public class ScheduleRulesTests
{
    /// <summary>
    /// Saturday and the following Monday, both at 9:00, fall inside the date bounds used below, so
    /// they can stand for a weekend day and a weekday.
    /// </summary>
    private static readonly DateTime Saturday = new(2026, 12, 12, 9, 0, 0);
    private static readonly DateTime Monday = new(2026, 12, 14, 9, 0, 0);

    [Fact]
    public void RepeatModesDecideTheDays()
    {
        Assert.True(new ScheduleItem { Repeat = RepeatMode.Daily }.ShouldPlayOn(Saturday));
        // IsEnabled false outweighs the repeat mode, so even a Daily item does not play.
        Assert.False(new ScheduleItem { Repeat = RepeatMode.Daily, IsEnabled = false }.ShouldPlayOn(Monday));

        var weekdays = new ScheduleItem { Repeat = RepeatMode.Weekdays };
        Assert.False(weekdays.ShouldPlayOn(Saturday));
        Assert.True(weekdays.ShouldPlayOn(Monday));

        var custom = new ScheduleItem { Repeat = RepeatMode.CustomDays, Days = { DayOfWeek.Saturday } };
        Assert.True(custom.ShouldPlayOn(Saturday));
        Assert.False(custom.ShouldPlayOn(Monday));
    }

    [Fact]
    public void DateBoundsAndExcludedDatesAreKept()
    {
        var item = new ScheduleItem
        {
            StartDate = new DateTime(2026, 12, 12),
            EndDate = new DateTime(2026, 12, 20),
            ExcludeDates = { new DateTime(2026, 12, 14) }
        };

        // Times are ignored at both ends: late on the day before StartDate fails, yet 23:00 on the
        // EndDate day still plays, although EndDate is at midnight.
        Assert.False(item.ShouldPlayOn(new DateTime(2026, 12, 11, 23, 59, 0)));
        Assert.True(item.ShouldPlayOn(Saturday));
        Assert.False(item.ShouldPlayOn(Monday));
        Assert.True(item.ShouldPlayOn(new DateTime(2026, 12, 20, 23, 0, 0)));
        Assert.False(item.ShouldPlayOn(new DateTime(2026, 12, 21)));
    }

    [Fact]
    public void HolidaysAreFixedInEveryYearAndLunarOnlyInListedYears()
    {
        Assert.True(HolidayService.IsHoliday(new DateTime(2031, 3, 1)));
        Assert.True(HolidayService.IsHoliday(new DateTime(2026, 9, 25)));
        // The same month and day is a holiday in one year and not in the next, so this lookup
        // depends on the year.
        Assert.False(HolidayService.IsHoliday(new DateTime(2027, 9, 25)));
        Assert.False(HolidayService.IsHoliday(Monday));
        Assert.Equal("추석", HolidayService.GetHolidayName(new DateTime(2026, 9, 25)));
        Assert.Equal("개천절", HolidayService.GetHolidayName(new DateTime(2028, 10, 3)));
        Assert.Equal("설날 다음날", HolidayService.GetHolidayName(new DateTime(2027, 2, 8)));
        Assert.Equal("추석", HolidayService.GetHolidayName(new DateTime(2027, 9, 15)));
        // The same day of the month as the holiday above, one month later, is not a holiday.
        Assert.False(HolidayService.IsHoliday(new DateTime(2027, 10, 15)));
    }
}
