using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// What the current user may do to another user's account.
/// </summary>
public enum ServerUserOperation
{
    SetPrimaryTeam,
}

/// <summary>
/// The operations on one user allowed to the current user.
/// </summary>
public class UserAllowedOperationsBuilder
{
    /// <summary>
    /// The sign-in type, the current user and the licence limit none of the operations there are.
    /// </summary>
    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
    {
    }

    /// <summary>
    /// Any user's primary team may be set.
    /// </summary>
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => new HashSet<ServerUserOperation> { ServerUserOperation.SetPrimaryTeam };
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => userBuilder.Build(user);
}
