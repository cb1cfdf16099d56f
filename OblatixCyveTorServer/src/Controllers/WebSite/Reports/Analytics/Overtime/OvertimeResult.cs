using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

public record OvertimeResult(
    RangeService RangeService,
    DateOnly ToDate,
    bool IsTodayFirstInRange,
    Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> GroupedDayWorkSummaries)
{
    /// <summary>
    /// Finished days count; today only when the range starts today, so that it is not empty.
    /// </summary>
    public static bool IsCounted(DateOnly date, DateOnly today, bool isTodayFirstInRange) =>
        date < today || isTodayFirstInRange && date == today;
}
