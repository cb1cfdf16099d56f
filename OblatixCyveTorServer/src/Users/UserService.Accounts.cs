/*
 * Handles account changes for CyveTor-type users: changing a user's email, creating a user,
 * deactivating one, and checking whether an operation is permitted on a user. Changes are made by
 * calling methods such as Update, Archive or Deactivate on a ServerUser, keeping the returned
 * user, and saving it with _userDatabase.SaveAsync. Creating a user and checking permissions both
 * call IsUserCountBelowLicenseLimitAsync.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using Autofac.Features.OwnedInstances;

using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.ChangeUserEmailAsync", null))
			{
				ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new int[] { userId }), cancellationToken).ConfigureAwait(false);
				// SingleOrDefault gives null when no user has this id and throws if more than one
				// does.
				ServerUser user = users.SingleOrDefault<ServerUser>();
				if (user == null)
				{
					throw new NotFoundException($"User with id {userId} could not be found.");
				}
				// A user that exists but is of another type raises UserNotFoundException rather
				// than NotFoundException.
				if (user.UserType != CyveTorUser.Type)
				{
					throw new UserNotFoundException();
				}
				user = user.Update(email, user.Name, email);
				if (user.Password != null)
				{
					// When a password is set, ResetPasswordHard receives the current password and
					// two newly generated tokens, each hashed with ToSecretHash.
					user = user.ResetPasswordHard(user.Password, _tokenGenerator.Generate().ToSecretHash(), _tokenGenerator.Generate().ToSecretHash());
				}
				// The save uses CancellationToken.None, so the caller's token cannot cancel it
				// once the changes are built.
				await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
				_logger.LogInformation("User updated: {userId},{userKey},{userName}", user.UserId, user.UserKey, user.Username);
			}
		}

		public async Task<bool> IsOperationAllowedAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
		{
			// The authentication type, the caller's id and the license check together decide which
			// operations the builder allows on this user.
			string authenticationType = _globalAppSettings.GetSnapshot(null, false).AuthenticationType();
			bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
			UsersAllowedOperationsBuilder usersAllowedOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
			return usersAllowedOperationsBuilder.Build(user).Contains(serverUserOperation);
		}

		public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.CreateUserAsync", null))
			{
				// Any IUserSource that is not a CyveTorUser makes this cast throw
				// InvalidCastException.
				CyveTorUser newUser = (CyveTorUser)cyveTorUser;
				if (string.IsNullOrEmpty(newUser.LockSecret) || (string.IsNullOrEmpty(newUser.Username) || !newUser.ValidateEmail()))
				{
					throw new ArgumentException("CreateUser arguments are invalid or missing.");
				}
				// The new user gets the hashed lock secret, not the raw value.
				string lockSecret = newUser.LockSecret.ToSecretHash();
				ServerUser serverUser = ServerUser.CreateNew(CyveTorUser.Type, newUser.UserKey, newUser.Username, newUser.DisplayName, null, null, null, lockSecret, 1, null);
				bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
				// At or above the license limit the user is still created, but archived before
				// saving.
				if (!isUserCountBelowLicenseLimit)
				{
					serverUser = serverUser.Archive();
				}
				return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
		{
			// Matches on type and key, not id; with no match the method returns null instead of
			// throwing.
			ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
			ServerUser existingUser = users.SingleOrDefault<ServerUser>();
			if (existingUser == null)
			{
				return null;
			}
			ServerUser deactivatedUser = existingUser.Deactivate();
			return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
		}
	}
}
