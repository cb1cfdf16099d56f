using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;

/// <param name="ReportGroupTypes">The kinds of activity that count; null counts active time (applications and web sites).</param>
/// <param name="Filter">The timelines read; null reads all.</param>
public record ActiveUserQuery(DateOnly From, DateOnly To, IReadOnlySet<ReportGroupType>? ReportGroupTypes, Func<Timeline, bool>? Filter);

/// <summary>
/// The users with activity from the first to the last shifted day of the query in a timeline the filter lets through.
/// </summary>
public class ActiveUserReader(
    ITimelineService timelineService,
    IActivityReportDatabase activityReportDatabase,
    IUserDatabase userDatabase,
    GlobalAppSettings globalAppSettings)
{
    public async IAsyncEnumerable<ServerUser> GetActiveUsersAsync(ActiveUserQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var shift = globalAppSettings.GetSnapshot().GetDayStartShift();
        var types = query.ReportGroupTypes ?? DayWorkSummaryCalculator.ActiveTimeReportGroupTypes.ToHashSet();
        var timelines = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(query.Filter ?? (_ => true)).ToArray();
        var activities = await activityReportDatabase.GetActivitiesAsync(timelines.Select(t => t.PublishKey).ToArray(), query.From.RealDayStartTime(shift),
            query.To.RealDayEndTime(shift), cancellationToken).ConfigureAwait(false);
        var activeUserIds = activities.Where(a => a.Group != null && types.Contains(a.Group.ReportGroupType)).Select(a => a.OwnerId).ToHashSet();
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            if (activeUserIds.Contains(user.UserId))
            {
                yield return user;
            }
        }
    }
}
