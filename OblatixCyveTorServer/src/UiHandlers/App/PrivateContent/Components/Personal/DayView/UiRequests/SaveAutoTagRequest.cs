/*
 * Replaces one existing auto tag, matched by Id, inside the auto tag settings of the user's auto
 * tag timeline and saves the settings back. The user comes from TagEditingUserHelper using the
 * optional UserId, and the timeline is fetched for the EditContent operation. The edited tag
 * overwrites the old one in place, so the list keeps its order. A missing timeline or missing
 * settings raises InvalidOperationException and an unknown Id raises NotFoundException, so nothing
 * is written in those cases.
 */
using System.Reactive;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.NormalUser)]
public record SaveAutoTagRequest(SaveAutoTagSettingsAutoTagModel AutoTag, int? UserId)
    : IRequest<Unit>;

public class SaveAutoTagRequestHandler : IRequestHandler<SaveAutoTagRequest, Unit>
{
    private readonly ITimelineService _timelineService;
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper;

    public SaveAutoTagRequestHandler(
        ITimelineService timelineService,
        ServerAutoTagTimelineService serverAutoTagTimelineService,
        TagEditingUserHelper tagEditingUserHelper)
    {
        _timelineService = timelineService;
        _serverAutoTagTimelineService = serverAutoTagTimelineService;
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    public async Task<Unit> Handle(SaveAutoTagRequest request, CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);

        var timeline = await _serverAutoTagTimelineService.GetAutoTagTimelineAsync(user.UserId, Operation.EditContent, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("AutoTag timeline not found for user " + user.Username);

        var autoTagSettings = timeline.GetAutoTagSettings()
                              ?? throw new InvalidOperationException("AutoTag settings not found for timeline " + timeline.TimelineKey);

        var autoTag = request.AutoTag.CreateAutoTag();

        // FindIndex returns the first match or -1; for AutoTags [A, B, C] an edited B yields 1 and
        // the array becomes [A, B', C].
        var indexOfOldAutoTag = Array.FindIndex(autoTagSettings.AutoTags, a => a.Id == autoTag.Id);
        if (indexOfOldAutoTag < 0)
        {
            throw new Shared.NotFoundException("AutoTag " + autoTag.Id + " not found for timeline " + timeline.TimelineKey);
        }

        autoTagSettings.AutoTags[indexOfOldAutoTag] = autoTag;

        // The timeline's current property values are passed with the settings so the helper can
        // build the property update against them.
        var properties = timeline.Properties.Values.ToArray();

        await _timelineService.SetPropertyUpdatesAsync(timeline, AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(autoTagSettings, properties), cancellationToken).ConfigureAwait(false);

        return Unit.Default;
    }
}
