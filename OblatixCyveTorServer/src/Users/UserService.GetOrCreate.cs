/*
 * Finds the server-side user record that matches a user source's type and key, creating and saving
 * one when none exists, and updates its stored username to match the source. Calls for the same
 * type and key are serialized by a keyed lock, so two concurrent requests cannot both create a
 * record. A new record is archived at once if the count of non-archived users has reached the
 * license limit. A batch method resolves sources one after another, and a separate method locks an
 * existing record using a value derived from the source's lock secret.
 */
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync (Oblatix.CyveTor.Shared.Users.IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task ("UserService.GetOrCreateUserAsync");

            // The lock key is the formatted type and key, so only calls for the same user wait on
            // each other. Because of `using var`, the lock is held until the method returns,
            // covering both the lookup and any save.
            using var getOrCreateUserLock = await _getOrCreateUserLock.LockAsync (UserTypeAndKey.Format(userSource.UserType, userSource.UserKey),
                cancellationToken).ConfigureAwait (false);

            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the query returns more than one record for this type and
            // key.
            var serverUser = serverUsers.SingleOrDefault();

            if (serverUser == null)
            {
                // Exact type match, so subclasses of CyveTorUser still get created here.
                // CyveTorUser accounts are never created by this method and must already exist.
                if (userSource.GetType () == typeof (CyveTorUser))
                {
                    throw new UserNotFoundException ();
                }

                using var _2 = Profiler.Task ("CreateUser");

                // The source gets a ten-second timeout to fetch its details, and a null name is
                // stored as an empty string.
                var userDetails = await userSource.GetUserDetailsAsync (TimeSpan.FromSeconds (10), cancellationToken);

                serverUser = ServerUser.CreateNew (
                    userSourceType: userSource.UserType,
                    userKey: userSource.UserKey,
                    username: userSource.Username ?? "",
                    name: userDetails.Name ?? ""
                );

                // The count is taken before the new record is saved, so it covers only users that
                // already exist and are not archived.
                var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync (cancellationToken).ConfigureAwait (false);
                if (!isUserCountBelowLicenseLimit)
                {
                    // User has been created, but there is no space for it. Must archive it immediately. (Otherwise count of non-archived users would grow and grow).
                    serverUser = serverUser.Archive ();
                }

                serverUser = await _userDatabase.SaveAsync (serverUser, cancellationToken).ConfigureAwait (false);

                // False marks a newly created record, while the found-record path below returns
                // true.
                return new GetOrCreateUserResult (serverUser, false);
            }

            // A null source username is treated as empty, the same way new records store it, so a
            // null username does not cause a needless save.
            if (serverUser.Username != (userSource.Username ?? ""))
            {
                // Assume that UserKey is unique, because key is formed from User's account ID. This assumption may change in future.
                serverUser = await _userDatabase.SaveAsync(serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey), cancellationToken). ConfigureAwait(false);
            }

            return new GetOrCreateUserResult (serverUser, true);
        }

        /// <summary>
        /// Sources are processed one at a time and the result array keeps their input order. Each
        /// call takes its own per-user lock.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync (IEnumerable<Oblatix.CyveTor.Shared.Users.IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task ("UserService.GetOrCreateUsersAsync");

            var serverUsers = new List<ServerUser> ();

            foreach (var userSource in userSources)
            {
                var getOrCreateUserResult = await GetOrCreateUserAsync (userSource, cancellationToken).ConfigureAwait (false);
                serverUsers.Add (getOrCreateUserResult.ServerUser);
            }

            return serverUsers.ToArray ();
        }

        public async Task<ServerUser?> LockUserAsync(Oblatix.CyveTor.Shared.Users.IUserSource user, CancellationToken cancellationToken)
        {
            using var task = Profiler.Task("UserService.LockUserAsync");

            // The cast throws if the source is not a CyveTorUser.
            var cyveTorUser = (CyveTorUser)user;
            if (string.IsNullOrEmpty(cyveTorUser.LockSecret))
                throw new ArgumentException("LockUser arguments are missing.");

            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
            var serverUser = serverUsers.SingleOrDefault();

            // Unlike GetOrCreateUserAsync, this method returns null for a missing record instead
            // of creating one.
            if (serverUser == null)
                return null;

            // The secret goes through ToSecretHash before Lock, so Lock never receives the raw
            // string.
            var updatedUser = serverUser.Lock(cyveTorUser.LockSecret.ToSecretHash());
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync (CancellationToken cancellationToken)
        {
            var userLicense = _licenseReader.GetUserLicense ();

            var serverUsers = await _userDatabase.GetAsync (UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait (false);

            var userCount = serverUsers.Length;

            // Without a license or a maximum, the limit is one. With a maximum of 5 and 5
            // non-archived users, 5 < 5 is false, so the new user would be archived.
            return userCount < (userLicense?.MaximumUsers ?? 1);
        }
    }
}
