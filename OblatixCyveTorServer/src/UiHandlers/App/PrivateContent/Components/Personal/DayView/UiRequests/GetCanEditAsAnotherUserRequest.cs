using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <summary>
/// Has no fields, but the body must still be a JSON object such as {}: an empty body fails to
/// deserialize and a null body is rejected.
/// </summary>
[UiRequest(UiRequestAccess.NormalUser)]
public record GetCanEditAsAnotherUserRequest : IRequest<GetCanEditAsAnotherUserResponse>;

public record GetCanEditAsAnotherUserResponse(bool CanEditAsAnotherUser);
