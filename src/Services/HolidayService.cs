/*
 * Answers whether a date is a holiday, and which one, by scanning two tables. One table is matched
 * on month and day in every year; the other is matched on exact year, month and day. Time of day
 * is ignored. IsHoliday and GetHolidayName scan in the same order, so IsHoliday is true exactly
 * when GetHolidayName returns a name.
 */
namespace Evnoro.Services;

/// <summary>
/// Korean public holidays — fixed-date national holidays plus lunar-calendar
/// holidays (Seollal, Chuseok, Buddha's Birthday). Lunar holidays are listed
/// per year since they shift by a few days/weeks each calendar year.
/// </summary>
public static class HolidayService
{
    private static readonly (int Month, int Day, string Name)[] FixedHolidays =
    {
        (1, 1, "신정"),
        (3, 1, "삼일절"),
        (5, 5, "어린이날"),
        (6, 6, "현충일"),
        (8, 15, "광복절"),
        (10, 3, "개천절"),
        (10, 9, "한글날"),
        (12, 25, "성탄절"),
    };

    // (year, month, day, name)
    private static readonly (int Year, int Month, int Day, string Name)[] LunarHolidays =
    {
        // 2025
        (2025, 1, 28, "설날 전날"),
        (2025, 1, 29, "설날"),
        (2025, 1, 30, "설날 다음날"),
        (2025, 5, 5, "부처님오신날"),
        (2025, 10, 5, "추석 전날"),
        (2025, 10, 6, "추석"),
        (2025, 10, 7, "추석 다음날"),
        // 2026
        (2026, 2, 16, "설날 전날"),
        (2026, 2, 17, "설날"),
        (2026, 2, 18, "설날 다음날"),
        (2026, 5, 24, "부처님오신날"),
        (2026, 9, 24, "추석 전날"),
        (2026, 9, 25, "추석"),
        (2026, 9, 26, "추석 다음날"),
        // 2027
        (2027, 2, 6, "설날 전날"),
        (2027, 2, 7, "설날"),
        (2027, 2, 8, "설날 다음날"),
        (2027, 5, 13, "부처님오신날"),
        (2027, 9, 14, "추석 전날"),
        (2027, 9, 15, "추석"),
        (2027, 9, 16, "추석 다음날"),
        // 2028
        (2028, 1, 26, "설날 전날"),
        (2028, 1, 27, "설날"),
        (2028, 1, 28, "설날 다음날"),
        (2028, 5, 2, "부처님오신날"),
        (2028, 10, 2, "추석 전날"),
        (2028, 10, 3, "추석"),
        (2028, 10, 4, "추석 다음날"),
    };

    /// <summary>
    /// For a year that has no rows in LunarHolidays, only the fixed table can match, so each new
    /// year needs its rows added there.
    /// </summary>
    public static bool IsHoliday(DateTime date)
    {
        foreach (var h in FixedHolidays)
            if (date.Month == h.Month && date.Day == h.Day)
                return true;

        foreach (var h in LunarHolidays)
            if (date.Year == h.Year && date.Month == h.Month && date.Day == h.Day)
                return true;

        return false;
    }

    /// <summary>
    /// Fixed entries are scanned first, so where a lunar row falls on the same month and day as a
    /// fixed holiday, the fixed name is returned.
    /// </summary>
    public static string? GetHolidayName(DateTime date)
    {
        foreach (var h in FixedHolidays)
            if (date.Month == h.Month && date.Day == h.Day)
                return h.Name;

        foreach (var h in LunarHolidays)
            if (date.Year == h.Year && date.Month == h.Month && date.Day == h.Day)
                return h.Name;

        return null;
    }
}
