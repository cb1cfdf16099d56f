/*
 * Lists the teams a given user may have as primary team, for a caller holding the team-editing
 * permission. It loads the user and throws a validation exception if there is none. It then loads
 * every team, keeps those whose CanBePrimaryTeamForUser accepts the user, and sorts them by name.
 * These are returned together with the user's current primary team id, but only when that team is
 * one of the listed ones.
 */
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

public class GetUserTeamsRequestHandler : IRequestHandler<GetUserTeamsRequest, GetUserTeamsResponse>
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IUserDatabase _userDatabase;
	private readonly TeamDatabase _teamDatabase;

	public GetUserTeamsRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserDatabase userDatabase, TeamDatabase teamDatabase)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userDatabase = userDatabase;
		_teamDatabase = teamDatabase;
	}

	public async Task<GetUserTeamsResponse> Handle(GetUserTeamsRequest request, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
		if(user == null)
		{
			throw new OperationValidationException($"User with ID {request.UserId} not found.");
		}

		var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		var applicableTeams = teams.Where(t => t.CanBePrimaryTeamForUser(request.UserId)).Select(t => new TeamModel(t.TeamId, t.Name)).OrderBy(t => t.Name).ToArray();

		// `!All(id differs)` is true when some listed team has the user's primary team id. For
		// example, a primary team 7 that is missing from the list is returned as null.
		return new GetUserTeamsResponse(applicableTeams, !applicableTeams.All(t => t.TeamId != user.PrimaryTeamId) ? user.PrimaryTeamId : null);
	}
}
