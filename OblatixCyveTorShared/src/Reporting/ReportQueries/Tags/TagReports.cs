using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// How a tag's time is split into columns: by week (from Monday) or by month.
/// </summary>
public enum TagReportTotalBy
{
    ByWeekForWeekInterval,
    ByMonthForMonthlyInterval,
}

/// <summary>
/// The tagged time from the day <see cref="From" /> through the day <see cref="To" />.
/// </summary>
public record GetTagsQuery(DateTime From, DateTime To, DayOfWeek[]? DaysOfWeek, int[]? MonthsOfYear, int[]? DaysOfMonth, TagReportTotalBy TotalBy,
    TimeOnlyHoursInterval? HoursOfDay, CommonReportQuery CommonReportQuery);

public record TagReportRow(string Key);

/// <summary>
/// One row a tag combination; <see cref="TotalSeconds" />[row][column] its seconds in each week or month.
/// </summary>
public record TagReportResult(TagReportRow[] Rows, long[][] TotalSeconds);

public class TagReports(IActivityReportDatabase activityReportDatabase)
{
    public async Task<TagReportResult> GetAsync(GetTagsQuery query, CancellationToken cancellationToken = default)
    {
        var from = query.From.Date;
        var to = query.To.Date.AddDays(1);
        var activities = (await activityReportDatabase.GetActivitiesAsync(query.CommonReportQuery.PublishKeys, from, to, cancellationToken).ConfigureAwait(false))
            .Where(a => query.CommonReportQuery.Counts(a, query.DaysOfWeek, query.MonthsOfYear, query.DaysOfMonth, query.HoursOfDay))
            .ToArray();
        var columns = activities.Select(a => Column(a.StartTime, query.TotalBy)).Distinct().Order().ToList();
        var rows = activities.GroupBy(a => a.Group!.Name ?? a.Group.Key ?? "").OrderBy(g => g.Key).ToArray();
        return new TagReportResult(
            rows.Select(r => new TagReportRow(r.Key)).ToArray(),
            rows.Select(r =>
            {
                var seconds = new long[columns.Count];
                foreach (var a in r)
                {
                    seconds[columns.IndexOf(Column(a.StartTime, query.TotalBy))] += (long)((a.EndTime < to ? a.EndTime : to) - (a.StartTime > from ? a.StartTime : from)).TotalSeconds;
                }

                return seconds;
            }).ToArray());
    }

    private static DateTime Column(DateTime time, TagReportTotalBy totalBy) => totalBy == TagReportTotalBy.ByMonthForMonthlyInterval
        ? new DateTime(time.Year, time.Month, 1)
        : DateOnly.FromDateTime(time).WeekStart(DayOfWeek.Monday).ToDateTime(TimeOnly.MinValue);
}
