using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

/// <summary>
/// The server roles of each user, one document per user.
/// </summary>
public class ServerRoleDatabase(SqlCoreDocumentDatabase database)
    : DocumentStore<UserServerRoles>(database, "UserServerRoles", r => r.UserId)
{
    /// <summary>
    /// The document id is the user id as a string. No document gives an empty array, and more than
    /// one makes SingleOrDefault throw.
    /// </summary>
    public async Task<ServerRoleAssignment[]> GetUserRolesAsync(int userId, CancellationToken cancellationToken = default) =>
        (await GetAsync(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken).ConfigureAwait(false)).SingleOrDefault()?.Roles ?? [];

    /// <summary>
    /// The server roles of every user that holds any, by user id.
    /// </summary>
    public async Task<Dictionary<int, ServerRoleAssignment[]>> GetAllUserRolesAsync(CancellationToken cancellationToken = default) =>
        (await GetAsync(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).ToDictionary(r => r.UserId, r => r.Roles);

    /// <summary>
    /// Reads the current roles, appends the new one and saves the whole document. Distinct keeps an
    /// already held assignment from being stored twice.
    /// </summary>
    public async Task AddAsync(int userId, ServerRoleAssignment assignment, CancellationToken cancellationToken = default)
    {
        var roles = new UserServerRoles(userId, (await GetUserRolesAsync(userId, cancellationToken).ConfigureAwait(false)).Append(assignment).Distinct().ToArray());
        await SaveAsync(roles, id => roles with { UserId = id }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the user's entire role document, not single assignments.
    /// </summary>
    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken = default) =>
        DeleteAsync(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken);
}

/// <summary>
/// UserId is the document id, one document per user.
/// </summary>
public record UserServerRoles(int UserId, ServerRoleAssignment[] Roles);
