using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Changes.Entities.Schema;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// The timelines: their documents in the Core database, their activities and groups in the Reports
/// database, their devices' environments and legacy ids.
/// </summary>
public class TimelineService(
    TimelineDatabase timelineDatabase,
    IActivityReportDatabase activityReportDatabase,
    TimelineEnvironmentDatabase timelineEnvironmentDatabase,
    LegacyTimelineDatabase legacyTimelineDatabase,
    TimelineServiceHelper timelineServiceHelper) : ITimelineService
{
    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        timelineDatabase.GetAsync(timelineKey, cancellationToken);

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default)
    {
        var timelines = await timelineDatabase.GetAsync(Shared.DocumentDb.DocumentQuery.All, cancellationToken).ConfigureAwait(false);
        // With no user id in the context, every timeline is returned unfiltered. Otherwise only
        // those the user owns or may view are returned.
        return UserContext.Current?.UserId == null
            ? timelines
            : timelines.Where(t => timelineServiceHelper.HasAccess(t.OwnerId, Operation.ViewTimelines)).ToArray();
    }

    public async Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default)
    {
        // An existing key is only renamed. Its publish key, owner, environment and properties stay
        // as stored, and no legacy id is added.
        if (await timelineDatabase.GetAsync(createTimeline.TimelineKey, cancellationToken).ConfigureAwait(false) is { } existing)
        {
            return await timelineDatabase.UpdateAsync(existing with { Name = createTimeline.Name }, cancellationToken).ConfigureAwait(false);
        }

        var environmentId = createTimeline.Environment?.EnvironmentId;
        // A missing publish key gets a new one. DeviceName comes from the environment's deviceName
        // value. Properties are keyed by name, so duplicate names throw.
        var timeline = await timelineDatabase.CreateAsync(new Timeline
        {
            TimelineKey = createTimeline.TimelineKey,
            PublishKey = createTimeline.PublishKey ?? TimelineIdConverter.CreateNew(),
            OwnerId = createTimeline.OwnerId,
            EnvironmentId = environmentId,
            Name = createTimeline.Name,
            DeviceName = createTimeline.Environment?.GetValueOrDefault("deviceName"),
            Schema = createTimeline.Schema,
            Source = createTimeline.Source,
            Properties = createTimeline.Properties?.ToDictionary(p => p.Name) ?? new(),
            UpdatedUtcTime = DateTime.UtcNow,
        }, cancellationToken).ConfigureAwait(false);
        // The environment is saved after the document, and only when it has an id.
        if (environmentId != null)
        {
            await timelineEnvironmentDatabase.SaveAsync(environmentId, createTimeline.Environment!, cancellationToken).ConfigureAwait(false);
        }

        // The legacy entry is created last, under the publish key actually stored.
        await legacyTimelineDatabase.CreateAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo("Timeline {0} ({1}) of user {2} created.", timeline.TimelineKey, timeline.Schema.Type.Name, timeline.OwnerId);
        return timeline;
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, string? deletedBy = null, CancellationToken cancellationToken = default)
    {
        var timeline = await timelineDatabase.GetAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        // An unknown key deletes nothing and writes no log.
        if (timeline == null)
        {
            return;
        }

        // Activities and the legacy id are removed by the publish key, which was read before the
        // document was deleted.
        await timelineDatabase.DeleteAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        await activityReportDatabase.DeleteTimelineAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
        await legacyTimelineDatabase.DeleteAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo("Timeline {0} of user {1} deleted by {2}: {3}", timelineKey, timeline.OwnerId, deletedBy, reason);
    }

    public async Task<Timeline> AddLegacyTimelineChangesAsync(
        Timeline timeline,
        Change[] changes,
        string? author,
        DeviceUpdateState? deviceUpdateState,
        Dictionary<string, int> sourceIdMap,
        SystemEnvironment? environment,
        CancellationToken cancellationToken = default)
    {
        // Stored groups are keyed by id. The loop adds each new group, so later changes in the
        // batch can refer to it.
        var groups = (await activityReportDatabase.GetGroupsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false)).ToDictionary(g => g.GroupId);
        var savedGroups = new List<ActivityReportGroup>();
        // A non-activity change with values is a group. A group change without values is skipped,
        // not deleted.
        foreach (var change in changes.Where(c => c.EntityType != Change.Activity && c.Values != null))
        {
            // The dictionary is updated before the next change. A group list can therefore name
            // only stored groups or groups earlier in the batch. An id seen twice is saved twice.
            savedGroups.Add(groups[change.EntityId] = CreateGroup(change, timeline.Schema, groups));
        }

        // Activities without a time interval are dropped. They are built after all groups, so each
        // one links to its group from this batch.
        var activities = changes
            .Where(c => c.EntityType == Change.Activity && c.Values?.Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName) != null)
            .Select(c => CreateActivity(c.EntityId, c.Values!, groups))
            .ToArray();
        // An activity change without values is a deletion.
        var deleted = changes.Where(c => c.EntityType == Change.Activity && c.Values == null).Select(c => c.EntityId).ToArray();

        // The document is written first: a stale timeline fails before any activity is written.
        var updated = await timelineDatabase.UpdateAsync(timeline with
        {
            DeviceUpdateState = deviceUpdateState ?? timeline.DeviceUpdateState,
            SourceIdMap = sourceIdMap,
            LastEntityId = changes.Select(c => c.EntityId).Append(timeline.LastEntityId).Max(),
        }, cancellationToken).ConfigureAwait(false);
        // Activities are saved under the incoming timeline's publish key and owner, which the
        // update leaves unchanged. The LastEntityId set above never decreases, and with no changes
        // it keeps the stored value.
        await activityReportDatabase.SaveAsync(timeline.PublishKey, timeline.OwnerId, savedGroups.ToArray(), activities, deleted, cancellationToken)
            .ConfigureAwait(false);
        // The environment is saved only for timelines created with an environment id.
        if (environment != null && timeline.EnvironmentId != null)
        {
            await timelineEnvironmentDatabase.SaveAsync(timeline.EnvironmentId, environment, cancellationToken).ConfigureAwait(false);
        }

        // The log is written only when an author is named. The count covers the activities
        // written, not deletions or groups.
        if (author != null)
        {
            ApplicationLog.WriteInfo("{0} activities of timeline {1} of user {2} saved for {3}.", activities.Length, timeline.TimelineKey, timeline.OwnerId, author);
        }

        return updated;
    }

    public async Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdate update, CancellationToken cancellationToken = default)
    {
        // Nothing is written, so the timestamp stays and the given timeline is returned as it is.
        if (update.IsEmpty)
        {
            return timeline;
        }

        // This is a copy, so the dictionary of the passed timeline is left unchanged.
        var properties = new Dictionary<string, TimelineProperty>(timeline.Properties);
        foreach (var (name, value) in update.Values)
        {
            // A null value removes the property; removing a missing name does nothing.
            if (value == null)
            {
                properties.Remove(name);
            }
            else
            {
                properties[name] = new TimelineProperty(name, value);
            }
        }

        return await timelineDatabase.UpdateAsync(timeline with { Properties = properties }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A group's type is the one it names, else its timeline's: tags for a tag timeline and for group
    /// lists, documents for a document timeline, applications otherwise. A group list without a name
    /// is named after its groups.
    /// </summary>
    private static ActivityReportGroup CreateGroup(Change change, ChangeLogSchema schema, Dictionary<int, ActivityReportGroup> groups)
    {
        var values = change.Values!;
        var groupIds = values.Get<int[]>("groupIds");
        // Example: groupIds [3, 7] for groups named A and B gives A, the separator, then B.
        // Unknown ids are skipped, so a list of only unknown ids gets an empty name.
        var name = values.Get<string>("name")
            ?? (groupIds == null ? null : string.Join(TagUtil.Separator, groupIds.Select(id => groups.GetValueOrDefault(id)?.Name).Where(n => n != null)));
        // groupType holds the enum number as text, and int.Parse throws on anything else.
        var groupType = values.GetValueOrDefault("groupType")?.ToString();
        // The key is the given key. Failing that, a named group list gets the display key derived
        // from its name, and any other group gets the name itself.
        return new ActivityReportGroup
        {
            GroupId = change.EntityId,
            EntityType = change.EntityType,
            ReportGroupType = groupType != null ? (ReportGroupType)int.Parse(groupType)
                : change.EntityType == Change.GroupList || schema.Type.Name == ChangeLogSchemas.Tag.Type.Name ? ReportGroupType.Tag
                : schema.Type.Name == ChangeLogSchemas.Document.Type.Name ? ReportGroupType.Document
                : ReportGroupType.Application,
            Key = values.Get<string>("key") ?? (groupIds != null && name != null ? TagUtil.GetTagCombinationDisplayKeyFromName(name) : name),
            Name = name,
            Color = values.Get<string>("color"),
            GroupIds = groupIds,
        };
    }

    private static ActivityReportActivity CreateActivity(int activityId, EntityValues values, Dictionary<int, ActivityReportGroup> groups)
    {
        var interval = values.Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName)!;
        // A group list id takes precedence over a group id.
        var groupId = values.Get<int?>("groupListId") ?? values.Get<int?>("groupId");
        // Group is null when the id is not among the known groups. IsActive defaults to true.
        return new ActivityReportActivity
        {
            ActivityId = activityId,
            StartTime = interval.Start,
            EndTime = interval.End,
            GroupId = groupId,
            Group = groupId == null ? null : groups.GetValueOrDefault(groupId.Value),
            Name = values.Get<string>("name"),
            Notes = values.Get<string>("notes"),
            IsActive = values.Get<bool?>("isActive") ?? true,
        };
    }
}
