using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Creates a user source.
    /// </summary>
    /// <remarks>
    /// Call this function only when you want to create a new user, not update an existing one.
    /// </remarks>
    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        return new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    /// <summary>
    /// Removes all the user references throughout UserService.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await DeleteAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        return await IsOperationAllowedAsync(currentUserId, user, serverUserOperation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes all custom work time settings for a user.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await Remove(userId, cancellationToken).ConfigureAwait(false);
    }
}
