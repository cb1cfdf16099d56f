using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// The operations the caller's server roles grant.
/// </summary>
public record AuthorizationToken(IReadOnlySet<Operation> Operations)
{
    public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

    public bool IsAuthorized(Operation operation) => Operations.Contains(operation);
}

public static class AuthorizationTokenExtensions
{
    public static void AssertAuthorized(this AuthorizationToken token, Operation operation)
    {
        if (!token.IsAuthorized(operation))
        {
            throw new OperationNotAuthorizedException(operation);
        }
    }
}

/// <summary>
/// The caller lacks an operation (answered 403).
/// </summary>
public class OperationNotAuthorizedException(Operation operation) : Exception($"Operation {operation} is not authorized.");

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

/// <summary>
/// Both read the ambient <see cref="UserContext" />, which sign-in sets for each request.
/// </summary>
public class UserContextAccessor : IAuthorizationTokenAccessor, IUserAccessor
{
    public AuthorizationToken Token => UserContext.Current?.AuthorizationToken ?? AuthorizationToken.NotSet;

    public ServerUser User => UserContext.Current?.MyUser ?? throw new InvalidOperationException("No user is signed in.");
}
