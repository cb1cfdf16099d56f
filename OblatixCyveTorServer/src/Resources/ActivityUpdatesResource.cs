using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.Extensions.DynamicExpandoObject;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// A device's upload: the key its last upload left and the one this upload leaves, with the folders,
/// groups, group lists and activities since then. Ids are the device's own; times are local.
/// </summary>
public class ActivityUpdatesResource
{
    public string TimelineKey { get; set; } = "";

    public string? CurrentUpdateKey { get; set; }

    public string? NewUpdateKey { get; set; }

    public string? UpdateData { get; set; }

    [JsonConverter(typeof(ExpandoObjectConverter))]
    public dynamic? ClientEnvironment { get; set; }

    public FolderResource[]? Folders { get; set; }

    public GroupResource[]? Groups { get; set; }

    public GroupListResource[]? GroupLists { get; set; }

    public ActivityResource[]? Activities { get; set; }
}

public class FolderResource
{
    public string Id { get; set; } = "";

    public string? DisplayName { get; set; }

    public string? DisplayKey { get; set; }

    public string? Color { get; set; }
}

/// <summary>
/// An application, web site, document or tag. GroupType is a report group type (1 application,
/// 2 document, 3 web site, 4 tag); without one the timeline's schema decides.
/// </summary>
public class GroupResource
{
    public string Id { get; set; } = "";

    public string? DisplayName { get; set; }

    public string? DisplayKey { get; set; }

    public string? Color { get; set; }

    public bool? SkipColor { get; set; }

    public string? Icon16 { get; set; }

    public string? Icon32 { get; set; }

    public string? FolderId { get; set; }

    public string? TextData { get; set; }

    public int? GroupType { get; set; }
}

/// <summary>
/// A tag combination: the ids of its single tags.
/// </summary>
public class GroupListResource
{
    public string Id { get; set; } = "";

    public string? Color { get; set; }

    public string[] GroupIds { get; set; } = [];
}

public class ActivityResource
{
    public DateTime? StartTime { get; set; }

    public DateTime? EndTime { get; set; }

    public string? DisplayName { get; set; }

    public string? TextData { get; set; }

    public string? GroupId { get; set; }

    public string? GroupListId { get; set; }

    public bool? IsActive { get; set; }
}

/// <summary>
/// What a device needs to upload into its timeline: the timeline's ids, the key to send as the
/// current one, and whether an upload is running.
/// </summary>
public record UpdateStateResource(
    int? TimelineId,
    string TimelineKey,
    string PublishKey,
    string SchemaName,
    string? UpdateKey,
    string? UpdateData,
    bool IsLocked)
{
    public static UpdateStateResource Create(Timeline timeline, bool isLocked, int? legacyTimelineId) =>
        new(legacyTimelineId, timeline.TimelineKey, timeline.PublishKey, timeline.Schema.Type.Name,
            timeline.DeviceUpdateState.UpdateKey, timeline.DeviceUpdateState.UpdateData, isLocked);
}
