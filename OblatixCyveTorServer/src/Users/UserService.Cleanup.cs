/*
 * Clears leftover user data in the user database, profiling each pass: one pass runs reference
 * removal for every user marked as deleted, the other clears password-reset data older than one
 * day and saves each changed user back.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        private async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
        {
            using var profile = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
            // The with-expression copies the All query with IncludeMarkedAsDeleted set, so
            // marked-deleted users can be returned.
            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken)
                .ConfigureAwait(false);

            foreach (var deletedUser in users.Where(a => a.Deleted))
            {
                // Awaited one user at a time, so a failure or cancellation stops the remaining
                // users.
                await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var profile = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

            // Needs both reset values set and more than one day elapsed in local time: a reset set
            // 25 hours ago (about 1.04 days) is cleared, one set 23 hours ago stays.
            foreach (
                var user in users.Where(a =>
                    a.PasswordResetSecret != null && a.PasswordResetDate.HasValue &&
                    (DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1))
            )
            {
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
