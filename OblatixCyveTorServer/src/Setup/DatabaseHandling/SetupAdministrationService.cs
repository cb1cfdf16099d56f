using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// The setup pages read the administrator list here, before the rest of the server is running.
/// </summary>
public class SetupAdministrationService(ISetupDatabaseServiceProvider setupDatabaseServiceProvider)
{
    /// <summary>
    /// The usernames of the users who hold the server's administrator role.
    /// </summary>
    public async Task<string[]> GetAdministratorsAsync(CancellationToken cancellationToken)
    {
        var roles = setupDatabaseServiceProvider.GetRequiredService<ServerRoleDatabase>();
        var administrators = new List<string>();
        foreach (var user in await setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false))
        {
            // This makes one role query per user. A user is added at most once, however many roles
            // they hold.
            if ((await roles.GetUserRolesAsync(user.UserId, cancellationToken).ConfigureAwait(false)).Any(x => x.RoleId == ServerRole.Administrator.Id))
            {
                administrators.Add(user.Username);
            }
        }

        // The list is empty when no user holds the administrator role.
        return administrators.ToArray();
    }
}
