using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;

public record GetLastActiveTimeQuery(GroupByUnit GroupBy, CommonReportQuery CommonReportQuery);

/// <param name="GroupId">"" for all, the user id, or "userId;environmentId" for a device.</param>
public record GetLastActiveTimeGroup(string GroupId, DateTime? FirstActiveTime, DateTime? LastActiveTime);

/// <summary>
/// The first and last local time of activity of the query's types, per group of timelines.
/// </summary>
public class LastActiveTimeReport(IActivityReportDatabase activityReportDatabase)
{
    public async Task<GetLastActiveTimeGroup[]> GetAsync(GetLastActiveTimeQuery query, CancellationToken cancellationToken = default)
    {
        var common = query.CommonReportQuery;
        var bounds = await activityReportDatabase.GetActivityBoundsAsync(common.PublishKeys, common.ReportGroupTypes, cancellationToken).ConfigureAwait(false);
        return common.Timelines
            .Where(t => bounds.ContainsKey(t.PublishKey))
            .GroupBy(t => query.GroupBy switch
            {
                GroupByUnit.User => t.Owner.UserId.ToString(),
                GroupByUnit.Device => $"{t.Owner.UserId};{t.EnvironmentId}",
                _ => "",
            })
            .Select(g => new GetLastActiveTimeGroup(g.Key, g.Min(t => bounds[t.PublishKey].First), g.Max(t => bounds[t.PublishKey].Last)))
            .ToArray();
    }
}
