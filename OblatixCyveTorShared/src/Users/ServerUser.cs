/*
 * Holds one server user's identity, hashed secrets and status flags, and changes it only by
 * returning copies made with `with`, so a caller must keep and save the returned value. Lock
 * clears the password, device token and cookie secret and sets a lock secret. Unlock goes through
 * ResetPassword, which also drops any pending reset secret and date, before it removes the lock
 * secret. Archive and Delete only set flags, which UserDatabaseQuery.Matches then filters on.
 */
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user of the server. Secrets are kept only as hashes: the password through the password hasher,
/// the device token, cookie, lock and reset secrets as <see cref="CyveTorSecret" /> hashes. A locked
/// user has a lock secret and no password until unlocked with it.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }

    public string UserType { get; init; } = "";

    public string UserKey { get; init; } = "";

    public string Username { get; init; } = "";

    public string? Name { get; init; }

    [JsonIgnore]
    public string DisplayName => string.IsNullOrEmpty(Name) ? Username : Name;

    public string? Password { get; init; }

    public string? Token { get; init; }

    public string? CookieSecret { get; init; }

    public string? LockSecret { get; init; }

    public string? PasswordResetSecret { get; init; }

    public DateTime? PasswordResetDate { get; init; }

    public string? MailError { get; init; }

    public int? PrimaryTeamId { get; init; }

    /// <summary>
    /// Archived (deactivated) users keep their data, cannot sign in and do not count against the licence.
    /// </summary>
    public bool Archived { get; init; }

    /// <summary>
    /// Marked as deleted; its references are removed later.
    /// </summary>
    public bool Deleted { get; init; }

    public ServerUserSource SourceType { get; init; }

    public bool BelongsToServerMultitenancyDomain { get; init; }

    /// <summary>
    /// UserId stays 0, which SaveAsync treats as a new user to be given the next free id. The int
    /// sourceType is cast unchecked, so 1 becomes CyveTor and the default 0 becomes Unknown.
    /// </summary>
    public static ServerUser CreateNew(
        string userSourceType,
        string userKey,
        string username,
        string? name,
        string? password = null,
        string? token = null,
        string? cookieSecret = null,
        string? lockSecret = null,
        int sourceType = 0,
        int? primaryTeamId = null) =>
        new()
        {
            UserType = userSourceType,
            UserKey = userKey,
            Username = username,
            Name = name,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            SourceType = (ServerUserSource)sourceType,
            PrimaryTeamId = primaryTeamId,
        };

    public ServerUser Update(string username, string? name, string userKey) => this with { Username = username, Name = name, UserKey = userKey };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => Archive();

    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// The reset secret and date are kept, so a reset started before the lock stays pending.
    /// </summary>
    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret, Password = null, Token = null, CookieSecret = null };

    /// <summary>
    /// The result has no reset secret or date, because ResetPassword calls RemoveResetPassword.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) => ResetPassword(password, token, cookieSecret) with { LockSecret = null };

    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Gives the same result as ResetPassword.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => ResetPassword(password, token, cookieSecret);

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}

/// <summary>
/// Members are numbered from 0 in this order, and CreateNew depends on that when it casts its int
/// argument.
/// </summary>
public enum ServerUserSource
{
    Unknown,
    CyveTor,
    CyveTorNativeWindows,
}

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + "/" + userKey;
}

public class UserNotFoundException() : NotFoundException("User not found.");
