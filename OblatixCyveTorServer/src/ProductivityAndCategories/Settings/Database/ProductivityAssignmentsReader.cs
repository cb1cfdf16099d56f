/*
 * Loads productivity assignments from the database and caches the flattened result per tenant
 * until it is invalidated. GetAsync serializes loads for each tenant key with an async lock, while
 * a plain lock guards the dictionary itself. InvalidateCache drops the current tenant's entry, and
 * EnableCache clears every entry.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;

public class ProductivityAssignmentsReader : ICacheThings
{
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly ProductivityAssignmentsDatabase _productivityAssignmentsDatabase;

    /// <summary>
    /// A null value means the key was seen but nothing has been stored yet, so the next GetAsync
    /// loads again.
    /// </summary>
    private readonly Dictionary<int, ProductivityAssignments?> _cacheByTenant = new();
    private readonly object _syncRoot = new();
    private readonly AsyncLockWithKey _readAsyncLock = new(true);

    public ProductivityAssignmentsReader(IMultitenancySettings multitenancySettings, ITenantAccessor tenantAccessor,
        ProductivityAssignmentsDatabase productivityAssignmentsDatabase)
    {
        _multitenancySettings = multitenancySettings;
        _tenantAccessor = tenantAccessor;
        _productivityAssignmentsDatabase = productivityAssignmentsDatabase;
    }

    public async Task<ProductivityAssignments> GetAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ProductivityAssignmentsReader.GetAsync");

        var tenantCacheKey = GetTenantCacheKey();

        // The per-tenant lock is held across the database call, so a second caller for the same
        // tenant waits and then finds the cached value instead of loading twice.
        using (await _readAsyncLock.LockAsync(tenantCacheKey.ToString(), cancellationToken).ConfigureAwait(false))
        {
            ProductivityAssignments? productivityAssignments;
            lock (_syncRoot)
            {
                if (!_cacheByTenant.TryGetValue(tenantCacheKey, out productivityAssignments))
                {
                    _cacheByTenant.Add(tenantCacheKey, null);
                }
            }

            if (productivityAssignments is null)
            {
                var databaseProductivityAssignments =
                    await _productivityAssignmentsDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                productivityAssignments = CreateProductivityAssignments(databaseProductivityAssignments);
                lock (_syncRoot)
                {
                    // The result is stored only if the null placeholder is still there; if an
                    // invalidation removed it during the load, this result is returned but not
                    // cached.
                    if (_cacheByTenant.TryGetValue(tenantCacheKey, out var value) && value == null)
                    {
                        _cacheByTenant[tenantCacheKey] = productivityAssignments;
                    }
                }
            }

            return productivityAssignments;
        }
    }

    public void InvalidateCache()
    {
        var tenantCacheKey = GetTenantCacheKey();
        lock (_syncRoot)
        {
            _cacheByTenant.Remove(tenantCacheKey);
        }
    }

    private int GetTenantCacheKey()
    {
        if (!_multitenancySettings.Enabled)
        {
            // With multitenancy off, every caller shares key 0.
            return 0;
        }

        // Throws when the current tenant has no user id.
        return _tenantAccessor.Tenant.UserId ?? throw new InvalidOperationException("Tenant must be set");
    }

    private ProductivityAssignments CreateProductivityAssignments(DatabaseProductivityAssignments[] databaseAssignments)
    {
        // Merges the assignments of every database record into one array.
        return new ProductivityAssignments(databaseAssignments.SelectMany(ca => ca.Assignments).ToArray());
    }

    public void EnableCache(bool enabled)
    {
        lock (_syncRoot)
        {
            _cacheByTenant.Clear();
        }
    }
}
