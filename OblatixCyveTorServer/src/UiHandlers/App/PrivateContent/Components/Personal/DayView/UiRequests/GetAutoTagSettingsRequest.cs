/*
 * Asks the mediator for auto-tag settings, marked with public UI access, with an optional UserId,
 * answered by GetAutoTagSettingsResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.Public)]
public record GetAutoTagSettingsRequest(int? UserId) : IRequest<GetAutoTagSettingsResponse>;
