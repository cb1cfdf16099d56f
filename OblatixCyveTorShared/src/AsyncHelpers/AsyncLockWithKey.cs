namespace Oblatix.CyveTor.Shared.AsyncHelpers;

/// <summary>
/// One awaitable lock per key; a key's lock is dropped when nobody holds or waits for it.
/// </summary>
public sealed class AsyncLockWithKey
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();
    private readonly bool _synchronousContinuations;

    public AsyncLockWithKey(bool synchronousContinuations = false)
    {
        _synchronousContinuations = synchronousContinuations;
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var found) ? found : (new SemaphoreSlim(1, 1), 0);
            // Waiters count as users, so the entry outlives its holder while anyone still waits.
            _locks[key] = (entry.Item1, entry.Item2 + 1);
            semaphore = entry.Item1;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(_synchronousContinuations);
        }
        catch
        {
            // A cancelled or failed wait gives its count back too.
            Leave(key);
            throw;
        }

        return new AsyncLock.Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            // The last user removes the key, so the next lock of that key gets a new semaphore.
            if (entry.Users == 1)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }
}
