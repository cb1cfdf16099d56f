/*
 * Merges a user's timeline into that owner's server tag timeline, then deletes the source. The
 * single method checks edit rights, loads the source, finds its owner's server tag timeline and
 * refuses to merge a timeline into itself. It then imports the source's tags into the target in
 * Replace mode while holding an update lock on the target. Only after that lock is released does
 * it take a separate lock on the source and delete it, so the two locks are never held together.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(ITimelineService timelineService,
        ServerTagTimelineService serverTagTimelineService,
        TagImportService tagImportService,
        TimelineLockService timelineLockService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey,
                                                              CancellationToken cancellationToken)
    {
        // Checked first, so an unauthorized call fails before any timeline is read.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        Timeline? sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey).ConfigureAwait(false);
        if (sourceTimeline == null)
        {
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
        }

        // The target is looked up by the source's owner, not by the caller.
        Timeline? serverTagTimeline =
            await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
        if (serverTagTimeline == null)
        {
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        }

        // Without this check the timeline would be imported into itself and then deleted.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException($"Cannot merge same timeline!");
        }

        // Each lock waits up to 10 seconds and is released when the returned handle is disposed at
        // the end of its using block.
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey,
                   TimeSpan.FromSeconds(10),
                   cancellationToken).ConfigureAwait(false))
        {
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Replace, cancellationToken)
                .ConfigureAwait(false);
        }

        using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey,
                   TimeSpan.FromSeconds(10),
                   cancellationToken).ConfigureAwait(false))
        {
            // Reached only if the import finished without throwing, so a failed import leaves the
            // source in place.
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline",
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
