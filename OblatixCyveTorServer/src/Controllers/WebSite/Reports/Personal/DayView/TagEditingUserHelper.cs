using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>
/// Whose tags the signed-in user may edit: their own, and with <see cref="Operation.EditContent" />
/// every other user's too.
/// </summary>
public class TagEditingUserHelper(IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserDatabase userDatabase)
{
    /// <summary>
    /// The user named, or the signed-in user when none is; another user needs
    /// <see cref="Operation.EditContent" />.
    /// </summary>
    public async Task<ServerUser> GetUserForTagEditingAsync(int? userId, CancellationToken cancellationToken = default)
    {
        var user = userAccessor.User;
        if (userId == null || userId == user.UserId)
        {
            return user;
        }

        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);
        return await userDatabase.GetUserAsync(userId.Value, cancellationToken).ConfigureAwait(false) ?? throw new UserNotFoundException();
    }

    /// <summary>
    /// The other users whose tags may be edited.
    /// </summary>
    public async Task<ServerUser[]> GetUsersForTagEditingAsync(CancellationToken cancellationToken = default)
    {
        if (!authorizationTokenAccessor.Token.IsAuthorized(Operation.EditContent))
        {
            return [];
        }

        var users = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        return users.Where(u => u.UserId != userAccessor.User.UserId).ToArray();
    }
}
