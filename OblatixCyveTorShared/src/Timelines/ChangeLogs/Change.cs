using Oblatix.CyveTor.Shared.Changes.Entities.Schema;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// Creates or replaces an entity of a timeline (a folder, group, group list or activity); null
/// values delete it.
/// </summary>
public record Change(string EntityType, int EntityId, EntityValues? Values)
{
    public const string Folder = "Folder";
    public const string Group = "Group";
    public const string GroupList = "GroupList";
    public const string Activity = "Activity";
}

/// <summary>
/// An activity's start and end in the device's local time.
/// </summary>
public record ActivityTimeInterval(DateTime Start, DateTime End)
{
    public const string FieldName = "interval";

    public static ActivityTimeInterval? CreateValidOrNull(DateTime? start, DateTime? end) =>
        start != null && end != null && start < end
            ? new ActivityTimeInterval(DateTime.SpecifyKind(start.Value, DateTimeKind.Unspecified), DateTime.SpecifyKind(end.Value, DateTimeKind.Unspecified))
            : null;

    public KeyValuePair<string, object> CreateFieldValue() => new(FieldName, this);
}
