using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.TopGroups;

/// <summary>
/// A top group with its share, in percent, of the time in all groups of the report.
/// </summary>
public record TopGroupsReportItem(string Name, double TotalHours, double Percentage);

/// <summary>
/// The top groups over whole days, from the timelines of a team or users that the caller may read.
/// </summary>
public class TopGroupsReportService(AnalyticsService analyticsService, TopGroupsReports topGroupsReports)
{
    public async Task<TopGroupsReportItem[]> GetReportAsync(ReportGroupType[] reportGroupTypes, int? teamId, string[]? userIds, DateOnly from, DateOnly to,
        DayOfWeek[]? daysOfWeek, TimeOnlyHoursInterval? hoursOfDay, int offset, int count, string? color, CancellationToken cancellationToken)
    {
        var commonQuery = await analyticsService.CreateReportQueryAsync(reportGroupTypes, teamId, userIds, cancellationToken).ConfigureAwait(false);
        var query = new GetTopGroupsQuery(from.ToDate(), to.AddDays(1).ToDate(), daysOfWeek, null, int.MaxValue, color, commonQuery) { HoursOfDay = hoursOfDay };
        var groups = (await topGroupsReports.GetAsync(query, cancellationToken).ConfigureAwait(false)).GroupReportResults;
        var total = groups.Sum(g => g.TotalHours);
        return groups.Skip(offset).Take(count).Select(g => new TopGroupsReportItem(g.Name, g.TotalHours, g.TotalHours * 100 / total)).ToArray();
    }
}
