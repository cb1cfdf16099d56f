using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The users, one document each, filtered in memory by the query.
/// </summary>
public class UserDatabase(SqlCoreDocumentDatabase database) : DocumentStore<ServerUser>(database, "User", u => u.UserId), IUserDatabase
{
    /// <summary>
    /// Reads every user document and filters in memory, so the cost grows with the whole store, not
    /// with the match count.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default) =>
        (await GetAsync(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();

    /// <summary>
    /// Gives null when no user matches. SingleOrDefault throws if two documents carry the same id.
    /// </summary>
    public async Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken = default) =>
        (await GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// The store gets a callback that copies the user with an id. The instance passed in is not
    /// modified by it.
    /// </summary>
    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default) =>
        SaveAsync(user, id => user with { UserId = id }, cancellationToken);

    public Task DeleteAsync(int userId, CancellationToken cancellationToken = default) =>
        DeleteAsync(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken);
}
