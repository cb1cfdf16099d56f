/*
 * Copies one day's auto-tag activities into a user's server tag timeline within the request
 * itself. The handler resolves the user allowed for tag editing and reads the auto-tag timeline's
 * activities between the day's shifted start and end. It converts each activity to a tag entry,
 * makes sure the user's tag timeline exists and saves the entries with the requested tag mode. It
 * is the single-day, awaited counterpart of the range transfer, with no background task and no
 * duplicate-task check.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.ProxyAndImpersonation)]
public record TransferAutoTagsToTagsRequest(DateOnly Date, int? UserId, string TagMode, string TimelineKey) : IRequest<Unit>;
	
public class TransferAutoTagsToTagsRequestHandler : IRequestHandler<TransferAutoTagsToTagsRequest, Unit>
{
    private readonly TagService _tagService;
    private readonly AutoTagActivityReader _autoTagActivityReader;
    private readonly ITimelineService _timelineService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagEditingUserHelper _tagEditingUserHelper;
    private readonly IUserAccessor _userAccessor;

    public TransferAutoTagsToTagsRequestHandler(TagService tagService, AutoTagActivityReader autoTagActivityReader, ITimelineService timelineService, GlobalAppSettings globalAppSettings, ServerTagTimelineService serverTagTimelineService, TagEditingUserHelper tagEditingUserHelper, IUserAccessor userAccessor)
    {
        _tagService = tagService;
        _autoTagActivityReader = autoTagActivityReader;
        _timelineService = timelineService;
        _globalAppSettings = globalAppSettings;
        _serverTagTimelineService = serverTagTimelineService;
        _tagEditingUserHelper = tagEditingUserHelper;
        _userAccessor = userAccessor;
    }
    
    public async Task<Unit> Handle(TransferAutoTagsToTagsRequest request, CancellationToken cancellationToken)
    {
	    var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
	    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
	    // A missing timeline throws NotFoundException before any activities are read.
	    var autoTagTimeline = await _timelineService.GetTimelineAsync(request.TimelineKey, cancellationToken).ConfigureAwait(false)
	                          ?? throw new NotFoundException("Timeline " + request.TimelineKey + " not found");
	    var activities = await _autoTagActivityReader.GetActivitiesAsync(autoTagTimeline, request.Date.RealDayStartTime(dayStartShift), request.Date.RealDayEndTime(dayStartShift), null, cancellationToken).ConfigureAwait(false);
	    // Materialized into an array; each entry has no id, keeps name and notes, and its interval
	    // is null when CreateValidOrNull does not accept the start and end.
	    var activitiesToSave = activities.Select(a => new TagActivityToSave(null, a.Name, a.Notes, ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime)))
		    .ToArray();
	    
	    
	    var tagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken).ConfigureAwait(false);
	    // Parsed after the reads and the timeline creation, so an unknown mode name throws only
	    // after the user's tag timeline may already have been created.
	    var mode = Enum.Parse<TagMode>(request.TagMode, true);
	    // The save result is discarded; the editor argument is null when users edit their own tags
	    // and the target's username otherwise.
	    await _tagService.SaveAsync(tagTimeline, activitiesToSave, mode, (user.UserId == _userAccessor.User.UserId) ? null : user.Username, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
