using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// A timeline of one owner: a device's (its environment) activities of one schema, or a timeline
/// the server or a plug-in keeps. Its activities are rows of the Reports database under its
/// publish key; the document holds what a device needs to continue uploading.
/// </summary>
public record Timeline
{
    public string TimelineKey { get; init; } = "";

    public string PublishKey { get; init; } = "";

    public int OwnerId { get; init; }

    public string? EnvironmentId { get; init; }

    public string? Name { get; init; }

    public string? DeviceName { get; init; }

    public ChangeLogSchema Schema { get; init; } = ChangeLogSchemas.Group;

    /// <summary>
    /// Set for a timeline whose activities are read from outside through the reader registered for its key.
    /// </summary>
    public TimelineSource? Source { get; init; }

    public DeviceUpdateState DeviceUpdateState { get; init; } = new(null, null);

    public Dictionary<string, TimelineProperty> Properties { get; init; } = new();

    /// <summary>
    /// Entity ids given to the ids a device sent for its folders, groups and group lists.
    /// </summary>
    public Dictionary<string, int> SourceIdMap { get; init; } = new();

    public int LastEntityId { get; init; }

    public DateTime UpdatedUtcTime { get; init; }

    [JsonIgnore]
    public string? Timestamp { get; init; }

    [JsonIgnore]
    public TimelineUser[] Users => [new(OwnerId)];

    public string GetDeviceDisplayName(IReadOnlyDictionary<string, string?>? environment) =>
        environment?.GetValueOrDefault("deviceName") ?? environment?.GetValueOrDefault("deviceSystemName") ?? DeviceName ?? Name ?? TimelineKey;
}

public record TimelineUser(int UserId);

/// <summary>
/// A named value of a timeline, kept as JSON.
/// </summary>
public record TimelineProperty(string Name, string Value);

/// <summary>
/// Properties to set on a timeline; a null value removes the property.
/// </summary>
public record TimelinePropertyUpdate(IReadOnlyDictionary<string, string?> Values)
{
    public bool IsEmpty => Values.Count == 0;
}

/// <summary>
/// The key a device must send with its next upload, and what it keeps with it.
/// </summary>
public record DeviceUpdateState(string? UpdateKey, string? UpdateData);

public record TimelineSource(string Key, string? Data);
