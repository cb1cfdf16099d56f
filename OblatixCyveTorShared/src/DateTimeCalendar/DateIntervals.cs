using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Shared.DateTimeCalendar;

public static class DateIntervals
{
    /// <summary>
    /// The days, weeks (from <paramref name="firstDayOfWeek" />), months or years the dates from Start through End fall in, each
    /// cut to those dates.
    /// </summary>
    public static IEnumerable<Interval<DateOnly>> GetDateIntervals(this Interval<DateOnly> interval, GroupByTime groupByTime, DayOfWeek firstDayOfWeek)
    {
        for (var start = interval.Start; start <= interval.End;)
        {
            var next = groupByTime switch
            {
                GroupByTime.Day => start.AddDays(1),
                GroupByTime.Week => start.AddDays(7 - ((int)start.DayOfWeek - (int)firstDayOfWeek + 7) % 7),
                GroupByTime.Month => new DateOnly(start.Year, start.Month, 1).AddMonths(1),
                GroupByTime.Year => new DateOnly(start.Year + 1, 1, 1),
                _ => throw new ArgumentOutOfRangeException(nameof(groupByTime), groupByTime, null),
            };
            yield return Interval.Create(start, next.AddDays(-1) < interval.End ? next.AddDays(-1) : interval.End);
            start = next;
        }
    }
}
