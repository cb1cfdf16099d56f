using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>
/// Active time, interruptions and away time of the chosen days, in seconds; away in percent of
/// active plus away time. The details give the same per day.
/// </summary>
public class UsageViewModel
{
    public int Active { get; init; }
    public int Interruptions { get; init; }
    public int Away { get; init; }
    public double? PercentAway { get; init; }
    public UsageDetailsGridData? UsageDetailsGridData { get; init; }

    public static UsageViewModel CreateFromResult(DateOnly from, DateOnly to, bool includeDetails, DayStartShift dayStartShift,
        DayOfWeek[]? daysOfWeek, IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries, bool shouldIncludeLeave)
    {
        var byDate = groupedDayWorkSummaries.ByDate();
        var items = from.Through(to)
            .Where(date => daysOfWeek is not { Length: > 0 } || daysOfWeek.Contains(date.DayOfWeek))
            .Select(date =>
            {
                var summaries = byDate[date].ToArray();
                var active = summaries.Sum(s => (int)s.ActiveTime);
                var away = summaries.Sum(s => (int)s.AwayTime);
                // The leave type is the first non-null name among the day's summaries, and always
                // null when leave is excluded.
                return new UsageDetailsGridDataItem(date, active, summaries.Sum(s => s.Interruptions), away, GetPercentAway(active, away),
                    DayWorkTypeInfoModel.Create(date, workFreeDays, additionalWorkDays, summaries.Any(s => s.IsWeekend)),
                    shouldIncludeLeave ? summaries.Select(s => s.LeaveType?.Name).FirstOrDefault(n => n != null) : null);
            })
            .ToArray();

        // Totals are summed over the filtered days only. The ! holds because every item gets
        // non-null values.
        var totalActive = items.Sum(i => i.Active!.Value);
        var totalAway = items.Sum(i => i.Away!.Value);
        return new UsageViewModel
        {
            Active = totalActive,
            Interruptions = items.Sum(i => i.Interruptions!.Value),
            Away = totalAway,
            PercentAway = GetPercentAway(totalActive, totalAway),
            UsageDetailsGridData = includeDetails ? new UsageDetailsGridData(items) : null,
        };
    }

    /// <summary>
    /// Null when nothing was recorded, instead of dividing by zero. Active 3000 and away 1000 give
    /// 25.
    /// </summary>
    private static double? GetPercentAway(int active, int away) => active + away == 0 ? null : away * 100d / (active + away);
}

public record UsageDetailsGridData(UsageDetailsGridDataItem[] Items);

public record UsageDetailsGridDataItem(DateOnly Date, int? Active, int? Interruptions, int? Away, double? PercentAway,
    DayWorkTypeInfoModel DayType, string? LeaveType);
