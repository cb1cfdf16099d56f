using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.Timelines.ExternalSources;

/// <summary>
/// Reads the activities of a timeline kept outside the server (a plug-in's timeline). The bounds
/// are local times of kind Unspecified.
/// </summary>
public interface IExternalSourceActivityReader
{
    Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime, CancellationToken cancellationToken);
}

/// <summary>
/// An activity read from outside. A DateTime start and end are wall-clock times, a DateTimeOffset
/// carries its source's offset; the server reads both as wall-clock times.
/// </summary>
public record ExternalSourceActivity(
    string Id,
    ExternalSourceGroup Group,
    string Title,
    string? Description = null,
    DateTimeOffset ActivityStartTime = default,
    DateTimeOffset ActivityEndTime = default)
{
    public ExternalSourceActivity(string id, ExternalSourceGroup group, string title, DateTime activityStartTime, DateTime activityEndTime)
        : this(id, group, title, null, WallClock(activityStartTime), WallClock(activityEndTime))
    {
    }

    private static DateTimeOffset WallClock(DateTime time) => new(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), TimeSpan.Zero);
}

public record ExternalSourceGroup(string GroupId, string Name, string Color);

/// <summary>
/// The readers of external timelines by their source key; plug-ins register theirs at start.
/// </summary>
public class TimelineSourceRegistry
{
    private readonly ConcurrentDictionary<string, IExternalSourceActivityReader> _readers = new();

    public void RegisterExternalSourceActivityReader(string sourceKey, IExternalSourceActivityReader reader) => _readers[sourceKey] = reader;

    public IExternalSourceActivityReader? GetReader(Timeline timeline) =>
        timeline.Source != null && _readers.TryGetValue(timeline.Source.Key, out var reader) ? reader : null;
}
