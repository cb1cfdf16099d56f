namespace Oblatix.CyveTor.Shared.Time;

public static class DateOnlyCalendarExtensions
{
    public static DateOnly MonthStart(this DateOnly date) => new(date.Year, date.Month, 1);

    public static DateOnly MonthEnd(this DateOnly date) => date.MonthStart().AddMonths(1).AddDays(-1);

    /// <summary>
    /// Steps back to the first day of the week. With a Sunday start, a Wednesday goes back (3 - 0 +
    /// 7) % 7 = 3 days; the + 7 keeps the remainder from going negative.
    /// </summary>
    public static DateOnly WeekStart(this DateOnly date, DayOfWeek firstDayOfWeek) => date.AddDays(-(((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7));

    public static DateOnly WeekEnd(this DateOnly date, DayOfWeek firstDayOfWeek) => date.WeekStart(firstDayOfWeek).AddDays(6);
}

public static class DateOnlyHelper
{
    public static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;

    public static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;
}
