using System.Security.Principal;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Windows accounts by name ("DOMAIN\user") or security id. Off Windows no account is found.
/// </summary>
public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityId);
}

/// <summary>
/// A Windows account; its security id is the server user's key.
/// </summary>
public record WindowsUser(string Sid, string Username) : IUserSource
{
    public const string Type = "Windows";

    public string UserType => Type;

    public string UserKey => Sid;

    public ServerUserSource SourceType => ServerUserSource.CyveTorNativeWindows;

    /// <summary>
    /// Windows accounts are never in the multitenancy domain.
    /// </summary>
    public bool BelongsToServerMultitenancyDomain => false;

    /// <summary>
    /// Windows accounts carry no details, so a null value is returned at once.
    /// </summary>
    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(null));
}

public class WindowsUserFinder : IWindowsUserFinder
{
    public WindowsUser? Find(string username)
    {
        // NTAccount translation is Windows-only, so on other systems this returns before touching
        // it.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // A name that maps to no account throws IdentityNotMappedException, which becomes
            // null. Other exceptions propagate.
            return new WindowsUser(new NTAccount(username).Translate(typeof(SecurityIdentifier)).Value, username);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }

    public WindowsUser? FindBySecurityId(string securityId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // A malformed id string makes the SecurityIdentifier constructor throw
            // ArgumentException, which is not caught here.
            return new WindowsUser(securityId, new SecurityIdentifier(securityId).Translate(typeof(NTAccount)).Value);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
