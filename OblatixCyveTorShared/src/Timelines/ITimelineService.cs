namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// The timelines that devices upload. Only the members the user service calls are here; the
/// timelines issue fills the rest.
/// </summary>
public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, string? username, CancellationToken cancellationToken);
}

public class Timeline
{
    public string TimelineKey { get; init; } = "";

    public TimelineUser[] Users { get; init; } = [];
}

public record TimelineUser(int UserId);

/// <summary>
/// Stands for the timeline service until timelines are stored: there are none to list or delete.
/// </summary>
public class NoTimelinesYet : ITimelineService
{
    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => Task.FromResult<Timeline[]>([]);

    public Task DeleteTimelineAsync(string timelineKey, string reason, string? username, CancellationToken cancellationToken) =>
        throw new NotFoundException($"Timeline {timelineKey} not found.");
}
