using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>
/// Work time against expected work time over the finished days of a range, per group and in
/// total, in seconds; overtime is work time less expected work time.
/// </summary>
public class Overtime
{
    public required OvertimeGroup[] Groups { get; init; }
    public int WorkTime { get; init; }
    public int ExpectedWorkTime { get; init; }
    public int Total { get; init; }
    public int NoOfWorkDays { get; init; }

    /// <summary>
    /// Sums each group over the days IsCounted accepts, in int seconds; the totals are sums of the
    /// groups. E.g. 30000 worked against 28800 expected gives 1200 overtime.
    /// </summary>
    public static Overtime CreateFromResult(RangeService rangeService, DateOnly today,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries, bool isTodayFirstInRange)
    {
        var groups = groupedDayWorkSummaries.Select(g =>
        {
            var days = g.Value.Where(d => OvertimeResult.IsCounted(d.Key, today, isTodayFirstInRange)).SelectMany(d => d.Value).ToArray();
            var work = days.Sum(d => (int)d.WorkTime);
            var expected = days.Sum(d => (int)d.ExpectedWorkTime);
            return new OvertimeGroup(g.Key.GroupId, g.Key.Name, work, expected, work - expected);
        }).ToArray();

        // NoOfWorkDays counts each counted date once across all groups, and only work days.
        return new Overtime
        {
            Groups = groups,
            WorkTime = groups.Sum(g => g.WorkTime),
            ExpectedWorkTime = groups.Sum(g => g.ExpectedWorkTime),
            Total = groups.Sum(g => g.Overtime),
            NoOfWorkDays = groupedDayWorkSummaries.Values.SelectMany(d => d.Keys)
                .Where(d => OvertimeResult.IsCounted(d, today, isTodayFirstInRange)).Distinct().Count(rangeService.IsWorkDay),
        };
    }
}

public record OvertimeGroup(string GroupId, string Name, int WorkTime, int ExpectedWorkTime, int Overtime);
