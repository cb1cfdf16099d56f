using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Record equality compares Type and Id, so any key with Type "Server" and a null Id equals Server.
/// </summary>
public record ResourceKey(string Type, int? Id = null)
{
    public static readonly ResourceKey Server = new("Server");
}

/// <summary>
/// What users may do, read from the server roles they hold.
/// </summary>
public class AuthorizationReader(ServerRoleDatabase serverRoleDatabase)
{
    /// <summary>
    /// Only roles held on the Server resource count. Their operations are merged into one set, so
    /// an operation granted by two roles appears once.
    /// </summary>
    public async Task<AuthorizationToken> GetAuthorizationTokenAsync(int userId, CancellationToken cancellationToken = default)
    {
        var roles = await serverRoleDatabase.GetUserRolesAsync(userId, cancellationToken).ConfigureAwait(false);
        return new AuthorizationToken(roles.Where(r => r.Resource == ResourceKey.Server).SelectMany(r => ServerRole.Get(r.RoleId).Operations).ToHashSet());
    }

    /// <summary>
    /// Those of <paramref name="users" /> that hold <paramref name="operation" /> on <paramref name="resource" />.
    /// </summary>
    public async Task<ServerUser[]> GetAuthorizedUsersAsync(ResourceKey resource, Operation operation, IEnumerable<ServerUser> users, CancellationToken cancellationToken = default)
    {
        // All users' roles are read once, not once per user. A user with no role document gets an
        // empty list and is left out.
        var roles = await serverRoleDatabase.GetAllUserRolesAsync(cancellationToken).ConfigureAwait(false);
        return users
            .Where(user => roles.GetValueOrDefault(user.UserId, []).Any(r => r.Resource == resource && ServerRole.Get(r.RoleId).Operations.Contains(operation)))
            .ToArray();
    }
}
