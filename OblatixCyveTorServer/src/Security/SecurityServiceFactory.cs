using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Adds administrators for the sign-in type of the server.
/// </summary>
public class SecurityServiceFactory(IUserService userService, IWindowsUserFinder windowsUserFinder, ServerRoleDatabase serverRoleDatabase, TokenGenerator tokenGenerator)
{
    public SecurityService Create(string authenticationType) => new(authenticationType, userService, windowsUserFinder, serverRoleDatabase, tokenGenerator);
}

public class SecurityService(
    string authenticationType,
    IUserService userService,
    IWindowsUserFinder windowsUserFinder,
    ServerRoleDatabase serverRoleDatabase,
    TokenGenerator tokenGenerator)
{
    /// <summary>
    /// Windows: the account "DOMAIN\user", or the one the server runs as when null. Otherwise a
    /// CyveTor user with the e-mail and password, created or given the new password. Either gets the
    /// administrator role. A user created past the licence limit is archived.
    /// </summary>
    public async Task<AddAdministratorResult> AddAdministratorAsync(string? userNameOrEmail, string? password, CancellationToken cancellationToken)
    {
        ServerUser user;
        if (authenticationType == WindowsUser.Type)
        {
            var windowsUser = windowsUserFinder.Find(userNameOrEmail ?? Environment.UserDomainName + "\\" + Environment.UserName);
            if (windowsUser == null)
            {
                return AddAdministratorResult.NotFound;
            }

            user = (await userService.GetOrCreateUserAsync(windowsUser, cancellationToken).ConfigureAwait(false)).ServerUser;
        }
        else
        {
            var cyveTorUser = new CyveTorUser(userNameOrEmail ?? "", null, password, tokenGenerator.Generate(), tokenGenerator.Generate(), tokenGenerator.Generate());
            if (!cyveTorUser.ValidateEmail())
            {
                return AddAdministratorResult.InvalidUsername;
            }

            if (string.IsNullOrEmpty(password))
            {
                return AddAdministratorResult.InvalidPassword;
            }

            if (await userService.GetAsync(cyveTorUser, cancellationToken).ConfigureAwait(false) == null)
            {
                await userService.CreateUserAsync(cyveTorUser, cancellationToken).ConfigureAwait(false);
                user = (await userService.UnlockUserAsync(cyveTorUser, cancellationToken).ConfigureAwait(false))!;
            }
            else
            {
                user = await userService.ResetPasswordHardAsync(cyveTorUser, cancellationToken).ConfigureAwait(false);
            }
        }

        await serverRoleDatabase.AddAsync(user.UserId, new ServerRoleAssignment(ServerRole.Administrator.Id, ResourceKey.Server), cancellationToken).ConfigureAwait(false);
        return AddAdministratorResult.Created;
    }
}
