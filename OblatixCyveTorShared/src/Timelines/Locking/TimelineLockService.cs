using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.Timelines.Locking;

/// <summary>
/// One update at a time per timeline: a second taker waits up to its timeout, then gets a
/// <see cref="TimeoutException" />.
/// </summary>
public class TimelineLockService
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public bool IsTimelineLocked(string timelineKey) => _locks.TryGetValue(timelineKey, out var semaphore) && semaphore.CurrentCount == 0;

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
        {
            throw new TimeoutException($"Timeline {timelineKey} is locked for update.");
        }

        return new AsyncHelpers.AsyncLock.Releaser(() => semaphore.Release());
    }
}
