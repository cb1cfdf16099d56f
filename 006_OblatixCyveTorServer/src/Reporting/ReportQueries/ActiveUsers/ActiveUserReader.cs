using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;

/// <summary>
/// The dates from <see cref="From" /> through <see cref="To" />, of the users given (all when null) and the timelines the
/// filter lets through.
/// </summary>
public record ActiveUserQuery(DateOnly From, DateOnly To, int[]? UserIds, Func<Timeline, bool> TimelineFilter);

/// <summary>
/// The users with an activity on a timeline of theirs in the query's dates.
/// </summary>
public class ActiveUserReader(ITimelineService timelineService, IActivityReportDatabase activityReportDatabase, IUserDatabase userDatabase)
{
    public async IAsyncEnumerable<ServerUser> GetActiveUsersAsync(ActiveUserQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var timelines = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => query.TimelineFilter(t) && (query.UserIds == null || query.UserIds.Contains(t.OwnerId))).ToArray();
        var activities = await activityReportDatabase.GetActivitiesAsync(timelines.Select(t => t.PublishKey).ToArray(), query.From.ToDate(),
            query.To.ToDate().AddDays(1), cancellationToken).ConfigureAwait(false);
        var ownerIds = activities.Select(a => a.OwnerId).Distinct().ToArray();
        foreach (var user in ownerIds.Length == 0 ? [] : await userDatabase.GetUsersAsync(cancellationToken, ownerIds).ConfigureAwait(false))
        {
            yield return user;
        }
    }
}
