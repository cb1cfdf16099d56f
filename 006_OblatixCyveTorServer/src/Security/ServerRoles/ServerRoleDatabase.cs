using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

/// <summary>
/// The server roles of each user, one document per user.
/// </summary>
public class ServerRoleDatabase(SqlCoreDocumentDatabase database)
    : DocumentStore<UserServerRoles>(database, "UserServerRoles", r => r.UserId)
{
    public async Task<ServerRoleAssignment[]> GetUserRolesAsync(int userId, CancellationToken cancellationToken = default) =>
        (await GetAsync(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken).ConfigureAwait(false)).SingleOrDefault()?.Roles ?? [];

    public async Task AddAsync(int userId, ServerRoleAssignment assignment, CancellationToken cancellationToken = default)
    {
        var roles = await GetUserRolesAsync(userId, cancellationToken).ConfigureAwait(false);
        await SaveAsync(new UserServerRoles(userId, roles.Append(assignment).Distinct().ToArray()), userId, _ => throw new InvalidOperationException(), cancellationToken)
            .ConfigureAwait(false);
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken = default) =>
        DeleteAsync(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken);
}

public record UserServerRoles(int UserId, ServerRoleAssignment[] Roles);
