/*
 * Removes a user and everything that refers to it, deleting the user record last. The first stage
 * runs inside a user context scope built for the user with an unset authorization token. It clears
 * timelines, server roles, leaves, notifications and annual leave, and with multitenancy on it
 * also clears tenant-wide leave types, tag combination lists and every assignment. After that
 * scope is disposed, the user is taken out of its teams, and its custom work time, screenshots and
 * user-scoped app settings are deleted. Each step awaits the one before, so an exception stops the
 * rest and the user record stays.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Oblatix.CyveTor.Server.AppSettings;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task DeleteAsync(
            ServerUser user,
            CancellationToken cancellationToken)
        {
            // The profiling task is disposed when the method ends, so its timing covers the whole
            // deletion, including the user record.
            using var _ = Profiler.Task("UserService.RemoveAllUserReferences");
            // Only the calls inside this block run with the scope active; the team and settings
            // cleanup below runs after it is disposed.
            using (var userContextScope = _userContextScopeFactory.Create(
                new UserContext(
                    user,
                    AuthorizationToken.NotSet,
                    SettingsScopesFactory.Create(user.UserId))))
            {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                // Delete all AnnualLeave
                {
                    // Every annual leave is fetched and then filtered in memory; ToArray builds
                    // the list before the loop starts deleting from the same database.
                    var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                        .Where(al => al.UserId == user.UserId)
                        .ToArray();

                    foreach (var annualLeave in annualLeaves)
                    {
                        // Each delete passes CancellationToken.None, so a cancellation does not
                        // stop this loop partway.
                        await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
                    }
                }

                // With multitenancy, all of the tenant's leave types and tag combination lists are
                // deleted, not only entries tied to this user.
                if (_multitenancySettings.Enabled)
                {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken);
                }

                // assignments
                if (_multitenancySettings.Enabled)
                {
                    using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    // DeleteAll clears every assignment rather than only this user's, and the
                    // change is committed by the next call.
                    assignmentUpdater.DeleteAll();
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // settings
            {
                // teams
                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var team in teams)
                {
                    // Only teams that contain the user are saved, and the value returned by
                    // RemoveMember is what gets stored.
                    if (team.Members.Any(x => x.UserId == user.UserId))
                    {
                        await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                    }
                }

                // custom work time settings
                await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                // screenshots settings
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

                // AppSettings
                {
                    using var updater = await _globalAppSettings.GetUpdaterAsync(
                            new[] { new SettingsScope("User", user.UserId.ToString()) },
                            null,
                            cancellationToken)
                        .ConfigureAwait(false);

                    // Every root key under the user's scope is deleted; with no keys the loop does
                    // nothing and the commit still runs.
                    var rootKeys = updater.GetAllRootKeys();
                    for (var i = 0; i != rootKeys.Length; ++i)
                    {
                        updater.Delete(rootKeys[i]);
                    }

                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // user assignments
                if (!_multitenancySettings.Enabled)
                {
                    // Runs only without multitenancy, which makes it the other branch of the
                    // earlier DeleteAll. Only the assignments made to the user are removed.
                    using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    // Matches only assignments whose assignee is the user-type assignee for this
                    // id, so assignments to other assignee types remain.
                    assignmentUpdater.DeleteRange(assigment => assigment.Key.Assignee == new Assignee(AssigneeType.User, user.UserId));
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // Finally delete the user itself
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
