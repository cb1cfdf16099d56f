/*
 * Builds the entity values for legacy folders, groups, group lists and activities. Group and
 * activity values start from the pairs read from their legacy text data, followed by the
 * resource's own fields. References held as legacy string ids are turned into entity ids through
 * dictionaries of changes keyed by those ids. Each referenced folder, group or group list must
 * therefore already be in its dictionary, or the indexer throws KeyNotFoundException.
 */
using Oblatix.CyveTor.Server.Resources;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Changes.Entities.Schema;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues? CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new("name", folder.DisplayName),
            new("color", folder.Color),
            new("key", folder.DisplayKey)
        );
    }

    public static EntityValues? CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var textDataValues = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // A name from the text data with a non-null value wins; the display name is appended only
        // when no such entry exists.
        if (textDataValues.All(x => x.Key != "name" || x.Value == null))
            textDataValues = textDataValues.Append(new("name", group.DisplayName)).ToArray();

        return EntityValues.CreateNonNullValues(
            textDataValues
                .Append(new("color", group.Color))
                .Append(new("skipColor", group.SkipColor))
                .Append(new("icon16", group.Icon16))
                .Append(new("icon32", group.Icon32))
                .Append(new("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : (int?)null))
                .Append(new("key", group.DisplayKey))
                .ToArray()
        );
    }

    /// <param name="groups">Activity groups being created.</param>
    public static EntityValues? CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues(
            new("color", groupList.Color),
            new("groupIds", groupList.GroupIds.Select(x => groups[x].EntityId).ToArray())
        );
    }

    /// <param name="setName">Set activity name, or let CyveTor set it to a default value?</param>
    /// <param name="groups">Activity groups being created.</param>
    /// <param name="groupLists">Activity group lists being created.</param>
    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        var interval = ActivityTimeInterval.CreateValidOrNull(start: activity.StartTime, end: activity.EndTime);
        // An invalid start/end pair produces no values at all, so the caller gets null for this
        // activity.
        if (interval == null)
            return null;

        return EntityValues.CreateNonNullValues(
            LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                .Append(new("name", setName ? activity.DisplayName : null))
                .Append(new("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : (int?)null))
                .Append(new("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : (int?)null))
                .Append(new("isActive", activity.IsActive))
                .Append(interval.CreateFieldValue())
                .ToArray()
        );
    }
}
