using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;

/// <summary>
/// The groups of the query's types on which the most time was spent, local times from <see cref="From" /> up to
/// <see cref="To" /> (open where null), on the days of week given (all when null).
/// </summary>
public record GetTopGroupsQuery(DateTime? From, DateTime? To, DayOfWeek[]? DaysOfWeek, int[]? MonthsOfYear, int NumberOfGroups, string? Color,
    CommonReportQuery CommonReportQuery)
{
    /// <summary>
    /// DataCount becomes NumberOfGroups and DaysOfMonth is set. MonthsOfYear and Color stay null.
    /// </summary>
    public GetTopGroupsQuery(DateTime? BeginDate, DateTime? EndDate, DayOfWeek[]? DaysOfWeek, int[]? DaysOfMonth, int DataCount, DateTime? ClientTimestamp,
        CommonReportQuery CommonReportQuery)
        : this(BeginDate, EndDate, DaysOfWeek, null, DataCount, (string?)null, CommonReportQuery) => this.DaysOfMonth = DaysOfMonth;

    public int[]? DaysOfMonth { get; init; }

    public TimeOnlyHoursInterval? HoursOfDay { get; init; }

    public int Offset { get; init; }
}

public record GroupReportResult(ReportGroupType ReportGroupType, string Key, string Name, double TotalHours, string Color, string IconHash);

public record TopGroupsReportResult(GroupReportResult[] GroupReportResults);

public class TopGroupsReports(IActivityReportDatabase activityReportDatabase)
{
    public async Task<TopGroupsReportResult> GetAsync(GetTopGroupsQuery query, CancellationToken cancellationToken = default)
    {
        var activities = await activityReportDatabase.GetActivitiesAsync(query.CommonReportQuery.PublishKeys, query.From, query.To, cancellationToken)
            .ConfigureAwait(false);
        var groups = activities
            .Where(a => query.CommonReportQuery.Counts(a, query.DaysOfWeek, query.MonthsOfYear, query.DaysOfMonth, query.HoursOfDay))
            .GroupBy(a => (a.Group!.ReportGroupType, Key: a.Group.Key ?? a.Group.Name ?? ""))
            .Select(g => new GroupReportResult(g.Key.ReportGroupType, g.Key.Key, g.First().Group!.Name ?? g.Key.Key,
                TimeSpan.FromTicks(g.Sum(a => (Clip(a.EndTime, query) - Clip(a.StartTime, query)).Ticks)).TotalHours,
                query.Color ?? RandomColorGenerator.GetRandomColor(g.Key.Key).ToRgbString(), ReportHelper.CreateKeyHash(g.Key.Key)))
            .Where(g => g.TotalHours > 0)
            .OrderByDescending(g => g.TotalHours)
            .Skip(query.Offset)
            .Take(query.NumberOfGroups)
            .ToArray();
        return new TopGroupsReportResult(groups);
    }

    private static DateTime Clip(DateTime time, GetTopGroupsQuery query) =>
        query.From > time ? query.From.Value : query.To < time ? query.To.Value : time;
}
