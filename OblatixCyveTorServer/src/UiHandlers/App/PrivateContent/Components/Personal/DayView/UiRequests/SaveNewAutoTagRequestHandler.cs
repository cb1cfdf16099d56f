using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <summary>
/// Adds an auto-tag whose rule reads the timeline named to the user's auto-tags; the timeline
/// holding them is made with the first one.
/// </summary>
public class SaveNewAutoTagRequestHandler(
    ITimelineService timelineService,
    ServerAutoTagTimelineService serverAutoTagTimelineService,
    TagEditingUserHelper tagEditingUserHelper) : IRequestHandler<SaveNewAutoTagRequest, Unit>
{
    public async Task<Unit> Handle(SaveNewAutoTagRequest request, CancellationToken cancellationToken)
    {
        var user = await tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // The source timeline is looked up first, so an unknown key fails before an auto-tag
        // timeline is created for the user.
        var source = await timelineService.GetTimelineAsync(request.TimelineKey, cancellationToken).ConfigureAwait(false)
            ?? throw new NotFoundException("Timeline " + request.TimelineKey + " not found");
        // Only a user without an auto-tag timeline gets one created here.
        var timeline = await serverAutoTagTimelineService.GetAutoTagTimelineAsync(user.UserId, Operation.EditContent, cancellationToken).ConfigureAwait(false)
            ?? await serverAutoTagTimelineService.EnsureAutoTagTimelineCreatedForUserAsync(user, cancellationToken).ConfigureAwait(false);
        // A new timeline has no settings, so the list starts empty.
        var settings = timeline.GetAutoTagSettings() ?? AutoTagSettings.Empty;
        // The new auto-tag goes last. Duplicates are kept: saving the same source twice adds two
        // entries.
        settings = settings with { AutoTags = [..settings.AutoTags, request.CreateAutoTag(source)] };
        // The update is built from the whole new settings and the timeline's current properties.
        await timelineService.SetPropertyUpdatesAsync(timeline, AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(settings, timeline.Properties.Values.ToArray()),
            cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
