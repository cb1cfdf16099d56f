using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Documents of one type keyed by an int id. A save replaces the stored document whole; an item
/// with id 0 is given the next free id.
/// </summary>
public abstract class DocumentStore<T>
{
    private readonly SqlCoreDocumentDatabase _database;
    private readonly Func<T, int> _getId;
    private readonly AsyncLock _saveLock = new();

    protected DocumentStore(SqlCoreDocumentDatabase database, string documentType, Func<T, int> getId)
    {
        _database = database;
        _getId = getId;
        database.Configure(DocumentConfiguration.Create<T>().SetDocumentType(documentType).SetComputedId(d => getId(d).ToString()));
    }

    protected async Task<T[]> GetAsync(DocumentQuery query, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await _database.GetAsync<T>(connection, query, cancellationToken).ConfigureAwait(false);
    }

    protected async Task<T> SaveAsync(T item, Func<int, T> withId, CancellationToken cancellationToken)
    {
        // One lock per store instance serializes saves, so two new items in this process never get
        // the same id.
        using var saveLock = await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false);
        if (_getId(item) == 0)
        {
            var all = await GetAsync(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
            // The next id is the highest plus one: ids 1 and 4 give 5, and an empty store gives 1.
            item = withId(all.Select(_getId).DefaultIfEmpty().Max() + 1);
        }

        using var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Delete and create run in one transaction and replace the document without a timestamp
        // check, so the last save wins.
        await _database.DeleteAsync<T>(transaction, DocumentQuery.All.WithIds(_getId(item).ToString()), cancellationToken).ConfigureAwait(false);
        item = await _database.CreateAsync(transaction, item, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        return item;
    }

    protected async Task DeleteAsync(DocumentQuery query, CancellationToken cancellationToken)
    {
        using var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        await _database.DeleteAsync<T>(transaction, query, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
    }
}
