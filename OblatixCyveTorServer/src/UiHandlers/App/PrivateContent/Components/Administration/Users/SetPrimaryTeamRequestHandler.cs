/*
 * Sets a user's primary team after the team-editing permission check and a chain of checks. Any
 * failing check ends the request quietly with Unit rather than an error. These checks cover a
 * missing user, an unchanged team, the acting user not being allowed SetPrimaryTeam on that user,
 * and a target team that doesn't exist or can't be primary for the user.
 */
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

public class SetPrimaryTeamRequestHandler : IRequestHandler<SetPrimaryTeamRequest, Shared.Unit>
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IUserAccessor _userAccessor;
	private readonly IUserService _userService;
	private readonly IUserDatabase _userDatabase;
	private readonly TeamDatabase _teamDatabase;

	public SetPrimaryTeamRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserService userService, IUserDatabase userDatabase, TeamDatabase teamDatabase)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userAccessor = userAccessor;
		_userService = userService;
		_userDatabase = userDatabase;
		_teamDatabase = teamDatabase;
	}

	public async Task<Shared.Unit> Handle(SetPrimaryTeamRequest request, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);

		// Equal ids return early, including when both are null, so no write happens.
		if(user == null || user.PrimaryTeamId == request.TeamId)
		{
			return Shared.Unit.Value;
		}

		// The permission is checked for the acting user, taken from the user accessor, against the
		// target user.
		var isAllowed = await _userService.CheckAllowedOperationsAsync(user, _userAccessor.User.UserId, ServerUserOperation.SetPrimaryTeam, cancellationToken).ConfigureAwait(false);
		if(!isAllowed)
		{
			return Shared.Unit.Value;
		}

		if(request.TeamId != null)
		{
			var requestTeam = await _teamDatabase.GetAsync(request.TeamId.Value, cancellationToken).ConfigureAwait(false);
			// Comparing with `!= true` treats a missing team, where the result is null, the same
			// as a refusal.
			if(requestTeam?.CanBePrimaryTeamForUser(request.UserId) != true)
			{
				return Shared.Unit.Value;
			}
		}

		// This is also reached when TeamId is null, in which case the team lookup is skipped and
		// null is passed on.
		await _userService.SetPrimaryTeamAsync(request.UserId, request.TeamId, cancellationToken).ConfigureAwait(false);
		return Shared.Unit.Value;
	}
}
