/*
 * Declares the UI request that carries auto-tag settings for import as one JSON string, available
 * under EventProject access.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.EventProject)]
public record ImportAutoTagSettingsRequest(string AutoTagSettingsJson) : IRequest<ImportAutoTagSettingsResponse>;
