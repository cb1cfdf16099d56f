using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.Changes.Entities.Schema;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

/// <param name="SourceIdMap">The timeline's map of a device's folder, group and group list ids to entity ids, with the new ones.</param>
public record LegacyTimelineChanges(Change[] Changes, Dictionary<string, int> SourceIdMap);

/// <summary>
/// Turns a device's upload into changes of its timeline: folders, groups and group lists keep the
/// entity id their device id got first, so later uploads can name them again; every activity is new.
/// </summary>
public class LegacyTimelineChangeGenerator
{
    public Task<LegacyTimelineChanges> CreateChangesAsync(Timeline timeline, ActivityUpdatesResource activityUpdates, CancellationToken cancellationToken)
    {
        var sourceIdMap = new Dictionary<string, int>(timeline.SourceIdMap);
        var lastId = timeline.LastEntityId;
        var changes = new List<Change>();

        var folders = Map(Change.Folder, activityUpdates.Folders, f => f.Id, LegacyEntityValueFactory.CreateFolder);
        var groups = Map(Change.Group, activityUpdates.Groups, g => g.Id, g => WithGroupType(LegacyEntityValueFactory.CreateGroup(g, folders), g.GroupType));
        var groupLists = Map(Change.GroupList, activityUpdates.GroupLists, l => l.Id, l => LegacyEntityValueFactory.CreateGroupList(l, groups));
        foreach (var activity in activityUpdates.Activities ?? [])
        {
            var values = LegacyEntityValueFactory.CreateActivity(activity, true, groups, groupLists);
            if (values != null)
            {
                changes.Add(new Change(Change.Activity, ++lastId, values));
            }
        }

        return Task.FromResult(new LegacyTimelineChanges(changes.ToArray(), sourceIdMap));

        Dictionary<string, Change> Map<T>(string entityType, T[]? resources, Func<T, string> getId, Func<T, EntityValues?> getValues)
        {
            var prefix = entityType + "/";
            var known = sourceIdMap.Where(m => m.Key.StartsWith(prefix)).ToDictionary(m => m.Key[prefix.Length..], m => new Change(entityType, m.Value, null));
            foreach (var resource in resources ?? [])
            {
                var id = getId(resource);
                if (!sourceIdMap.TryGetValue(prefix + id, out var entityId))
                {
                    entityId = sourceIdMap[prefix + id] = ++lastId;
                }

                var change = new Change(entityType, entityId, getValues(resource));
                known[id] = change;
                changes.Add(change);
            }

            return known;
        }
    }

    private static EntityValues? WithGroupType(EntityValues? values, int? groupType)
    {
        if (values != null && groupType != null)
        {
            values["groupType"] = groupType;
        }

        return values;
    }
}
