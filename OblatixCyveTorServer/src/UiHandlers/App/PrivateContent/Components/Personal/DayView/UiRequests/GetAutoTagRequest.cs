using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <summary>
/// Posted as ui-request/GetAutoTagRequest; needs a signed-in user, and device-token sign-ins are
/// refused.
/// </summary>
[UiRequest(UiRequestAccess.NormalUser)]
public record GetAutoTagRequest(int? UserId, string AutoTagId) : IRequest<GetAutoTagResponse>;

/// <param name="OtherAutoTagNames">The names of the user's other auto-tags.</param>
public record GetAutoTagResponse(GetAutoTagSettingsAutoTagModel? AutoTag, string[] OtherAutoTagNames);
