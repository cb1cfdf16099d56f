/*
 * Loads a single auto tag from the requesting user's auto-tag timeline settings, for editing. The
 * handler resolves the user, then their timeline, then its settings, and fails if the timeline or
 * the settings are missing. It builds the tag model with the tag's array position and a
 * translation in the configured display language. It also returns the distinct names of every
 * other tag in the settings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetAutoTagRequestHandler : IRequestHandler<GetAutoTagRequest, GetAutoTagResponse>
{
    private readonly TranslationService                 _translationService;
    private readonly GlobalAppSettings                  _globalAppSettings;
    private readonly ServerAutoTagTimelineService              _serverAutoTagTimelineService;
    private readonly TagEditingUserHelper                       _tagEditingUserHelper;
    public GetAutoTagRequestHandler(TranslationService                 translationService,
                                    GlobalAppSettings                  globalAppSettings,
                                    ServerAutoTagTimelineService              serverAutoTagTimelineService,
                                    TagEditingUserHelper              tagEditingUserHelper)
    {
        _translationService                 = translationService;
        _globalAppSettings                  = globalAppSettings;
        _serverAutoTagTimelineService              = serverAutoTagTimelineService;
        _tagEditingUserHelper               = tagEditingUserHelper;
    }

    public async Task<GetAutoTagResponse> Handle(GetAutoTagRequest request, CancellationToken cancellationToken)
    {
        // The helper's returned user supplies the UserId and Username used below, which may differ
        // from the raw request.UserId.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);

        // The timeline is requested with Operation.EditContent, and a null result becomes an
        // exception rather than an empty response.
        var timeline = await _serverAutoTagTimelineService.GetAutoTagTimelineAsync(user.UserId, Operation.EditContent, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("AutoTag timeline not found for user " + user.Username);
        var autoTagSettings = timeline.GetAutoTagSettings()
                          ?? throw new InvalidOperationException("AutoTag settings not found for timeline " + timeline.TimelineKey);

        // SingleOrDefault throws if two tags share the requested Id. An unknown Id yields null and
        // takes the empty-response path below.
        var autoTag = autoTagSettings.AutoTags.SingleOrDefault(a => a.Id == request.AutoTagId);
        if (autoTag == null)
        {
            return new GetAutoTagResponse(null, Array.Empty<string>());
        }

        // The index is the tag's position in the original AutoTags array. For example, with tags
        // [id1 "Work", id2 "Home", id3 "Work"] and id2 requested, the index is 1.
        var index = Array.IndexOf(autoTagSettings.AutoTags, autoTag);
        var translation = await _translationService.GetTranslationWithoutInvoice(_globalAppSettings.GetSnapshot().GetDisplayLanguage(), cancellationToken);

        // The second argument excludes the requested tag by Id and removes duplicate names. In the
        // same example, it gives ["Work"].
        return new GetAutoTagResponse(GetAutoTagSettingsAutoTagModel.Create(autoTag, index, translation),
                                      autoTagSettings.AutoTags.Where(a => a.Id != request.AutoTagId).Select(a => a.Name).Distinct().ToArray());
    }
}
