/*
 * Marks a user as deleted and removes what points at them: custom work time entries in app
 * settings and timelines that include the user. Delete loads the user, saves the deleted copy,
 * then removes that user's references; Remove prunes work time settings and commits them only if
 * something changed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task Delete(int userId, CancellationToken cancellationToken = default)
		{
			using var profilingTask = Profiler.Task("UserService.Delete");
			
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
			// SingleOrDefault gives null when no user matches and throws if more than one does.
			var user = users.SingleOrDefault();
			// Unknown or already deleted users are skipped, so calling Delete again does nothing.
			if (user is not null && !user.Deleted)
			{
				user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
				await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
			}
		}

		public virtual async Task Remove(int userId, CancellationToken cancellationToken = default)
		{
			var global = _globalAppSettings.GetSnapshot();
			// OpenIdConnect with multitenancy uses the default updater; any other setup edits the
			// global scope.
			using var globalAppSettingsUpdater = global.AuthenticationType() == "OpenIdConnect" && global.MultitenancyEnabled()
				? await _globalAppSettings.GetUpdaterAsync()
				: await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

			var customWorkTimes = globalAppSettingsUpdater.GetWorkTimeCustomWorkTime();
			// ToArray takes a snapshot of the matches, so RemoveRange does not change the list
			// while it is still being read.
			var customWorkTimesForRemoval = customWorkTimes
			                                .Where(c => c.Principals.Users.Contains(userId))
			                                .ToArray();
			// Nothing is written back when the user has no custom work time entries.
			if (customWorkTimesForRemoval.Any())
			{
				customWorkTimes.RemoveRange(customWorkTimesForRemoval);
				globalAppSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);
				await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
		{
			var enduserTimelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.Users.Select(u => u.UserId).Contains(userId));
			foreach (var timeline in enduserTimelines)
			{
				await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
