using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Timelines.Filtering;

/// <summary>
/// Timelines of a team's members, of a user, of an environment; what is set narrows it.
/// </summary>
public record TimelineFilter
{
    public TimelineFilter(int? teamId = null, int? userId = null, string? environmentId = null)
    {
        TeamId = teamId;
        UserId = userId;
        EnvironmentId = environmentId;
    }

    public int? TeamId { get; }

    public int? UserId { get; }

    public string? EnvironmentId { get; }
}

/// <summary>
/// Builds the test of which timelines a report reads: those the current user may reach with the
/// operation that match any of the filters. No filters (null) means all; an empty set means none.
/// </summary>
public class TimelineFilterFuncFactory(TeamDatabase teamDatabase, IUserDatabase userDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor)
{
    public async Task<Func<Timeline, bool>> CreateAsync(Operation? operation, IReadOnlySet<TimelineFilter>? filters, bool checkPrimaryTeamOnly,
        CancellationToken cancellationToken)
    {
        var userId = UserContext.Current?.UserId;
        var mayReachAll = operation == null || authorizationTokenAccessor.Token.IsAuthorized(operation.Value);
        var matches = await CreateForTimelineFiltersAsync(filters, checkPrimaryTeamOnly, cancellationToken).ConfigureAwait(false);
        return t => (mayReachAll || t.OwnerId == userId) && matches(t);
    }

    /// <param name="checkPrimaryTeamOnly">A team filter matches only the users whose primary team it is.</param>
    public async Task<Func<Timeline, bool>> CreateForTimelineFiltersAsync(IReadOnlySet<TimelineFilter>? filters, bool checkPrimaryTeamOnly,
        CancellationToken cancellationToken)
    {
        if (filters == null)
        {
            return _ => true;
        }

        var users = checkPrimaryTeamOnly ? await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) : [];
        var teamUsers = new Dictionary<int, HashSet<int>>();
        foreach (var teamId in filters.Where(f => f.TeamId != null).Select(f => f.TeamId!.Value).Distinct())
        {
            teamUsers[teamId] = checkPrimaryTeamOnly
                ? users.Where(u => u.PrimaryTeamId == teamId).Select(u => u.UserId).ToHashSet()
                : ((await teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false))?.Members ?? []).Select(m => m.UserId).ToHashSet();
        }

        return t => filters.Any(f =>
            (f.TeamId == null || teamUsers[f.TeamId.Value].Contains(t.OwnerId))
            && (f.UserId == null || f.UserId == t.OwnerId)
            && (f.EnvironmentId == null || f.EnvironmentId == t.EnvironmentId));
    }
}
