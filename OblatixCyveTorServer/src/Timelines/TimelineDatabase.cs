using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// The timeline documents, keyed by timeline key, owned by their owner's user id. An update of a
/// timeline changed since it was read fails.
/// </summary>
public class TimelineDatabase
{
    private readonly SqlCoreDocumentDatabase _database;

    public TimelineDatabase(SqlCoreDocumentDatabase database)
    {
        _database = database;
        // The id is the timeline key and the owner is the owner id as text. Each write takes the
        // next value of the sequence parsed from the current timestamp. The stored timestamp is
        // copied back into the returned record, and a later update is checked against it.
        database.Configure(DocumentConfiguration.Create<Timeline>()
            .SetDocumentType("Timeline")
            .SetComputedId(t => t.TimelineKey)
            .SetComputedOwner(t => t.OwnerId.ToString())
            .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t)!.Next().Format())
            .SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
            .SetUpdateDocumentMetadata((t, m) => t with { Timestamp = m.Timestamp }));
    }

    /// <summary>
    /// This returns null when no timeline has the key. The key is the document id, so at most one
    /// can match.
    /// </summary>
    public async Task<Timeline?> GetAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        (await GetAsync(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    /// <summary>
    /// The owner is passed as text, the same way SetComputedOwner stores it.
    /// </summary>
    public Task<Timeline[]> GetByOwnerAsync(int ownerId, CancellationToken cancellationToken = default) =>
        GetAsync(DocumentQuery.All.WithOwner(ownerId.ToString()), cancellationToken);

    public async Task<Timeline[]> GetAsync(DocumentQuery query, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await _database.GetAsync<Timeline>(connection, query, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Timeline> CreateAsync(Timeline timeline, CancellationToken cancellationToken = default)
    {
        using var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        timeline = await _database.CreateAsync(transaction, timeline, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        return timeline;
    }

    public async Task<Timeline> UpdateAsync(Timeline timeline, CancellationToken cancellationToken = default)
    {
        using var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        // UpdatedUtcTime is set on every update, so callers need not set it.
        timeline = await _database.UpdateAsync(transaction, timeline with { UpdatedUtcTime = DateTime.UtcNow }, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        return timeline;
    }

    public async Task DeleteAsync(string timelineKey, CancellationToken cancellationToken = default)
    {
        using var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        await _database.DeleteAsync<Timeline>(transaction, DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);
        transaction.Commit();
    }
}

public record TimelineEnvironment(string EnvironmentId, Dictionary<string, string?> Values);

/// <summary>
/// The devices' environments by environment id; what a device sends is added to what it sent before.
/// </summary>
public class TimelineEnvironmentDatabase
{
    private readonly SqlCoreDocumentDatabase _database;

    public TimelineEnvironmentDatabase(SqlCoreDocumentDatabase database)
    {
        _database = database;
        // The document is keyed by environment id alone, with no owner. Timelines with the same
        // environment id share one document.
        database.Configure(DocumentConfiguration.Create<TimelineEnvironment>().SetDocumentType("TimelineEnvironment").SetComputedId(e => e.EnvironmentId));
    }

    public async Task<SystemEnvironment?> GetAsync(string environmentId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var found = await _database.GetAsync<TimelineEnvironment>(connection, DocumentQuery.All.WithIds(environmentId), cancellationToken).ConfigureAwait(false);
        // This returns null when no document has the id.
        return found.Length == 0 ? null : new SystemEnvironment(found[0].Values);
    }

    public async Task SaveAsync(string environmentId, SystemEnvironment environment, CancellationToken cancellationToken = default)
    {
        // Names that were not sent keep their stored values. A sent value, null included, replaces
        // the stored one.
        var values = await GetAsync(environmentId, cancellationToken).ConfigureAwait(false) ?? new SystemEnvironment();
        foreach (var (name, value) in environment)
        {
            values[name] = value;
        }

        // The document is replaced by a delete and a create in one transaction, so the id keeps a
        // single document.
        using var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        await _database.DeleteAsync<TimelineEnvironment>(transaction, DocumentQuery.All.WithIds(environmentId), cancellationToken).ConfigureAwait(false);
        await _database.CreateAsync(transaction, new TimelineEnvironment(environmentId, values), cancellationToken).ConfigureAwait(false);
        transaction.Commit();
    }
}
