using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// The user accounts: creating, finding, locking, passwords, profile, rights and deleting.
/// </summary>
public interface IUserService
{
    bool CanEditUsers { get; }

    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

    /// <summary>
    /// A user created over the license limit is saved archived, not refused.
    /// </summary>
    Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken);

    Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);

    Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken);

    Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);

    Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Only users of the CyveTor type are changed; a user with a password also gets new reset
    /// secrets.
    /// </summary>
    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);

    Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken);

    Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default);

    Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken);

    /// <summary>
    /// True when the operation is among those built for the user from the authentication type,
    /// currentUserId and the license count.
    /// </summary>
    Task<bool> IsOperationAllowedAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken);

    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllUsersOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken);

    /// <summary>
    /// Returns null when no stored user has the same type and key.
    /// </summary>
    Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken);

    /// <summary>
    /// Marks the user as deleted, then removes it with everything attached to it.
    /// </summary>
    Task Delete(int userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the user with everything attached to it.
    /// </summary>
    Task DeleteAsync(ServerUser user, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the user from the custom work times.
    /// </summary>
    Task Remove(int userId, CancellationToken cancellationToken = default);

    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);

    Task RenameDuplicateUsernames(CancellationToken cancellationToken);
}
