using System.Net.Mail;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Where a user comes from: its type and key identify the server user.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string? Username { get; }

    ServerUserSource SourceType { get; }

    bool BelongsToServerMultitenancyDomain { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name);

/// <summary>
/// A user of the server's own sign-in: the username is an e-mail address, lower-cased the key. Its secrets
/// are plain, as given by the client or the administrator.
/// </summary>
public class CyveTorUser(
    string username,
    string? displayName = null,
    string? password = null,
    string? token = null,
    string? cookieSecret = null,
    string? lockSecret = null,
    string? passwordResetSecret = null) : IUserSource
{
    public const string Type = "CyveTor";

    public string UserType => Type;

    public string UserKey => Username.ToLower();

    public string Username { get; } = username;

    public string? DisplayName { get; } = displayName;

    public string? Password { get; } = password;

    public string? Token { get; } = token;

    public string? CookieSecret { get; } = cookieSecret;

    public string? LockSecret { get; } = lockSecret;

    public string? PasswordResetSecret { get; } = passwordResetSecret;

    public DateTime? PasswordResetDate { get; init; }

    public ServerUserSource SourceType => ServerUserSource.CyveTor;

    public bool BelongsToServerMultitenancyDomain => false;

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(DisplayName));
}

/// <summary>
/// The user found or created, and whether it existed before.
/// </summary>
public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);
