namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <param name="AutoTagSettings">Null when the JSON was "null".</param>
public record ImportAutoTagSettingsResponse(GetAutoTagSettingsModel? AutoTagSettings);
