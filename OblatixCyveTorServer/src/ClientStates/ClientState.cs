namespace Oblatix.CyveTor.Server.ClientStates;

/// <summary>
/// What a user's device last told of itself: its stopwatch.
/// </summary>
public record ClientState(int UserId, StopwatchState StopwatchState);

/// <summary>
/// A stopwatch on a device: its name and since when it runs (null when stopped).
/// </summary>
public record StopwatchState(string? Name, DateTime? RunningSince);

public record StopwatchViewModel(string? Name, DateTime? RunningSince)
{
    public StopwatchViewModel(StopwatchState state) : this(state.Name, state.RunningSince)
    {
    }
}
