/*
 * Applies single-field updates to stored users and refreshes user names from Windows account
 * details. Each method loads the user through _userDatabase, applies an update method to it, and
 * passes the result to SaveAsync. SetMailErrorAsync and SetPrimaryTeamAsync work by user id.
 * UnlockUserAsync looks the account up by user type and key and only proceeds when the supplied
 * lock secret matches the stored one. The name refresh runs user by user and saves only when the
 * username or display name has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
  #nullable enable
  public partial class UserService : IUserService
  {
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
      using var task = Profiler.Task($"{nameof(UserService)}.{nameof(SetMailErrorAsync)}");
      // SingleOrDefault throws if the query matches more than one user, so the id is expected to
      // be unique.
      var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
      if (user == null)
        throw new ArgumentException($"User with id {userId} could not be found.");
      if (user.UserType != CyveTorUser.Type)
        throw new InvalidOperationException("Invalid user type");
      // Mail errors are recorded only for CyveTor accounts that still hold a lock secret.
      if (string.IsNullOrEmpty(user.LockSecret))
        throw new InvalidOperationException("Invalid user active status.");
      user = user.SetMailError(mailError);
      await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
      using var profilerTask = Profiler.Task($"{nameof(UserService)}.{nameof(SetPrimaryTeamAsync)}");
      var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
      // Unlike SetMailErrorAsync, a missing user yields null here rather than an exception.
      if (user == null)
        return null;
      user = user.SetPrimaryTeamId(primaryTeamId);
      return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
      using var task = Profiler.Task($"{nameof(UserService)}.{nameof(UnlockUserAsync)}");
      // Throws InvalidCastException if the source is not a CyveTorUser.
      var cyveTorUser = (CyveTorUser)user;
      if (string.IsNullOrEmpty(cyveTorUser.LockSecret) || string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
        throw new ArgumentException("UnlockUser arguments are missing.");
      // The lookup ignores the caller's token because it passes CancellationToken.None; only the
      // later save can be cancelled.
      var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), CancellationToken.None).ConfigureAwait(false);
      var currentUser = users.SingleOrDefault();
      // Returns null rather than throwing when the account is missing, was never locked, or the
      // supplied lock secret does not match the stored hash.
      if (currentUser?.LockSecret == null || CyveTorSecret.Create(currentUser.LockSecret) != cyveTorUser.LockSecret)
        return null;
      // The password is stored hashed, the token and cookie secret as secret hashes.
      var hashedPassword = _passwordHasher.HashPassword(cyveTorUser.Password);
      var token = CyveTorSecret.Token(cyveTorUser.Token);
      var cookieSecret = CyveTorSecret.Token(cyveTorUser.CookieSecret);
      // Unlock receives values that are already hashed, so the plain password and token never
      // reach the database call.
      var updatedUser = currentUser.Unlock(hashedPassword, token, cookieSecret);
      return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }

    private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
      using var profilerTask = Profiler.Task($"{nameof(UserService)}.{nameof(UpdateNameFromActiveDirectory)}");
      var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

      // The user key is treated as a Windows security id, and the lookup only happens when the
      // authentication type equals "Windows" exactly. Any other setting leaves the user unchanged.
      var windowsUser = authenticationType == "Windows"
        ? _windowsUserFinder.FindBySecurityId(user.UserKey)
        : null;
      if (windowsUser == null)
        return;

      // The details call is given a 30 second limit; a null result leaves userName null.
      var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

      var userName = userDetails?.Name;
      // This skips the save when no new name is known or the name is unchanged, and the username
      // also matches. For example, with details name null and a different Windows username, it
      // still saves the new username and keeps the old display name.
      if ((userName == null || user.DisplayName == userName) && user.Username == windowsUser.Username)
        return;

      await _userDatabase.SaveAsync(user.Update(windowsUser.Username, userName ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
    }

    private async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
      using var task = Profiler.Task($"{nameof(UserService)}.{nameof(UpdateNamesFromActiveDirectory)}");
      // Users are refreshed one after another; an exception from one stops the rest.
      foreach (var item in users)
        await UpdateNameFromActiveDirectory(item, cancellationToken).ConfigureAwait(false);
    }
  }
}
