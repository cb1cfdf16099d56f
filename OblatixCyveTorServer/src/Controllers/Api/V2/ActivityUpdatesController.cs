/*
 * Serves a timeline's device update state and accepts batches of activity updates for it. The GET
 * path loads the timeline from the legacy database, resolves its environment if there is one,
 * checks read access and returns the state with the current lock flag and legacy id. The POST path
 * takes a short update lock, checks ownership and the update key, turns the updates into timeline
 * changes and saves them with a new update key. Both paths log failures through the error helper
 * and then rethrow.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Extensions.DynamicExpandoObject;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2
{
	[Route("api/timelines/{timelineId}/activityUpdates")]
	[Authorize]
	public class ActivityUpdatesController : Controller
	{
		private readonly ITimelineService _timelineService;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
		private readonly TimelineLockService _timelineLockService;
		private readonly LegacyTimelineChangeGenerator _changeGenerator;
		private readonly IWebRequest _request;
		private readonly TimelineServiceHelper _timelineServiceHelper;
		private readonly LegacyTimelineDatabase _legacyTimelineDatabase;
		private readonly IUserAccessor _userAccessor;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly ErrorHelper _errorHelper;

		public ActivityUpdatesController(
			ITimelineService timelineService,
			TimelineEnvironmentDatabase timelineEnvironmentDatabase,
			TimelineLockService timelineLockService,
			LegacyTimelineChangeGenerator changeGenerator, IWebRequest request,
			TimelineServiceHelper timelineServiceHelper,
			LegacyTimelineDatabase legacyTimelineDatabase,
			IUserAccessor userAccessor,
			IAuthorizationTokenAccessor authorizationTokenAccessor,
			ErrorHelper errorHelper)
		{
			_timelineService = timelineService;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			_timelineLockService = timelineLockService;
			_changeGenerator = changeGenerator;
			_request = request;
			_timelineServiceHelper = timelineServiceHelper;
			_legacyTimelineDatabase = legacyTimelineDatabase;
			_userAccessor = userAccessor;
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_errorHelper = errorHelper;
		}

		[HttpGet]
		[ApiVersion(2)]
		public async Task<object> Get(string timelineId, CancellationToken cancellationToken)
		{
			try
			{
				var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, cancellationToken);

				if (timeline == null)
					throw new NotFoundException("Timeline does not exist: " + timelineId);

				// The environment is looked up only when the timeline names one; otherwise null
				// goes on to the display name and the access check.
				var environment = timeline.EnvironmentId != null
					? await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
					: null;

				var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(
					timeline.OwnerId, timeline.GetDeviceDisplayName(environment), timeline.EnvironmentId, TimelineAccessType.Read, cancellationToken);

				if (!hasAccess)
					throw new SecurityException("Not allowed.");

				// The lock flag is read without taking the lock, so it only reflects the moment of
				// the call.
				return UpdateStateResource.Create(
					timeline,
					_timelineLockService.IsTimelineLocked(timeline.TimelineKey),
					await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken));
			}
			catch (Exception exception) when (!exception.IsCancelledBy(cancellationToken))
			{
				// Exceptions raised by the caller's own cancellation skip this logging and
				// propagate unchanged.
				ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(exception, timelineId, cancellationToken));
				throw;
			}
		}

		[HttpPost]
		[ApiVersion(2)]
		public async Task<IActionResult> Post(string timelineId, [FromBody] ActivityUpdatesResource activityUpdates)
		{
			try
			{
				// The timeline is chosen by the key in the body; the route's timelineId only feeds
				// log and error messages.
				var timelineKey = activityUpdates.TimelineKey;

				IDisposable timelineLock;
				try
				{
					// The wait is capped at three seconds and ignores request cancellation, as do
					// all later calls here. A timeout can arrive either wrapped in an
					// AggregateException or bare, so both catches answer 409.
					timelineLock = await _timelineLockService.LockTimelineForUpdateAsync(timelineKey,
						TimeSpan.FromSeconds(3), CancellationToken.None);
				}
				catch (AggregateException aggregateException) when (aggregateException.InnerException is TimeoutException)
				{
					ApplicationLog.WriteError($"Timeline update lock timeout for timeline '{timelineId}'.");
					return StatusCode(StatusCodes.Status409Conflict, "Activities for timeline are already being processed.");
				}
				catch (TimeoutException)
				{
					ApplicationLog.WriteError($"Timeline update lock timeout for timeline '{timelineId}'.");
					return StatusCode(StatusCodes.Status409Conflict, "Activities for timeline are already being processed.");
				}

				// Disposing the lock at the end of this block releases it, even if an exception is
				// thrown.
				using (timelineLock)
				{
					var timeline = await _timelineService.GetTimelineAsync(timelineKey, CancellationToken.None);
					if (timeline.OwnerId != _userAccessor.User.UserId)
						throw new SecurityException("User is not timeline owner.");
					// The client must echo the update key it last received. For example, if the
					// stored key is "A" and the client sends "B", the request gets a 409 and
					// nothing is changed.
					if (timeline.DeviceUpdateState.UpdateKey != activityUpdates.CurrentUpdateKey)
					{
						ApplicationLog.WriteInfo("Invalid activity update key for timeline {0}. Expected '{1}', but was '{2}'.",
							timelineKey,
							timeline.DeviceUpdateState.UpdateKey,
							activityUpdates.CurrentUpdateKey);

						return StatusCode(StatusCodes.Status409Conflict, "Invalid activity update key.");
					}

					var changeResult = await _changeGenerator.CreateChangesAsync(timeline, activityUpdates, CancellationToken.None);

					var deviceUpdateState = new DeviceUpdateState(
						activityUpdates.NewUpdateKey,
						activityUpdates.UpdateData);

					// ClientEnvironment is dynamic, so an empty ExpandoObject is created when it
					// is missing, which lets the client address be attached.
					if (activityUpdates.ClientEnvironment == null)
						activityUpdates.ClientEnvironment = new System.Dynamic.ExpandoObject();
					activityUpdates.ClientEnvironment.deviceAddress = _request.ClientAddress;

					// The new DeviceUpdateState carries NewUpdateKey, so the client's next POST
					// must send that value as CurrentUpdateKey.
					timeline = await _timelineService.AddLegacyTimelineChangesAsync(
						timeline,
						changeResult.Changes,
						null,
						deviceUpdateState,
						changeResult.SourceIdMap,
						SystemEnvironment.CreateFromLegacy(activityUpdates.ClientEnvironment),
						CancellationToken.None);

					// The lock flag is passed as false here instead of being queried from the lock
					// service.
					return new ObjectResult(UpdateStateResource.Create(timeline, false,
						await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, CancellationToken.None)));
				}
			}
			catch (Exception exception)
			{
				// Unlike GET, every exception is logged here, including cancellations.
				ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(exception, timelineId, CancellationToken.None));
				throw;
			}
		}
	}
}
