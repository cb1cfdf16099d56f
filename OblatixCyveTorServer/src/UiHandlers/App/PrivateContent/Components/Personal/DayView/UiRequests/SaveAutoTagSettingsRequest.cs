/*
 * Overwrites the auto tag settings of the user's auto tag timeline with the settings model sent
 * from the UI. The target user is resolved from the optional UserId and the timeline is loaded for
 * the EditContent operation. The model is then converted and written as one property update, built
 * alongside the timeline's current property values.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.NormalUser)]
public record SaveAutoTagSettingsRequest(AutoTagSettingsModel AutoTagSettings, int? UserId)
    : IRequest<Shared.Unit>;

public class SaveAutoTagSettingsRequestHandler : IRequestHandler<SaveAutoTagSettingsRequest, Shared.Unit>
{
    private readonly ITimelineService _timelineService;
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper;

    public SaveAutoTagSettingsRequestHandler(
        ITimelineService timelineService,
        ServerAutoTagTimelineService serverAutoTagTimelineService,
        TagEditingUserHelper tagEditingUserHelper)
    {
        _timelineService = timelineService;
        _serverAutoTagTimelineService = serverAutoTagTimelineService;
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    /// <summary>
    /// Returns Shared.Unit.Value whether or not anything was saved, so callers cannot tell the two
    /// outcomes apart from the result.
    /// </summary>
    public async Task<Shared.Unit> Handle(SaveAutoTagSettingsRequest request, CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);

        var timeline = await _serverAutoTagTimelineService.GetAutoTagTimelineAsync(user.UserId, Operation.EditContent, cancellationToken).ConfigureAwait(false);
        // When the user has no auto tag timeline the request still succeeds, but nothing is saved
        // and no error reaches the caller.
        if (timeline == null)
        {
            return Shared.Unit.Value;
        }

        var settings = request.AutoTagSettings.CreateAutoTagSettings();
        var properties = timeline.Properties.Values.ToArray();

        await _timelineService.SetPropertyUpdatesAsync(timeline, AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(settings, properties), cancellationToken).ConfigureAwait(false);

        return Shared.Unit.Value;
    }
}
