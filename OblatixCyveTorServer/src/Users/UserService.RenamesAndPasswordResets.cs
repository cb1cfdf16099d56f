/*
 * Resolves case-insensitive username clashes by keeping one user per name and renaming the others,
 * and resets a stored user's password either after a reset-secret match or without one. Each
 * operation loads users from the user database, builds an updated user value and saves it back
 * through the same database. A profiler scope covers each whole call. The password resets check
 * their input first and return null when no matching user is found.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.RenameDuplicateUsernames", null);
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Users without a username are dropped, so they never take part in grouping or renaming.
        var usersByName = allUsers.Where(u => u.Username != null);

        // Grouping ignores case, so "Anna" and "anna" clash; only groups holding more than one
        // user go on to renaming.
        var duplicateNames = usersByName
            .GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key!, g => g.ToArray())
            .Where(names => names.Value.Length > 1);

        foreach (var (username, users) in duplicateNames)
        {
            // Under Windows authentication, the user whose key equals the Windows account SID
            // found for this name is kept; with no such account or no match, the first user in the
            // group stays.
            var windowsUser = _globalAppSettings.GetSnapshot(null, false).AuthenticationType() == "Windows"
                ? _windowsUserFinder.Find(username)
                : null;
            var activeUser = windowsUser != null
                ? users.SingleOrDefault(u => u.UserKey == windowsUser.Sid) ?? users[0]
                : users[0];

            var i = 0;
            foreach (var user in users.Where(u => u != activeUser))
            {
                // Each user's own spelling gets the suffix, e.g. for "bob", "Bob", "BOB" with
                // "bob" kept: "Bob_old" then "BOB_old1".
                var newUsername = user.Username + "_old" + (i == 0 ? "" : i.ToString());
                await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                i++;
            }
        }
    }

    public async Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordAsync", null);
        // All four values must be non-empty, otherwise an ArgumentException is thrown before any
        // database access.
        if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret)
            || string.IsNullOrEmpty(cyveTorUser.Password)
            || string.IsNullOrEmpty(cyveTorUser.Token)
            || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            throw new ArgumentException("ResetPassword arguments are missing.");

        // SingleOrDefault gives null when no user has this type and key.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
        var serverUser = users.SingleOrDefault();
        // Null is returned unless a user was found, has a pending reset secret, and that secret
        // wrapped by CyveTorSecret.Create compares equal to the supplied one.
        if (serverUser == null || serverUser.PasswordResetSecret == null || CyveTorSecret.Create(serverUser.PasswordResetSecret) != cyveTorUser.PasswordResetSecret)
            return null;
        // The plain password is only hashed; the token and cookie secret are wrapped and stored
        // with it, and the saved user is returned.
        var newPasswordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        var token = CyveTorSecret.Token(cyveTorUser.Token);
        var cookieSecret = CyveTorSecret.Token(cyveTorUser.CookieSecret);
        var updated = serverUser.ResetPassword(newPasswordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Unlike ResetPasswordAsync, no reset secret is required or checked, so any user found by type
    /// and key is reset.
    /// </summary>
    public async Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordHardAsync", null);
        if (string.IsNullOrEmpty(cyveTorUser.Password)
            || string.IsNullOrEmpty(cyveTorUser.Token)
            || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            throw new ArgumentException("ResetPasswordHard arguments are missing.");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
        var serverUser = users.SingleOrDefault();
        if (serverUser == null)
            return null;
        var newPasswordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        var token = CyveTorSecret.Token(cyveTorUser.Token);
        var cookieSecret = CyveTorSecret.Token(cyveTorUser.CookieSecret);
        var updated = serverUser.ResetPasswordHard(newPasswordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
    }
}
