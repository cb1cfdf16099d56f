using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

/// <summary>
/// Hands out updaters that hold a per-user lock for as long as they live.
/// </summary>
public class AssignmentUpdaterFactory
{
    private readonly AsyncLockWithKey _updateLocks = new(true);
    private readonly ProductivityAssignmentsReader _reader;
    private readonly ProductivityAssignmentsDatabase _database;
    private readonly ITenantAccessor _tenantAccessor;

    public AssignmentUpdaterFactory(
        ProductivityAssignmentsReader reader,
        ProductivityAssignmentsDatabase database,
        ITenantAccessor tenantAccessor)
    {
        _reader = reader;
        _database = database;
        _tenantAccessor = tenantAccessor;
    }

    public async Task<AssignmentUpdater> CreateAsync(
        CancellationToken cancellationToken = default)
    {
        int? userId = _tenantAccessor.Tenant.UserId;
        string? key;
        if (!userId.HasValue)
        {
            key = null;
        }
        else
        {
            key = userId.GetValueOrDefault().ToString();
        }

        // Callers without a user ID all share one lock key, so they serialise with each other.
        key ??= string.Empty;
        // The lock is taken before the read so the values passed to the updater cannot be changed
        // by another updater for the same user. The handle outlives this method and is passed to
        // the updater; if the read fails, no updater holds it, so it is released here.
        IDisposable updateLock = await _updateLocks.LockAsync(key, cancellationToken);
        ProductivityAssignments productivityAssignments;
        try
        {
            productivityAssignments = await _reader.GetAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            updateLock.Dispose();
            throw;
        }
        return new AssignmentUpdater(productivityAssignments.All, _database, _reader, updateLock);
    }
}
