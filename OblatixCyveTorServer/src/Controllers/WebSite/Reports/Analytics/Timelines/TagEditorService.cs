using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// Colours of a user's tags in the user's tag timeline: a single tag's (its group) or a
/// combination's (its group list).
/// </summary>
public class TagEditorService(ServerTagTimelineService serverTagTimelineService, IActivityReportDatabase activityReportDatabase)
{
    public Task ChangeTagColorAsync(int groupId, string newColor, int userId, CancellationToken cancellationToken) =>
        ChangeColorAsync(Change.Group, groupId, newColor, userId, cancellationToken);

    public Task ChangeTagCombinationColorAsync(int groupListId, string newColor, int userId, CancellationToken cancellationToken) =>
        ChangeColorAsync(Change.GroupList, groupListId, newColor, userId, cancellationToken);

    /// <summary>
    /// Shared by both public methods: groupId is a group id or a group list id, depending on
    /// entityType.
    /// </summary>
    private async Task ChangeColorAsync(string entityType, int groupId, string newColor, int userId, CancellationToken cancellationToken)
    {
        // Throws NotFoundException when the user has no tag timeline.
        var timeline = await serverTagTimelineService.GetServerTagTimelineAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new NotFoundException($"User {userId} has no tags.");
        // Id and entity type must both match, so a group and a group list with the same number
        // stay apart. SingleOrDefault throws if more than one matches.
        var group = (await activityReportDatabase.GetGroupsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false))
            .SingleOrDefault(g => g.GroupId == groupId && g.EntityType == entityType)
            ?? throw new NotFoundException($"Tag {groupId} not found.");
        // The colour is stored in the form ToRgbString gives, not as the caller sent it.
        group.Color = ColorHelper.ToArgb(newColor).ToRgbString();
        // Only the changed group is passed; the other three lists are empty.
        await activityReportDatabase.SaveAsync(timeline.PublishKey, timeline.OwnerId, [group], [], [], cancellationToken).ConfigureAwait(false);
    }
}
