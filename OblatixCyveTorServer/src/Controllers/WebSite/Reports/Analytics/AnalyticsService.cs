using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Builds the report queries of the analytics: the group types that make active time and the timelines the caller may
/// read for a team or users.
/// </summary>
public class AnalyticsService(ITimelineService timelineService, ControllerTimelineFilterFactory controllerTimelineFilterFactory)
{
    /// <summary>
    /// Time in applications and on web sites is active time at the computer.
    /// </summary>
    public ReportGroupType[] GetActiveTimeReportGroupTypes() => [.. DayWorkSummaryCalculator.ActiveTimeReportGroupTypes];

    public Task<CommonReportQuery> CreateReportQueryAsync(ReportGroupType reportGroupType, int? teamId = null, string[]? userIds = null,
        CancellationToken cancellationToken = default, bool checkPrimaryTeamOnly = false) =>
        CreateReportQueryAsync([reportGroupType], teamId, userIds, cancellationToken, checkPrimaryTeamOnly);

    public async Task<CommonReportQuery> CreateReportQueryAsync(IEnumerable<ReportGroupType> reportGroupTypes, int? teamId = null, string[]? userIds = null,
        CancellationToken cancellationToken = default, bool checkPrimaryTeamOnly = false)
    {
        var filter = await controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, checkPrimaryTeamOnly, cancellationToken)
            .ConfigureAwait(false);
        var timelines = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(filter)
            .Select(t => new ReportTimeline(t.PublishKey, new TimelineUser(t.OwnerId), t.EnvironmentId)).ToArray();
        return new CommonReportQuery(reportGroupTypes.ToArray(), timelines);
    }

    public GetLastActiveTimeQuery CreateGetLastActiveTimeQuery(GroupByUnit groupBy, CommonReportQuery query) => new(groupBy, query);

    /// <summary>
    /// "1,2" or "Monday,Tuesday"; null or empty means every day.
    /// </summary>
    public static DayOfWeek[]? ParseDaysOfWeek(string? daysOfWeek) =>
        string.IsNullOrWhiteSpace(daysOfWeek)
            ? null
            : daysOfWeek.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(d => Enum.Parse<DayOfWeek>(d, true)).ToArray();

    /// <summary>
    /// "8-17" is the hours from 8:00 to 17:00; null or empty means the whole day.
    /// </summary>
    public static TimeOnlyHoursInterval? ParseHoursOfDay(string? hoursOfDay)
    {
        if (string.IsNullOrWhiteSpace(hoursOfDay))
        {
            return null;
        }

        var hours = hoursOfDay.Split('-', StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
        return new TimeOnlyHoursInterval(new TimeOnlyHours(hours[0]), new TimeOnlyHours(hours[1]));
    }
}
