/*
 * Copies auto-tag activities into a user's server tag timeline across a range of dates, as a
 * background task. The request handler resolves the target user and parses the tag mode, then
 * hands the work to a long-running task runner under a key built from the target user's id. When
 * the runner throws TaskAlreadyRunningException, the request fails with a validation error. The
 * service reads the auto-tag timeline once, then walks each date. For each date it reads that
 * day's activities and saves them to the tag timeline, carrying the updated timeline returned by
 * one day's save into the next.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class TransferAutoTagsToTagsForRangeService
{
	private readonly TagService _tagService;
	private readonly AutoTagActivityReader _autoTagActivityReader;
	private readonly ITimelineService _timelineService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly IUserAccessor _userAccessor;
	
	public TransferAutoTagsToTagsForRangeService(
		TagService tagService,
		AutoTagActivityReader autoTagActivityReader,
		ITimelineService timelineService,
		GlobalAppSettings globalAppSettings,
		ServerTagTimelineService serverTagTimelineService,
		IUserAccessor userAccessor)
	{
		_tagService = tagService;
		_autoTagActivityReader = autoTagActivityReader;
		_timelineService = timelineService;
		_globalAppSettings = globalAppSettings;
		_serverTagTimelineService = serverTagTimelineService;
		_userAccessor = userAccessor;
	}
	
	public async Task TransferAutoTagsToTagsAsync(DateOnly from, DateOnly to, Shared.Users.ServerUser user, TagMode tagMode, string timelineKey, CancellationToken cancellationToken)
	{
		// Fails before any day is touched when the timeline key matches nothing.
		var autoTagTimeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
		      ?? throw new NotFoundException("Timeline " + timelineKey + " not found");
		
		// The day start shift is read once from a settings snapshot, so every day in the range
		// uses the same shift.
		var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
		// Ensured once up front; each save below returns an updated timeline, which replaces this
		// one.
		Timeline tagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken).ConfigureAwait(false);
		
		// Days are saved one after another, each awaited, so a failure or cancellation partway
		// through leaves the earlier days already saved.
		foreach (var date in from.Through(to))
		{
			// Reads only the activities between this day's start and end times as moved by the
			// shift.
			var activities = await _autoTagActivityReader.GetActivitiesAsync(autoTagTimeline, date.RealDayStartTime(dayStartShift), date.RealDayEndTime(dayStartShift), null, cancellationToken).ConfigureAwait(false);
			// Each activity becomes a tag entry with no id, keeping its name and notes;
			// CreateValidOrNull may yield a null interval. The sequence is lazy and is enumerated
			// by the spread on the next line.
			var activitiesToSave = activities.Select(a => new TagActivityToSave(null, a.Name, a.Notes, ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime)));
			
			// The editor name is null when the target user is the signed-in user, otherwise the
			// target user's username is passed.
			var result = await _tagService.SaveAsync(tagTimeline, [..activitiesToSave], tagMode, (user.UserId == _userAccessor.User.UserId) ? null : user.Username, cancellationToken).ConfigureAwait(false);
			// The next day's save must start from this returned timeline rather than the one
			// fetched before the loop.
			tagTimeline = result.UpdatedTimeline;
		}
	}
}

public class TransferAutoTagsToTagsForRangeRequestHandler : IRequestHandler<TransferAutoTagsToTagsForRangeRequest, Unit>
{
    private readonly TagEditingUserHelper _tagEditingUserHelper;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;
    private readonly TransferAutoTagsToTagsForRangeService _transferAutoTagsToTagsForRangeService;
    private readonly IUserAccessor _userAccessor;
    
    public TransferAutoTagsToTagsForRangeRequestHandler(TagEditingUserHelper tagEditingUserHelper, LongRunningTaskRunner longRunningTaskRunner, TransferAutoTagsToTagsForRangeService transferAutoTagsToTagsForRangeService, IUserAccessor userAccessor)
    {
        _tagEditingUserHelper = tagEditingUserHelper;
        _longRunningTaskRunner = longRunningTaskRunner;
        _transferAutoTagsToTagsForRangeService = transferAutoTagsToTagsForRangeService;
        _userAccessor = userAccessor;
    }

    public async Task<Unit> Handle(TransferAutoTagsToTagsForRangeRequest request, CancellationToken cancellationToken)
    {
	    // Captured before the task starts; the in-progress notification is addressed to this user,
	    // who may differ from the target user.
	    var currentUser = _userAccessor.User;
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // Parsed case-insensitively; an unknown mode name throws here, before any task is started.
        var mode = Enum.Parse<TagMode>(request.TagMode, true);
        
        try
        {
            // The notification carries the message keys shown while the copy runs and when it
            // fails.
            _longRunningTaskRunner.StartAndForget(
	            $"TransferAutoTagsToTags/{user.UserId}", CreateNotification.UserInProgress(currentUser.UserId, $"TransferAutoTagsToTagsForRange/{user.UserId}", null, $"TransferAutoTagsToTags/{user.UserId}",  "dayView.copyAutoTagsToTagsInProgress", "dayView.copyAutoTagsToTagsError"),
                async (ct) =>
                {
                    // Uses the runner's token ct rather than the request's cancellationToken,
                    // since Handle does not await this work.
                    await _transferAutoTagsToTagsForRangeService.TransferAutoTagsToTagsAsync(request.From, request.To, user, mode, request.TimelineKey, ct);
                });
        }
        catch (TaskAlreadyRunningException)
        {
            // Turns the runner's duplicate-task error into a validation error with its own message
            // key.
            throw new OperationValidationException("Transfer autotags to tags is already running", taskKeyForTaskTypeAlreadyRunning: "AutoTags/DuplicateTransferTask");
        }

        return Unit.Value;
    }
}
