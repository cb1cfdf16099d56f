using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <param name="AutoTagSettings">Null when the user has no auto-tags yet.</param>
public record GetAutoTagSettingsResponse(GetAutoTagSettingsModel? AutoTagSettings);

/// <summary>
/// Answers with the user's auto-tag settings, with display texts taken from the translation.
/// </summary>
public class GetAutoTagSettingsRequestHandler(
    TranslationService translationService,
    GlobalAppSettings globalAppSettings,
    ServerAutoTagTimelineService serverAutoTagTimelineService,
    TagEditingUserHelper tagEditingUserHelper) : IRequestHandler<GetAutoTagSettingsRequest, GetAutoTagSettingsResponse>
{
    public async Task<GetAutoTagSettingsResponse> Handle(GetAutoTagSettingsRequest request, CancellationToken cancellationToken)
    {
        var user = await tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // Read under Operation.ViewTimelines. A user without an auto-tag timeline, or whose
        // timeline has no settings, gets a null model rather than an error.
        var timeline = await serverAutoTagTimelineService.GetAutoTagTimelineAsync(user.UserId, Operation.ViewTimelines, cancellationToken).ConfigureAwait(false);
        var settings = timeline?.GetAutoTagSettings();
        if (settings == null)
        {
            return new GetAutoTagSettingsResponse(null);
        }

        // The translation is fetched only when there is something to show, and in the global
        // display language rather than a per-user one.
        var translation = await translationService.GetTranslationWithoutInvoice(globalAppSettings.GetSnapshot().GetDisplayLanguage(), cancellationToken).ConfigureAwait(false);
        return new GetAutoTagSettingsResponse(GetAutoTagSettingsModel.Create(settings, translation));
    }
}
