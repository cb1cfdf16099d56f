/*
 * Implements the IUserService members that look up a user by user type and key, record a password
 * reset, and compute each user's allowed operations. Lookups query the user database and expect at
 * most one match. Both lookups are timed under Profiler tasks.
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
    public partial class UserService : IUserService
    {
        async Task<ServerUser> IUserService.ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync"))
            {
                // Both the reset secret and the reset date are required; if either is missing, it
                // throws before any database access.
                if (String.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || cyveTorUser.PasswordResetDate == null)
                    throw new ArgumentException("ForgetPassword arguments are missing.");
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault gives null when no user matches and throws if several do.
                var user = users.SingleOrDefault();
                // A user with a non-empty LockSecret is left unchanged, and null is returned, the
                // same as for an unknown user.
                if (user != null && String.IsNullOrEmpty(user.LockSecret))
                {
                    // Only the hashed reset secret is stored on the returned user copy, which is
                    // then saved.
                    var updatedUser = user.ForgetPassword(cyveTorUser.PasswordResetSecret.ToSecretHash(), cyveTorUser.PasswordResetDate.Value);
                    return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
                }
                return null;
            }
        }

        async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> IUserService.GetAllUsersOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // The license check runs once per call and applies to every user in the result.
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
            // ToDictionary throws if two users share a UserId.
            return users.ToDictionary(user => user.UserId, user => usersOperationBuilder.Build(user));
        }

        async Task<ServerUser> IUserService.GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetAsync"))
            {
                var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                return users.SingleOrDefault();
            }
        }
    }
}
