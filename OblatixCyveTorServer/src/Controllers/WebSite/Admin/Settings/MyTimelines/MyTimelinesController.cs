using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

/// <summary>
/// The timelines the signed-in user may view, and merging a tag timeline into its owner's server
/// tag timeline.
/// </summary>
[Route("ui-api/myTimelines")]
[Authorize]
public class MyTimelinesController(
    ITimelineService timelineService,
    MyTimelinesControllerService myTimelinesControllerService,
    ServerTagTimelineService serverTagTimelineService,
    IUserDatabase userDatabase,
    IAuthorizationTokenAccessor authorizationTokenAccessor) : Controller
{
    /// <summary>
    /// Lists every timeline from the service. The owner's username is null when no user has the
    /// owner id.
    /// </summary>
    [HttpGet]
    public async Task<TimelineViewModel[]> Get(CancellationToken cancellationToken)
    {
        // Users are keyed by id once, so each owner is a dictionary lookup. ToDictionary throws if
        // two users share a UserId.
        var users = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
        // Delete and merge are offered only to tokens allowed EditTimelines. Merge also requires a
        // tag-schema timeline that is not itself the server tag timeline.
        var canEdit = authorizationTokenAccessor.Token.IsAuthorized(Operation.EditTimelines);
        return (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Select(t => new TimelineViewModel
            {
                Username = users.GetValueOrDefault(t.OwnerId)?.Username,
                TimelineKey = t.TimelineKey,
                SchemaName = t.Schema.Type.Name,
                DisplayName = t.Name,
                UpdatedUtcTime = t.UpdatedUtcTime,
                CurrentChangeId = t.LastEntityId,
                Version = t.Schema.Type.Version.ToString(),
                DeviceDisplayName = t.GetDeviceDisplayName(null),
                CanDelete = canEdit,
                CanMerge = canEdit && t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name && !serverTagTimelineService.IsServerTimeline(t),
            })
            .ToArray();
    }

    /// <summary>
    /// Answers 204 No Content once the merge completes.
    /// </summary>
    [HttpPost("mergeIntoServerTagTimeline")]
    public async Task<IActionResult> MergeIntoServerTagTimeline(string timelineKey, CancellationToken cancellationToken)
    {
        await myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }
}
