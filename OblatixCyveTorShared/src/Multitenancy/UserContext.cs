using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Who the current request or background run acts for, and the settings scopes it reads.
/// <see cref="Current" /> flows with the async call; null outside any user's context.
/// </summary>
public record UserContext(SettingsScope[] SettingsScopes)
{
    public UserContext(ServerUser myUser, AuthorizationToken authorizationToken, SettingsScope[] settingsScopes)
        : this(settingsScopes)
    {
        MyUser = myUser;
        AuthorizationToken = authorizationToken;
        UserId = myUser.UserId;
    }

    public int? UserId { get; init; }

    public ServerUser? MyUser { get; init; }

    public AuthorizationToken AuthorizationToken { get; init; } = AuthorizationToken.NotSet;

    private static readonly AsyncLocal<UserContext?> Ambient = new();

    public static UserContext? Current
    {
        get => Ambient.Value;
        set => Ambient.Value = value;
    }
}

/// <summary>
/// Makes a context the ambient one until the returned scope is disposed.
/// </summary>
public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
    public IDisposable Create(UserContext userContext)
    {
        var previous = UserContext.Current;
        UserContext.Current = userContext;
        return new AsyncHelpers.AsyncLock.Releaser(() => UserContext.Current = previous);
    }
}
