/*
 * Request for logged-in UI users to set a user's primary team. A null TeamId skips the team check
 * in the handler.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

[UiRequest(UiRequestAccess.LoggedInUiUser)]
public record SetPrimaryTeamRequest(int UserId, int? TeamId) : IRequest<Shared.Unit>;
