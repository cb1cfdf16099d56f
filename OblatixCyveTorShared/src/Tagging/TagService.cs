using Oblatix.CyveTor.Shared.Changes.Entities.Schema;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Add keeps the tags already there; Replace cuts them away where the new tags lie.
/// </summary>
public enum TagMode
{
    Add,
    Replace,
}

/// <param name="ActivityId">An existing tag activity that this one replaces, or null.</param>
/// <param name="Name">The tag combination.</param>
public record TagActivityToSave(int? ActivityId, string Name, string? Notes, ActivityTimeInterval? Interval);

public record TagSaveResult(Timeline UpdatedTimeline, int SavedCount);

/// <summary>
/// Writes tag activities into a tag timeline: each tag combination is a group list of single-tag
/// groups, made the first time it is used, with a colour chosen by its name.
/// </summary>
public class TagService(ITimelineService timelineService, IActivityReportDatabase activityReportDatabase)
{
    /// <summary>
    /// Saves the activities that have an interval and a tag. <paramref name="username" /> names the
    /// user tagged for by someone else.
    /// </summary>
    public async Task<TagSaveResult> SaveAsync(Timeline timeline, TagActivityToSave[] activities, TagMode mode, string? username,
        CancellationToken cancellationToken)
    {
        // Names are normalised before filtering. Entries without an interval or with an empty name
        // are dropped and not counted in SavedCount.
        var toSave = activities
            .Select(a => a with { Name = TagUtil.GetTagCombinationDisplayKeyFromName(a.Name) })
            .Where(a => a.Interval != null && a.Name != "")
            .ToArray();
        var groups = (await activityReportDatabase.GetGroupsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false)).ToList();
        var changes = new List<Change>();
        // New groups and activities take ids after LastEntityId, so ids are unique within this
        // change set.
        var lastId = timeline.LastEntityId;

        // An entry with an ActivityId deletes that activity and is saved under a new id.
        var deleted = toSave.Where(a => a.ActivityId != null).Select(a => a.ActivityId!.Value).ToHashSet();
        if (mode == TagMode.Replace && toSave.Length > 0)
        {
            var intervals = toSave.Select(a => a.Interval!).ToArray();
            // One read spans the earliest start to the latest end. Overlap then keeps only
            // activities that hit some new interval.
            var existing = await activityReportDatabase.GetActivitiesAsync([timeline.PublishKey], intervals.Min(i => i.Start), intervals.Max(i => i.End), cancellationToken)
                .ConfigureAwait(false);
            // Only tag activities are cut; others stay untouched.
            foreach (var activity in existing.Where(a => a.Group?.ReportGroupType == ReportGroupType.Tag && intervals.Any(i => Overlap(a, i))))
            {
                deleted.Add(activity.ActivityId);
                // The old activity is deleted, and its parts outside the new intervals are
                // re-created with the same group, name and notes. Old 9–12 and new 10–11 leave
                // 9–10 and 11–12.
                foreach (var piece in Subtract(new ActivityTimeInterval(activity.StartTime, activity.EndTime), intervals))
                {
                    changes.Add(CreateActivity(++lastId, activity.GroupId, activity.Name, activity.Notes, piece));
                }
            }
        }

        // Deletions precede creations in the change list.
        changes.AddRange(deleted.Select(id => new Change(Change.Activity, id, null)));
        foreach (var activity in toSave)
        {
            changes.Add(CreateActivity(++lastId, GetGroupListId(activity.Name), activity.Name, activity.Notes, activity.Interval!));
        }

        var updated = await timelineService.AddLegacyTimelineChangesAsync(timeline, changes.ToArray(), username, null, timeline.SourceIdMap, null, cancellationToken)
            .ConfigureAwait(false);
        return new TagSaveResult(updated, toSave.Length);

        int GetGroupListId(string combination)
        {
            // Tags resolve to single-tag groups in combination order. A list matches only with the
            // same ids in the same order.
            var groupIds = combination.GetAllSingleTagsInSingleCasingFromTagCombination().Select(GetGroupId).ToArray();
            var list = groups.FirstOrDefault(g => g.EntityType == Change.GroupList && g.GroupIds != null && g.GroupIds.SequenceEqual(groupIds));
            return list?.GroupId ?? AddGroup(Change.GroupList, combination, groupIds);
        }

        int GetGroupId(string tag) =>
            groups.FirstOrDefault(g => g.EntityType == Change.Group && string.Equals(g.Name, tag, StringComparison.OrdinalIgnoreCase))?.GroupId
            ?? AddGroup(Change.Group, tag, null);

        int AddGroup(string entityType, string name, int[]? groupIds)
        {
            var group = new ActivityReportGroup
            {
                GroupId = ++lastId, EntityType = entityType, ReportGroupType = ReportGroupType.Tag, Key = name, Name = name,
                Color = RandomColorGenerator.GetRandomColor(name).ToRgbString(), GroupIds = groupIds,
            };
            groups.Add(group);
            changes.Add(new Change(group.EntityType, group.GroupId, EntityValues.CreateNonNullValues(
                new("name", group.Name), new("key", group.Key), new("color", group.Color), new("groupIds", group.GroupIds),
                new("groupType", (int)ReportGroupType.Tag))));
            return group.GroupId;
        }
    }

    private static Change CreateActivity(int id, int? groupListId, string? name, string? notes, ActivityTimeInterval interval) =>
        new(Change.Activity, id, EntityValues.CreateNonNullValues(new("groupListId", groupListId), new("name", name), new("notes", notes), interval.CreateFieldValue()));

    /// <summary>
    /// Intervals that only touch do not overlap.
    /// </summary>
    private static bool Overlap(ActivityReportActivity activity, ActivityTimeInterval interval) => activity.StartTime < interval.End && activity.EndTime > interval.Start;

    /// <summary>
    /// What is left of the interval outside the others.
    /// </summary>
    private static IEnumerable<ActivityTimeInterval> Subtract(ActivityTimeInterval interval, IEnumerable<ActivityTimeInterval> others)
    {
        var start = interval.Start;
        // Others that only touch the interval are ignored. Sorting by start and only moving start
        // forward keeps overlapping others from yielding reversed pieces.
        foreach (var other in others.Where(o => o.End > interval.Start && o.Start < interval.End).OrderBy(o => o.Start))
        {
            if (other.Start > start)
            {
                yield return new ActivityTimeInterval(start, other.Start);
            }

            start = other.End > start ? other.End : start;
        }

        if (start < interval.End)
        {
            yield return new ActivityTimeInterval(start, interval.End);
        }
    }
}

/// <summary>
/// Copies the tags of one timeline into another.
/// </summary>
public class TagImportService(TagService tagService, IActivityReportDatabase activityReportDatabase)
{
    public async Task<TagSaveResult> ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        // All source activities are read, with no bounds. A null ActivityId replaces nothing
        // directly, and SaveAsync skips null intervals.
        var activities = await activityReportDatabase.GetActivitiesAsync([source.PublishKey], null, null, cancellationToken).ConfigureAwait(false);
        var tags = activities
            .Where(a => a.Group?.ReportGroupType == ReportGroupType.Tag)
            .Select(a => new TagActivityToSave(null, a.Group!.Name ?? "", a.Notes, ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime)))
            .ToArray();
        return await tagService.SaveAsync(target, tags, mode, null, cancellationToken).ConfigureAwait(false);
    }
}
