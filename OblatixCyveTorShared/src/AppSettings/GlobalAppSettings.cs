using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings in the Core database: one document per scope ("Global", "User/5"), a user's laid
/// over the global one. Snapshots read a per-scope cache; an updater changes the most specific of
/// its scopes and holds that scope's lock until disposed.
/// </summary>
public class GlobalAppSettings
{
    private readonly SqlCoreDocumentDatabase _database;
    private readonly ConcurrentDictionary<string, StoredScope> _cache = new();
    private readonly AsyncLockWithKey _updateLocks = new();

    public GlobalAppSettings(SqlCoreDocumentDatabase database)
    {
        _database = database;
        // Scope and Timestamp are kept in the row's id and timestamp columns, not in the JSON. On
        // read the metadata puts them back, so the stored content holds Settings only.
        _database.Configure(DocumentConfiguration.Create<SettingsDocument>()
            .SetDocumentType("AppSettings")
            .SetComputedId(d => d.Scope)
            .SetComputedTimestamp(d => d.Timestamp, t => RandomSequence.Parse(t)!.Next().Format())
            .DoNotSerialize(d => d.Scope)
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdateDocumentMetadata((d, metadata) =>
            {
                d.Scope = metadata.Id;
                d.Timestamp = metadata.Timestamp;
                return d;
            }));
    }

    /// <summary>
    /// With no user context, only the global scope is read or updated.
    /// </summary>
    private static SettingsScope[] AmbientScopes => UserContext.Current?.SettingsScopes ?? [SettingsScope.Global];

    public IGlobalAppSettingsSnapshot GetSnapshot() => CreateSnapshot(AmbientScopes);

    /// <summary>
    /// A user's settings over the global ones; with no user, the ambient scopes when
    /// <paramref name="useCurrentUser" /> is set, else the global scope.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(int? userId, bool useCurrentUser) =>
        userId != null ? CreateSnapshot(Server.AppSettings.SettingsScopesFactory.Create(userId.Value))
        : useCurrentUser ? GetSnapshot()
        : GetSnapshotForGlobalScope();

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => CreateSnapshot([SettingsScope.Global]);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(AmbientScopes, null, cancellationToken);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([SettingsScope.Global], null, cancellationToken);

    /// <summary>
    /// An updater of the last of <paramref name="scopes" />, read fresh from the database. Waiting
    /// longer than <paramref name="lockTimeout" /> for another updater of that scope is cancelled.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(
        SettingsScope[] scopes,
        TimeSpan? lockTimeout = null,
        CancellationToken cancellationToken = default)
    {
        // The scopes must not be empty. The last and most specific one is the one locked and
        // updated.
        var scope = scopes[^1];
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A null timeout waits without limit, but the wait still ends on the caller's token.
        timeout.CancelAfter(lockTimeout ?? Timeout.InfiniteTimeSpan);
        // Locking before the read means no other updater in this process can commit this scope
        // between this read and this updater's commit.
        var updateLock = await _updateLocks.LockAsync(scope.Key, timeout.Token).ConfigureAwait(false);
        try
        {
            // This is loaded fresh rather than from the cache. It uses the caller's token, so the
            // lock timeout bounds only the wait.
            var stored = await LoadAsync(scope, cancellationToken).ConfigureAwait(false);
            var layers = scopes[..^1].Select(s => (s, new DynamicSettings(Read(s).Json)))
                .Append((scope, new DynamicSettings(stored.Json)))
                .ToArray();
            return new Updater(this, layers, stored.Timestamp, updateLock);
        }
        catch
        {
            // No updater took ownership of the lock, so it is released here.
            updateLock.Dispose();
            throw;
        }
    }

    public async Task DeleteUserSettingsAsync(int userId, CancellationToken cancellationToken = default)
    {
        var key = new SettingsScope("User", userId.ToString()).Key;
        // This is the same lock updaters hold, so the delete waits for any open updater of this
        // user.
        using var updateLock = await _updateLocks.LockAsync(key, cancellationToken).ConfigureAwait(false);
        using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
        {
            await _database.DeleteAsync<SettingsDocument>(transaction, DocumentQuery.All.WithIds(key), cancellationToken).ConfigureAwait(false);
            transaction.Commit();
        }

        // The cache entry is dropped after the commit, so the next read loads the scope again.
        _cache.TryRemove(key, out _);
    }

    private DynamicSettingsSnapshot CreateSnapshot(SettingsScope[] scopes) =>
        new(scopes.Select(s => (s, new DynamicSettings(Read(s).Json))).ToArray());

    /// <summary>
    /// A miss loads the scope; what a commit cached meanwhile is kept.
    /// </summary>
    private StoredScope Read(SettingsScope scope) =>
        _cache.TryGetValue(scope.Key, out var stored)
            ? stored
            : _cache.GetOrAdd(scope.Key, LoadAsync(scope, CancellationToken.None).GetAwaiter().GetResult());

    private async Task<StoredScope> LoadAsync(SettingsScope scope, CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var documents = await _database.GetAsync<SettingsDocument>(connection, DocumentQuery.All.WithIds(scope.Key), cancellationToken)
            .ConfigureAwait(false);
        var document = documents.FirstOrDefault();
        // A missing document reads as an empty object with no timestamp, which makes the first
        // commit a create.
        return new StoredScope(document?.Settings.ToJsonString() ?? "{}", document?.Timestamp);
    }

    private sealed record StoredScope(string Json, string? Timestamp);

    private sealed class SettingsDocument
    {
        public string Scope { get; set; } = "";

        public JsonObject Settings { get; set; } = new();

        public string? Timestamp { get; set; }
    }

    private sealed class Updater(
        GlobalAppSettings owner,
        (SettingsScope Scope, DynamicSettings Settings)[] layers,
        string? timestamp,
        IDisposable updateLock)
        : DynamicSettingsUpdater(layers)
    {
        private string? _timestamp = timestamp;

        public override async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            var json = Changed.Serialize();
            var document = new SettingsDocument { Scope = Layers[^1].Scope.Key, Settings = JsonNode.Parse(json)!.AsObject(), Timestamp = _timestamp };
            var database = owner._database;
            using (var transaction = await database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // A create fails if the scope was stored meanwhile, and an update fails if its
                // timestamp changed. Both throw DBConcurrencyException.
                document = _timestamp == null
                    ? await database.CreateAsync(transaction, document, cancellationToken).ConfigureAwait(false)
                    : await database.UpdateAsync(transaction, document, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }

            // Keeping the new timestamp lets the same updater commit again without a conflict.
            _timestamp = document.Timestamp;
            owner._cache[document.Scope] = new StoredScope(json, _timestamp);
        }

        public override void Dispose() => updateLock.Dispose();
    }
}
