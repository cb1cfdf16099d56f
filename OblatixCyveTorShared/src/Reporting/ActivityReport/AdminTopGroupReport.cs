using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// A group of one type and key over all timelines, with the time spent in it.
/// </summary>
public record TopGroup(ReportGroupType ReportGroupType, string Key, string Name, string Color, bool HasIcon, TimeSpanSeconds TotalTime, int CommonId);

/// <summary>
/// The groups of the types given whose key or name contains <see cref="Filter" /> (all when null or empty).
/// </summary>
public record AdminTopGroupQuery(IReadOnlySet<ReportGroupType> ReportGroupTypes, string? Filter);

/// <summary>
/// The groups of every timeline, most time first, as the administrator sees them.
/// </summary>
public class AdminTopGroupReport(ITimelineService timelineService, IActivityReportDatabase activityReportDatabase)
{
    public async IAsyncEnumerable<TopGroup> GetAsync(AdminTopGroupQuery query, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var publishKeys = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Select(t => t.PublishKey).ToArray();
        var activities = await activityReportDatabase.GetActivitiesAsync(publishKeys, null, null, cancellationToken).ConfigureAwait(false);
        var groups = activities
            .Where(a => a.Group != null && query.ReportGroupTypes.Contains(a.Group.ReportGroupType))
            .GroupBy(a => (a.Group!.ReportGroupType, Key: a.Group.Key ?? a.Group.Name ?? ""))
            .Select(g => new TopGroup(g.Key.ReportGroupType, g.Key.Key, g.First().Group!.Name ?? g.Key.Key,
                "#" + (RandomColorGenerator.GetRandomColor(g.Key.Key) & 0xffffff).ToString("x6"), false,
                g.Sum(a => (TimeSpanSeconds)(a.EndTime - a.StartTime)), new ActivityReportCommonKey(g.Key.ReportGroupType, g.Key.Key).CommonGroupId))
            .Where(g => string.IsNullOrEmpty(query.Filter) || g.Key.Contains(query.Filter, StringComparison.OrdinalIgnoreCase)
                        || g.Name.Contains(query.Filter, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(g => g.TotalTime);
        foreach (var group in groups)
        {
            yield return group;
        }
    }
}
