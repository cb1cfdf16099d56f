using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared;

/// <summary>
/// Provides functions to create timeline filters from HTTP controller context.
/// </summary>
public class ControllerTimelineFilterFactory
{
    private readonly IUserAccessor _userAccessor;
    private readonly TimelineFilterFuncFactory _timelineFilterFactory;

    /// <summary>
    /// An instance of <see cref="ControllerTimelineFilterFactory" />.
    /// </summary>
    /// <param name="userAccessor">An instance of <see cref="IUserAccessor" />.</param>
    /// <param name="timelineFilterFuncFactory">An instance of <see cref="TimelineFilterFuncFactory" />.</param>
    public ControllerTimelineFilterFactory(IUserAccessor userAccessor,
        TimelineFilterFuncFactory timelineFilterFuncFactory)
    {
        _userAccessor = userAccessor;
        _timelineFilterFactory = timelineFilterFuncFactory;
    }

    /// <summary>
    /// Creates an instance of a timeline filter function.
    /// </summary>
    /// <param name="operation">Required operation to give access.</param>
    /// <param name="teamId">An identifier of a team.</param>
    /// <param name="userIds">The identifier or name of the user. Can be either a string of username, user id or for the currently logged on user, 0.</param>
    /// <param name="checkPrimaryTeamOnly">True if to check just primary team, false otherwise.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>An instance of <see cref="Func{Timeline, Boolean}" />.</returns>
    public async Task<Func<Timeline, bool>> CreateTimelineFilterAsync(Operation? operation = Operation.ViewTimelines,
        int? teamId = null,
        string[]? userIds = null,
        bool checkPrimaryTeamOnly = false,
        CancellationToken cancellationToken = default)
    {
        // A null result means no team or user restriction; only the operation and team checks in
        // the filter func factory apply.
        var teamUserFilters = CreateTimelineFilters(teamId, userIds);
        return await _timelineFilterFactory.CreateAsync(operation, teamUserFilters, checkPrimaryTeamOnly, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Creates an instance of a hash set of timeline filters.
    /// </summary>
    /// <param name="teamId">An identifier of team to filter for.</param>
    /// <param name="userIds">An identifier of user to filter for.</param>
    /// <returns>An instance of <see cref="HashSet{TimelineFilter}" />.</returns>
    public IReadOnlySet<TimelineFilter>? CreateTimelineFilters(int? teamId = null, string[]? userIds = null)
    {
        // An empty array counts the same as null, so an empty user list with a team still returns
        // the whole-team filter.
        var hasUserIds = userIds != null && userIds.Any();
        if (teamId == null && !hasUserIds)
        {
            // Null rather than an empty set, so callers can tell "no restriction requested" apart
            // from "restrict to nothing".
            return null;
        }

        var teamUserFilters = new HashSet<TimelineFilter>();
        if (teamId != null && !hasUserIds)
        {
            // All users in team.
            teamUserFilters.Add(new TimelineFilter(teamId, null, null));
            return teamUserFilters;
        }

        // Reaching here means userIds is non-empty; teamId may still be null, in which case each
        // filter matches by user alone.
        foreach (var user in userIds!)
        {
            // Only the exact string "0" selects the signed-in user; any other value goes to
            // TeamMember.Parse, which may throw on bad input.
            if (user == "0")
            {
                // Current user is requested in all environments he's logged in.
                // Filter timelines just by current user ID.
                teamUserFilters.Add(new TimelineFilter(teamId, _userAccessor.User.UserId, null));
            }
            else
            {
                // Filter timelines either by team + user or just by user
                var teamMember = TeamMember.Parse(user);
                // The set removes duplicates only if TimelineFilter has value equality; repeated
                // user ids otherwise add separate entries.
                teamUserFilters.Add(new TimelineFilter(teamId, teamMember.UserId, teamMember.EnvironmentId));
            }
        }

        return teamUserFilters;
    }
}
