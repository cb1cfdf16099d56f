using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

[UiRequest]
public record GetUserTeamsRequest(int UserId) : IRequest<GetUserTeamsResponse>;

/// <summary>
/// The teams the user may take as primary team, and the current one among them (else null).
/// </summary>
public record GetUserTeamsResponse(TeamModel[] Teams, int? PrimaryTeamId);

public record TeamModel(int TeamId, string Name);
