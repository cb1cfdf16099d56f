namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A thread-safe cache whose entries expire after <c>slidingExpiry</c> without use or
/// <c>maxLifetime</c> after being set, and which keeps at most <c>capacity</c> entries, dropping the
/// least recently used.
/// </summary>
public class LruCache<TKey, TValue>
    where TKey : notnull
{
    /// <summary>
    /// LastUse drives sliding expiry and eviction; Added drives the lifetime. The dictionary is
    /// also the lock for every member.
    /// </summary>
    private readonly Dictionary<TKey, (TValue Value, DateTime LastUse, DateTime Added)> _items = new();
    private readonly int _capacity;
    private readonly TimeSpan? _slidingExpiry;
    private readonly TimeSpan? _maxLifetime;

    public LruCache(int? capacity = null, TimeSpan? slidingExpiry = null, TimeSpan? maxLifetime = null)
    {
        // No capacity means nothing is ever evicted.
        _capacity = capacity ?? int.MaxValue;
        _slidingExpiry = slidingExpiry;
        _maxLifetime = maxLifetime;
    }

    public LruCache(TimeSpan slidingExpiry)
        : this(null, slidingExpiry)
    {
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        lock (_items)
        {
            var now = DateTime.UtcNow;
            // Expiry is checked only on read. Expired entries stay and count toward capacity until
            // read or evicted.
            if (_items.TryGetValue(key, out var item) && (_slidingExpiry == null || now - item.LastUse < _slidingExpiry)
                && (_maxLifetime == null || now - item.Added < _maxLifetime))
            {
                // A hit refreshes LastUse but not Added, so maxLifetime still runs from when the
                // value was set.
                _items[key] = (item.Value, now, item.Added);
                value = item.Value;
                return true;
            }

            // A miss or an expired entry removes the key; removing an absent key does nothing.
            _items.Remove(key);
            value = default!;
            return false;
        }
    }

    public TValue this[TKey key]
    {
        get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key.ToString());
        set
        {
            lock (_items)
            {
                // Setting an existing key resets both times.
                _items[key] = (value, DateTime.UtcNow, DateTime.UtcNow);
                if (_items.Count > _capacity)
                {
                    // One set adds at most one entry, so dropping one suffices. The scan makes
                    // each set past capacity cost a pass over all entries.
                    _items.Remove(_items.MinBy(x => x.Value.LastUse).Key);
                }
            }
        }
    }

    public void Add(TKey key, TValue value) => this[key] = value;

    public bool Remove(TKey key)
    {
        lock (_items)
        {
            return _items.Remove(key);
        }
    }

    public void Clear()
    {
        lock (_items)
        {
            _items.Clear();
        }
    }
}
