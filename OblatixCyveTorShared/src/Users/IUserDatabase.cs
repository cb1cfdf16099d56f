namespace Oblatix.CyveTor.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) => GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    /// <summary>
    /// Every user not marked as deleted, archived ones too.
    /// </summary>
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the user; a user with id 0 is created and given the next free id.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

    Task DeleteAsync(int userId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Which users to read; by default all but those marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new();

    public int[]? UserIds { get; init; }

    public string? UserType { get; init; }

    public string? UserKey { get; init; }

    public bool IncludeArchived { get; init; } = true;

    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public bool Matches(ServerUser user) =>
        (UserIds == null || UserIds.Contains(user.UserId))
        && (UserType == null || user.UserType == UserType)
        && (UserKey == null || user.UserKey == UserKey)
        && (IncludeArchived || !user.Archived)
        && (IncludeMarkedAsDeleted || !user.Deleted);
}
