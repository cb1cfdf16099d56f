using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>
/// One finished day of a group: first start, last end (seconds of the day), work time and
/// overtime (seconds), what kind of day it is and, when asked for, the leave taken.
/// </summary>
public record OvertimeDetails(DateOnly Date, int? StartTime, int? EndTime, int WorkTime, int Overtime,
    DayWorkTypeInfoModel DayType, string? LeaveType)
{
    /// <summary>
    /// One row per date from from to toDate that IsCounted accepts and whose weekday is listed. A
    /// null or empty daysOfWeek keeps every weekday.
    /// </summary>
    public static OvertimeDetails[] CreateFromResult(RangeService rangeService, DayOfWeek[]? daysOfWeek,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays, IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
        DateOnly from, DateOnly toDate, DateOnly today, bool isTodayFirstInRange, bool includeLeaveType)
    {
        var byDate = groupedDayWorkSummaries.ByDate();
        return from.Through(toDate)
            .Where(date => OvertimeResult.IsCounted(date, today, isTodayFirstInRange) && (daysOfWeek is not { Length: > 0 } || daysOfWeek.Contains(date.DayOfWeek)))
            .Select(date =>
            {
                var summaries = byDate[date].ToArray();
                var intervals = summaries.Where(s => s.DayInterval != null).Select(s => s.DayInterval!).ToArray();
                var work = summaries.Sum(s => (int)s.WorkTime);
                // Start and end are the earliest start and latest end among summaries with an
                // interval, null when none. E.g. 25200 worked against 28800 expected gives -3600.
                // The leave type is the first non-null name.
                return new OvertimeDetails(date,
                    intervals.Length == 0 ? null : intervals.Min(i => i.Start.Seconds),
                    intervals.Length == 0 ? null : intervals.Max(i => i.End.Seconds),
                    work, work - summaries.Sum(s => (int)s.ExpectedWorkTime),
                    DayWorkTypeInfoModel.Create(date, workFreeDays, additionalWorkDays, rangeService.IsWeekend(date)),
                    includeLeaveType ? summaries.Select(s => s.LeaveType?.Name).FirstOrDefault(n => n != null) : null);
            })
            .ToArray();
    }
}
