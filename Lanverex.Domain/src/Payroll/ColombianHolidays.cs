namespace Lanverex.Domain.Payroll;

/// <summary>Colombian national holidays (Ley 51/1983 "ley de Emiliani"): the fixed-date ones move to the
/// Monday when they fall on any other day. Payroll counts a holiday the same as a Sunday.</summary>
public static class ColombianHolidays
{
    public static IReadOnlySet<DateOnly> Of(int year)
    {
        // The date moves forward to the next Monday, never back. A Tuesday gets (1 − 2 + 7) % 7 =
        // 6 days and a Sunday gets 1.
        DateOnly Monday(DateOnly d) => d.DayOfWeek is not DayOfWeek.Monday
            ? d.AddDays(((int)DayOfWeek.Monday - (int)d.DayOfWeek + 7) % 7) : d;
        // Five of the holidays hang off Easter, so they move every year.
        var easter = Easter(year);
        // A set holds each date once, so two holidays landing on the same day count as one.
        return new HashSet<DateOnly>
        {
            new(year, 1, 1),  new(year, 5, 1),  new(year, 7, 20),
            new(year, 8, 7),  new(year, 12, 8), new(year, 12, 25),
            Monday(new DateOnly(year, 1, 6)),  Monday(new DateOnly(year, 3, 19)),
            Monday(new DateOnly(year, 6, 29)), Monday(new DateOnly(year, 8, 15)),
            Monday(new DateOnly(year, 10, 12)), Monday(new DateOnly(year, 11, 1)),
            Monday(new DateOnly(year, 11, 11)),
            easter.AddDays(-3),            // Jueves Santo
            easter.AddDays(-2),            // Viernes Santo
            Monday(easter.AddDays(39)),    // Ascensión
            Monday(easter.AddDays(60)),    // Corpus Christi
            Monday(easter.AddDays(68)),    // Sagrado Corazón
        };
    }

    /// <summary>
    /// The whole year's set is rebuilt on every call.
    /// </summary>
    public static bool IsHoliday(DateOnly d) => Of(d.Year).Contains(d);

    /// <summary>Colombian convention is SIX working days a week, Sundays and holidays excluded
    /// (Art. 20 CST sets the 48h/6-day maximum) — so a Saturday is a workday unless the caller says otherwise.</summary>
    public static bool IsBusinessDay(DateOnly d, bool saturdayIsWorkday) =>
        d.DayOfWeek is not DayOfWeek.Sunday
        && (saturdayIsWorkday || d.DayOfWeek is not DayOfWeek.Saturday)
        && !IsHoliday(d);

    public static int BusinessDays(DateOnly from, DateOnly to, bool saturdayIsWorkday)
    {
        var count = 0;
        // Both ends are included. From after to gives 0.
        for (var d = from; d <= to; d = d.AddDays(1))
            if (IsBusinessDay(d, saturdayIsWorkday)) count++;
        return count;
    }

    /// <summary>Gregorian Easter (Meeus/Jones/Butcher) — Semana Santa anchors the whole set.</summary>
    public static DateOnly Easter(int year)
    {
        // Integer arithmetic throughout. 2025 gives 20 April, so Jueves Santo falls on 17 April.
        var a = year % 19;
        var b = year / 100;
        var r = year % 100;
        var c = b / 4; var d = b % 4;
        var e = (b + 8) / 25;
        var g = (b - e + 1) / 3;
        var i = (19 * a + b - c - g + 15) % 30;
        var k = r / 4; var l = r % 4;
        var m = (32 + 2 * d + 2 * k - i - l) % 7;
        var n = (a + 11 * i + 22 * m) / 451;
        // This always yields month 3 or 4.
        var month = (i + m - 7 * n + 114) / 31;
        var day = (i + m - 7 * n + 114) % 31 + 1;
        return new DateOnly(year, month, day);
    }
}
