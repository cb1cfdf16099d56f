using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Controllers.Api;

/// <summary>
/// The signed-in user's tag combination list, for every API version.
/// </summary>
public class TagCombinationListControllerHelper(
    TagCombinationListDatabase tagCombinationListDatabase,
    ServerTagTimelineService serverTagTimelineService,
    IActivityReportDatabase activityReportDatabase,
    IUserAccessor userAccessor)
{
    /// <summary>
    /// The saved list; with getAll also every combination of the user's tag timeline.
    /// </summary>
    public async Task<IActionResult> GetTagCombinationListAsync(bool? getAll, HttpContext httpContext, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        // A user without a saved list gets an empty one.
        var saved = (await tagCombinationListDatabase.GetAsync(userId, cancellationToken).ConfigureAwait(false))?.TagCombinations ?? [];
        var combinations = saved.Select(c => new TagCombinationResource(c.Name, c.Color)).ToList();
        // The timeline is read only when getAll is true; null or false return just the saved list.
        var timeline = getAll == true ? await serverTagTimelineService.GetServerTagTimelineAsync(userId, cancellationToken).ConfigureAwait(false) : null;
        if (timeline != null)
        {
            // Groups are keyed by id so a list's member ids can be resolved.
            var groups = (await activityReportDatabase.GetGroupsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false)).ToDictionary(g => g.GroupId);
            // Only named group lists count. A timeline list replaces a saved combination of the
            // same name, ignoring case, so saved "Work" gives way to timeline "work".
            foreach (var list in groups.Values.Where(g => g.EntityType == Change.GroupList && g.Name != null))
            {
                combinations.RemoveAll(c => string.Equals(c.Name, list.Name, StringComparison.OrdinalIgnoreCase));
                // Every member id must be among the groups of the publish key, or the indexer
                // throws. Unnamed tags get "".
                combinations.Add(new TagCombinationResource(list.Name!, list.Color, list.GroupId,
                    list.GroupIds?.Select(id => groups[id]).Select(g => new TagResource(g.GroupId, g.Name ?? "", g.Color)).ToArray()));
            }
        }

        return new OkObjectResult(new TagCombinationListResource(combinations.ToArray()));
    }

    public async Task<IActionResult> SetTagCombinationListAsync(V3TagCombinationListResource tagCombinationList)
    {
        // Names become display keys first. Empty ones are then dropped, and case-insensitive
        // duplicates keep the first, so "A" and "a" leave only "A".
        var items = tagCombinationList.TagCombinations
            .Select(c => new TagCombinationListItem(TagUtil.GetTagCombinationDisplayKeyFromName(c.Name), c.Color))
            .Where(c => c.Name != "")
            .DistinctBy(c => c.Name.ToLowerInvariant())
            .ToArray();
        var saved = await tagCombinationListDatabase.SaveAsync(new TagCombinationList(userAccessor.User.UserId, items)).ConfigureAwait(false);
        // Returns what the database saved, not the request.
        return new OkObjectResult(new TagCombinationListResource(saved.TagCombinations.Select(c => new TagCombinationResource(c.Name, c.Color)).ToArray()));
    }
}
