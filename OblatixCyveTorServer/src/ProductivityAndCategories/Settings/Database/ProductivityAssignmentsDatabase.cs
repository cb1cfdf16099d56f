/*
 * Stores each category's set of productivity assignments as one document in a SQL-backed document
 * store, scoped to the current tenant's user id. Reads turn category ids into computed document
 * ids, restrict the query to the tenant's owner id when there is one, and convert each stored
 * document back into a DatabaseProductivityAssignments. Saves first check ownership and category
 * consistency, then take a per-user async lock and a transaction. A private iterator then creates,
 * updates or deletes one document per set, and the transaction is committed only after every set
 * has been processed. Configure registers how the document type computes its id, owner and
 * timestamp, and how those metadata values are copied back onto a document after it is read.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;

public class ProductivityAssignmentsDatabase : IDocumentDatabase
{
    private readonly ITenantAccessor _tenantAccessor;
    private readonly SqlCoreDocumentDatabase _documentDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    /// <summary>
    /// Read through the accessor on each use, so every call sees whichever tenant the accessor
    /// currently reports.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;
    /// <summary>
    /// Keyed lock used by SaveAsync so that saves sharing the same key run one at a time.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    public ProductivityAssignmentsDatabase(
        SqlCoreDocumentDatabase documentDatabase,
        IMultitenancySettings multitenancySettings,
        ITenantAccessor tenantAccessor)
    {
        _documentDatabase = documentDatabase;
        _multitenancySettings = multitenancySettings;
        _tenantAccessor = tenantAccessor;
    }


    public async Task<DatabaseProductivityAssignments[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await GetAsync(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each id, null included, becomes a computed id such as "5/12" for user 5 and category 12, or
    /// "5/" for a null category. An empty input returns an empty array without opening a
    /// connection.
    /// </summary>
    public async Task<DatabaseProductivityAssignments[]> GetAsync(
        IEnumerable<int?> categoryIds,
        CancellationToken cancellationToken = default)
    {
        var computedIds = categoryIds.Select(id => ProductivityAssignmentsDocument.FormatComputedId(Tenant.UserId,id))
            .ToArray();

        return computedIds.Any()
            ? await GetAsync(DocumentQuery.All.WithIds(computedIds), cancellationToken)
                .ConfigureAwait(false)
            : [];
    }

    /// <summary>
    /// Shared read path. With multitenancy enabled, a tenant user is mandatory. Whenever a user is
    /// present, the query is narrowed to documents whose owner is that user id as a string; without
    /// a user, no owner filter is applied.
    /// </summary>
    private async Task<DatabaseProductivityAssignments[]> GetAsync(
        DocumentQuery query,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("CategoryAssignmentsDatabase.GetAsync");
        if (_multitenancySettings.Enabled)
        {
            if (Tenant.UserId == null)
            {
                throw new InvalidOperationException("Tenant is required");
            }
        }

        if (Tenant.UserId != null)
        {
            query = query.WithOwner(Tenant.UserId.ToString());
        }

        using var connection = await _documentDatabase.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        var assignments = await _documentDatabase
            .GetAsync<ProductivityAssignmentsDocument>(connection, query, cancellationToken)
            .ConfigureAwait(false);
        return assignments.Select(d => d.CreateAssignments()).ToArray();
    }

    /// <summary>
    /// Validates the whole batch before writing anything. Without a tenant user, no set may carry
    /// an owner. With one, an owner may be absent or equal to the tenant user, so tenant 5 with
    /// owner 7 throws. Every inner assignment must belong to its set's category.
    /// </summary>
    public async Task<DatabaseProductivityAssignments[]> SaveAsync(
        DatabaseProductivityAssignments[] assignments,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("CategoryAssignmentsDatabase.SaveAsync");
        if (_multitenancySettings.Enabled)
        {
            if (Tenant.UserId == null)
            {
                throw new InvalidOperationException("Tenant is required");
            }
        }

        if (Tenant.UserId == null)
        {
            if (assignments.Any(a => a.OwnerId != null))
            {
                throw new InvalidOperationException("Owner cannot be set on assignment");
            }
        }

        if (Tenant.UserId != null)
        {
            if (assignments.Any(a => a.OwnerId != null && a.OwnerId != Tenant.UserId))
            {
                throw new InvalidOperationException("Assignments owner must match tenant");
            }
        }

        if (assignments.Any(a => a.Assignments.Any(aa => aa.Value.CategoryId != a.CategoryId)))
        {
            throw new InvalidOperationException("Assignment category must match category id");
        }

        // The key includes the user id, so saves for the same user are serialised. When there is
        // no user, all callers share the key ending in "/".
        using var _1 = await _updateLock.LockAsync($"SaveCategoryAssignmentAsync/{Tenant.UserId}", cancellationToken)
            .ConfigureAwait(false);
        using var transaction = await _documentDatabase.StartTransactionAsync(cancellationToken)
            .ConfigureAwait(false);

        // The iterator is lazy, so ToArrayAsync is what actually performs the writes inside the
        // transaction. If any write throws, Commit is never reached. Sets that were deleted or
        // skipped yield nothing, so the result can be shorter than the input.
        var result = await SaveAsync(transaction, assignments, cancellationToken)
            .Select(d => d.CreateAssignments())
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        transaction.Commit();
        return result;
    }
#nullable disable
    /// <summary>
    /// The owner is the tenant user when present, otherwise the set's own owner. A set with
    /// assignments is created when it has no timestamp and updated when it has one. An empty set
    /// deletes the stored document, or is skipped if it was never stored.
    /// </summary>
    private async IAsyncEnumerable<ProductivityAssignmentsDocument> SaveAsync(
        IDatabaseTransaction transaction,
        DatabaseProductivityAssignments[] assignments,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var documentAssignments in assignments)
        {
            var document = ProductivityAssignmentsDocument.Create(documentAssignments,
                Tenant.UserId ?? documentAssignments.OwnerId);

            if (document.Assignments.Any())
            {
                if (document.Timestamp == null)
                {
                    yield return await _documentDatabase.CreateAsync<ProductivityAssignmentsDocument>(
                            transaction: transaction,
                            item: document,
                            cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    yield return await _documentDatabase.UpdateAsync<ProductivityAssignmentsDocument>(
                            transaction: transaction,
                            item: document,
                            cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            else
            {
                if (document.Timestamp == null)
                {
                    continue;
                }
                
                // The delete matches both the id and the timestamp the caller last saw. If the
                // document has changed since then, nothing matches, the count is 0, and a
                // DBConcurrencyException aborts the batch.
                var id = ProductivityAssignmentsDocument.FormatComputedId(document.OwnerId, document.CategoryId);
                var query = DocumentQuery.All.WithIds(id)
                    .WithTimestamp(document.Timestamp);
                var count = await _documentDatabase.DeleteAsync<ProductivityAssignmentsDocument>(transaction, query,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (count != 1)
                {
                    throw new DBConcurrencyException(
                        $"Delete failed. Expected 1 document to be deleted, but {count} were deleted");
                }
            }
        }
    }

    /// <summary>
    /// Owner, category and timestamp are kept out of the serialized body because they live in the
    /// document metadata. The new timestamp is derived as the next RandomSequence value after the
    /// current one. The metadata callback restores these fields when a document is read.
    /// </summary>
    public void Configure()
    {
        _documentDatabase.Configure<ProductivityAssignmentsDocument>(DocumentConfiguration
            .Create<ProductivityAssignmentsDocument>()
            .SetDocumentType("ProductivityAssignments")
            .SetComputedId(e => ProductivityAssignmentsDocument.FormatComputedId(e.OwnerId, e.CategoryId))
            .SetComputedOwner(e => e.OwnerId.HasValue ? e.OwnerId.Value.ToString() : null)
            .SetComputedTimestamp(e => e.Timestamp, t=>RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, excludeFromSerializedContent: false)
                .DoNotSerialize(e=>e.Timestamp)
                .DoNotSerialize(e=>e.CategoryId)
                .DoNotSerialize(e=>e.OwnerId)
            .SetUpdateDocumentMetadata((d,dm)=>
            {
                // The owner string is converted back to an int, and the category is parsed from
                // the part of the id after the slash.
                d.OwnerId = dm.Owner != null ? Convert.ToInt32(dm.Owner) : null;
                d.CategoryId = ProductivityAssignmentsDocument.ParseCategoryIdFromComputedId(dm.Id);
                d.Timestamp = dm.Timestamp;
                d.UpdatedUtcTime = d.UpdatedUtcTime;
                return d;
            })
        );
    }
}
