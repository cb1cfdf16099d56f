using Oblatix.CyveTor.Server.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// A user's context: the operations of their server roles and their settings over the global ones.
/// </summary>
public class UserContextFactory(AuthorizationReader authorizationReader)
{
    public async Task<UserContext> CreateAsync(ServerUser user, CancellationToken cancellationToken = default) =>
        new(user, await authorizationReader.GetAuthorizationTokenAsync(user.UserId, cancellationToken).ConfigureAwait(false), SettingsScopesFactory.Create(user.UserId));
}
