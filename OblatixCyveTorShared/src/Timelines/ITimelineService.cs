using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// The timelines the current user may view; all of them outside a user's context.
    /// </summary>
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates the timeline; one of the same key that exists already is given the new name.
    /// </summary>
    Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the timeline with its activities; nothing happens for an unknown key.
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, string? deletedBy = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the changes to the timeline's activities and stores the new device state (when one is
    /// given), source id map and environment. Fails when the timeline was changed since it was read.
    /// </summary>
    Task<Timeline> AddLegacyTimelineChangesAsync(
        Timeline timeline,
        Change[] changes,
        string? author,
        DeviceUpdateState? deviceUpdateState,
        Dictionary<string, int> sourceIdMap,
        SystemEnvironment? environment,
        CancellationToken cancellationToken = default);

    Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdate update, CancellationToken cancellationToken = default);
}

/// <summary>
/// What a new timeline is made of. The environment id is the environment's "environmentId".
/// </summary>
public record CreateTimeline(
    string TimelineKey,
    string? PublishKey,
    SystemEnvironment? Environment,
    int OwnerId,
    string? Name,
    ChangeLogSchema Schema,
    TimelineProperty[]? Properties,
    SystemEnvironment? ServerEnvironment,
    TimelineSource? Source)
{
    /// <summary>
    /// A timeline whose activities come from outside through the reader registered for the source's key.
    /// </summary>
    public static CreateTimeline External(
        string timelineKey,
        string? publishKey,
        SystemEnvironment environment,
        int ownerId,
        string name,
        ChangeLogSchema schema,
        TimelineProperty[]? properties,
        SystemEnvironment serverEnvironment,
        TimelineSource source) =>
        new(timelineKey, publishKey, environment, ownerId, name, schema, properties, serverEnvironment, source);
}
