namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A service that caches and can be told to drop or stop its cache.
/// </summary>
public interface ICacheThings
{
    void InvalidateCache();

    void EnableCache(bool enable);
}
